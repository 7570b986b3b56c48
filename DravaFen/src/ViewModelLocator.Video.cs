/*
 * Builds the full object graph of one video channel and returns it bundled in a PriorityVideo.
 * Channel objects are registered in the ioc container under the one-based channel number as a
 * string, sometimes with a letter suffix, and also in the settings service. The method creates the
 * input view models, then collects their plugins and preview inputs into parallel lists. From
 * those it builds the still-picture, recording, streaming, output, overlay and storage services,
 * each gated by SKUService flags. Some objects are created through a dispatcher Invoke so they
 * exist before the next step reads them, and later lookups by key depend on registrations made
 * earlier. Several per-channel objects are also appended to lists shared across channels.
 */
using GalaSoft.MvvmLight;
using MPLATFORMLib;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Interfaces;
using SoldeNia.Core.Features.DefinedData;
using DravaFen.API.Interfaces;
using DravaFen.Factories;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Channels;
using DravaFen.Features.Data;
using DravaFen.Features.DataSync;
using DravaFen.Features.Edge;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Grid;
using DravaFen.Features.Nexus;
using DravaFen.Features.Orphie;
using DravaFen.Features.Output;
using DravaFen.Features.RDI;
using DravaFen.Features.Reconnection;
using DravaFen.Features.Recording;
using DravaFen.Features.Rayfin;
using DravaFen.Features.RTSPOutput;
using DravaFen.Features.Signalling;
using DravaFen.Features.STR;
using DravaFen.Features.Stills;
using DravaFen.Features.VideoOutput;
using DravaFen.MediaCaptureWizard;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Helpers;
using SymeBex.DVR.Models;
using SymeBex.DVR.Services;
using SymeBex.DVR.ViewModels;
using SymeBex.Extras;
using SymeBex.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Overlay.ViewModels;
using SymeBex.FenreRia.Factories;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SymeBex.SubCUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SoldeNia.Core.Desktop.Interfaces;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        /// <summary>
        /// i is zero-based: i = 0 gives channelIndex 1 and key "1", and suffixed keys such as "1e",
        /// "1c" or "1ew" name a channel's variant registrations.
        /// </summary>
        private async Task<PriorityVideo> CreateVideoAsync(int i)
        {
            var sw = Stopwatch.StartNew();
            // The "{i}-100" … "{i}-900" entries written below mark how far channel creation has
            // progressed under the same event source.
            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"Creating Channel {i}");
            var channelIndex = i + 1;
            var key = channelIndex.ToString(CultureInfo.InvariantCulture);
            var channelNameVM = new ChannelNameVM(channelIndex);
            ioc.Register(() => channelNameVM, key);
            settingsService.Register(channelNameVM);


            // Both parsers read the channel name through a delegate at call time, so a later
            // rename is picked up; they differ only in the "Videos" and "Clips" folder label.
            var parsingService = new PathParsingService(channelIndex, () => channelNameVM.ChannelName, timeSource,
                "Videos");

            var clipPathParsingService = new PathParsingService(channelIndex, () => channelNameVM.ChannelName,
                timeSource, "Clips");

            // Registering the same instance under the concrete type and the interface makes both
            // lookups for this key return one parser.
            ioc.Register<PathParsingService>(() => parsingService, key);
            ioc.Register<IPathParsingService>(() => parsingService, key);

            // The live source view model is built on a thread-pool thread.
            var sl = await Task.Run(() => LiveSourceVMFactory.Create(channelIndex, ioc));
            settingsService.Register(sl);

            var eInput = new SoldeNiaFileClass();
            var eInputLogger = new FileLoggingService(new FileInfo(@"./log/EthernetInput.log"), true);
            // The "e" suffix matters: listPlugins later resolves channelIndex + "e", which for
            // channel 1 concatenates to the same "1e" key.
            ioc.Register<IMPlugins>(() => eInput, key + "e");
            ioc.Register<IFileClass>(() => eInput, key);
            // This untyped registration is what ioc.GetInstance<SoldeNiaFileClass>(key) returns
            // when listPreviewInputs is built.
            ioc.Register(() => eInput, key);
            var ethVM = new EthernetInputVM(channelIndex, eInput, ioc.GetInstance<IDialogService>()!, eInputLogger,
                ioc.GetInstance<IDispatcher>());
            ethVM.IsStartedChanged += EthVM_IsStartedChanged;
            ioc.Register(() => ethVM, key);
            ioc.Register(() => new EthernetInputConfigurationService(ethVM, channelIndex), key);
            settingsService.Register(ethVM);

            var oInputLogger = new FileLoggingService(new FileInfo(@"./log/OrphieInput.log"), true);
            var oInput = new SoldeNiaFileClass(oInputLogger);
            var orphieVM = new OrphieInputVM(channelIndex, oInput, ioc.GetInstance<IDialogService>()!, oInputLogger,
                ioc.GetInstance<IDispatcher>());
            settingsService.Register(orphieVM);
            // Both stay null unless ShowSeaView holds; every later use checks the same flag before
            // touching them.
            STRSeaViewInputVM? str = null;
            SoldeNiaFileClass? strInput = null;
            if (SKUService.ShowSeaView)
            {
                var logger = new FileLoggingService(new FileInfo(@"./log/SeaviewInput.log"), true);
                var wrapper = new FilteredOnvifCameraService(ioc.GetInstance<IOnvifCameraFinder>()!,
                    ioc.GetInstance<IRTSPGrabber>(),
                    ioc.GetInstance<IDispatcher>(), "TCAM");
                strInput = new SoldeNiaFileClass(logger);
                str = new STRSeaViewInputVM(channelIndex, strInput, ioc.GetInstance<IDialogService>()!,
                    logger, wrapper, ioc.GetInstance<IDispatcher>());
                settingsService.Register(str);
            }

            var rInputLogger = new FileLoggingService(new FileInfo(@"./log/RayfinInput.log"), true);
            var rInput = new SoldeNiaFileClass(rInputLogger);

            // One RestHelper per channel is shared by every Rayfin view model and service below,
            // as well as by the still, storage and internal recording services.
            var rayfinIPService = new RayfinIPService();
            var restHelper = new RestHelper(rayfinIPService);
            var rayfinInputVM = new RayfinRTSPInputVM(channelIndex, rInput, restHelper, ioc.GetInstance<IDialogService>()!,
                rInputLogger, RayfinRentalAssets, ioc.GetInstance<IDispatcher>());
            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-100");
            rayfinInputVM.IsStartedChanged += RayfinInputVM_IsStartedChanged;
            var ledSettings = new LEDSettingsVM(restHelper);
            var laserSettings = new LaserSettingsVM(restHelper,ioc.GetInstance<IDispatcher>());

            // The name is looked up by Id among registered ChannelNameVMs; FirstOrDefault yields
            // null when none matches, and the delegate dereferences it only when it runs.
            var channelNameVMForPics = ioc.GetAllInstances<ChannelNameVM>().FirstOrDefault(c => c.Id == channelIndex);
            var picturePathParsingService = new PathParsingService(channelIndex, () => channelNameVMForPics.ChannelName,
                ioc.GetInstance<SoldeNia.Core.Interfaces.ITimeSourceService>(), "Stills");
            var picturePathService = new PathService(channelIndex, picturePathParsingService);
            picturePathServices.Add(picturePathService);

            var picturePathVM = new PicturePathVM(channelIndex, picturePathService);
            settingsService.Register(picturePathVM);


            var rayfinControl = new RayfinControlVM(ioc.GetInstance<IDispatcher>()!,
                ioc.GetInstance<IDialogService>()!, restHelper, channelIndex);

            var rayfinNetwork = new RayfinNetworkVM(restHelper, ioc.GetInstance<IDialogService>()!);
            var whiteBalance = new WhiteBalanceVM(restHelper, ioc.GetInstance<IDispatcher>());
            var aux0 = new AuxDevicesVM(restHelper, 0, laserSettings);
            var aux1 = new AuxDevicesVM(restHelper, 1, laserSettings);
            var imuVM = new IMUVM(restHelper);
            // Dictionary keys 0–3 match the string ids passed to each ExpansionOutputService.
            var expansionOutputs= new ObservableDictionary<int, ExpansionOutputService>();
            expansionOutputs.Add(0, new ExpansionOutputService(restHelper, "0"));
            expansionOutputs.Add(1,new ExpansionOutputService(restHelper, "1"));
            expansionOutputs.Add(2,new ExpansionOutputService(restHelper, "2"));
            expansionOutputs.Add(3, new ExpansionOutputService(restHelper, "3"));
            var expansionVM = new ExpansionVM(restHelper);

            var rayfinPanTilt = new PanAndTiltVM(channelIndex, restHelper);

            var systemInfo = new SystemInfoVM();


            var definedStrings = new RayfinDefinedDataVM(ioc.GetInstance<DefinedDataRepo>(), rayfinNetwork);
            
            var functionalSafety = new FunctionalSafety(definedStrings, ledSettings, laserSettings);

            var rayfinFileService = new RayfinFileService(restHelper);
            var rayfinPathService = new RayfinPathService(rayfinFileService);
            
            var rayfinTime = new RayfinTimeVM(new RayfinTimeService(restHelper), ioc.GetInstance<IDialogService>()!);
            
            var rayfinFile = new RayfinFileVM(rayfinFileService, ioc.GetInstance<IDialogService>()!);
            
            var multiSense = new MultiSenseSettingsVM(restHelper,ioc.GetInstance<IDispatcher>());
            
            // RayfinService gathers the Rayfin view models built above together with shared
            // collaborators such as DataIOCollectionVM and udpListener.
            var rayfinService = new RayfinService(systemInfo, rayfinInputVM, rayfinControl, rayfinIPService,
                rayfinNetwork, whiteBalance, aux0, aux1, rayfinPanTilt, ledSettings, laserSettings, DataIOCollectionVM,
                definedStrings, functionalSafety, udpListener, imuVM, rayfinFile, rayfinTime,
                ioc.GetInstance<IDialogService>()!, restHelper,expansionOutputs, expansionVM,multiSense);

            ioc.Register(() => rayfinService, key);
            ioc.Register(() => rayfinInputVM, key);
            settingsService.Register(rayfinInputVM);
            settingsService.Register(rayfinPanTilt);
            
            
            
            settingsService.Register(rayfinControl);

            
            
            FenreRiaWebRTCInput? webRTCInputModel = null;
            IDataStreamInput? webRTCInput = null;
            // Invoke runs the lambda before returning, so both variables are set when read below.
            // With timecode on, the web RTC model is wrapped as an EmbeddedTimecodeInput;
            // otherwise it is wrapped as a plain EmbeddedDataInput.
            ioc.GetInstance<IDispatcher>().Invoke(() =>
                {
                    webRTCInputModel = new FenreRiaWebRTCInput(channelIndex);
                    if (SKUService.IsTimecodeEnabled)
                    {
                        webRTCInput = new EmbeddedTimecodeInput(webRTCInputModel, timeSource);
                    }
                    else
                    {
                        webRTCInput = new EmbeddedDataInput(webRTCInputModel);
                    }
                }
                
            );
            
            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-200");
            // Only the first channel supplies the shared timecodeInput; in that branch webRTCInput
            // is an EmbeddedTimecodeInput, so the cast is not null.
            if (i == 0 && SKUService.IsTimecodeEnabled)
            {
                timecodeInput = webRTCInput as EmbeddedTimecodeInput;
            }

            var dropout = new DropoutCounter(webRTCInputModel);

            var dataInputLogger = new FileLoggingService(new FileInfo(@"./log/SoldeNiaFileClass.log"), true);
            var dataStreamInput = new EmbeddedDataInput(ioc.CreateInstance<SoldeNiaFileClass>(dataInputLogger));
            // The presentation input receives both the web RTC input and the file-based data
            // stream input, plus its own log file and the shared StreamFunctionsService.
            var presentationInputVM = ioc.CreateInstance<PresentationInputVM>(new IDataStreamInput[]
            {
                webRTCInput,
                dataStreamInput
            }, new FileLoggingService(new FileInfo(@"./log/PresentationInputVM.log"), true), channelIndex,
                StreamFunctionsService);
            ioc.Register(() => presentationInputVM, key);
            settingsService.Register(presentationInputVM);
            var inputReconnectionService = ioc.CreateInstance<InputReconnectionService>(key);
            ioc.Register(() => inputReconnectionService, key, true);

            var inputTransitioner = ioc.CreateInstance<TransitionerService>();
            // Moving the transitioner to slide 1 refreshes the presentation input.
            inputTransitioner.SlideIndexChanged += (_, e) =>
            {
                if (e == 1) presentationInputVM.RefreshCmd.Execute(null);
            };

            // For the "api" and "full_embedded" SKUs the other inputs are skipped here and in each
            // later ShowRayfinOnly check, so listInputs ends up holding only rayfinInputVM.
            var listInputs = new List<IPreviewInputVM>();
            if (SKUService.ShowRayfin || SKUService.ShowRayfinOnly)
                listInputs.Add(rayfinInputVM);
            if (!SKUService.ShowRayfinOnly)
            {
                listInputs.Add(sl);
                listInputs.Add(ethVM);

                if (SKUService.ShowOrphie)
                    listInputs.Add(orphieVM);
                listInputs.Add(presentationInputVM);
            }

            // Plugins are collected for every input whether or not its view model is listed; the
            // "l" key is resolved here but not registered in this method.
            var listPlugins = new List<IMPlugins>
            {
                ioc.GetInstance<IMPlugins>(channelIndex + "l"),
                ioc.GetInstance<IMPlugins>(channelIndex + "e"),
                dataStreamInput,
                webRTCInput as IMPlugins,
                rInput,
                oInput
            };

            if (SKUService.ShowSeaView)
            {
                if (!SKUService.ShowRayfinOnly)
                    listInputs.Add(str);
                listPlugins.Add(strInput);
            }


            // Parallels listPlugins entry for entry, with the same optional SeaView and
            // screen-capture additions.
            var listPreviewInputs = new List<IPreviewInput>
            {
                ioc.GetInstance<ILiveSource>(key),
                ioc.GetInstance<SoldeNiaFileClass>(key),
                webRTCInput as IPreviewInput,
                dataStreamInput,
                rInput,
                oInput
            };
            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-300");
            if (SKUService.ShowSeaView)
                listPreviewInputs.Add(strInput);

            // Screen capture adds its own "c"-suffixed plugin and live source, for example "1c"
            // for channel 1.
            if (SKUService.ShowScreenCapture)
            {
                var sc = await Task.Run(() => LiveSourceVMFactory.CreateCaptureSourceVM(channelIndex, ioc));
                settingsService.Register(sc);
                if (!SKUService.ShowRayfinOnly)
                    listInputs.Add(sc);
                listPlugins.Add(ioc.GetInstance<IMPlugins>(channelIndex + "c"));
                listPreviewInputs.Add(ioc.GetInstance<ILiveSource>(key + "c"));
            }

            var preview = new SoldeNiaPreview(channelIndex);
            ioc.Register(() => preview, key);
            // The preview is available both alone and as a one-element array under the same key.
            ioc.Register(() => new[] { preview }, key);
            // The lambda returns the same listPlugins instance on each call.
            ioc.Register(() => listPlugins.AsEnumerable(), key);

            // The array is taken after every optional preview input is added and is registered
            // both as IEnumerable and as an array.
            var previewInputs = listPreviewInputs.ToArray();
            ioc.Register<IEnumerable<IPreviewInput>>(() => previewInputs, key);
            ioc.Register(() => previewInputs, key);

            var rtspService = ioc.CreateInstance<RTSPConnectionService>(key);
            var rayfinConnectionService =
                ioc.CreateInstance<RayfinConnectionVM>(key, RayfinRentalAssets, ioc.GetInstance<IDialogService>()!);
            // listInputs is passed as is; the edge input is appended to it further down, after
            // this call.
            var ims = new InputMonitorService(listInputs);
            ioc.Register(() => ims, key);

            PreviewVM? previewVm = null;
            // PreviewVM is created and registered on the WPF application dispatcher; Invoke
            // returns only after that, so previewVm is set when FrameGrabService reads it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                previewVm = ioc.CreateInstance<PreviewVM>(key, preview, channelIndex);
                ioc.Register(() => previewVm, key);
            });
            var framegrabService = new FrameGrabService(previewVm!, channelIndex);
            ioc.Register(() => framegrabService, key);
            settingsService.Register(framegrabService);

            // Reports true only when the selected input is the Rayfin RTSP input, its IsStarted is
            // exactly true (null or false give false), and strobe is enabled in the LED settings.
            Func<bool> pauseStrobe = () =>
            {
                if (ims.SelectedInput is not RayfinRTSPInputVM rayfinRTSPInputVM) return false;
                if (rayfinRTSPInputVM.IsStarted != true) return false;
                return ledSettings.IsStrobeEnabled;
            };
            var rayfinInputExifService = new RayfinDataDefinitionParsingService(rayfinInputVM,
                ioc.GetInstance<IDataDefinitionParsingService>()!);

            var exifService = ioc.CreateInstance<ExifService>(rayfinInputExifService, pauseStrobe);


            var restfulInternalStillService = new RayfinInternalStillService(restHelper, exifService, systemInfo);

            var restfulStillService =
                new RayfinStillService(restHelper, exifService, systemInfo);

            // The three still sources are passed in this order along with the input monitor and
            // the channel index.
            var compositePictureTaker = new PictureSourceSelectionService(
                [
                    restfulStillService,
                    framegrabService,
                    restfulInternalStillService
                ], ims,
                channelIndex);
            var rayfinDisablerForStrobeStills =
                new StrobeDisableService(compositePictureTaker, ledSettings, ims);
            
            settingsService.Register(compositePictureTaker);

            var exifForwardingService =
                new ExifForwardingService(rayfinService, exifService, ioc.GetInstance<IDataDefinitionParsingService>());


            var pictureSavingService = new PictureSavingService(picturePathService, exifService, timeSource);
            
            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-400");
            var rdiService = new RDIService(compositePictureTaker, pictureSavingService, picturePathService, restHelper);
            rdiServices.Add(rdiService);
            var rdiVM = new RDIVM(ioc.GetInstance<IDialogService>()!, rdiService, picturePathService, rayfinPathService,
                channelIndex, restHelper, ims, previewVm, rayfinControl);
            settingsService.Register(rdiVM);
            var networkStats = new NetworkStatsService();
            ioc.Register(() => networkStats, key);


            var popoutService = ioc.CreateInstance<PopoutService>(key, channelIndex);
            ioc.GetInstance<TimedSettingsService>().Register(popoutService);

            // With audio on, each preview input is wrapped with the shared audioInput, so six
            // preview inputs give six MixedInputs; otherwise the preview inputs are used directly.
            var recordingInputs = new List<IPreviewInput>();
            if (SKUService.IsAudioEnabled)
            {
                foreach (var input in previewInputs)
                {
                    var mixedInput = new MixedInput(audioInput, input);
                    recordingInputs.Add(mixedInput);
                }
            }
            else
            {
                recordingInputs.AddRange(previewInputs);
            }

            EdgeWebRTCInputVM? edgeInput = null;
            EdgeWebRTCOutputVM? edgeOutput = null;
            
            if (SKUService.ShowEdgeDefault)
            {
                edgeInput = new EdgeWebRTCInputVM(channelIndex, webRTCInput,
                    sources, ioc.GetInstance<IDialogService>()!);
                settingsService.Register(edgeInput);
                if (!SKUService.ShowRayfinOnly)
                    listInputs.Add(edgeInput);
            }

            // Edge streaming is gated by SKUVM.AllowEdgeStreaming, not SKUService. The hub
            // connection is fetched lazily and is null while edgeSourcesService is null.
            if (SKUVM.AllowEdgeStreaming)
            {
                var edgeDataSerivce = new EdgeDataOutputService(DataRelayService,
                    () => edgeSourcesService?.GetHubConnection());

                var edgeOutputService = new EdgeOutputService(channelIndex, recordingInputs, edgeServerModel,
                    videoScalingService, new SoldeNiaWebRTCOutput(new MWebRTC_PluginClass(),
                        new FileLoggingService(new FileInfo(@"./log/SoldeNiaWebRTCOutput.log"), true)), edgeDataSerivce);

                edgeOutput = new EdgeWebRTCOutputVM(edgeOutputService, ioc.GetInstance<IDialogService>()!,
                    ioc.GetInstance<IDispatcher>(), channelIndex);
                settingsService.Register(edgeOutput);

                // Registered under a key such as "1ew" for channel 1.
                ioc.Register(() => edgeOutput, channelIndex + "ew");

            }

            SoldeNiaMultiStreamingVM? streamingVm = null;
            // The streaming view model is built on a thread-pool thread and registered with
            // TimedSettingsService instead of settingsService.
            if (SKUService.ShowStreaming)
            {
                streamingVm = await Task.Run(() =>
                    CloudStreamingFactory.CreateMultiStreamingVM(ioc, channelIndex, recordingInputs, false));
                ioc.GetInstance<TimedSettingsService>().Register(streamingVm);
            }


            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-500");
            VideoOutputVM? outputVM = null;
            if (SKUService.ShowVideoOutput)
            {
                var validOutputs = OutputHelper.GetValidOutputs();
                outputVM = ioc.CreateInstance<VideoOutputVM>(key, validOutputs, channelIndex, new MRendererClass());
                settingsService.Register(outputVM);
            }

            RTSPOutputVM? rtsp = null;
            if (SKUService.ShowRTSPOutput)
            {
                var rtspWriter = new MWriterClass();
                // Each MWriterClass in this method gets "events.use_window" set to "false" before
                // use.
                rtspWriter.PropsSet("events.use_window", "false");

                rtsp = ioc.CreateInstance<RTSPOutputVM>(key, channelIndex, rtspWriter);
                settingsService.Register(rtsp);
            }


            SoldeNiaRecorderVM? recordingVM = null;
            BlackboxService? blackbox = null;
            MediaCaptureService? mediaCaptureService = null;


            SoldeNiaWriter? encoder = null;
            // writerType is set to "vanilla" and never reassigned here, so each writerType ==
            // "vanilla" test below takes its first branch.
            var writerType = "vanilla";
            // One scaling service is shared by every writer created for this channel.
            var scalingService = new VideoScalingService();
            var appName = SKUService.ApplicationTitle;
            if (SKUService.ShowBlackbox)
            {
                var writer = new MWriterClass();

                writer.PropsSet("events.use_window", "false");
                var recordingWriterStatsService = new RecordingStatsService(writer);

                // The blackbox writer has its own MWriterClass, forces scaling and is also added
                // to the shared blackboxWriters list.
                var bbwriter = new SoldeNiaWriter("mp4", string.Empty, appName, scalingService, writer,
                    recordingWriterStatsService) { ForceScaling = true };
                blackboxWriters.Add(bbwriter);
                blackbox = ioc.CreateInstance<BlackboxService>(key, bbwriter, channelIndex,ioc.CreateInstance<FolderWatcherService>());

                ioc.Register(() => blackbox, key);
                settingsService.Register(blackbox);
            }


            SoldeNiaRecorder? recorder = null;
            // Local recording is built for the local-media-capture SKUs and for any SKU with a
            // blackbox, so recorder and mediaCaptureService are set whenever either flag holds.
            if (SKUService.ShowLocalMediaCapture || SKUService.ShowBlackbox)
            {
                MWriterClass writer = new();

                writer.PropsSet("events.use_window", "false");
                // Only the main recording writer gets a "writer.buffers" setting.
                writer.PropsSet("writer.buffers", "200");
                var recordingWriterStatsService = new RecordingStatsService(writer);
                if (writerType == "vanilla")
                    encoder = new SoldeNiaWriter("mp4", string.Empty, appName, scalingService, writer,
                        recordingWriterStatsService);


                EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-600");

                // The same parser is passed in both path-parsing positions, so recordings use the
                // "Videos" label throughout.
                recorder = new SoldeNiaRecorder(recordingInputs, ioc.GetInstance<IEnumerable<string>>(), encoder,
                    parsingService, parsingService);
                recorders.Add(recorder);

                recordingVM = new SoldeNiaRecorderVM(channelIndex, recorder, ioc.GetInstance<IDispatcher>(),
                    ioc.GetInstance<IDialogService>()!, recordingWriterStatsService);
                SoldeNiaWriter anomalyEncoder;
                {
                    MWriterClass anomalyWriter = new();
                    anomalyWriter.PropsSet("events.use_window", "false");
                    var anomalyRecordingWriterStatsService = new RecordingStatsService(anomalyWriter);
                    if (writerType == "vanilla")
                    {
                        anomalyEncoder = new SoldeNiaWriter("mp4", string.Empty, appName, scalingService, anomalyWriter,
                            anomalyRecordingWriterStatsService);
                        anomalyWriter.PropsSet("events.use_window", "false");
                    }
                    else
                    {
                        anomalyEncoder = encoder;
                    }

                    // Only the first channel assigns the shared anomaly recorder.
                    if (i == 0)
                        anomaly = new SoldeNiaRecorder(recordingInputs, ioc.GetInstance<IEnumerable<string>>(),
                            anomalyEncoder, parsingService, parsingService);
                }
                // Given the "vanilla" writer type, encoder is set here, so the channel's
                // IRecordingTimer registration is the encoder; the recorder is the fallback.
                if (encoder != null)
                    ioc.Register<IRecordingTimer>(() => encoder, key);
                else
                    ioc.Register<IRecordingTimer>(() => recorder, key);

                recordingVMs.Add(recordingVM);
                settingsService.Register(recordingVM);

                // The cast throws InvalidCastException if audioInput is not an MLiveClass.
                var audioRecordingService =
                    new AudioRecordingService((MLiveClass)audioInput, recorder, timeSource, channelIndex);
                settingsService.Register(audioRecordingService);


                if (SKUService.ShowInspection)
                {
                    ioc.Register(() => recordingVM, key);
                }

                // pictureTakingVM is shared across channels and is overwritten on each call;
                // pictureVMs keeps every channel's triple.
                pictureTakingVM = new PictureTakingVM(compositePictureTaker,
                    pictureSavingService, picturePathService, rayfinPathService, ioc.GetInstance<IDialogService>()!);

                pictureVMs.Add((picturePathVM, pictureTakingVM, previewVm!));

                var pathSourceService = new SCIPathSourceService(recorder, picturePathVM, DataLoggingVM);

                pathSourceServices.Add(pathSourceService);
                var pathSourceVm = new SCIPathSourceVM(pathSourceService) { Id = channelIndex };
                settingsService.Register(pathSourceVm);
                EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-700");
                // The IWindowGrabber cast throws if another implementation is registered.
                // GlobalSettingsVM is passed as a delegate and is read only when the service asks
                // for it.
                mediaCaptureService = new MediaCaptureService(rayfinControl!, recordingVM, ioc.GetInstance<IDispatcher>(),
                    (ForegroundWindowService)ioc.GetInstance<IWindowGrabber>(),SKUVM.NumberOfChannels,
                    pictureSavingService,pictureTakingVM,compositePictureTaker,picturePathVM,rdiVM,
                    new HotKeyService(restHelper,rayfinPanTilt, pictureTakingVM),()=>GlobalSettingsVM,channelIndex )
                {
                    MediaCaptureTransitionerService = ioc.CreateInstance<TransitionerService>(),
                    BlackboxService = blackbox,
                    Dialog = ioc.GetInstance<IDialogService>()!,
                    AudioRecordingService = audioRecordingService,
                    PathSourceVM = pathSourceVm
                    
                };
                settingsService.Register(mediaCaptureService);
                MWriterClass clipWriter = new();

                clipWriter.PropsSet("events.use_window", "false");
                var cliprRecordingWriterStatsService = new RecordingStatsService(clipWriter);
                var clipWriterEncoder = new SoldeNiaWriter("mp4", string.Empty, appName, scalingService, clipWriter,
                    cliprRecordingWriterStatsService);
                // Clip recordings get their own writer and use the "Clips" parser first and the
                // "Videos" parser second.
                clipRecorders.Add(new SoldeNiaRecorder(recordingInputs, ioc.GetInstance<IEnumerable<string>>(),
                    clipWriterEncoder, clipPathParsingService, parsingService));
            }

            SoldeNiaOverlayVM? overlaysVM = null;
            if (SKUService.ShowOverlay)
            {
                // The overlay gets the definitions of every data definition set.
                overlaysVM = OverlayVMFactory.Create(channelIndex, ioc, definitions.SelectMany(d => d.Definitions.Values));
                ioc.Register(() => overlaysVM, key);
                // Loading happens now if communicators exist; otherwise a handler is subscribed
                // that reloads the overlay each time SettingsApplied is raised, not only the first
                // time.
                if (DataIOCollectionVM.Communicators.Any())
                {
                    await overlaysVM.LoadAsync();
                }
                else
                {
                    DataIOCollectionVM.SettingsApplied += async (_, __) => { await overlaysVM.LoadAsync(); };
                }

                MessageRouter.Instance.Add(overlaysVM);
                // The overlay is registered both with the message router and as the target for
                // overlay-type messages.
                MessageIOC.Instance.Add(MessageTypes.Overlay, overlaysVM,
                    typeof(SoldeNiaOverlayVM));
            }

            if (SKUService.ShowInspection)
            {
                SoldeNiaWriter srtWriter;
                if (writerType == "vanilla")
                {
                    MWriterClass srtEncoderWriter = new();

                    srtEncoderWriter.PropsSet("events.use_window", "false");
                    var srtRecordingWriterStatsService = new RecordingStatsService(srtEncoderWriter);
                    srtWriter = new SoldeNiaWriter("mpegts", "srt://", appName, scalingService, srtEncoderWriter,
                        srtRecordingWriterStatsService) { IsSplittingEnabled = false, ForceScaling = true };
                }
                else
                {
                    srtWriter = encoder!;
                }

                soldeNiaWriters.Add(srtWriter as SoldeNiaWriter);

                // Each run of the lambda builds a new InspectorSRTOutput, and every one of them
                // shares srtWriter.
                ioc.Register(() => new Tuple<PreviewVM, InspectorSRTOutput>(previewVm!, new InspectorSRTOutput(srtWriter)),
                    key);
            }

            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-800");
            EthernetInputConfigurationService? configurationService = null;
            NetworkStatsSelectionService? nss = null;
            if (SKUService.ShowStreaming)
            {
                // streamingVm is non-null here because it was built under the same ShowStreaming
                // check. The configuration service resolved next is the one registered with ethVM
                // near the top.
                nss = new NetworkStatsSelectionService(networkStats, streamingVm!);
                configurationService = ioc.GetInstance<EthernetInputConfigurationService>(key);
                settingsService.Register(configurationService);
            }

            if (SKUService.ShowLocalMediaCapture)
            {
                RecordingDirectorySyncService recordingDirectorySyncService;
                // Only channel 1 also syncs the data logging directory.
                if (channelIndex == 1)
                {
                    recordingDirectorySyncService = new RecordingDirectorySyncService(recorder!, picturePathVM,
                        picturePathService, picturePathParsingService, dataLoggingService, dataPathParsingService);
                }
                else
                {
                    recordingDirectorySyncService = new RecordingDirectorySyncService(recorder!, picturePathVM,
                        picturePathService, picturePathParsingService);
                }

                syncServices.Add(recordingDirectorySyncService);
            }

            RecordingSelectionService? recordingSelectionService = null;
            RayfinStorageService? rayfinStorageService = null;
            CompositeRecordingTimer? compositeRecordingTimer = null;
            if (SKUService.ShowLocalMediaCapture)
            {
                // The internal recorder uses the channel's RestHelper and recordingInputs, and its
                // dispatcher is used to build its detector.
                var rayfinInternalRecorder = new RayfinInternalRecorder(
                    restHelper,
                    recordingInputs, ioc.GetInstance<IDispatcher>());
                recordingSelectionService =
                    new RecordingSelectionService(recorder!, rayfinInternalRecorder, ioc.GetInstance<IDispatcher>(),
                        ioc.GetInstance<IDialogService>()!,
                        () => mediaCaptureService.PathSourceVM.BaseDirectory);
                rayfinStorageService = new RayfinStorageService(restHelper, compositePictureTaker,
                    recordingSelectionService, overlaysVM, ims, rayfinFileService, channelIndex);
                settingsService.Register(rayfinStorageService);

                // Combines the local recorder and the internal recorder into the channel's
                // RecordingTimer; SKUs without local media capture leave it null.
                compositeRecordingTimer = new CompositeRecordingTimer(recorder,rayfinInternalRecorder);
            }

            var snapPreviewVM = new SnapPreviewVM(channelIndex, channelNameVM, previewVm, ioc.GetInstance<IDispatcher>());
            snapItemVMs.Add(snapPreviewVM);
            settingsService.Register(snapPreviewVM);
            
            EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:CreateVideoAsync", $"{i}-900");
            // Features that are turned off stay null in the result. The SRT output (caller mode)
            // and SRT input (listener mode) point at the same local endpoint, so the output loops
            // back into the input.
            var toReturn = new PriorityVideo()
            {
                ID = channelIndex,
                BlackboxService = blackbox,
                InputMonitorService = ims,
                RTSPConnectionService = rtspService,
                RayfinConnectionVM = rayfinConnectionService,
                InputTransitionerService = inputTransitioner,
                PreviewVM = previewVm!,
                SoldeNiaOutputVM = outputVM,
                SoldeNiaStreamingVM = streamingVm,
                SoldeNiaOverlayVM = overlaysVM,
                RTSPOutputVM = rtsp,
                MediaCaptureService = mediaCaptureService,
                EthernetInputConfigurationService = configurationService,
                NetworkStatsService = networkStats,
                EthernetInputVM = ethVM,
                OrphieInputVM = orphieVM,
                RayfinService = rayfinService,
                RDIVM = rdiVM,
                DropoutCounter = dropout,
                EdgeInputVM = edgeInput,
                EdgeOutputVM = edgeOutput,
                RayfinStorageService = rayfinStorageService,
                RecordingTimer =compositeRecordingTimer,
                SRTOutputVM =
                    new UDPOutputVM(preview, new MWriterClass(),
                        "srt://127.0.0.1:54321?mode=caller",
                        $"format='mpegts' protocol='srt://' video::codec='n265' video::b='1M' audio::codec='null'"),
                SRTInputVM = new UDPInputVM(preview, new MFileClass(), "srt://127.0.0.1:54321?mode=listener"),
                ChannelNameVM = channelNameVM,
                RecordingSelectionService = recordingSelectionService
            };

            // Nexus is started only after the PriorityVideo has been assembled.
            if (SKUService.ShowOverlay)
                await StartNexus(i, recorder!, overlaysVM!.CharGen, previewVm!);


            // In Rayfin-only SKUs, the Rayfin input is selected and the transitioner is set to
            // default slide 1 and moved there before returning.
            if (SKUService.ShowRayfinOnly)
            {
                await ims.SelectInput(rayfinInputVM);
                inputTransitioner.DefaultSlideIndex = 1;
                inputTransitioner.MoveDefaultCmd.Execute(null);
            }

            return toReturn;
        }
    }
}
