/*
 * Holds one savable Alpha value for an overlay, starting at 100, which Reset restores.
 */
namespace SymeBex.Overlay.ViewModels
{
  using SymeBex.Interfaces;
  using SymeBex.Overlay.Attributes;
  using SymeBex.Overlay.Enums;
  using SymeBex.Settings;
  using SymeBex.Settings.Interfaces;

  public class TransparencyVM : BaseOverlayVM
  {
    private int alpha = 100;
    /// <summary>
    /// Captured in the constructor from the field initializer, so it keeps the starting 100 however
    /// Alpha changes later.
    /// </summary>
    private readonly int dAlpha;

    public TransparencyVM(string id, ISettingsService settings, IDispatcher dispatcher)
      : base(id, settings, dispatcher)
    {
      dAlpha = alpha;
    }

    [Savable]
    [OverlayPropertyType(OverlayPropertyTypes.Transparency)]
    public int Alpha
    {
      get => alpha;
      set => Set(nameof(Alpha), ref alpha, value);
    }

    public override object GetPropertyObject()
    {
      return new { Alpha };
    }

    public override void Reset()
    {
      // Only Alpha is reset. The base Reset is not called here.
      Alpha = dAlpha;
    }
  }
}
