/*
 * Keeps a bindable list of input data sources and mirrors every add and remove into a shared
 * container service. It subscribes to each source's DataReceived event. Each event sets
 * IsReceivingData and restarts a five-second one-shot timer, so the flag means data arrived within
 * the last five seconds. To restore settings, it takes a stored copy of the view model and re-adds
 * and connects its sources, except certain types. SettingsApplied fires once that pass is done.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Extensions;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Attributes;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace SymeBex.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class DataIOCollectionVM : ObservableObject, ISetting, IId
    {
        private readonly IContainer<ISenderReceiver<CommunicationData>> dataService;
        private readonly IDispatcher dispatcher;
        private RelayCommand<ICommunicator>? addCmd;
        private RelayCommand<ISenderReceiver<CommunicationData>>? removeCmd;
        private string? hintText;
        private bool isReceivingData;
        private Timer dataReceivedTimer;
        private string dataHeader;

        [JsonConstructor]
        public DataIOCollectionVM(int id) => Id = id;
        [PreferredConstructor]
        public DataIOCollectionVM(IContainer<ISenderReceiver<CommunicationData>> outputService, int id, IDispatcher dispatcher)
            : this(id)
        {
            dataService = outputService ?? throw new ArgumentNullException(nameof(outputService));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.NotifyWhenCollectionChanges<ISenderReceiver<CommunicationData>>(nameof(Communicators));
            HintText = "Add a sensor data source.";
            // AutoReset is false, so the timer fires once per start; only a restart from
            // RestartTimer extends the window.
            dataReceivedTimer = new(TimeSpan.FromSeconds(5).TotalMilliseconds) { AutoReset = false };
            // A System.Timers.Timer without a synchronizing object raises Elapsed on a thread-pool
            // thread, so the flag is cleared from there.
            dataReceivedTimer.Elapsed += (_, _) => IsReceivingData = false;
        }
        public ObservableCollection<ISenderReceiver<CommunicationData>> Communicators { get; } = [];
        public event EventHandler? SettingsApplied;
        [JsonIgnore]
        public RelayCommand<ICommunicator> AddCmd => addCmd ??= new(c => Add(c), c => c?.IsConnected ?? false);

        [PrimaryKey]
        public int Id { get; set; }
        public string DataHeader
        {
            get => dataHeader;
            set => Set(ref dataHeader, value);
        }
        public bool IsReceivingData { get => isReceivingData; private set => Set(ref isReceivingData, value); }
        [JsonIgnore]
        public RelayCommand<ISenderReceiver<CommunicationData>> RemoveCmd =>
            removeCmd ??= new(Remove, false);
        /// <summary>
        /// Only the list change is sent through the dispatcher. There is no duplicate check, so
        /// adding the same instance twice lists it twice and subscribes the handler twice.
        /// </summary>
        public void Add(ISenderReceiver<CommunicationData> communicator)
        {
            dispatcher.Invoke(() => Communicators.Add(communicator));
            communicator.DataReceived += Communicator_DataReceived;
            dataService.Add(communicator);
        }
        public string? HintText { get => hintText; set => Set(ref hintText, value); }
        public virtual Task ApplySettingsAsync(object clone)
        {
            if (clone is null) throw new ArgumentNullException(nameof(clone));
            // A null clone throws ArgumentNullException before this cast; a clone of another type
            // throws InvalidCastException here.
            foreach (var item in ((DataIOCollectionVM)clone).Communicators)
            {
                // Communicators whose full type name contains any of these three substrings are
                // not restored.
                if (!item.GetType().FullName!.Contains("DataSync") &&
                    !item.GetType().FullName!.Contains("QR") &&
                    !item.GetType().FullName!.Contains("Rayfin"))
                {
                    dispatcher.Invoke(() => Add(item));
                    try
                    {
                        // The connect task is discarded. The catch only covers exceptions thrown
                        // before ConnectAsync returns its task, not a failure inside the task.
                        if (item is ICommunicator communicator) _ = communicator.ConnectAsync();
                    }
                    catch { }
                }
            }
            // Raised after every item is added, while connections may still be pending.
            SettingsApplied?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example: events at 0 s and 3 s keep the flag true until 8 s, five seconds after the last
        /// event.
        /// </summary>
        private void Communicator_DataReceived(object? sender, string e)
        {
            IsReceivingData = true;
            RestartTimer();
        }

        public void Remove(ISenderReceiver<CommunicationData> communicator)
        {
            if (communicator is null) throw new ArgumentNullException(nameof(communicator));
            // Disconnect is started and not awaited. IsReceivingData isn't cleared here; it falls
            // back when the running timer elapses.
            if (communicator is ICommunicator c) _ = c.DisconnectAsync();
            _ = dispatcher.Invoke(() => Communicators.Remove(communicator));
            communicator.DataReceived -= Communicator_DataReceived;
            dataService.Remove(communicator);
        }
        /// <summary>
        /// On ObjectDisposedException or NullReferenceException, the timer is replaced by a new
        /// one. It copies the interval and AutoReset, gets the same handler and is started. Any
        /// other exception is written to the event log, and the timer is left unrestarted.
        /// </summary>
        public void RestartTimer()
        {
            try
            {
                Timers.Restart(dataReceivedTimer);
            }
            catch (ObjectDisposedException)
            {
                dataReceivedTimer = new(dataReceivedTimer.Interval) { AutoReset = dataReceivedTimer.AutoReset };
                dataReceivedTimer.Elapsed += (_, _) => IsReceivingData = false;
                dataReceivedTimer.Start();
            }
            catch (NullReferenceException)
            {
                dataReceivedTimer = new(dataReceivedTimer.Interval) { AutoReset = dataReceivedTimer.AutoReset };
                dataReceivedTimer.Elapsed += (_, _) => IsReceivingData = false;
                dataReceivedTimer.Start();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(nameof(DataIOCollectionVM), $"{ex}", EventLogEntryType.Error);
            }
        }
    }
}
