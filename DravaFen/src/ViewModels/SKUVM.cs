/*
 * Works out once, at construction, how this edition presents itself: how many channels it may use,
 * its layout, title, manual file, edge streaming option and shown version. When
 * SKUService.UseCodeMeter is set, the channel count and edge streaming come from LicenseService's
 * valid licenses, and the one with the most channels is selected; otherwise SKUService values are
 * used. A numeric command-line argument can then only lower the channel count. The version is
 * parsed from the entry assembly's product version. All results are exposed as observable
 * properties.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight;
using SoldeNia.Core.Models;
using DravaFen.Services;
using SymeBex.Enums;

namespace DravaFen.ViewModels
{
    public class SKUVM : ObservableObject
    {
        bool allowEdgeStreaming;
        bool allowEdgeInput;
        bool isValidLaunchCode;
        string applicationTitle;
        string applicationIdentity;
        SoldeNiaVersion version = new SoldeNiaVersion(0, 0, 0, default(DeploymentEnvironments), 0);
        string displayVersion;
        string layout;
        string manualFilename;
        int numberOfChannels;

        public SKUVM(LicenseService licenseService)
        {
            // Element 0 is normally the program path, which is why hasArguments below needs more
            // than one element.
            var args = Environment.GetCommandLineArgs();

            if (SKUService.UseCodeMeter)
            {
                // With licensing on but no valid license, construction stops here with zero
                // channels, leaving layout, title, manual, launch code flag and version at their
                // defaults.
                if (!licenseService.ValidLicenses.Any())
                {
                    NumberOfChannels = 0;
                    return;
                }

                // Sorting ascending and taking Last picks the license with the most channels;
                // among ties, the stable sort makes it the last one in the original order.
                licenseService.SelectLicense(
                    licenseService.ValidLicenses.OrderBy(l => l.NumberOfChannels)
                        .Last());

                // Only logs to the Windows event log when the selected license's product code is
                // not in SKUService.CodemeterProductCode; startup continues with that license.
                if (!SKUService.CodemeterProductCode.Contains(licenseService.SelectedLicense.ProductCode))
                {
                    var sourceName = SKUService.ApplicationTitle + ":Codemeter";
                    EventLog.WriteEntry(sourceName,
                        $"Encountered a weird situation with licenses. Here are the valid licenses {string.Join("\n", licenseService.ValidLicenses.Select(l => l.ToString()))} \n...but the selected license is this:{licenseService.SelectedLicense}",
                        EventLogEntryType.Error);
                }

                // Takes the larger count, e.g. 4 SKU inputs and an 8-channel license give 8.
                NumberOfChannels = Math.Max(SKUService.NumberOfInputs, licenseService.SelectedLicense.NumberOfChannels);
            }
            else
            {
                NumberOfChannels = SKUService.NumberOfInputs;
            }




            var hasArguments = args.Length > 1;
            // Without licensing any launch counts as valid; with licensing at least one argument
            // is required.
            IsValidLaunchCode = !SKUService.UseCodeMeter || hasArguments;


            if (hasArguments)
            {
                var argNumberOfChannels = 1;
                // TryParse writes the captured variable for each argument tried, but
                // FirstOrDefault stops at the first integer, so the variable ends holding that
                // argument's value.
                var launchCodeStringWithValue = args.FirstOrDefault(a => int.TryParse(a, out argNumberOfChannels));
                if (launchCodeStringWithValue != null)
                {
                    // The argument can only lower the count and is raised to at least 1: with 8
                    // channels, "4" gives 4, "0" gives 1 and "16" stays 8.
                    NumberOfChannels = Math.Min(NumberOfChannels, Math.Max(argNumberOfChannels, 1));
                }
            }


            // If no license is selected at this point, the situation is logged and the first valid
            // license is selected.
            if (SKUService.UseCodeMeter && licenseService.ValidLicenses.Any() && licenseService.SelectedLicense == null)
            {
                EventLog.WriteEntry(SKUService.ApplicationTitle + ":Codemeter",
                    $"No License Selected\nValid Licenses Found:{licenseService.ValidLicenses.Count()}",
                    EventLogEntryType.Error);

                licenseService.SelectLicense(licenseService.ValidLicenses.First());
            }

            // One channel gets the SCI layout and any other count Priority, unless
            // SKUService.Layout names a layout, which then wins.
            Layout = NumberOfChannels == 1 ? "SCI" : "Priority";

            if (!string.IsNullOrEmpty(SKUService.Layout))
            {
                Layout = SKUService.Layout;
            }



            ApplicationTitle = SKUService.ApplicationTitle;
            // Titles containing DVR+O get an " SCI" suffix when the SCI layout applies.
            if (ApplicationTitle.Contains("DVR+O"))
            {
                ApplicationTitle = ApplicationTitle + (Layout == "SCI" ? " SCI" : string.Empty);
            }

            if (SKUService.UseCodeMeter)
            {
                // Edge streaming is on only with licensing enabled, ShowEdgeDefault set and at
                // least one valid license allowing it; null entries count as not allowing it.
                AllowEdgeStreaming = SKUService.ShowEdgeDefault
                    ? licenseService.ValidLicenses.Any(l => l?.AllowEdgeStreaming ?? false)
                    : false;
            }
            else
            {
                AllowEdgeStreaming = false;
            }



            if (SKUService.ApplicationAbbrev == "DVR+O")
            {
                ManualFilename = Layout == "SCI" ? "SCI Manual.pdf" : SKUService.ManualFilename;
            }
            else
            {
                ManualFilename = SKUService.ManualFilename;
            }

            var version = Regex.Match(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion, @"(?:.*\s)?v?(([0-9]+)\.([0-9]+)(?:\.([0-9]+))?(?:\.([0-9]+))?((?:[\s-]?)([a-zA-Z0-9\.]+))?)(\+([a-zA-Z0-9\.]+)(?:\.(\d+))?)?");
            // Stays "0" when the product version does not match the pattern.
            DisplayVersion = "0";
            if (version.Success)
            {
                SoldeNiaVersion.TryParse(version.Groups[1].Value, out var parsedVersion);
                Version = parsedVersion;

                if (parsedVersion.Environment == DeploymentEnvironments.Production)
                {
                    DisplayVersion = $"{version.Groups[2]}.{version.Groups[3]}.{version.Groups[4]}";
                }
                else
                {
                    DisplayVersion = $"{version.Groups[2]}.{version.Groups[3]}.{version.Groups[4]}.{version.Groups[5]}";

                    if (parsedVersion.Environment == DeploymentEnvironments.Development)
                    {
                        ApplicationTitle += " (Beta)";
                    }
                }
            }
            // Uses the final title, including any SCI or Beta suffix, so the identity differs per
            // layout and environment.
            ApplicationIdentity = $"{ApplicationTitle}-" + Version;
        }

        int EvaluateLaunchCode(string arg)
        {
            IsValidLaunchCode = false;
            if (string.IsNullOrEmpty(arg))
            {
                return 0;
            }

            var regex = Regex.Match(arg, @"(\w+)(?:,(\d+))?");
            if (!regex.Success)
            {
                return 0;
            }

            var codemeterResponse = regex.Groups[1].Value;
            if (codemeterResponse.Length != 10)
            {
                return 0;
            }

            if (codemeterResponse[0] == 'L' && 
                codemeterResponse[1] == 'a' && 
                codemeterResponse[2] == 'u' && 
                codemeterResponse[3] == 'n' && 
                codemeterResponse[4] == 'c' && 
                codemeterResponse[5] == 'h' && 
                codemeterResponse[6] == 'C' && 
                codemeterResponse[7] == 'o' && 
                codemeterResponse[8] == 'd' &&
                codemeterResponse[9] == 'e')
            {
                IsValidLaunchCode = true;
                if (int.TryParse(regex.Groups[2].Value, out var value))
                {
                    return value;
                }

                return 0;
            }

            return 0;
        }






        public bool AllowEdgeStreaming
        {
            get => allowEdgeStreaming;
            set => Set(ref allowEdgeStreaming, value);
        }

        public bool IsValidLaunchCode
        {
            get => isValidLaunchCode;
            set => Set(ref isValidLaunchCode, value);
        }

        public string ApplicationTitle
        {
            get => applicationTitle;
            set => Set(ref applicationTitle, value);
        }

        public string ApplicationIdentity
        {
            get => applicationIdentity;
            set => Set(ref applicationIdentity, value);
        }

        /// <summary>
        /// Private setters mark values fixed by the constructor; the public ones can still be
        /// changed by bindings or callers.
        /// </summary>
        public string DisplayVersion
        {
            get => displayVersion;
            private set => Set(ref displayVersion, value);
        }

        public string Layout
        {
            get => layout;
            set => Set(ref layout, value);
        }

        public string ManualFilename
        {
            get => manualFilename;
            private set => Set(ref manualFilename, value);
        }

        public int NumberOfChannels
        {
            get => numberOfChannels;
            set => Set(ref numberOfChannels, value);
        }

        public SoldeNiaVersion Version
        {
            get => version;
            private set => Set(ref version, value);
        }
    }
}
