using System.Collections.Generic;

namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A capture card found on this machine: its device name and, for each of its inputs, the
    /// video formats that input offers.
    /// </summary>
    public record CaptureCardDescription(string Name, IDictionary<string, IEnumerable<string>> Inputs);
}
