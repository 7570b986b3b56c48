/*
 * Builds overlays against a real character generator object, a settings file in a per-instance
 * temp folder, and InlineDispatcher so dispatched work runs at once. Overlay view models write
 * their properties straight to settings. Once added to a SoldeNiaOverlayVM layer they also write
 * to the character generator under the overlay's ID, and the tests read both back to check the two
 * stay in step. Later tests cover rebuilding an overlay from its log data, each text kind's
 * source, shape and picture-in-picture rules, the depth and altimeter scales, and matching
 * communicator data into a DataVM. Until polls for work that finishes on its own timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MLCHARGENLib;
using MPLATFORMLib;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Features.DefinedData;
using SymeBex;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Overlay;
using SymeBex.Overlay.ViewModels;
using SymeBex.Overlay.ViewModels.Overlays;
using SymeBex.Services;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using SymeBex.ViewModels;

namespace DravaFen.Tests.Overlay
{
    // Overlays on the video: the overlay layer, each overlay kind, their settings, and data matched
    // from a communicator into an overlay.
    public class OverlayTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, removed
        /// again in Dispose.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "overlay-" + Guid.NewGuid())).FullName;
        private readonly IDispatcher dispatcher = new InlineDispatcher();

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Each call opens a new SubCXDoc on the named file, so two calls with one name read the
        /// same saved settings.
        /// </summary>
        private SubCXDoc Doc(string name) => new SubCXDoc(Path.Combine(dir, name), false);

        /// <summary>
        /// The layer gets no plugins, preview inputs or extra names; only the character generator,
        /// settings, ID and dispatcher matter here.
        /// </summary>
        private SoldeNiaOverlayVM Layer(CoMLCharGenClass chargen, ISettingsService settings, string id) =>
            new SoldeNiaOverlayVM(chargen, settings, id, new IMPlugins[0], new IPreviewInput[0], dispatcher, null, new string[0]);

        /// <summary>
        /// Polls every 25 ms up to 200 times, about 5 seconds, then asserts the condition so a
        /// timeout fails the test.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                await Task.Delay(25);
            Assert.True(condition());
        }

        [Fact]
        public async Task LayerDrawsEachOverlaySettingOnTheCharacterGeneratorAndRemovesIt()
        {
            var chargen = new CoMLCharGenClass();
            var settings = Doc("Overlay1.xml");
            var layer = Layer(chargen, settings, "Overlay1");
            var changed = new List<ILogData>();
            layer.LogChanged += (_, e) => changed.Add(e);

            // layer.GetID() supplies the ID the overlay is built with; once it is added, the next
            // call gives Overlay001.
            var text = new TextVM(layer.GetID(), settings, dispatcher);
            await layer.AddAsync(text);
            // OwnerID comes from the layer: 1 for Overlay1, as 8 for Overlay8 below.
            Assert.Equal(("Overlay000", "1"), (text.ID, text.OwnerID));
            // Adding saves a node under SoldeNia named after the overlay, holding its type.
            Assert.Equal("Text", settings.LoadAll("SoldeNia").Single(n => n.Name == "Overlay000").Attributes["type"]);
            Assert.Equal("Overlay001", layer.GetID());
            // An overlay whose ID is already in the layer is refused.
            await Assert.ThrowsAsync<ArgumentException>(() => layer.AddAsync(new TextVM("Overlay000", settings, dispatcher)));

            // Each property change is pushed to the character generator at once, with no save or
            // refresh call.
            text.TextOverlay = "Depth 12 m";
            text.Position.X = 40;
            text.Position.Y = 7;
            text.Transparency.Alpha = 50;
            text.Font.Color = "Red";
            text.Font.OverlayFontSize = "30";

            chargen.TextGetProps("Overlay000", out CG_TEXT_PROPS props);
            Assert.Equal(("Depth 12 m", 30), (props.bsTextString, props.nFontHeight));
            chargen.GetItemBaseProps("Overlay000", out _, out var item);
            Assert.Equal((40, 7), (item.ptPos.x, item.ptPos.y));
            chargen.GetItemProperties("Overlay000", "cg-props::alpha", out var alpha);
            // The percentage 50 arrives as the string 127.5; comparing with 127.5.ToString() keeps
            // the check right under cultures that write a decimal comma.
            Assert.Equal(127.5.ToString(), alpha);
            chargen.GetItemProperties("Overlay000", "text::color", out var color);
            Assert.Equal("Red", color);
            // LogChanged fires at least five times for the changes above, each time carrying the
            // text overlay itself.
            Assert.True(changed.Count >= 5 && changed.All(c => c == text));

            // Closing removes it from the layer, the settings and the character generator.
            text.CloseAction();
            Assert.Empty(layer.Overlays);
            Assert.Empty(settings.LoadAll("SoldeNia"));
            Assert.Equal(0, Count(chargen));
        }

        [Fact]
        public async Task ChoosingAnOverlayTypeBuildsItThroughTheContainer()
        {
            var chargen = new CoMLCharGenClass();
            var settings = Doc("Overlay8.xml");
            // The layer takes the last character of its ID as the container key.
            SimpleIoc.Default.Register(() => dispatcher, "8");
            var layer = Layer(chargen, settings, "Overlay8");

            // Setting the type name builds the overlay in the background, so the test waits until
            // both the layer and the character generator show it.
            layer.SelectedOverlay = "ShapeVM";
            await Until(() => layer.Overlays.Count == 1 && Count(chargen) == 1);
            var shape = Assert.IsType<ShapeVM>(layer.Overlays[0]);
            Assert.Equal("8", shape.OwnerID);
            chargen.GetItemBaseProps("Overlay000", out var description, out _);
            // The item's description on the character generator is the overlay's ToString markup.
            Assert.Equal(shape.ToString(), description);
        }

        [Fact]
        public async Task OverlaysMoveToFrontAndBackInTheLayerAndItsSettingsTogether()
        {
            var chargen = new CoMLCharGenClass();
            var settings = Doc("Overlay2.xml");
            var layer = Layer(chargen, settings, "Overlay2");
            var first = new ShapeVM(layer.GetID(), settings, dispatcher);
            await layer.AddAsync(first);
            var second = new ShapeVM(layer.GetID(), settings, dispatcher);
            await layer.AddAsync(second);
            // Adding a new overlay expands it and collapses the one before.
            Assert.True(first.IsExpanded == false && second.IsExpanded);

            // Moving to the back reorders the layer and the saved settings nodes together.
            second.ToBackCmd.Execute(null);
            Assert.Equal(new[] { second, first }, layer.Overlays);
            Assert.Equal(new[] { "Overlay001", "Overlay000" }, settings.LoadAll("SoldeNia").Select(n => n.Name));

            second.ToFrontCmd.Execute(null);
            Assert.Equal(new[] { first, second }, layer.Overlays);
            Assert.Equal(new[] { "Overlay000", "Overlay001" }, settings.LoadAll("SoldeNia").Select(n => n.Name));
        }

        [Fact]
        public void ParserRebuildsAnOverlayFromItsLogData()
        {
            var settings = Doc("parse.xml");
            var ioc = new SimpleIoc();
            // The settings are registered under key 1, matching the shape's OwnerID.
            ioc.Register<ISettingsService>(() => settings, "1");
            ioc.Register(() => dispatcher);
            var shape = new ShapeVM("Overlay004", settings, dispatcher) { OwnerID = "1", ShapeKey = "Ellipse", OverlayWidth = 60, OverlayBorderColor = "Red" };
            shape.Position.X = 12;
            shape.Transparency.Alpha = 30;

            var parser = new OverlayParser(ioc);
            // The two trailing NUL characters are tolerated, and the parser returns a new ShapeVM
            // with the same ID, owner and values.
            var parsed = Assert.IsType<ShapeVM>(parser.Parse(shape.GetLogData() + "\0\0"));
            Assert.NotSame(shape, parsed);
            Assert.Equal(("Overlay004", "1"), (parsed.ID, parsed.OwnerID));
            // ShapeKey Ellipse comes back as the lower-case ShapeType ellipse.
            Assert.Equal(("ellipse", 60, "Red"), (parsed.ShapeType, parsed.OverlayWidth, parsed.OverlayBorderColor));
            Assert.Equal((12, 30), (parsed.Position.X, parsed.Transparency.Alpha));

            // ParseJSONOverlay gives null rather than throwing for each of these inputs, including
            // a shape's own JSON with a space in front.
            Assert.Null(parser.ParseJSONOverlay("{\"Type\":\"TextVM\"}"));
            Assert.Null(parser.ParseJSONOverlay(" " + shape.ToJSON()));
            Assert.Null(parser.ParseJSONOverlay("{\"ID\":\"a\",\"Type\":\"System.String\"}"));
            Assert.Null(parser.ParseJSONOverlay("{\"ID\":\"a\",\"Type\":\"No.Such.Overlay\"}"));
        }

        [Fact]
        public async Task TextSettingsAreSavedPerOverlayReadBackAndReset()
        {
            var settings = Doc("text.xml");
            var text = new TextVM("Overlay003", settings, dispatcher) { TextOverlay = "Hull\\A" };
            text.Position.Anchor = "Bottom-Right";
            text.Position.X = 30;
            text.Font.SelectedFont = "Arial";
            // Clearing the font afterwards does not erase the saved Arial, as the reloaded markup
            // below still names it.
            text.Font.SelectedFont = "";
            text.Transparency.Alpha = 40;

            // A second TextVM with the same ID on a new SubCXDoc of the same file reads the values
            // back through LoadSettingsAsync.
            var again = new TextVM("Overlay003", Doc("text.xml"), dispatcher);
            await again.LoadSettingsAsync();
            Assert.Equal("Hull\\A", again.TextOverlay);
            Assert.Equal(("Bottom-Right", 30, 40), (again.Position.Anchor, again.Position.X, again.Transparency.Alpha));
            // In the markup the backslash is doubled, and the unset size and colour take 24 and
            // White.
            Assert.Equal("<text type='text' font='Arial' font-size='24' color='White'>Hull\\\\A</text>", again.ToString());

            // Reset returns anchor, offset, alpha and font to their defaults.
            again.Reset();
            Assert.Equal(("Top-Left", 0, 100, "Segoe UI"), (again.Position.Anchor, again.Position.X, again.Transparency.Alpha, again.Font.SelectedFont));
        }

        [Fact]
        public async Task TextKindsFollowTheirSources()
        {
            var settings = Doc("kinds.xml");
            var now = new DateTime(2024, 1, 2, 3, 4, 5);
            // The clock is given a fixed time so the shown text is known; the slashes in the
            // format follow the culture's date separator through ToString.
            var clock = new DateTimeVM("Overlay000", settings, dispatcher, new FixedClock(now));
            await Until(() => clock.TextOverlay == now.ToString("yyyy/MM/dd") + " 03:04:05");
            clock.ShowDate = false;
            // With the date hidden, a leading space stays before the time.
            await Until(() => clock.TextOverlay == " 03:04:05");
            clock.Close();

            var timer = new RecordingTimer();
            var recording = new RecordingTimerVM("Overlay001", settings, timer, dispatcher);
            Assert.Equal("00:00:00", recording.TextOverlay);
            // The duration is shown as hours, minutes and seconds: 1 h 2 min 5 s becomes 01:02:05.
            timer.Raise(new TimeSpan(1, 2, 5));
            Assert.Equal("01:02:05", recording.TextOverlay);
            recording.Close();
            // After Close the overlay stops following the timer, so the later three hours are not
            // shown.
            timer.Raise(TimeSpan.FromHours(3));
            Assert.Equal("01:02:05", recording.TextOverlay);

            var writer = new Writer();
            var file = new FileNameVM("Overlay002", settings, writer, dispatcher);
            Assert.Equal("File Not Set", file.TextOverlay);
            writer.Write("videos/dive1.mp4");
            // By default only the file name is shown.
            Assert.Equal("dive1.mp4", file.TextOverlay);
            file.ShowPath = true;
            // With the path shown, the forward slash comes out as a backslash.
            Assert.Equal("videos\\dive1.mp4", file.TextOverlay);
            file.ShowFile = false;
            // Hiding the file leaves the folder with its trailing separator.
            Assert.Equal("videos\\", file.TextOverlay);
        }

        [Fact]
        public void ShapeAndPictureInPictureKindsKeepTheirRules()
        {
            var settings = Doc("shapes.xml");
            var shape = new ShapeVM("Overlay000", settings, dispatcher) { ShapeKey = "Star", OverlayWidth = 60 };
            // With ShapeKey Star and width 60 the expected values are star, a border cap of 30 and
            // shape index 10, against rect and 50 after Reset.
            Assert.Equal(("star", 30, 10), (shape.ShapeType, shape.MaxBorderThickness, shape.ShapeIndex));
            Assert.StartsWith("<graphics type='star' width ='60' height='100'", shape.ToString());
            // A shape name outside the known set throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => shape.ShapeKey = "Hexagon");
            shape.Reset();
            Assert.Equal(("rect", 50), (shape.ShapeType, shape.MaxBorderThickness));

            var pip = new PiPSplitVM("Overlay001", settings, new List<string> { "Video2", "Video3" }, dispatcher);
            // The first video name given becomes the PiP source, with Bottom orientation by
            // default.
            Assert.Equal(("Video2", "Bottom"), (pip.PiPVideo, pip.Orientation));
            pip.PiPEnabled = true;
            pip.SplitscreenEnabled = true;
            // Picture-in-picture and split screen exclude each other: enabling split screen turns
            // PiP off and shows progress.
            Assert.Equal((false, true, true), (pip.PiPEnabled, pip.SplitscreenEnabled, pip.ShowProgress));
            // UpdateCallback with null clears ShowProgress.
            pip.UpdateCallback(null);
            Assert.False(pip.ShowProgress);
            pip.PiPWidth = 40;
            pip.PiPEnforceAR = true;
            // Asking for a width of 40 with the aspect ratio enforced is expected to give 25 by
            // 25.
            Assert.Equal((25, 25), (pip.PiPWidth, pip.PiPHeight));
        }

        // The heading overlay keeps its label points as WPF points, so it stays off these tests.
        [Fact]
        public void HistogramSetUpStartsOverAtFullScaleAndSizesTheComposition()
        {
            var chargen = new CoMLCharGenClass();
            // The character generator is seeded with the overlay item and its view-area group, the
            // group at y 40.
            Add(chargen, "d", 0, 0);
            Add(chargen, "d-view-area-group", 0, 40);
            var depth = new SoldeNiaDepthOverlay(chargen, "d") { Scale = 50 };
            // Setup puts Scale back to 100 and sets the item to the given size.
            depth.Setup("d", "<depth/>", new System.Drawing.Size(200, 100));
            chargen.GetItemProperties("d", "cg-props::width", out var width);
            chargen.GetItemProperties("d", "cg-props::height", out var height);
            Assert.Equal(("200", "100", 100), (width, height, depth.Scale));

            var altimeter = new SoldeNiaAltimeterOverlay(chargen, "d") { Scale = 150 };
            altimeter.Setup("d", "<altimeter/>", System.Drawing.Size.Empty);
            // A readable scale string sets 150 and an unreadable one is ignored; PercentScale is
            // Scale divided by 100, and the group's y position stays 40.
            altimeter.UpdateScale("d", "150");
            altimeter.UpdateScale("d", "wide");
            chargen.GetItemProperties("d-view-area-group", "cg-props::pos-y", out var y);
            Assert.Equal((150, 1.5, "40"), (altimeter.Scale, altimeter.PercentScale, y));
        }

        [Fact]
        public async Task DataFromTheChosenCommunicatorIsMatchedIntoTheOverlay()
        {
            var relay = new DataRelayService();
            var inputs = new DataIOCollectionVM(relay, 1, dispatcher);
            // Fields 1 and 2 of $SDDPT sentences are named Depth and Offset.
            var definitions = new DataDefiningService(new[] { new DataDefinition { Header = "$SDDPT", Definitions = { { 1, "Depth" }, { 2, "Offset" } } } });
            var repo = new DefinedDataRepo(relay, definitions);
            var settings = Doc("data.xml");
            // The saved choice names the source by its ToString, sonar.
            settings.Update("Overlay000\\SelectedString", "sonar");
            var data = new DataVM("Overlay000", settings, inputs, dispatcher, repo);
            data.Matcher.HeaderToMatch = "$SDDPT";
            data.Matcher.Format = "Depth {1} m";
            await data.LoadSettingsAsync();
            Assert.Null(data.Selected);
            // With no source chosen yet the overlay shows UDP.
            Assert.Equal("UDP", data.TextOverlay.TextOverlay);

            // The saved source is opened once it turns up; others are not listened to.
            var other = new Source("other");
            var sonar = new Source("sonar");
            inputs.Add(other);
            inputs.Add(sonar);
            // Adding a source whose name matches the saved choice selects it.
            Assert.Same(sonar, data.Selected);
            var received = new List<string>();
            data.DataRecieved += (_, e) => received.Add(e);
            other.Raise("$SDDPT,99.0,0.1*00");
            sonar.Raise("$SDDPT,12.5,0.3*4F");
            // Format takes field 1 by position, so the text reads Depth 12.5 m, and only the sonar
            // sentence reaches DataRecieved.
            await Until(() => data.TextOverlay.TextOverlay == "Depth 12.5 m" && received.Count == 1);
            Assert.Equal("$SDDPT,12.5,0.3*4F", received[0]);

            // With a timeout, a quiet source is shown as lost.
            data.Timeout = 100;
            data.UseTimeout = true;
            // After this message the source stays quiet for longer than the 100 ms timeout.
            sonar.Raise("$SDDPT,12.6,0.3*4F");
            await Until(() => data.TextOverlay.TextOverlay == "Connection Timeout");
            data.UseTimeout = false;

            // Defined data fills the named places of Format from the chosen source only.
            data.MatchType = MatchTypes.DefinedData;
            // MatchType set on the data overlay is passed on to its matcher.
            Assert.Equal(MatchTypes.DefinedData, data.Matcher.MatchType);
            data.Format = "{Depth} m / {Offset} / {Heading}";
            sonar.Raise("$SDDPT,13.0,0.4*4F");
            // Named places fill from defined fields; {Heading} has no definition and stays as
            // written.
            await Until(() => data.TextOverlay.TextOverlay == "13.0 m / 0.4 / {Heading}");
            other.Raise("$SDDPT,99.0,0.1*00");
            Assert.Equal("13.0 m / 0.4 / {Heading}", data.TextOverlay.TextOverlay);
            Assert.Equal(new[] { "Depth", "Offset" }, data.IncomingDataDefinitions);
            // The repository keeps defined values per source, keyed by the source object.
            Assert.Equal(new[] { "Depth", "Offset" }, repo.Data[sonar].GetData().Keys);
            // A header with no definition yields nothing.
            Assert.Empty(definitions.Define("$GPGGA,1,2"));
            data.Close();
        }

        [Fact]
        public async Task MatcherTakesOverSettingsKeptUnderTheOlderNames()
        {
            var settings = Doc("matcher.xml");
            // Two settings sit under the older flat names ending with the overlay ID, and one
            // under the newer ID-prefixed name.
            settings.Update("HeaderToMatchOverlay005", "$GPHDT");
            settings.Update("CellsToMatchOverlay005", "Heading,Mode");
            settings.Update("Overlay005\\CellsToMatch", "Speed,,Course");
            var matcher = new MatcherVM("Overlay005", settings, dispatcher);
            await matcher.LoadSettingsAsync();
            Assert.Equal("$GPHDT", matcher.HeaderToMatch);
            // Cells from both lists are joined in order as named places, each followed by a space,
            // and the empty cell is dropped.
            Assert.Equal("{Heading} {Mode} {Speed} {Course} ", matcher.Format);
            // Loading moves the old entries: the flat key is gone and the header now sits under
            // the ID path.
            Assert.False(settings.TryLoad("CellsToMatchOverlay005", out string _));
            Assert.True(settings.TryLoad("Overlay005\\HeaderToMatch", out string header) && header == "$GPHDT");
        }

        private static int Count(CoMLCharGenClass chargen)
        {
            chargen.GetItemsCount(out var count);
            return count;
        }

        private static void Add(CoMLCharGenClass chargen, string id, int x, int y)
        {
            // AddNewItem may change id through ref, so the properties use the id it returns.
            chargen.AddNewItem("<item/>", 0, 0, 1, 1, ref id);
            chargen.SetItemProperties(id, "cg-props::pos-x", x.ToString());
            chargen.SetItemProperties(id, "cg-props::pos-y", y.ToString());
        }

        private class RecordingTimer : IRecordingTimer
        {
            public event EventHandler<TimeSpan> RecordingDurationChanged;

            public void Raise(TimeSpan duration) => RecordingDurationChanged?.Invoke(this, duration);
        }

        private class Writer : IFileWriter
        {
            public string LastWrittenFile { get; private set; }

            public event EventHandler<string> LastWrittenFileChanged;

            /// <summary>
            /// Records the file and raises the event with it in one step.
            /// </summary>
            public void Write(string file) => LastWrittenFileChanged?.Invoke(this, LastWrittenFile = file);
        }

        /// <summary>
        /// A named communicator the test drives by hand; its name is what the data overlay saves
        /// and matches.
        /// </summary>
        private class Source : ISenderReceiver<CommunicationData>
        {
            private readonly string name;

            public Source(string name) => this.name = name;

            public event EventHandler<string> DataReceived;

            public void Raise(string data) => DataReceived?.Invoke(this, data);

            public Task SendAsync(CommunicationData data) => Task.CompletedTask;

            public override string ToString() => name;
        }
    }
}
