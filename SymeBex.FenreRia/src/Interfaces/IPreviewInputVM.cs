/*
 * View-model side of a preview input: nullable started state with change event, async stop, and an
 * icon, type name and summary for display.
 */
using System.Threading.Tasks;
using System.Windows.Media;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IPreviewInputVM
    {
        event System.EventHandler<bool?> IsStartedChanged;
        bool? IsStarted { get; }
        Task StopAsync();
        PathGeometry Icon { get; }
        string InputType { get; }
        string Summary { get; }
    }
}
