/*
 * Pings the host part of Server in a background loop about every two seconds and publishes
 * Latency, Jitter, PacketLoss and Status as observable properties. Each reply feeds a 20-second
 * window of round-trip times: Jitter is the spread across that window and Latency the newest
 * value. PacketLoss comes from running counters of sent and failed pings. StartAsync runs until
 * Stop cancels its token, and changing Server resets the measurements.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Services
{
    public class NetworkStatsService : ObservableObject
    {
        private readonly Ping ping;
        /// <summary>
        /// Each ping waits up to 8 seconds, so one pass of the loop can last about 10 seconds
        /// including the pause.
        /// </summary>
        private readonly TimeSpan timeoutSpan = TimeSpan.FromSeconds(8);
        private readonly TimeSpan jitterSpan = TimeSpan.FromSeconds(20); // at least 4 ping in jitter measurement to adapt in real time

        private long jitter;
        private long latency;
        private long pingCount;
        private long failedPings;
        /// <summary>
        /// Round-trip times in milliseconds, each paired with the time it was taken, trimmed to the
        /// last jitterSpan.
        /// </summary>
        private List<(long, DateTime)> latencyMeasurements = new List<(long, DateTime)>();
        private double packetLoss;

        private string server = "signaling-server.example";
        private IPStatus status = IPStatus.Unknown;

        private CancellationToken token;
        private CancellationTokenSource tokenSource;

        public event EventHandler<IPStatus> IPStatusChanged;

        public long Jitter
        {
            get => jitter;
            private set => Set(ref jitter, value);
        }

        public long Latency
        {
            get => latency;
            private set => Set(ref latency, value);
        }

        public double PacketLoss
        {
            get => packetLoss;
            private set => Set(ref packetLoss, value);
        }

        public string Server
        {
            get => server;
            set
            {
                if (Set(ref server, value))
                {
                    Reset();
                }
            }
        }

        public IPStatus Status
        {
            get => status;
            private set
            {
                if (Set(ref status, value))
                {
                    this.IPStatusChanged?.Invoke(this, value);
                }
            }

        }

        public NetworkStatsService()
        {
            ping = new Ping();
        }

        public void Reset()
        {
            latencyMeasurements = new List<(long, DateTime)>();
            // -1 marks Latency and Jitter as not yet measured. PacketLoss keeps its last value
            // until the next ping recomputes it from the zeroed counters.
            Latency = -1;
            Jitter = -1;
            pingCount = 0;
            failedPings = 0;
        }

        public async Task StartAsync()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                // With no network available, the status is reported and no loop starts.
                Status = IPStatus.DestinationHostUnreachable;
                return;
            }

            tokenSource = new CancellationTokenSource();
            token = tokenSource.Token;
            // Copied locally so this loop keeps watching its own token even if a later StartAsync
            // replaces the fields.
            CancellationToken loopToken = token;

            // Only the text before the first colon is pinged; "host:8080" pings "host".
            string ip = Server.Split(':').First();

            DateTime lastPingStartTime = DateTime.Now;
            // Awaiting the loop means the returned task completes only after Stop cancels it.
            await Task.Run(async () =>
            {
                while (!loopToken.IsCancellationRequested)
                {
                    // A pass that began less than 2 seconds after the previous one waits a full 2
                    // seconds, not the remainder. The first pass therefore also waits 2 seconds.
                    if (DateTime.Now - lastPingStartTime < TimeSpan.FromSeconds(2))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(2000));
                    }
                    lastPingStartTime = DateTime.Now;
                    pingCount++;
                    // The target is re-derived only when Server no longer contains the current
                    // host, which picks up a Server change mid-loop.
                    if (!Server.Contains(ip))
                    {
                        ip = Server.Split(':').First();
                    }
                    long rtt = 0;
                    try
                    {
                        PingReply reply = await ping.SendPingAsync(ip, (int)timeoutSpan.TotalMilliseconds);
                        rtt = reply.RoundtripTime;
                        Status = reply.Status;

                    }
                    catch
                    {
                        // An exception counts as a timeout and leaves rtt at 0.
                        Status = IPStatus.TimedOut;
                    }
                    if (Status != IPStatus.Success)
                    {
                        failedPings++;
                    }

                    UpdateLatencyAndJitter(rtt);
                    
                    // pingCount was already incremented this pass, so the divisor is at least 1.
                    // One failure in 8 pings gives 12.5.
                    PacketLoss = Math.Round((double)failedPings / pingCount * 100, 1);
                }
                // Reached once cancellation is seen at the top of the loop, which can be up to one
                // pause and one ping after Stop.
                Status = IPStatus.Unknown;
            });
        }

        private void UpdateLatencyAndJitter(long rtt)
        {
            if (rtt >= 0)
            {
                // A negative time is not recorded, though the window is still trimmed.
                latencyMeasurements.Add((rtt, DateTime.Now));
            }

            latencyMeasurements.RemoveAll(m => m.Item2 < DateTime.Now - jitterSpan);
            if (latencyMeasurements.Count() >= 2)
            {                    
                // Tuples compare by round-trip time first, so Max and Min pick the longest and
                // shortest. Times of 30, 45 and 38 ms give a jitter of 15. Latency is this pass's
                // time, not an average.
                Jitter = latencyMeasurements.Max().Item1 - latencyMeasurements.Min().Item1;
                Latency = rtt;
            }
            else if (latencyMeasurements.Any())
            {
                // With one sample there is no spread yet, so jitter stays -1.
                Jitter = -1;
                Latency = rtt;
            }
            else
            {
                Jitter = -1;
                Latency = -1;
            }
        }

        public void Stop()
        {
            // On reflection, if the StartAsync has never been called then this isn't required (no harm though)
            try
            {
                // Cancel only flags the token, and the loop stops at its next check; any exception
                // from Cancel is swallowed.
                tokenSource?.Cancel();
            }
            catch { }

        }


    }
}
