/*
 * Keeps a bindable list of data destinations. Each destination is registered with the routing
 * service together with whichever source InputToAdd holds at that moment, so the source has to be
 * chosen before Add is called. Unlike the input list, Add and Remove change the collection on the
 * calling thread and don't track received data.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using SymeBex.Communicators.Interfaces;
using SymeBex.Attributes;
using SymeBex.Communicators.DataTypes;
using SymeBex.Interfaces;
using System.Collections.ObjectModel;
using SymeBex.Services;
using System;
using System.Reflection;
using System.Threading.Tasks;
using SymeBex.Communicators;

namespace SymeBex.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class DataRoutingVM : ObservableObject, ISetting, IId
    {
        private readonly DataRoutingService dataService;
        private readonly IDispatcher dispatcher;
        private RelayCommand<ICommunicator>? addCmd;
        private ISenderReceiver<CommunicationData>? inputToAdd;
        private RelayCommand<ISenderReceiver<CommunicationData>>? removeCmd;

        [JsonConstructor]
        public DataRoutingVM(int id) => Id = id;
        [PreferredConstructor]
        public DataRoutingVM(DataRoutingService outputService, int id, IDispatcher dispatcher)
                        : this(id)
        {
            dataService = outputService ?? throw new ArgumentNullException(nameof(outputService));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }
        public ObservableCollection<ISenderReceiver<CommunicationData>> Communicators { get; } = [];

        [JsonIgnore]
        public RelayCommand<ICommunicator> AddCmd => addCmd ??= new(c => Add(c), c => c?.IsConnected ?? false);
        public string HintText { get; } = "Add a data destination.";

        [PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// Passed to the service on every Add; null if nothing is selected.
        /// </summary>
        public ISenderReceiver<CommunicationData>? InputToAdd { get => inputToAdd; set => Set(ref inputToAdd, value); }
        [JsonIgnore]
        public RelayCommand<ISenderReceiver<CommunicationData>> RemoveCmd => removeCmd ??= new(Remove, false);
        public void Add(ISenderReceiver<CommunicationData> communicator)
        {
            Communicators.Add(communicator);
            dataService.Add(communicator, InputToAdd);
        }
        /// <summary>
        /// Only copies the list. Unlike ApplySettingsAsync, it neither registers the items with the
        /// service nor connects them.
        /// </summary>
        public void ApplySettings(DataRoutingVM clone)
        {
            if (clone is null) throw new ArgumentNullException(nameof(clone));
            Communicators.AddRange(clone.Communicators);
        }
        public Task ApplySettingsAsync(object clone)
        {
            // There is no null check here, so a null clone fails when Communicators is read.
            foreach (var item in ((DataRoutingVM)clone).Communicators)
            {
                // Connection is started before Add, and every restored item is paired with the
                // same current InputToAdd.
                if (item is ICommunicator communicator) _ = communicator.ConnectAsync();
                dispatcher.Invoke(() => Add(item));
            }
            return Task.CompletedTask;
        }
        public void Remove(ISenderReceiver<CommunicationData> communicator)
        {
            if (communicator is null) throw new ArgumentNullException(nameof(communicator));
            // Disconnect is started and not awaited before the item leaves the list and the
            // service.
            if (communicator is ICommunicator c) _ = c.DisconnectAsync();
            Communicators.Remove(communicator);
            dataService.Remove(communicator);
        }
    }
}
