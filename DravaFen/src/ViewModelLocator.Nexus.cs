/*
 * Sets up the network side of one channel: it opens a TCP server on a port derived from the
 * channel index, keeps it in the locator's server list, and registers a recording service with the
 * shared time source. It then hands both to a service object that also wraps the preview and the
 * character generator.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using MLCHARGENLib;
using MPLATFORMLib;
using Newtonsoft.Json.Linq;
using DravaFen.Features.Nexus;
using DravaFen.Features.Recording;
using DravaFen.ViewModels;
using SymeBex.DVR.Services;
using SymeBex.FenreRia;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using ToastNotifications.Core;
using SubCUI = SymeBex.SubCUI;


namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        // Methods


        private async Task StartNexus(int channelIndex, SoldeNiaRecorder recorder, CoMLCharGenClass chargen, PreviewVM preview)
        {
            // The any-address form listens on every local IPv4 interface.
            var listeningIP = IPAddress.Parse("0.0.0.0");
            // Each channel gets its own port, for example channel 2 maps to 4502.
            var port = 4500 + channelIndex;

            var tcpServer = new NexusTCPServer(listeningIP, port);
            tcpServer.Start();
            nexusTCPServers.Add(tcpServer);

            var recordingService = new NexusRecordingService(recorder);
            // This composite time source is shared across channels, so each call adds one more
            // member.
            compositeNexusTimeSource.Add(recordingService);

            var service = new NexusService(preview, recordingService, tcpServer, new NexusOverlayer(preview, chargen), SKUVM.Version.ToString());
        }
    }
}
