/*
 * Builds and registers the video, recording, streaming and data services at startup, in a fixed
 * order, because later steps resolve instances that earlier steps put into the ioc container.
 * Shared services such as audio, camera discovery, scaling and data logging come first. Then one
 * PriorityVideo per channel is created, either in turn or in parallel, and that channel list,
 * sorted by ID, feeds the multi-channel edge, Rayfin, grid recording, snapshot and settings view
 * models. Optional parts are wired only when the matching SKUService flag is true, so the fields
 * and locals they set can stay null. Two SignalR hub connections are started and stopped by
 * presentation and streaming state events to carry data in and out.
 */
using GaldeLio;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Interfaces;
using SoldeNia.Core.Models;
using SoldeNia.WPF.Converters;
using DravaFen.API.Interfaces;
using DravaFen.Features;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Blackbox;
using DravaFen.Features.Data;
using DravaFen.Features.DataRouting;
using DravaFen.Features.DataSync;
using DravaFen.Features.Edge;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Grid;
using DravaFen.Features.Inspector;
using DravaFen.Features.Nexus;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using DravaFen.Features.Reconnection;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Stills;
using DravaFen.MediaCaptureWizard;
using DravaFen.Models;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Models;
using SymeBex.DVR.ViewModels;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SymeBex.SubCUI;
using SymeBex.Zeroconf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows.Automation;
using System.Collections;
using System.Security.Principal;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        private async Task RegisterVideoServices()
        {
            // Progress checkpoints are written to the Windows event log under the application
            // title and this method's name, so a stalled startup shows how far it got.
            EventLog.WriteEntry(SKUVM.ApplicationTitle + ":" + nameof(RegisterVideoServices), "Starting RegisterVideoServices");
            // The instance is created once and the registered factory returns that same object, so
            // every later resolve of InspectorAudioService shares it.
            audioService = ioc.CreateInstance<InspectorAudioService>();
            ioc.Register(() => audioService);
            ioc.Register(() =>
            {
                // The filtered codec list is passed through Distinct before it is exposed, so
                // consumers see each codec once even if the filter yields duplicates.
                return SoldeNiaWriter.GetFilteredCodecs().Distinct();
            });
            InputConfigurationService config = new InputConfigurationService();
            ioc.Register(() => config);

            // The input configuration is started and awaited before camera discovery and
            // everything after it, so later steps run only once this call has completed.
            await config.StartAsync();
            // Discovery runs in repeated rounds and is registered as a single shared finder for
            // every channel.
            OnvifCameraFinder cameraFinder = new OnvifCameraFinder();
            // Discovery is started before the finder is registered, so whatever resolves
            // IOnvifCameraFinder gets a finder that is already running.
            cameraFinder.Start();
            EventLog.WriteEntry(SKUVM.ApplicationTitle + ":" + nameof(RegisterVideoServices), "2137", EventLogEntryType.Information);
            ioc.Register<SoldeNia.Core.Desktop.Interfaces.IOnvifCameraFinder>(() =>
            {
                return cameraFinder;
            });
            ioc.Register<SymeBex.FenreRia.Interfaces.IRTSPGrabber, OnvifCoreRTSPGrabber>();

            OnvifCameraService = ioc.CreateInstance<OnvifCameraService>(SKUService.ShowRayfin);
            ioc.Register(() => OnvifCameraService);
            RayfinZeroConfDetectionService rayfinZeroConfDetectionService = new RayfinZeroConfDetectionService(new OnoBrowser(), ioc.GetInstance<IDispatcher>());

            // Licensed Rayfins are refreshed and awaited before RayfinRentalAssets is handed to
            // the detection service below, so detection starts with the updated list.
            await RayfinRentalAssets.UpdateLicensedRayfins();

            RayfinDetectionService = ioc.CreateInstance<RayfinDetectionService>(0, RomService, rayfinZeroConfDetectionService, this.RayfinRentalAssets);
            ioc.Register(() => RayfinDetectionService);
            RayfinUpdateVM = ioc.CreateInstance<RayfinUpdateVM>(RomService);
            // Foreground window tracking writes to its own log file under the relative log folder
            // and is exposed through IWindowGrabber; the same instance is passed directly to
            // GridPathSourceVM further down.
            ForegroundWindowService foregroundWindowService = ioc.CreateInstance<ForegroundWindowService>(new FileLoggingService(new FileInfo("./log/ForegroundWindowService.log"), true));
            ioc.Register<IWindowGrabber>(() =>
            {
                return foregroundWindowService;
            });
            videoScalingService = ioc.CreateInstance<VideoScalingService>();
            ioc.Register(() => videoScalingService);
            // The composite receiver is created early but filled later: the SignalR receiver is
            // added when streaming is shown, and then the composite is added to the data IO
            // collection and, if data output is shown, to routing.
            CompositeDataReceiver compositeRx = new CompositeDataReceiver();
            EventLog.WriteEntry(SKUVM.ApplicationTitle + ":" + nameof(RegisterVideoServices), "2165", EventLogEntryType.Information);
            // Audio input exists only when the SKU enables it; otherwise audioInput and
            // AudioInputVM are not set here and nothing is registered under the key "audioInput".
            if (SKUService.IsAudioEnabled == true)
            {
                audioInput = new FenreRiaSource();
                audioInput.PropsSet("object::audio_channels", "0,0");
                AudioInputVM = new AudioInputVM(audioInput, ioc.GetInstance<SymeBex.Interfaces.IDispatcher>(), 0);
                settingsService.Register(AudioInputVM);
                ioc.Register(() => audioInput, "audioInput");

            }

            timeSource = ioc.GetInstance<ITimeSourceService>();

            // The UDP listener is bound to a fixed port number rather than one read from settings.
            udpListener = new SoldeNia.Core.Communicators.SubCUDPListener(8886);

            dataLoggingService = ioc.CreateInstance<DataLoggingService>();

            // Each progress trigger below captures this local through a closure and reports done
            // when it is false, so clearing it after the channels are built completes all of those
            // triggers at once.
            bool loading = true;
            EventLog.WriteEntry(SKUVM.ApplicationTitle + ":" + nameof(RegisterVideoServices), "2188", EventLogEntryType.Information);
            // The data path parser uses a constant "Data" value both as the name source and as the
            // folder argument, so data logging paths do not depend on a channel name.
            dataPathParsingService = new PathParsingService(0, new Func<string>(() =>
            {
                return "Data";
            }), ioc.GetInstance<ITimeSourceService>(), "Data");
            DataLoggingVM = new DataLoggingVM(new PathService(0, dataPathParsingService), dataLoggingService, 0);
            settingsService.Register(DataLoggingVM);
            Stopwatch videoWatch = Stopwatch.StartNew();

            // The progress text names the channel count, for example four channels gives "Creating
            // 4 Channels", while a single channel gives "Creating Channel".
            if (SKUVM.NumberOfChannels == 1)
            {
                ProgressService.Add(new Tuple<Func<bool>, string>(() => !loading, "Creating Channel"));
            }
            else
            {
                ProgressService.Add(new Tuple<Func<bool>, string>(() => !loading, $"Creating {SKUVM.NumberOfChannels} Channels"));
            }

            ProgressService.EvaluateTriggers();
            #region videos
            IOrderedEnumerable<PriorityVideo> priorityVideos;
            // Passing "Sequential" on the command line, in any letter case, builds channels one at
            // a time, each with its own progress entry; otherwise every channel is built on the
            // thread pool at the same time.
            if (Environment.GetCommandLineArgs().Any(static a => a.Equals("Sequential", StringComparison.InvariantCultureIgnoreCase)))
            {
                List<PriorityVideo> videoTasks = new List<PriorityVideo>();
                for (int id = 0; id < SKUVM.NumberOfChannels; id++)
                {
                    // The interpolated text is built right away, so each entry keeps its own
                    // number: channel 0 shows "Video 1", channel 1 shows "Video 2".
                    ProgressService.Add(new Tuple<Func<bool>, string>(() => !loading, $"Video {id + 1}"));

                    ProgressService.EvaluateTriggers();
                    videoTasks.Add(await CreateVideoAsync(id));
                }
                // OrderBy is deferred, so priorityVideos is a query; every later Select re-sorts
                // the same fixed list by ID and always yields channels in the same order, which
                // keeps the per-channel projections below aligned with each other.
                priorityVideos = videoTasks.OrderBy(static v => v.ID);
            }
            else
            {
                List<Task<PriorityVideo>> videoTasks = new List<Task<PriorityVideo>>();
                for (int id = 0; id < SKUVM.NumberOfChannels; id++)
                {
                    // The copy is needed because Task.Run calls the lambda later and the for loop
                    // reuses one variable; without it a task could read id after the loop had
                    // moved on, for example the value NumberOfChannels, and ask for a channel that
                    // does not exist.
                    int tempId = id;

                    videoTasks.Add(Task.Run(() => CreateVideoAsync(tempId)));
                }

                // WhenAll finishes only after every channel has been created; if any
                // CreateVideoAsync throws, the exception comes out here, and loading stays true so
                // the progress triggers do not complete.
                PriorityVideo[] priorityVideoArray = await Task.WhenAll(videoTasks);
                priorityVideos = priorityVideoArray.OrderBy(static v => v.ID);

            }

            loading = false;
            #endregion videos


            EventLog.WriteEntry(SKUVM.ApplicationTitle + ":" + nameof(RegisterVideoServices), "2214", EventLogEntryType.Information);
            videoWatch.Stop();
            // The composite Nexus time source is added through the dispatcher's Invoke, so
            // TimeSourceServices is changed on the dispatcher thread rather than on the thread
            // that resumes this method.
            ioc.GetInstance<IDispatcher>().Invoke(() =>
            {
                compositeTimeSource.TimeSourceServices.Add(compositeNexusTimeSource);
            });
            NexusTimeSourceSelectionService nexusTimeSourceSelectionService = new NexusTimeSourceSelectionService(compositeTimeSource, nexusTCPServers, ioc.GetInstance<IDispatcher>());
            #region Edgestreaming
            Stopwatch edgeWatch = Stopwatch.StartNew();
            // Edge output VMs are taken in channel ID order, so index 0 of the multi-channel edge
            // view model is channel 0.
            EdgeWebRTCOutputVM[] edges = priorityVideos.Select(static p => p.EdgeOutputVM).ToArray();
            MultiChannelEdgeOutputVM = new MultiChannelEdgeOutputVM(edges);

            RayfinService[] rayfinServices = priorityVideos.Select(static p => p.RayfinService).ToArray();
            // The Rayfin services are registered as one array in channel order for consumers that
            // resolve RayfinService[].
            ioc.Register<RayfinService[]>(() =>
            {
                return rayfinServices;
            });

            #endregion Edgestreaming
            #region snapshots



            if (SKUService.ShowLocalMediaCapture == true)
            {
                CoabisInterpretation c = new CoabisInterpretation(recorders.First(), anomaly, pictureVMs.First().PictureTaking, new SymeBex.Communicators.SubCUDP(1252), new SymeBex.Communicators.SubCUDP(1259));
            }

            // Frame grabbers are sorted by Id and paired by position with the path services, also
            // sorted by Id, so the i-th grabber gets the i-th path; picturePathServices must hold
            // at least as many entries as there are grabbers, or the index throws
            // IndexOutOfRangeException.
            FrameGrabService[] frameGrabs = ioc.GetAllInstances<FrameGrabService>().OrderBy(static f => f.Id).ToArray();
            List<(FrameGrabService, IPathParsingService)> framegrabServicePathServices = new List<(FrameGrabService, IPathParsingService)>();
            for (int i = 0; i < frameGrabs.Length; i++)
            {
                framegrabServicePathServices.Add((frameGrabs[i], picturePathServices.OrderBy(static p => p.Id).ToArray()[i].PathParsingService));
            }
            // Clip paths come from a channel-name template under the "Videos" folder;
            // clipPathService is shared by the grid snapshot saver, the grid path source and the
            // Rayfin still VM.
            PathParsingService cp = new PathParsingService(0, () => "${channelname}", ioc.GetInstance<SoldeNia.Core.Interfaces.ITimeSourceService>(), "Videos");

            PathService clipPathService = new PathService(0, cp);
            ExifService gridExifService = new ExifService(ioc.GetInstance<IDataDefinitionParsingService>(), () => false);
            ioc.Register(() => gridExifService);
            PictureSavingService gridSnapshotTakingService = new PictureSavingService(clipPathService, gridExifService, ioc.GetInstance<SoldeNia.Core.Interfaces.ITimeSourceService>());
            GridPathSourceService gridPathSourceService = new GridPathSourceService(clipPathService);
            ioc.Register(() => gridPathSourceService);
            GridPathSourceVM gridPathSourceVM = new GridPathSourceVM(gridPathSourceService, ioc.GetInstance<IDialogService>(), ioc.GetInstance<IDispatcher>(), foregroundWindowService, priorityVideos.Select(static p => p.RayfinService));

            settingsService.Register(gridPathSourceVM);
            if (SKUService.ShowRayfin == true)
            {
                // MultiRayfinControlVM is assigned only in this branch, and the same property is
                // then passed to the grid recorder, the grid and clip recording VMs and the Rayfin
                // VMs below.
                MultiRayfinControlVM = new MultiRayfinControlVM(ioc.GetInstance<IDispatcher>(), priorityVideos.Select(static p => p.InputMonitorService), priorityVideos.Select(static p => p.RayfinService), priorityVideos.Select(static p => p.RayfinStorageService), gridPathSourceVM);



                settingsService.Register(MultiRayfinControlVM);
            }
            // The grid recorder is built whether or not local media capture is shown; it is
            // registered only when capture is shown, but it is always added to recorderList for
            // the global state listener.
            MultiChannelRecorder gridRecorder = new MultiChannelRecorder(recorders, MultiRayfinControlVM);
            MultiChannelFramegrabber gridFramegrabber = null;

            GridRecordingVM gridRecord = null;
            // Events are logged through the first IPathParsingService the container returns; First
            // throws InvalidOperationException if none is registered.
            IPathParsingService path = ioc.GetAllInstances<IPathParsingService>().ToArray().First();
            EventLogger uie = new EventLogger(new FileLoggingService(), path, ioc.GetInstance<ITimeSourceService>());
            ioc.Register(() => uie);
            EventsService evs = ioc.CreateInstance<EventsService>();
            ioc.Register(() => evs);
            if (SKUService.ShowLocalMediaCapture == true)
            {
                ioc.Register(() => gridRecorder);
                // The grid frame grabber combines the paired grabbers and path services, the
                // shared snapshot saver and each channel's RDI view model, taken in channel order.
                gridFramegrabber = new MultiChannelFramegrabber(framegrabServicePathServices, ioc.GetInstance<ITimeSourceService>(), gridSnapshotTakingService, priorityVideos.Select(static p => p.MediaCaptureService.RDIVM), picturePathServices.ToList());
                ioc.Register(() => gridFramegrabber);

                SyncRecordingService gridSyncRecording = new SyncRecordingService(gridRecorder, clipPathService, gridPathSourceService, ioc.GetInstance<ITimeSourceService>(), dataLoggingService, gridFramegrabber, syncServices.ToArray(), ioc.GetInstance<EventsService>());
                // The lambda maps a recorder back to the Id of the recording VM that owns it, or 0
                // when no VM claims it; the same lookup is repeated for the clip VM and the video
                // logger below.
                gridRecord = new GridRecordingVM(gridSyncRecording, ioc.GetInstance<IDialogService>(), ioc.GetInstance<IDispatcher>(), 0, MultiRayfinControlVM, s =>
                {
                    return recordingVMs.FirstOrDefault(r => r.HasThisRecorder(s))?.Id ?? 0;
                });
                settingsService.Register(gridRecord);
                // Grid recording is registered under the key "Record", so it sits beside the
                // "Clip" registrations of the same types without replacing them.
                ioc.Register(() => gridRecord, "Record");
                ioc.Register<SyncRecordingService>(() => gridSyncRecording, "Record");


            }


            #endregion snapshots

            GridRecordingVM clipRecordVM = null;

            if (SKUService.ShowInspection == true)
            {
                if (SKUService.ShowLocalMediaCapture == true)
                {
                    // Clips get a separate recorder over clipRecorders and are saved under a
                    // "Clips" folder with the same channel-name template as videos.
                    MultiChannelRecorder clipMultiRecorder = new MultiChannelRecorder(clipRecorders, MultiRayfinControlVM);
                    PathService clipsPathService = new PathService(0, new PathParsingService(0, () => "${channelname}", ioc.GetInstance<ITimeSourceService>(), "Clips"));
                    GridPathSourceService clipPathSourceService = new GridPathSourceService(clipsPathService);
                    // The clip path source starts with the grid's directory and filename
                    // templates, and the three handlers then copy each later grid change across,
                    // so both sources keep matching templates; the base directory reaches the clip
                    // source only through the change event.
                    clipPathSourceService.SetDirectoryTemplate(gridPathSourceService.DirectoryTemplate);
                    clipPathSourceService.SetFilenameTemplate(gridPathSourceService.FilenameTemplate);
                    gridPathSourceService.BaseDirectoryChanged += (_, e) => { clipPathSourceService.SetBaseDirectory(e); };
                    gridPathSourceService.DirectoryTemplateChanged += (_, e) => { clipPathSourceService.SetDirectoryTemplate(e); };
                    gridPathSourceService.FilenameTemplateChanged += (_, e) => { clipPathSourceService.SetFilenameTemplate(e); };

                    // The clip sync recorder gets null for data logging, frame grabbing, sync
                    // services and events, so clip recordings use only the recorder and the clip
                    // path services.
                    SyncRecordingService clipSyncRecording = new SyncRecordingService(clipMultiRecorder, clipsPathService, clipPathSourceService, ioc.GetInstance<ITimeSourceService>(), null, null, null, null);
                    clipRecordVM = new GridRecordingVM(clipSyncRecording, ioc.GetInstance<IDialogService>(), ioc.GetInstance<IDispatcher>(), 100, MultiRayfinControlVM,

                        s =>
                        {
                            return recordingVMs.FirstOrDefault(r => r.HasThisRecorder(s))?.Id ?? 0;
                        });
                    ioc.Register<SyncRecordingService>(() => clipSyncRecording, "Clip");
                    ioc.Register(() => clipRecordVM, "Clip");

                }

            }

            List<IRecorder> recorderList = new List<IRecorder>(recorders);
            recorderList.Add(gridRecorder);
            if (SKUService.ShowLocalMediaCapture == true)
            {
                // These loggers are created for what their constructors set up; no reference is
                // kept here. They are built only with local capture, because gridFramegrabber is
                // assigned only in that case.
                _ = new VideoLogger(gridRecorder, new FileLoggingService(), gridPathSourceService, ioc.GetInstance<ITimeSourceService>(), s =>
                {
                    return recordingVMs.FirstOrDefault(r => r.HasThisRecorder(s))?.Id ?? 0;
                });
                _ = new PhotoLogger(gridFramegrabber, new FileLoggingService(), gridPathSourceService, ioc.GetInstance<ITimeSourceService>());

                _ = new DataLogger(gridRecorder, gridPathSourceService, ioc.CreateInstance<DataLoggingService>());
            }


            // Previews sorted by Id are captured once and registered as IEnumerable<PreviewVM>,
            // and the same array feeds the state listener, the grid mixer and the global settings.
            PreviewVM[] previews = ioc.GetAllInstances<PreviewVM>().OrderBy(static p => p.Id).ToArray();
            ioc.Register<IEnumerable<PreviewVM>>(() => previews);
            if (SKUService.ShowInspection == true)
            {
                RecentInspectionService recentInspections = new RecentInspectionService(0);
                ioc.Register<RecentInspectionService>(() => recentInspections);
                settingsService.Register(recentInspections);

            }

            // The global state listener watches every preview, each per-channel recorder plus the
            // grid recorder, the RDI services and each channel's recording selection.
            GlobalStateListener globalStateListener = new GlobalStateListener(previews, recorderList, rdiServices, priorityVideos.Select(static p => p.RecordingSelectionService));

            GridMixerService gridMixer = new GridMixerService(previews.Select(static p => p.Preview));

            // gridRecord and clipRecordVM reach GridService as null when local capture or
            // inspection is not shown.
            GridService = new GridService(gridPathSourceVM, gridRecord, clipRecordVM, gridSnapshotTakingService, globalStateListener, gridMixer);
            GridVM = new GridVM(snapItemVMs.OrderBy(static s => s.Id), ioc.GetInstance<IDispatcher>());
            if (SKUService.ShowRayfin == true)
            {
                MultiWhiteBalanceVM = new MultiWhiteBalanceVM(priorityVideos.Select(static p => p.RayfinService), MultiRayfinControlVM);
                MultiRayfinRecordingVM = new MultiRayfinRecordingVM(priorityVideos.Select(static p => p.RecordingSelectionService), ioc.GetInstance<IDialogService>());
                MultiRayfinStillVM = new MultiRayfinStillVM(ioc.GetInstance<IDispatcher>(), ioc.GetInstance<IDialogService>(), picturePathServices.ToList(), priorityVideos.Select(static p => p.MediaCaptureService), MultiRayfinControlVM, clipPathService, gridPathSourceService);
            }
            List<(EdgeOutputService, Func<string>)> edgeOutputList = new List<(EdgeOutputService, Func<string>)>();
            // When edge streaming is not allowed the list stays empty, and the edge sources
            // service below receives an empty array.
            if (SKUVM.AllowEdgeStreaming == true)
            {
                foreach (PriorityVideo priorityVideo in priorityVideos)
                {
                    EdgeOutputService edge = priorityVideo.EdgeOutputVM.EdgeOutput;
                    // A foreach loop variable is new on each pass, so each lambda reads its own
                    // channel and returns the channel name current when called, which picks up
                    // later renames.
                    Func<string> channelName = () =>
                    {
                        return priorityVideo.ChannelNameVM.ChannelName;
                    };
                    edgeOutputList.Add((edge, channelName));
                }
            }

            if (SKUService.ShowEdgeDefault == true)
            {
                edgeSourcesService = new EdgeSourcesService(sources, edgeOutputList.ToArray(), ioc.GetInstance<IDispatcher>());
                EdgeServerVM = new EdgeServerVM(0, edgeSourcesService, ioc.GetInstance<IDispatcher>(), ioc.GetInstance<IDialogService>(), edgeServerModel);
                settingsService.Register(EdgeServerVM);
            }

            // Only the lowest-Id presentation input drives the receiving hub identity; indexing
            // [0] throws if none is registered.
            PresentationInputVM presentationInput = ioc.GetAllInstances<PresentationInputVM>().OrderBy(static v => v.Id).ToArray()[0];
            // Receiving and sending use two separate hub connections to the same endpoint, each
            // with automatic reconnect under ForeverRetryPolicy; neither is started here, only by
            // the state handlers below.
            HubConnection rxHubConnection = new HubConnectionBuilder()
                .WithUrl("https://relay-hub.example/controllerhub")
                .WithAutomaticReconnect(new ForeverRetryPolicy())
                .Build();
            HubConnection txHubConnection = new HubConnectionBuilder()
                .WithUrl("https://relay-hub.example/controllerhub")
                .WithAutomaticReconnect(new ForeverRetryPolicy())
                .Build();

            if (SKUService.ShowStreaming == true)
            {
                SoldeNiaMultiStreamingVM streaming = ioc.GetAllInstances<SoldeNiaMultiStreamingVM>().OrderBy(static v => v.Id).First();

                SignalRReceivingService signalRReceivingService = new SignalRReceivingService(rxHubConnection);

                _ = new SignalRSendingService(txHubConnection, streaming, DataRelayService);

                // The receiving identity is the selected presentation's Id only while the input is
                // started and a presentation is chosen; in every other case the lambda returns an
                // empty string.
                _ = new DataIdentityController(rxHubConnection, () =>
                {
                    if (presentationInput.IsStarted.GetValueOrDefault() == true)
                    {
                        if (presentationInput.SelectedPresentation?.Presentation != null)
                        {
                            return presentationInput.SelectedPresentation.Presentation.Id.ToString();
                        }
                    }
                    return string.Empty;

                });
                compositeRx.Add(signalRReceivingService);
                // The sending identity is the stream's presentation Id only while streaming with a
                // presentation set; otherwise an empty string.
                _ = new DataIdentityController(txHubConnection, () =>
                {
                    if (streaming.IsStreaming.GetValueOrDefault() == true && streaming.Presentation != null)
                    {
                        return streaming.Presentation.Id.ToString();
                    }
                    return string.Empty;
                });
                // The rx connection follows the presentation input: it is left alone when no
                // presentation is selected or its data is disabled, started on true only from
                // Disconnected, and stopped on false; a null value matches neither branch.
                presentationInput.IsStartedChanged += async (s, e) =>
                {
                    PresentationInputVM v = s as PresentationInputVM;
                    if (v.SelectedPresentation == null || v.SelectedPresentation.Presentation.IsDataEnabled == false)
                    {
                        return;
                    }
                    if (e == true && rxHubConnection.State == HubConnectionState.Disconnected)
                    {
                        try
                        {
                            await rxHubConnection.StartAsync();
                        }
                        catch (HttpRequestException hre)
                        {
                            // A failed start caused by HttpRequestException is logged as a warning
                            // and the handler returns, leaving the connection disconnected until
                            // the next started event.
                            EventLog.WriteEntry(SKUVM.ApplicationTitle + " Data Routing Rx HubConnection", hre.ToString(), EventLogEntryType.Warning);
                        }
                    }
                    else if (e == false)
                    {
                        await rxHubConnection.StopAsync();
                    }
                };
                // The tx connection follows streaming state with the same rules: it is skipped
                // without a presentation or with data disabled, started only from Disconnected,
                // and stopped on false.
                streaming.IsStreamingChanged += async (s, e) =>
                {
                    SoldeNiaMultiStreamingVM v = s as SoldeNiaMultiStreamingVM;
                    if (v.Presentation == null || v.Presentation.IsDataEnabled == false)
                    {
                        return;
                    }
                    if (e == true && txHubConnection.State == HubConnectionState.Disconnected)
                    {
                        try
                        {
                            await txHubConnection.StartAsync();
                        }
                        catch (HttpRequestException hre)
                        {
                            EventLog.WriteEntry(SKUVM.ApplicationTitle + " Data Routing Tx HubConnection", hre.ToString(), EventLogEntryType.Warning);
                        }
                    }
                    else if (e == false)
                    {
                        await txHubConnection.StopAsync();
                    }
                };

                if (SKUService.IsTimecodeEnabled == true)
                {
                    // With timecode enabled, the timecode input is linked to the SignalR receiver;
                    // the service is created only for what its constructor sets up.
                    _ = new VideoDataSyncService(timecodeInput, signalRReceivingService);
                }
            }


            DataIOCollectionVM.Add(compositeRx);
            if (SKUService.ShowDataOutput == true)
            {
                DataRoutingVM.InputToAdd = compositeRx;
                dataOutput.Add(compositeRx);


            }

            if (SKUService.ShowInspection == true)
            {
                // Each picture VM gets an inspection frame grab service built from its path VM and
                // picture taking, paired with its preview, and the multi service is registered for
                // later resolves.
                IEnumerable<(IInspectionFramegrabService, PreviewVM)> inspectionFramegrabList = pictureVMs.Select(static p => ((IInspectionFramegrabService)new InspectionFramegrabService(p.PicturePathVM, p.PictureTaking), p.Preview));
                MultiFramegrabService multiFramegrab = new MultiFramegrabService(inspectionFramegrabList);
                ioc.Register<MultiFramegrabService>(() => multiFramegrab);

            }

            // Every registered input reconnection service is combined into one service handed to
            // MultiInputReconnectionService.
            MultiInputReconnectionService = ioc.CreateInstance<MultiInputReconnectionService>(ioc.GetAllInstances<InputReconnectionService>());



            foreach (var blackbox in ioc.GetAllInstances<BlackboxService>().OrderBy(static b => b.Id))
            {
                // One blackbox data logging service is created per blackbox, in Id order; the
                // returned instances are not kept here.
                ioc.CreateInstance<BlackboxDataLoggingService>(blackbox);
            }

            PresentationInputVM[] presentations = ioc.GetAllInstances<PresentationInputVM>().OrderBy(static v => v.Id).ToArray();
            SoldeNiaMultiStreamingVM[] streams = ioc.GetAllInstances<SoldeNiaMultiStreamingVM>().OrderBy(static s => s.Id).ToArray();
            // If building the global settings VM throws, the exception is ignored,
            // GlobalSettingsVM is not registered with settings, and startup goes on to the
            // registrations below.
            try
            {
                GlobalSettingsVM = new GlobalSettingsVM(presentations, streams, soldeNiaWriters.ToArray(), previews, recorders.ToArray(), GridVM, ioc.GetInstance<IDispatcher>(), SKUVM.NumberOfChannels);
                settingsService.Register(GlobalSettingsVM);
            }
            catch (Exception)
            {

            }
            ioc.Register<IEnumerable<PriorityVideo>>(() => priorityVideos);
            ioc.Register<IEnumerable<InputMonitorService>>(() => priorityVideos.Select(static m => m.InputMonitorService));
            // These factories query the container when resolved rather than now, so they return
            // whatever live source, ethernet, capture, file and preview instances exist at that
            // time, sorted by Id; presentations and streams instead return the arrays captured
            // above.
            ioc.Register<LiveSourceVM[]>(() => ioc.GetAllInstances<LiveSourceVM>().OrderBy(static v => v.Id).ToArray());
            ioc.Register<EthernetInputVM[]>(() => ioc.GetAllInstances<EthernetInputVM>().OrderBy(static v => v.Id).ToArray());
            ioc.Register<CaptureSourceVM[]>(() => ioc.GetAllInstances<CaptureSourceVM>().OrderBy(static v => v.Id).ToArray());
            ioc.Register<PresentationInputVM[]>(() => presentations);
            ioc.Register(() => ioc.GetAllInstances<SoldeNiaFileClass>().ToArray());
            ioc.Register(() => streams);
            ioc.Register(() => ioc.GetAllInstances<PreviewVM>().OrderBy(static p => p.Id).ToArray());
            // The priority video service gets a snapshot array of the channels in ID order,
            // together with global settings, the SKU view model and the dispatcher.
            PriorityVideoService = new PriorityVideoService(priorityVideos.ToArray(), globalSettings, skuVM, ioc.GetInstance<SymeBex.Interfaces.IDispatcher>());
        }
    }
}
