/*
 * Tests streaming a channel to the edge server and the REST controller that starts streams.
 * Channel builds a fresh output, plugin object and input for each call, all pointed at the same
 * loopback edge server, with the WebRTC log written into the test's temporary directory. Settings
 * are checked by reading back the plugin's properties, and the stream address by the output's
 * AddressChanged event.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using DravaFen.Features.Edge;
using DravaFen.Services;
using EmbedIO;
using EmbedIO.WebApi;
using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Services;

namespace DravaFen.Tests.Streaming
{
    // Streaming a channel out to the edge server, built as the program builds it: the channel's
    // output over a WebRTC sender (the engine's plugin stand-in keeps its settings and the address
    // it logged in to) and the edge data output, with the REST controller over the outputs.
    public class EdgeStreamingTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "edge-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// Port 44301 is the one in the stream address; the plugin's multicast server is reached on
        /// a different port.
        /// </summary>
        private readonly EdgeServerModel server = new EdgeServerModel { Address = IPAddress.Loopback, Port = 44301 };

        public void Dispose() => Directory.Delete(dir, true);

        private (EdgeOutputService Output, MWebRTC_PluginClass Plugin, FenreRiaSource Input) Channel(int id)
        {
            var plugin = new MWebRTC_PluginClass();
            var input = new FenreRiaSource();
            var webRtc = new SoldeNiaWebRTCOutput(plugin, new FileLoggingService(new FileInfo(Path.Combine(dir, "webrtc.log")), true));
            // The data output gets an empty relay and a provider that returns null.
            var data = new EdgeDataOutputService(new DataRelayService(), () => null);
            return (new EdgeOutputService(id, new IPreviewInput[] { input }, server, new VideoScalingService(), webRtc, data), plugin, input);
        }

        private static string Prop(MWebRTC_PluginClass plugin, string name)
        {
            plugin.PropsGet(name, out var value);
            return value;
        }

        [Fact]
        public async Task AChannelStreamsToTheEdgeServerUnderItsRoomAndKey()
        {
            var (edge, plugin, input) = Channel(2);
            var addresses = new System.Collections.Generic.List<string>();
            edge.AddressChanged += (_, a) => addresses.Add(a);

            // Nothing is started on the channel yet.
            await Assert.ThrowsAsync<ArgumentNullException>(() => edge.StartAsync());
            Assert.False(edge.IsStreaming);

            await input.StartAsync();
            edge.BitRate = 2048;
            edge.Encoder = "h264";
            edge.IsAudioEnabled = true;
            await edge.StartAsync();

            Assert.True(edge.IsStreaming);
            Assert.True(edge.IsInputStarted);
            // The room is the URL-encoded machine name.
            Assert.Equal(HttpUtility.UrlEncode(Environment.MachineName), edge.Room);
            // The key is 16 upper-case hex digits, a dash and the channel id, here 2.
            Assert.Matches("^[0-9A-F]{16}-2$", edge.Key);
            // AddressChanged fires once, with https, the server address and port, then the room
            // and key.
            var address = $"https://{IPAddress.Loopback}:44301/{edge.Room}/{edge.Key}";
            Assert.Equal(new[] { address }, addresses);
            Assert.Equal($"ws://{IPAddress.Loopback}:8188", Prop(plugin, "multicast_server"));
            Assert.Equal("janus", Prop(plugin, "multicast_type"));
            // A bit rate of 2048 is sent to the plugin as "2048k".
            Assert.Equal("2048k", Prop(plugin, "video_bitrate"));
            Assert.Equal("h264", Prop(plugin, "video_encoder"));
            Assert.Equal("True", Prop(plugin, "enable_audio"));

            // A channel's key is the same every time on this computer, and differs by channel.
            Assert.Equal(edge.Key, Channel(2).Output.Key);
            Assert.NotEqual(edge.Key, Channel(3).Output.Key);

            // A resolution applied from the channel's settings reaches its output.
            var settings = new EdgeWebRTCOutputVM(edge, null, new InlineDispatcher(), 2);
            await settings.ApplySettingsAsync(new EdgeWebRTCOutputVM(2) { Resolution = new Size(1280, 720) });
            Assert.Equal(new Size(1280, 720), edge.Resolution);
        }

        [Fact]
        public async Task TheEdgeControllerStartsNothingWithoutTheEdgeServer()
        {
            var channel = Channel(0);
            await channel.Input.StartAsync();
            // With no edge sources the service never connects, which is what makes the controller
            // refuse below.
            var sources = new EdgeSourcesService(Array.Empty<EdgeSource>(), new (EdgeOutputService, Func<string>)[] { (channel.Output, () => channel.Output.Address) }, new InlineDispatcher());
            int port = API.RestControllerTests.FreePort();
            using var web = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}/"))
                .WithWebApi("/api/edge", m => m.WithController(() => new RestEdgeController(new[] { channel.Output }, sources)));
            _ = web.RunAsync();
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/") };

            // Start-all answers 400 Bad Request with "Not connected to edge server." and starts
            // nothing.
            var start = await client.GetAsync("edge/startall");
            Assert.Equal(HttpStatusCode.BadRequest, start.StatusCode);
            Assert.Contains("Not connected to edge server.", await start.Content.ReadAsStringAsync());
            Assert.False(sources.IsConnected);
            Assert.False(channel.Output.IsStreaming);
        }
    }
}
