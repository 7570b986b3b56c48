/*
 * Forwards each message from DataRelayService to the SignalR hub's "StreamData" method, tagged
 * with the sender's name and the video stream key. A message is sent only while the stream is
 * live, the presentation has data enabled and the hub is connected. A message equal to the last
 * one sent is dropped.
 */
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.ViewModels;
using SymeBex.Communicators.DataTypes;
using SymeBex.Services;
using System;

namespace DravaFen.Features.Data;

public class DataStreamingService
{
    private readonly HubConnection clientHub;
    private readonly SoldeNiaMultiStreamingVM videoStream;

    public DataStreamingService(SoldeNiaMultiStreamingVM videoStream,
        DataRelayService relayService,
        HubConnection clientHub) {
        relayService.DataReceived += RelayService_DataReceived;
        this.videoStream = videoStream;
        this.clientHub = clientHub;
    }

    private async void RelayService_DataReceived(object? sender, string e) {
        // Any false or null condition drops the message.
        if (e == lastSent || videoStream.IsStreaming != true || videoStream.Presentation?.IsDataEnabled != true ||
            clientHub.State != HubConnectionState.Connected)
            return;
        try {
            // The message is recorded before the await, so a repeat that arrives while the send is
            // in flight is already skipped.
            lastSent = e;
            await clientHub.SendAsync("StreamData", new Tuple<string, string>(sender.ToString(), e),
                videoStream.GetStreamKey());
        } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Static, so duplicate suppression is shared by every instance.
    /// </summary>
    private static string lastSent = string.Empty;
}
