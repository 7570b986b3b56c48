/*
 * Runs each service against what the host offers instead of mocks. Activation aims at a loopback
 * port that was opened and closed again, progress uses a dispatcher that queues posted work,
 * network statistics ping real hosts, window listing meets no window system, and logging writes
 * into a fresh temp folder. No state is shared between tests, since each builds its own service.
 * Where the host cannot support a path, the assertions accept either the platform error or the
 * fallback result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using DravaFen.Services;
using SoldeNia.Standard.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Interfaces;

namespace DravaFen.Tests.FenreRia
{
    // Activation, progress, network statistics, window listing and logging.
    public class ServiceTests
    {
        /// <summary>
        /// Holds work until it is run, as a busy UI thread would; results are asked for at once.
        /// </summary>
        class QueueDispatcher : IDispatcher
        {
            /// <summary>
            /// Work handed to the void Invoke collects here in order; the test runs chosen entries
            /// by hand, and nothing removes them.
            /// </summary>
            public readonly List<Action> Queue = new List<Action>();

            public T Invoke<T>(Func<T> func) => func();

            /// <summary>
            /// Fire-and-forget work only queues, so anything the service posts here has not
            /// happened until the test invokes it.
            /// </summary>
            public void Invoke(Action action) => Queue.Add(action);
        }

        [Fact]
        public async Task ActivationFailsWhenNoServerAnswers()
        {
            int port;
            // Binding to port 0 lets the system pick a free port; stopping the listener at once
            // leaves a port number on which nothing answers, so connecting is refused quickly
            // instead of timing out.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var service = new ActivationService(new UriBuilder("http", IPAddress.Loopback.ToString(), port).Uri, null, 2);
            var results = new List<ActivationResult>();
            // Every Activated result is collected so the test can check that none reports success,
            // whichever way the call ends.
            service.Activated += (_, e) => results.Add(e);

            ActivationResult result = null;
            // Record.ExceptionAsync captures a throw instead of failing the test, and result stays
            // null when the call throws because the assignment follows the await.
            var error = await Record.ExceptionAsync(async () => result = await service.ActivateAsync(
                new ActivationRequest { Code = "CODE", MACAddress = "00-00-00-00-00-00", NumberOfStreamClients = 2 }));

            // The failure is written to the event log, which this system does not have; either way
            // nothing is activated.
            Assert.True(error is PlatformNotSupportedException || result?.IsSuccess == false, error?.ToString());
            // Comparing against true lets any other value pass, including null if the property is
            // nullable.
            Assert.NotEqual(true, service.IsActivated);
            Assert.DoesNotContain(results, r => r.IsSuccess);
        }

        [Fact]
        public void ProgressShowsUntilEachConditionHolds()
        {
            var dispatcher = new QueueDispatcher();
            var progress = new ProgressService(dispatcher);
            var connected = false;

            // Each trigger pairs a condition with the message shown while it is false; this one
            // stays false until connected is set.
            progress.Add(Tuple.Create<Func<bool>, string>(() => connected, "Connecting..."));
            progress.Add(Tuple.Create<Func<bool>, string>(() => true, "Loading"));
            // The first queued work hooks the main window's closing, which needs the desktop
            // framework that is absent here, so it stays unrun.
            dispatcher.Queue.Skip(1).ToList().ForEach(a => a());
            // Adding does not drop a trigger whose condition already holds, so both are listed
            // before any evaluation.
            Assert.Equal(2, progress.Triggers.Count);

            // Evaluation removes each trigger whose condition now returns true, leaving only the
            // still-false Connecting... entry.
            progress.EvaluateTriggers();
            Assert.Equal("Connecting...", Assert.Single(progress.Triggers).Item2);

            connected = true;
            // Once connected flips, the last trigger goes and the list is empty.
            progress.EvaluateTriggers();
            Assert.Empty(progress.Triggers);
        }

        [Fact]
        public async Task NetworkStatisticsFollowThePingsUntilStopped()
        {
            var stats = new NetworkStatsService();
            stats.Server = "localhost:5000";
            // Before any ping both figures read -1.
            Assert.Equal((-1L, -1L), (stats.Latency, stats.Jitter));

            var run = stats.StartAsync();
            // With no network interface up, StartAsync ends by itself and reports the host
            // unreachable, so the test checks that and returns early.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                await run;
                Assert.Equal(IPStatus.DestinationHostUnreachable, stats.Status);
                return;
            }

            // A ping that cannot be sent counts as lost and still gives a latency sample of 0.
            await Wait.Until(() => stats.Latency >= 0, 15);
            // The test accepts only 0 or 100 percent, that is every ping answered or every ping
            // lost.
            Assert.Contains(stats.PacketLoss, new[] { 0.0, 100.0 });

            // Stop ends the loop that StartAsync began; the run task is then awaited with a 15
            // second cap, and WaitAsync throws on timeout so a hang fails instead of blocking.
            stats.Stop();
            await run.WaitAsync(TimeSpan.FromSeconds(15));
            // After stopping, the status goes back to Unknown.
            Assert.Equal(IPStatus.Unknown, stats.Status);

            // Changing Server clears both figures to -1 again, so values from the old host do not
            // carry over.
            stats.Server = "signal.example";
            Assert.Equal((-1L, -1L), (stats.Latency, stats.Jitter));
        }

        [Fact]
        public async Task WindowsAreListedOnlyWhereTheWindowSystemAnswers()
        {
            var logger = new ListLogger();
            var service = new ForegroundWindowService(logger);

            // With no window system to ask, the listing fails inside the service and returns an
            // empty list instead of throwing.
            var windows = await service.GetWindowsAsync();

            Assert.Empty(windows);
            // The logger captures the steps in order, showing the failure comes after the shell
            // window lookup.
            Assert.Equal(new[] { "Getting windows", "Getting shell window", "Get windows failed" }, logger.Lines);
        }

        [Fact]
        public async Task AFileLogAddsLinesAndMakesItsFolder()
        {
            // A unique folder under the temp path keeps runs apart; the file sits two levels below
            // it, so logging has to create both folders before writing.
            var folder = Path.Combine(Path.GetTempPath(), "fenreria-log-" + Guid.NewGuid().ToString("N"));
            var file = new FileInfo(Path.Combine(folder, "log", "input.log"));
            try
            {
                var log = new FileLoggingService(file, true);
                // The two writes start together, and the expected two whole lines show they
                // neither interleave nor overwrite each other when appending is on.
                await Task.WhenAll(log.LogAsync("line"), log.LogAsync("line"));
                Assert.Equal(new[] { "line", "line" }, File.ReadAllLines(file.FullName));

                // A log that does not append starts afresh.
                await new FileLoggingService(file, false).LogAsync("again");
                Assert.Equal(new[] { "again" }, File.ReadAllLines(file.FullName));
            }
            finally
            {
                // Removing the whole temporary folder, nested log folder included, runs even when
                // an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
