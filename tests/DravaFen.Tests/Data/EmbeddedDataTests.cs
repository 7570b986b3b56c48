/*
 * Drives the embedded-data and embedded-timecode inputs and the timecode and data mixers through
 * the video engine, and checks only their state and set-up. A private camera class logs each start
 * and stop call with its address, and a test can raise its connect or hard-reset event. The Source
 * helper builds a live source whose input format has a chosen size, and each mixer reads that size
 * when it is built. The timecode mixer's private character generator is reached by reflection, so
 * its 32 bars can be read as a bit string.
 */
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
    // Data and timecode carried in the video. The engine is a stand-in that draws nothing, and
    // pictures cannot be read back here (System.Drawing does not run on Linux): these check the
    // inputs' playing and the mixers' set-up and what they write into the picture.
    public class EmbeddedDataTests
    {
        private class Camera : IStreamInput
        {
            private string address;
            public readonly List<string> Calls = new();
            public event EventHandler Connected, Disconnected, HardReset;
            public event EventHandler<Size> ResolutionChanged;
            public bool HasSignal => false;
            public TransmissionTypes TransmissionType => TransmissionTypes.SRT;
            public string GetAddress() => address;
            public MFrame GetFrame() => null;
            public IMObject GetMObject() => null;
            public string GetName() => "cam1";
            public Size GetResolution() => Size.Empty;
            public void LockResolution(Size resolution) { }
            public Task StartAsync(string address) { this.address = address; Calls.Add("start " + address); return Task.CompletedTask; }
            public Task StopAsync() { Calls.Add("stop"); return Task.CompletedTask; }
            /// <summary>
            /// Raises HardReset when reset is true and Connected otherwise, on the caller's thread.
            /// </summary>
            public void Raise(bool reset) => (reset ? HardReset : Connected)?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the input video format, so a mixer built on this source sees this width and height;
        /// 0×0 is used to make the timecode mixer throw.
        /// </summary>
        private static MLiveClass Source(int width, int height)
        {
            var source = new MLiveClass();
            var props = new M_VID_PROPS { nWidth = width, nHeight = height };
            source.FormatVideoSet(eMFormatType.eMFT_Input, ref props);
            return source;
        }

        [Fact]
        public async Task EmbeddedInputsPlayTheCameraAndRestartOnAHardReset()
        {
            var camera = new Camera();
            var input = new EmbeddedDataInput(camera);
            object connected = null;
            input.Connected += (s, _) => connected = s;
            await input.StartAsync("srt://camera:9000");
            input.PlaylistGetByIndex(0, out _, out var path, out _);
            input.ObjectStateGet(out var state);
            Assert.Equal(("mp://cam1", eMState.State_Started), (path, state));
            camera.Raise(false);
            Assert.Same(input, connected);
            // The test expects 0 to be ignored: after setting 5 and then 0, the property still
            // reads 5.
            input.EmbeddedDataFrequency = 5;
            input.EmbeddedDataFrequency = 0;
            Assert.Equal(5, input.EmbeddedDataFrequency);
            await input.StopAsync();
            input.ObjectStateGet(out state);
            Assert.Equal(eMState.eMS_Stopped, state);
            // An empty address is rejected even after a stop.
            await Assert.ThrowsAsync<ArgumentException>(() => input.StartAsync(""));

            // Without embedded data the timecode input shows the whole picture; a hard reset stops
            // the camera and starts it again on the address it had.
            camera = new Camera();
            var timecode = new EmbeddedTimecodeInput(camera, new FixedClock(DataFlowTests.Time));
            var states = new List<bool?>();
            timecode.IsStartedChanged += (_, e) => states.Add(e);
            await timecode.StartAsync("rtsp://camera/ch0");
            timecode.PropsGet("object::crop", out var crop);
            Assert.Equal("0,0,0,0", crop);
            camera.Raise(true);
            // Polls every 20 ms, for up to about 2 seconds, until four state reports arrive,
            // because the restart after a hard reset completes asynchronously.
            for (var i = 0; i < 100 && states.Count < 4; i++) await Task.Delay(20);
            // The reports are true from the first start, null as the reset begins, false from the
            // stop and true again from the restart.
            Assert.Equal(new bool?[] { true, null, false, true }, states);
            Assert.Equal(new[] { "start rtsp://camera/ch0", "stop", "start rtsp://camera/ch0" }, camera.Calls);
        }

        [Fact]
        public async Task MixersWidenThePictureAndWriteTheTimeAsThirtyTwoBars()
        {
            var clock = new FixedClock(DataFlowTests.Time);
            var mixer = new TimecodeMixer(Source(1920, 1080), clock);
            // Reads the private field named "chargen"; renaming that field breaks this test.
            var chargen = (CoMLCharGenClass)typeof(TimecodeMixer).GetField("chargen", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mixer);
            chargen.GetItemsCount(out var bars);
            // Items are named by their index as text, so "31" is the last bar; its x of 1860 (31 ×
            // 60) shows the bars sit 60 pixels apart from x 0.
            chargen.GetItemBaseProps("31", out _, out var last);
            Assert.Equal((32, 31 * 60), (bars, last.ptPos.x));
            // Builds a 32-character string with one character per bar in index order: '1' where
            // the bar's colour is "white", '0' otherwise.
            string Bits() => string.Concat(Enumerable.Range(0, 32).Select(i =>
            {
                chargen.GetItemProperties(i.ToString(), "graphics::color", out var c);
                return c == "white" ? '1' : '0';
            }));

            // Nothing is written before the overlay is added; then 13:45:02.123 is 13, 45, 2 and
            // 4 frames of 33 ms, eight bits each.
            await Task.Delay(100);
            Assert.Equal(new string('0', 32), Bits());
            mixer.AddOverlay();
            await Task.Delay(200);
            // Each value fills one byte with the most significant bit first: 13 is 00001101, 45 is
            // 00101101, 2 is 00000010 and 4 is 00000100.
            Assert.Equal("00001101" + "00101101" + "00000010" + "00000100", Bits());
            mixer.Close();
            Assert.Throws<ArgumentException>(() => new TimecodeMixer(Source(0, 0), clock));

            // The data mixer adds a 480-pixel band for the code, which a lower picture cannot hold.
            var source = Source(1920, 1080);
            new DataMixer(source, new DataRelayService(), 4).Close();
            source.FormatVideoGet(eMFormatType.eMFT_Output, out var output, out _, out _);
            // 1920 plus the 480-pixel band gives 2400 wide with the height unchanged, and
            // 2400:1080 divided by 120 is 20:9.
            Assert.Equal((2400, 1080, 20, 9), (output.nWidth, output.nHeight, output.nAspectX, output.nAspectY));
            Assert.Throws<ArgumentException>(() => new DataMixer(Source(640, 360), new DataRelayService(), 4));
        }
    }
}
