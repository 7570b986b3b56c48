using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DravaFen.Features.DataSync;
using MLCHARGENLib;
using MPLATFORMLib;
using SoldeNia.Standard.Enum;
using SymeBex.FenreRia.Models;
using SymeBex.Services;

namespace DravaFen.Tests.Data
{
    // Data and timecode carried in the video. The engine is a plain stand-in that draws nothing,
    // and pictures cannot be read back here (System.Drawing does not run on Linux), so these check
    // the inputs' start and stop, and what the mixers set up and write into the picture.
    public class EmbeddedDataTests
    {
        private class Camera : IStreamInput
        {
            private string address;
            public readonly List<string> Calls = new();
            public event EventHandler Connected;
            public event EventHandler Disconnected;
            public event EventHandler HardReset;
            public event EventHandler<Size> ResolutionChanged;
            public bool HasSignal => false;
            public TransmissionTypes TransmissionType => TransmissionTypes.SRT;
            public string GetAddress() => address;
            public MFrame GetFrame() => null;
            public IMObject GetMObject() => null;
            public string GetName() => "cam1";
            public Size GetResolution() => Size.Empty;
            public void LockResolution(Size resolution) => Calls.Add($"lock {resolution.Width}x{resolution.Height}");
            public Task StartAsync(string address) { this.address = address; Calls.Add("start " + address); return Task.CompletedTask; }
            public Task StopAsync() { Calls.Add("stop"); return Task.CompletedTask; }
            public void Connect() => Connected?.Invoke(this, EventArgs.Empty);
            public void Drop() => Disconnected?.Invoke(this, EventArgs.Empty);
            public void Reset() => HardReset?.Invoke(this, EventArgs.Empty);
        }

        private static MLiveClass Source(int width, int height)
        {
            var source = new MLiveClass();
            var props = new M_VID_PROPS { nWidth = width, nHeight = height };
            source.FormatVideoSet(eMFormatType.eMFT_Input, ref props);
            return source;
        }

        [Fact]
        public async Task EmbeddedDataInputPlaysTheCameraAndRaisesItsData()
        {
            var camera = new Camera();
            var input = new EmbeddedDataInput(camera);
            var states = new List<bool?>();
            input.IsStartedChanged += (_, e) => states.Add(e);
            object connected = null;
            input.Connected += (s, _) => connected = s;
            var data = new List<string>();
            input.DataReceived += (_, e) => data.Add(e);

            await input.StartAsync("srt://camera:9000");
            input.PlaylistGetByIndex(0, out _, out var path, out _);
            input.ObjectStateGet(out var state);
            Assert.Equal(("mp://cam1", eMState.State_Started), (path, state));
            Assert.Equal(TransmissionTypes.SRT, input.TransmissionType);
            camera.Connect();
            Assert.Same(input, connected);

            await input.SendAsync("DEPTH 12");
            Assert.Equal(new[] { "DEPTH 12" }, data);
            input.EmbeddedDataFrequency = 5;
            input.EmbeddedDataFrequency = 0;
            Assert.Equal(5, input.EmbeddedDataFrequency);

            await input.StopAsync();
            input.ObjectStateGet(out state);
            Assert.Equal(eMState.eMS_Stopped, state);
            Assert.Equal(new bool?[] { true, null, false }, states);
            await Assert.ThrowsAsync<ArgumentException>(() => input.StartAsync(""));
            Assert.Equal(new[] { "start srt://camera:9000", "stop" }, camera.Calls);
        }

        [Fact]
        public async Task TimecodeInputShowsTheWholePictureAndRestartsOnAHardReset()
        {
            var camera = new Camera();
            var input = new EmbeddedTimecodeInput(camera, new DataFlowTests.Clock());
            var states = new List<bool?>();
            input.IsStartedChanged += (_, e) => states.Add(e);
            await input.StartAsync("rtsp://camera/ch0");
            input.PropsGet("object::crop", out var crop);
            Assert.Equal("0,0,0,0", crop);

            // A hard reset stops the camera and starts it again on the address it had.
            camera.Reset();
            for (var i = 0; i < 100 && states.Count < 4; i++) await Task.Delay(20);
            Assert.Equal(new bool?[] { true, null, false, true }, states);
            Assert.Equal(new[] { "start rtsp://camera/ch0", "stop", "start rtsp://camera/ch0" }, camera.Calls);
            await input.StopAsync();
            Assert.False(input.IsStarted);
        }

        [Fact]
        public async Task TimecodeMixerWritesTheTimeAsThirtyTwoBars()
        {
            var clock = new DataFlowTests.Clock();
            var mixer = new TimecodeMixer(Source(1920, 1080), clock);
            var chargen = (CoMLCharGenClass)typeof(TimecodeMixer).GetField("chargen", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mixer);
            chargen.GetItemsCount(out var bars);
            Assert.Equal(32, bars);
            chargen.GetItemBaseProps("31", out _, out var last);
            Assert.Equal(31 * 60, last.ptPos.x);

            // Nothing is written before the overlay is added.
            await Task.Delay(100);
            chargen.GetItemProperties("0", "graphics::color", out var color);
            Assert.Null(color);

            // 13:45:02.123 is written as 13, 45, 2 and 4 frames of 33 ms, eight bits each, white
            // for 1.
            mixer.AddOverlay();
            await Task.Delay(200);
            var bits = string.Concat(Enumerable.Range(0, 32).Select(i =>
            {
                chargen.GetItemProperties(i.ToString(), "graphics::color", out var c);
                return c == "white" ? '1' : '0';
            }));
            Assert.Equal("00001101" + "00101101" + "00000010" + "00000100", bits);
            mixer.Close();

            Assert.Throws<ArgumentException>(() => new TimecodeMixer(Source(0, 0), clock));
        }

        [Fact]
        public void DataMixerWidensThePictureByTheCodeBand()
        {
            var source = Source(1920, 1080);
            var mixer = new DataMixer(source, new DataRelayService(), 4);
            source.FormatVideoGet(eMFormatType.eMFT_Output, out var output, out _, out _);
            Assert.Equal((2400, 1080, 20, 9), (output.nWidth, output.nHeight, output.nAspectX, output.nAspectY));
            mixer.Close();

            // A picture lower than the 480-pixel code cannot carry it.
            Assert.Throws<ArgumentException>(() => new DataMixer(Source(640, 360), new DataRelayService(), 4));
        }

        [Fact]
        public async Task CompositeReceiverPassesEachNewValueOnce()
        {
            var a = new CompositeDataReceiver();
            var b = new CompositeDataReceiver();
            var composite = new CompositeDataReceiver(a);
            composite.Add(b);
            var seen = new List<string>();
            composite.DataReceived += (_, e) => seen.Add(e);

            await a.SendAsync("1");
            await b.SendAsync("1");
            await b.SendAsync("2");
            await a.SendAsync("1");
            Assert.Equal(new[] { "1", "2", "1" }, seen);
        }
    }
}
