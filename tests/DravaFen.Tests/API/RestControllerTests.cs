/*
 * Runs the recording, overlay and stats REST controllers in an EmbedIO web server on a free
 * loopback port and checks them over real HTTP. Fakes stand behind the recorder and overlayer
 * interfaces, and the tests read their state after each call. xUnit builds a new instance for each
 * test, so each test gets its own server, port and fakes, and Dispose shuts the server down. The
 * tests check JSON bodies and status codes, then check what reached the fakes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DravaFen.API.Controllers;
using DravaFen.API.Interfaces;
using EmbedIO;
using EmbedIO.WebApi;

namespace DravaFen.Tests.API
{
    // The REST controllers answer real HTTP through the web server, registered as the program does.
    public class RestControllerTests : IDisposable
    {
        /// <summary>
        /// The controller factories below capture these fakes, so the tests can set Fail and read
        /// Filename or Lines that the controllers acted on.
        /// </summary>
        private readonly FakeRecorder recorder = new();
        private readonly FakeOverlayer overlayer = new();
        private readonly WebServer server;
        private readonly HttpClient client;

        public RestControllerTests()
        {
            int port = FreePort();
            server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}/"))
                .WithWebApi("/api/recording", m => m.WithController(() => new RecordingController(recorder)))
                .WithWebApi("/api/overlays", m => m.WithController(() => new OverlayController(overlayer)))
                .WithWebApi("/api/stats", m => m.WithController<StatsController>());
            // The server task is not awaited: the constructor returns while the server keeps
            // listening in the background.
            _ = server.RunAsync();
            // UseProxy is off so loopback calls go straight to the server; the trailing slash on
            // "/api/" makes relative paths such as "stats/ping" resolve under it instead of
            // replacing the "api" segment.
            client = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/") };
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, which is read back and released for
        /// the web server to bind.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private Task<HttpResponseMessage> Post(string path, string json) =>
            client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));

        [Fact]
        public async Task PingAndRecording_SetFilenameStartAndStop()
        {
            Assert.Equal("{\"Pong\":true}", await client.GetStringAsync("stats/ping"));

            // The path with a space is stored as sent, and getfilename later echoes it back
            // unchanged.
            var set = await Post("recording/setroutinevideopath", "{\"Filename\":\"/tmp/dive/run 1.mp4\"}");
            Assert.Equal(HttpStatusCode.OK, set.StatusCode);
            Assert.Equal("/tmp/dive/run 1.mp4", recorder.Filename);

            Assert.Equal("{\"Filename\":\"/tmp/dive/run 1.mp4\"}", await client.GetStringAsync("recording/getfilename"));
            // The extension comes back without its dot, "mp4" for "run 1.mp4".
            Assert.Equal("{\"FileExtension\":\"mp4\"}", await client.GetStringAsync("recording/fileextension"));

            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("recording/start")).StatusCode);
            Assert.Equal("{\"IsRecording\":true}", await client.GetStringAsync("recording/isrecording"));
            Assert.Equal("\"Recording\"", await client.GetStringAsync("recording/status"));

            // Stop returns the recorded file as outputFile, and the fake is left not recording.
            Assert.Equal("{\"outputFile\":\"/tmp/dive/run 1.mp4\"}", await client.GetStringAsync("recording/stop"));
            Assert.False(recorder.IsRecording);
        }

        [Fact]
        public async Task Recording_ReportsBadRequestsAndFailures()
        {
            // An empty JSON object, with no Filename in it, is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("recording/setfilename", "{}")).StatusCode);

            // With Fail set, SetFilenameIE throws ArgumentException and StopRecordingAsync throws
            // InvalidOperationException; the two requests below expect 400 and 500 respectively.
            recorder.Fail = true;
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("recording/setfilename", "{\"Filename\":\"x\"}")).StatusCode);

            var stop = await client.GetAsync("recording/stop");
            Assert.Equal(HttpStatusCode.InternalServerError, stop.StatusCode);
            // The 500 body carries the exception's message.
            Assert.Equal("{\"Message\":\"encoder failed\"}", await stop.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Overlay_WritesAndClearsLines()
        {
            await client.GetAsync("overlays/overlaytext/3/Depth%2012m");
            await Post("overlays/overlaytext/4", "{\"text\":\"Heading\"}");
            Assert.Equal(new[] { "3:Depth 12m", "4:Heading" }, overlayer.Lines);

            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("overlays/overlaytext/99/x")).StatusCode);

            await client.GetAsync("overlays/clear");
            Assert.Empty(overlayer.Lines);
        }

        private class FakeRecorder : IIntegrityElementsRecorder
        {
            public event EventHandler<bool> IsRecordingChanged;
            public bool Fail;
            public string Filename = "none";
            public bool IsRecording { get; private set; }
            public string GetFilename() => Filename;
            public string GetStatus() => IsRecording ? "Recording" : "Idle";
            public void SetFilename(string filename) => Filename = filename;
            /// <summary>
            /// The throw expression lets one member either fail or store the name, depending on
            /// Fail.
            /// </summary>
            public void SetFilenameIE(string filename) => Filename = Fail ? throw new ArgumentException() : filename;
            public async Task StartAsync() => IsRecording = true;
            public async Task StopAsync() => IsRecording = false;

            /// <summary>
            /// When Fail is set it throws before stopping, so IsRecording stays as it was.
            /// </summary>
            public async Task<string> StopRecordingAsync()
            {
                if (Fail) throw new InvalidOperationException("encoder failed");
                await StopAsync();
                return Filename;
            }
        }

        private class FakeOverlayer : IIntegrityElementsOverlayer
        {
            /// <summary>
            /// Each call is kept as "line:text" in call order, so one assertion checks both
            /// arguments.
            /// </summary>
            public readonly List<string> Lines = new();
            public void ClearOverlays() => Lines.Clear();

            public void OverlayText(int line, string text)
            {
                if (line > 35) throw new ArgumentOutOfRangeException(nameof(line));
                Lines.Add($"{line}:{text}");
            }
        }
    }
}
