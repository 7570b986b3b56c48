using SymeBex.Communicators.Interfaces;
using SymeBex.Models;
using SymeBex.Communicators.DataTypes;
using System;
using Timer = System.Timers.Timer;
using TimerEventArgs = System.Timers.ElapsedEventArgs;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop
{
    /// <summary>
    /// Retries a communicator connection on a timer, every 5 seconds by default.
    /// </summary>
    public class AutoConnector
    {
        private bool isConnected;

        public AutoConnector() : this(TimeSpan.FromSeconds(5))
        {
        }

        public Timer ConnectTimer { get; } = new Timer();

        public event EventHandler<bool> IsConnectedChanged;

        public AutoConnector(TimeSpan tickTime)
        {
            ConnectTimer.Interval = tickTime.TotalMilliseconds;
            // System.Timers fires on a thread pool thread, so ticks can overlap if a connect
            // attempt outlasts the interval.
            ConnectTimer.Elapsed += async (_, __) => await Connect();
        }

        public ICommunicator Communicator { get; protected set; }

        public bool IsConnected
        {
            get
            {
                return isConnected;
            }

            private set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    // Raised only on a real change, so repeated identical values notify once.
                    IsConnectedChanged?.Invoke(this, isConnected);
                }
            }
        }

        public bool UseFactory { get; set; }

        /// <summary>
        /// Stops any running retries, tries once straight away, and starts the timer only if that
        /// attempt left it disconnected.
        /// </summary>
        public virtual async Task Start(ICommunicator communicator)
        {
            // generally we will only want to start the connector
            ConnectTimer.Stop();

            // configure the object to use the service
            Communicator = communicator;

            // try to connect
            await Connect();

            // If its still not connected, reinit the timer
            if (!communicator.IsConnected)
            {
                ConnectTimer.Start();
            }
        }

        public void Stop()
        {
            // Stop the timer from trying to rediscover the service
            ConnectTimer.Stop();
        }

        /// <summary>
        /// Once connected, the timer is stopped so no further attempts are made.
        /// </summary>
        protected async Task Connect()
        {
            // a communicator that is already up is not connected again
            IsConnected = Communicator.IsConnected || await Communicator.ConnectAsync();

            if (IsConnected)
            {
                // if conected first disable the timer to stop it from walking into any future connection attempts
                Stop();
            }
        }
    }
}
