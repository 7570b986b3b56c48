using System;
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.ViewModels;

namespace DravaFen.Features.DataRouting;

public class HubConnectionService
{
    private readonly HubConnection hub;
    private readonly PresentationInputVM input;
    private readonly SoldeNiaMultiStreamingVM output;

    public HubConnectionService(PresentationInputVM input, HubConnection hub, SoldeNiaMultiStreamingVM output)
    {
        this.input = input;
        this.hub = hub;
        this.output = output;
        input.IsStartedChanged += Input_IsStartedChanged;
        output.IsStreamingChanged += Output_IsStartedChanged;
    }

    private async void Input_IsStartedChanged(object? sender, bool? e)
    {
        // The hub is only connected or disconnected for presentations that have data enabled.
        if (input.SelectedPresentation is null || !input.SelectedPresentation.Presentation.IsDataEnabled)
        {
            return;
        }

        // A null value during stopping does nothing; false stops the hub unless the output still
        // streams data through it.
        if (e == true && hub.State == HubConnectionState.Disconnected)
        {
            try
            {
                await hub.StartAsync();
            }
            catch (Exception)
            {
                // The hub stays disconnected; a later start tries again.
            }
        }
        else if (e == false && !(output.IsStreaming == true && output.Presentation?.IsDataEnabled == true))
        {
            await hub.StopAsync();
        }
    }

    private async void Output_IsStartedChanged(object? sender, bool? e)
    {
        // Both the input and the output use the same hub, so it stops only when neither still
        // needs it.
        if (output.Presentation is null || !output.Presentation.IsDataEnabled)
        {
            return;
        }

        if (e == true && hub.State == HubConnectionState.Disconnected)
        {
            try
            {
                await hub.StartAsync();
            }
            catch (Exception)
            {
                // The hub stays disconnected; a later start tries again.
            }
        }
        else if (e == false && !(input.IsStarted == true && input.SelectedPresentation?.Presentation.IsDataEnabled == true))
        {
            await hub.StopAsync();
        }
    }
}
