/*
 * Describes a camera by name, address and update flags, and pulls a serial number and a version
 * out of names that match a fixed pattern.
 */
using SoldeNia.Core.Desktop.Interfaces;
using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.Models;

public class RayfinCamera : IOnvifCamera
{
    public string CameraName { get; private set; }
    /// <summary>
    /// Both stay null unless ParseName finds a match.
    /// </summary>
    public string Version { get; private set; } = default!;
    public string SerialNumber { get; private set; } = default!;
    public string IPAddress { get; private set; }
    public bool IsConnectable { get; set; }
    public bool IsRentalAsset { get; set; }
    public bool IsLegacy { get; private set; }
    public bool IsUpdateAvailable { get; set; }

    public RayfinCamera(string cameraName, string ipAddress, bool isUpdateAvailable)
    {
        CameraName = cameraName;
        IPAddress = ipAddress;
        IsUpdateAvailable = isUpdateAvailable;
        IsLegacy = false;
        ParseName(cameraName);
    }

    /// <summary>
    /// Chains to the first constructor, then replaces the IsLegacy value of false that it sets.
    /// </summary>
    public RayfinCamera(string cameraName, string ipAddress, bool isUpdateAvailable, bool isLegacy)
                :this(cameraName, ipAddress, isUpdateAvailable)
    {
        IsLegacy = isLegacy;
    }

    private void ParseName(string name)
    {
        // parse everything after the '#'
        var match = Regex.Match(name, @"(SoldeNia Rayfin:?\s?(.+)?\s?#(\d+))\sv(.+)");
        // For a name like '<prefix> #123 v1.2', group 1 is the text before ' v' and becomes
        // CameraName, group 3 gives SerialNumber '123' and group 4 gives Version '1.2'; a name
        // that does not match keeps its CameraName as passed in.
        if (match.Success)
        {
            CameraName = match.Groups[1].Value;
            SerialNumber = match.Groups[3].Value;
            Version = match.Groups[4].Value;
        }
    }

}
