/*
 * Tests single-channel and grouped recording, the duration timers, the REST recording controllers
 * and the UDP DVR commands. Each channel is built by Channel as the program builds it, and every
 * path is expanded from a fixed clock, so the expected file names can be written out in advance.
 * Each test instance gets its own temporary directory, which Dispose deletes with its contents.
 * Because a start never reaches Started here, tests read the file name handed to the engine's
 * writer object instead of looking for recorded files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DravaFen.API.Controllers;
using DravaFen.API.Interfaces;
using DravaFen.Features.Grid;
using DravaFen.Features.Inspector;
using DravaFen.Features.Recording;
using DravaFen.Services;
using EmbedIO;
using EmbedIO.WebApi;
using MPLATFORMLib;
using SymeBex.Communicators;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Models;
using SymeBex.DVR.Services;
using SymeBex.Enums;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Interfaces;

namespace DravaFen.Tests.Recording
{
    // Recording each channel and all channels together, built as the program builds them: a
    // recorder over its writer, the writer over the engine's writer object (a stand-in that keeps
    // the file name it is given and never reports the engine as started, so a start stays in
    // "changing state" and the test reads the name the engine was handed).
    public class RecordingTests : IDisposable
    {
        /// <summary>
        /// Fixed clock for every channel: the default name expands to 140709_123 (hours, minutes,
        /// seconds, milliseconds), and ${HH}${mm} expands to 1407.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 3, 5, 14, 7, 9, 123);
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh directory.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private class GridMode : IGridModeTracker
        {
            /// <summary>
            /// Grid mode is reported active to the multi-channel recorder.
            /// </summary>
            public bool IsActive { get; set; } = true;
        }

        private class Channel
        {
            public readonly MWriterClass Engine = new MWriterClass();
            public readonly FenreRiaSource Input = new FenreRiaSource();
            public readonly SoldeNiaRecorder Recorder;
            public readonly RecordingStatsService Stats;

            public Channel(int index)
            {
                // As ViewModelLocator.CreateVideoAsync: the writer buffers, its statistics, the
                // writer, the recorder over the channel's inputs, and the recorder's view model.
                Engine.PropsSet("writer.buffers", "200");
                Stats = new RecordingStatsService(Engine);
                // The "mp4" argument is the file extension, so every file the recorder names ends
                // in .mp4.
                var writer = new SoldeNiaWriter("mp4", string.Empty, "test", new VideoScalingService(), Engine, Stats);
                // The channel name is "Cam" plus the index, so channel 1 is "Cam1"; the same
                // object is passed twice to fill both path roles the recorder takes.
                var parsing = new PathParsingService(index, () => "Cam" + index, new FixedClock(Time), "Videos");
                Recorder = new SoldeNiaRecorder(new IPreviewInput[] { Input }, new[] { "mpeg4", "n264" }, writer, parsing, parsing);
            }

            // The view model shows recorder errors in a message box, which needs WPF: tests that
            // make a recorder fail leave it out.
            public SoldeNiaRecorderVM NewVM() => new SoldeNiaRecorderVM(0, Recorder, new InlineDispatcher(), null, Stats);

            /// <summary>
            /// Null until a start has handed the writer a file name, which is what tests wait on.
            /// </summary>
            public string EngineFile()
            {
                Engine.WriterNameGet(out var name);
                return name;
            }
        }

        [Fact]
        public async Task AChannelRecordsUnderItsTemplatesAndNeverOverwritesAFile()
        {
            var channel = new Channel(1);
            var recorder = channel.Recorder;
            var errors = new List<string>();
            var states = new List<RecordingStates>();
            recorder.Error += (_, e) => errors.Add(e);
            recorder.RecordingStateChanged += (_, e) => states.Add(e);

            // With no started input there is nothing to record.
            channel.Input.IsStarted = false;
            // With the only input stopped, the start fails with a NullReferenceException rather
            // than an Error event.
            await Assert.ThrowsAsync<NullReferenceException>(() => recorder.StartAsync());
            await channel.Input.StartAsync();

            // No directory yet: refused before the state changes.
            await recorder.StartAsync();
            // Without a directory the start is refused through the Error event and no state change
            // is raised.
            Assert.Equal(new[] { "Please select a directory before recording video" }, errors);
            Assert.Empty(states);

            recorder.SetDirectory(new DirectoryInfo(dir));
            // Expands to Cam1 and then the clock's year-month-day folder; the earlier take is
            // written under the default 140709_123.mp4 so the new recording collides with it.
            recorder.DirectoryTemplate = "${channelname}/${yyyy}-${MM}-${dd}";
            var expected = Path.Combine(dir, "Cam1", "2024-03-05", "140709_123.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(expected));
            File.WriteAllText(expected, "earlier take");

            // Not awaited: the start does not complete while the engine never reports started, so
            // the test polls for the name the engine was given.
            _ = recorder.StartAsync();
            await FenreRia.Wait.Until(() => channel.EngineFile() != null);

            // The name is taken, so the new file gets the wall-clock time appended.
            var file = channel.EngineFile();
            // The suffix after "140709_123_" comes from the wall clock, so only the start and end
            // of the name are checked.
            Assert.StartsWith(Path.Combine(dir, "Cam1", "2024-03-05", "140709_123_"), file);
            Assert.EndsWith(".mp4", file);
            Assert.Equal(RecordingStates.ChangingState, recorder.RecordingState);
            Assert.Equal("Changing State", recorder.GetStatus());
            Assert.False(recorder.IsRecording);

            await recorder.StopAsync();
            // A start that never reaches Started goes straight from ChangingState to Stopped.
            Assert.Equal(new[] { RecordingStates.ChangingState, RecordingStates.Stopped }, states);
            Assert.Equal("Stopped", recorder.GetStatus());
        }

        [Fact]
        public void SmartEncodingHoldsTheSplitTimeAndTheViewModelFollowsTheRecorder()
        {
            var channel = new Channel(0);
            var recorder = channel.Recorder;
            var vm = channel.NewVM();

            // The last listed encoder is the default, and the VM starts from the recorder's values.
            Assert.Equal("n264", recorder.Encoder);
            Assert.Equal("n264", vm.Encoder);
            // 200 is the writer.buffers value set on the engine when the channel is built.
            Assert.Equal(200, vm.MaxBuffer);

            // Smart encoding is off first, so 5 minutes is recorded as the operator's own value.
            recorder.IsSmartEncoding = false;
            vm.SplitTimeMinutes = 5;
            Assert.Equal(5, recorder.SplitTimeMinutes);

            // Smart encoding forces 15 minutes and gives the operator's value back when turned off.
            vm.IsSmartEncoding = true;
            Assert.Equal(15, recorder.SplitTimeMinutes);
            Assert.Equal(15, vm.SplitTimeMinutes);
            vm.IsSmartEncoding = false;
            Assert.Equal(5, recorder.SplitTimeMinutes);

            // Saved settings go onto the live recorder; an empty encoder falls back to the last one.
            var saved = new SoldeNiaRecorderVM(0) { Encoder = "", Bitrate = 8, SplitTimeMinutes = 30, MaxBuffer = 50, IsSmartEncoding = false };
            // Not awaited; the assertions below expect the values to be on the recorder and engine
            // when the call returns.
            vm.ApplySettingsAsync(saved);
            Assert.Equal("n264", recorder.Encoder);
            Assert.Equal(8, recorder.Bitrate);
            Assert.Equal(30, recorder.SplitTimeMinutes);
            channel.Engine.PropsGet("writer.buffers", out var buffers);
            // MaxBuffer 50 reaches the engine as the writer.buffers property, as text.
            Assert.Equal("50", buffers);
        }

        [Fact]
        public async Task AllChannelsRecordTogetherEachUnderItsOwnName()
        {
            var channels = new[] { new Channel(0), new Channel(1), new Channel(2) };
            await channels[0].Input.StartAsync();
            await channels[1].Input.StartAsync();
            // Channel 2's input is stopped, so the group must skip it rather than fail.
            channels[2].Input.IsStarted = false;
            var grid = new GridMode();
            // Used through IRecorder as the program does; the cast reaches the group-only events
            // and states.
            IRecorder all = new MultiChannelRecorder(channels.Select(c => c.Recorder), grid);
            var multi = (MultiChannelRecorder)all;
            var durations = new List<TimeSpan>();
            var events = new List<string>();
            multi.RecordingDurationChanged += (_, e) => durations.Add(e);
            multi.OnFileEvent += (_, e) => events.Add(e);

            // ${channel} expands to the channel index, giving folders "0" and "1", and ${HH}${mm}
            // gives dive_1407 from the fixed clock.
            all.SetFilename(Path.Combine(dir, "${channel}", "dive_${HH}${mm}.mp4"));
            await all.StartAsync();

            Assert.True(all.IsRecording);
            // The group reports Recording even though each channel is still in ChangingState.
            Assert.Equal("Recording", all.GetStatus());
            await FenreRia.Wait.Until(() => channels[1].EngineFile() != null && channels[0].EngineFile() != null);
            Assert.Equal(Path.Combine(dir, "0", "dive_1407.mp4"), channels[0].EngineFile());
            Assert.Equal(Path.Combine(dir, "1", "dive_1407.mp4"), channels[1].EngineFile());
            // A channel without a started input is left out.
            Assert.Null(channels[2].EngineFile());
            Assert.Equal(RecordingStates.ChangingState, multi.GetRecordingStates()[1]);

            // The group's clock ticks once a second while it records.
            await FenreRia.Wait.Until(() => durations.Any(), 3);
            // At least one tick has been reported, so more than 0.9 seconds have passed since the
            // start.
            Assert.True(multi.RecordingDuration > TimeSpan.FromMilliseconds(900));

            await all.StopAsync();
            Assert.False(all.IsRecording);
            // After a stop the group's state is Idle, not Stopped, and no file events were raised.
            Assert.Equal(RecordingStates.Idle, multi.RecordingState);
            Assert.Empty(events);
        }

        [Fact]
        public void TheCompositeTimerShowsWhicheverRecorderReportedLast()
        {
            var timers = new[] { new ForwardedTimer(), new ForwardedTimer() };
            var composite = new CompositeRecordingTimer(timers);
            var seen = new List<TimeSpan>();
            composite.RecordingDurationChanged += (_, e) => seen.Add(e);

            // Each report is forwarded as it comes: 4 from the first timer, 2 from the second, the
            // repeated 2 gives no second event, then 5 from the first, so the events are 4, 2, 5
            // and the last value is 5.
            timers[0].Report(TimeSpan.FromSeconds(4));
            timers[1].Report(TimeSpan.FromSeconds(2));
            timers[1].Report(TimeSpan.FromSeconds(2));
            timers[0].Report(TimeSpan.FromSeconds(5));

            Assert.Equal(new[] { 4, 2, 5 }, seen.Select(s => (int)s.TotalSeconds));
            Assert.Equal(TimeSpan.FromSeconds(5), composite.RecordingDuration);
        }

        private class ForwardedTimer : IRecordingTimer
        {
            public event EventHandler<TimeSpan> RecordingDurationChanged;
            public void Report(TimeSpan t) => RecordingDurationChanged?.Invoke(this, t);
        }

        [Fact]
        public async Task RestControllersSetTheRecordersFileAndSettingsOverHttp()
        {
            var channels = new[] { new Channel(0), new Channel(1) };
            var anomaly = new Channel(0);
            // A free port from the REST controller tests, so the server does not clash with other
            // listeners.
            int port = API.RestControllerTests.FreePort();
            // Each route gets its own controller; settings span both channels, while the anomaly
            // controller has a separate recorder of its own.
            using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}/"))
                .WithWebApi("/api/recording", m => m.WithController(() => new RecordingController(channels[0].Recorder)))
                .WithWebApi("/api/anomalies", m => m.WithController(() => new AnomalyController(anomaly.Recorder)))
                .WithWebApi("/api/recordersettings", m => m.WithController(() => new RecorderSettingsController(channels.Select(c => c.Recorder).ToArray())));
            _ = server.RunAsync();
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/") };
            StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

            var file = Path.Combine(dir, "routine", "run 1.mp4");
            // One posted path is split up: the file name "run 1.mp4", the extension "mp4" and the
            // folder, which becomes the recorder's ProjectPath.
            var set = await client.PostAsync("recording/setroutinevideopath", Json("{\"Filename\":\"" + file + "\"}"));
            Assert.Equal(HttpStatusCode.OK, set.StatusCode);
            Assert.Equal("{\"Filename\":\"run 1.mp4\"}", await client.GetStringAsync("recording/filename"));
            Assert.Equal("{\"FileExtension\":\"mp4\"}", await client.GetStringAsync("recording/fileextension"));
            Assert.Equal(Path.Combine(dir, "routine"), channels[0].Recorder.ProjectPath);
            Assert.Equal("{\"IsRecording\":false}", await client.GetStringAsync("recording/isrecording"));

            // The anomaly controller splits its path the same way, and only its own recorder gets
            // "leak.mp4".
            await client.PostAsync("anomalies/setanomalyvideopath", Json("{\"Filename\":\"" + Path.Combine(dir, "a", "leak.mp4") + "\"}"));
            Assert.Equal("{\"Filename\":\"leak.mp4\"}", await client.GetStringAsync("anomalies/filename"));
            Assert.Equal("leak.mp4", anomaly.Recorder.GetFilename());

            // The settings controller's "apply" parses resolutions with WPF's Size, so only its
            // start and stop run here: a stop reaches every channel.
            var stop = await client.PostAsync("recordersettings/stopall", Json("{}"));
            Assert.Equal(HttpStatusCode.OK, stop.StatusCode);
            Assert.All(channels, c => Assert.Equal("Stopped", c.Recorder.GetStatus()));
        }

        [Fact]
        public async Task DvrCommandsOverUdpSaveAndLoadTheRecordingPath()
        {
            // As ViewModelLocator.RegisterVideoServices: the first channel's recorder, the anomaly recorder and two
            // UDP links that answer whoever asked.
            var channel = new Channel(0);
            // Two free ports, one per UDP link; only the first is asked here.
            var ports = new[] { Communicators.NetworkCommunicatorTests.FreePort(), Communicators.NetworkCommunicatorTests.FreePort() };
            // Not kept: it answers over the links it was given; the third argument is left null.
            _ = new CoabisInterpretation(channel.Recorder, new Channel(1).Recorder, null, new SubCUDP(ports[0]), new SubCUDP(ports[1]));
            using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            async Task<string> Ask(string command)
            {
                await peer.SendAsync(Encoding.UTF8.GetBytes(command), command.Length, new IPEndPoint(IPAddress.Loopback, ports[0]));
                // The reply goes back to whoever asked, so it arrives on the peer's own socket; it
                // is read within five seconds or the wait throws.
                return Encoding.UTF8.GetString((await peer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer);
            }

            var folder = Path.Combine(dir, "dvr");
            // Saving echoes the path followed by "OK"; loading returns the saved path without it.
            Assert.Equal($"SOLDENIA: recording_path=>{folder} OK", await Ask($"save recording_path {folder}"));
            Assert.Equal($"SOLDENIA: recording_path=>{folder}", await Ask("load recording_path"));
        }
    }
}
