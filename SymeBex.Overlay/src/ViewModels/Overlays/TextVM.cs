/*
 * Text overlay view model that owns Position, Font and Transparency sub-models under the same
 * SettingsID. It loads and resets them together with itself and renders the text with the current
 * font as a text element.
 */
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System;
using System.Threading.Tasks;
using SymeBex.Interfaces;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class TextVM : BaseOverlayVM
    {
        public TextVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {            
            // Field initializers run first, so this captures "TextOverlay" even when a subclass
            // constructor sets textOverlay afterwards.
            defaultText = textOverlay;

            Components.Add(Position = new PositionVM(SettingsID, settings, dispatcher));
            Components.Add(Font = new FontVM(SettingsID, settings, dispatcher));
            Components.Add(Transparency = new TransparencyVM(SettingsID, settings, dispatcher));
        }
        private readonly string defaultText;
        protected string textOverlay = "TextOverlay";

        public FontVM Font { get; }
        public PositionVM Position { get; }


        /// <summary>
        /// Gets and sets the text in the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.Text)]
        public string TextOverlay { get => textOverlay; set => Set(nameof(TextOverlay), ref textOverlay, value); }
        public TransparencyVM Transparency { get; }

        public override object GetPropertyObject() => new
        {
            TextOverlay
        };

        public override async Task LoadSettingsAsync()
        {
            // The sub-models load one after another and before the base, and each is skipped if
            // null.
            if (Position != null)
                await Position.LoadSettingsAsync();

            if (Transparency != null)
                await Transparency.LoadSettingsAsync();

            if (Font != null)
                await Font.LoadSettingsAsync();

            await base.LoadSettingsAsync();
        }

        /// <summary>
        /// Resets all properties to their default values and updates the overlay render accordingly.
        /// </summary>
        public override void Reset()
        {
            // TextOverlay itself is left unchanged; base.Reset then runs UpdateCallback.
            Position.Reset();
            Transparency.Reset();
            Font.Reset();                      

            base.Reset();
        }


        /// <summary>
        /// Font name, size and color come from Font. The text passes through Strings.ToLiteral
        /// before it goes into the element body.
        /// </summary>
        public override string ToString() => $"<text type='text' font='{Font.SelectedFont}' font-size='{Font.OverlayFontSize}' color='{Font.Color}'>{SymeBex.Helpers.Strings.ToLiteral(TextOverlay)}</text>";
    }
}
