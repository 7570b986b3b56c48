/*
 * Checks that SoftwarePackage reads versions out of names through its pattern and marks itself
 * obsolete only when the latest version is above the installed one.
 */
using SoldeNia.Core.Desktop.Models;
using System;

namespace DravaFen.Tests.Installer
{
    public class SoftwarePackageTests
    {
        [Fact]
        public void InstallerPackageIsObsoleteOnlyWhenTheInstalledVersionIsLower()
        {
            var package = new SoftwarePackage("Viewer", @"Viewer[_-]v?(\d+(?:\.\d+)+)", "ftp://localhost/viewer");
            package.UpdateVersion("Viewer_1.4.2");
            package.UpdateLatestVersion("Viewer-v1.10.0.exe");
            // Worked case: 1.10.0 against 1.4.2 compares part by part, and 10 > 4, so it counts as
            // newer even though it sorts lower as text.
            Assert.Equal((new Version(1, 10, 0), true, true), (package.LatestVersion, package.Obsolete, package.HasStatus));

            package.UpdateLatestVersion("Viewer_1.4.2");
            Assert.False(package.Obsolete);

            package.UpdateVersion("garbage");
            // A name the pattern does not match sets the version to 0.0.
            Assert.Equal(new Version(0, 0), package.Version);
            Assert.Throws<ArgumentException>(() => new SoftwarePackage("", "x", "y"));
        }
    }
}
