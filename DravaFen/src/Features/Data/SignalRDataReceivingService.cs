/*
 * Turns hub "ReceiveData" packets into one RelaySender per sender name, and feeds each packet's
 * payload to that sender. A new sender is added to Senders on the dispatcher and registered with
 * DataRelayService, so PresentationDataInputService and the relay see it. Start-state changes
 * register or unregister the stream key with the hub.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Communicators.DataTypes;
using SymeBex.Interfaces;
using SymeBex.Services;
using System;

namespace DravaFen.Features.Data;

public class SignalRDataReceivingService : ObservableObject
{
    private readonly HubConnection clientHub;
    private readonly DataRelayService dataOutputService;
    private readonly IDispatcher? dispatcher;
    private readonly PresentationInputVM input;

    private string? streamKey;

    public ObservableCollection<RelaySender> Senders { get; } = new();

    public SignalRDataReceivingService(PresentationInputVM input, HubConnection clientHub,
        DataRelayService dataOutputService,
        IDispatcher dispatcher) {
        this.input = input;
        this.clientHub = clientHub;
        this.dataOutputService = dataOutputService;
        this.dispatcher = dispatcher;
        input.IsStartedChanged += Input_IsStartedChanged;

        clientHub.On<Tuple<string, string>>("ReceiveData", async packet => {
            // Senders are matched by name. Example: packets ("A","x") then ("A","y") create one
            // RelaySender A, which sends "x" and then "y".
            RelaySender? sender = Senders.FirstOrDefault(a => a.Sender == packet.Item1);
            if (sender is null) {
                sender = new RelaySender { Sender = packet.Item1 };
                // The collection is changed through the dispatcher, so its change notifications
                // are raised on the dispatcher thread.
                dispatcher?.Invoke(() => {
                    Senders.Add(sender);
                    RaisePropertyChanged(nameof(Senders));
                });
                // Registration with the relay happens at once, not on the dispatcher.
                dataOutputService.Add(sender);
            }

            await sender.SendAsync(packet.Item2);
        });
    }

    /// <summary>
    /// As in the start branch, a hub failure on the unregister call is logged rather than surfacing
    /// from this async void handler.
    /// </summary>
    private async void Input_IsStartedChanged(object? sender, bool? e) {
        // A null or false state, or data being disabled, takes the unregister branch.
        if (e == true && input.SelectedPresentation?.Presentation?.IsDataEnabled == true)
            try {
                // The key is kept so the unregister branch sends the same key; it is null if
                // registration never ran.
                streamKey = input.Channel.Output.StreamKey;
                await clientHub.SendAsync("RegisterDataListener", streamKey);
            } catch (Exception e1) {
                EventLog.WriteEntry(nameof(SignalRDataReceivingService), e1.ToString());
            }
        else
            try {
                await clientHub.SendAsync("UnregisterDataListener", streamKey);
            } catch (Exception e1) {
                EventLog.WriteEntry(nameof(SignalRDataReceivingService), e1.ToString());
            }
    }
}
