/*
 * Forwards the newest string raised by DataRelayService to a SignalR hub, throttled by a 100 ms
 * timer that starts in the constructor. Each incoming value overwrites lastReceived, so only the
 * latest value between two ticks is sent. A tick sends only while the presentation has data
 * enabled, the hub is connected and a value is pending.
 */
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.ViewModels;
using SymeBex.Services;
using System;
using System.Timers;
namespace GaldeLio
{
    public class SignalRSendingService : GalaSoft.MvvmLight.ObservableObject
    {
        private readonly HubConnection hub;
        private readonly SoldeNiaMultiStreamingVM output;
        /// <summary>
        /// Written by the relay event and read and cleared by timer ticks; an empty or null value
        /// means nothing is waiting to be sent.
        /// </summary>
        private string lastReceived;
        private readonly System.Timers.Timer timer = new System.Timers.Timer() { Interval = 100 };
        public SignalRSendingService(
            HubConnection hub, 
            SoldeNiaMultiStreamingVM output,
            DataRelayService dataRelayService
            )
        {
            this.hub = hub;
            this.output = output;
            dataRelayService.DataReceived += Receiver_DataReceived;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void Receiver_DataReceived(object sender, string e)
        {
            lastReceived = e;
        }

        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.output.Presentation?.IsDataEnabled == true
                && this.hub.State == HubConnectionState.Connected
                && !string.IsNullOrEmpty(lastReceived))
            {
                try
                {
                    await this.hub.SendAsync("SendToPresentation", this.output.Presentation.Id.ToString(), lastReceived);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                // Cleared even when SendAsync threw, so a value whose send failed is dropped
                // rather than retried on the next tick.
                lastReceived = string.Empty;
            }
        }
    }
}
