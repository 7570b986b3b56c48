/*
 * Holds an overlay's persisted anchor and X/Y offsets as change-notifying properties tagged with
 * their overlay property type. GetPropertyObject exposes them together, and Reset restores them.
 */
using SymeBex.Interfaces;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;

namespace SymeBex.Overlay.ViewModels;

public class PositionVM : BaseOverlayVM
{
    private readonly string dAnchor;
    private readonly int dXOffset;
    private readonly int dYOffset;

    private string anchor = "Top-Left";
    private int xOffset;
    private int yOffset;

    [Savable, OverlayPropertyType(OverlayPropertyTypes.Anchor)]
    public string Anchor
    {
        get => anchor;
        set
        {
            Set(nameof(Anchor), ref anchor, value);
        }
    }

    [Savable, OverlayPropertyType(OverlayPropertyTypes.PositionX)]
    public int X
    {
        get => xOffset;
        set
        {
            Set(nameof(X), ref xOffset, value);
        }
    }

    [Savable, OverlayPropertyType(OverlayPropertyTypes.PositionY)]
    public int Y
    {
        get => yOffset;
        set
        {
            Set(nameof(Y), ref yOffset, value);
        }
    }

    public PositionVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
    {
        // Captures the field values as they stand when the constructor body runs; the initializers
        // give "Top-Left" and 0, 0. Reset later restores these values.
        dAnchor = anchor;
        dXOffset = xOffset;
        dYOffset = yOffset;
    }

    public override object GetPropertyObject()
    {
        return new
        {
            X,
            Y,
            Anchor
        };
    }

    /// <summary>
    /// Assigns through the public setters rather than the fields, so each restored value goes
    /// through the usual Set handling.
    /// </summary>
    public override void Reset()
    {
        Anchor = dAnchor;
        X = dXOffset;
        Y = dYOffset;
    }
}
