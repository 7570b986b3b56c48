/*
 * Starts embedded EmbedIO HTTP servers on fixed ports, each on its own background task, to expose
 * REST controllers or a static folder. StartInspectionWebServers queues four servers. Port 8088
 * serves the recording, framegrab, anomaly, overlay and stats controllers. Ports 80 and 13001
 * serve the InspectorDesktop folder. The method then builds and registers InspectorService before
 * starting port 13000. StartProfileAPI and StartLocalAPI each host one controller, on ports 11000
 * and 10000. Every server task is discarded rather than awaited, so callers never see its
 * exceptions, and each server is disposed when its RunAsync ends.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Interfaces;
using DravaFen.API.Controllers;
using DravaFen.API.Interfaces;
using DravaFen.Features.Channels;
using DravaFen.Features.Edge;
using DravaFen.Features.Grid;
using DravaFen.Features.Inspector;
using DravaFen.Features.IntegrityElements;
using DravaFen.Features.LocalAPI;
using DravaFen.Features.Output;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using DravaFen.Services;
using DravaFen.Services.Rayfin;
using DravaFen.ViewModels;
using SymeBex.DVR.ViewModels;
using SymeBex.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using DravaFen.API;
using System.Drawing.Printing;
using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Sessions;
using EmbedIO.Security;
using EmbedIO.Files;
using DravaFen.Extensions;
using SymeBex.Overlay.ViewModels;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Extensions;
using System.Windows.Controls;
using System.Management;
using System.Text.Json;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        private async Task StartInspectionWebServers()
        {
            // The ProgressService lambda captures this variable, so the progress entry reports
            // done only once the flag is cleared at the end of the method.
            bool loading = true;

            // Not awaited, so the method carries on while the 8088 server starts.
            _ = Task.Run(async () =>
            {
                WebServer server = new WebServer(options => options
                    .WithMode(HttpListenerMode.EmbedIO)
                    .WithUrlPrefix($"http://*:8088"));

                try
                {
                    // Takes the PreviewVM with the lowest Id. If none is registered, First throws
                    // inside this task, the finally disposes the server, and port 8088 never
                    // serves.
                    var previewVM = ioc
                        .GetAllInstances<PreviewVM>()
                        .OrderBy(v => v.Id)
                        .First();
                    var serializerVM = ioc
                        .GetAllInstances<SoldeNiaOverlayVM>()
                        .OrderBy(v => v.ID)
                        .First();

                    // One overlayer is shared by every OverlayController that the factory below
                    // creates.
                    var overlayer = new IntegrityElementsOverlayer(previewVM, serializerVM.CharGen);

                    // The controller factory lambdas are evaluated when controllers are created,
                    // not here. recorders.ToArray()[0] and pictureVMs.First() therefore read those
                    // collections at that later time, and they throw if the collections are empty
                    // then.
                    await server
                        .WithLocalSessionManager()
                        .WithCors()
                        .WithWebApi("/api/recording", m => m.WithController(() => new RecordingController(recorders.ToArray()[0])))
                        .WithWebApi("/api/framegrabs", m => m.WithController(() => new PictureController(new InspectionFramegrabService(pictureVMs.First().Item1, pictureVMs.First().Item2))))
                        .WithWebApi("/api/anomalies", m => m.WithController(() => new AnomalyController(anomaly)))
                        .WithWebApi("/api/overlays", m => m.WithController(() => new OverlayController(overlayer)))
                        .WithWebApi("/api/stats", m => m.WithController<StatsController>())
                        .RunAsync();
                }
                finally
                {
                    // Running in finally releases the listener whether RunAsync returns normally
                    // or throws.
                    server?.Dispose();
                }
            });

            //this serves the SoldeNiaInspector desktop files so they can be downloaded or used to watch the livestream
            ProgressService.Add(new Tuple<Func<bool>, string>(() => !loading, "Starting SoldeNiaInspector download service"));
            // This try covers only the call that queues the task. Errors raised by the server
            // itself stay inside the discarded task.
            try
            {
                _ = Task.Run(async () =>
                {
                    WebServer server = new WebServer(options => options
                        .WithMode(HttpListenerMode.EmbedIO)
                        .WithUrlPrefix($"http://*:80"));

                    try
                    {
                        // Serves the InspectorDesktop folder from the root route on port 80, with
                        // no API routes.
                        await server
                            .WithLocalSessionManager()
                            .WithCors()
                            .WithStaticFolder("/", "InspectorDesktop", true)
                            .RunAsync();
                    }
                    finally
                    {
                        server?.Dispose();
                    }
                });
            }
            catch { }

            // Serves the same folder and options as port 80, so the files can be reached on either
            // port.
            _ = Task.Run(async () =>
            {
                WebServer server = new WebServer(options => options
                    .WithMode(HttpListenerMode.EmbedIO)
                    .WithUrlPrefix($"http://*:13001"));

                try
                {
                    await server
                        .WithLocalSessionManager()
                        .WithCors()
                        .WithStaticFolder("/", "InspectorDesktop", true)
                        .RunAsync();
                }
                finally
                {
                    server?.Dispose();
                }
            });

            //this is the hosted web API for the inspector
            //we first need to locate all the required services that the rest controller needs
            var latestInspectorService = ioc
                .GetAllInstances<Tuple<PreviewVM, InspectorSRTOutput>>()
                .Select(t => (t.Item1, t.Item2))
                .OrderBy(v => v.Item1.Id)
                .ToArray();

            // The returned instance is discarded. The call matters only for whatever resolving it
            // does inside the container, and it happens before the lookups below.
            ioc.GetInstance<MultiFramegrabService>();

            var globalChannels = ioc
                .GetAllInstances<SoldeNiaMultiStreamingVM>()
                .OrderBy(v => v.Id)
                .ToArray();

            // Sorted by Id, like the preview/output pairs above, before both arrays are captured
            // by the InspectorStreamingService factory.
            var channelNameVMs = ioc
                .GetAllCreatedInstances<ChannelNameVM>()
                .OrderBy(v => v.Id)
                .ToArray();

            // Registered before InspectorService is built, because the constructor call below
            // resolves InspectorStreamingService from the container.
            ioc.Register(() => new InspectorStreamingService(latestInspectorService, channelNameVMs));

            // Two SyncRecordingService instances are taken by key, "Record" and "Clip". PreviewVMs
            // are passed ordered by Id, matching the ordering used elsewhere in this method.
            InspectorService = new InspectorService(
                ioc.GetInstance<InspectorAudioService>(),
                ioc.GetInstance<DefinedDataRepo>(),
                ioc.GetAllInstances<PreviewVM>().OrderBy(v => v.Id),
                ioc.GetInstance<RecentInspectionService>(),
                ioc.GetInstance<GridPathSourceService>(),
                ioc.GetInstance<SyncRecordingService>("Record"),
                ioc.GetInstance<SyncRecordingService>("Clip"),
                ioc.GetInstance<InspectorStreamingService>(),
                ioc.GetInstance<EventsService>(),
                ioc.GetInstance<ITimeSourceService>(),
                ioc.GetInstance<IDispatcher>(),
                GlobalSettingsVM,
                SKUVM);

            // The registration happens before the 13000 server task is queued.
            ioc.Register(() => InspectorService);

            // Hosts the inspector REST API on port 13000. /api/stats is also served on port 8088,
            // with its own controller instances.
            _ = Task.Run(async () =>
            {
                WebServer server = new WebServer(options => options
                    .WithMode(HttpListenerMode.EmbedIO)
                    .WithUrlPrefix($"http://*:13000"));

                try
                {
                    // The RestEdgeController factory passes a deferred Select over
                    // PriorityVideoService.Videos. The edge outputs are therefore read from
                    // whatever that collection holds when the sequence is enumerated.
                    await server
                        .WithLocalSessionManager()
                        .WithCors()
                        .WithWebApi("/api/inspector", m => m.WithController(() => ioc.CreateInstance<RestInspectorController>()))
                        .WithWebApi("/api/stats", m => m.WithController(() => new StatsController()))
                        .WithWebApi("/api/recordersettings", m => m.WithController(() => new RecorderSettingsController(recorders.ToArray())))
                        .WithWebApi("/api/still", m => m.WithController(() => new StillController(pictureVMs.Select(p => p.Item2).ToArray())))
                        .WithWebApi("/api/edge", m => m.WithController(() => new RestEdgeController(PriorityVideoService.Videos.Select(p => p.EdgeOutputVM.EdgeOutput), edgeSourcesService)))
                        .RunAsync();
                }
                finally
                {
                    server?.Dispose();
                }
            });
            // Cleared after every server task has been queued, not after the servers are
            // listening. The progress entry can therefore finish before any port accepts requests.
            loading = false;
        }

        private void StartProfileAPI()
        {
            _ = Task.Run(async () =>
            {
                // Uses the constructor overload that takes the mode and URL prefix directly,
                // instead of the options builder used by the other servers.
                WebServer server = new WebServer(HttpListenerMode.EmbedIO, $"http://*:11000");

                try
                {
                    // Each profile controller is created through ioc.CreateInstance, so the
                    // container supplies its constructor dependencies.
                    await server
                        .WithLocalSessionManager()
                        .WithCors()
                        .WithWebApi("/api/profile", m => m.WithController(() => ioc.CreateInstance<RestProfileController>()))
                        .RunAsync();
                }
                finally
                {
                    server?.Dispose();
                }
            });
        }

        private void StartLocalAPI()
        {
            // Hosts the adb controller alone on port 10000, started independently of the
            // inspection servers.
            _ = Task.Run(async () =>
            {
                WebServer server = new WebServer(options => options
                    .WithMode(HttpListenerMode.EmbedIO)
                    .WithUrlPrefix($"http://*:10000"));

                try
                {
                    // The server runs until RunAsync ends. The finally block then disposes it.
                    await server
                        .WithLocalSessionManager()
                        .WithCors()
                        .WithWebApi("/api/adb", m => m.WithController(() => ioc.CreateInstance<AdbController>()))
                        .RunAsync();
                }
                finally
                {
                    server?.Dispose();
                }
            });
        }
    }
}
