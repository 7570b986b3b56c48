using System;
using SoldeNia.Core.Desktop.EventArgsLibrary;

namespace SymeBex.Messaging.Interfaces
{
    /// <summary>
    /// Something that carries its own help text and tells when it changes.
    /// </summary>
    public interface IHelpProvider
    {
        string Help { get; }

        event EventHandler<HelpEventArgs> SourceChanged;
    }
}
