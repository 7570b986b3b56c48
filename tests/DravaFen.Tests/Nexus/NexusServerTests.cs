/*
 * Runs a Nexus TCP server on a free loopback port for each test and wires a NexusService to it,
 * using recorder, overlay and preview classes that keep what they receive. A TCP client then
 * connects to the server. Tests write XML ServerMessages envelopes as ASCII, sometimes split
 * across several writes. They read the reply with ReadReply or poll the recorder and overlay with
 * Until, because replies and effects arrive asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DravaFen.Tests.API;
using NexusServer;

namespace DravaFen.Tests.Nexus
{
    // A control client talks XML to the Nexus TCP server; the service answers and drives the recorder and overlay.
    public class NexusServerTests : IDisposable
    {
        /// <summary>
        /// ProjectPath is the system temp folder: a record folder must stay within it, and it is
        /// passed to StartAsync as the base directory.
        /// </summary>
        private readonly FakeRecorder recorder = new() { ProjectPath = Path.GetTempPath() };
        private readonly FakeOverlay overlay = new();
        private readonly NexusRecordingService recordingService;
        private readonly TcpClient client = new();
        private readonly NetworkStream stream;

        public NexusServerTests()
        {
            // FreePort comes from the REST tests and gives a port for this instance's server.
            int port = RestControllerTests.FreePort();
            var server = new NexusTCPServer(IPAddress.Loopback, port);
            server.Start();
            recordingService = new NexusRecordingService(recorder);
            // Not stored: once built it answers the server's messages, and "9.9.9" comes back as
            // DVRVersion.
            _ = new NexusService(new FakePreview(), recordingService, server, overlay, "9.9.9");

            client.Connect(IPAddress.Loopback, port);
            stream = client.GetStream();
        }

        public void Dispose() => client.Dispose();

        /// <summary>
        /// Writes raw bytes with no framing, so message boundaries are found only from the XML
        /// closing tags.
        /// </summary>
        private void Send(string xml) => stream.Write(Encoding.ASCII.GetBytes(xml));

        private void Message(string inner) => Send($"<ServerMessages>{inner}</ServerMessages>");

        /// <summary>
        /// Reads until a complete envelope holds an element with the given name, and fails after 5
        /// seconds through the cancellation token.
        /// </summary>
        private async Task<XElement> ReadReply(string name)
        {
            var text = new StringBuilder();
            var buffer = new byte[4096];
            using var timeout = new System.Threading.CancellationTokenSource(5000);
            while (true)
            {
                int read = await stream.ReadAsync(buffer, timeout.Token);
                text.Append(Encoding.ASCII.GetString(buffer, 0, read));
                // Splitting on the closing tag leaves the text after the last complete envelope as
                // the final piece, so SkipLast(1) drops it; the tag is added back before parsing.
                var reply = text.ToString().Split("</ServerMessages>").SkipLast(1)
                    .Select(m => XElement.Parse(m + "</ServerMessages>").Element(name)).FirstOrDefault(e => e != null);
                if (reply != null) return reply;
            }
        }

        /// <summary>
        /// Polls every 50 ms, up to 100 times or about 5 seconds, then asserts the condition once
        /// more so a timeout fails the test.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
            Assert.True(condition());
        }

        [Fact]
        public async Task Capabilities_AndFrame_AreAnswered()
        {
            Message("<ServerCapabilitiesMessage Version=\"1.13\"/>");
            var caps = await ReadReply("ServerCapabilitiesReply");
            Assert.Equal("9.9.9", (string)caps.Attribute("DVRVersion"));
            // The supported messages are listed as string elements, and their value attributes
            // include "Record".
            Assert.Contains("Record", caps.Descendants("string").Select(s => (string)s.Attribute("value")));

            Message("<ServerFrameMessage ImageFormat=\"PNG\"/>");
            var frame = await ReadReply("ServerFrameReply");
            // The frame comes back as base64 and must decode to exactly the bytes TakeStill
            // returns.
            Assert.Equal(recorder.TakeStill(), Convert.FromBase64String((string)frame.Descendants("string").Single().Attribute("value")));
        }

        [Fact]
        public async Task Record_NamesFileAfterChannelAndRov_AndStops()
        {
            // Two messages in one packet, then one split across two.
            Send("<ServerMessages><ServerSendROVNameMessage ROV=\"ROV/1\"/></ServerMessages>" +
                 "<ServerMessages><ServerChangeChannelMessage ChannelName=\"Ch A\"/></ServerMessages>");
            // This envelope stays open for 100 ms, so the server must wait for the rest before it
            // acts.
            Send("<ServerMessages><ServerRecordMessage RecordTime=\"2024-05-06 07:08:09\"/>");
            await Task.Delay(100);
            Send("</ServerMessages>");

            await Until(() => recorder.Started != null);
            // The ROV name "ROV/1" is written as "[ROV_1]", with the slash turned into an
            // underscore, and the directory template is empty because no record folder was sent.
            Assert.Equal((Path.GetTempPath(), "", "${yyyy}-${MM}-${dd} ${HH}${mm}${ss} - Ch A - [ROV_1].mp4"), recorder.Started.Value);
            Assert.Equal("Ch A", overlay.ChannelName);

            // A message split inside its closing tag.
            Send("<ServerMessages><ServerStopMessage/></Server");
            await Task.Delay(100);
            Send("Messages>");
            await Until(() => recorder.Stopped);
        }

        [Fact]
        public async Task Record_RefusesFolderOutsideProjectPath()
        {
            // "../elsewhere" would lead outside ProjectPath, so the record request that follows is
            // refused.
            Message("<ServerChangeRecordFolder RecordFolder=\"../elsewhere\"/>");
            Message("<ServerRecordMessage RecordTime=\"2024-05-06 07:08:09\"/>");

            // The refusal shows as AlertLevel "Error" on the recording service, and the recorder
            // is never started.
            await Until(() => recordingService.AlertLevel == "Error");
            Assert.Null(recorder.Started);
        }

        [Fact]
        public async Task OverlayMessages_ReachTheOverlay()
        {
            var guid = Guid.NewGuid();
            var layout = new XElement("Layout", new XAttribute("GUID", guid), new XAttribute("Name", "Dive"),
                new XElement("Region", new XAttribute("FieldKey", "KP"), new XAttribute("Top", 10)));
            // The layout travels as its own XML text inside an attribute, which XAttribute
            // escapes.
            Message(new XElement("ServerSendOverlayMessage", new XAttribute("Layout", layout.ToString())).ToString());
            Message($"<ServerChangeOverlayMessage OverlayGUID=\"{guid}\"/>");
            Message("<ServerSendRegionsMessage><ServerRegions><TServerRegion OverlayKey=\"KP\" DisplayText=\"12.5\"/></ServerRegions></ServerSendRegionsMessage>");
            Message("<ServerClearOverlayMessage/>");

            await Until(() => overlay.Calls.Count == 4);
            // Calls are kept in arrival order, so this checks that the four messages were handled
            // in the order sent.
            Assert.Equal(new[] { $"Add {guid} Dive KP@10", $"Select {guid}", "Regions KP=12.5", "Clear" }, overlay.Calls);
        }

        private class FakePreview : INexusPreview
        {
            public bool IsStarted => true;
        }

        private class FakeRecorder : INexusRecorder
        {
            /// <summary>
            /// Holds the three StartAsync arguments and stays null until the three-argument
            /// overload runs.
            /// </summary>
            public (string, string, string)? Started;
            public bool Stopped;
            /// <summary>
            /// True from a start until a stop.
            /// </summary>
            public bool IsRecording => Started != null && !Stopped;
            public string ProjectPath { get; set; }
            public async Task StartAsync(string filename) { }
            public async Task StartAsync(string baseDirectory, string directoryTemplate, string filename) => Started = (baseDirectory, directoryTemplate, filename);
            public async Task StopAsync() => Stopped = true;
            public byte[] TakeStill() => new byte[] { 137, 80, 78, 71, 1, 2, 3 };
        }

        private class FakeOverlay : INexusOverlay
        {
            public readonly List<string> Calls = new();
            public string ChannelName { get; set; }
            /// <summary>
            /// Reads only the first region, which is the only one the overlay test sends.
            /// </summary>
            public void AddLayout(Layout layout) => Calls.Add($"Add {layout.Guid} {layout.Name} {layout.Regions[0].FieldKey}@{layout.Regions[0].Top}");
            public void ClearAll() => Calls.Add("Clear");
            public void OverlayRegions(IEnumerable<TServerRegion> regions) => Calls.Add("Regions " + string.Join(",", regions.Select(r => $"{r.OverlayKey}={r.DisplayText}")));
            public void SelectLayout(Guid guid) => Calls.Add($"Select {guid}");
            public void Overlay(Layout layout) { }
            public void RemoveLayout(Guid guid) { }
            public void SetOverlayFields(IEnumerable<OverlayField> fields) { }
        }
    }
}
