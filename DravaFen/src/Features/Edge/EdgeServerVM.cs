/*
 * View model for one edge server connection. It holds the address and flags, and forwards connect,
 * disconnect and refresh commands to EdgeSourcesService. Only Address, Id, IsAutoReconnect and
 * IsConnected are serialized; the commands, stats and sources are not. A connect sets IsConnected
 * to null while it runs, then to true or false. On success it stores the parsed IP in the model
 * and starts network stats. Later changes of connection state arrive through the service's
 * IsConnectedChanged event and are applied on the dispatcher.
 */
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using SymeBex.FenreRia.Interfaces;
using System.Net;
using System.Threading.Tasks;
using SymeBex.FenreRia.Services;
using GalaSoft.MvvmLight;
using System.Diagnostics;

namespace DravaFen.Features.Edge
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class EdgeServerVM : ObservableObject, ISetting, IId
    {
        private readonly IDialogService dialogService;
        private readonly SymeBex.Interfaces.IDispatcher dispatcher;
        private readonly EdgeSourcesService edgeSourcesService;
        private readonly EdgeServerModel model;
        private string address;
        private bool isAutoReconnect = true;
        private bool? isConnected = false;
        private RelayCommand connectCmd;
        private RelayCommand disconnectCmd;
        private NetworkStatsService networkStatsService;
        private RelayCommand refreshCmd;

        /// <summary>
        /// Used when reading saved settings. This sets only the id, so the services, the model and
        /// the stats service stay null, and ConnectAsync checks for that.
        /// </summary>
        [JsonConstructor]
        public EdgeServerVM(int id)
        {
            Id = id;
        }

        [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
        public EdgeServerVM(int id, EdgeSourcesService edgeSourcesService, SymeBex.Interfaces.IDispatcher dispatcher,
            IDialogService dialogService, EdgeServerModel model)
            : this(id)
        {
            // Stats start with an empty server; ConnectAsync fills in the address before it starts
            // them.
            networkStatsService = new NetworkStatsService { Server = string.Empty };
            this.edgeSourcesService = edgeSourcesService;
            this.dispatcher = dispatcher;
            this.dialogService = dialogService;
            this.model = model;

            // Hub state changes after connecting, such as reconnecting or closing, reach this view
            // model through this handler.
            edgeSourcesService.IsConnectedChanged += EdgeSourcesService_IsConnectedChanged;
        }

        public string Address { get => address; set => Set(ref address, value); }

        [JsonIgnore]
        public RelayCommand ConnectCmd => connectCmd ??= new RelayCommand(async () => await ConnectAsync(), () => !string.IsNullOrEmpty(Address));

        [JsonIgnore]
        public RelayCommand DisconnectCmd => disconnectCmd ??= new RelayCommand(async () => await DisconnectAsync());

        [SymeBex.Attributes.PrimaryKey]
        public int Id { get; set; }

        public bool IsAutoReconnect { get => isAutoReconnect; set => Set(ref isAutoReconnect, value); }

        /// <summary>
        /// Three states: null while a connect attempt runs, then true or false once the service
        /// reports.
        /// </summary>
        public bool? IsConnected { get => isConnected; set => Set(ref isConnected, value); }

        [JsonIgnore]
        public NetworkStatsService NetworkStatsService { get => networkStatsService; private set => Set(ref networkStatsService, value); }

        [JsonIgnore]
        public RelayCommand RefreshCmd => refreshCmd ??= new RelayCommand(async () => await RefreshAsync());

        [JsonIgnore]
        public System.Collections.ObjectModel.ObservableCollection<EdgeSource> Sources => edgeSourcesService.EdgeSources;

        /// <summary>
        /// Takes the address from a settings copy and connects if that copy was connected. Any
        /// object that is not an EdgeServerVM is ignored. The returned task is already complete and
        /// does not follow the connect.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            if (clone is not EdgeServerVM edge)
                return Task.CompletedTask;

            Address = edge.Address;
            if (edge.IsConnected == true)
                ConnectAsync();
            return Task.CompletedTask;
        }

        private async Task ConnectAsync()
        {
            // Null tells bindings that an attempt is pending before the first await.
            IsConnected = null!;

            if (networkStatsService == null)
            {
                EventLog.WriteEntry("EdgeServerVM", "networkStatsService was null");
                return;
            }

            // Set before connecting so the stats target the same address as the hub.
            networkStatsService.Server = Address;

            if (edgeSourcesService == null)
            {
                EventLog.WriteEntry("EdgeServerVM", "edgeSourcesService was null");
                return;
            }

            await edgeSourcesService.ConnectAsync(Address, IsAutoReconnect);

            // The service catches start failures itself, so a failed connect shows up only as
            // IsConnected being false, which triggers the dialog.
            if (!edgeSourcesService.IsConnected)
            {
                IsConnected = false;
                dialogService.ShowDialog("Failed to connect to edge server.");
                return;
            }
            else
                IsConnected = true;

            if (string.IsNullOrEmpty(Address))
            {
                EventLog.WriteEntry("EdgeServerVM", "Address was null");
                return;
            }
            if (!IPAddress.TryParse(Address, out var ip) && Address.Contains(':'))
                IPAddress.TryParse(Address[..Address.IndexOf(':')], out ip);

            if (model == null)
            {
                EventLog.WriteEntry("EdgeServerVM", "model was null");
                return;
            }
            // For a host name such as edge-host:5000 both parses fail and ip is null, so the model
            // gets null.
            model.Address = ip;

            // Stats start only after a successful connect and the model update.
            networkStatsService.StartAsync();
        }


        /// <summary>
        /// IsConnected is not set here. The service's Closed handler clears its flag and raises
        /// IsConnectedChanged, which updates this view model.
        /// </summary>
        private async Task DisconnectAsync()
        {
            await edgeSourcesService.DisconnectAsync();
            networkStatsService.Stop();
        }

        /// <summary>
        /// Marshals onto the dispatcher because hub callbacks can run off the UI thread. A false
        /// value also shows a dialog.
        /// </summary>
        private void EdgeSourcesService_IsConnectedChanged(object sender, bool e) => dispatcher.Invoke(() =>
                                                                                   {
                                                                                       IsConnected = e;
                                                                                       if (!e)
                                                                                           dialogService.ShowDialog("Disconnected from edge server.");
                                                                                   });

        /// <summary>
        /// Needs a prior connect, because the service creates its hub connection in ConnectAsync.
        /// </summary>
        private async Task RefreshAsync() => await edgeSourcesService.RefreshAsync();
    }
}
