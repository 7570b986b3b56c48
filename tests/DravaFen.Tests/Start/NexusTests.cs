/*
 * Checks that a survey time sent by a Nexus TCP client becomes the program's time. The test starts
 * a loopback NexusTCPServer on a free port and puts two NexusRecordingService channels into a
 * CompositeNexusTimeSource. It nests that composite in a CompositeTimeSource built on the PC
 * clock, and NexusTimeSourceSelectionService links them. The test then writes a stop message and a
 * survey-time message over a real TCP connection. After each message it checks which time source
 * the program has selected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SoldeNia.Core;
using SoldeNia.Core.Interfaces;
using DravaFen.Features.Nexus;
using SymeBex.Interfaces;

namespace DravaFen.Tests.Start
{
    public class NexusTests
    {
        /// <summary>
        /// Runs each callback at once on the calling thread, so the selection service's switches
        /// happen without a UI dispatcher.
        /// </summary>
        private class InlineDispatcher : IDispatcher
        {
            public T Invoke<T>(Func<T> func) => func();

            public void Invoke(Action action) => action();
        }

        private class PcClock : ITimeSourceService
        {
            public DateTime Now() => DateTime.Now;
        }

        /// <summary>
        /// Recorder that never records, does nothing on start or stop and returns an empty still,
        /// so recording services can be built for the channels.
        /// </summary>
        private class IdleRecorder : INexusRecorder
        {
            public bool IsRecording => false;
            public string ProjectPath => string.Empty;
            public Task StartAsync(string filename) => Task.CompletedTask;
            public Task StartAsync(string baseDirectory, string directoryTemplate, string filename) => Task.CompletedTask;
            public Task StopAsync() => Task.CompletedTask;
            public byte[] TakeStill() => Array.Empty<byte>();
        }

        [Fact]
        public async Task ASurveyTimeSentByANexusClientBecomesTheProgramsTime()
        {
            // Binding port 0 lets the system pick a free loopback port. The probe then stops so
            // the server can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new NexusTCPServer(IPAddress.Loopback, port);
            server.Start();

            var nexusTime = new CompositeNexusTimeSource();
            var channel2 = new NexusRecordingService(new IdleRecorder());
            var channel1 = new NexusRecordingService(new IdleRecorder());
            nexusTime.Add(channel1);
            nexusTime.Add(channel2);
            var pc = new PcClock();
            var programTime = new CompositeTimeSource(pc);
            programTime.TimeSourceServices.Add(nexusTime);
            _ = new NexusTimeSourceSelectionService(programTime, new[] { server }, new InlineDispatcher());

            // Until some channel has a survey time, the composite reports default(DateTime). Once
            // channel2's survey-time string is set, the composite reports it parsed, even though
            // channel2 was added second.
            Assert.Equal(default, nexusTime.Now());
            channel2.SurveyTime = "2024-05-01 12:00:00";
            Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0), nexusTime.Now());

            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("<ServerMessages><ServerStopMessage /></ServerMessages>"));
            // The fixed pause gives the server time to handle the stop message before the check
            // that the PC clock is still selected.
            await Task.Delay(300);
            Assert.Same(pc, programTime.SelectedTimeSource);

            await stream.WriteAsync(Encoding.ASCII.GetBytes("<ServerMessages><ServerSendSurveyTimeMessage SurveyTime=\"2024-05-01 12:00:00\" /></ServerMessages>"));
            // Polls every 20 ms for up to five seconds, because the survey-time message is handled
            // away from the test's thread; the loop ends as soon as the selection changes.
            var deadline = DateTime.Now.AddSeconds(5);
            while (programTime.SelectedTimeSource != nexusTime && DateTime.Now < deadline)
                await Task.Delay(20);

            Assert.Same(nexusTime, programTime.SelectedTimeSource);
            Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0), programTime.Now());
        }
    }
}
