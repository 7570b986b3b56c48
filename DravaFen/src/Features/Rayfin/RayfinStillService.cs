/*
 * Captures a still image through the camera's REST API and returns the image stream with a flag
 * that says whether capture metadata was sent. TakePictureAsync decides from the device's reported
 * version. Devices at 4.7.0 or later get a POST carrying a JSON map of GPS, subject distance and
 * timestamp values taken from ExifService tags. Older devices, or versions that do not parse, get
 * a plain GET on the same endpoint. Both paths hand the response body back as a stream.
 */
using ExifLibrary;
using SoldeNia.Core.Models;
using DravaFen.API.Interfaces;
using DravaFen.Services;
using SymeBex.Converters;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    public class RayfinStillService : IAsyncPictureTaker
    {
        private readonly RestHelper restHelper;
        private readonly ExifService exifService;
        private readonly SystemInfoVM cameraDevice;

        public RayfinStillService(RestHelper restHelper, ExifService exifService, SystemInfoVM cameraDevice)
        {
            this.restHelper = restHelper;
            this.exifService = exifService;
            this.cameraDevice = cameraDevice;
        }

        public async Task<(Stream, bool)> TakePictureAsync()
        {
            bool isValid = false;

            // Version takes precedence, and RomVersion is read only when Version does not parse.
            // If neither parses, isValid stays false and the capture goes without metadata. The
            // 4.7.0 threshold is built with the parsed value's own Environment, so both sides of
            // the comparison share it.
            if (SoldeNiaVersion.TryParse(cameraDevice.Version, out var parsedVersion))
            {
                isValid = parsedVersion >= new SoldeNiaVersion(4, 7, 0, parsedVersion.Environment);
            }
            else if (SoldeNiaVersion.TryParse(cameraDevice.RomVersion, out var parsedRomversion))
            {
                isValid = parsedRomversion >= new SoldeNiaVersion(4, 7, 0, parsedRomversion.Environment);
            }

            if (isValid)
            {
                var pictureStreamWithExif = await TakePictureWithExifAsync();
                return (pictureStreamWithExif, true);
            }
            else
            {
                var pictureStreamWithoutExif = await TakePictureWithoutExifAsync();
                return (pictureStreamWithoutExif, false);
            }
        }

        private async Task<Stream> TakePictureWithoutExifAsync()
        {
            var response = await restHelper.RestGetResponseAsync("still/takeandget", 10000);
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// A tag is added only when it is present and has the exact runtime type expected. Anything
        /// else is skipped, so the capture still happens. Keys are the ExifTag enum names.
        /// </summary>
        private async Task<Stream> TakePictureWithExifAsync()
        {
            Dictionary<string, string> exifDictionary = new();

            // The pattern checks prove the tuple holds (uint, uint, float), which makes the cast
            // below succeed. Degrees and minutes go as whole rationals and seconds as millionths.
            // For example, (59, 26, 12.5f) becomes "59/1,26/1,12500000/1000000," with a trailing
            // comma.
            if (exifService.Tags.ContainsKey(ExifTag.GPSLatitude) && exifService.Tags[ExifTag.GPSLatitude] is ITuple tupleFormatLatitude && tupleFormatLatitude.Length == 3 &&
               tupleFormatLatitude[0] is uint intFormatLatitude0 && tupleFormatLatitude[1] is uint intFormatLatitude1 && tupleFormatLatitude[2] is float intFormatLatitude2)
            {
                var formattedLatitude = ((uint, uint, float))exifService.Tags[ExifTag.GPSLatitude];
                exifDictionary.Add(ExifTag.GPSLatitude.ToString(), $"{formattedLatitude.Item1}/1,{formattedLatitude.Item2}/1,{(int)Math.Round(formattedLatitude.Item3 * 1E6f)}/1000000,");
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSLatitudeRef) && exifService.Tags[ExifTag.GPSLatitudeRef] is string gpsLatitudeRef)
            {
                exifDictionary.Add(ExifTag.GPSLatitudeRef.ToString(), gpsLatitudeRef);
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSLongitude) && exifService.Tags[ExifTag.GPSLongitude] is ITuple tupleFormatLongitude && tupleFormatLongitude.Length == 3 &&
               tupleFormatLongitude[0] is uint intFormatLongitude0 && tupleFormatLongitude[1] is uint intFormatLongitude1 && tupleFormatLongitude[2] is float intFormatLongitude2)
            {
                var formattedLongitude = ((uint, uint, float))exifService.Tags[ExifTag.GPSLongitude];
                exifDictionary.Add(ExifTag.GPSLongitude.ToString(), $"{formattedLongitude.Item1}/1,{formattedLongitude.Item2}/1,{(int)Math.Round(formattedLongitude.Item3 * 1E6f)}/1000000,");
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSLongitudeRef) && exifService.Tags[ExifTag.GPSLongitudeRef] is string gpsLongitudeRef)
            {
                exifDictionary.Add(ExifTag.GPSLongitudeRef.ToString(), gpsLongitudeRef);
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSAltitude) && exifService.Tags[ExifTag.GPSAltitude] is double gpsAltitude)
            {
                // Invariant formatting keeps a dot as the decimal separator, so 12.5 becomes
                // "12.5/1" in any culture.
                exifDictionary.Add(ExifTag.GPSAltitude.ToString(), FormattableString.Invariant($"{gpsAltitude}/1"));
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSAltitudeRef) && exifService.Tags[ExifTag.GPSAltitudeRef] is string gpsAltitudeRef)
            {
                exifDictionary.Add(ExifTag.GPSAltitudeRef.ToString(), gpsAltitudeRef);
            }

            if (exifService.Tags.ContainsKey(ExifTag.SubjectDistance) && exifService.Tags[ExifTag.SubjectDistance] is double subjectDistance)
            {
                // Sent as a bare number formatted with the current culture, with no denominator.
                exifDictionary.Add(ExifTag.SubjectDistance.ToString(), $"{subjectDistance}");
            }

            // Local time in the colon-separated layout that EXIF uses for date fields. The same
            // value stamps all three date tags, so they agree.
            var dateString = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss");

            exifDictionary.Add(ExifTag.DateTime.ToString(), dateString);
            exifDictionary.Add(ExifTag.DateTimeDigitized.ToString(), dateString);
            exifDictionary.Add(ExifTag.DateTimeOriginal.ToString(), dateString);

            // The whole map is serialized as one flat JSON object of string values.
            var content = new StringContent(JsonSerializer.Serialize(exifDictionary));

            var response = await restHelper.RestPostAsync("still/takeandget", content, 10000);
            return await response.Content.ReadAsStreamAsync();
        }
    }
}
