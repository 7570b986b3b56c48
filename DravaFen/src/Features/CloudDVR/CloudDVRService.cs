/*
 * Tells a CloudDVR peer on the hub to start or stop recording whenever the multi-streaming view
 * model's streaming state changes, but only for black-box presentations. A change to true sends
 * the server, stream key, bitrate and transmission type to the first identity of type CloudDVR,
 * and a change to false sends StopRecording. A null state or no CloudDVR identity sends nothing.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Hub;
using DravaFen.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Features.CloudDVR {
    public class CloudDVRService {
        private readonly HubConnection hub;
        private readonly HubService hubService;
        private readonly SoldeNiaMultiStreamingVM streamingVM;
        public CloudDVRService(SoldeNiaMultiStreamingVM streamingVM, HubService hubService, HubConnection hub) {
            streamingVM.IsStreamingChanged += StreamingVM_IsStreamingChanged;
            this.streamingVM = streamingVM;
            this.hubService = hubService;
            this.hub = hub;
        }
        /// <summary>
        /// The handler is async void, so the surrounding try/catch keeps exceptions from escaping
        /// to the event source; errors are only written to the console.
        /// </summary>
        private async void StreamingVM_IsStreamingChanged(object? sender, bool? e) {
            try {
            if (!streamingVM.Presentation.IsBlackBox) return;
            if (e == null) return;

            var dvrIdentities = await hubService.GetIdentitiesBy("Type", "CloudDVR");
            if (!dvrIdentities.Any()) return;
            var dvrIdentity = dvrIdentities.First();
            if(e == false) {
                await hubService.Get([dvrIdentity["ConnectionId"]], "StopRecording");
                return;
            }

            var packet = new Dictionary<string, dynamic?>();
            var server = streamingVM.SelectedServer.Address.Replace("https://", string.Empty);
            packet.Add("PresentationId", streamingVM.PresentationId.ToString());
            packet.Add("GroupId", streamingVM.Presentation.GroupId);
            packet.Add("Server", server);
            packet.Add("StreamKey", streamingVM.GetStreamKey());
            packet.Add("UseJanus", "true");
            packet.Add("UseTurn", "true");
            packet.Add("Bitrate", streamingVM.SelectedStreamer.BitRate.ToString());
            packet.Add("TransmissionType", streamingVM.SelectedStreamer.TransmissionType.ToString());
            await hubService.Post(dvrIdentity["ConnectionId"], "StartRecording", packet);
            Console.WriteLine();
            } catch (Exception ex) {
                Console.WriteLine(ex);
            }
        }
    }
}
