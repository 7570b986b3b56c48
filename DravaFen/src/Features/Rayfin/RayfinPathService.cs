/*
 * Checks whether the recording or still path held in the loaded file settings may be used. Only a
 * path that starts with two backslashes but fails UNC validation is rejected.
 */
using DravaFen.API;
using SoldeNia.Standard.Helpers;
using DravaFen.Models;
using System;

namespace DravaFen.Features.Rayfin
{
    public class RayfinPathService
    {
        private readonly RayfinFileService rayfinfile;

        public RayfinPathService(RayfinFileService rayfinfile)
        {
            this.rayfinfile = rayfinfile;
        }

        public bool IsPathValid(string operation, out string errorMessage)
        {
            errorMessage = string.Empty;

            // Settings are reloaded on every call, so the check sees the current directory and
            // file name.
            rayfinfile.LoadSettings();
            var fullpath = string.Empty;
            try
            {
                // Any other operation leaves the path empty, which passes the checks below and
                // returns true.
                if (operation == "Recording")
                {
                    fullpath = $"{rayfinfile.RecordingDirectory}/{rayfinfile.RecordingFilename}";
                }
                else if (operation == "Still")
                {
                    fullpath = $"{rayfinfile.StillDirectory}/{rayfinfile.StillFilename}";
                }
            }
            catch (Exception ex)
            {
                // The method continues after this, so a caller can get true together with this
                // non-empty message.
                errorMessage = $"File path from the Rayfin is invalid: {ex}";
            }

            if (Paths.IsValidUNCPath(fullpath, out string result))
            {
                // It's a valid UNC path
                return true;
            }
            else if (fullpath.StartsWith("\\\\"))
            {
                // Invalid UNC path, do not allow
                errorMessage = $"Invalid UNC path: {fullpath}\nPlease check the path and try again.";
                return false;
            }

            return true;
        }
    }
}
