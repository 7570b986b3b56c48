using System;

namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// One streaming client the validation server assigned to this machine: its account and
    /// group, the presentation it streams to and the servers it uses.
    /// </summary>
    public class StreamClientInfo
    {
        public int Id { get; set; }

        public string AccountId { get; set; }

        public string GroupId { get; set; }

        public string PresentationId { get; set; }

        public string MAC { get; set; }

        public string SourceName { get; set; }

        public string SignalingServerUrl { get; set; }

        public string JanusAddress { get; set; }

        public string TurnAddress { get; set; }

        public DateTime LastOnline { get; set; }
    }
}
