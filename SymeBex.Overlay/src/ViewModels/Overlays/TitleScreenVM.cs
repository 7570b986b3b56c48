/*
 * Title screen overlay. The constructor gives the caller's showTrigger a handler that calls Show,
 * so the trigger's owner decides when Show runs; a null trigger is skipped.
 */
using System;
using SymeBex.Overlay.Enums;
using SymeBex.Settings.Interfaces;
using SymeBex.Interfaces;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class TitleScreenVM : BaseOverlayVM
    {
        public TitleScreenVM(string id, ISettingsService settings, System.Action<EventHandler> showTrigger, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            if (showTrigger != null)
            {
                showTrigger(new EventHandler((s, e) => Show()));
            }
        }

        public override object GetPropertyObject()
        {
            throw new NotImplementedException();
        }

        private void Show()
        {

        }
    }
}
