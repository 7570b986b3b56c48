/*
 * Each test builds real writer and live-source objects from the media library, drives the writer
 * or a helper directly and reads the result back through the engine's own getters. Each test
 * instance works in a fresh temporary folder, which Dispose deletes with everything in it. Timing
 * checks poll instead of waiting on events.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MPLATFORMLib;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Services;
using SymeBex.FenreRia.Services;
using SymeBex.Helpers;
using Encoding = SymeBex.DVR.Helpers.Encoding;

namespace DravaFen.Tests.Recorder
{
    // Recording video to files: the writer over the engine's writer object, its statistics, the
    // bitrate estimates, and the folder watcher that keeps the black box within its limit. The
    // engine stand-in renders nothing and never raises its "start" event, so a start stays waiting.
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// The Guid in the name keeps parallel test classes and reruns from sharing a folder.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// The writer and its stats service share one engine, so names and properties set through
        /// either can be read back from the engine.
        /// </summary>
        private static SoldeNiaWriter NewWriter(MWriterClass engine) =>
            new SoldeNiaWriter("mp4", string.Empty, "test", new VideoScalingService(), engine, new RecordingStatsService(engine));

        /// <summary>
        /// Polls every 20 ms for at most 5 seconds and returns quietly on timeout; callers assert
        /// the condition afterwards.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < deadline)
                await Task.Delay(20);
        }

        [Fact]
        public async Task WriterStartsTheEngineOnTheInputUnderItsFileNameAndWaitsForTheEnginesStart()
        {
            var engine = new MWriterClass();
            var writer = NewWriter(engine);
            var input = new MLiveClass();
            var format = new M_VID_PROPS { nWidth = 1280, nHeight = 720 };
            input.FormatVideoSet(eMFormatType.eMFT_Output, ref format);
            var file = Path.Combine(dir, "20240101-120000-bb-channel1.mp4");

            // The task is kept rather than awaited, so the test can check it is still pending
            // after the writer reports Started.
            var start = writer.StartAsync(() => file, input);
            await WaitUntil(() => writer.GetState() == eMState.State_Started);

            Assert.Equal(eMState.State_Started, writer.GetState());
            engine.WriterNameGet(out var name);
            Assert.Equal(file, name);
            Assert.Equal(file, writer.Path);
            await Task.Delay(100);
            Assert.False(start.IsCompleted);
            Assert.Null(writer.Codec);

            // Stopping must reach Closed even while the start task is still pending.
            await writer.StopAsync();
            Assert.Equal(eMState.eMS_Closed, writer.GetState());
        }

        [Fact]
        public void SplitGivesTheEngineAnEmptyNameUnlessTagsAreReevaluated()
        {
            var engine = new MWriterClass();
            var writer = NewWriter(engine);
            var made = 0;

            // The factory counts its calls, so made shows how many times the writer asked for a
            // new name.
            writer.SetPath(() => $"clip{++made}.mp4");
            engine.WriterNameGet(out var name);
            Assert.Equal("clip1.mp4", name);

            // The engine numbers the segments itself when handed an empty name.
            writer.Split();
            engine.WriterNameGet(out name);
            Assert.Equal(string.Empty, name);
            Assert.Equal("clip1.mp4", writer.Path);

            writer.ReevaluateTagsOnSplit = true;
            writer.Split();
            engine.WriterNameGet(out name);
            Assert.Equal("clip2.mp4", name);
            Assert.Equal("clip2.mp4", writer.Path);

            // An explicit name bypasses the factory, so made stays at 2.
            writer.Split("next.mp4");
            engine.WriterNameGet(out name);
            Assert.Equal("next.mp4", name);
            Assert.Equal(2, made);
        }

        [Fact]
        public void StatsReadAndSetTheBufferLimitInTheWriterConfiguration()
        {
            var engine = new MWriterClass();
            engine.PropsSet("writer.buffers", "200");
            var stats = new RecordingStatsService(engine);

            // The limit is parsed from the string property: "200" reads as 200, and 350 is written
            // back as "350".
            Assert.Equal(200, stats.GetMaxBuffer());
            stats.SetMaxBuffer(350);
            engine.PropsGet("writer.buffers", out var buffers);
            Assert.Equal("350", buffers);

            // A writer whose buffers were never configured has no limit to read.
            Assert.Throws<ArgumentNullException>(() => new RecordingStatsService(new MWriterClass()).GetMaxBuffer());
        }

        [Theory]
        [InlineData(1280, 720, "mpeg4", 6)]
        [InlineData(1920, 1080, "MPEG4", 12)]
        [InlineData(1920, 1080, "n264", 8)]
        [InlineData(3840, 2160, "n265", 16)]
        [InlineData(720, 480, "Q265HW", 2)]
        [InlineData(3840, 2160, "packets", 32)]
        public void BitrateEstimateFollowsTheEncoderAndTheHeight(int width, int height, string encoder, float mbps)
        {
            // The rows give the expected megabits per second for each encoder name and frame size;
            // MPEG4 in upper or lower case maps to the same kind of estimate.
            Assert.Equal(mbps, Encoding.GetBitrate(new Size(width, height), encoder));
        }

        [Fact]
        public void BitrateEstimateNeedsAnEncoder()
        {
            Assert.Throws<ArgumentNullException>(() => Encoding.GetBitrate(new Size(1920, 1080), null));
        }

        [Fact]
        public async Task FolderWatcherReportsOnlyWhenTheFolderItselfPassesTheLimit()
        {
            // 1500 bytes: two files of 1000 pass it, one does not.
            var watcher = new FolderWatcherService { GBLimit = 0.0000015f };
            var exceeded = 0;
            watcher.LimitExceeded += (_, _) => Interlocked.Increment(ref exceeded);
            watcher.SetFolder(new DirectoryInfo(dir));

            File.WriteAllBytes(Path.Combine(dir, "a.mp4"), new byte[1000]);
            // The second file sits in a subfolder, so 2000 bytes in all stay unreported while only
            // 1000 are in the watched folder itself.
            var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            File.WriteAllBytes(Path.Combine(sub, "b.mp4"), new byte[1000]);
            await Task.Delay(500);
            Assert.Equal(0, exceeded);

            // The folder's own files now reach 2000 bytes, past 1500, so the check waits for at
            // least one event and allows several.
            File.WriteAllBytes(Path.Combine(dir, "c.mp4"), new byte[1000]);
            await WaitUntil(() => exceeded > 0);
            Assert.True(exceeded > 0);

            // A folder that does not exist turns the events off.
            watcher.SetFolder(new DirectoryInfo(Path.Combine(dir, "missing")));
            await Task.Delay(200);
            // The counter is reset after a pause so that late events from the old folder are not
            // counted.
            Interlocked.Exchange(ref exceeded, 0);
            File.WriteAllBytes(Path.Combine(dir, "d.mp4"), new byte[1000]);
            await Task.Delay(500);
            Assert.Equal(0, exceeded);
        }

        [Theory]
        [InlineData(@"\\.\DISPLAY2", "Monitor 2")]
        [InlineData(@"\\.\DISPLAY12", "Monitor 12")]
        public void ScreensAreOfferedAsOutputsUnderTheirMonitorNames(string screen, string monitor)
        {
            // The display number, one digit or more, is kept and prefixed with Monitor.
            Assert.Equal(monitor, screen.DisplayToMonitor());
        }
    }
}
