using System;
using System.Collections.Generic;

namespace SoldeNia.Core.Features.DefinedData
{
    /// <summary>
    /// Raises the named values that the data definitions find in incoming data, with the data
    /// source as sender.
    /// </summary>
    public interface IDataDefinitionParsingService
    {
        event EventHandler<Dictionary<string, string>> DataDefined;
    }
}
