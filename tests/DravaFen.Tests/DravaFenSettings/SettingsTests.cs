/*
 * Checks that TimedSettingsService saves registered channel names to settings.json in a per-test
 * folder and loads them back by id. It also checks that the service saves on its own interval and
 * fails on an unreadable file, and how AutoSettingConverter writes frame rates and sizes. The load
 * test uses an hour-long interval, so only the explicit Save writes the file. The timed test uses
 * 50 ms and polls the file.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using DravaFen.Features.Channels;
using DravaFen.Services;
using SymeBex.Converters;
using SymeBex.Settings;

namespace DravaFen.Tests.DravaFenSettings
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance keeps the files of different tests apart.
        /// </summary>
        private readonly DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "settings003-" + Guid.NewGuid()));

        // The timed service of one test goes on saving into the folder, so a delete may race it.
        public void Dispose()
        {
            // Retries up to twenty times, 50 ms apart. The filter lets the twenty-first
            // IOException through, so a lasting lock fails the test.
            for (var tries = 0; ; tries++)
                try { dir.Delete(true); return; }
                catch (IOException) when (tries < 20) { System.Threading.Thread.Sleep(50); }
        }

        /// <summary>
        /// A new FileInfo on each access, so a stale Exists from an earlier read is never reused.
        /// </summary>
        private FileInfo SettingsFile => new FileInfo(Path.Combine(dir.FullName, "settings.json"));

        [Fact]
        public async Task RegisteredSettingsAreSavedAndLoadedBackByTheTimedService()
        {
            var saving = new TimedSettingsService(TimeSpan.FromHours(1), new JSONFileCRUD(SettingsFile));
            var first = new ChannelNameVM(1) { ChannelName = "Bow camera" };
            var second = new ChannelNameVM(2) { ChannelName = "Stern camera" };
            saving.Register(first);
            saving.Register(second);
            saving.Save();

            var loading = new TimedSettingsService(TimeSpan.FromHours(1), new JSONFileCRUD(SettingsFile));
            var firstAgain = new ChannelNameVM(1);
            var secondAgain = new ChannelNameVM(2);
            var other = new ChannelNameVM(3);
            // This is the name a fresh id-3 object starts with. It must survive loading, because
            // nothing was saved for id 3.
            var defaultName = other.ChannelName;
            loading.Register(firstAgain);
            loading.Register(secondAgain);
            loading.Register(other);
            var loaded = false;
            loading.SettingsLoaded += (_, _) => loaded = true;
            await loading.LoadAsync();

            Assert.True(loaded);
            Assert.Equal("Bow camera", firstAgain.ChannelName);
            Assert.Equal("Stern camera", secondAgain.ChannelName);
            Assert.Equal(defaultName, other.ChannelName);
        }

        [Fact]
        public void TheTimedServiceSavesOnItsInterval()
        {
            var service = new TimedSettingsService(TimeSpan.FromMilliseconds(50), new JSONFileCRUD(SettingsFile));
            service.Register(new ChannelNameVM(1) { ChannelName = "Timed" });

            // The file is read once a round: the timer may be rewriting it at any moment.
            var text = string.Empty;
            var deadline = DateTime.Now.AddSeconds(10);
            while (!text.Contains("Timed") && DateTime.Now < deadline)
            {
                System.Threading.Thread.Sleep(50);
                // Refresh is needed because FileInfo caches Exists from when it was last read.
                SettingsFile.Refresh();
                text = SettingsFile.Exists ? File.ReadAllText(SettingsFile.FullName) : string.Empty;
            }

            Assert.Contains("Timed", text);
        }

        [Fact]
        public void AnUnreadableSettingsFileStopsTheTimedService()
        {
            File.WriteAllText(SettingsFile.FullName, "not json");

            // The constructor already reads the file, so bad text throws there.
            Assert.ThrowsAny<Exception>(() => new TimedSettingsService(TimeSpan.FromHours(1), new JSONFileCRUD(SettingsFile)));
        }

        [Theory]
        [InlineData(0d, "Auto")]
        [InlineData(29.97, "29.97")]
        public void StreamFrameRatesAreWrittenWithAutoForTheSourcesOwn(double frameRate, string text)
        {
            var converter = new AutoSettingConverter();

            // A frame rate of 0 is written as Auto, and 29.97 is written as its number in
            // invariant culture.
            Assert.Equal(text, converter.ConvertTo(null, CultureInfo.InvariantCulture, frameRate, typeof(string)));
        }

        [Fact]
        public void StreamResolutionsAreWrittenWithAutoForTheSourcesOwn()
        {
            TypeConverter converter = new AutoSettingConverter();

            // An empty size (0 by 0) is written as Auto, and others are written as width x height.
            Assert.Equal("Auto", converter.ConvertToInvariantString(Size.Empty));
            Assert.Equal("1920x1080", converter.ConvertToInvariantString(new Size(1920, 1080)));
        }
    }
}
