/*
 * Contract for overlays whose font face, font size, text color and background color are all
 * exchanged as strings.
 */
namespace SymeBex.Overlay.Controls.Overlays.Interfaces
{
    public interface IFontOverlay
    {
        public string Color { get; set; }
        public string OverlayFontSize { get; set; }
        public string SelectedFont { get; set; }
        public string BGColor { get; set; }
    }
}
