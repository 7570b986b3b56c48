/*
 * Adds to IStartable a possibly null plugin collection and an event carrying it.
 */
using MPLATFORMLib;
using SymeBex.Interfaces;
using System;


namespace SymeBex.FenreRia.Interfaces
{
    public interface ISubCMLPlugins : IStartable
    {
        event EventHandler<IMPlugins?> IMPluginsChanged;
        IMPlugins? IMPlugins { get; }
    }
}
