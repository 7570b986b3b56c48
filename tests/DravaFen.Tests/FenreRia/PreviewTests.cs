/*
 * Exercises previews, playlists, file and WebRTC players and playlist timecode lookup through the
 * engine, and checks what each object reports rather than any picture. Start state is followed
 * through lists filled from IsStartedChanged, which expect one report per real change. The last
 * test shows a playlist finding the recording that holds a given moment from the date and time in
 * each item's file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MPLATFORMLib;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Models;

namespace DravaFen.Tests.FenreRia
{
    // Live sources and their preview. The engine keeps what it is given and renders nothing.
    public class PreviewTests
    {
        [Fact]
        public async Task APreviewIsFoundFromTheInputItShows()
        {
            var first = new PreviewPlaylist();
            var second = new PreviewPlaylist();
            var preview = new SoldeNiaPreview(2);
            var states = new List<bool?>();
            preview.IsStartedChanged += (_, e) => states.Add(e);

            Assert.Null(first.GetPreview());
            // Starting on a playlist's object links both ways: the playlist reports the preview
            // and the preview reports its source.
            await preview.StartAsync(first.GetMObject());
            Assert.Same(preview, first.GetPreview());
            Assert.Same(first, preview.GetSource());

            // Starting on another input moves the preview to it.
            await preview.StartAsync(second.GetMObject());
            Assert.Null(first.GetPreview());
            Assert.Same(preview, second.GetPreview());

            await preview.StopAsync();
            Assert.Null(second.GetPreview());
            Assert.Null(preview.GetSource());
            Assert.Equal(new bool?[] { true, false }, states);
            // The stand-in engine lists no renderer, so there is no output to choose.
            Assert.Empty(preview.GetOutputs());
        }

        [Fact]
        public async Task APlaylistReportsOnlyRealChangesOfItsState()
        {
            var playlist = new PreviewPlaylist();
            var states = new List<bool?>();
            playlist.IsStartedChanged += (_, e) => states.Add(e);

            await playlist.StartAsync();
            // The playlist is already running, so this second start adds no state report.
            await playlist.StartAsync();
            playlist.ObjectStateGet(out eMState running);
            await playlist.StopAsync();

            Assert.Equal(eMState.eMS_Running, running);
            Assert.Equal(new bool?[] { true, false }, states);
        }

        [Fact]
        public async Task AFilePlayerOpensItsAddressWithTheForcedRate()
        {
            var logger = new ListLogger();
            var player = new SoldeNiaFileClass(logger);
            var states = new List<bool?>();
            player.IsStartedChanged += (_, e) => states.Add(e);
            var size = new M_VID_PROPS { nWidth = 1280, nHeight = 720, dblRate = 50 };
            // Set before starting, so the output format can seed the defined one.
            player.FormatVideoSet(eMFormatType.M_FMT_OUTPUT, ref size);

            // 25 is the forced rate, and it replaces the 50 set above.
            await player.StartAsync("srt://camera.local:9000", "latency=200", 25);

            Assert.Equal(("srt://camera.local:9000", "latency=200"), (player.GetAddress(), player.Parameters));
            // The output format seeds the defined one, with the given rate and no named format.
            player.FormatVideoGet(eMFormatType.M_FMT_DEFINED, out M_VID_PROPS defined, out _, out _);
            Assert.Equal((1280, 25.0, eMVideoFormat.eMVF_Custom), (defined.nWidth, defined.dblRate, defined.eVideoFormat));
            Assert.Equal(true, player.IsStarted);
            Assert.Contains("Started: srt://camera.local:9000", logger.Lines);

            await player.StopAsync();
            Assert.Equal(new bool?[] { true, false }, states);

            await Assert.ThrowsAsync<ArgumentException>(() => player.StartAsync(string.Empty));
        }

        [Fact]
        public async Task AWebRTCInputWithoutASignalRestartsItselfUntilStopped()
        {
            var input = new FenreRiaWebRTCInput(7);
            var resets = 0;
            input.HardReset += (_, _) => resets++;

            // The address is split at its last slash into the signalling server and the peer.
            await input.StartAsync("https://signal.example/room/peer");

            input.DeviceGet("video", out string device, out string server, out _);
            input.DeviceGet("video::line-in", out string peer, out _, out _);
            // The server is passed as "signaling_server=" followed by the address without its peer
            // segment.
            Assert.Equal(("WebRTC", "signaling_server=https://signal.example/room", "peer"), (device, server, peer));
            Assert.Equal(true, input.IsStarted);

            // No signal arrives, so the input is closed and started again with a longer wait;
            // the stop comes once that restart is running.
            await Wait.Until(() =>
            {
                input.ObjectStateGet(out eMState running);
                // Waits, within Wait's five seconds, for the signal timeout to grow to at least
                // one second and for the restarted input to be running again.
                return input.WaitForSignal >= TimeSpan.FromSeconds(1) && running == eMState.eMS_Running;
            });
            Assert.False(input.HasSignal);

            await input.StopAsync();
            input.ObjectStateGet(out eMState state);
            Assert.Equal((eMState.eMS_Closed, (bool?)false), (state, input.IsStarted));
            // The restarts after a missing signal happen inside the input, and HardReset is not
            // raised.
            Assert.Equal(0, resets);
        }

        [Fact]
        public void APlaylistTimeIsFoundInTheRecordingThatStartedThen()
        {
            var playlist = new MPlaylistClass();
            int index = -1;
            // The index is passed by ref and the call can write to it, so it is set back to -1
            // before the second add.
            playlist.PlaylistAdd(null, "/rec/2024-05-01 - 100000.mp4", string.Empty, ref index, out _);
            index = -1;
            // The two names use different forms, a bare date and time or a channel name before the
            // date and time, and both are read for their start time.
            playlist.PlaylistAdd(null, "/rec/Channel 1 20240501 - 110000.mp4", string.Empty, ref index, out _);
            var day = new DateTime(2024, 5, 1);

            // 11:00 is the second file's start, so index 1 is returned.
            var (item, at) = playlist.GetPlayerWithTimeCode(day.AddHours(11));
            Assert.Equal(1, at);
            item.FileNameGet(out string name);
            Assert.EndsWith("110000.mp4", name);
            // 11:05:30 is 330 seconds after that file's start.
            Assert.Equal(TimeSpan.FromSeconds(330), item.TimecodeToPosition(day.AddHours(11).AddSeconds(330)));

            // The stand-in items have no length, so a time after a start is in no recording.
            Assert.Equal((null, -1), playlist.GetPlayerWithTimeCode(day.AddHours(10).AddMinutes(30)));
        }
    }
}
