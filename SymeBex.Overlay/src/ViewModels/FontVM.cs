/*
 * Holds an overlay's persisted font, size, text and background colors, stroke color and stroke
 * thickness as change-notifying properties tagged with their overlay property type.
 * GetPropertyObject packs font, size, text color and background color into an anonymous object,
 * and Reset returns those four to the values captured at construction.
 */
using SymeBex.Interfaces;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace SymeBex.Overlay.ViewModels;

public class FontVM : BaseOverlayVM
{
    /// <summary>
    /// Fixed list behind AvailableFonts; each entry becomes a FontFamily only when enumerated.
    /// </summary>
    private readonly string[] fontNames =
    ["Arial", "Aspirin AdvanceBold", "Calibri", "Cambria", "Segoe UI", "SimSun - Simplified Chinese", "Tahoma", "Times New Roman", "Verdana"];

    private readonly string dColor;
    private readonly string dBGColor;
    private readonly string dSelectedFont;
    private readonly string dOverlayFontSize;

    private string color = "White";
    private string bgColor = "White(0)";
    private string selectedFont = "Segoe UI";
    private string strokeColor = "Black";
    private int strokeThickness;
    private string overlayFontSize = "24";

    [Savable, OverlayPropertyType(OverlayPropertyTypes.BGColor)]
    public string BGColor
    {
        get => bgColor;
        set
        {
            Set(nameof(BGColor), ref bgColor, value);
        }
    }

    [Savable, OverlayPropertyType(OverlayPropertyTypes.TextColor)]
    public string Color
    {
        get => color;
        set
        {
            Set(nameof(Color), ref color, value);
        }
    }

    [Savable, OverlayPropertyType(OverlayPropertyTypes.StrokeColor)]
    public string StrokeColor
    {
        get => strokeColor;
        set
        {
            Set(nameof(StrokeColor), ref strokeColor, value);
        }
    }

    [Savable, OverlayPropertyType(OverlayPropertyTypes.StrokeThickness)]
    public int StrokeThickness
    {
        get => strokeThickness;
        set
        {
            Set(nameof(StrokeThickness), ref strokeThickness, value);
        }
    }

    [Savable, OverlayPropertyType(OverlayPropertyTypes.FontSize)]
    public string OverlayFontSize
    {
        get => overlayFontSize;
        set
        {
            Set(nameof(OverlayFontSize), ref overlayFontSize, value);
        }
    }

    [Savable, OverlayPropertyType(OverlayPropertyTypes.Font)]
    public string SelectedFont
    {
        get => selectedFont;
        set
        {
            // An empty string leaves the current font unchanged rather than being stored.
            if (value == "")
                return;
            Set(nameof(SelectedFont), ref selectedFont, value);
        }
    }

    /// <summary>
    /// Builds new FontFamily objects on every enumeration; nothing is cached.
    /// </summary>
    public IEnumerable<FontFamily> AvailableFonts => fontNames.Select(f => new FontFamily(f));

    public FontVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
    {
        // Captures the field values as they stand when the constructor body runs, for Reset to
        // restore. Stroke color and thickness get no captured default, and Reset leaves them as
        // they are.
        dColor = color;
        dBGColor = bgColor;
        dSelectedFont = selectedFont;
        dOverlayFontSize = overlayFontSize;
    }

    /// <summary>
    /// The anonymous object's names (Font, Size, TextColor) differ from the view model's own
    /// property names for the first three.
    /// </summary>
    public override object GetPropertyObject()
    {
        return new
        {
            Font = SelectedFont,
            Size = OverlayFontSize,
            TextColor = Color,
            BGColor
        };
    }

    public override void Reset()
    {
        Color = dColor;
        BGColor = dBGColor;
        SelectedFont = dSelectedFont;
        OverlayFontSize = dOverlayFontSize;
    }
}
