/*
 * Holds the application's services and view models as bindable properties and wires them into the
 * shared SimpleIoc container. The constructor binds to the default container and calls Start, and
 * the helper methods here configure a SignalR client hub connection and a file-backed profile
 * store, and load settings. Startup status is reported to ProgressService as pairs of a predicate
 * and a message. Each predicate reads a flag owned by this class, so how long a message lasts
 * depends on when that flag changes. Groups of recorders, writers, servers and view models are
 * kept in ConcurrentBag fields so several threads can add to them.
 */
using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using SoldeNia.Core;
using SoldeNia.Core.Communicators;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Desktop.ViewModels;
using SoldeNia.Core.Features;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Features.Hub;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Core.Interfaces;
using SoldeNia.Core.Models;
using SoldeNia.Inspector.WPF.UI;
using SoldeNia.Inspector.WPF.UI.ViewModels;
using SoldeNia.Inspector.WPF.ViewModels;
using SoldeNia.Standard.Inspections.Services;
using DravaFen.API;
using DravaFen.Features;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Data;
using DravaFen.Features.DataSync;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Grid;
using DravaFen.Features.Hub;
using DravaFen.Features.Inspector;
using DravaFen.Features.Location;
using DravaFen.Features.MSAL;
using DravaFen.Features.Profiles;
using DravaFen.Features.Rayfin;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using DravaFen.Features.SettingsWindow;
using DravaFen.Features.Stills;
using DravaFen.Features.Nexus;
using DravaFen.Features.Edge;
using DravaFen.Helpers;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.DVR.Features.Encoding;
using SymeBex.FenreRia;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Services;
using SymeBex.Settings;
using SymeBex.FenreRia.ViewModels;
using SymeBex.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        /// <summary>
        /// Only this class can assign it; the predicate added in ActivationService_Activated reads
        /// it, so that progress message lasts until this becomes true.
        /// </summary>
        public bool IsConnectedToHub { get; private set; }
		/// <summary>
		/// Points at SimpleIoc.Default, so registrations made here are visible to any other code
		/// that resolves from the default container.
		/// </summary>
		private readonly SimpleIoc ioc;
        public ViewModelLocator()
        {
			// The container must be assigned before Start, because the configuration methods below
			// register and create instances through it.
			ioc = SimpleIoc.Default;
			Start();
		}
		/// <summary>
		/// A plain List, unlike the bags below, so adding to it from several threads at once is not
		/// synchronized.
		/// </summary>
		public List<RTSPConnectionService> RTSPConnectionServices { get; } = new List<RTSPConnectionService>();
		List<SoldeNiaRecorder> clipRecorders = new List<SoldeNiaRecorder>();
        
        /// <summary>
        /// ConcurrentBag allows concurrent adds without locking but keeps no order, so enumeration
        /// order need not match insertion order.
        /// </summary>
        ConcurrentBag<NexusTCPServer> nexusTCPServers = new ConcurrentBag<NexusTCPServer>();
        ConcurrentBag<SCIPathSourceService> pathSourceServices = new ConcurrentBag<SCIPathSourceService>();
        ConcurrentBag<EdgeSource> sources = new ConcurrentBag<EdgeSource>();
        ConcurrentBag<RecordingDirectorySyncService> syncServices = new ConcurrentBag<RecordingDirectorySyncService>();
        /// <summary>
        /// Each entry keeps the path, capture and preview view models that belong together as one
        /// named tuple.
        /// </summary>
        ConcurrentBag<(PicturePathVM PicturePathVM, PictureTakingVM PictureTaking, PreviewVM Preview)> pictureVMs = new ConcurrentBag<(PicturePathVM, PictureTakingVM, PreviewVM)>();
        ConcurrentBag<SoldeNiaRecorderVM> recordingVMs = new ConcurrentBag<SoldeNiaRecorderVM>();
        ConcurrentBag<SoldeNiaRecorder> recorders = new ConcurrentBag<SoldeNiaRecorder>();
        ConcurrentBag<RDIService> rdiServices = new ConcurrentBag<RDIService>();
        ConcurrentBag<SnapPreviewVM> snapItemVMs = new ConcurrentBag<SnapPreviewVM>();
        ConcurrentBag<SoldeNiaWriter> soldeNiaWriters = new ConcurrentBag<SoldeNiaWriter>();
        ConcurrentBag<PathService> picturePathServices = new ConcurrentBag<PathService>();
        ConcurrentBag<SoldeNiaWriter> blackboxWriters = new ConcurrentBag<SoldeNiaWriter>();
        /// <summary>
        /// These fields stay null until they are assigned elsewhere in the class.
        /// </summary>
        EmbeddedTimecodeInput timecodeInput;
        VideoScalingService videoScalingService;
		FenreRiaSource audioInput;
		AccessCodeService accessCodeServicemyVar;
        /// <summary>
        /// The public setter goes through ObservableObject.Set, which updates the field and raises
        /// PropertyChanged only when the new value differs from the current one.
        /// </summary>
        public AccessCodeService AccessCodeService
        {
            get { return accessCodeServicemyVar; }
            set { Set(ref accessCodeServicemyVar, value); }
        }

        ActivationService activationService;
        public ActivationService ActivationService
        {
            get { return activationService; }
            private set { Set(ref activationService, value); }
        }

        /// <summary>
        /// Auto-properties like these raise no change notification, so a binding that read them
        /// before they were assigned does not refresh.
        /// </summary>
        public ApplicationInfo AppInfo { get; private set; }
        
        public UpdateService UpdateService { get; private set; }
        public RayfinRomService RomService { get; private set; }
        public StreamFunctionsService StreamFunctionsService { get; private set; }
        public RayfinRentalAssets RayfinRentalAssets { get; private set; }
        public RayfinUpdateVM RayfinUpdateVM { get; private set; }

        SoldeNiaRecorder anomaly;
        AudioInputVM audioInputVM;
        public AudioInputVM AudioInputVM
        {
            get { return audioInputVM; }
            private set { Set(ref audioInputVM, value); }
        }

        InspectorAudioService audioService;

        ClientHubConnectionService clientHubConnectionService;
        public ClientHubConnectionService ClientHubConnectionService
        {
            get { return clientHubConnectionService; }
            private set { Set(ref clientHubConnectionService, value); }
        }

        DataIOCollectionVM dataIOCollectionVM;
        public DataIOCollectionVM DataIOCollectionVM
        {
            get { return dataIOCollectionVM; }
            private set { Set(ref dataIOCollectionVM, value); }
        }

        DataLoggingVM dataLoggingVM;
        public DataLoggingVM DataLoggingVM
        {
            get { return dataLoggingVM; }
            set { Set(ref dataLoggingVM, value); }
        }

        DataRelayService dataOutput;
        
        DataRelayService inputRelay;
        public DataRelayService DataRelayService
        {
            get { return inputRelay; }
            private set { Set(ref inputRelay, value); }
        }

        DataRoutingService dataRoutingService;
        public DataRoutingService DataRoutingService
        {
            get { return dataRoutingService; }
            private set { Set(ref dataRoutingService, value); }
        }

        DataRoutingVM dataRoutingVM;
        public DataRoutingVM DataRoutingVM
        {
            get { return dataRoutingVM; }
            private set { Set(ref dataRoutingVM, value); }
        }

        DataSelectionVM dataSelectionVM;
        public DataSelectionVM DataSelectionVM
        {
            get { return dataSelectionVM; }
            private set { Set(ref dataSelectionVM, value); }
        }

        DataSelectionVM outputDataSelectionVM;
        public DataSelectionVM OutputDataSelectionVM
        {
            get { return outputDataSelectionVM; }
            private set { Set(ref outputDataSelectionVM, value); }
        }

        DataWizardService dataWizardService;
        public DataWizardService DataWizardService
        {
            get { return dataWizardService; }
            private set { Set(ref dataWizardService, value); }
        }

        InspectionFilePickingService dialogFilePickingService;
        public InspectionFilePickingService DialogFilePickingService
        {
            get { return dialogFilePickingService; }
            private set { Set(ref dialogFilePickingService, value); }
        }

        DivePlanVM divePlanVM;
        public DivePlanVM DivePlanVM
        {
            get { return divePlanVM; }
            private set { Set(ref divePlanVM, value); }
        }

        EdgeServerVM edgeServerVM;
        public EdgeServerVM EdgeServerVM
        {
            get { return edgeServerVM; }
            private set { Set(ref edgeServerVM, value); }
        }

        public EnvironmentService EnvironmentService { get; private set; }

        EventsVM eventsVM;
        public EventsVM EventsVM
        {
            get { return eventsVM; }
            private set { Set(ref eventsVM, value); }
        }

        FolderPickingService folderPickingService;
        public FolderPickingService FolderPickingService
        {
            get { return folderPickingService; }
            private set { Set(ref folderPickingService, value); }
        }

        GlobalSettingsVM globalSettings;
        public GlobalSettingsVM GlobalSettingsVM
        {
            get { return globalSettings; }
            private set { Set(ref globalSettings, value); }
        }

        /// <summary>
        /// The backing field is spelled differently from the property; Set still raises
        /// PropertyChanged for HasStartedLoggingIn, the name of the calling property.
        /// </summary>
        bool hasStartedLogginIn;
        public bool HasStartedLoggingIn
        {
            get { return hasStartedLogginIn; }
            private set { Set(ref hasStartedLogginIn, value); }
        }

        LocationService locationService;
        public LocationService LocationService
        {
            get { return locationService; }
            private set { Set(ref locationService, value); }
        }

        LastReceivedService lastReceivedService;
        public LastReceivedService LastReceivedService
        {
            get { return lastReceivedService; }
            private set { Set(ref lastReceivedService, value); }
        }

        LicenseService licenseService;
        
        public MAPIService ManagementService { get; private set; }

        MultiInputReconnectionService multiInputReconnectionService;
        public MultiInputReconnectionService MultiInputReconnectionService
        {
            get { return multiInputReconnectionService; }
            private set { Set(ref multiInputReconnectionService, value); }
        }

        MultiRayfinControlVM multiRayfinControlVM;
        public MultiRayfinControlVM MultiRayfinControlVM
        {
            get { return multiRayfinControlVM; }
            private set { Set(ref multiRayfinControlVM, value); }
        }

        MultiRayfinRecordingVM multiRayfinRecordingVM;
        public MultiRayfinRecordingVM MultiRayfinRecordingVM
        {
            get { return multiRayfinRecordingVM; }
            private set { Set(ref multiRayfinRecordingVM, value); }
        }

        PictureTakingVM pictureTakingVM;

        MultiRayfinStillVM multiRayfinStillVM;
        public MultiRayfinStillVM MultiRayfinStillVM
        {
            get { return multiRayfinStillVM; }
            private set { Set(ref multiRayfinStillVM, value); }
        }

        MultiWhiteBalanceVM multiWhiteBalanceVM;
        public MultiWhiteBalanceVM MultiWhiteBalanceVM
        {
            get { return multiWhiteBalanceVM; }
            private set { Set(ref multiWhiteBalanceVM, value); }
        }

        OnvifCameraService onvifCameraService;
        public OnvifCameraService OnvifCameraService
        {
            get { return onvifCameraService; }
            private set { Set(ref onvifCameraService, value); }
        }

        /// <summary>
        /// Starts true, so anything bound to IsInitializing sees the initializing state before any
        /// startup work has run.
        /// </summary>
        bool isInitializing = true;
        public bool IsInitializing
        {
            get { return isInitializing; }
            private set { Set(ref isInitializing, value); }
        }

        TransitionerService overlaysTransitioner;
        public TransitionerService OverlaysTransitioner
        {
            get { return overlaysTransitioner; }
            set { Set(ref overlaysTransitioner, value); }
        }

        PriorityVideoService priorityVideoService;
        public PriorityVideoService PriorityVideoService
        {
            get { return priorityVideoService; }
            private set { Set(ref priorityVideoService, value); }
        }

        EdgeServerModel edgeServerModel;

        EdgeSourcesService edgeSourcesService;

        public GridService GridService
        {
            get { return gridService; }
            private set { Set(ref gridService, value); }
        }
        GridService gridService;

        public GridVM GridVM
        {
            get { return gridVM; }
            private set { Set(ref gridVM, value);}
        }

        GridVM gridVM;

        public DravaFen.Features.Inspector.InspectorService InspectorService
        {
            get { return inspectorService; }
            set { Set(ref inspectorService, value);}
        }

        ProgressService progressService;
        public ProgressService ProgressService
        {
            get { return progressService; }
            private set { Set(ref progressService, value); }
        }

        ProxyVM proxyVM;

        /// <summary>
        /// Resolved from the container on first read and cached afterwards. ProxyVM must be
        /// registered before the first read, and later reads return the cached instance without
        /// raising change notification.
        /// </summary>
        public ProxyVM ProxyVM
        {
            get
            {
                if (proxyVM == null)
                    proxyVM = ioc.GetInstance<ProxyVM>();

                return proxyVM;
            }
        }


        RayfinDetectionService rayfinDetectionService;
        public RayfinDetectionService RayfinDetectionService
        {
            get { return rayfinDetectionService; }
            private set { Set(ref rayfinDetectionService, value); }
        }

        RayfinControlVM rayfinControl;

        public SettingsWindowService SettingsWindowService
        {
            get { return settingsWindowService; }
            set { Set(ref settingsWindowService, value);}
        }

        SettingsWindowService settingsWindowService;

        public LicenseService LicenseService
        {
            get { return licenseService; }
            set { Set(ref licenseService, value);}
        }

        public SKUVM SKUVM
        {
            get { return skuVM; }
            set { Set(ref skuVM, value);}
        }

        SKUVM skuVM;
        public SignInVM SignInVM
        {
            get { return signInVM; }
            set { Set(ref signInVM, value);}
        }

        SignInVM signInVM;
        public SnackbarVM SnackbarVM { get; private set; }

        TimedSettingsService settingsService;
        public StreamLogInService StreamLoginService
        {
            get { return streamLoginService; }
            private set { Set(ref streamLoginService, value); }
        }

        StreamLogInService streamLoginService;

        StreamTransitionerService streamTransitionerService;
        public StreamTransitionerService StreamTransitionerService
        {
            get { return streamTransitionerService; }
            set { Set(ref streamTransitionerService, value); }
        }

        List<DataDefinition> definitions;

        TagsVM tagsVM;
        public TagsVM TagsVM
        {
            get { return tagsVM; }
            set { Set(ref tagsVM, value);}
        }

        ValidationService validationService;
        public ValidationService ValidationService
        {
            get { return validationService; }
            private set { Set(ref validationService, value); }
        }

        TimeSourceVM timeSourceVM;
        public TimeSourceVM TimeSourceVM
        {
            get { return timeSourceVM; }
            private set { Set(ref timeSourceVM, value); }
        }

        CompositeTimeSource compositeTimeSource;
        /// <summary>
        /// Created when the object is constructed, unlike the other time-source fields, so it
        /// exists before Start runs.
        /// </summary>
        CompositeNexusTimeSource compositeNexusTimeSource=new CompositeNexusTimeSource();

        DataTimeSourceVM dataTimeSourceVM;
        public DataTimeSourceVM DataTimeSourceVM
        {
            get { return dataTimeSourceVM; }
            private set { Set(ref dataTimeSourceVM, value); }
        }

        ITimeSourceService timeSource;
        SubCUDPListener udpListener;
        DataLoggingService dataLoggingService;
        PathParsingService dataPathParsingService;
        private DravaFen.Features.Inspector.InspectorService inspectorService;

        MultiChannelEdgeOutputVM multiChannelEdgeOutputVM;

        /// <summary>
        /// Handles the activation result. On success it queues a "Connecting for the first time..."
        /// message whose predicate polls IsConnectedToHub, so the message stays until the hub flag
        /// becomes true. On failure nothing is added.
        /// </summary>
        private void ActivationService_Activated(object sender, SoldeNia.Standard.Models.ActivationResult e)
        {
            if (e.IsSuccess)
            {
                ProgressService.Add(Tuple.Create<Func<bool>, string>(() => { return IsConnectedToHub; }, "Connecting for the first time..."));
            }
        }

        /// <summary>
        /// Builds one SignalR HubConnection and registers it, then a HubService and a
        /// ClientHubConnectionService, as single shared instances. EnvironmentService must already
        /// be set, because the URL is derived from its DeploymentEnvironment.
        /// </summary>
        private void ConfigureClientHub()
        {
            // The environment name from EnvironmentHelpers is inserted into the host name, so each
            // deployment environment gets its own hub address.
            string url = "https://clienthub" + EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment) + ".vendor.example/ClientHub";

            // WithAutomaticReconnect takes a custom IRetryPolicy, so after a dropped connection
            // the reconnect behaviour comes from ForeverRetryPolicy rather than SignalR's default
            // retry schedule.
            HubConnection hubConnection = new HubConnectionBuilder().WithUrl(url).WithAutomaticReconnect(new DravaFen.Models.ForeverRetryPolicy()).Build();
            // With these values the client sends a keep-alive ping every 2 seconds and treats the
            // connection as lost if nothing arrives from the server for 60 seconds. The automatic
            // reconnect then takes over.
            hubConnection.ServerTimeout = TimeSpan.FromSeconds(60);
            hubConnection.KeepAliveInterval = TimeSpan.FromSeconds(2);

            // The lambda returns the same captured instance on every resolve, so every consumer
            // shares one connection. It is registered before the CreateInstance calls below so
            // that constructors asking for a HubConnection can resolve it.
            ioc.Register<HubConnection>(() => hubConnection);

            // CreateInstance builds the object with the container, and registering a lambda that
            // returns it makes later resolves of HubService get this same instance.
            HubService hubService = ioc.CreateInstance<HubService>();
            ioc.Register<HubService>(() => hubService);

            ClientHubConnectionService = ioc.CreateInstance<ClientHubConnectionService>();
            // Consumers that ask for IConnectionService receive this ClientHubConnectionService,
            // through the property that raised change notification when it was set.
            ioc.Register<IConnectionService>(() => ClientHubConnectionService);   
        }

        /// <summary>
        /// Opens the profile store from the application's Settings folder, registers it and a
        /// ProfileService in the container, and then creates a ProfileController. SKUVM must be set
        /// first, because its title and channel count are read here.
        /// </summary>
        private void ConfigureProfiles()
        {
            AutoIncrementCRUD<Profile> crud;
            // The path is joined by plain string concatenation, so it relies on BaseDirectory
            // ending with a path separator.
            var fileInfo = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + @"Settings\profiles.json");
            
            try
            {
                // If opening the existing file throws, the file is deleted and the store is opened
                // again. A corrupt or unreadable profiles file is therefore replaced and its saved
                // profiles are lost. An exception from the second attempt is not caught and leaves
                // the method.
                crud = new AutoIncrementCRUD<Profile>(fileInfo);
            }
            catch
            {
                File.Delete(fileInfo.FullName);
                crud = new AutoIncrementCRUD<Profile>(fileInfo);
            }
            try
            {
                // Writing to the Windows event log can fail, for example when the event source is
                // not registered, so any exception is swallowed to keep profile setup from
                // stopping.
                System.Diagnostics.EventLog.WriteEntry(SKUVM.ApplicationTitle + ":ConfigureProfiles", "Opening profiles: " + fileInfo.FullName);
            }
            catch (Exception)
            {
            }

            // Registered before ProfileService is created, so its constructor can resolve this
            // store instance.
            ioc.Register<AutoIncrementCRUD<Profile>>(() => { return crud; });
            // The channel count from SKUVM is passed as an explicit constructor argument, and the
            // created service is then registered so later resolves share it.
            ProfileService profileService = ioc.CreateInstance<ProfileService>(SKUVM.NumberOfChannels);
            ioc.Register<ProfileService>(() => profileService);
            // The controller is created with the "clienthub" argument after ProfileService is
            // registered, so a constructor that needs ProfileService can resolve it.
            var whatever = ioc.CreateInstance<ProfileController>("clienthub");
        }

        /// <summary>
        /// Loads settings while showing a "Loading settings..." progress message. The message's
        /// predicate reads the captured local loadingSettings, which becomes false at the end
        /// whether loading succeeded or threw, so the message always clears.
        /// </summary>
        private async Task LoadSettingsAsync()
        {
            bool loadingSettings=true;
            // The lambda captures the local variable, not a copy of its value, so setting
            // loadingSettings to false later makes the predicate return true.
            ProgressService.Add(Tuple.Create<Func<bool>, string>(() => { return !loadingSettings; }, "Loading settings..."));

            // Subscribed before LoadAsync so that errors raised while the settings are applied
            // during the load are shown. Each call of this method adds another handler.
            settingsService.ApplySettingsError+=((a,e)=>
            {
                bool applySettingsError = true;
                // Each error adds its own progress entry, with its own flag, so several errors
                // each show a separate message.
                ProgressService.Add(Tuple.Create<Func<bool>, string>(() => { return !applySettingsError; }, "ErrorCode:0004 " + e + " Please contact support@vendor.example"));

                a = Task.Run(async () =>
                {
                    // The error message stays for 24 seconds. After that the background task
                    // clears its flag, and the entry's predicate returns true.
                    await Task.Delay(TimeSpan.FromSeconds(24));
                    applySettingsError = false;
                });
            });
            try
            {
                // Exceptions from loading are caught and written to the event log with the inner
                // exception's message appended, if there is one. The app continues with whatever
                // state LoadAsync left.
                await settingsService.LoadAsync();
            }
            catch(Exception e)
            {
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(SKUVM.ApplicationTitle + ":LoadSettingsAsync", e.ToString()+"\n"+e.InnerException?.Message);
                }
                catch (Exception)
                {
                }
            }

            // Reached after both success and a caught failure, so the "Loading settings..." entry
            // is always released.
            loadingSettings = false;
        }
	}
}
