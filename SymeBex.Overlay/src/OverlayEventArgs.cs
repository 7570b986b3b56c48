/*
 * Event data that ties an overlay view model to an OverlayPropertyTypes value and a string value,
 * all set once in the constructor and read-only afterwards.
 */
using SymeBex.Overlay.Enums;
using SymeBex.Overlay.ViewModels;
using System;

namespace SymeBex.Overlay
{
    public class OverlayEventArgs : EventArgs
    {
        public OverlayEventArgs(BaseOverlayVM overlay, OverlayPropertyTypes type, string value)
        {
            Overlay = overlay;
            Type = type;
            Value = value;
        }

        public BaseOverlayVM Overlay { get; }
        public OverlayPropertyTypes Type { get; }
        public string Value { get; }
    }
}
