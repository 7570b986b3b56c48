/*
 * Internal contract that places an overlay by a string anchor plus integer X and Y offsets.
 */
namespace SymeBex.Overlay.Controls.Overlays.Interfaces
{
    internal interface IPositionOverlay
    {
        public string Anchor { get; set; }
        public int XOffset { get; set; }
        public int YOffset { get; set; }
    }
}
