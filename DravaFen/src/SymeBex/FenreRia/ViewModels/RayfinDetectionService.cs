/*
 * Builds the Cameras list shown to the UI from two sources: ONVIF search hits whose name contains
 * "Rayfin", and entries from a zero-conf detector labelled "Legacy". ONVIF hits are skipped while
 * the camera is updating, checked for reachability and licence, and kept in onvifCameras. Each
 * search round records responders in tempCameras; on SearchComplete, cameras that neither
 * responded nor answer a ping are dropped and the round is cleared. Each change rebuilds Cameras
 * on the dispatcher under Sync.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.Standard.Extensions;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using SymeBex.Droid;
using SymeBex.Enums;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.ViewModels;

public class RayfinDetectionService : ObservableObject
{
    private readonly IOnvifCameraFinder cameraFinder;
    private readonly IRTSPGrabber rtspGrabber;
    private readonly IDispatcher dispatcher;
    private readonly RayfinRomService romService;
    private readonly RayfinZeroConfDetectionService zcDetector;
    private readonly RayfinRentalAssets rentalAssets;
    private readonly List<RayfinCameraControlVM> onvifCameras = new();
    private List<RayfinCameraControlVM> zeroConfCameras = new();
    /// <summary>
    /// ONVIF hits seen during the current search round. It is filled by CameraFound and cleared at
    /// SearchComplete, after being used to decide which cameras to keep.
    /// </summary>
    private readonly IList<IOnvifCamera> tempCameras = new List<IOnvifCamera>();

    /// <summary>
    /// Static, so the lock is shared by every instance of this service.
    /// </summary>
    private readonly static object Sync = new object();

    public ObservableCollection<RayfinCameraControlVM> Cameras {get;} =[];

    private bool? isConnected = false;
    public bool? IsConnected
    {
        get => isConnected;
        set => Set(nameof(IsConnected), ref isConnected, value);
    }

    public RayfinDetectionService(
        IOnvifCameraFinder cameraFinder,
        IRTSPGrabber rtspGrabber,
        IDispatcher dispatcher,
        RayfinRomService romService,
        RayfinZeroConfDetectionService zcDetector,
        RayfinRentalAssets rentalAssets)
    {
        cameraFinder.CameraFound += (s, e) => CameraFinder_CameraFound(s, e);
        cameraFinder.SearchComplete += (s, e) => CameraFinder_SearchComplete(s, e);
        zcDetector.Cameras.CollectionChanged += (_, e) => ZCDetector_CamerasCollectionChanged(e);

        this.cameraFinder = cameraFinder;
        this.rtspGrabber = rtspGrabber;
        this.dispatcher = dispatcher;
        this.romService = romService;
        this.zcDetector = zcDetector;
        this.rentalAssets = rentalAssets;
    }

    private async Task CameraFinder_CameraFound(object sender, IOnvifCamera e)
    {
        // The name filter is case-sensitive. A camera reporting that it is updating is ignored for
        // this hit, so it is neither added nor marked as seen.
        if (!e.CameraName.Contains("Rayfin")) return;
        if (!IPAddress.TryParse(e.IPAddress, out var ipAddress)) return;
        if (await IsUpdating(e.IPAddress)) return;

        var cam = onvifCameras.FirstOrDefault(c => c.Camera.IPAddress == e.IPAddress);
        if (cam is not null)
        {
            tempCameras.Add(e);
            var camera = onvifCameras.First(c => c.Camera.IPAddress == e.IPAddress);
            // A known camera is only rechecked while it is not connectable; once connectable, it
            // is not pinged again on later hits.
            if (!camera.Camera.IsConnectable)
            {
                camera.Camera.IsConnectable = await CheckIsConnectable(camera.Camera);
            }
            return;
        }

        var name = e.CameraName;
        var ip = e.IPAddress;
        var newerRomAvailable = await RayfinUpdateService.IsCameraOutOfDateAsync(ipAddress, romService.CurrentRomVersion());
        var rayfin = new RayfinCamera(name, ip, newerRomAvailable);
        rayfin.IsConnectable = await CheckIsConnectable(rayfin);

        tempCameras.Add(e);
        
        // The new entry is added on the dispatcher so the list change and the Cameras rebuild
        // happen on that thread.
        dispatcher.Invoke(() =>
        {
            lock (Sync)
            {
                var camera = new RayfinCameraControlVM(rayfin, rtspGrabber);
                onvifCameras.Add(camera);
                CombineCameras();
            }
        });
    }

    private async Task<bool> CheckIsConnectable(RayfinCamera camera)
    {
        if (SKUService.AllowOnlyRentalAssets)
        {
            // In rental-only mode, the licence flag is set first. Because of the short-circuit, an
            // unlicensed camera is never pinged and is reported as not connectable.
            camera.IsRentalAsset = rentalAssets.IsRayfinLicensed(camera.CameraName);
            return camera.IsRentalAsset && await IsPingable(camera.IPAddress);
        }

        return await IsPingable(camera.IPAddress);
    }

    private async Task CameraFinder_SearchComplete(object sender, EventArgs e)
    {
        // Iterates over a copy because entries are removed from onvifCameras inside the loop. A
        // camera is kept if it answered during this round or still passes IsPingable.
        var nonRespondingCameras = onvifCameras.ToList();
        foreach (var camera in nonRespondingCameras)
        {
            if (!tempCameras.Any(c => c?.IPAddress == camera.Camera.IPAddress) && !await IsPingable(camera.Camera.IPAddress))
            {
                {
                    onvifCameras.Remove(onvifCameras.FirstOrDefault(c => c.Camera.IPAddress == camera.Camera.IPAddress));                    
                }
            }
        }

        CombineCameras();
        tempCameras.Clear();
    }

    private void CombineCameras()
    {
        dispatcher.Invoke(() =>
        {
            lock (Sync)
            {
                Cameras.Clear();
                // Cameras is cleared and refilled as a whole. Zero-conf entries are first reduced
                // to one per IP address, keeping the first one.
                Cameras.AddRange(onvifCameras.Union(zeroConfCameras.DistinctBy(c => c.Camera.IPAddress)));
                RaisePropertyChanged(nameof(Cameras));
            }
        });
    }

    private async Task<bool> IsPingable(string ipAddress)
    {
        if (!IPAddress.TryParse(ipAddress, out var ip))
        {
            return false;
        }

        var timeout = 250;
        var pingSuccess = false;
        // Pings with timeouts of 250, 500, 1000, 2000 and 4000 ms, which is at most five attempts.
        // The first success stops the loop.
        while (timeout <= 4000)
        {
            var reply = await new Ping().SendPingAsync(ip, timeout);
            if (reply.Status == IPStatus.Success)
            {
                pingSuccess = true;
                break;
            }
            timeout *= 2;
        }

        if (!pingSuccess)
        {
            return false;
        }

        try
        {
            // A successful ping is not enough: the device must also answer this request with a
            // non-empty string starting with "p". Any failure of the request counts as not
            // pingable.
            var response = await RestHelper.RestGetAsync<string>(ip, "/device/ping", 15000);

            if (string.IsNullOrEmpty(response))
            {
                return false;
            }

            return response.StartsWith("p");
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> IsUpdating(string ipAddress)
    {
        if (!IPAddress.TryParse(ipAddress, out var ip))
        {
            return false;
        }

        try
        {
            // An unreachable device, or any error, is reported as not updating.
            var reply = await new Ping().SendPingAsync(ip, 1000);
            if (reply.Status != IPStatus.Success)
            {
                return false;
            }

            return await RestHelper.RestGetAsync<bool>(ip, "/device/isupdating", 10000);
        }
        catch (Exception)
        {
        }
        return false;
    }

    private void ZCDetector_CamerasCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Rebuilds the whole zero-conf list from the detector's current contents on every change,
        // whatever the event arguments say. Each entry is named "Legacy", then the nickname (or
        // the name when no nickname is set), then the version.
        zeroConfCameras = zcDetector.Cameras.Select(c => new RayfinCameraControlVM(
            new RayfinCamera(
                $"Legacy {(string.IsNullOrEmpty(c.Nickname) ? c.Name : c.Nickname)} v{c.Version}",
                c.TCPAddress.Address.ToString(),
                false,
                true
            ),
            rtspGrabber)).ToList();

        CombineCameras();
    }
}
