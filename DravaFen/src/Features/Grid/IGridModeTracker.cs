/*
 * Read-only contract that reports a single IsActive flag for grid mode.
 */
using MPLATFORMLib;
using SymeBex.DVR;

namespace DravaFen.Features.Grid
{
    public interface IGridModeTracker
    {
        bool IsActive { get; }
    }
}
