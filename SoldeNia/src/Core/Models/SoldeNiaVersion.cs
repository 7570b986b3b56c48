using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SymeBex.Enums;

namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A version of a build: Major.Minor.Revision.Build, the release channel it belongs to and the
    /// number of its pre-release, written as "7.15.0.3" for a production build and
    /// "7.15.0.3-beta" or "7.15.0.3-beta.2" for the others. Versions compare and equal by their
    /// four numbers only.
    /// </summary>
    public class SoldeNiaVersion : IComparable<SoldeNiaVersion>, IEquatable<SoldeNiaVersion>
    {
        private static readonly Regex Pattern = new Regex(
            @"^\s*v?(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:[\s-]?([A-Za-z0-9_\.]+))?\s*$");
        private static readonly Regex Suffix = new Regex(@"^([A-Za-z_]*)\D*(\d+)?");

        public SoldeNiaVersion(int major, int minor, int revision, DeploymentEnvironments environment, int build = 0)
            : this(major, minor, revision, build, environment, 0)
        {
        }

        public SoldeNiaVersion(int major, int minor, int revision, int build, DeploymentEnvironments environment, int preRelease)
        {
            Major = major;
            Minor = minor;
            Revision = revision;
            Build = build;
            Environment = environment;
            PreRelease = preRelease;
        }

        public int Major { get; }

        public int Minor { get; }

        public int Revision { get; }

        public int Build { get; }

        public DeploymentEnvironments Environment { get; }

        public int PreRelease { get; }

        /// <summary>
        /// Reads a whole version text. Text with no suffix is a production build; the word that
        /// opens a suffix names the environment ("beta", "Develop", "uat" ...), a suffix without
        /// one that does gives Unknown, and the first number in the suffix is the pre-release.
        /// Fails, with a null version, on text that is not a version alone.
        /// </summary>
        public static bool TryParse(string text, out SoldeNiaVersion version)
        {
            version = null;
            if (string.IsNullOrEmpty(text)) return false;

            var match = Pattern.Match(text);
            if (!match.Success) return false;

            var environment = DeploymentEnvironments.Production;
            var preRelease = 0;
            if (match.Groups[5].Success)
            {
                var suffix = Suffix.Match(match.Groups[5].Value);
                if (suffix.Groups[1].Length == 0 || !Enum.TryParse(suffix.Groups[1].Value, true, out environment))
                    environment = DeploymentEnvironments.Unknown;
                preRelease = Number(suffix.Groups[2]);
            }

            version = new SoldeNiaVersion(
                Number(match.Groups[1]), Number(match.Groups[2]), Number(match.Groups[3]), Number(match.Groups[4]),
                environment, preRelease);
            return true;
        }

        public int CompareTo(SoldeNiaVersion other)
        {
            if (other is null) return 1;
            var result = Major.CompareTo(other.Major);
            if (result == 0) result = Minor.CompareTo(other.Minor);
            if (result == 0) result = Revision.CompareTo(other.Revision);
            if (result == 0) result = Build.CompareTo(other.Build);
            return result;
        }

        public bool Equals(SoldeNiaVersion other) => other is not null && CompareTo(other) == 0;

        public override bool Equals(object obj) => Equals(obj as SoldeNiaVersion);

        public override int GetHashCode() => HashCode.Combine(Major, Minor, Revision, Build);

        public override string ToString()
        {
            var text = $"{Major}.{Minor}.{Revision}.{Build}";
            if (Environment == DeploymentEnvironments.Production) return text;
            text += "-" + Environment.ToString().ToLowerInvariant();
            return PreRelease == 0 ? text : text + "." + PreRelease.ToString(CultureInfo.InvariantCulture);
        }

        public static bool operator ==(SoldeNiaVersion left, SoldeNiaVersion right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(SoldeNiaVersion left, SoldeNiaVersion right) => !(left == right);

        public static bool operator >(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) > 0;

        public static bool operator <(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) < 0;

        public static bool operator >=(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) >= 0;

        public static bool operator <=(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) <= 0;

        private static int Compare(SoldeNiaVersion left, SoldeNiaVersion right) => left is null ? (right is null ? 0 : -1) : left.CompareTo(right);

        private static int Number(Group group) => group.Success ? int.Parse(group.Value, CultureInfo.InvariantCulture) : 0;
    }
}
