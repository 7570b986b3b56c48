/*
 * Combines several per-input reconnection services into one observable state for a WPF view. The
 * constructor subscribes to each service's IsReconnectingChanged event. Each change recomputes
 * IsReconnecting as true when any input is reconnecting, starts or stops a 30-second timer that
 * controls ShowAdditionalHelp, and updates ReconnectingInputs on the dispatcher. Start begins
 * reconnection on every input after these subscriptions are in place, and StopCmd stops each
 * listed input in turn.
 */
using DravaFen.Features.Reconnection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.Interfaces;

namespace DravaFen.Features
{
    public class MultiInputReconnectionService : ObservableObject
    {
        private readonly IDispatcher dispatcher;
        private readonly IEnumerable<InputReconnectionService> inputReconnectionServices;
        /// <summary>
        /// With the default AutoReset the timer fires every 30 seconds until stopped, so help
        /// appears about 30 seconds after reconnection begins.
        /// </summary>
        private Timer additionalHelpTimer = new Timer(System.TimeSpan.FromSeconds(30).TotalMilliseconds);
        private bool isReconnecting;
        private bool isStopExecuting;
        private bool showAdditionalHelp = false;
        private bool isAdditionalHelpMinimized = false;
        private RelayCommand stopCmd;
        private RelayCommand<bool> toggleAdditionalHelpCmd;

        public MultiInputReconnectionService(IEnumerable<InputReconnectionService> inputReconnectionServices, IDispatcher dispatcher)
        {
            this.inputReconnectionServices = inputReconnectionServices;
            this.dispatcher = dispatcher;

            foreach (var item in inputReconnectionServices)
            {
                item.IsReconnectingChanged += Item_IsReconnectingChanged;
            }

            // IsReconnecting is read again at each tick, so a tick that lands just after
            // reconnection ends does not show help.
            additionalHelpTimer.Elapsed += (_, __) =>
            {
                ShowAdditionalHelp = IsReconnecting;
            };
        }

        public ObservableCollection<InputReconnectionService> ReconnectingInputs { get; } = new ObservableCollection<InputReconnectionService>();

        public bool IsReconnecting
        {
            get => isReconnecting;
            private set => Set(ref isReconnecting, value);
        }

        public bool IsStopExecuting
        {
            get => isStopExecuting;
            private set => Set(ref isStopExecuting, value);
        }

        public bool ShowAdditionalHelp
        {
            get => showAdditionalHelp;
            set => Set(ref showAdditionalHelp, value);
        }

        public bool IsAdditionalHelpMinimized
        {
            get => isAdditionalHelpMinimized;
            set => Set(ref isAdditionalHelpMinimized, value);
        }

        /// <summary>
        /// IsStopExecuting drives CanExecute, so a second click cannot start an overlapping stop
        /// pass; inputs are stopped one at a time, each awaited before the next.
        /// </summary>
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () =>
        {
            IsStopExecuting = true;
            //Copied so we don't modify a collection when trying to iterate it
            foreach (var input in ReconnectingInputs.ToList())
            {
                await input.StopInputAsync();
            }

            IsStopExecuting = false;
        }, () => !IsStopExecuting));

        public RelayCommand<bool> ToggleAdditionalHelpCmd => toggleAdditionalHelpCmd ?? (toggleAdditionalHelpCmd = new RelayCommand<bool>((b) =>
        {
            IsAdditionalHelpMinimized = b;
        }));

        public void Start()
        {
            foreach (var input in inputReconnectionServices)
            {
                input.StartReconnection();
            }
        }

        private void Item_IsReconnectingChanged(object sender, bool e)
        {
            // Keeping the old value lets the timer start only on the false-to-true change; a
            // second input starting while another is already reconnecting leaves the running timer
            // alone.
            var wasReconnecting = IsReconnecting;
            IsReconnecting = inputReconnectionServices.Any(i => i.IsReconnecting);
            if (IsReconnecting && IsReconnecting != wasReconnecting)
            {
                additionalHelpTimer.Start();
            }
            if (!IsReconnecting)
            {
                ShowAdditionalHelp = false;
                additionalHelpTimer.Stop();
            }

            // The event argument is the sender's new state: true adds the sender after dropping
            // any entry with the same Input.Channel, so the list holds at most one service per
            // channel; false removes the sender.
            if (e)
            {
                var senderInput = sender as InputReconnectionService;
                // Edits to ReconnectingInputs go through the dispatcher, which keeps the
                // collection-change notifications on its thread.
                dispatcher.Invoke(() =>
                {
                    //Copied so we don't modify a collection when trying to iterate it
                    foreach (var input in ReconnectingInputs.ToList().Where(i => i.Input.Channel == senderInput.Input.Channel))
                    {
                        ReconnectingInputs.Remove(input);
                    }
                    ReconnectingInputs.Add(senderInput);
                });
            }
            else
            {
                dispatcher.Invoke(() => ReconnectingInputs.Remove(sender as InputReconnectionService));
            }
        }
    }
}
