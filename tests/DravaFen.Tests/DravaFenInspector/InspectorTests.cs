/*
 * Joins the inspector's services the way the program does, over a temporary folder, and checks the
 * files they write. Each test instance gets its own folder, one file logger, and a relay that
 * feeds the composite receiver through which sensor lines are sent. Every clock answers the same
 * instant, so each logged line begins with the same timestamp and time-based file names are fixed.
 * The tests cover events stored per folder and logged with sensor values, data files split by a
 * counter, grid recording errors and the audio file's name.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DravaFen.Features.DataSync;
using DravaFen.Features.Grid;
using DravaFen.Features.Inspector;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using DravaFen.Services;
using MPLATFORMLib;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Interfaces;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Services;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Services;

namespace DravaFen.Tests.DravaFenInspector
{
    // The inspector's events, loggers and overlays, joined as the program joins them.
    public class InspectorTests : IDisposable
    {
        /// <summary>
        /// Every clock in these tests returns this instant, so expected log prefixes and file names
        /// are fixed; 14:07:09.123 is written as 140709.123.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 3, 5, 14, 7, 9, 123);
        /// <summary>
        /// A new GUID-named folder per test instance keeps runs from sharing files; Dispose deletes
        /// it recursively.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "insp-" + Guid.NewGuid())).FullName;
        private readonly DataRelayService relay = new DataRelayService();
        private readonly CompositeDataReceiver sensors = new CompositeDataReceiver();
        private readonly FileLoggingService fileLogger;

        public InspectorTests()
        {
            // Lines sent to sensors reach the relay's subscribers, such as the defined-data repo
            // and the data logger.
            relay.Add(sensors);
            fileLogger = new FileLoggingService(new FileInfo(Path.Combine(dir, "default.log")), true);
        }

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Joins the test folder with the given parts, so Lines("Data", "Cam.csv") reads
        /// &lt;dir&gt;/Data/Cam.csv.
        /// </summary>
        private string[] Lines(params string[] path) => File.ReadAllLines(Path.Combine(new[] { dir }.Concat(path).ToArray()));

        [Fact]
        public async Task EventsAreKeptWithTheFolderAndLoggedWithTheirData()
        {
            // Maps field 1 of "$SDDPT" sentences to "Depth", so the "$SDDPT,12.5" sent below makes
            // Depth read 12.5 when an event is logged.
            var repo = new DefinedDataRepo(relay, new DataDefiningService(new[] { new DataDefinition { Header = "$SDDPT", Definitions = { { 1, "Depth" } } } }));
            // The lambda supplies the channel name "Cam", which fills ${channelname}.
            var parsing = new PathParsingService(0, () => "Cam", new FixedClock(Time), "Events");
            var events = new EventsService(new EventLogger(fileLogger, parsing, new FixedClock(Time)), repo, new FixedClock(Time));
            events.SetInspectionDirectory(dir);
            await sensors.SendAsync("$SDDPT,12.5");

            // Field names keep letters, digits and hyphens only, and empty ones are dropped.
            events.CreateEvent("Anode", "Depth, C-P!,,");
            events.CreateEvent("Free");
            Assert.Throws<ArgumentException>(() => events.CreateEvent(""));
            // events.txt stores only each event's name and fields, not the time it is taken.
            Assert.Equal(new[] { "Anode,Depth,C-P", "Free" }, Lines("events.txt"));

            // The folder's events come back when it is opened again.
            events.SetInspectionDirectory(Path.Combine(dir, "other"));
            // A folder with no events.txt yields an empty list rather than an error.
            Assert.Empty(await events.GetEventsAsync());
            events.SetInspectionDirectory(dir);
            var loaded = (await events.GetEventsAsync()).ToArray();
            Assert.Equal(new[] { "Anode", "Free" }, loaded.Select(e => e.Name));
            Assert.Equal(new[] { "Depth", "C-P" }, loaded[0].Fields);

            // ${channelname} becomes "Cam" and ".csv" is added, giving Cam-events.csv.
            events.LoggingFilename = Path.Combine(dir, "${channelname}-events");
            Assert.True(await events.TakeEventAsync("Anode", "pitted"));
            await events.TakeEventAsync("Free", "");
            await events.TakeEventAsync("Unknown", "seen");
            // Each field is written as its name followed by its value. Depth has 12.5 from the
            // sensor line, while C-P has no defined value and is left empty. An unknown event is
            // still logged with only its note, and an empty note leaves a trailing comma.
            Assert.Equal(new[]
            {
                "2024-03-05 140709.123,Anode,pitted,Depth,12.5,C-P,",
                "2024-03-05 140709.123,Free,",
                "2024-03-05 140709.123,Unknown,seen"
            }, Lines("Cam-events.csv"));
        }

        [Fact]
        public async Task InspectionDataIsLoggedWhileStartedAndSplitIntoNumberedFiles()
        {
            var operations = new OperationLogger(fileLogger, new FixedClock(Time));
            // Logged before InspectionDirectory is set, so it does not appear in operationlog.csv.
            await operations.LogAsync("not written: no inspection yet");
            operations.InspectionDirectory = new DirectoryInfo(dir);
            var parsing = new PathParsingService(1, () => "Cam", new FixedClock(Time), "Data");
            var data = new InspectionDataLoggingService(relay, fileLogger, operations, parsing, new FixedClock(Time));

            await sensors.SendAsync("$before");
            // "${type}" becomes "Data" from the PathParsingService argument, and the result is
            // Data/Cam.csv under the folder.
            await data.StartAsync(new DirectoryInfo(dir), "/${type}/${channelname}/");
            Assert.Equal(Path.Combine(dir, "Data", "Cam.csv"), data.Path);
            await sensors.SendAsync("$GPGLL,1");
            // Each split closes the current file and opens the next one with a four-digit counter:
            // Cam.csv, then Cam_0001.csv, then Cam_0002.csv.
            await data.SplitAsync();
            await sensors.SendAsync("$GPGLL,2");
            await data.SplitAsync();
            await data.StopAsync();
            await sensors.SendAsync("$after");

            // "$before" and "$after" were sent outside start and stop, so each file holds only the
            // line sent while it was open.
            Assert.Equal(new[] { "$GPGLL,1" }, Lines("Data", "Cam.csv"));
            Assert.Equal(new[] { "$GPGLL,2" }, Lines("Data", "Cam_0001.csv"));
            Assert.Equal(new[]
            {
                "2024-03-05 140709.123,Started recording data " + Path.Combine(dir, "Data", "Cam.csv"),
                "2024-03-05 140709.123,Splitting data file " + Path.Combine(dir, "Data", "Cam_0001.csv"),
                "2024-03-05 140709.123,Splitting data file " + Path.Combine(dir, "Data", "Cam_0002.csv"),
                "2024-03-05 140709.123,Stopped recording data " + Path.Combine(dir, "Data", "Cam_0002.csv")
            }, Lines("operationlog.csv"));

            // With no template the file is named by the start time.
            await data.StartAsync(new DirectoryInfo(dir), null);
            // Built from the fixed time as year, month and day, then hour, minute and second, with
            // "-data.csv" added.
            Assert.Equal(Path.Combine(dir, "20240305-140709-data.csv"), data.Path);

            // A folder named as the file keeps its name when the file is split.
            await data.StartAsync(new DirectoryInfo(dir), "${channelname}/${channelname}");
            await data.SplitAsync();
            // Only the file name gets the _0001 counter; the folder keeps the name "Cam".
            Assert.Equal(Path.Combine(dir, "Cam", "Cam_0001.csv"), data.Path);
        }

        [Fact]
        public async Task AGridRecordingErrorIsWrittenToTheVideoLogOfTheGridFolder()
        {
            var engine = new MWriterClass();
            var writer = new SoldeNiaWriter("mp4", string.Empty, "test", new VideoScalingService(), engine, new RecordingStatsService(engine));
            var parsing = new PathParsingService(3, () => "Cam", new FixedClock(Time), "Videos");
            var input = new FenreRiaSource();
            await input.StartAsync();
            // The empty filename template makes the recording fail with the error checked at the
            // end.
            var recorder = new SoldeNiaRecorder(new IPreviewInput[] { input }, new[] { "mpeg4" }, writer, parsing, parsing) { FilenameTemplate = "" };
            var grid = new MultiChannelRecorder(new[] { recorder }, new GridMode());
            var gridPaths = new GridPathSourceService(new PathService(0, parsing));
            gridPaths.SetBaseDirectory(new DirectoryInfo(dir));
            // Not stored: the test relies on it writing grid errors to videolog.csv in the folder
            // set on gridPaths, and the lambda gives the channel number, 4, written into each
            // line.
            _ = new VideoLogger(grid, fileLogger, gridPaths, new FixedClock(Time), r => 4);

            grid.SetFilename(Path.Combine(dir, "${channel}.mp4"));
            await grid.StartAsync();
            var log = Path.Combine(dir, "videolog.csv");
            // The error is logged asynchronously, so this waits up to five seconds for the file to
            // have content.
            await FenreRia.Wait.Until(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
            await grid.StopAsync();

            Assert.Equal(new[] { "2024-03-05 140709.123,Channel,4,Error,You must enter a filename before recording video" }, Lines("videolog.csv"));
        }

        private class GridMode : IGridModeTracker
        {
            public bool IsActive => true;
        }

        [Fact]
        public void RecentInspectionsAreListedOnceAndRestored()
        {
            var recent = new RecentInspectionService(0);
            recent.AddRecentInspection("a");
            recent.AddRecentInspection("b");
            // Adding "a" again does not list it twice.
            recent.AddRecentInspection("a");
            recent.RemoveRecentInspection("b");
            // Removing a name that is not listed is ignored.
            recent.RemoveRecentInspection("c");
            Assert.Equal(new[] { "a" }, recent.RecentInspections);

            var saved = new RecentInspectionService(0);
            saved.RecentInspections.Add("d");
            // Applying settings replaces the list with the saved one rather than merging the two,
            // so "a" is gone.
            recent.ApplySettingsAsync(saved);
            Assert.Equal(new[] { "d" }, recent.RecentInspections);
        }

        [Fact]
        public void TheInspectorsAudioAnswersFromItsStreamAndWriter()
        {
            // The routes' InspectorService holds PreviewVMs, whose fields are WPF types, so the
            // audio routes are driven here on the service as the locator's container makes it.
            var ioc = new SimpleIoc();
            ioc.Register<ITimeSourceService>(() => new FixedClock(Time));
            // The container passes the fixed clock to the constructor, and the audio file is named
            // from that time.
            var audio = ioc.CreateInstance<InspectorAudioService>();

            Assert.False(audio.IsConnected());
            audio.OpenAudioStream("srt://127.0.0.1:9000");
            Assert.True(audio.IsConnected());
            audio.AudioInput.FileNameGet(out var address);
            Assert.Equal("srt://127.0.0.1:9000", address);

            Assert.False(audio.IsRecording());
            audio.SaveAsSeparateFile = true;
            audio.StartRecording(Path.Combine(dir, "dive.mp3"));
            Assert.True(audio.IsRecording());
            audio.SetDirectory(dir);
            // The file name is the clock time as HHmmss, 140709, joined to the folder with a
            // literal backslash.
            Assert.Equal(dir + @"\140709.mp3", audio.Path);
        }
    }
}
