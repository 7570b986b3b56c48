/*
 * Persists whether the preview is shown full screen and on which screen, and reapplies that state.
 * An instance built with a PreviewVM listens to its full-screen changes to record the current
 * state, and ApplySettingsAsync turns full screen on from a saved copy.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SymeBex.Attributes;
using SymeBex.FenreRia.ViewModels;
using System.Reflection;
using System.Threading.Tasks;
using SoldeNia.Standard.Interfaces;

namespace SymeBex.FenreRia.Services
{
    [Obfuscation(Exclude = true)]
    public class PopoutService : ObservableObject, ISetting, IId
    {
        private bool isPopoutEnabled;
        private string screenName = string.Empty;

        private readonly PreviewVM previewVm;

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsPopoutEnabled 
        { 
            get => isPopoutEnabled;
            set => Set(ref isPopoutEnabled, value);
        }

        public string ScreenName
        {
            get => screenName;
            set => Set(ref screenName, value);
        }

        /// <summary>
        /// Used for deserialization; this instance has no PreviewVM and subscribes to nothing.
        /// </summary>
        [JsonConstructor]
        public PopoutService(int id)
        {
            this.Id = id;
        }

        [PreferredConstructor]
        public PopoutService(int id, PreviewVM previewVm)
        {
            this.Id = id;
            this.previewVm = previewVm;
            previewVm.IsFullScreenChanged += this.PreviewVm_IsFullScreenChanged;
        }

        public async Task ApplySettingsAsync(object clone)
        {
            // The clone must be a PopoutService, or the cast throws. Only IsPopoutEnabled is
            // copied, and the clone's ScreenName is passed to FullScreen instead.
            PopoutService popout = (PopoutService)clone;
            IsPopoutEnabled = popout.IsPopoutEnabled;
            if (popout.IsPopoutEnabled) previewVm.FullScreen(popout.ScreenName);
        }

        private void PreviewVm_IsFullScreenChanged(object sender, bool e)
        {
            // A full-screen change while the preview is stopped clears both settings.
            if (previewVm.IsStarted)
            {
                IsPopoutEnabled = e;
                ScreenName = previewVm.GetFullScreenDispalyName();
            }
            else
            {
                IsPopoutEnabled = false;
                ScreenName = string.Empty;
            }
        }
    }
}
