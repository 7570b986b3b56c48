/*
 * Merges the DataReceived events of several inputs into one event under the name "Presentation
 * Data". A message equal to the previous one from any input is dropped. Inputs join through the
 * constructor or Add and are never unsubscribed. SendAsync raises DataReceived instead of
 * transmitting.
 */
using System.Reflection;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.DataSync;

[Obfuscation(Exclude = true)]
public class CompositeDataReceiver : ISenderReceiver<CommunicationData>
{
    private string lastReceived;

    public CompositeDataReceiver(params ISenderReceiver<CommunicationData>[]? inputs) {
        // A null array subscribes nothing.
        if (inputs is null) return;
        foreach (ISenderReceiver<CommunicationData> input in inputs)
            input.DataReceived += Item_DataReceived;
    }

    public event EventHandler<string>? DataReceived;

    public void Add(ISenderReceiver<CommunicationData> input) {
        input.DataReceived += Item_DataReceived;
    }

    public Task SendAsync(CommunicationData data) {
        DataReceived?.Invoke(this, data.ToString()!);
        return Task.CompletedTask;
    }

    public override string ToString() => "Presentation Data";

    private void Item_DataReceived(object? sender, string e) {
        // Only the last message is compared. If input A sends "x" and then B sends "x", B's copy
        // is dropped. An "x", "y", "x" sequence passes all three.
        if (lastReceived == e) return;
        lastReceived = e;
        SendAsync(e);
    }
}
