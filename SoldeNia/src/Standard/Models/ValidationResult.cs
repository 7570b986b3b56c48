using System.Collections.Generic;
using System.Net;

namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// The validation server's answer: its status code, whether it let the machine in, the stream
    /// clients it gave, and a message when it did not.
    /// </summary>
    public class ValidationResult
    {
        public HttpStatusCode ResultCode { get; set; }

        public bool IsSuccess { get; set; }

        public IEnumerable<StreamClientInfo> ClientInfo { get; set; } = new List<StreamClientInfo>();

        public string Response { get; set; }
    }
}
