/*
 * Keeps the Cameras collection in step with the cameras a ZeroConf detector reports. A scan runs
 * once right away and then every 30 seconds, each on a thread-pool task. A scan removes listed
 * cameras that are no longer reported, but only if a TCP connection to port 8888 also fails. It
 * adds newly reported cameras that accept that connection, while unreachable ones go to a reject
 * list and are skipped afterwards. Changes to the collection go through the dispatcher.
 */
using Newtonsoft.Json;
using SymeBex;
using SymeBex.Communicators.DataTypes;
using SymeBex.Droid;
using SymeBex.Interfaces;
using SymeBex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class RayfinZeroConfDetectionService
    {
        private readonly IZeroConfDetector detector;
        private readonly IDispatcher dispatcher;

        public ObservableCollection<CameraInfo> Cameras { get; } = new();

        public RayfinZeroConfDetectionService (IZeroConfDetector detector, IDispatcher dispatcher)
        {
            // Only the detector is checked for null; the dispatcher is stored as given.
            if (detector == null) throw new ArgumentNullException("ZeroConf detector cannot be null");
            this.detector = detector;
            this.dispatcher = dispatcher;
            var timer = new Timer
            {
                Interval = TimeSpan.FromSeconds(30).TotalMilliseconds,
            };
            timer.Elapsed += (s, e) => Task.Run(() =>
            {
                FindEthernetCameras();
            });
            timer.Start();
            // Runs a first scan immediately instead of waiting for the first timer tick.
            Task.Run(() =>
            {
                FindEthernetCameras();
            });
        }

        /// <summary>
        /// Addresses that failed the connection probe; nothing here removes entries, so such an
        /// address is skipped by every later scan.
        /// </summary>
        private List<CameraInfo> rejects = new();

        private async void FindEthernetCameras()
        {
            var cameras = await detector.GetCamerasAsync();
            // Matching is by IP address; detector results without a TCPAddress are ignored.
            // Iterating a ToList snapshot lets RemoveCamera change Cameras during the loop.
            foreach (var camera in Cameras.ToList().Where(c => !cameras.Where(a => a.TCPAddress != null).Select(a => a.TCPAddress.Address).Any(a => a.Equals(c.TCPAddress.Address))))
                await RemoveCamera(camera);
            // This is a deferred query over copies of Cameras and rejects, compared by address
            // string. It is evaluated again by Any and by ToList below.
            var newCameras = cameras.Where(c => c.TCPAddress != null &&
            Cameras.ToList().FirstOrDefault(x => x.TCPAddress.Address.ToString() == c.TCPAddress.Address.ToString()) == null &&
            rejects.ToList().FirstOrDefault(x => x.TCPAddress.Address.ToString() == c.TCPAddress.Address.ToString()) == null
            );
            if (newCameras == null || !newCameras.Any())
                return;
            foreach (var camera in newCameras.ToList())
            {
                var tcp = new SymeBex.Communicators.SubCTCPClient();
                if (!(await IsConnectable(camera.TCPAddress.Address)))
                {
                    rejects.Add(camera);
                    continue;
                }

                // The add is routed through the dispatcher so changes to the collection happen on
                // the dispatcher's thread.
                dispatcher.Invoke(() =>
                {
                    Cameras.Add(camera);
                });
            }

        }

        private async Task<bool> IsConnectable(System.Net.IPAddress address)
        {
            bool result = false;
            await Task.Run(async () =>
            {
                var tcp = new SymeBex.Communicators.SubCTCPClient();
                // The result is whether the connect on port 8888 succeeded; disconnect is called
                // either way.
                result = await tcp.ConnectAsync(new EthernetAddress(address, 8888, string.Empty));
                await tcp.DisconnectAsync();
            });
            return result;
        }

        private async Task RemoveCamera(CameraInfo camera)
        {
            // A camera that has dropped out of discovery but still accepts a connection stays in
            // the list.
            if (!await IsConnectable(camera.TCPAddress.Address))
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        Cameras.Remove(camera);
                    }
                    catch { }
                });
        }
    }
}
