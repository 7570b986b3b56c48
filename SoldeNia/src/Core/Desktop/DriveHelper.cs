/*
 * Checks whether a drive path can be recorded to. Empty or null input is rejected, and a path
 * starting with two backslashes is accepted as UNC without inspection. Any other path is wrapped
 * in DriveInfo, must exist as a directory, and is compared against a minimum free-space fraction.
 * A shortfall is reported as a warning through the Notify event and a false result, not as an
 * exception. A single lazily created instance is shared through Instance.
 */
using SymeBex.Helpers;
using SymeBex.Messaging;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop;
public class DriveHelper : INotifier
{
    private readonly bool suppressNotify;

    /// <summary>
    /// Used as a fraction of the drive's total size in the warning, so 0.01 on a 500 GB drive
    /// reports 5.00GB required.
    /// </summary>
    private readonly double minimumPercentage = 0.01;

    public event EventHandler<NotifyEventArgs> Notify;

    public static DriveHelper Instance { get => instance.Value; }

    public double MinimumPercentage
    {
        get
        {
            OnNotify("Getting min %: " + minimumPercentage, MessageTypes.Loading);
            return minimumPercentage;
        }
    }

    private DriveHelper()
    {
        OnNotify("Getting min % from document", MessageTypes.Loading);
    }

    public async Task<bool> IsDriveValidAsync(string drive)
    {
        return await IsDriveValidAsync(drive, MinimumPercentage);
    }

    public async Task<bool> IsDriveValidAsync(string drive, double minimumPercentage)
    {
        if (drive == null || drive == string.Empty)
        {
            return false;
        }

        if (drive.StartsWith("\\\\")) // Then assume its a UNC path
        {
            return true;
        }

        // Any exception from building or checking the DriveInfo, such as a malformed drive name,
        // is turned into an invalid result instead of reaching the caller.
        try
        {
            return await IsDriveValidAsync(new DriveInfo(drive), minimumPercentage);
        }
        catch
        {
            return false;
        }
    }

    async private Task<bool> IsDriveValidAsync(DriveInfo drive, double minimumPercentage)
    {
        if (!Directory.Exists(drive.Name))
        {
            return false;
        }

        var valid = true;

        if (Drives.DrivePercentRemaining(drive) < minimumPercentage)
        {
            var minGig = Numbers.BytesToGB(drive.TotalSize) * minimumPercentage;
            OnNotify(drive.Name + " doesn't contain the minimum space of " + minGig.ToString("0.00") + "GB required to record." + Environment.NewLine + "Please delete files off the drive to create more space.", MessageTypes.Warning);
            valid = false;
        }

        return valid;
    }

    private void OnNotify(string message, MessageTypes type)
    {
        if (Notify != null && !suppressNotify)
        {
            Notify(this, new NotifyEventArgs(message, type));
        }
    }

    private static readonly Lazy<DriveHelper> instance = new Lazy<DriveHelper>(() => new DriveHelper());
}
