/*
 * A preview source with a nullable started state and its change event, its resolution, its
 * MObject, and async start and stop.
 */
using MPLATFORMLib;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IPreviewInput
    {
        event EventHandler<bool?> IsStartedChanged;
        bool? IsStarted { get; }
        IMObject GetMObject();
        Size GetResolution();
        Task StartAsync();
        Task StopAsync();
        
    }
}
