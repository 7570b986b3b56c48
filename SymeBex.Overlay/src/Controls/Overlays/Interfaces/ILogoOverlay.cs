/*
 * Internal contract for overlays that carry one string LogoDirectory setting.
 */
namespace SymeBex.Overlay.Controls.Overlays.Interfaces
{
    internal interface ILogoOverlay
    {
        public string LogoDirectory { get; set; }
    }
}
