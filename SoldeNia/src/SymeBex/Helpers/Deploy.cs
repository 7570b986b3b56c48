using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using SoldeNia.Core.Models;
using SymeBex.Enums;

namespace SymeBex.Helpers
{
    /// <summary>
    /// Tells which release channel the running program was built for, from the product version of
    /// its entry assembly ("7.15.0.3-beta" is Beta, "7.15.0.3" is Production); any build metadata
    /// after "+" is left out.
    /// </summary>
    public static class Deploy
    {
        public static DeploymentEnvironments GetDeploymentEnvironment()
        {
            var entry = Assembly.GetEntryAssembly();
            if (entry == null || string.IsNullOrEmpty(entry.Location)) return DeploymentEnvironments.Unknown;

            var productVersion = FileVersionInfo.GetVersionInfo(entry.Location).ProductVersion ?? string.Empty;
            var version = Regex.Match(productVersion, @"\d+\.\d+(?:\.\d+){0,2}(?:[\s-]?[A-Za-z][A-Za-z_]*(?:\.?\d+)?)?");
            return version.Success && SoldeNiaVersion.TryParse(version.Value, out var parsed)
                ? parsed.Environment
                : DeploymentEnvironments.Unknown;
        }
    }
}
