using System.Drawing;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// The stream a channel sends: its settings, the server it goes to and how that server is
    /// reached.
    /// </summary>
    public class Output
    {
        public bool? IsStreaming { get; set; }

        public TransmissionTypes TransmissionType { get; set; }

        public string Encoder { get; set; }

        public int Bitrate { get; set; }

        public double Framerate { get; set; }

        public Size Resolution { get; set; }

        public Size SourceResolution { get; set; }

        public string SourceResolutionString { get; set; }

        /// <summary>
        /// The SRT latency.
        /// </summary>
        public int Latency { get; set; }

        public ServerId Server { get; set; }

        public long ServerPingTime { get; set; }

        public double ServerPacketLoss { get; set; }

        public string Room { get; set; }

        public string StreamKey { get; set; }

        public bool IsDataEmbedded { get; set; }

        public int EmbeddedDataFrequency { get; set; }
    }
}
