/*
 * Exposes a possibly null base object and a started flag, each with its own event.
 */
using MPLATFORMLib;
using System;

namespace SymeBex.FenreRia.Interfaces
{
    public interface ISubCMLObject
    {
        event EventHandler<IMObject?> BaseIMObjectChanged;
        event EventHandler<bool> IsStartedChanged;
        IMObject? BaseIMObject { get; }
        bool IsStarted { get; }
    }
}
