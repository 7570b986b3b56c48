namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// A presentation of the management service: the group it belongs to and what it may carry.
    /// IsStarted is not the service's own: it is set here when one of its channels streams.
    /// </summary>
    public class Presentation
    {
        public int Id { get; set; }

        public string GroupId { get; set; }

        public string Title { get; set; }

        public string AccessCode { get; set; }

        public bool IsArchived { get; set; }

        public bool IsVideoEnabled { get; set; }

        public bool IsDataEnabled { get; set; }

        public bool IsBlackBox { get; set; }

        public bool IsOneTime { get; set; }

        public bool IsPointToPoint { get; set; }

        public bool IsTest { get; set; }

        public bool UseIdInAddress { get; set; }

        public bool IsStarted { get; set; }
    }
}
