/*
 * While the camera input is started, sends a comma-separated text line over UDP once a second to
 * the input's IP address on port 8889. Each line combines the latest position from DataDefined
 * with two EXIF tag values read from ExifService. IsStartedChanged starts and stops the one-second
 * timer, and DataDefined updates the four position fields the timer reads.
 */
namespace DravaFen.Features.Rayfin
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Timers;
    using ExifLibrary;
    using SoldeNia.Core.Features.DefinedData;
    using DravaFen.Services;

    public class ExifForwardingService
    {
        private readonly ExifService exifService;
        private readonly Timer forwardingTimer = new Timer(1000);
        private readonly RayfinService rayfinService;
        /// <summary>
        /// The position fields stay empty until the first dictionary that holds all four keys
        /// arrives.
        /// </summary>
        private string lat = string.Empty;
        private string latRef = string.Empty;
        private string lon = string.Empty;
        private string lonRef = string.Empty;

        public ExifForwardingService(RayfinService rayfinService, ExifService exifService, IDataDefinitionParsingService exifParsingService)
        {
            this.rayfinService = rayfinService;
            this.exifService = exifService;
            this.forwardingTimer.Elapsed += this.ForwardingTimer_Elapsed;
            this.rayfinService.RayfinInput.IsStartedChanged += this.RayfinInput_IsStartedChanged;
            exifParsingService.DataDefined += this.ExifParsingService_DataDefined;
        }

        private void ExifParsingService_DataDefined(object sender, System.Collections.Generic.Dictionary<string, string> e)
        {
            // A partial dictionary is ignored, so latitude, longitude and their references always
            // come from the same update.
            if (!(e.ContainsKey("Latitude") && e.ContainsKey("Longitude") && e.ContainsKey("LatitudeRef") && e.ContainsKey("LongitudeRef")))
                return;

            this.lat = e["Latitude"];
            this.lon = e["Longitude"];
            this.latRef = e["LatitudeRef"];
            this.lonRef = e["LongitudeRef"];
        }

        private async void ForwardingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var horizonalAngle = this.exifService.Tags[ExifTag.GPSAltitude];
            var azimuth = this.exifService.Tags[ExifTag.SubjectDistance];

            // Produces "$-EXIF," followed by the local time, latitude, latitude ref, longitude,
            // longitude ref and the two tag values. DateTime.Now is formatted with the current
            // culture.
            string exifString = $"$-EXIF,{DateTime.Now},{lat},{latRef},{lon},{lonRef},{horizonalAngle},{azimuth}";

            using UdpClient udp = new UdpClient();
            // A new UdpClient is used for each tick and disposed when the method ends. The length
            // is the character count, which equals the byte count for ASCII text.
            await udp.SendAsync(Encoding.ASCII.GetBytes(exifString), exifString.Length, new IPEndPoint(IPAddress.Parse(this.rayfinService.RayfinInput.IPAddress), 8889));
        }
        private void RayfinInput_IsStartedChanged(object sender, bool? e)
        {
            // A null value counts as stopped.
            if (e.GetValueOrDefault())
                this.forwardingTimer.Start();
            else
                this.forwardingTimer.Stop();
        }
    }
}
