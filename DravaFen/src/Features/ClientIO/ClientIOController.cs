/*
 * Answers requests arriving on a SignalR hub connection by gathering local data and posting it
 * back through HubService. Each handler takes the string the hub sends and passes it as the first
 * argument of hubService.Post, so that value addresses the reply. Window and camera lookups go
 * through the dispatcher, and a "Die" message shuts the application down.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Hub;
using SoldeNia.Core.Models;
using DravaFen.Features.Location;
using DravaFen.Features.Output;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace DravaFen.Features.ClientIO {
    /// <summary>
    /// The handlers are registered in the constructor and the instance keeps no state, so requests
    /// are only answered once an instance has been created.
    /// </summary>
    public class ClientIOController {
        public ClientIOController(HubConnection connection,
            HubService hubService,
            IDispatcher dispatcher,
            OnvifCameraService cameraFinder,
            IWindowGrabber windowGrabber,
            ClientIOService ioService,
            LocationService locationService) {
            connection.On<string>("GetClientIO", async c => {
                var clientIO = await ioService.GetClientIOAsync().ConfigureAwait(false);
                await hubService.Post(c, "ClientIO", clientIO);
            });
            connection.On<string>("GetVesselPositions", async c => {
                var positions =  locationService.Locations.ToList();
                await hubService.Post(c, "VesselPositions", positions);
            });
            connection.On<string>("GetWindows", async c => {
                // Window enumeration runs through the dispatcher, and the task it yields is
                // awaited before each window's value and key become a WindowDescription.
                var windows = await dispatcher.Invoke(async () => {
                    return (await windowGrabber.GetWindowsAsync())
                        .Select(w => new WindowDescription(w.Value, w.Key.ToString()));
                });
                // The reply carries this connection's id alongside the window list.
                await hubService.Post(c, "Windows", new Tuple<string, IEnumerable<WindowDescription>>(connection.ConnectionId!, windows));
            });
            connection.On<string>("GetIPCameras", async c => {
                var cameras = dispatcher.Invoke(() => {
                    return cameraFinder.Cameras
                        .Select(i => new IPCameraDescription(i.Camera.CameraName, i.Camera.IPAddress));
                });
                await hubService.Post(c, "IPCameras", new Tuple<string, IEnumerable<IPCameraDescription>>(connection.ConnectionId!, cameras));
            });

            // Takes no argument; Shutdown ends the WPF application with exit code 1000.
            connection.On("Die", () => {
                System.Windows.Application.Current.Shutdown(1000);
            });
        }
    }
}
