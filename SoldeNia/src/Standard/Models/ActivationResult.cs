using System.Collections.Generic;

namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// The outcome of an activation: whether it succeeded, the stream clients the server gave, and
    /// a message for the user when it did not.
    /// </summary>
    public class ActivationResult
    {
        public bool IsSuccess { get; set; }

        public IEnumerable<StreamClientInfo> ClientInfo { get; set; } = new List<StreamClientInfo>();

        public string Response { get; set; }
    }
}
