/*
 * Tracks whether a SignalR hub connection is up and raises IsConnectedChanged on each transition.
 * The flag is seeded from the connection state at construction. After that, the Closed,
 * Reconnecting and Reconnected callbacks keep it current, and so does StartAsync, which starts the
 * connection and retries until it succeeds. The mock variant reports connected as soon as it is
 * started.
 */
using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DravaFen.Features.Hub
{
    public class ClientHubConnectionService : ObservableObject, IConnectionService
    {
        private readonly HubConnection connection;
        private bool isConnected;

        public event EventHandler<bool>? IsConnectedChanged;
        public bool IsConnected
        {
            get => isConnected;
            set
            {
                // Set returns true only when the value actually changes, so writing the same value
                // again raises no event.
                if (Set(ref isConnected, value))
                {
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        public ClientHubConnectionService(HubConnection connection)
        {
            this.connection = connection;
            IsConnected = connection.State == HubConnectionState.Connected;
            connection.Closed += Connection_Closed;
            connection.Reconnected += Connection_Reconnected;
            connection.Reconnecting += Connection_Reconnecting;
        }

        public async Task StartAsync()
        {
            // A start or reconnect already in progress is left alone, and the flag is not touched.
            if (connection.State == HubConnectionState.Reconnecting ||
                connection.State == HubConnectionState.Connecting)
            {
            }
            else if (connection.State == HubConnectionState.Connected)
            {
                IsConnected = true;
            }
            else
            {
                try
                {
                    await connection.StartAsync();
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(nameof(ClientHubConnectionService), $"Failed to connect to hub.\n{e}\n{e.InnerException}", EventLogEntryType.Error);
                    // After a failure it logs, waits five seconds and calls itself again. The
                    // returned task therefore completes only once a retry succeeds or finds the
                    // connection already connecting or connected.
                    await Task.Delay(5000);
                    await StartAsync();
                    return;
                }
                // Read back from the connection rather than assumed true after the await.
                IsConnected = connection.State == HubConnectionState.Connected;
            }
        }

        private Task Connection_Closed(Exception arg)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        private Task Connection_Reconnected(string arg)
        {
            EventLog.WriteEntry(nameof(ClientHubConnectionService), $"Connection was lost {connection.State}", EventLogEntryType.Warning);
            IsConnected = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reconnecting marks the service disconnected, and Reconnected later sets it back to true
        /// without another StartAsync.
        /// </summary>
        private Task Connection_Reconnecting(Exception arg)
        {
            EventLog.WriteEntry(nameof(ClientHubConnectionService), $"Connection was lost {connection.State}", EventLogEntryType.Warning);
            IsConnected = false;
            return Task.CompletedTask;
        }
    }

    public class MockClientHubConnectionService : ObservableObject, IConnectionService
    {
        private bool isConnected;

        public event EventHandler<bool>? IsConnectedChanged;
        public bool IsConnected
        {
            get => isConnected;
            set
            {
                if (Set(ref isConnected, value))
                {
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        public async Task StartAsync()
        {
            IsConnected = true;
        }
    }
}
