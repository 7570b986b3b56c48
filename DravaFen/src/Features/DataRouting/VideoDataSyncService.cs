/*
 * Pairs incoming hub data with video timecodes. Each JSON string from the SignalR receiver is
 * parsed into a CommunicationData stamped with its Created time and kept in a list. When the
 * timecode input fires, the stored packet whose Created time is nearest that timecode is raised
 * through Received. Nothing is raised until at least one packet has been stored.
 */
using Newtonsoft.Json;
using SoldeNia.Core.Models;
using DravaFen.Features.DataSync;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DravaFen.Features.DataRouting {
    public class VideoDataSyncService : IReceiver<CommunicationData> {
        private readonly EmbeddedTimecodeInput input;
        private readonly IReceiver<string> signalRReceivingService;
        private List<CommunicationData> data = new List<CommunicationData>();
        public VideoDataSyncService(EmbeddedTimecodeInput input, IReceiver<string> signalRReceivingService) {
            this.input = input;
            this.signalRReceivingService = signalRReceivingService;
            signalRReceivingService.Received += SignalRReceivingService_DataReceived;
            input.TimecodeGenerated += Input_TimecodeGenerated;
        }
        public event EventHandler<CommunicationData> Received;
        private void Input_TimecodeGenerated(object sender, DateTime e) {
            TimeSpan minTime = TimeSpan.MaxValue;
            CommunicationData? minData = null;
            // Example: with packets created 0.2 s before and 0.3 s after the timecode, the earlier
            // one is chosen. On equal distances the strict comparison keeps the later packet,
            // because newer packets are visited first.
            foreach (var d in data.OrderByDescending(d => d.Created)) {
                // Absolute difference: the packet created nearest the timecode, before or after,
                // has the smallest value.
                var diff = (d.Created - e).Duration();
                if (diff < minTime) {
                    minTime = diff;
                    minData = d;
                }
            }
            if (minData == null) return;
            Received?.Invoke(this, minData);
        }
        private void SignalRReceivingService_DataReceived(object sender, string e) {
            dynamic? packet = JsonConvert.DeserializeObject(e);
            try {
                var dataString = packet.Data;
                // Created must match this exact pattern, with hours, minutes and seconds run
                // together and milliseconds after a dot; a packet whose Created fails to parse is
                // caught below and not stored.
                var date = DateTime.ParseExact(packet.Created.ToString(), "yyyy-MM-dd HHmmss.fff", CultureInfo.InvariantCulture);
                var dataDString = dataString.ToString();
                data.Add(new CommunicationData(dataDString) { 
                    Created = date
                });
            } catch {
                Console.WriteLine();
            }
        }
    }
}
