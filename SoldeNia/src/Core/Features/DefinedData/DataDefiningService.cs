using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.Core.Features.DefinedData
{
    /// <summary>
    /// Turns incoming data into named values through the data definitions.
    /// </summary>
    public class DataDefiningService
    {
        private static readonly char[] separators = { ',', '*' };
        private readonly List<DataDefinition> definitions;

        public DataDefiningService(IEnumerable<DataDefinition> definitions)
        {
            this.definitions = definitions?.ToList() ?? new List<DataDefinition>();
        }

        /// <summary>
        /// Gives the named values of each line whose header has a definition, e.g. "$SDDPT,12.5,0.3"
        /// with definitions 1 "Depth" and 2 "Offset" gives Depth 12.5 and Offset 0.3. A position the
        /// line does not reach is left out; lines that no definition knows give nothing.
        /// </summary>
        public Dictionary<string, string> Define(string data)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(data))
            {
                return result;
            }

            foreach (var line in data.Split('\n'))
            {
                var fields = line.Trim().Split(separators);
                var definition = definitions.FirstOrDefault(d => d.Header == fields[0]);
                if (definition?.Definitions == null)
                {
                    continue;
                }

                foreach (var field in definition.Definitions)
                {
                    if (field.Key > 0 && field.Key < fields.Length)
                    {
                        result[field.Value] = fields[field.Key].Trim();
                    }
                }
            }

            return result;
        }
    }
}
