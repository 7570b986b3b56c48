using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DravaFen.Features.Rayfin;
using DravaFen.Tests.FenreRia;
using MPLATFORMLib;
using SoldeNia.Core.Communicators;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Models;
using SymeBex.Converters;
using SymeBex.Enums;
using SymeBex.FenreRia.Interfaces;
using SymeBex.Security;
using SymeBex.Services;

namespace DravaFen.Tests.Rayfin
{
    [Collection("Rayfin camera")]
    public class CameraServiceTests
    {
        class StartedInput : IPreviewInput
        {
            public event EventHandler<bool?> IsStartedChanged { add { } remove { } }
            public bool? IsStarted => true;
            public IMObject GetMObject() => null;
            public Size GetResolution() => default;
            public Task StartAsync() => Task.CompletedTask;
            public Task StopAsync() => Task.CompletedTask;
        }

        [Fact]
        public async Task Clock_mode_is_what_the_camera_accepted()
        {
            using var camera = new FakeCamera();
            camera.Replies["/time/ntp/isenabled"] = "false";
            var time = new RayfinTimeService(camera.Rest);
            var modes = new List<RayfinClockMode>();
            time.ClockModeChanged += (_, m) => modes.Add(m);

            await time.SetClockMode(RayfinClockMode.Auto);
            Assert.Equal(RayfinClockMode.Manual, time.ClockMode);

            camera.Replies["/time/ntp/isenabled"] = "true";
            await time.SetClockMode(RayfinClockMode.Auto);
            Assert.Equal(RayfinClockMode.Auto, time.ClockMode);
            Assert.Equal(new[] { RayfinClockMode.Auto }, modes);
            Assert.Contains("/time/ntp/enable", camera.Requests);

            var converter = new StringToRayfinClockMode();
            Assert.Equal(RayfinClockMode.Auto, converter.ConvertFrom("True"));
            Assert.Equal(RayfinClockMode.Manual, converter.ConvertFrom("manual"));
        }

        [Fact]
        public async Task A_camera_is_out_of_date_when_its_rom_is_older_than_the_package()
        {
            using var camera = new FakeCamera();
            var package = new SoldeNiaVersion(4, 9, 0, DeploymentEnvironments.Unknown);
            camera.Replies["/app/version"] = "\"4.8.2\"";
            camera.Replies["/device/romversion"] = "\"4.8.2\"";
            Assert.True(await RayfinUpdateService.IsCameraOutOfDateAsync(IPAddress.Loopback, package));
            camera.Replies["/device/romversion"] = "\"4.9.0\"";
            Assert.False(await RayfinUpdateService.IsCameraOutOfDateAsync(IPAddress.Loopback, package));
            camera.Replies["/app/version"] = "\"DEVELOPMENT VERSION\"";
            Assert.True(await RayfinUpdateService.IsCameraOutOfDateAsync(IPAddress.Loopback, package));

            var rom = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip"));
            using (var zip = ZipFile.Open(rom.FullName, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("system/build.prop").Open()))
                writer.Write("ro.build=1\nrayfin.rom.version=4.9.1\n");
            var version = RayfinRomService.GetRomVersion(rom);
            rom.Delete();
            Assert.Equal((4, 9, 1), (version.Major, version.Minor, version.Revision));
        }

        [Fact]
        public async Task Internal_recording_starts_on_the_camera_and_reports_a_refusal()
        {
            using var camera = new FakeCamera();
            camera.Replies["/recording/startwithfeedback"] = "\"Storage is full. Cannot record any more videos\"";
            var recorder = new RayfinInternalRecorder(camera.Rest, new[] { new StartedInput() }, new InlineDispatcher()) { Encoder = "H265", Resolution = "4K" };
            var states = new List<RecordingStates>();
            recorder.RecordingStateChanged += (_, s) => states.Add(s);

            Assert.Contains("Storage is full", await recorder.StartAsync());
            Assert.Equal(new[] { RecordingStates.Starting, RecordingStates.Stopped }, states);
            Assert.Contains("/recording/encoder/H265", camera.Requests);
            Assert.Contains("/recording/preset/4K", camera.Requests);

            camera.Replies["/recording/startwithfeedback"] = "\"ok\"";
            camera.Replies["/recording/isrecording"] = "true";
            camera.Replies["/recording/duration"] = "00:00:07";
            var durations = new List<TimeSpan>();
            recorder.RecordingDurationChanged += (_, d) => durations.Add(d);
            Assert.Equal(string.Empty, await recorder.StartAsync());
            Assert.Equal(RecordingStates.Started, recorder.RecordingState);
            await Wait.Until(() => durations.Contains(TimeSpan.FromSeconds(7)));

            await recorder.StopAsync();
            recorder.StopIsRecordingTimer();
            Assert.Equal(RecordingStates.Stopped, recorder.RecordingState);
            Assert.Contains("/recording/stop", camera.Requests);
        }

        [Fact]
        public async Task Shallow_depth_from_the_camera_data_switches_the_laser_off_and_back()
        {
            using var camera = new FakeCamera();
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var udp = new SubCUDPListener(port);
            _ = udp.StartAsync();
            try
            {
                var relay = new DataRelayService();
                var definitions = new DataDefiningService(new[] { new DataDefinition { Header = "$SDDPT", Definitions = { [1] = "Depth" } } });
                var network = new RayfinNetworkVM(camera.Rest, null) { IPAddress = IPAddress.Loopback.ToString() };
                var defined = new RayfinDefinedDataVM(new DefinedDataRepo(relay, definitions), network);
                var laser = new LaserSettingsVM(camera.Rest, new InlineDispatcher()) { LaserIsOn = true };
                var safety = new FunctionalSafety(defined, new LEDSettingsVM(camera.Rest), laser) { IsDepthChecked = true };
                relay.Add(new RayfinDataListener(udp, IPAddress.Loopback.ToString()));

                using var sender = new UdpClient();
                var datagram = Encoding.ASCII.GetBytes("$SDDPT,3.5");
                await sender.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                await Wait.Until(() => camera.Requests.Contains("/laser/off"));
                Assert.Equal("3.5", defined.Data["Depth"]);

                datagram = Encoding.ASCII.GetBytes("$SDDPT,12.0");
                await sender.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                await Wait.Until(() => camera.Requests.Contains("/laser/on"));
            }
            finally
            {
                udp.Stop();
            }
        }

        [Fact]
        public void Rental_list_file_reads_back_only_as_written()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            Encryption.SaveEncryptedText(file, "[\"12345\"]");
            Assert.DoesNotContain("12345", File.ReadAllText(file));
            Assert.Equal("[\"12345\"]", Encryption.LoadEncryptedText(file));

            var bytes = File.ReadAllBytes(file);
            bytes[^1] ^= 1;
            File.WriteAllBytes(file, bytes);
            Assert.ThrowsAny<CryptographicException>(() => Encryption.LoadEncryptedText(file));
            File.Delete(file);
        }
    }
}
