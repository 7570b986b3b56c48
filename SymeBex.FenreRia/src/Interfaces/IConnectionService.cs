/*
 * Holds a settable connection flag and an event carrying a bool.
 */
using System;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IConnectionService
    {
        bool IsConnected { get; set; }

        event EventHandler<bool> IsConnectedChanged;
    }
}
