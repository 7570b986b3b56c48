/*
 * Keeps help text loaded from settings entries in a table keyed by entry name, with one attribute
 * map per entry, plus a separate map from shortcut keys to entry names. AddToRepository merges
 * every entry returned by settings.LoadAll("SoldeNia") into both tables. GetHelp normalizes the
 * key it is given and reads title, info and shortcut, storing the info in Help before raising
 * SourceChanged and then Notify. Load turns a shortcut key into an entry name. The parameterless
 * constructor registers the instance with MessageRouter.Instance, and the settings constructor
 * runs it before loading.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.EventArgsLibrary;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Settings.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MessageTypes = SymeBex.Messaging.Models.MessageTypes;

namespace SoldeNia.Core.Desktop.Messaging.Services;
public class XMLHelpService : IHelpService, INotifier, ILoader<string, string>
{
    /// <summary>
    /// Maps an entry name to its attributes. Loading overwrites attribute values, and GetHelp can
    /// add placeholder entries.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> helpDictionary = new Dictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// Maps a shortcut key to an entry name. The first entry to claim a key keeps it.
    /// </summary>
    private readonly Dictionary<string, string>                     shortcuts      = new Dictionary<string, string>();
    private          RelayCommand<string>?                          getCmd;
    private          string                                         help = "";
    public XMLHelpService() { MessageRouter.Instance.Add(this); }
    public XMLHelpService(ISettingsService settings) : this() => AddToRepository(settings);
    /// <summary>
    /// The command is created on first access and reused after that. It passes its parameter
    /// straight to GetHelp.
    /// </summary>
    public RelayCommand<string> GetHelpCmd => getCmd ?? (getCmd = new RelayCommand<string>(GetHelp));
    public string Help
    {
        get => help;
        private set
        {
            if (help == value) return;
            help = value;
        }
    }
    public void AddToRepository(ISettingsService settings)
    {
        foreach (var info in settings.LoadAll("SoldeNia"))
        {
            string key = info.Name;
            if (!helpDictionary.Keys.Contains(key))
                helpDictionary.Add(key, new Dictionary<string, string>());
            // Attributes are merged, not replaced. A later entry with the same name overwrites the
            // values it repeats and keeps the ones it leaves out.
            foreach (var attribute in info.Attributes)
                if (!helpDictionary[key].ContainsKey(attribute.Key))
                    helpDictionary[key].Add(attribute.Key, attribute.Value);
                else
                    helpDictionary[key][attribute.Key] = attribute.Value;
            // Only entries that have a "shortcut" attribute register keys. If "shortcutKey"
            // exists, its comma-separated pieces are used without trimming, so "F1, Ctrl+H" yields
            // "F1" and " Ctrl+H".
            if (info.Attributes.ContainsKey("shortcut"))
            {
                List<string> keys = new List<string>();
                if (info.Attributes.ContainsKey("shortcutKey"))
                    keys = info.Attributes["shortcutKey"].Split(',').ToList();
                else
                    keys.Add(info.Attributes["shortcut"]);
                foreach (string sc in keys)
                    if (!shortcuts.ContainsKey(sc))
                        shortcuts.Add(sc, info.Name);
            }
        }
    }
    /// <summary>
    /// Runs the same merge on a thread-pool thread.
    /// </summary>
    public async Task AddToRepositoryAsync(ISettingsService settings) => await Task.Run(() => AddToRepository(settings));
    public void GetHelp(string entry)
    {
        // A null or empty key throws before any lookup happens.
        if (string.IsNullOrEmpty(entry)) throw new NotImplementedException("Control HelpKey must be set.\nie. HelpKey=\"InitializeVideo\"");
        // Spaces, '&', '/' and '\' are removed, so "Save / Load" becomes "SaveLoad". Names loaded
        // from settings are stored as they are, so a lookup only hits names that lack these
        // characters.
        entry = Validate(entry);
        // An unknown key gets a placeholder entry that stays cached, so later calls with the same
        // key find it directly.
        if (!helpDictionary.ContainsKey(entry))
        {
            helpDictionary.Add(entry, new Dictionary<string, string>());
            helpDictionary[entry].Add("title", "Entry does not exist.");
            helpDictionary[entry].Add("info", "Entry does not exist.");
            helpDictionary[entry].Add("shortcut", "");
        }
        string title    = helpDictionary[entry]["title"];
        string info     = helpDictionary[entry]["info"];
        // The shortcut is optional here, while title and info are read without a check.
        string shortcut = helpDictionary[entry].ContainsKey("shortcut") ? helpDictionary[entry]["shortcut"] : string.Empty;
        HelpEventArgs args = new HelpEventArgs(title, info, shortcut);
        // Help is set before the events are raised, so handlers read the new text.
        Help = info;
        OnSourceChanged(args);
        OnNotify(new NotifyEventArgs(args, MessageTypes.Help));
    }
    /// <summary>
    /// Returns the entry name registered for a shortcut, or an empty string if there is none.
    /// </summary>
    public string Load(string key)
    {
        if (!shortcuts.ContainsKey(key))
            return string.Empty;
        return shortcuts[key];
    }
    private static string     Validate(string entry)          => entry.Replace(" ", "").Replace("&", "").Replace("/", "").Replace("\\", "");
    public event EventHandler<NotifyEventArgs>? Notify;
    public event EventHandler<HelpEventArgs>? SourceChanged;
    public void OnNotify(NotifyEventArgs    e) => Notify?.Invoke(this, e);
    private void OnSourceChanged(HelpEventArgs e) => SourceChanged?.Invoke(this, e);
}
