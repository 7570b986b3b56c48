/*
 * Checks two outputs that push a live source out, and a relay that passes data along. Each output
 * takes an engine object in its constructor. The test sets properties through the output, then
 * reads the engine object directly to see which settings reached it and which the output kept to
 * itself. StartAsync and StopAsync are awaited in that order against a live source object, and the
 * writer's state is read between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using DravaFen.Services;
using MPLATFORMLib;
using SymeBex.Communicators.DataTypes;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Tests.FenreRia
{
    // Streaming out and relaying data. The engine's writers keep their settings and send nothing.
    public class StreamingTests
    {
        [Fact]
        public async Task AnSRTStreamerKeepsItsOwnSettingsApartFromTheWriters()
        {
            var writer = new MWriterClass();
            var streamer = new SRTStreamer(writer);

            // The stand-in writer offers no H.265 encoder, so only mpeg4 is listed; any other
            // choice falls back to it.
            Assert.Equal(new[] { "mpeg4" }, streamer.Encoders);
            streamer.Encoder = "n265";
            Assert.Equal("mpeg4", streamer.Encoder);

            // Keys under the soldenia: prefix stay with the streamer, while other keys such as
            // video::b are passed on to the writer.
            streamer.PropsSet("soldenia:address", "srt://relay.example:1935");
            streamer.PropsSet("video::b", "4M");
            // Reading with differently cased letters still finds the address, so the streamer
            // matches its own keys without regard to case.
            streamer.PropsGet("SoldeNia:address", out string address);
            writer.PropsGet("soldenia:address", out string leaked);
            writer.PropsGet("video::b", out string bitrate);
            // The writer holds the bitrate but returns null for the address, which shows the split
            // between kept and passed-on settings.
            Assert.Equal(("srt://relay.example:1935", null, "4M"), (address, leaked, bitrate));

            var source = new MLiveClass();
            await streamer.StartAsync(source);
            // Starting puts the writer into its running state and stopping closes it; the state is
            // read after each awaited call.
            writer.ObjectStateGet(out eMState started);
            await streamer.StopAsync();
            writer.ObjectStateGet(out eMState stopped);
            Assert.Equal((eMState.eMS_Running, eMState.eMS_Closed), (started, stopped));
        }

        [Fact]
        public async Task AWebRTCOutputLogsInWithItsSettings()
        {
            var plugin = new MWebRTC_PluginClass();
            var logger = new ListLogger();
            // BitRate and Encoder are set on the output by initializer and are read back from the
            // plugin only after StartAsync.
            var output = new SoldeNiaWebRTCOutput(plugin, logger) { BitRate = 2000, Encoder = "gpu_h264" };
            var warnings = new List<string>();
            var states = new List<bool>();
            output.Warning += (_, e) => warnings.Add(e);
            output.IsStartedChanged += (_, e) => states.Add(e);

            output.PropsSet("soldenia:address", "https://signal.example/room");
            output.PropsSet("soldenia:audio", "true");
            output.PropsSet("video_fps", "25");
            // An empty address is refused with ArgumentNullException; the earlier address stays
            // set, as the login lines below show.
            Assert.Throws<ArgumentNullException>(() => output.PropsSet("soldenia:address", string.Empty));

            await output.StartAsync(new MLiveClass());

            // After start the plugin holds the bitrate in kilobits with a k suffix (2000 becomes
            // 2000k), the encoder name as given, soldenia:audio under enable_audio, and video_fps
            // unchanged.
            plugin.PropsGet("video_bitrate", out string bitrate);
            plugin.PropsGet("video_encoder", out string encoder);
            plugin.PropsGet("enable_audio", out string audio);
            plugin.PropsGet("video_fps", out string fps);
            Assert.Equal(("2000k", "gpu_h264", "true", "25"), (bitrate, encoder, audio, fps));
            Assert.True(output.IsStarted);
            // IsStartedChanged fires once, with true.
            Assert.Equal(new[] { true }, states);
            // The logger shows a login to the stored address followed by success.
            Assert.Equal(new[] { "login: https://signal.example/room", "success: https://signal.example/room" }, logger.Lines);
            // The GPU encoder is warned about below 5 Mbps.
            Assert.Single(warnings);
        }

        [Fact]
        public void TheRelayHandsDataStraightOnAndTheLanViewListsIPv4Only()
        {
            // RelaySender does no sending of its own: whatever is sent is raised at once through
            // DataReceived.
            var relay = new RelaySender { Sender = "relay" };
            var received = new List<string>();
            relay.DataReceived += (_, e) => received.Add(e);

            // The task SendAsync returns is already complete, so the event has fired before the
            // next line runs.
            Assert.True(relay.SendAsync(new CommunicationData("$DEPTH,12.5")).IsCompleted);
            Assert.Equal(new[] { "$DEPTH,12.5" }, received);
            // ToString gives the Sender name.
            Assert.Equal("relay", relay.ToString());

            // Three of the arguments are null; the address list comes from the machine's
            // interfaces and must hold IPv4 entries only.
            var lan = new SoldeNiaLanStreamingVM(null, null, "http://localhost:8080/view", null, "1");
            Assert.All(lan.IPAddresses, ip => Assert.Equal(AddressFamily.InterNetwork, ip.AddressFamily));
        }
    }
}
