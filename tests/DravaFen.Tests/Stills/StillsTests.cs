/*
 * Tests the whole path of saving a channel's stills to disk. Templates set on the path view model
 * are parsed against a fixed clock into file names, and sensor sentences sent through the relay
 * become EXIF tags. A running recording moves stills into its folder. The REST picture controller
 * reports its file type, and the repeated-still service captures at a held rate until it is
 * stopped or fails. xUnit rebuilds the shared fields for each test over a fresh temporary
 * directory, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DravaFen.API.Controllers;
using DravaFen.API.Interfaces;
using DravaFen.Features.DataSync;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using DravaFen.Services;
using EmbedIO;
using EmbedIO.WebApi;
using MPLATFORMLib;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Services;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Services;

namespace DravaFen.Tests.Stills
{
    // Stills of a channel, built as the program builds them: the path view model over the path
    // service and its parser, the EXIF service fed by the defined data, and the saver over both.
    public class StillsTests : IDisposable
    {
        /// <summary>
        /// The milliseconds are 123, so ${fff} renders "123" and the default names below come out
        /// as 140709_123.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 3, 5, 14, 7, 9, 123);
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stills-" + Guid.NewGuid())).FullName;
        private readonly DataRelayService relay = new DataRelayService();
        private readonly CompositeDataReceiver sensors = new CompositeDataReceiver();
        /// <summary>
        /// Channel 2, channel name "Bow Cam" and kind "Stills" are what ${channel}, ${channelname}
        /// and ${type} render as in the assertions.
        /// </summary>
        private readonly PathParsingService parsing = new PathParsingService(2, () => "Bow Cam", new FixedClock(Time), "Stills");
        private readonly PathService pathService;
        private readonly PicturePathVM pathVM;
        private readonly PictureSavingService saver;

        public StillsTests()
        {
            // The sensor receiver must be added to the relay so that sentences sent through it
            // reach the defined-data parser.
            relay.Add(sensors);
            // Each definition names the comma-separated fields after a header. In
            // "$GPGLL,4807.5,N,01131.25,E", field 1 (4807.5) is Latitude and field 2 (N) is
            // LatitudeRef.
            var defined = new DataDefinitionParsingService(relay, new DataDefiningService(new[]
            {
                new DataDefinition { Header = "$GPGLL", Definitions = { { 1, "Latitude" }, { 2, "LatitudeRef" }, { 3, "Longitude" }, { 4, "LongitudeRef" } } },
                new DataDefinition { Header = "$SDDPT", Definitions = { { 1, "Depth" } } }
            }));
            pathService = new PathService(2, parsing);
            pathVM = new PicturePathVM(2, pathService);
            saver = new PictureSavingService(pathService, new ExifService(defined, () => false), new FixedClock(Time));
        }

        public void Dispose() => Directory.Delete(dir, true);

        private static MemoryStream Jpeg()
        {
            // The frame is an 8×6 JPEG. The position is reset to 0 so that the saver reads it from
            // the start.
            var stream = new MemoryStream();
            using (var image = new Image<Rgba32>(8, 6))
                image.SaveAsJpeg(stream);
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public async Task AStillIsNamedByItsPathSettingsAndSavedWithTheSensorsExifData()
        {
            pathVM.BaseDirectory = new DirectoryInfo(dir);
            pathVM.DirectoryTemplate = "${channelname}/${type}";
            pathVM.FilenameTemplate = "${yyyy}${MM}${dd}_${HH}${mm}${ss}";
            await sensors.SendAsync("$GPGLL,4807.5,N,01131.25,E");
            await sensors.SendAsync("$SDDPT,12.5");

            // A grabbed frame carries no EXIF, so it goes the EXIF-adding way.
            var file = await saver.SavePictureAddExifAsync(Jpeg());

            // With the fixed clock, ${HH}${mm}${ss} gives 140709 and the directory template gives
            // Bow Cam/Stills. The saver writes the extension as .jpeg.
            Assert.Equal(Path.Combine(dir, "Bow Cam", "Stills", "20240305_140709.jpeg"), file.FullName);
            var exif = Image.Identify(file.FullName).Metadata.ExifProfile;
            Assert.Equal("2024:03:05 14:07:09", exif.GetValue(ExifTag.DateTimeOriginal).Value);
            Assert.Equal(12.5, exif.GetValue(ExifTag.GPSAltitude).Value.ToDouble());
            // The latitude 4807.5 is read as 48 degrees and 7.5 minutes, which is stored as 48°,
            // 7′ and 30″. The depth 12.5 ends up as GPSAltitude.
            Assert.Equal(new[] { 48.0, 7.0, 30.0 }, Array.ConvertAll(exif.GetValue(ExifTag.GPSLatitude).Value, r => Math.Round(r.ToDouble(), 3)));
            Assert.Equal("N", exif.GetValue(ExifTag.GPSLatitudeRef).Value);

            // A second still in the same second finds the name taken and is not written.
            Assert.Null(await saver.SavePictureAddExifAsync(Jpeg()));
        }

        [Fact]
        public async Task PicturesThatCarryTheirOwnDataAreSavedAsTheyCame()
        {
            pathVM.BaseDirectory = new DirectoryInfo(dir);
            pathVM.DirectoryTemplate = "";
            var saved = new List<string>();
            // PictureSaved fires once for each file written, which lets the order of saves be
            // checked below.
            saver.PictureSaved += (_, f) => saved.Add(f.Name);

            var jpeg = await saver.SavePictureAsync(Jpeg());
            // With an empty directory template and the default file name ${HH}${mm}${ss}_${fff},
            // the still lands directly in the base directory as 140709_123.
            Assert.Equal("140709_123.jpeg", jpeg.Name);
            // SavePictureAsync writes the JPEG as it came, with no EXIF profile added.
            Assert.Null(Image.Identify(jpeg.FullName).Metadata.ExifProfile);

            // Raw pictures are told by their TIFF header and written byte for byte.
            var raw = new byte[] { 0x49, 0x49, 0x2A, 0x00, 1, 2, 3 };
            var dng = await saver.SavePictureAsync(new MemoryStream(raw));
            Assert.Equal("140709_123.dng", dng.Name);
            Assert.Equal(raw, File.ReadAllBytes(dng.FullName));
            Assert.Equal(new[] { "140709_123.jpeg", "140709_123.dng" }, saved);

            // Bytes that are neither a JPEG nor a TIFF-headed raw file make the EXIF-adding save
            // throw.
            await Assert.ThrowsAsync<InvalidOperationException>(() => saver.SavePictureAddExifAsync(new MemoryStream(new byte[] { 1, 2, 3, 4, 5 })));
        }

        [Fact]
        public void ThePathSettingsKeepAFileNameAndReachThePathService()
        {
            var templates = new List<string>();
            pathVM.DirectoryTemplateChanged += (_, e) => templates.Add(e);
            pathVM.BaseDirectory = new DirectoryInfo(dir);
            pathVM.DirectoryTemplate = "/${channel}/";

            // The slashes around the template are dropped, so the file lands in base/2. The
            // extension is given a dot whether the caller passes "jpg" or ".png".
            Assert.Equal(Path.Combine(dir, "2", "140709_123.jpg"), pathService.GetParsedPath("jpg"));
            // DirectoryTemplateChanged is raised once, carrying the template exactly as it was
            // set.
            Assert.Equal(new[] { "/${channel}/" }, templates);

            // An empty file name falls back to the default one.
            pathVM.FilenameTemplate = "";
            Assert.Equal("${HH}${mm}${ss}_${fff}", pathVM.FilenameTemplate);
            pathVM.FilenameTemplate = "${type}";
            Assert.Equal(Path.Combine(dir, "2", "Stills.png"), pathService.GetParsedPath(".png"));

            // Saved settings are applied as a whole.
            pathVM.ApplySettingsAsync(new PicturePathVM(2) { BaseDirectory = new DirectoryInfo(Path.Combine(dir, "b")), DirectoryTemplate = "d", FilenameTemplate = "f" });
            // GetFullPathTemplate joins the base directory, the directory template and the file
            // name template without parsing them; GetParsedPath adds the extension.
            Assert.Equal(Path.Combine(dir, "b", "d", "f"), pathVM.GetFullPathTemplate());
            Assert.Equal(Path.Combine(dir, "b", "d", "f.jpg"), pathService.GetParsedPath("jpg"));
        }

        [Fact]
        public async Task WhileTheChannelRecordsItsStillsGoBesideTheVideo()
        {
            var engine = new MWriterClass();
            var writer = new SoldeNiaWriter("mp4", string.Empty, "test", new VideoScalingService(), engine, new RecordingStatsService(engine));
            var videoParsing = new PathParsingService(2, () => "Bow Cam", new FixedClock(Time), "Videos");
            var input = new FenreRiaSource();
            await input.StartAsync();
            var recorder = new SoldeNiaRecorder(new IPreviewInput[] { input }, new[] { "mpeg4" }, writer, videoParsing, videoParsing);
            // The sync service links the recorder to the still path view model and its services,
            // so the recorder's state changes where stills go.
            var sync = new RecordingDirectorySyncService(recorder, pathVM, pathService, parsing);
            pathVM.BaseDirectory = new DirectoryInfo(dir);
            pathVM.DirectoryTemplate = "photos";
            pathVM.FilenameTemplate = "still_${ss}";

            recorder.SetDirectory(new DirectoryInfo(dir));
            recorder.DirectoryTemplate = "${type}/${channelname}";
            // StartAsync is not awaited. The next assertion relies on the redirect already being
            // in place when StartAsync hands back its task.
            _ = recorder.StartAsync();

            // The still takes the recording's folder, with its own kind in place of the video's.
            Assert.Equal(Path.Combine(dir, "Stills", "Bow Cam", "still_09.jpg"), pathService.GetParsedPath("jpg"));

            await recorder.StopAsync();
            // After the recording stops, stills go back to their own "photos" template.
            Assert.Equal(Path.Combine(dir, "photos", "still_09.jpg"), pathService.GetParsedPath("jpg"));
        }

        [Fact]
        public async Task ThePictureControllerTellsItsFileTypeAndRefusesAMissingPath()
        {
            // As the inspection web server builds it: the controller over the channel's path view
            // model and still-taking view model, which grabs frames and saves them.
            var taking = new PictureTakingVM(new FrameGrabService(2), saver, pathService, null, null);
            var framegrabs = new InspectionFramegrabService(pathVM, taking);
            framegrabs.Directory = new DirectoryInfo(dir);
            framegrabs.DirectoryTemplate = "/a/";
            framegrabs.FilenameTemplate = "b";
            // The slashes around "/a/" are dropped, and the file name template "b" is kept as it
            // is.
            Assert.Equal(Path.Combine(dir, "a", "b"), framegrabs.GetFullPathTemplate());
            Assert.Equal(Path.Combine(dir, "a", "b.jpg"), pathService.GetParsedPath("jpg"));

            // The port is chosen by the REST controller tests' helper, and the HttpClient skips
            // any proxy so that the requests reach the local server.
            int port = API.RestControllerTests.FreePort();
            using var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}/"))
                .WithWebApi("/api/framegrabs", m => m.WithController(() => new PictureController(framegrabs)));
            _ = server.RunAsync();
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/") };

            Assert.Equal("{\"FileExtension\":\"jpg\"}", await client.GetStringAsync("framegrabs/fileextension"));
            // A take request whose JSON body gives no path is answered with 400 Bad Request.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("framegrabs/take", new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);

            // Taking the still itself needs WPF (the still-taking view model shows its errors in
            // dialogs), so it does not run here. The path rules it applies first do: a path must
            // sit on a drive with room to spare, or on a network share.
            Assert.False(PathService.IsPathValid(@"\\no share", out var error));
            // An unreachable UNC path is refused, and the error message states the cause.
            Assert.StartsWith("Invalid UNC path", error);
        }

        // The camera end of a channel: hands out a JPEG frame each time, or fails when told to.
        private class Camera : IAsyncPictureTaker
        {
            /// <summary>
            /// Setting Fail makes the next take throw, and Taken counts successful frames so the
            /// test can wait for a given number.
            /// </summary>
            public bool Fail;
            public int Taken;

            public Task<(Stream, bool)> TakePictureAsync()
            {
                if (Fail) throw new IOException("camera gone");
                Taken++;
                return Task.FromResult<(Stream, bool)>((Jpeg(), false));
            }
        }

        [Fact]
        public async Task RepeatedStillsAreTakenAtTheSetRateUntilStoppedOrTheCameraFails()
        {
            var camera = new Camera();
            // The template uses the real clock down to milliseconds, so stills taken half a second
            // apart get different names. With the fixed clock they would all share one name, and
            // after the first a taken name is not written.
            var clockPaths = new PathService(2, new PathParsingService(2, () => "Bow Cam", new InternalClockTimeSource(), "Stills")) { PathTemplate = Path.Combine(dir, "rdi_${HH}${mm}${ss}${fff}") };
            var rdi = new RDIService(camera, new PictureSavingService(clockPaths, saver.ExifService, new InternalClockTimeSource()), clockPaths, null);
            var failures = new List<string>();
            rdi.CaptureFailed += (_, e) => failures.Add(e);

            // The rate is held between half a second and ten seconds.
            rdi.SetRDIRate(0.1);
            Assert.Equal(0.5, rdi.RDIRate);
            rdi.SetRDIRate(60);
            Assert.Equal(10, rdi.RDIRate);
            rdi.SetRDIRate(0.5);

            // The task is not awaited yet, and IsRDIing is already true at this point. StopRDI
            // ends the loop, and the awaited task then completes.
            var running = rdi.StartRDIAsync();
            Assert.True(rdi.IsRDIing);
            await FenreRia.Wait.Until(() => camera.Taken >= 3);
            rdi.StopRDI();
            await running;
            Assert.False(rdi.IsRDIing);
            // The range allows one more capture after the third, taken before the stop took
            // effect.
            Assert.InRange(Directory.GetFiles(dir, "rdi_*.jpeg").Length, 3, 4);

            camera.Fail = true;
            // With the camera throwing, the run ends without StopRDI. The failure is reported once
            // through CaptureFailed, with the exception's message included.
            await rdi.StartRDIAsync();
            Assert.False(rdi.IsRDIing);
            Assert.Equal(new[] { "Failed to take still with message: camera gone" }, failures);
        }
    }
}
