/*
 * Takes a still on the camera through its REST API and returns the thumbnail stream, plus a flag
 * saying whether EXIF tags were sent. TakePictureAsync picks the capture route from the camera's
 * parsed version. It then reads the reply as a file id and downloads that file's thumbnail. On the
 * EXIF route, GPS, altitude, subject-distance and time tags are copied from the shared exifService
 * tag table into a JSON body. Two known error replies come back as a text stream flagged false
 * instead of an image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ExifLibrary;
using SoldeNia.Core.Models;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Rayfin
{
    public class RayfinInternalStillService : DravaFen.API.Interfaces.IAsyncPictureTaker
    {

        private readonly RestHelper restHelper;
        private readonly DravaFen.Services.ExifService exifService;
        private readonly SystemInfoVM cameraDevice;
        public RayfinInternalStillService(RestHelper restHelper, DravaFen.Services.ExifService exifService, SystemInfoVM cameraDevice)
        {
            this.restHelper = restHelper;
            this.exifService = exifService;
            this.cameraDevice = cameraDevice;
        }

        /// <summary>
        /// The bool in the result is false on the known-error path, and otherwise true only when
        /// the EXIF capture route was used.
        /// </summary>
        public async Task<(Stream, bool)> TakePictureAsync()
        {
            // Check if supported realtime exif

            bool supportsExif = false;
            
            // The Version string is tried first and RomVersion only when Version does not parse;
            // if neither parses, the plain capture route is used.
            if (SoldeNiaVersion.TryParse(cameraDevice.Version, out var camversion))
            {
                // The 4.7.0 threshold reuses the parsed version's own Environment value, with 0 as
                // the last part.
                supportsExif = camversion >= new SoldeNiaVersion(4, 7, 0, camversion.Environment, 0);
            }
            else
            {
                // Try RomVersion
                if (SoldeNiaVersion.TryParse(cameraDevice.RomVersion, out var romversion))
                {
                    supportsExif = romversion >= new SoldeNiaVersion(4, 7, 0, romversion.Environment, 0);
                }
            }

            var hasExif = false;
            HttpResponseMessage response;
            if (supportsExif)
            {
                response = await TakePictureWithExifAsync();
                // The flag follows the route chosen, not whether the capture reply succeeded.
                hasExif = true;
            }
            else
            {
                response = await TakePictureWithoutExifAsync();
            }

            // The reply body is the new file's id, possibly wrapped in double quotes, which are
            // stripped below.
            var fileId = await response.Content.ReadAsStringAsync();

            // Check for known error responses
            if (fileId.Contains("Storage is full. Cannot take any more stills") || fileId.Contains("You cannot take a still while recording 4K"))
            {
                // The error text, with its quotes trimmed, is wrapped in a UTF-8 memory stream, so
                // the caller receives the message where the image would be.
                Stream errorstream = await Task.FromResult(new MemoryStream(Encoding.UTF8.GetBytes(fileId.Trim('"'))));
                return (errorstream, false);
            }

            fileId = fileId.Trim('"');


            // A quoted reply such as "\"abc\"" becomes the route files/downloadthumbnail/abc.
            var route = $"files/downloadthumbnail/{fileId}";

            // The thumbnail is fetched with the same 10000 argument the capture calls pass.
            var apiresponse = await restHelper.RestGetResponseAsync(route, 10000);
            Stream stream = await apiresponse.Content.ReadAsStreamAsync();

            return (stream, hasExif);
        }

        private async Task<HttpResponseMessage> TakePictureWithoutExifAsync()
        {
            // A plain GET both triggers and saves the still; no body is sent.
            return await restHelper.RestGetResponseAsync("still/takeandsavewithfeedback", 10000);
        }

        private async Task<HttpResponseMessage> TakePictureWithExifAsync()
        {
            // Keys are ExifTag enum names as strings, and values are EXIF-style text; a tag is
            // added only if present with the expected type.
            var tags = new Dictionary<string, string>();

            // Try to use GPS info
            if (exifService.Tags.ContainsKey(ExifTag.GPSLatitude))
            {
                // Only a (uint, uint, float) tuple is accepted; other stored shapes are silently
                // skipped.
                if (exifService.Tags[ExifTag.GPSLatitude] is (uint num, uint den, float seconds))
                {
                    // The first two parts go over 1 and the third is scaled to millionths and
                    // rounded, e.g. (52, 30, 12.5f) gives "52/1,30/1,12500000/1000000," with a
                    // trailing comma.
                    tags.Add(ExifTag.GPSLatitude.ToString(), $"{num}/1,{den}/1,{(int)Math.Round(seconds * 1_000_000)}/1000000,");
                }
            }
            if (exifService.Tags.ContainsKey(ExifTag.GPSLatitudeRef))
            {
                if (exifService.Tags[ExifTag.GPSLatitudeRef] is string && 
                    exifService.Tags[ExifTag.GPSLatitudeRef] is string gpsLatitide)
                {
                    tags.Add(ExifTag.GPSLatitudeRef.ToString(), gpsLatitide);
                }
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSLongitude))
            {
                if (exifService.Tags[ExifTag.GPSLongitude] is (uint num, uint den, float seconds))
                {
                    tags.Add(ExifTag.GPSLongitude.ToString(), $"{num}/1,{den}/1,{(int)Math.Round(seconds * 1_000_000)}/1000000,");
                }
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSLongitudeRef))
            {
                if (exifService.Tags[ExifTag.GPSLongitudeRef] is string && 
                    exifService.Tags[ExifTag.GPSLongitudeRef] is string gpsLongitude)
                {
                    tags.Add(ExifTag.GPSLongitudeRef.ToString(), gpsLongitude);
                }
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSAltitude))
            {
                if (exifService.Tags[ExifTag.GPSAltitude] is double)
                {
                    var gpsAltitude = (double)exifService.Tags[ExifTag.GPSAltitude];
                    // Altitude is sent as a rational over 1, e.g. 12.5 becomes "12.5/1"; the
                    // double is formatted with the invariant culture.
                    tags.Add(ExifTag.GPSAltitude.ToString(), $"{gpsAltitude.ToString(CultureInfo.InvariantCulture)}/1");
                }
            }

            if (exifService.Tags.ContainsKey(ExifTag.GPSAltitudeRef))
            {
                // Unlike the latitude and longitude refs, this ref is checked with a single
                // pattern match.
                if (exifService.Tags[ExifTag.GPSAltitudeRef] is string gpsAltitudeRef)
                {
                    tags.Add(ExifTag.GPSAltitudeRef.ToString(), gpsAltitudeRef);
                }
            }

            if (exifService.Tags.ContainsKey(ExifTag.SubjectDistance))
            {
                // The distance is formatted by interpolation with the current culture and without
                // the "/1" rational suffix used for altitude.
                if (exifService.Tags[ExifTag.SubjectDistance] is double)
                    tags.Add(ExifTag.SubjectDistance.ToString(), $"{exifService.Tags[ExifTag.SubjectDistance]}");
            }


            // Local time in the EXIF date layout; the same string is used for all three date tags
            // so they agree.
            string time = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss");
            tags.Add(ExifTag.DateTime.ToString(), time);
            tags.Add(ExifTag.DateTimeDigitized.ToString(), time);
            tags.Add(ExifTag.DateTimeOriginal.ToString(), time);

            // The dictionary serializes to a flat JSON object of string values, sent as
            // StringContent with its default text/plain UTF-8 content type.
            var tagsEncoded = new StringContent(JsonSerializer.Serialize(tags));

            return await restHelper.RestPostAsync("still/takeandsavewithexif", tagsEncoded);
        }
    }
}
