/*
 * Tests the update service with no download server reachable, and how each release channel maps to
 * a container name. It also covers choosing the latest installer from files in a temporary
 * directory, and parsing, formatting and comparing SoldeNiaVersion. xUnit creates a new instance
 * of the class for each test, so every test gets its own guid-named directory. Dispose deletes
 * that directory recursively.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SoldeNia.Core.Models;
using DravaFen.Helpers;
using DravaFen.Services;
using SymeBex.Enums;

namespace DravaFen.Tests.Start
{
    public class UpdateTests : IDisposable
    {
        private readonly DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid()));

        public void Dispose() => dir.Delete(true);

        [Fact]
        public async Task WithoutTheDownloadServerNoUpdateIsOfferedAndNoVersionKnown()
        {
            var container = SKUService.Container + EnvironmentHelpers.ContainerSuffix(DeploymentEnvironments.Production);
            // With no download server, the queries below return false or null instead of throwing,
            // and IsChecking is false once they finish.
            var updates = new UpdateService(container, "7.15.0.3", null, DeploymentEnvironments.Production, null);

            Assert.False(await updates.IsUpdateAvailableAsync());
            Assert.False(await updates.IsUpdateAvailableAsync(new DateTime(2030, 1, 1)));
            Assert.Null(await updates.GetLatestVersionAsync());
            Assert.False(updates.IsChecking);
        }

        [Theory]
        [InlineData(DeploymentEnvironments.Production, "dvro")]
        [InlineData(DeploymentEnvironments.Preview, "dvro-beta")]
        [InlineData(DeploymentEnvironments.Staging, "dvro-release")]
        [InlineData(DeploymentEnvironments.Develop, "dvro-develop")]
        public void EachReleaseChannelLooksInItsOwnDownloadContainer(DeploymentEnvironments environment, string container)
        {
            // The container name is SKUService.Container followed by the environment's suffix, and
            // each row gives the expected name for one environment.
            Assert.Equal(container, SKUService.Container + EnvironmentHelpers.ContainerSuffix(environment));
        }

        [Fact]
        public void TheInstallerWithTheHighestVersionIsTheLatest()
        {
            var files = new[]
            {
                Installer("DravaFen-7.9.0.12.msi"),
                Installer("DravaFen-7.15.0.1.msi"),
                Installer("DravaFen-7.15.0.0.msi"),
            };

            Assert.Equal("DravaFen-7.15.0.1.msi", UpdateService.GetLatestVersion(files).Name);
        }

        [Fact]
        public void WithoutVersionsInTheNamesTheNewestInstallerIsTheLatest()
        {
            var older = Installer("setup-a.msi");
            // Moving the older file's creation time back gives the two version-less installers
            // different creation times. Without a version in the name, the choice falls to the
            // newer file.
            older.CreationTime = new DateTime(2020, 1, 1);
            var newer = Installer("setup-b.msi");

            Assert.Equal("setup-b.msi", UpdateService.GetLatestVersion(new[] { older, newer }).Name);
        }

        [Theory]
        [InlineData("7.15.0.3", DeploymentEnvironments.Production, "7.15.0.3")]
        [InlineData("7.15.0.3-beta", DeploymentEnvironments.Beta, "7.15.0.3-beta")]
        [InlineData("v7.15-develop.2", DeploymentEnvironments.Develop, "7.15.0.0-develop.2")]
        [InlineData("7.15.0.3 nightly", DeploymentEnvironments.Unknown, "7.15.0.3-unknown")]
        public void VersionsAreReadWithTheirReleaseChannel(string text, DeploymentEnvironments environment, string written)
        {
            Assert.True(SoldeNiaVersion.TryParse(text, out var version));

            Assert.Equal(environment, version.Environment);
            Assert.Equal(written, version.ToString());
            // Parsing the written form again gives an equal version, so ToString and TryParse
            // round-trip.
            Assert.True(SoldeNiaVersion.TryParse(version.ToString(), out var again));
            Assert.Equal(version, again);
        }

        [Fact]
        public void VersionsCompareByTheirNumbersOnly()
        {
            SoldeNiaVersion.TryParse("7.15.0.3", out var release);
            SoldeNiaVersion.TryParse("7.15.0.3-beta", out var beta);
            SoldeNiaVersion.TryParse("7.9.1.0", out var older);

            // A release and a beta with the same numbers are equal, so the environment takes no
            // part in comparisons.
            Assert.True(release == beta);
            Assert.True(older < release);
            Assert.True(release >= older);
            Assert.False(older >= release);
            Assert.True(new SoldeNiaVersion(0, 0, 0, 0, 0) == new SoldeNiaVersion(0, 0, 0, DeploymentEnvironments.Unknown));
            // A file name with a prefix and an extension does not parse, and the out value is null
            // on failure.
            Assert.False(SoldeNiaVersion.TryParse("DravaFen-7.15.0.3.msi", out var none));
            Assert.Null(none);
        }

        private FileInfo Installer(string name)
        {
            var file = new FileInfo(Path.Combine(dir.FullName, name));
            // Writing an empty file makes the FileInfo refer to a real file with a creation time,
            // which the later-installer test relies on.
            File.WriteAllText(file.FullName, string.Empty);
            return file;
        }
    }
}
