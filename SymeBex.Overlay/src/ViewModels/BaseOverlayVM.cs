/*
 * Base view model for overlays that keeps its own Savable properties and those of its
 * sub-components in the settings, and can describe all of them as JSON. The constructor puts the
 * model itself into Components. LoadSettingsAsync then reads every component's Savable properties
 * under the SettingsID prefix. The Set helper writes each changed Savable value back under the
 * same key. The commands do not act on the overlay themselves: they call Close or raise Closed or
 * Moved for whoever holds the model.
 */
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.EventArgsLibrary;
using SoldeNia.Core.Desktop.Settings;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SymeBex.Overlay.ViewModels
{
    /// <summary>
    /// An overlay view model holds itself and sub-components in Components; settings and JSON both
    /// cover every component.
    /// </summary>
    public abstract class BaseOverlayVM : SavableObject, IHelpProvider, ILogData
    {
        /// <summary>
        /// Kept so that settings loading can set properties on the dispatcher's thread; subclasses
        /// reach it through Dispatcher.
        /// </summary>
        private readonly IDispatcher dispatcher;

        private string help;

        private RelayCommand removeCmd;

        /// <summary>
        /// Each entry of Components supplies this object as its part of ToJSON's output.
        /// </summary>
        public abstract object GetPropertyObject();

        private RelayCommand resetCmd;

        private RelayCommand toFrontCmd;

        private RelayCommand toBackCmd;

        private bool isExpanded = true;

        public event EventHandler Closed;

        public event EventHandler<Directions> Moved;

        public event EventHandler<HelpEventArgs> SourceChanged;

        /// <summary>
        /// A derived model adds its sub-components here after the base constructor has run, so the
        /// model itself stays at index 0.
        /// </summary>
        public List<BaseOverlayVM> Components { get; } = new();

        /// <summary>
        /// The base receives the settings only when they are a SubCXDoc; any other ISettingsService
        /// reaches it as null.
        /// </summary>
        public BaseOverlayVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(settings as SubCXDoc, id, dispatcher)
        {
            this.dispatcher = dispatcher;
            // The model puts itself first in Components, so ToJSON and LoadSettingsAsync always
            // include it.
            Components.Add(this);
        }

        /// <summary>
        /// A new delegate is made on each get; it does the same work as RemoveCmd.
        /// </summary>
        public Action CloseAction { get { return new Action(() => { Close(); Closed?.Invoke(this, EventArgs.Empty); }); } }
        /// <summary>
        /// This Set is the class's own, so the value is also written to settings when the property
        /// carries Savable.
        /// </summary>
        public string Help { get { return help; } set { _ = Set(nameof(Help), ref help, value); } }
        public bool IsExpanded { get { return isExpanded; } set { _ = Set(nameof(IsExpanded), ref isExpanded, value); } }
        public string OwnerID { get; set; }
        /// <summary>
        /// Built once and cached. Closing does not call Remove, so the entry kept in settings is
        /// left in place.
        /// </summary>
        public RelayCommand RemoveCmd
        {
            get
            {
                return removeCmd ?? (removeCmd = new RelayCommand(() =>
                {
                    Close();
                    Closed?.Invoke(this, EventArgs.Empty);
                }));
            }
        }
        /// <summary>
        /// Reset does nothing here unless a subclass overrides it.
        /// </summary>
        public RelayCommand ResetCmd { get { return resetCmd ?? (resetCmd = new(Reset)); } }
        public RelayCommand ToBackCmd
        {
            get
            {
                return toBackCmd ?? (toBackCmd = new RelayCommand(() => Moved?.Invoke(this, Directions.ToBack)));
            }
        }
        public RelayCommand ToFrontCmd
        {
            get
            {
                return toFrontCmd ?? (toFrontCmd = new RelayCommand(() => Moved?.Invoke(this, Directions.ToFront)));
            }
        }

        protected IDispatcher Dispatcher { get { return dispatcher; } }

        public virtual void Close() { }

        public string GetLogData()
        {
            return ToJSON();
        }

        /// <summary>
        /// Components are loaded one after another, each awaited before the next; null entries are
        /// skipped.
        /// </summary>
        public override async Task LoadSettingsAsync()
        {
            foreach (var component in Components)
            {
                if (component != null)
                {
                    // Each component loads its settings under this model's SettingsID prefix.
                    await SoldeNiaPropertySettings.LoadSettingsAsync(component, settings, dispatcher, SettingsID + @"\");
                }
            }

        }

        public void Minimize()
        {
            IsExpanded = false;
        }

        public virtual void OverlaySetup(object param)
        {
        }

        public virtual void Remove()
        {
            settings.Remove(SettingsID.ID);
        }

        public virtual void Reset()
        {
        }

        public string ToJSON()
        {
            // Loop references are ignored because Components holds the model itself.
            return JsonConvert.SerializeObject(
                new
                {
                    OwnerID,
                    ID,
                    Components = Components.Select(o => o.GetPropertyObject()),
                    Type = GetType().ToString(),
                },
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }

        public virtual void UpdateCallback(SoldeNiaOverlayVM vm)
        {
        }

        /// <summary>
        /// A changed value is also written to settings when the property is marked Savable, under
        /// SaveAsName if given.
        /// </summary>
        protected bool Set<T>(string propertyName, ref T field, T newValue)
        {
            // The base Set decides whether the value changed; settings are written only when it
            // reports true.
            var result = base.Set(propertyName, ref field, newValue);

            if (result)
            {
                // Set value in settings
                var saveAs = GetType().GetProperty(propertyName).GetCustomAttributes(true).OfType<Savable>().FirstOrDefault();
                if (settings != null && saveAs != null)
                {
                    var name = !string.IsNullOrEmpty(saveAs.SaveAsName) ? saveAs.SaveAsName : propertyName;
                    // The key matches the one LoadSettingsAsync reads back: for a SettingsID whose
                    // text is Overlay1 and a property IsExpanded, both use "Overlay1\IsExpanded".
                    settings.Update(SettingsID + @"\" + name, newValue);
                }
            }

            return result;
        }
    }
}
