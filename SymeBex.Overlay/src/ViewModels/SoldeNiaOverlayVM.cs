/*
 * Manages a set of overlay view models drawn by one character-generator object (charGen). It keeps
 * each overlay's entry in an XML settings document and creates, updates and removes overlays from
 * there. Commands and the SelectedOverlay setter create overlays through AddAsync, which builds
 * each one through SimpleIoc and registers it with the settings, the charGen item list and the
 * Overlays collection. Property changes on an overlay's components are read by reflection and
 * passed to Update, which maps each OverlayPropertyTypes value onto a charGen item property.
 * Templates are files copied into Settings\{SettingsID}.xml and reloaded, and ReplicateCmd
 * broadcasts that file path so that other instances reload it through ReceiveNotification.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using Microsoft.Win32;

using MLCHARGENLib;

using MPLATFORMLib;

using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Desktop.Settings;
using SoldeNia.Standard.Extensions;

using SymeBex.Communicators.Interfaces;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Overlay.ViewModels.Overlays;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SymeBex.Overlay.ViewModels
{
    public class SoldeNiaOverlayVM : ObservableObject, INotifier, INotifiable, ILogDataContainer
    {
        /// <summary>
        /// The character-generator object that every overlay item is drawn on; all item calls in
        /// this class use an overlay's SettingsID.ID as the item id.
        /// </summary>
        private readonly CoMLCharGenClass charGen;

        /// <summary>
        /// Overlays in z-order: index 0 is the back and the last element is the front (see
        /// MoveToBack and MoveToFront).
        /// </summary>
        private readonly ObservableCollection<BaseOverlayVM> overlays = new ObservableCollection<BaseOverlayVM>();
        /// <summary>
        /// A separate SubCXDoc opened on MatcherProperties.xml, handed to every new overlay as the
        /// "matcherProperties" IOC parameter.
        /// </summary>
        private readonly ISettingsService matcherProperties = new SubCXDoc("MatcherProperties.xml", false);
        private readonly DataIOCollectionVM dataCollection;
        private readonly IEnumerable<string> dataDefinitions;
        private readonly IDispatcher dispatcher;

        private RelayCommand<Type> addCmd;
        /// <summary>
        /// True while Add is running; AddCmd's can-execute check reads it, so a second add cannot
        /// start until the current one finishes.
        /// </summary>
        private bool isAdding;
        private RelayCommand saveCmd;
        private RelayCommand loadCmd;
        private RelayCommand replicateCmd;
        private RelayCommand hideAllCmd;
        private RelayCommand showAllCmd;
        private RelayCommand clearCmd;

        private bool isEnabled = true;
        private RelayCommand<string> selectionChangedCmd;
        private ISettingsService settings;
        private string selectedOverlay = "";

        /// <summary>
        /// Plugins get charGen attached at once. Each preview input's IsStartedChanged event
        /// attaches it again when the input reports true, to the plugin that is the same object as
        /// the event sender.
        /// </summary>
        public SoldeNiaOverlayVM(CoMLCharGenClass overlay, ISettingsService settings, string id, IEnumerable<IMPlugins> plugins, IEnumerable<IPreviewInput> inputs, IDispatcher dispatcher, DataIOCollectionVM dataCollection, IEnumerable<string> dataDefinitions)
        {
            charGen = overlay;
            this.settings = settings;
            this.dispatcher = dispatcher;
            this.dataCollection = dataCollection;
            this.dataDefinitions = dataDefinitions;

            // Starts as the first overlay type name ("TextVM"), so the SelectedOverlay setter only
            // adds an overlay once the value actually changes.
            selectedOverlay = OverlayTypes.Count() > 0 ? OverlayTypes.First().Name : string.Empty;
            SettingsID = (SettingsID)id;
            ID = id;
            foreach (var x in plugins)
            {
                x.PluginsAdd(charGen, 0);
            }
            foreach (var o in inputs)
            {
                o.IsStartedChanged += (s, e) => { if (e == true) { plugins.FirstOrDefault(pl => pl == s)?.PluginsAdd(charGen, 0); } };
            }
        }

        #region Events

        public event EventHandler<ILogData> LogAdded;

        public event EventHandler<ILogData> LogChanged;

        public event EventHandler<NotifyEventArgs> Notify;

        #endregion Events

        #region Properties

        public RelayCommand<Type> AddCmd
        {
            get
            {
                // Adding runs asynchronously; the command is disabled while isAdding is true.
                return addCmd ??= new RelayCommand<Type>(async o => await AddAsync(o), o => !isAdding);
            }
        }

        public CoMLCharGenClass CharGen
        {
            get { return charGen; }
        }

        public RelayCommand ClearCmd
        {
            get
            {
                return clearCmd ??= new RelayCommand(RemoveAll);
            }
        }

        public RelayCommand HideAllCmd
        {
            get
            {
                return hideAllCmd ??= new RelayCommand(HideAll);
            }
        }

        public string ID { get; set; }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { Set(nameof(IsEnabled), ref isEnabled, value); }
        }

        public RelayCommand LoadCmd
        {
            get
            {
                // Opens a template file chosen by the user and loads it through LoadAsync(string),
                // which copies it into this instance's own settings file first.
                return loadCmd ??= new RelayCommand(() =>
                {
                    var openFileDialog = new OpenFileDialog { Filter = "SoldeNia Template files (*.xml;*.xml)|*.xml;*.xml" };
                    if ((bool)openFileDialog.ShowDialog()) { LoadAsync(openFileDialog.FileName); }
                });
            }
        }

        public IEnumerable<ILogData> LogDataContainer
        {
            // Each overlay is itself a log data item, so the container reports the overlay
            // collection.
            get { return Overlays; }
        }

        public IEnumerable<Type> OverlayTypes
        {
            get
            {
                // The only overlay types that can be created. Saved "type" attributes are these
                // names without the trailing "VM".
                return new[] { typeof(TextVM), typeof(RecordingTimerVM), typeof(DateTimeVM), typeof(LogoVM), typeof(ShapeVM), typeof(DataVM) };
            }
        }

        public ObservableCollection<BaseOverlayVM> Overlays
        {
            get
            {
                return overlays;
            }
        }

        public RelayCommand ReplicateCmd
        {
            get
            {
                // Raises Notify with this instance's settings file path as a Queue message. Other
                // receivers then load that file in ReceiveNotification, copying this layout.
                return replicateCmd ??= new RelayCommand(() =>
                {
                    Notify?.Invoke(this, new
NotifyEventArgs((settings as SubCXDoc).FileName, MessageTypes.Queue,
    typeof(SoldeNiaOverlayVM)));
                });
            }
        }

        public RelayCommand SaveCmd
        {
            get
            {
                return saveCmd ??= new RelayCommand(() =>
                {
                    // Copies the current settings file to the chosen path; see Save.
                    var saveFileDialog = new SaveFileDialog { Filter = "SoldeNia Template files (*.xml;*.xml)|*.xml;*.xml" };
                    if ((bool)saveFileDialog.ShowDialog())
                    {
                        Save(saveFileDialog.FileName);
                    }
                });
            }
        }

        public string SelectedOverlay
        {
            get { return selectedOverlay; }
            set
            {
                // Setting a new type name creates an overlay of that type at once; the add is
                // started and not awaited.
                if (Set(nameof(SelectedOverlay), ref selectedOverlay, value))
                {
                    AddAsync(value);
                }
            }
        }

        public RelayCommand<string> SelectionChangedCmd
        {
            get
            {
                return selectionChangedCmd ??= new RelayCommand<string>(async s =>
                {
                }, false);
            }
        }

        public ISettingsService Settings
        {
            get { return settings; }
        }

        public SettingsID SettingsID { get; set; }

        public RelayCommand ShowAllCmd
        {
            get
            {
                return showAllCmd ??= new RelayCommand(ShowAll);
            }
        }

        #endregion Properties

        #region Methods

        public async Task AddAsync(BaseOverlayVM overlay)
        {
            // IDs must be unique in the collection; a duplicate throws ArgumentException before
            // anything is registered.
            if (Overlays.Any(o => o.ID == overlay.ID))
            {
                throw new ArgumentException("An overlay with the specified ID already exists in this collection");
            }
            await Add(overlay);
        }

        public void AddOverlayToModel(string id, string desc)
        {
            // Creates the charGen item with the given id, using desc as its text, at position 0,0
            // with size 1 by 1.
            charGen.AddNewItem($"{desc}", 0, 0, 1, 1, ref id);
        }

        /// <summary>
        /// Finds the lowest free three-digit number after the header. IDs are sorted, and the first
        /// index whose expected ID differs gives the number. If every slot matches, the count is
        /// used. Example: IDs Overlay000, Overlay001 and Overlay003 give count 3. Indexes 0 and 1
        /// match, index 2 expects Overlay002 but finds Overlay003, so the result is "Overlay002".
        /// </summary>
        public string GetID(string header = "Overlay")
        {
            var ids = overlays.OrderBy(a => a.SettingsID.ID).ToList();
            var result = ids.Count.ToString("000");
            for (var i = 0; i < ids.Count; i++)
            {
                if (header + i.ToString("000") != ids[i].SettingsID.ID)
                {
                    result = i.ToString("000");
                    break;
                }
            }
            return $"{header}{result}";
        }

        public void HideAll()
        {
            // Walks every charGen item by index and hides it (show flag 0); ShowAll is the same
            // with flag 1.
            charGen.GetItemsCount(out var count);
            string id = default;
            for (var i = 0; i < count; i++)
            {
                charGen.GetItem(i, ref id);
                charGen.ShowItem(id, 0, 0);
            }
        }

        public Task LoadAsync()
        {
            // Reloads from the file the settings document is already using, so no copy is made
            // when it equals this instance's own file.
            return LoadAsync((settings as SubCXDoc)?.FileName);
        }

        public async Task LoadAsync(string path)
        {
            // Each instance works on its own file named after its SettingsID, in the Settings
            // folder.
            var fileName = $@"Settings\{(string)SettingsID}.xml";
            VerifyLoadFiles(fileName);
            if (path != fileName)
            {
                // Existing overlays are removed before a different file replaces the settings
                // file, so their items and entries do not remain from the previous layout.
                if (Overlays.Any())
                {
                    RemoveAll();
                }
                try
                {
                    // Overwrites this instance's settings file with the chosen one; if the copy
                    // throws, loading stops and the current overlays stay removed.
                    File.Copy(path, fileName, true);
                }
                catch
                {
                    return;
                }
            }
            (settings as SubCXDoc).Open(fileName, false);
            // Reopening the settings document on the copied file must come before loading, because
            // overlays are rebuilt from its nodes.
            await LoadAsync(settings);
        }


        public void ReceiveNotification(object sender, NotifyEventArgs e)
        {
            // Queue messages carry a settings file path (see ReplicateCmd). The instance that sent
            // the message ignores it, so it does not reload its own file.
            if (sender != this && e.MessageType == MessageTypes.Queue)
            {
                LoadAsync(e.Message);
            }
        }

        public void RemoveOverlayFromModel(string id)
        {
            try
            {
                // Any failure from charGen while removing the item is caught and ignored, so
                // removing an overlay continues to update the collection.
                charGen.RemoveItem(id, 0);
            }
            catch (Exception)
            {
            }
        }

        public void Save(string filename)
        {
            var source = (settings as SubCXDoc).FileName;
            // Without an existing settings file there is nothing to save, and the method returns
            // without creating the target.
            if (!File.Exists(source))
            {
                return;
            }
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            File.Copy(source, filename);
        }

        public void SaveSettings()
        {
            foreach (var overlay in Overlays)
            {
                overlay.SaveSettings();
            }
        }

        public void ShowAll()
        {
            charGen.GetItemsCount(out var count);
            string id = default;
            for (var i = 0; i < count; i++)
            {
                charGen.GetItem(i, ref id);
                charGen.ShowItem(id, 1, 0);
            }
        }

        public async Task Update(string id, OverlayEventArgs e)
        {
            try
            {
                // Each property type maps to one charGen item property. Cases that reach the end
                // raise LogChanged for the overlay with the same ID. Cases that return do not.
                switch (e.Type)
                {
                    case OverlayPropertyTypes.Text:
                        UpdateText(id, e.Value);
                        // Date-time and recording-timer overlays, and overlays not in this
                        // collection, get their text updated without raising LogChanged.
                        if ((e.Overlay as DateTimeVM) != null || e.Overlay as RecordingTimerVM != null || !overlays.Contains(e.Overlay)) { return; }
                        break;

                    case OverlayPropertyTypes.PositionX:
                        // The current Y is read back from the item so that only X changes;
                        // PositionY mirrors this for Y.
                        UpdatePosition(id, Convert.ToInt32(e.Value), GetProps(id).ptPos.y);
                        break;

                    case OverlayPropertyTypes.PositionY:
                        UpdatePosition(id, GetProps(id).ptPos.x, Convert.ToInt32(e.Value));
                        break;

                    case OverlayPropertyTypes.FillColor:
                        charGen.SetItemProperties(id, "graphics::color", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.TextColor:
                        charGen.SetItemProperties(id, "text::color", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;

                    case OverlayPropertyTypes.BGColor:
                        charGen.SetItemProperties(id, "cg-props::bg-color", e.Value, string.Empty, 0);
                        var props = GetProps(id);
                        // After the colour change the item's current position is applied again and
                        // the item is shown again; the Transparency case does the same.
                        UpdatePosition(id, props.ptPos.x, props.ptPos.y);
                        charGen.ShowItem(id, 1, 0);
                        break;

                    case OverlayPropertyTypes.Transparency:
                        // The value is read as a 0–100 percentage and converted to the 0–255 range
                        // before being written as the item's alpha.
                        charGen.SetItemProperties(id, "cg-props::alpha", Numbers.ConvertRange(double.Parse(e.Value), 0, 100, 0, 255).ToString(), string.Empty, 0);
                        props = GetProps(id);
                        UpdatePosition(id, props.ptPos.x, props.ptPos.y);
                        charGen.ShowItem(id, 1, 0);
                        break;

                    case OverlayPropertyTypes.Anchor:
                        charGen.SetItemProperties(id, "anchor::screen", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.Font:
                        charGen.SetItemProperties(id, "text::font", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;

                    case OverlayPropertyTypes.FontSize:
                        // The font height is a field of the text properties, so the current
                        // properties are read, changed and written back whole.
                        charGen.TextGetProps(id, out var textProp);
                        textProp.nFontHeight = Convert.ToInt16(e.Value);
                        charGen.TextSetProps(id, ref textProp, 1, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;

                    case OverlayPropertyTypes.StrokeColor:
                        charGen.SetItemProperties(id, "text::outline-color", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;

                    case OverlayPropertyTypes.StrokeThickness:
                        charGen.SetItemProperties(id, "text::outline", e.Value, string.Empty, 0);
                        charGen.ShowItem(id, 1, 0);
                        break;

                    case OverlayPropertyTypes.Shape:
                        charGen.SetItemProperties(id, "graphics::type", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.Width:
                        charGen.SetItemProperties(id, "cg-props::width", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.Height:
                        charGen.SetItemProperties(id, "cg-props::height", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.Logo:
                        charGen.SetItemProperties(id, "img::path", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.BorderThickness:
                        charGen.SetItemProperties(id, "graphics::outline", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.BorderColor:
                        charGen.SetItemProperties(id, "graphics::outline-color", e.Value, string.Empty, 0);
                        break;

                    case OverlayPropertyTypes.DepthValue:
                    case OverlayPropertyTypes.MinimumDepth:
                    case OverlayPropertyTypes.MaximumDepth:
                    case OverlayPropertyTypes.DepthLine:
                    case OverlayPropertyTypes.DepthScale:
                    case OverlayPropertyTypes.HeadingDegrees:
                    case OverlayPropertyTypes.TurnCounter:
                    case OverlayPropertyTypes.Altitude:
                    case OverlayPropertyTypes.AltitudeLine:
                    case OverlayPropertyTypes.MaxAltitude:
                    case OverlayPropertyTypes.MinAltitude:
                    case OverlayPropertyTypes.DepthOutlineColor:
                        // These property types have no charGen mapping here and return without any
                        // item change or LogChanged.
                        return;
                }
                // Any exception in the switch or in this lookup is caught and discarded, so a
                // failed update raises no LogChanged.
                LogChanged?.Invoke(this, Overlays.FirstOrDefault(o => o.ID == e.Overlay.ID));
            }
            catch (Exception)
            {
            }
        }

        public void UpdateItem(string id, string value)
        {
            charGen.SetItemProperties(id, "text", value, string.Empty, 0);
        }

        public void UpdateText(string id, string desc)
        {
            // The text goes through Strings.ToLiteral before it is stored in the text properties
            // and written back with TextSetProps.
            var text = Strings.ToLiteral(desc);

            charGen.TextGetProps(id, out var textProp);
            textProp.bsTextString = text;
            charGen.TextSetProps(id, ref textProp, 1, 0);
        }

        internal void UpdatePosition(string id, int x, int y)
        {
            // The full base properties are read and only the position is replaced, so size and
            // other fields keep their current values.
            charGen.GetItemBaseProps(id, out var _, out var itemProps);
            itemProps.ptPos = new tagPOINT { x = x, y = y };
            charGen.SetItemBaseProps(id, ref itemProps, 0);
        }

        private async Task Add(string overlayType, string id)
        {
            await AddAsync(GetOverlayType(overlayType), id, settings);
        }

        private async Task Add(BaseOverlayVM overlay)
        {
            // isAdding is changed on the dispatcher, where AddCmd's can-execute check reads it; it
            // is set back at the end.
            dispatcher.Invoke(() => { isAdding = true; });
            var type = overlay.GetType();
            (settings as SubCXDoc).Update(overlay.ID, null, new Dictionary<string, string>() { { "type", type.Name.Substring(0, type.Name.Length - 2) } }, true);
            // Handlers are attached before the overlay is added or loads its settings, so property
            // changes raised while loading reach Update.
            AttachEvents(overlay);
            dispatcher.Invoke(() => { Overlays.Add(overlay); });
            // The charGen item is created before the overlay loads its settings, so Update has an
            // item to write those values to.
            AddOverlayToModel(overlay.ID, overlay.ToString());
            await overlay.LoadSettingsAsync();
            // The new overlay stays expanded while every other overlay is minimized.
            SetCurrent(overlay);
            LogAdded?.Invoke(this, overlay);
            dispatcher.Invoke(() => { isAdding = false; });
        }

        private async Task AddAsync(string overlayType)
        {
            await Add(overlayType, GetID());
        }

        private async Task AddAsync(Type overlayType)
        {
            await AddAsync(overlayType, GetID(), settings);
        }

        private async Task AddAsync(string overlayType, string id, ISettingsService settings)
        {
            // "Rectangle" and "Ellipse" are both created as the Shape type. A name that matches no
            // overlay type adds nothing and raises no error.
            var stringType = overlayType == "Rectangle" || overlayType == "Ellipse" ? "Shape" : overlayType;
            var type = OverlayTypes.FirstOrDefault(o => o.Name.ToString() == stringType);
            if (type != null)
            {
                await AddAsync(type, id, settings);
            }
        }

        private async Task AddAsync(Type overlayType, string id, ISettingsService settings)
        {
            // Creation runs on a worker thread; Add moves collection and flag changes onto the
            // dispatcher.
            await Task.Run(async () =>
            {
                // The instance key is the last character of SettingsID.ID. The constructor
                // arguments are the overlay id, this instance's ID, the settings service, an empty
                // communicator list, the matcher properties, the data collection and the data
                // definitions.
                var overlay = SimpleIoc.Default.CreateInstance(SettingsID.ID.Substring(SettingsID.ID.Length - 1), overlayType, new object[] { id, ID, settings, new ICommunicator[] { }, new IOCParameter("matcherProperties", matcherProperties), dataCollection, dataDefinitions }) as BaseOverlayVM;
                await Add(overlay);
            });
        }

        private void AttachEvents(BaseOverlayVM newOverlay)
        {
            foreach (var c in newOverlay.Components)
            {
                c.PropertyChanged += NewOverlay_PropertyChanged;
            }
            newOverlay.OverlaySetup(this);
            // OwnerID is the last character of this instance's ID.
            newOverlay.OwnerID = ID.Last().ToString();
            newOverlay.Moved += NewOverlay_Moved;
            newOverlay.Closed += Overlay_Close;
        }

        private OverlayPropertyTypes GetOverlayPropertyType(PropertyInfo property)
        {
            // Takes the first OverlayPropertyTypeAttribute, including inherited ones; callers
            // check that the attribute is present before calling this.
            return (property.GetCustomAttributes(typeof(OverlayPropertyTypeAttribute), true).First() as OverlayPropertyTypeAttribute).PropertyType;
        }

        private Type GetOverlayType(string overlayType)
        {
            return OverlayTypes.FirstOrDefault(o => o.Name.ToString() == overlayType);
        }

        private CG_ITEM_PROPS GetProps(string id)
        {
            charGen.GetItemBaseProps(id, out _, out var itemProps);
            return itemProps;
        }

        private async Task LoadAsync(ISettingsService settingsService)
        {
            VerifyLoadFiles((settingsService as SubCXDoc)?.FileName);
            // Each node under "SoldeNia" with a "type" attribute becomes an overlay whose ID is
            // the node name. Nodes without the attribute are skipped.
            foreach (var node in settingsService.LoadAll("SoldeNia"))
            {
                var type = node.Attributes.FirstOrDefault(a => a.Key == "type").Value;
                if (type != null)
                {
                    await AddAsync(type + "VM", node.Name, settingsService);
                }
            }
        }

        private void MoveToBack(BaseOverlayVM o)
        {
            // Sending to the back affects three places: index 0 in the collection, the top of the
            // settings document, and a z-order change of -10000 in charGen. MoveToFront does the
            // opposite.
            Overlays.Remove(o);
            Overlays.Insert(0, o);
            (settings as SubCXDoc)?.MoveToTop(o.SettingsID.ID);
            charGen.ChangeItemZOrder(o.SettingsID.ID, -10000);
        }

        private void MoveToFront(BaseOverlayVM o)
        {
            Overlays.Remove(o);
            Overlays.Add(o);
            (settings as SubCXDoc)?.MoveToBottom(o.SettingsID.ID);
            charGen.ChangeItemZOrder(o.SettingsID.ID, 10000);
        }

        private void NewOverlay_Moved(object sender, Directions e)
        {
            if (e == Directions.ToFront)
            {
                MoveToFront(sender as BaseOverlayVM);
            }
            else
            {
                MoveToBack(sender as BaseOverlayVM);
            }
        }

        private void NewOverlay_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender is treated as an overlay. Only properties marked with
            // OverlayPropertyTypeAttribute are forwarded, as their ToString value, to Update under
            // the overlay's settings ID.
            var o = sender as BaseOverlayVM;
            var settingsID = o.SettingsID;
            var propertyName = e.PropertyName;
            var property = sender.GetProperty(propertyName);
            if (property.ContainsAttribute<OverlayPropertyTypeAttribute>())
            {
                var propertyType = GetOverlayPropertyType(property);
                var value = property.GetValue(sender).ToString();
                // Update is started without awaiting it, and the overlay's UpdateCallback runs
                // right after.
                Update((string)settingsID, new OverlayEventArgs(o, propertyType, value));
                o.UpdateCallback(this);
            }
        }

        private void Overlay_Close(object sender, EventArgs e)
        {
            RemoveOverlay(sender as BaseOverlayVM);
        }

        private void Plugin_IsStartedChanged(object sender, bool? e)
        {
            if (!e.HasValue)
            {
                IsEnabled = false;
                return;
            }
            IsEnabled = true;
        }

        private void RemoveAll()
        {
            if (Overlays.Count == 0)
            {
                return;
            }
            // A snapshot is iterated because RemoveOverlay removes each overlay from the live
            // collection.
            foreach (var c in overlays.ToList())
            {
                c.Close();
                RemoveOverlay(c);
            }
        }

        private void RemoveEvents(BaseOverlayVM oldOverlay)
        {
            foreach (var c in oldOverlay.Components)
            {
                c.PropertyChanged -= NewOverlay_PropertyChanged;
            }
            oldOverlay.Moved -= NewOverlay_Moved;
            oldOverlay.Closed -= Overlay_Close;
        }

        private void RemoveOverlay(BaseOverlayVM overlayControl)
        {
            var id = overlayControl.SettingsID;
            // Handlers are detached first, so nothing raised while the overlay is torn down
            // reaches Update or the move and close handlers.
            RemoveEvents(overlayControl);
            overlayControl.Remove();
            RemoveOverlayFromModel(id.ID);
            // Removal from the collection runs on the dispatcher, the same as the add in Add.
            dispatcher.Invoke(() => { return Overlays.Remove(overlayControl); });
        }

        private void SetCurrent(BaseOverlayVM newOverlay)
        {
            foreach (var overlay in Overlays.ToList())
            {
                if (overlay != newOverlay)
                {
                    // Each minimize runs on the dispatcher because it affects overlays in the user
                    // interface.
                    dispatcher.Invoke(() => { overlay.Minimize(); });
                }
            }
        }

        private void VerifyLoadFiles(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            var file = new FileInfo(path);
            // Considers files in the target's folder whose names start with "Overlay" and end in
            // ".xml".
            var files = file.Directory.GetFiles().Where(s => s.Name.StartsWith("Overlay") && s.Extension == ".xml");
            if (files != null)
            {
                // When Overlay0.xml exists, every OverlayN.xml is moved up one number, starting at
                // the highest, and Overlay0.xml is then deleted. Example with Overlay0.xml and
                // Overlay1.xml (count 2): Overlay1 is copied to Overlay2, then Overlay0 is copied
                // over Overlay1, and Overlay0 is deleted, leaving Overlay1 and Overlay2.
                if (files.Select(f => f.Name).Contains("Overlay0.xml"))
                {
                    for (var i = files.Count(); i > 0; i--)
                    {
                        if (File.Exists($@"{file.DirectoryName}\Overlay{i}.xml"))
                        {
                            File.Delete($@"{file.DirectoryName}\Overlay{i}.xml");
                        }
                        // Working from the highest number down means each file is copied on to the
                        // next number before it is overwritten.
                        File.Copy($@"{file.DirectoryName}\Overlay{i - 1}.xml", $@"{file.DirectoryName}\Overlay{i}.xml");

                    }
                    File.Delete(file.DirectoryName + @"\Overlay0.xml");
                }
            }
        }

        #endregion Methods
    }
}
