/*
 * Checks start-up wiring. It covers how SimpleIoc's keyed CreateInstance picks registrations and
 * treats leading arguments, and building a channel's VideoOutputVM from registrations keyed by
 * channel number. It also covers that repeated licence initialisation does not throw, and that
 * SystemCommandHelper ends another process by name. Each test builds its own container or process,
 * so no state is shared between them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SoldeNia.Core.Desktop.IOC;
using DravaFen.Features.Data;
using DravaFen.Features.VideoOutput;
using MPLATFORMLib;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.DVR.Helpers;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Communicators.Interfaces;
using SymeBex.Helpers;

namespace DravaFen.Tests.Start
{
    public class StartTests
    {
        [Fact]
        public void TheLocatorsKeyedCreationTakesTheDependenciesRegisteredUnderTheKey()
        {
            var ioc = new SimpleIoc();
            var inputs = new[] { new Tuple<Type, string, ICommunicator>(typeof(NamedUDPCommunicator), "UDP", null) };
            var outputs = new[] { new Tuple<Type, string, ICommunicator>(typeof(NamedTCPCommunicator), "TCP", null) };
            // The same type is registered under two keys, and each factory returns a fixed array.
            // Assert.Same can then prove that the exact instance under each key reached the view
            // model.
            ioc.Register<IEnumerable<Tuple<Type, string, ICommunicator>>>(() => inputs, "communicationInputs");
            ioc.Register<IEnumerable<Tuple<Type, string, ICommunicator>>>(() => outputs, "communicationOutputs");

            var inputSelection = ioc.CreateInstance<DataSelectionVM>("communicationInputs");
            var outputSelection = ioc.CreateInstance<DataSelectionVM>("communicationOutputs");

            Assert.Same(inputs, inputSelection.Communicators);
            Assert.Same(outputs, outputSelection.Communicators);
            // A key under which nothing fits is refused rather than filled from elsewhere.
            Assert.ThrowsAny<Exception>(() => ioc.CreateInstance<DataSelectionVM>("communicationNone"));
        }

        [Fact]
        public void AChannelsVideoOutputIsBuiltOnTheChannelsPreview()
        {
            // Registered as CreateVideoAsync registers them for channel 1.
            var ioc = new SimpleIoc();
            var preview = new SoldeNiaPreview(1);
            // The key "1" is the channel number. The dialog and scaling services are registered
            // without a key, and the valid outputs, channel 1 and a renderer are passed to
            // CreateInstance as explicit arguments.
            ioc.Register(() => new SoldeNiaFileClass(), "1");
            ioc.Register<IDialogService>(() => null);
            ioc.Register(() => new VideoScalingService());
            ioc.Register(() => preview, "1");
            ioc.Register(() => new[] { preview }, "1");

            var output = ioc.CreateInstance<VideoOutputVM>("1", OutputHelper.GetValidOutputs(), 1, new MRendererClass());

            // The settings-only constructor leaves both lists unset.
            Assert.NotNull(output.Outputs);
            // Both lists are non-null, so creation used a constructor other than the settings-only
            // one.
            Assert.NotNull(output.VideoFormats);
        }

        [Fact]
        public void ALeadingStringThatAConstructorTakesStaysAnArgument()
        {
            var ioc = new SimpleIoc();

            // "settings.json" could be read as a key, but FileInfo's constructor takes a string,
            // so it is passed on as the file path.
            var file = ioc.CreateInstance<FileInfo>("settings.json");

            Assert.Equal("settings.json", file.Name);
        }

        [Fact]
        public void AnArgumentThatNoConstructorTakesIsLeftOver()
        {
            // The start builds the Rayfin detection service with a leading 0 that it does not take.
            var file = new SimpleIoc().CreateInstance<FileInfo>(0, "settings.json");

            // The file is still built from "settings.json", so the leading 0 was dropped instead
            // of making creation fail.
            Assert.Equal("settings.json", file.Name);
        }

        [Fact]
        public void TheLibraryLicencesAreRegisteredAgainAndAgainWithoutStoppingTheStart()
        {
            // Record.Exception returns null when the lambda throws nothing, so the second
            // initialisation must succeed just as the first did.
            Assert.Null(Record.Exception(() =>
            {
                DravaFen.MLProtect.MLProtect.IntializeProtection();
                DravaFen.MLProtect.MLProtect.IntializeProtection();
            }));
        }

        [Fact]
        public void AnotherInstanceOfTheProgramIsEnded()
        {
            // The sleep binary is copied under a distinct name so that the process name matches
            // the name passed to KillAllProcesses. It runs for 60 seconds, which is far longer
            // than the test needs.
            var copy = Path.Combine(Path.GetTempPath(), "dvro-instance");
            File.Copy("/bin/sleep", copy, true);
            using var other = Process.Start(copy, "60");
            try
            {
                SystemCommandHelper.KillAllProcesses("dvro-instance", false);
                // WaitForExit(5000) returns true only if the copy ended within five seconds of the
                // kill request.
                Assert.True(other.WaitForExit(5000));
            }
            finally
            {
                // The cleanup runs even when the assertion fails, so no sleeping process or copied
                // binary is left behind.
                if (!other.HasExited) other.Kill();
                File.Delete(copy);
            }
        }
    }
}
