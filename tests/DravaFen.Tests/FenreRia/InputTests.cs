using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SymeBex.FenreRia.Enums;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Tests.FenreRia
{
    // Finding and choosing video inputs. The engine is a plain stand-in that lists no capture
    // device, so none is found here.
    public class InputTests
    {
        [Fact]
        public async Task ProbingFindsNoCaptureCardOnAnEngineThatListsNone()
        {
            var configuration = new InputConfigurationService();

            await configuration.StartAsync();

            Assert.Empty(configuration.Configurations);
        }

        [Fact]
        public async Task ASourceReportsItsDeviceInputAndStartState()
        {
            var source = new FenreRiaSource();
            var devices = new List<string>();
            var inputs = new List<string>();
            var started = new List<bool?>();
            source.DeviceChanged += (_, e) => devices.Add(e);
            source.InputChanged += (_, e) => inputs.Add(e);
            source.IsStartedChanged += (_, e) => started.Add(e);

            source.DeviceSet(DeviceTypes.Ext_Audio, "Line 1");
            source.DeviceSet(DeviceTypes.Video, "Card Screencapture 2");
            source.InputSet("SDI");

            // Only the video device is announced; the device type is the enum name in lower case.
            Assert.Equal(new[] { "Card Screencapture 2" }, devices);
            source.DeviceGet("ext_audio", out string audio, out _, out _);
            Assert.Equal("Line 1", audio);
            Assert.Equal(new[] { "SDI" }, inputs);
            Assert.Equal("Screen Capture", source.DeviceName());
            // A device that lists no line inputs offers the one "Default" input.
            Assert.Equal(new[] { "Default" }, source.GetVideoInputs());
            Assert.False(await source.HasVideoAsync());
            Assert.Equal("1920x1080 @ 25.00p", "UYVY 1920x1080 @ 25.00p 16:9".ToFriendlyFormat());

            await source.StartAsync();
            await source.StopAsync();
            Assert.Equal(new bool?[] { true, false }, started);
        }

        [Fact]
        public async Task ChoosingAnInputSelectsItAndStartStatesArePassedOn()
        {
            var first = new LiveSourceVM(1);
            var second = new LiveSourceVM(2);
            var monitor = new InputMonitorService(new IPreviewInputVM[] { first, second }, first);
            var selected = new List<IPreviewInputVM>();
            var states = new List<bool?>();
            monitor.SelectedInputTypeChanged += (_, e) => selected.Add(e);
            monitor.IsStartedChanged += (_, e) => states.Add(e);

            Assert.Same(first, monitor.SelectedInput);

            // The last step refreshes a WPF command, which needs the desktop framework that is
            // absent here; the selection is made before it.
            await Record.ExceptionAsync(() => monitor.SelectInput(second));
            Assert.Same(second, monitor.SelectedInput);
            Assert.Equal(new[] { second }, selected);

            // A state other than started is passed on without changing the selection.
            first.IsStarted = null;
            Assert.Equal(new bool?[] { null }, states);
            Assert.Same(second, monitor.SelectedInput);
        }

        [Fact]
        public void ChoosingAnAudioInputSwitchesTheSourceOnce()
        {
            var source = new FenreRiaSource();
            var audio = new AudioVM(source, new InlineDispatcher());

            audio.AudioInput = "Microphone";
            source.DeviceSet("ext_audio", "Other", string.Empty);
            audio.AudioInput = "Microphone";

            // Selecting the same value again does not switch the device back.
            source.DeviceGet("ext_audio", out string device, out _, out _);
            Assert.Equal("Other", device);

            audio.PopulateInputs();
            Assert.Empty(audio.AudioInputs);
        }
    }
}
