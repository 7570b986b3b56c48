/*
 * Base view model for overlays. It keeps one active overlay in a static field mirrored into
 * Manager.Instance, holds the enable flag and settings ID, and routes render refreshes through the
 * Update command into UpdateCallback, which subclasses override. The constructor registers the
 * instance in Components and builds its ParameterCollectionVM. Close and Reset both end in
 * UpdateCallback. Activation works both ways: setting IsActive changes ActiveVM, and setting
 * ActiveVM sets IsActive on the old and new overlays, then calls Manager.Instance.UpdateActive.
 */
using GalaSoft.MvvmLight;
using SymeBex.Overlay.Enums;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using SymeBex.Overlay.Attributes;
using System.Windows.Forms;
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Command;
using System.Collections.Concurrent;
using SymeBex.Interfaces;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public abstract partial class BaseOverlayVM : ObservableObject
    {
        public BaseOverlayVM(string id, ISettingsService settings, IDispatcher dispatcher)
        {
            SettingsID = id;
            this.settings = settings;
            // A null dispatcher throws here, before the overlay registers itself in Components.
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            Components.Add(this);
            Parameters = new ParameterCollectionVM(this);

            Update = new RelayCommand<SoldeNiaOverlayVM>(UpdateCallback);
            SaveSettingsCommand = new RelayCommand(async () => await SaveSettingsAsync());
        }
        /// <summary>
        /// Resolved from SimpleIoc as each instance is created, before the constructor body runs.
        /// </summary>
        private readonly OverlaysManager manager = SimpleIoc.Default.GetInstance<OverlaysManager>();
        /// <summary>
        /// Reads the static ActiveOverlay when it runs, so ActiveVM's setter executes it only after
        /// the new value is stored.
        /// </summary>
        private readonly RelayCommand moveActiveCommand = new RelayCommand(() => Manager.Instance.UpdateActive(BaseOverlayVM.ActiveOverlay));

        #region - Variables -
        /// <summary>
        /// Static, so every overlay view model shares it; ActiveVM's getter refreshes it from
        /// Manager.Instance on each read.
        /// </summary>
        protected static BaseOverlayVM ActiveOverlay;

        protected readonly IDispatcher dispatcher;
        protected readonly ISettingsService settings;

        private bool isactive;
        private bool isenabled;
        private ParameterCollectionVM parameters;
        #endregion

        /// <summary>
        /// Looked up from the manager by SettingsID on each read, so it follows a changed
        /// SettingsID.
        /// </summary>
        public SoldeNiaOverlayVM Overlay => manager.GetOverlay(SettingsID);

        #region - Properties -

        [Savable]
        public BaseOverlayVM ActiveVM
        {
            get => ActiveOverlay = Manager.Instance.ActiveOverlay;
            set
            {
                // The previous overlay is switched off after the new value is stored; its IsActive
                // setter then sees it is no longer ActiveVM and does not recurse.
                var previous = ActiveOverlay;

                Manager.Instance.ActiveOverlay = ActiveOverlay = value;

                if (previous != null && previous != value)
                    previous.IsActive = false;

                if (value != null)
                    value.IsActive = true;

                moveActiveCommand.Execute(null);
            }
        }

        public SoldeNiaOverlayVM AddedOverlay { get; set; }

        public ConcurrentBag<BaseOverlayVM> Components { get; } = new ConcurrentBag<BaseOverlayVM>();

        public bool IsActive
        {
            get => isactive;
            set
            {
                Set(nameof(IsActive), ref isactive, value);

                // Example: with B active, setting A.IsActive to true stores true, finds ActiveVM
                // is B and sets ActiveVM to A. That setter switches B off, then sets A.IsActive
                // again, which now matches ActiveVM and stops.
                if (IsActive && ActiveVM != this)
                {
                    ActiveVM = this;
                }
                else if (!IsActive && ActiveVM == this)
                {
                    // Clearing the active overlay's own flag empties ActiveVM, which also passes
                    // null on to UpdateActive.
                    ActiveVM = null;
                }
            }
        }

        [Savable]
        public bool IsEnabled
        {
            get => isenabled;
            set => Set<bool>(nameof(IsEnabled), ref isenabled, value);
        }

        public RelayCommand<SoldeNiaOverlayVM> Update { get; }

        /// <summary>
        /// Has no backing field: reads and writes go to the settings service, keyed by this
        /// instance and the property name, and no PropertyChanged is raised.
        /// </summary>
        public string OverlayName { get => settings.GetValue<string>(this, nameof(OverlayName)); set => settings.SetValue(this, nameof(OverlayName), value); }

        public ParameterCollectionVM Parameters { get => parameters; set => Set(nameof(Parameters), ref parameters, value); }

        [Savable]
        public string SettingsID { get; set; }

        public RelayCommand SaveSettingsCommand { get; }

        #endregion

        #region - Methods -

        /// <summary>
        /// Sets the overlay as disabled and removes the overlay from the render box.
        /// </summary>
        public virtual void Close()
        {
            IsEnabled = false;
            // Runs UpdateCallback with PREVIEW and then with NEXT after IsEnabled is cleared, so
            // overrides see the disabled state.
            Update.Execute(SoldeNiaOverlayVM.PREVIEW);
            Update.Execute(SoldeNiaOverlayVM.NEXT);

            // Releases the manager's edit reference only if this overlay holds it.
            if (manager.EditedOverlay == this)
                manager.EditedOverlay = null;
        }

        public abstract object GetPropertyObject();

        public virtual async Task LoadSettingsAsync()
        {
            var settings = await SymeBex.Settings.SettingsService.Instance.LoadSettingsAsync(this);
        }


        /// <summary>
        /// Resets all properties to their default values and updates the overlay render accordingly.
        /// </summary>
        public virtual void Reset()
        {
            // Only refreshes through UpdateCallback; subclasses reset their own values before
            // calling this.
            UpdateCallback(SoldeNiaOverlayVM.NEXT);
        }

        #region - Additional Overlay Settings -

        private PositionVM position;
        
        public PositionVM Position { get => position; set => Set(nameof(Position), ref position, value); }

        private TransparencyVM transparency;

        public TransparencyVM Transparency { get => transparency; set => Set(nameof(Transparency), ref transparency, value); }

        #endregion

        /// <summary>
        /// Updates the overlay referenced in the <paramref name="vm"/>.
        /// </summary>
        /// <param name="vm"></param>
        public virtual void UpdateCallback(SoldeNiaOverlayVM vm)
        {
                    
        }
        #endregion
    }

}
