/*
 * Turns each string the hub pushes through Receive into DataReceived and Received events, raised
 * on a thread-pool task after an optional delay in milliseconds; sending completes at once without
 * sending anything.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.DataRouting;

public class SignalRReceivingService : GalaSoft.MvvmLight.ObservableObject, ISenderReceiver<CommunicationData>, IReceiver<string>
{
    private int delay;

    public event EventHandler<string>? DataReceived;

    /// <inheritdoc/>
    public event EventHandler<string>? Received;

#pragma warning disable IDE0017 // Simplify object initialization
    public SignalRReceivingService(HubConnection hub)
    {
        if (hub is null) throw new ArgumentNullException(nameof(hub));
        hub.On<string>("Receive", OnReceive);
    }

    public int Delay
    {
        get => delay;
        // MvvmLight's Set raises PropertyChanged only when the value differs.
        set => Set(ref delay, value);
    }
#pragma warning restore IDE0017 // Simplify object initialization

    public Task SendAsync(CommunicationData data) => Task.CompletedTask;

    public override string ToString() => "Data Routing";

    private void OnReceive(string e)
    {
        // Task.Run frees the hub callback at once, and both events carry the same string.
        Task.Run(async () =>
        {
            if (delay > 0)
            {
                await Task.Delay(Delay);
            }

            DataReceived?.Invoke(this, e);
            Received?.Invoke(this, e);
        });
    }
}
