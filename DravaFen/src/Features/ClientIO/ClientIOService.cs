/*
 * Builds a ClientIO snapshot describing what this client can capture and how it can stream.
 * GetClientIOAsync gathers input configurations, local and Rayfin cameras and open windows into
 * InputOptions. It pairs them with OutputOptions built from the encoders reported by each
 * streamer, the servers, and the first stream configuration's bitrates, resolutions and frame
 * rates. Fields are set only in the constructor, so each call reads the current state of the
 * injected services.
 */
using Newtonsoft.Json;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;
using DravaFen.Features.Location;
using DravaFen.Features.Output;
using DravaFen.ViewModels;
using SymeBex;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.ClientIO {
    public class ClientIOService {
        private readonly OnvifCameraService cameraFinder;
        private readonly IDispatcher dispatcher;
        private readonly InputConfigurationService inputConfigurationService;
        private readonly RayfinDetectionService rayfinDetectionService;
        private readonly IEnumerable<ServerId> servers;
        private readonly IEnumerable<ISoldeNiaStream> streamers;
        private readonly IStreamConfiguration[] streamingVMs;
        private readonly IWindowGrabber windowGrabber;

        public ClientIOService(InputConfigurationService inputConfigurationService,
            OnvifCameraService cameraFinder,
            IWindowGrabber windowGrabber,
            IDispatcher dispatcher,
            IStreamConfiguration[] streamingVMs,
            IEnumerable<ISoldeNiaStream> streamers,
            IEnumerable<ServerId> videoServers,
            RayfinDetectionService rayfinDetectionService) {
            this.inputConfigurationService = inputConfigurationService;
            this.cameraFinder = cameraFinder;
            this.windowGrabber = windowGrabber;
            this.dispatcher = dispatcher;
            this.streamingVMs = streamingVMs;
            this.streamers = streamers;
            this.servers = videoServers;
            this.rayfinDetectionService = rayfinDetectionService;
        }
        public async Task<SoldeNia.Core.Features.Client.ClientIO> GetClientIOAsync() {
            // Keyed by transmission type. Dictionary.Add throws ArgumentException if two streamers
            // report the same type, so each streamer must have a distinct TransmissionType.
            var encoders = new Dictionary<TransmissionTypes, IEnumerable<string>>();
            foreach (var streamer in streamers) {
                encoders.Add(streamer.TransmissionType, streamer.Encoders);
            }
            // First throws InvalidOperationException on an empty array, so at least one stream
            // configuration must be supplied; any others are ignored here.
            var streamingVM = streamingVMs.First();
            var ipCameras = dispatcher.Invoke(() => {
                return cameraFinder.Cameras
                    .Select(i => new IPCameraDescription(i.Camera.CameraName, i.Camera.IPAddress));
            });
            // The window lookup returns a task through the dispatcher, which is awaited before
            // InputOptions is built.
            var windows = await dispatcher.Invoke(async () => {
                return (await windowGrabber.GetWindowsAsync())
                    .Select(w => new WindowDescription(w.Value, w.Key.ToString()));
            });

            // ToArray copies the Rayfin camera collection before the projection runs.
            var rayfinCameras = rayfinDetectionService.Cameras.ToArray()
                .Select(c => new IPCameraDescription(c.Camera.CameraName, c.Camera.IPAddress));
            return new SoldeNia.Core.Features.Client.ClientIO(new InputOptions(inputConfigurationService.Configurations, ipCameras, windows, rayfinCameras),
                 new OutputOptions(encoders, servers,
                    streamingVM.BitRates,
                    streamingVM.Resolutions,
                    streamingVM.FrameRates));
        }
    }
}
