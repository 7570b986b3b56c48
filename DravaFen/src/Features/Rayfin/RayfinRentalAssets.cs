/*
 * Keeps the list of five-digit serials of licensed cameras. Serials are fetched through
 * StreamFunctionsService, saved encrypted to Settings\rayfinsList.json and loaded into memory.
 * IsRayfinLicensed reads the in-memory list, so LoadLicensedRayfins or UpdateLicensedRayfins must
 * run before it while the rental-only SKU is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SoldeNia.Core.Models;
using DravaFen.Services;
using SymeBex.Security;

namespace DravaFen.Features.Rayfin
{
    public class RayfinRentalAssets
    {
        /// <summary>
        /// Resolved once per instance under the application base directory.
        /// </summary>
        private readonly System.IO.FileInfo rentalsFile = new System.IO.FileInfo(Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\").FullName, "rayfinsList.json"));

        private readonly StreamFunctionsService streamFunctionsService;

        private List<string> rayfinsList;

        public RayfinRentalAssets(StreamFunctionsService streamFunctionsService)
        {
            this.streamFunctionsService = streamFunctionsService;
        }

        /// <summary>
        /// When rental-only mode is on, a name without "#" plus five digits is never licensed.
        /// </summary>
        public bool IsRayfinLicensed(string cameraName)
        {
            if (!SKUService.AllowOnlyRentalAssets)
            {
                // Full version, no restrictions
                return true;
            }

            // Extract the 5 digit serial number using regex
            var regex = new Regex(@"#(\d{5})");
            var match = regex.Match(cameraName);
            if (!match.Success)
                return false;

            var detectedSerialNumber = match.Groups[1].Value; // This is the detected serial number from the camera name

            // Check if the camera Serial Number is in the rentals list
            var rentallist = rayfinsList;

            // Matching is by substring, so a stored entry containing the detected digits anywhere
            // counts.
            if (rentallist.Any(r => r.Contains(detectedSerialNumber)))
            {
                return true;
            }

            return false;
        }

        public async Task UpdateLicensedRayfins()
        {
            try
            {
                var response = await streamFunctionsService.ExecuteFunction<IEnumerable<RentalAssets>>("rentalassets/list");

                // An empty reply leaves the saved file untouched, so the previous list stays in
                // force.
                if (response.Any())
                {
                    var serialNumbers = new List<string>();

                    foreach (var rental in response)
                    {
                        // Get only the numbers from the serial number string
                        var regex = new Regex(@"\d{5}");
                        // Only the first five-digit run is kept, e.g. "SN 0012345" gives "00123";
                        // entries without one are skipped.
                        var match = regex.Match(rental.SerialNumber);

                        if (match.Success)
                        {
                            string number = match.Value;

                            serialNumbers.Add($"{number}");
                        }
                    }

                    SymeBex.Security.Encryption.SaveEncryptedText(rentalsFile.FullName, Newtonsoft.Json.JsonConvert.SerializeObject(serialNumbers));
                }
            }
            catch
            {
                // Log the error
                System.Diagnostics.EventLog.WriteEntry("SoldeNia Rayfin", $"Failed to retrieve rental assets. Computer may be offline.", System.Diagnostics.EventLogEntryType.Warning);

            }
            // Runs even after a failed fetch, so the last saved list is used when offline.
            await LoadLicensedRayfins();

        }

        public async Task LoadLicensedRayfins()
        {
            // A missing file gives an empty list; the read below then fails and the catch keeps
            // the list empty.
            if (!rentalsFile.Exists)
            {
                rayfinsList = new List<string>();
            }
            try
            {
                // A file that cannot be decrypted or parsed also yields an empty list instead of
                // an exception.
                rayfinsList = JsonConvert.DeserializeObject<List<string>>(Encryption.LoadEncryptedText(rentalsFile.FullName));
            }
            catch
            {
                rayfinsList = new List<string>();
            }
        }

    }
}
