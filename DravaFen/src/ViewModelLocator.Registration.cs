/*
 * Builds the application's object graph in the ioc container in stages and drives startup
 * progress. RegisterBaseServicesAsync registers the dispatcher, progress reporting, dialogs,
 * updates, the JSON settings store and the data relay, routing and time-source services, then
 * shows the main window through OnCompleted. RegisterVideoAsync awaits RegisterVideoServices and
 * shuts the application down with a distinct exit code if it fails, otherwise it starts the local
 * API and loads settings. LogInAsync runs once a group id is known: it connects to the hub, gives
 * each presentation input the group's presentations, wires streaming, channel and profile
 * services, and finally clears IsInitializing. Each progress message is queued with a condition
 * delegate that a later step turns true.
 */
using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using SoldeNia.Core;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Desktop.ViewModels;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Features.Hub;
using SoldeNia.Core.Interfaces;
using SoldeNia.Core.Services;
using SoldeNia.Inspector.WPF.UI.Services;
using SoldeNia.Inspector.WPF.UI.ViewModels;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using SoldeNia.Standard.Models;
using DravaFen.Features.CloudDVR;
using DravaFen.Features.Channels;
using DravaFen.Features.ClientIO;
using DravaFen.Features.Clients;
using DravaFen.Features.Data;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Identity;
using DravaFen.Features.Location;
using DravaFen.Features.Output;
using DravaFen.Features.Rayfin;
using DravaFen.Features.SettingsWindow;
using DravaFen.Features.Toast;
using DravaFen.Helpers;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex;
using SymeBex.Communicators.Interfaces;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Services;
using SymeBex.Settings;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SymeBex.SubCUI.Controls;
using SymeBex.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        /// <summary>
        /// Reads ProgressService, the dispatcher and other objects that RegisterBaseServicesAsync
        /// puts in place, so it has to run after that method.
        /// </summary>
        private async Task LogInAsync(string groupId) {

            // Set before the first await, so the flag is already true while the hub connection is
            // still starting.
            HasStartedLoggingIn = true;

            // The version string and the group id are passed together as one tuple argument.
            ioc.CreateInstance<IdentityController>((SKUVM.Version.ToString(), groupId));

            ProgressService.Add(new Tuple<Func<bool>, string>(() => IsConnectedToHub, "Connecting to hub..."));

            await ClientHubConnectionService.StartAsync();

            // If StartAsync returns without connecting, IsConnectedToHub stays false and the
            // "Connecting to hub..." entry keeps its false condition, but login carries on.
            IsConnectedToHub = ClientHubConnectionService.IsConnected;

            var s = ioc.GetInstance<PresentationSourcesService>();
            s.GroupId = groupId;
            IEnumerable<PresentationSources> sources;

            // Only an ArgumentNullException is caught and treated as "no presentations"; any other
            // exception leaves LogInAsync.
            try {
                sources = await s.GetPresentationSourcesAsync(groupId);
            } catch (ArgumentNullException ex) {
                System.Console.WriteLine(ex);
                sources = null;
            }

            // A null result is also turned into an empty sequence, so the loops and FirstOrDefault
            // calls below never see null.
            if (sources == null) {
                sources = Enumerable.Empty<PresentationSources>();
            }

            // Inputs are handled in Id order, and the AddRange runs through IDispatcher so the
            // collection is changed on the dispatcher's thread.
            foreach(var item in ioc.GetAllInstances<PresentationInputVM>().OrderBy(v => v.Id)) {

                ioc.GetInstance<IDispatcher>().Invoke(() => {
                    item.PresentationSources.AddRange(sources);
                });

                // Takes back the presentation saved in the input's settings, now that the hub's
                // presentations are known.
                await item.SelectPresentationAsync();
            }

            // Inputs that need an access code to start their restored presentation are listed in
            // the access code dialog; StartInputsCmd then starts those whose code matches.
            AccessCodeService = new AccessCodeService(ioc.GetInstance<PresentationInputVM[]>().Where(p => !p.IgnoreAccessCode),
                ioc.GetInstance<IEnumerable<PriorityVideo>>(), StreamTransitionerService,
                ioc.GetInstance<IEnumerable<InputMonitorService>>(), ioc.GetInstance<IDispatcher>());
            AccessCodeService.CreateAccessCodeEntries();

            // The client infos are later paired with the streams by position, which is why the
            // streams are sorted by Id here.
            var repo = ioc.GetInstance<List<StreamClientInfo>>();
            var streams = ioc.GetAllCreatedInstances<SoldeNiaMultiStreamingVM>().OrderBy(v => v.Id).ToArray();

            if (SKUService.ShowStreaming) {
                // Takes the first stream by Id, so at least one SoldeNiaMultiStreamingVM must exist
                // whenever streaming is shown.
                ioc.CreateInstance<CloudDVRService>(streams[0]);
            }

            // The factory returns this same sorted array on every resolution, so consumers see the
            // streams in Id order.
            ioc.Register<IStreamConfiguration[]>(() => streams);

            ioc.GetInstance<ObservableCollection<PresentationSources>>();

            // Per-channel instances are resolved by 1-based string keys: with NumberOfChannels =
            // 2, index 0 gets key "1" and index 1 gets key "2".
            var g = new SoldeNiaFileClass[SKUVM.NumberOfChannels];
            var n = new NetworkStatsService[SKUVM.NumberOfChannels];
            for (int i = 0; i < SKUVM.NumberOfChannels; i++) {
                g[i] = ioc.GetInstance<SoldeNiaFileClass>((i + 1).ToString());
                n[i] = ioc.GetInstance<NetworkStatsService>((i + 1).ToString());
            }

            // Receives the channel count, the file and stats arrays built above and the channel
            // names sorted by Id; registering the captured instance makes later resolutions return
            // it rather than a new one.
            var channelService = ioc.CreateInstance<ChannelService>(SKUVM.NumberOfChannels, g, n, ioc.GetAllCreatedInstances<ChannelNameVM>().OrderBy(c => c.Id).ToArray());
            ioc.Register<ChannelService>(() => channelService);


            if (SKUService.ShowStreaming) {
                var toasterServiceDialogs = ioc.GetInstance<IDialogService>();
                // Streams from every registered stream collection are flattened and made distinct,
                // so a stream listed in more than one collection gets only one Warning handler;
                // each warning goes to ToasterService.ShowWarning.
                foreach (var str in ioc.GetAllInstances<IEnumerable<ISoldeNiaStream>>().SelectMany(s => s).Distinct()) {
                    var toaster = ioc.GetInstance<ToasterService>();
                    str.Warning += (_, e) => {
                        toaster.ShowWarning(e);
                    };
                }
                // ClientIOService only gets the first stream collection; First throws if no
                // collection is registered.
                var clientIoService = ioc.CreateInstance<ClientIOService>(ioc.GetAllInstances<IEnumerable<ISoldeNiaStream>>().First());
                ioc.Register<ClientIOService>(() => clientIoService);
                LocationService = ioc.CreateInstance<LocationService>();
                ioc.Register<LocationService>(() => LocationService);
                ioc.CreateInstance<ClientIOController>();
                // This is a factory, so the ChannelNameVM array is rebuilt and re-sorted by Id
                // every time it is resolved.
                ioc.Register<ChannelNameVM[]>(() => ioc.GetAllCreatedInstances<ChannelNameVM>().OrderBy(v => v.Id).ToArray());

                // Ties the hub connection to the Rayfin detection service, the RTSP input keyed
                // "1" and the first stream by Id.
                RayfinSignalRConnectionController rayfinController = new RayfinSignalRConnectionController(ioc.GetInstance<HubConnection>(), ioc.GetInstance<HubService>(),
                    RayfinDetectionService,
                    ioc.GetInstance<RayfinRTSPInputVM>("1"), streams[0]);

                ioc.CreateInstance<ChannelController>();
            }
            // Profiles are configured before their API is started.
            if (SKUService.UseProfiles) {
                ConfigureProfiles();
                StartProfileAPI();
            }

            // Each stream refreshes its presentations one after another before streams are paired
            // with client infos below.
            foreach (var add in streams) {
                await add.RefreshPresentationsAsync();
            }

            // Pairs clients and streams up to the shorter list: with 3 client infos and 2 streams
            // only the first two clients are used, and with 1 client only stream 0 gets one.
            for (int i = 0; i < Math.Min(repo.Count(), streams.Count()); i++) {
                var sc = repo[i];
                streams[i].StreamClientInfo = sc;
                // Picks the presentation whose Id matches the stream's saved PresentationId, falls
                // back to the first source, and stays null when there are no sources.
                streams[i].Presentation = sources.FirstOrDefault(s => s.Presentation.Id == streams[i].PresentationId)?.Presentation;
                if (streams[i].Presentation == null) {
                    streams[i].Presentation = sources.FirstOrDefault()?.Presentation;
                }
                // A stream starts by itself only if StreamOnStart is set, a presentation was found
                // and that presentation is not one-time.
                if (streams[i].StreamOnStart && streams[i].Presentation != null && !streams[i].Presentation.IsOneTime) {
                    streams[i].StartAsync(0);
                }
            }

            // Reconnection monitoring starts only after every stream has its client info and
            // presentation.
            MultiInputReconnectionService.Start();

            // Satisfies the "Initializing:" progress condition added in RegisterBaseServicesAsync.
            IsInitializing = false;
        }

        /// <summary>
        /// Shows the main window through the dispatcher and, on close, saves settings and ends
        /// every process named "node".
        /// </summary>
        private void OnCompleted() {
            ioc.GetInstance<IDispatcher>().Invoke(() => {
                Application.Current.MainWindow.Visibility = Visibility.Visible;
                Application.Current.MainWindow.Closed += (_, __) => {
                    settingsService.Save();
                    SystemCommandHelper.KillAllProcesses("node");
                };
            });
        }

        private async Task RegisterBaseServicesAsync() {
            // Registered first because many services created below resolve IDispatcher.
            ioc.Register<IDispatcher>(() => new DVRODispatcher());

            // The progress service is started before any entries are added to it.
            ProgressService = ioc.CreateInstance<ProgressService>();
            ProgressService.Run();

            // Stays listed until LogInAsync sets IsInitializing to false.
            ProgressService.Add(new Tuple<Func<bool>, string>(() => !IsInitializing, "Initializing:"));
            ioc.Register<ProgressService>(() => ProgressService);

            var snackbarService = new SnackbarService();
            SnackbarVM = new SnackbarVM(snackbarService);
            ioc.Register<SnackbarService>(() => snackbarService);

            ioc.Register<ProxyVM>();

            SettingsWindowService = new SettingsWindowService();

            FolderPickingService = new SoldeNia.Standard.Inspections.Services.FolderPickingService();

            // The overlay transitioner exists only in overlay SKUs and begins on slide index 1.
            if (SKUService.ShowOverlay) {
                OverlaysTransitioner = ioc.CreateInstance<TransitionerService>();
                OverlaysTransitioner.ActiveSlideIndex = 1;
            }

            ioc.Register<EnvironmentService>();
            EnvironmentService = ioc.GetInstance<EnvironmentService>();

            // An IDialogService that is already registered is kept; the default one is added only
            // when none exists.
            if (!ioc.IsRegistered<IDialogService>()) {
                ioc.Register<IDialogService, SoldeNiaDialogService>();
            }

            EmailService emailService = new EmailService(new Uri("https://emailrelay.example"), "<email-relay-api-key>");
            // The update container name is SKUService.Container plus the suffix for the current
            // deployment environment.
            UpdateService = new UpdateService(SKUService.Container + EnvironmentHelpers.ContainerSuffix(EnvironmentService.DeploymentEnvironment), SKUVM.Version.ToString(),
                ioc.GetInstance<IDialogService>(), EnvironmentService.DeploymentEnvironment, emailService);
            ioc.Register(() => UpdateService);

            RomService = new RayfinRomService(ioc.GetInstance<IDispatcher>(), SKUVM.Version, ioc.GetInstance<IDialogService>());

            ioc.Register(() => Application.Current.MainWindow);

            // Settings live at BaseDirectory\Settings\settings.json.
            var settingsFile = new FileInfo(System.IO.Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + @"\Settings\").FullName, "settings.json"));

            var jsonCrud = new JSONFileCRUD(settingsFile, new RobinsonSerializationBinder());
            // When loading fails, the error message stays in the progress list until a background
            // task clears showSettingsError after 24 seconds; the failure is written to the event
            // log and startup continues with this store registered.
            var showSettingsError = true;
            try {
                jsonCrud.Load();
            } catch (Exception ex) {
                ProgressService.Add(new Tuple<Func<bool>, string>(() => !showSettingsError, $"ErrorCode:0001 Error opening settings. Please contact support@vendor.example"));
                Task.Run(async () => {
                    await Task.Delay(TimeSpan.FromSeconds(24));
                    showSettingsError = false;
                });
                EventLog.WriteEntry(SKUVM.ApplicationTitle + ":SettingsLoadError", "Error opening settings file: " + ex, EventLogEntryType.Error);
            }

            ioc.Register<ICRUD>(() => jsonCrud);
            ioc.Register<JSONFileCRUD>(() => jsonCrud);

            // Objects registered with this service below are saved on a two-minute interval and
            // also when the main window closes.
            settingsService = ioc.CreateInstance<TimedSettingsService>(TimeSpan.FromMinutes(2));
            ioc.Register<TimedSettingsService>(() => settingsService);

            settingsService.Register(AppInfo);

            var jsonCRUD = ioc.GetInstance<ProxyVM>();
            settingsService.Register(jsonCRUD);

            ioc.Register<IMessageRouter>(() => MessageRouter.Instance);

            // Inputs and outputs differ only in their broadcast entry, a listener for inputs and a
            // broadcaster for outputs; the names they are registered under select the list when
            // DataSelectionVM is created.
            var communicationInputs = new Tuple<Type, string, ICommunicator>[] {
                new Tuple<Type, string, ICommunicator>(typeof(NamedUDPCommunicator), "UDP", null),
                new Tuple<Type, string, ICommunicator>(typeof(NamedTCPCommunicator), "TCP", null),
                new Tuple<Type, string, ICommunicator>(typeof(NamedSerialCommunicator), "Serial", null),
                new Tuple<Type, string, ICommunicator>(typeof(NamedUDPBroadcastListener), "UDP Broadcast", null)
            };

            var communicationOutputs = new Tuple<Type, string, ICommunicator>[] {
                new Tuple<Type, string, ICommunicator>(typeof(NamedUDPCommunicator), "UDP", null),
                new Tuple<Type, string, ICommunicator>(typeof(NamedTCPCommunicator), "TCP", null),
                new Tuple<Type, string, ICommunicator>(typeof(NamedSerialCommunicator), "Serial", null),
                new Tuple<Type, string, ICommunicator>(typeof(NamedObservableUDPBroadcaster), "UDP Broadcast", null)
            };

            ioc.Register<IEnumerable<Tuple<Type, string, ICommunicator>>>(() => communicationInputs, "communicationInputs");

            ioc.Register<IEnumerable<Tuple<Type, string, ICommunicator>>>(() => communicationOutputs, "communicationOutputs");

            // Two relays exist: the unnamed one carries input data and is what unnamed
            // DataRelayService resolutions return, while the "dataoutput" one is what
            // DataRoutingService is built from.
            DataRelayService = ioc.CreateInstance<DataRelayService>();

            ioc.Register<DataRelayService>(() => DataRelayService);

            dataOutput = new DataRelayService();
            ioc.Register<DataRelayService>(() => dataOutput, "dataoutput");

            DataRoutingService = ioc.CreateInstance<DataRoutingService>("dataoutput");
            ioc.Register<DataRoutingService>(() => DataRoutingService);

            LastReceivedService = ioc.CreateInstance<LastReceivedService>();
            ioc.Register<LastReceivedService>(() => LastReceivedService);

            DataIOCollectionVM = ioc.CreateInstance<DataIOCollectionVM>(ioc.GetInstance<DataRelayService>(), 0);

            var features = new List<string>();
            if (SKUService.ShowOverlay) {
                features.Add("overlays");
            }
            if (SKUService.ShowStreaming) {
                features.Add("transmission");
            }
            if (SKUService.ShowDataOutput) {
                features.Add("output");
            }
            if (SKUService.ShowLocalMediaCapture || SKUService.ShowBlackbox) {
                features.Add("logging");
            }
            // Worked cases: ["overlays", "transmission"] gives "overlays, transmission, and
            // filtering"; ["output"] gives "output and filtering"; an empty list gives just
            // "filtering".
            var andFiltering = (features.Count() > 1 ? "," : string.Empty) + (features.Any() ? " and " : string.Empty) + "filtering";

            DataIOCollectionVM.HintText = "Add a sensor data source that you can use for " + String.Join(", ", features) + andFiltering + ".";
            DataIOCollectionVM.DataHeader = SKUService.ShowDataOutput ? "Data I/O" : "Data Input";
            ioc.Register<DataIOCollectionVM>(() => DataIOCollectionVM, "datainput");
            
            DataSelectionVM = ioc.CreateInstance<DataSelectionVM>("communicationInputs");
            ioc.Register<DataSelectionVM>(() => DataSelectionVM);

            DataWizardService = ioc.CreateInstance<DataWizardService>(ioc.GetInstance<DataIOCollectionVM>("datainput"), DataRelayService, "Input");

            settingsService.Register(DataIOCollectionVM);

            // On any read or parse failure the list stays empty and the error is logged; a null
            // parse result makes AddRange throw, which is caught the same way.
            definitions = new List<DataDefinition>();
            try {
                var defintions = JsonConvert.DeserializeObject<List<DataDefinition>>(File.ReadAllText(
                    new FileInfo(System.IO.Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + @"\").FullName, "datadefinitions.json")).FullName));
                definitions.AddRange(defintions);
            } catch (Exception ex) {
                EventLog.WriteEntry(SKUVM.ApplicationTitle + ":RegisterVideoServices", $"Error deserializing data definitions: {ex}", EventLogEntryType.Error);
            }

            var dataDefiningService = new DataDefiningService(definitions);

            var dataDefinitionParsingService = new DataDefinitionParsingService(DataRelayService, dataDefiningService);
            ioc.Register<IDataDefinitionParsingService>(() => dataDefinitionParsingService);

            // The data time source and its view model read from the same parsing service, so data
            // time follows the registered definitions.
            var timeSourceFromData = new DataTimeSource(dataDefinitionParsingService);

            ioc.Register(() => new DefinedDataRepo(DataRelayService, dataDefiningService));

            DataTimeSourceVM = new DataTimeSourceVM(-1, ioc.GetInstance<DataIOCollectionVM>("datainput"), timeSourceFromData);
            settingsService.Register(DataTimeSourceVM);

            // PC time and data time are combined into one source, and that composite is what
            // ITimeSourceService resolves to.
            compositeTimeSource = new CompositeTimeSource(new PCTimeSource(), timeSourceFromData);
            TimeSourceVM = new TimeSourceVM(compositeTimeSource);
            ioc.Register<ITimeSourceService>(() => compositeTimeSource);
            settingsService.Register(TimeSourceVM);

            ioc.Register<INotifier>(() => DataRelayService);

            ioc.Register<ILogger>(() => SoldeNiaLogger.Instance);

            // Output selection and routing exist only when the SKU shows data output.
            if (SKUService.ShowDataOutput) {
                OutputDataSelectionVM = ioc.CreateInstance<DataSelectionVM>("communicationOutputs");

                DataRoutingVM = ioc.CreateInstance<DataRoutingVM>(ioc.GetInstance<DataRoutingService>(), 0);
                settingsService.Register(DataRoutingVM);
            }

            TagsVM = new SoldeNia.Core.Desktop.ViewModels.TagsVM();

            // Called last so the main window becomes visible only after every base service is
            // registered.
            OnCompleted();
        }

        /// <summary>
        /// The "Configuring video sources" entry stays until loading turns false, which happens
        /// only after settings are loaded.
        /// </summary>
        private async Task RegisterVideoAsync()
        {
            bool loading = true;
            ProgressService.Add(new Tuple<Func<bool>, string>(() => !loading, "Configuring video sources"));
            var task = RegisterVideoServices();
            try
            {
                await task;
            } catch (Exception ex)
            {
                // A failure while registering video services is logged with its inner exception
                // and ends the application with exit code 1001.
                EventLog.WriteEntry(SKUVM.ApplicationTitle + ":RegisterVideoAsync", ex + "\nInner Exception:\n" + ex.InnerException?.Message + "\n"+ex.InnerException?.StackTrace, EventLogEntryType.Error);
                Application.Current.Shutdown(1001);
                return;
            }

            if (task.Exception != null)
            {
                // If the task still reports an exception, it is logged the same way and the
                // application exits with code 1002.
                EventLog.WriteEntry(SKUVM.ApplicationTitle + ":RegisterVideoAsync", task.Exception?.ToString() + "\nInner Exception:\n" + task.Exception.InnerException?.Message + "\n" + task.Exception.InnerException?.StackTrace, EventLogEntryType.Error);
                Application.Current.Shutdown(1002);
                return;
            }

            // Inspection web servers are awaited before the local API starts, and settings load
            // last.
            if (SKUService.ShowInspection)
            {
                await StartInspectionWebServers();
            }
            StartLocalAPI();

            await LoadSettingsAsync();

            loading = false;
        }
    }
}
