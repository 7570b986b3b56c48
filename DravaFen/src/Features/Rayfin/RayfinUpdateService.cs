/*
 * Decides whether a camera needs a new ROM and runs an external updater against it. File paths are
 * fixed relative to the application's base directory. The version check reads two REST endpoints
 * on the camera. The update first checks that the updater, the ROM and the IP are present and
 * valid. For legacy cameras it then tries to save the static network settings on the device over
 * ADB. Finally it runs the updater process on a background task and turns its exit code into an
 * exception or success.
 */
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Communicators;
using SoldeNia.Core.Models;
using SymeBex;
using SymeBex.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Update files are expected under the application folder, in SoldeNiaSoftwareUpdate\Rom and
    /// SoldeNiaSoftwareUpdate\RayfinUpdater.
    /// </summary>
    public static class RayfinUpdateService
    {
        static readonly string BaseAddress = AppDomain.CurrentDomain.BaseDirectory + "SoldeNiaSoftwareUpdate";
        static readonly string Rom = BaseAddress + "\\Rom\\update.zip";
        static readonly string Updater = BaseAddress + "\\RayfinUpdater\\RayfinUpdater.exe";

        public static async Task<bool> IsCameraOutOfDateAsync(string cameraIP, SoldeNiaVersion romToInstall)
        {
            // An unparsable address returns false without contacting the camera.
            return IPAddress.TryParse(cameraIP, out var ip)
                && await IsCameraOutOfDateAsync(ip, romToInstall);
        }

        public static async Task<bool> IsCameraOutOfDateAsync(IPAddress cameraIP, SoldeNiaVersion romToInstall)
        {
            // A null version, or 0.0.0.0.0, means there is nothing to install, so the camera is
            // not reported as out of date.
            if (romToInstall == null || romToInstall == null || romToInstall == new SoldeNiaVersion(0, 0, 0, 0, 0))
                return false;
            if (cameraIP == null)
                return false;
            // A camera reporting "DEVELOPMENT VERSION" is always treated as out of date, whatever
            // ROM is offered.
            var version = await RestHelper.RestGetAsync<string>(cameraIP, "app/version") == "DEVELOPMENT VERSION";//still using legacy indicator
            if (version)
            {
                return true;
            }
            SoldeNiaVersion.TryParse(await RestHelper.RestGetAsync<string>(cameraIP, "device/romversion"), out SoldeNiaVersion result);
            // Only a strictly newer ROM counts, so equal versions return false.
            return romToInstall.CompareTo(result) > 0;
        }


        public static async Task<bool> UpdateRayfinAsync(string cameraIP, bool isLegacy = false)
        {
            // All three preconditions are checked before anything is sent to the camera.
            if (!File.Exists(Updater))
                throw new ApplicationException("Camera updater not found");
            if (!File.Exists(Rom))
                throw new ApplicationException("Camera update not found");
            if (!IPAddress.TryParse(cameraIP, out IPAddress ip))
                throw new ApplicationException("Camera IP address was not valid");

            if (isLegacy)
            {
                var staticConfig = new Dictionary<string, string>();
                bool skipStatic = false;
                try
                {
                    // If the network settings cannot be read, the static-config step is skipped
                    // rather than failing the update.
                    staticConfig = await RestHelper.RestGetAsync<Dictionary<string, string>>(ip, "network/get");
                }
                catch (Exception) { skipStatic = true; }
                if (!skipStatic)
                    try
                    {
                        var configStr = JsonConvert.SerializeObject(staticConfig, Formatting.Indented);
                        // The config is only pushed when IsStatic is exactly "True". Single quotes
                        // are escaped for a single-quoted shell string, so it's becomes 'it'\''s'.
                        if (staticConfig.TryGetValue("IsStatic", out string st) && st == "True")
                            ADB.Shell("echo '" + configStr.Replace("'", "'\\''") + "' > /data/local/tmp/staticConfig.json", ip);
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("Could not push update to camera.\n" + ex?.ToString());
                    }
            }

            await Task.Run(() =>
            {
                try
                {
                    // Both paths are quoted for spaces. The camera IP follows the ROM path as a
                    // second argument.
                    int result = SystemCommandHelper.RunProcessHiddenAndWait("\"" + Updater + "\"", "\"" + Rom + "\" " + cameraIP);
                    // Exit codes 1, 2 and 3 map to specific errors; any other code is treated as
                    // success.
                    if (result == 1)
                        throw new ApplicationException("There was an error updating the camera.\n");
                    if (result == 2)
                        throw new ApplicationException("Update package not found\n");
                    if (result == 3)
                        throw new ApplicationException("Invalid license found on camera. Please contact support@camera-vendor.example\n");
                }
                catch (Exception ex)
                {
                    // This handler also catches the exit-code exceptions above, so every failure
                    // surfaces with the "Unknown error" prefix plus the inner message.
                    throw new ApplicationException("Unknown error updating camera.\n" + ex.Message);
                }
            });

            // Reaching this line means success; every failure path throws instead of returning
            // false.
            return true;
        }
    }
}
