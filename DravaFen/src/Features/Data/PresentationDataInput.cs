/*
 * Exposes data pushed over the SignalR hub as an input in DataIOCollectionVM. When the
 * presentation input starts with data enabled, it registers the stream key with the hub and adds
 * itself to the collection. Any other start-state change unregisters it and removes it. Each hub
 * "ReceiveData" packet's payload goes through SendAsync, which raises DataReceived instead of
 * transmitting.
 */
using System.Diagnostics;
using System.Reflection;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using DravaFen.ViewModels;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.ViewModels;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Data;

[Obfuscation(Exclude = true)]
public class PresentationDataInput : ISenderReceiver<CommunicationData>
{
    private readonly HubConnection clientHub;
    private readonly DataIOCollectionVM dataIOCollection;
    private readonly PresentationInputVM input;
    private string streamKey = string.Empty;

    [JsonConstructor]
    public PresentationDataInput() { }

    [PreferredConstructor]
    public PresentationDataInput(PresentationInputVM input, HubConnection clientHub,
        DataIOCollectionVM dataIOCollection) {
        this.input = input;
        this.clientHub = clientHub;
        this.dataIOCollection = dataIOCollection;
        input.IsStartedChanged += Input_IsStartedChanged;

        clientHub.On<Tuple<string, string>>("ReceiveData", async packet => {
            // Only the payload is used; the sender name in Item1 is dropped.
            await SendAsync(packet.Item2);
        });
    }

    public event EventHandler<string>? DataReceived;

    public Task SendAsync(CommunicationData data) {
        DataReceived?.Invoke(this, data.ToString()!);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Before the first start the key is empty, giving "Presentation " with a trailing space.
    /// </summary>
    public override string? ToString() => $"Presentation {streamKey}";

    private async void Input_IsStartedChanged(object? sender, bool? e) {
        if (e == true && input.SelectedPresentation?.Presentation?.IsDataEnabled == true) {
            try {
                // The key is stored before registering so the stop branch unregisters the same
                // key. Add runs only if registration did not throw.
                streamKey = input.Channel.Output.StreamKey;
                await clientHub.SendAsync("RegisterDataListener", streamKey);
                dataIOCollection.Add(this);
            } catch (Exception e1) {
                EventLog.WriteEntry(nameof(PresentationDataInput), e1.ToString());
            }
        } else {
            try {
                // Unregister failures are ignored, so the removal below still happens.
                await clientHub.SendAsync("UnregisterDataListener", streamKey);
            } catch { }

            dataIOCollection.Remove(this);
        }
    }
}
