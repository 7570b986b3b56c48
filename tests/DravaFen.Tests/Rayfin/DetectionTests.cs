/*
 * Checks that a camera reported by zero-configuration discovery reaches a camera list only when
 * something accepts a TCP connection at its address. A stub detector holds back its answer until
 * the test releases it. The first service then finds nothing listening on the camera's port and
 * must stay empty. The second finds a loopback listener and must hand the camera on to the
 * detection service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DravaFen.Features.Rayfin;
using DravaFen.Tests.FenreRia;
using SoldeNia.Core.Desktop.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.Communicators.DataTypes;
using SymeBex.Droid;
using SymeBex.FenreRia.ViewModels;
using SymeBex.Interfaces;

namespace DravaFen.Tests.Rayfin
{
    [Collection("Rayfin camera")]
    public class DetectionTests
    {
        /// <summary>
        /// GetCamerasAsync blocks on Release, then counts the call and returns one legacy camera at
        /// loopback port 8888, the port the test later listens on.
        /// </summary>
        class Detector : IZeroConfDetector
        {
            public readonly TaskCompletionSource Release = new TaskCompletionSource();
            public int Calls;

            public async Task<IEnumerable<CameraInfo>> GetCamerasAsync()
            {
                await Release.Task;
                Calls++;
                return new[] { new CameraInfo { Name = "Rayfin1234", Nickname = "Reef", Version = "4.2", TCPAddress = new EthernetAddress(IPAddress.Loopback, 8888) } };
            }
        }

        class NoOnvif : IOnvifCameraFinder
        {
            public event EventHandler<IOnvifCamera> CameraFound;
            public event EventHandler SearchComplete;
            public void Start() { }
            public Task StartAsync() => Task.CompletedTask;
            public void Stop() { }
        }

        [Fact]
        public async Task A_camera_found_by_zeroconf_joins_the_list_only_when_its_port_answers()
        {
            // Found, but nothing answers on its port.
            var refused = new Detector();
            var refusedService = new RayfinZeroConfDetectionService(refused, new InlineDispatcher());
            refused.Release.SetResult();
            // Calls rises only after the camera has been returned, so waiting on it and then half
            // a second more gives the connection attempt time to fail before the list is checked.
            await Wait.Until(() => refused.Calls > 0);
            await Task.Delay(500);
            Assert.Empty(refusedService.Cameras);

            var port = new TcpListener(IPAddress.Loopback, 8888);
            port.Start();
            try
            {
                var detector = new Detector();
                var zeroConf = new RayfinZeroConfDetectionService(detector, new InlineDispatcher());
                var detection = new RayfinDetectionService(new NoOnvif(), null, new InlineDispatcher(), null, zeroConf, null);
                detector.Release.SetResult();

                await Wait.Until(() => detection.Cameras.Count == 1);
                RayfinCamera camera = detection.Cameras.Single().Camera;
                // The name combines a legacy prefix, the nickname and the version: Reef and 4.2
                // give Legacy Reef v4.2.
                Assert.Equal("Legacy Reef v4.2", camera.CameraName);
                Assert.Equal(IPAddress.Loopback.ToString(), camera.IPAddress);
                Assert.True(camera.IsLegacy);
            }
            finally
            {
                port.Stop();
            }
        }
    }
}
