/*
 * Exercises the camera-side time, update, ROM, recording, file, laser, LED, aux and white-balance
 * code against a FakeCamera. Each FakeCamera's Replies maps a request path to the body it answers
 * with, and its Requests collects the paths it received. Each service or view model is built over
 * camera.Rest, so a test sets replies, drives the code, then checks both the reported state and
 * the paths that reached the camera. Background work is awaited by polling with Wait.Until rather
 * than with fixed delays. The "Rayfin camera" collection makes these tests run one after another
 * rather than in parallel with each other.
 */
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
        /// <summary>
        /// Reports itself as already started, so a recorder given this input finds something to
        /// record; its other members return null or default and are not meant to be used.
        /// </summary>
        class StartedInput : IPreviewInput
        {
            public event EventHandler<bool?> IsStartedChanged;
            public bool? IsStarted => true;
            public IMObject GetMObject() => null;
            public Size GetResolution() => default;
            public Task StartAsync() => null;
            public Task StopAsync() => null;
        }

        [Fact]
        public async Task Clock_mode_is_what_the_camera_accepted()
        {
            using var camera = new FakeCamera();
            // A "false" answer means the camera has NTP switched off, which the service must
            // report as Manual whatever mode was asked for.
            camera.Replies["/time/ntp/isenabled"] = "false";
            var time = new RayfinTimeService(camera.Rest);
            // The service reads the camera's state once on its own; its last read is the threshold.
            for (var waited = 0; waited < 5000 && !camera.Requests.Contains("/time/ntp/driftthreshold"); waited += 10)
                await Task.Delay(10);
            // Subscribed only after the service's own first read has finished, so that read is not
            // counted as a change.
            var changes = 0;
            time.ClockModeChanged += (_, m) => changes++;

            await time.SetClockMode(RayfinClockMode.Auto);
            // The camera still reports NTP off, so asking for Auto leaves the mode at Manual and
            // raises no change event.
            Assert.Equal(RayfinClockMode.Manual, time.ClockMode);

            camera.Replies["/time/ntp/isenabled"] = "true";
            await time.SetClockMode(RayfinClockMode.Auto);
            Assert.Equal(RayfinClockMode.Auto, time.ClockMode);
            // Exactly one event: the refused request earlier raised none, and the accepted one
            // raised one.
            Assert.Equal(1, changes);

            // The converter maps "True" to Auto and "manual" to Manual, so camera text of either
            // kind can be read.
            Assert.Equal(RayfinClockMode.Auto, new StringToRayfinClockMode().ConvertFrom("True"));
            Assert.Equal(RayfinClockMode.Manual, new StringToRayfinClockMode().ConvertFrom("manual"));
        }

        [Fact]
        public async Task A_camera_is_out_of_date_when_its_rom_is_older_than_the_package()
        {
            using var camera = new FakeCamera();
            // Package 4.9.0 against ROM 4.8.2 is out of date; against ROM 4.9.0 it is not, so an
            // equal ROM counts as current. The answers are JSON strings, hence the inner quotes.
            var package = new SoldeNiaVersion(4, 9, 0, DeploymentEnvironments.Unknown);
            camera.Replies["/app/version"] = "\"4.8.2\"";
            camera.Replies["/device/romversion"] = "\"4.8.2\"";
            Assert.True(await RayfinUpdateService.IsCameraOutOfDateAsync(IPAddress.Loopback, package));
            camera.Replies["/device/romversion"] = "\"4.9.0\"";
            Assert.False(await RayfinUpdateService.IsCameraOutOfDateAsync(IPAddress.Loopback, package));

            // A zip holding system/build.prop is enough for GetRomVersion; the unrelated a=1 line
            // is skipped and rayfin.rom.version=4.9.1 gives major 4, minor 9, revision 1.
            var rom = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip"));
            using (var zip = ZipFile.Open(rom.FullName, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("system/build.prop").Open()))
                writer.Write("a=1\nrayfin.rom.version=4.9.1\n");
            var version = RayfinRomService.GetRomVersion(rom);
            // Deleted before the assertion, so the temp file is removed even when the version
            // check fails.
            rom.Delete();
            Assert.Equal((4, 9, 1), (version.Major, version.Minor, version.Revision));
        }

        [Fact]
        public async Task Internal_recording_starts_on_the_camera_and_reports_a_refusal()
        {
            using var camera = new FakeCamera();
            // The refusal comes back as a JSON string; StartAsync hands that text back to the
            // caller instead of throwing.
            camera.Replies["/recording/startwithfeedback"] = "\"Storage is full. Cannot record any more videos\"";
            // Encoder and resolution are set before starting, and the encoder reaches the camera
            // as /recording/encoder/H265 even though the start is refused.
            var recorder = new RayfinInternalRecorder(camera.Rest, new[] { new StartedInput() }, new InlineDispatcher()) { Encoder = "H265", Resolution = "4K" };
            var states = new List<RecordingStates>();
            recorder.RecordingStateChanged += (_, s) => states.Add(s);

            Assert.Contains("Storage is full", await recorder.StartAsync());
            // A refused start still goes through Starting and ends at Stopped, never Started.
            Assert.Equal(new[] { RecordingStates.Starting, RecordingStates.Stopped }, states);
            Assert.Contains("/recording/encoder/H265", camera.Requests);

            camera.Replies["/recording/startwithfeedback"] = "\"ok\"";
            camera.Replies["/recording/isrecording"] = "true";
            camera.Replies["/recording/duration"] = "00:00:07";
            var duration = TimeSpan.Zero;
            recorder.RecordingDurationChanged += (_, d) => duration = d;
            // An empty result means the camera accepted the start.
            Assert.Empty(await recorder.StartAsync());
            Assert.Equal(RecordingStates.Started, recorder.RecordingState);
            // The 00:00:07 duration the camera reports arrives through RecordingDurationChanged as
            // seven seconds.
            await Wait.Until(() => duration == TimeSpan.FromSeconds(7));

            await recorder.StopAsync();
            // Stops the recorder's is-recording timer so it does not keep running once the fake
            // camera is disposed.
            recorder.StopIsRecordingTimer();
            Assert.Equal(RecordingStates.Stopped, recorder.RecordingState);
        }

        [Fact]
        public async Task Internal_recording_gives_up_on_an_unreachable_camera_and_says_why()
        {
            // Disposed at once, so every request from camera.Rest fails.
            var camera = new FakeCamera();
            camera.Dispose();
            var recorder = new RayfinInternalRecorder(camera.Rest, new[] { new StartedInput() }, new InlineDispatcher());

            // WaitAsync turns a hang into a TimeoutException after 30 seconds; the start must
            // instead give up on its own with a non-empty reason and leave the state at Stopped.
            Assert.NotEmpty(await recorder.StartAsync().WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Equal(RecordingStates.Stopped, recorder.RecordingState);
        }

        [Fact]
        public async Task File_templates_reach_the_camera_with_plain_placeholders()
        {
            using var camera = new FakeCamera();
            var files = new RayfinFileService(camera.Rest);
            // Templates are written with ${...}; the camera receives them as {...}. Paths are
            // unescaped before comparing because the space in "Dive 7" travels URL-encoded, and
            // the order of the four requests follows the order of the calls.
            await files.SetRecordingDirectoryTemplate("Dive 7/${date}");
            await files.SetRecordingFilenameTemplate("${time}");
            await files.SetStillDirectoryTemplate("Stills/${date}");
            await files.SetStillFilenameTemplate("${time}_still");
            Assert.Equal(new[]
            {
                "/recording/directorytemplate/Dive 7/{date}", "/recording/filenametemplate/{time}",
                "/still/directorytemplate/Stills/{date}", "/still/filenametemplate/{time}_still"
            }, camera.Requests.Where(r => r.Contains("template")).Select(Uri.UnescapeDataString));
        }

        [Fact]
        public async Task Shallow_depth_from_the_camera_data_switches_the_laser_off_and_back()
        {
            using var camera = new FakeCamera();
            int port;
            // Binding to port 0 and releasing it gives a free port for the listener to take.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var udp = new SubCUDPListener(port);
            // The listener runs in the background and is stopped in the finally block so its port
            // is released even when an assertion fails.
            _ = udp.StartAsync();
            try
            {
                var relay = new DataRelayService();
                // Field 1 of an $SDDPT sentence is named "Depth", so "$SDDPT,3.5" yields Depth =
                // 3.5.
                var definitions = new DataDefiningService(new[] { new DataDefinition { Header = "$SDDPT", Definitions = { [1] = "Depth" } } });
                var network = new RayfinNetworkVM(camera.Rest, null) { IPAddress = IPAddress.Loopback.ToString() };
                var defined = new RayfinDefinedDataVM(new DefinedDataRepo(relay, definitions), network);
                // The laser starts on, so the first depth reading has something to switch off.
                var laser = new LaserSettingsVM(camera.Rest, new InlineDispatcher()) { LaserIsOn = true };
                // Not kept in a variable: its effect is seen only through the laser requests that
                // reach the camera.
                new FunctionalSafety(defined, new LEDSettingsVM(camera.Rest), laser) { IsDepthChecked = true };
                relay.Add(new RayfinDataListener(udp, IPAddress.Loopback.ToString()));

                using var sender = new UdpClient();
                // The byte count is text.Length because ASCII encodes one byte per character.
                Task Send(string text) => sender.SendAsync(Encoding.ASCII.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Loopback, port));
                // A depth of 3.5 is shallow enough to send /laser/off, and the same reading shows
                // up in the defined data.
                await Send("$SDDPT,3.5");
                await Wait.Until(() => camera.Requests.Contains("/laser/off"));
                Assert.Equal("3.5", defined.Data["Depth"]);

                // A depth of 12.0 is deep enough for the laser to be switched back on.
                await Send("$SDDPT,12.0");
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
            // The plain text must not appear anywhere in the saved file.
            Assert.DoesNotContain("12345", File.ReadAllText(file));
            Assert.Equal("[\"12345\"]", Encryption.LoadEncryptedText(file));

            var bytes = File.ReadAllBytes(file);
            // Flipping the lowest bit of the last byte is enough for loading to throw; ThrowsAny
            // also accepts any subclass of CryptographicException.
            bytes[^1] ^= 1;
            File.WriteAllBytes(file, bytes);
            Assert.ThrowsAny<CryptographicException>(() => Encryption.LoadEncryptedText(file));
            File.Delete(file);
        }

        [Fact]
        public async Task White_balance_follows_the_camera_mode_and_sends_a_preset()
        {
            using var camera = new FakeCamera();
            var whiteBalance = new WhiteBalanceVM(camera.Rest, new InlineDispatcher());

            // The camera's "shallowWater" mode is shown as "Shallow Water", and "Reef" appears
            // exactly once among the presets read from "Reef,Manual".
            await whiteBalance.ApplyStateAsync(new RayfinState(new Dictionary<string, string> { ["whitebalance.WhiteBalanceMode"] = "shallowWater", ["whitebalance.Presets"] = "Reef,Manual" }), initial: true);
            Assert.Equal("Shallow Water", whiteBalance.SelectedWB);
            Assert.Single(whiteBalance.WhiteBalancePresets, "Reef");

            await whiteBalance.ApplyStateAsync(new RayfinState(new Dictionary<string, string> { ["whitebalance.WhiteBalanceMode"] = "auto" }));
            Assert.True(whiteBalance.IsAuto);
            // In auto the selected label reads "Manual".
            Assert.Equal("Manual", whiteBalance.SelectedWB);
            // Leaving auto is shown even though the label stays the same.
            await whiteBalance.ApplyStateAsync(new RayfinState(new Dictionary<string, string> { ["whitebalance.WhiteBalanceMode"] = "manual" }));
            Assert.False(whiteBalance.IsAuto);

            await whiteBalance.SetWhiteBalancePresetsAsync("Reef");
            // Applying a preset sends /whitebalance/custom and then /whitebalance/mode/Reef, in
            // that order; applying the states above sent no white-balance requests.
            Assert.Equal(new[] { "/whitebalance/custom", "/whitebalance/mode/Reef" }, camera.Requests.Where(r => r.StartsWith("/white")));
        }

        [Fact]
        public async Task Aux_port_state_selects_the_device_and_brings_the_laser_state()
        {
            using var camera = new FakeCamera();
            // One partial-state reply carries both the device on aux port 1 and the laser's on
            // state.
            camera.Replies["/state/partial"] = "{\"auxinput.AuxDevice1\":\"Laser\",\"laser.IsOn\":\"True\"}";
            var laser = new LaserSettingsVM(camera.Rest, new InlineDispatcher());
            // The aux view model for port 1 shares the laser view model, so reading its state can
            // update the laser too.
            var aux = new AuxDevicesVM(camera.Rest, 1, laser);

            await aux.GetStateAsync();

            Assert.Equal("Laser", aux.SelectedDevice.Name);
            // The baud rate and serial standard are not in the reply; they come with the selected
            // "Laser" device.
            Assert.Equal("115200", aux.SelectedDevice.BaudRate);
            Assert.Equal("RS485", aux.SelectedDevice.SerialStandard);
            Assert.True(laser.LaserIsOn);
        }

        [Fact]
        public async Task Laser_switches_as_asked_unless_inverted_then_it_flips()
        {
            using var camera = new FakeCamera();
            // The camera confirms the laser is on after the switch.
            camera.Replies["/laser/ison"] = "true";
            var laser = new LaserSettingsVM(camera.Rest, new InlineDispatcher());

            laser.ToggleLaserCmd.Execute(true);
            await Wait.Until(() => laser.LaserIsOn);
            Assert.Contains("/laser/on", camera.Requests);

            laser.IsInverted = true;
            // With inversion on, asking for on sends /laser/off.
            laser.ToggleLaserCmd.Execute(true);
            await Wait.Until(() => camera.Requests.Contains("/laser/off"));
        }
    }
}
