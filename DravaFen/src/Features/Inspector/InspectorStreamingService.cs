/*
 * Pairs each preview with an SRT output by array position and streams started previews to
 * per-request addresses. CreateAddressesAsync must run before StartStreamAsync. It gives each
 * started output its caller address and returns matching listener addresses keyed by the same
 * index that StartStreamAsync takes. channelNames is read with that index as well.
 */
using DravaFen.Features.Channels;
using DravaFen.Features.Grid;
using DravaFen.Features.Output;
using SymeBex.Enums;
using SymeBex.Helpers;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    public class InspectorStreamingService
    {
        private readonly ChannelNameVM[] channelNames;
        private readonly (PreviewVM Preview, InspectorSRTOutput Output)[] previews;

        public InspectorStreamingService((PreviewVM Preview, InspectorSRTOutput Output)[] previews, ChannelNameVM[] channelNames)
        {
            this.previews = previews;
            this.channelNames = channelNames;
        }

        public async Task<Dictionary<int, string>> CreateAddressesAsync(string ipAddress)
        {
            var addresses = new Dictionary<int, string>();

            foreach ((PreviewVM p, InspectorSRTOutput o) in previews.Where(p => p.Preview.IsStarted))
            {
                int port = await Ethernet.GetOpenUDPPortAsync(30000, 65000);
                string address = $"srt://{ipAddress}:{port}?mode=caller";

                addresses.Add(Array.IndexOf(previews, (p, o)), address.Replace("caller", "listener"));
                o.Address = address;
            }

            return addresses;
        }

        public async Task<string> StartStreamAsync(int index)
        {
            (PreviewVM prevVM, InspectorSRTOutput output) = previews[index];

            await output.StartAsync(prevVM.Preview.GetSource() as IPreviewInput);
            return channelNames[index].ChannelName;
        }

        public void StopStream()
        {
            // Only outputs that report being started are stopped.
            foreach (InspectorSRTOutput wo in previews.Select(p => p.Output).Where(w => w.IsStarted))
            {
				wo.StopAsync();
			}
		}
    }
}
