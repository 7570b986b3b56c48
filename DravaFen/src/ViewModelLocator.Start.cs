/*
 * Starts the application's view models and services in a fixed order. Start creates the license
 * and SKU objects, waits for the base services, and registers a toast service. It then calls
 * RegisterWebServices, which builds the cloud clients, picks the server list and registers
 * services and shared collections in the ioc container. Later instances are created by the
 * container, so each one is registered only after the services it may need. Two camera handlers
 * add one progress entry while starting up and then unsubscribe. TerminateOnError logs the failure
 * and ends the process.
 */
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Core.Models;
using DravaFen.Controls;
using DravaFen.Features.Clients;
using DravaFen.Features.Edge;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Toast;
using DravaFen.Helpers;
using DravaFen.Services;
using DravaFen.ViewModels;
using DravaFen.Views;
using SymeBex;
using SymeBex.DVR;
using SymeBex.Interfaces;
using SymeBex.FenreRia;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ToastNotifications;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;
using ToastNotificationsMessageOptions = ToastNotifications.Core.MessageOptions;
using System.Collections.Concurrent;
using SoldeNia.Standard.Models;
using SymeBex.Enums;
using SoldeNia.Inspector.WPF.UI;
using SymeBex.Services;
using Microsoft.Win32;
using SymeBex.FenreRia.ViewModels;
using SymeBex.FenreRia.Models;
using DravaFen.Features.MSAL;

namespace DravaFen
{
    public partial class ViewModelLocator : GalaSoft.MvvmLight.ObservableObject
    {
        public MultiChannelEdgeOutputVM MultiChannelEdgeOutputVM
        {
            get { return multiChannelEdgeOutputVM; }
            set { Set(() => MultiChannelEdgeOutputVM, ref multiChannelEdgeOutputVM, value);  }
        }

        /// <summary>
        /// Runs on an Ethernet camera's IsStarted change. During initialization it adds a progress
        /// entry that counts as done once IsStarted holds any value, true or false. It then
        /// unsubscribes itself, so a later change adds no entry unless it is subscribed again.
        /// </summary>
        private void EthVM_IsStartedChanged(object sender, bool? e)
        {
            var ethVM = sender as DravaFen.Features.EthernetInput.EthernetInputVM;
            if(IsInitializing)
                ProgressService.Add(new Tuple<Func<bool>, string>(() => ethVM.IsStarted.HasValue, $"Connecting to camera: {ethVM.IPAddress}"));
            ethVM.IsStartedChanged -= EthVM_IsStartedChanged;
        }

        /// <summary>
        /// Works like the Ethernet handler, but for an RTSP camera: one progress entry while
        /// initializing, then it unsubscribes.
        /// </summary>
        private void RayfinInputVM_IsStartedChanged(object sender, bool? e)
        {
            var rayfinVM = sender as Features.Rayfin.RayfinRTSPInputVM;
            if (IsInitializing)
                ProgressService.Add(new Tuple<Func<bool>, string>(() => rayfinVM.IsStarted.HasValue, $"Connecting to camera: {rayfinVM.IPAddress}"));
            rayfinVM.IsStartedChanged -= RayfinInputVM_IsStartedChanged;
        }

        private async Task RegisterWebServices()
        {
            // These are the fallback servers, kept when the cloud lookup throws or returns an
            // empty sequence.
            List<SoldeNia.Core.Models.ServerId> servers = new()
            {
                new ServerId(){ Name = "UK South", Address = "signaling-eu.example"},
                new ServerId(){ Name = "UK South 2", Address = "uksouth2.services.example"},
                new ServerId(){ Name = "UK West", Address = "ukwest.services.example"},
                new ServerId(){ Name = "Ireland East", Address = "irelandeast.services.example"},
                new ServerId(){ Name = "US East", Address = "signaling-us-east.example"},
                new ServerId(){ Name = "Test Server", Address = "testserver.services.example"}
            };

            // The host name includes the environment string, and the auth code is chosen for the
            // same environment.
            StreamFunctionsService = new Services.StreamFunctionsService(new Uri($"https://streamfunctionsv2{EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment)}.example/"), EnvironmentHelpers.GetFunctionsAuthCode(EnvironmentService.DeploymentEnvironment));

            // The rental assets use the same functions client created on the line above.
            RayfinRentalAssets = new DravaFen.Features.Rayfin.RayfinRentalAssets(StreamFunctionsService);
            
            try
            {
                // A non-empty cloud result replaces the defaults. Any exception, including one
                // from Any on a null result, is caught and logged as a warning, and the defaults
                // are kept.
                var possibleServers = await StreamFunctionsService.ExecuteFunction<IEnumerable<ServerId>>("ServerId");
                if (possibleServers.Any())
                    servers = possibleServers.ToList();
            }
            catch
            {
                EventLog.WriteEntry($"{SKUVM.ApplicationTitle}:RegisterWebServices", "Failed to retrieve servers from cloud.", System.Diagnostics.EventLogEntryType.Warning);
            }

            // Outside the Test environment the entry named exactly "Test Server" is removed from
            // whichever list is in use, default or cloud.
            if (EnvironmentService.DeploymentEnvironment != SymeBex.Enums.DeploymentEnvironments.Test)
            {
                var testOnly = servers.FirstOrDefault(s => s.Name == "Test Server");
                if (testOnly != null)
                    servers.Remove(testOnly);
            }
            // The registration is a factory, so each resolve sorts the captured list by name into
            // a new array. Outside Test, the defaults come out as Ireland East, UK South, UK South
            // 2, UK West, US East.
            ioc.Register<IEnumerable<ServerId>>(() => servers.OrderBy(s => s.Name).ToArray());
            
            // A single collection instance is captured, so every consumer that resolves it shares
            // the same contents.
            ObservableCollection<PresentationSources> presentationSources = new();
            ioc.Register(() => presentationSources);

            // Test uses a fixed host. Every other environment puts its environment string into the
            // host name, as the MAPI URI below also does.
            var aapi = EnvironmentService.DeploymentEnvironment == DeploymentEnvironments.Test
             ? new Uri("https://aapinext.example/") : new Uri($"https://aapinext{EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment)}.example/");

            ioc.Register(() => aapi);

            ValidationService = ioc.CreateInstance<ValidationService>();
            // Only a failed validation changes state here: it clears IsInitializing. A success is
            // ignored by this handler.
            ValidationService.Validated += async (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    IsInitializing = false;
                }
            };

            ioc.Register(() => ValidationService);

            // The activation service is given the SKU's channel count. SKUVM must already be set
            // by Start.
            ActivationService = ioc.CreateInstance<ActivationService>(SKUVM.NumberOfChannels);
            ActivationService.Activated += ActivationService_Activated;
            ioc.Register(() => ActivationService);

            StreamTransitionerService = ioc.CreateInstance<Services.StreamTransitionerService>();

            var mapi = EnvironmentService.DeploymentEnvironment == DeploymentEnvironments.Test
             ? new Uri("https://mapinext.example/") : new Uri($"https://mapinext{EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment)}.example/");

            ManagementService = ioc.CreateInstance<MAPIService>(mapi);
            ioc.Register(() => ManagementService);

            ConfigureClientHub();
            ioc.Register<IdentityService>();
            ioc.Register<DravaFen.Features.Channels.PeerService>();

            List<StreamClientInfo> streamClientInfo = new();
            ioc.Register(() => streamClientInfo);
            // The login service gets the container itself plus the channel count. The stream
            // client list registered above is shared through the container.
            StreamLoginService = ioc.CreateInstance<Services.StreamLogInService>(ioc, SKUVM.NumberOfChannels);

            AzureADConfig config = new()
            {
                ClientId = "YOUR_CLIENT_ID",
                TenantId = "YOUR_TENANT_ID",
                Authority = "https://login.microsoftonline.com/YOUR_TENANT_ID",
                RedirectURI = "http://localhost/",
                CacheFileName = "netcore_winui_cache.txt",
                CacheDir = "C:/temp"
            };

            MSGraphApiConfig graphApiConfig = new()
            {
                MSGraphBaseUrl = "https://graph.microsoft.com/v1.0",
                Scopes = "User.Read Group.Read.All GroupMember.Read.All"
            };
            // Both Graph and MSAL helpers are built from the literal configs above, and the
            // sign-in service is created with both of them.
            MSALClientHelper msalHelper = new MSALClientHelper(config);
            MSGraphHelper msGraphHelper = new MSGraphHelper(graphApiConfig, msalHelper);
            SignInService signInService = ioc.CreateInstance<SignInService>(msalHelper, msGraphHelper);
            ioc.Register(() => signInService);
            SignInVM = ioc.CreateInstance<SignInVM>(StreamLoginService);

            PresentationSourcesService pss = ioc.CreateInstance<PresentationSourcesService>();
            ioc.Register(() => pss);

            // This handler is attached before LogIn is awaited below, so a LoggedIn raised during
            // that call reaches LogInAsync. The dispatcher runs LogInAsync on the UI thread.
            StreamLoginService.LoggedIn += (_, e) => ioc.GetInstance<IDispatcher>().Invoke(() => LogInAsync(e));

            // Video registration finishes before the login starts.
            await RegisterVideoAsync();
            await StreamLoginService.LogIn();
            if (SKUVM.AllowEdgeStreaming)
            {
                // Edge-capable SKUs switch the transitioner to slide index 2 once login has
                // returned.
                StreamTransitionerService.ActiveSlideIndex = 2;
            }
        }

        private async Task Start()
        {
            LicenseService = new();
            ioc.Register(() => LicenseService);

            try
            {
                // If SKUVM cannot be built, the process exits with code 1, so the code below only
                // runs with SKUVM set.
                SKUVM = new SKUVM(LicenseService);
            }
            catch (Exception ex)
            {
                TerminateOnError(ex.ToString(), "Creating SKUVM");
            }

            EventLog.WriteEntry(Services.SKUService.ApplicationTitle ?? "",
                    $"{SKUService.ApplicationTitle} {SKUVM.Version} is starting", EventLogEntryType.Information);

            // The value is read and thrown away, so only what the getter itself does has any
            // effect.
            _ = SKUVM.IsValidLaunchCode;

            AppInfo = new(SKUVM, LicenseService);

            if (SKUService.ShowEdgeDefault)
            {
                edgeServerModel = new();
            }

            // The task is kept in a variable and then awaited.
            var baseServices = RegisterBaseServicesAsync();
            await (baseServices);
            
            // Toasts appear at the main window's bottom-right corner, 10 and 50 pixels in from its
            // edges. They are 400 wide and topmost, last 8 seconds, and at most 5 show at once.
            // They run on the application dispatcher.
            Notifier notifier = new(cfg =>
            {
                cfg.PositionProvider = new WindowPositionProvider(
                    parentWindow: Application.Current.MainWindow,
                    corner: ToastNotifications.Position.Corner.BottomRight,
                    offsetX: 10,
                    offsetY: 50);

                cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                    notificationLifetime: TimeSpan.FromSeconds(8),
                    maximumNotificationCount: MaximumNotificationCount.FromCount(5));

                cfg.Dispatcher = Application.Current.Dispatcher;
                cfg.DisplayOptions.TopMost = true;
                cfg.DisplayOptions.Width = 400;
            });

            var options = new ToastNotificationsMessageOptions
            {
                FontSize = 16,
            };

            // The toaster is registered before RegisterWebServices, so services created there can
            // resolve it.
            ToasterService toaster = new(notifier, options, ioc.GetInstance<IDispatcher>());
            ioc.Register(() => toaster);

            if (baseServices.Exception != null)
                throw baseServices.Exception;

            await RegisterWebServices();
        }

        /// <summary>
        /// Logs an error entry with the activity in upper case, for example "ERROR CREATING SKUVM",
        /// followed by the details. It then ends the process with exit code 1.
        /// </summary>
        private void TerminateOnError(string error, string activity)
        {
            EventLog.WriteEntry(Services.SKUService.ApplicationTitle ?? "", $"ERROR {activity.ToUpper()}\n{error}\nThe application will close.", System.Diagnostics.EventLogEntryType.Error);
            Environment.Exit(1);
        }
    }
}
