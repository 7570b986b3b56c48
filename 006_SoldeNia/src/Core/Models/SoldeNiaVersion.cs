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
            @"^\s*v?(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:[\s-]?([A-Za-z][A-Za-z_]*)(?:\.?(\d+))?)?\s*$");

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
        /// Reads a whole version text. Text with no channel word is a production build; a channel
        /// word names the environment ("beta", "Develop", "uat" ...), and a word that names none
        /// gives Unknown. Fails, with a null version, on text that is not a version alone.
        /// </summary>
        public static bool TryParse(string text, out SoldeNiaVersion version)
        {
            version = null;
            if (string.IsNullOrEmpty(text)) return false;

            var match = Pattern.Match(text);
            if (!match.Success) return false;

            var environment = DeploymentEnvironments.Production;
            if (match.Groups[5].Success && !Enum.TryParse(match.Groups[5].Value, true, out environment))
                environment = DeploymentEnvironments.Unknown;

            version = new SoldeNiaVersion(
                Number(match.Groups[1]), Number(match.Groups[2]), Number(match.Groups[3]), Number(match.Groups[4]),
                environment, Number(match.Groups[6]));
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
