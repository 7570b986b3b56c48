/*
 * Contract for overlays that expose transparency as one integer Alpha.
 */
namespace SymeBex.Overlay.Controls.Overlays.Interfaces
{
    public interface ITransparencyOverlay
    {
        public int Alpha { get; set; }
    }
}
