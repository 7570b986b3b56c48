using SymeBex.Communicators.Interfaces;
using SymeBex.Models;
using SymeBex.Communicators.DataTypes;
using System;
using System.Timers;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop
{
    /// <summary>
    /// Like AutoConnector, but also follows the communicator's own connected state, restarting
    /// retries whenever the link drops.
    /// </summary>
    public class ServerConnector : AutoConnector
    {
        public ServerConnector() : this(TimeSpan.FromSeconds(5))
        {
        }

        public ServerConnector(TimeSpan tickTime) : base(tickTime)
        {
        }

        public override async Task Start(ICommunicator communicator)
        {
            // The handler is added on every Start call, so starting twice with the same
            // communicator subscribes twice.
            Communicator = communicator;

            // subscribe to it changing from connected to not-connected and vice versa
            communicator.IsConnectedChanged += Communicator_IsConnectedChanged;

            // if its already connected dont do anything
            if (communicator.IsConnected)
            {
                // Returns before the timer is touched, so an already connected communicator gets
                // no retry timer until it reports a drop.
                return;
            }

            // Stops the timer to start the process
            ConnectTimer.Stop();

            // run the connection code
            await Connect();

            // if its still not connected, start the timer
            if (!communicator.IsConnected)
            {
                ConnectTimer.Start();
            }
        }

        private void Communicator_IsConnectedChanged(object sender, bool e)
        {
            if (e)
            {
                ConnectTimer.Stop();
            }
            else
            {
                // need to start the connect timer again to reestablish the server
                ConnectTimer.Start();
            }
        }
    }
}
