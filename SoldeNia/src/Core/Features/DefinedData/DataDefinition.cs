using System.Collections.Generic;

namespace SoldeNia.Core.Features.DefinedData
{
    /// <summary>
    /// Names the fields of one kind of data line, as read from datadefinitions.json: the line
    /// starting with Header has its fields split at each ',' and '*' (so an NMEA checksum is a
    /// field of its own), and Definitions gives the name of the field at each position, the header
    /// being position 0.
    /// </summary>
    public class DataDefinition
    {
        public string Header { get; set; } = string.Empty;

        public Dictionary<int, string> Definitions { get; set; } = new Dictionary<int, string>();
    }
}
