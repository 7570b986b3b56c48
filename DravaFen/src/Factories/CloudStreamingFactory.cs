/*
 * Builds the outputs for one streaming channel and the multi-streaming view model that uses them.
 * Both are registered in the container with the channel index as a string key. A WebRTC plugin in
 * sender mode is wrapped as the cloud output, and an SRT streamer around a new writer is added
 * unless only WebRTC is requested.
 */
using MPLATFORMLib;
using SoldeNia.Core.Desktop.IOC;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Overlay.ViewModels;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;

namespace DravaFen.Factories
{
    public static class CloudStreamingFactory
    {
        public static SoldeNiaMultiStreamingVM CreateMultiStreamingVM(
            SimpleIoc ioc, int index, IEnumerable<IPreviewInput> inputs, bool webRtcOnly = false)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            // The SRT streamer is constructed in both cases but placed in the array only when
            // webRtcOnly is false.
            var srtWriter = ioc.CreateInstance<SRTStreamer>(new MWriterClass());

            // CLOUD
            var webRTCPluginCloud = ioc.CreateInstance<MWebRTC_PluginClass>();
            webRTCPluginCloud.PropsSet("mode", "sender");
            var cloudWebRTCWriter = ioc.CreateInstance<SoldeNiaWebRTCOutput>(webRTCPluginCloud);

            ISoldeNiaStream[] streamers;

            if (webRtcOnly)
            {
                streamers = new ISoldeNiaStream[]
                {
                    cloudWebRTCWriter
                };
            }
            else
            {
                streamers = new ISoldeNiaStream[]
                {
                    cloudWebRTCWriter,
                    srtWriter
                };
            }

            // The outputs are registered before the view model is created, under the same key; for
            // example, index 2 gives key "2".
            ioc.Register<IEnumerable<ISoldeNiaStream>>(() =>
            {
                return streamers;
            }, key: index.ToString());


            // Every channel logs to the same SoldeNiaMultiStreamingVM.log file.
            var multiVM = ioc.CreateInstance<SoldeNiaMultiStreamingVM>(index.ToString(), inputs, index,
                new FileLoggingService(new FileInfo("./log/SoldeNiaMultiStreamingVM.log"), true));

            ioc.Register(() =>
            {
                return multiVM;
            }, key: index.ToString());

            return multiVM;
        }
    }
}
