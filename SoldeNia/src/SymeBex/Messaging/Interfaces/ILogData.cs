using System;
using System.Collections.Generic;

namespace SymeBex.Messaging.Interfaces
{
    /// <summary>
    /// Something whose state can be written to a log as one line of text.
    /// </summary>
    public interface ILogData
    {
        string GetLogData();
    }

    /// <summary>
    /// Holds items that are logged, and tells when one is added or changed.
    /// </summary>
    public interface ILogDataContainer
    {
        event EventHandler<ILogData> LogAdded;

        event EventHandler<ILogData> LogChanged;

        IEnumerable<ILogData> LogDataContainer { get; }
    }
}
