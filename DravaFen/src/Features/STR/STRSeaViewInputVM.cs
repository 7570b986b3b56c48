/*
 * Camera input reached over Ethernet. StartAsync checks the typed address, stores it and builds
 * the RTSP address from it before the base start runs, while ConnectCmd starts the input with the
 * stored IPAddress. When built through the full constructor, it also holds a camera service and
 * the logo icon.
 */
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Models;
using DravaFen.Features.EthernetInput;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MPLATFORMLib;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using SymeBex.FenreRia.ViewModels;
using SymeBex.Interfaces;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace DravaFen.Features.STR;

[Obfuscation(Exclude = true)]
public class STRSeaViewInputVM : EthernetInputVM
{
    [JsonIgnore]
    public FilteredOnvifCameraService CameraService { get; }

    private RelayCommand connectCmd;
    /// <summary>
    /// Created on first use. It can run only while IsStarted is false, so an input that is started
    /// (true) or not yet known (null) cannot be connected again.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ConnectCmd => connectCmd ??= new RelayCommand(async () => await StartAsync(IPAddress).ConfigureAwait(false), () => IsStarted == false);

    /// <summary>
    /// Used for JSON loading; it sets neither CameraService nor the icon.
    /// </summary>
    [JsonConstructor]
    public STRSeaViewInputVM(int id) : base(id)
    {
    }
    [PreferredConstructor]
    public STRSeaViewInputVM(int id, SoldeNiaFileClass mFileClass, IDialogService dialog, ILogger logger, FilteredOnvifCameraService cameraService, IDispatcher dispatcher) : base(id, mFileClass, dialog, logger, dispatcher)
    {
        // Null if the resource is missing or is not a PathGeometry.
        Icon = Application.Current.TryFindResource("STRLogo") as System.Windows.Media.PathGeometry;
        CameraService = cameraService;
    }

    public override async Task StartAsync(string address)
    {
        if (string.IsNullOrEmpty(address))
        {
            dialog.Show("Please enter a valid address.", "SoldeNia", MessageBoxButton.OK);
            return;
        }
        // Only a valid IPv4 address passes; host names are rejected.
        if (IsValidIPv4Address(address, out var ipAddress))
        {
            // IPAddress keeps the parsed form, while the RTSP address uses the text as typed.
            IPAddress = ipAddress.ToString();
            // The RTSP URL uses the fixed port 8554 and the path /live.
            RTSPAddress = $"rtsp://{address}:8554/live";
        }
        else
        {
            dialog.Show("Please enter a valid address.", "SoldeNia", MessageBoxButton.OK);
            return;
        }
        // The base start runs with the RTSPAddress set above.
        await StartAsync();
    }

    public override string ToString()
    {
        return "SeaVision";
    }
}
