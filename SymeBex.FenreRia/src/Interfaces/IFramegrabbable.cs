/*
 * Saves a frame to a path, reporting success, and raises an event carrying its plugin collection,
 * possibly null.
 */
using System;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IFramegrabbable
    {
        event EventHandler<MPLATFORMLib.IMPlugins?> IMPluginsChanged;
        bool IsStarted {  get;}
        Task<bool> TakeFramegrabAsync(string path);
        
    }
}
