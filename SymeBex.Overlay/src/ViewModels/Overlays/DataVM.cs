/*
 * Shows data from one chosen communicator as text in a child TextVM overlay, along one of two
 * paths chosen by MatchType. With DefinedData, DataUpdated events from the repo for the selected
 * source fill a keyed dictionary of values and arrival times. Each "{key}" in Format is then
 * replaced by its value, and a one-second timer drops entries older than ten seconds and redraws.
 * With any other MatchType, raw text from the source's DataReceived goes to Matcher.ParseAsync,
 * and Matcher_MatchUpdated writes the result to the overlay. The dictionary is shared between the
 * timer thread and the repo event, so every access holds dataLock.
 */
namespace SymeBex.Overlay.ViewModels.Overlays
{
  using GalaSoft.MvvmLight.CommandWpf;
  using SoldeNia.Core.Features.DefinedData;
  using SymeBex.Communicators;
  using SymeBex.Communicators.DataTypes;
  using SymeBex.Communicators.Interfaces;
  using SymeBex.Extensions;
  using SymeBex.Interfaces;
  using SymeBex.Settings;
  using SymeBex.Settings.Interfaces;
  using SymeBex.ViewModels;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Threading.Tasks;
  using System.Timers;
  using System.Windows.Controls;

  public class DataVM : CommunicationOverlayVM
  {
    private readonly DefinedDataRepo dataRepo;
    /// <summary>
    /// Values whose timestamp is older than this are removed by CleanupTimer_Elapsed.
    /// </summary>
    private readonly TimeSpan ttl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Interval in milliseconds. System.Timers.Timer raises Elapsed on a thread-pool thread, which
    /// is why data needs a lock.
    /// </summary>
    private readonly Timer cleanupTimer = new(1000);

    private RelayCommand addDefinitionCmd;
    /// <summary>
    /// Maps a definition name to its latest non-empty value and the time it arrived.
    /// </summary>
    private Dictionary<string, (string, DateTime)> data = new();
    private readonly object dataLock = new();
    /// <summary>
    /// Holds the name of the last non-null selection. It survives Selected becoming null, so the
    /// source can be bound again by name later.
    /// </summary>
    private string lastSelected;
    private MatchTypes matchType;
    private string format = string.Empty;
    private ISenderReceiver<CommunicationData> selected;
    private string selectedDefinition;
    private string selectedString;
    private RelayCommand<SelectionChangedEventArgs> selectionChangedCmd;

    public DataVM(string id,
                  ISettingsService settings,
                  DataIOCollectionVM inputs,
                  IDispatcher dispatcher,
                  DefinedDataRepo dataRepo)
      : base(id, settings, dispatcher)
    {
      // The child TextVM holds the rendered text and starts as "UDP". Its own components are
      // flattened into this overlay's component list.
      TextOverlay = new TextVM(id, settings, dispatcher) { TextOverlay = "UDP" };
      Components.Add(TextOverlay);
      Components.AddRange(TextOverlay.Components);

      this.dataRepo = dataRepo;

      InputCollection = inputs;
      // A source that disappears and comes back can be reselected when the communicator list
      // changes.
      InputCollection.Communicators.CollectionChanged += Communicators_CollectionChanged;

      dataRepo.DataUpdated += ParsingService_DataDefined;

      cleanupTimer.Elapsed += CleanupTimer_Elapsed;
      cleanupTimer.Start();
    }

    /// <summary>
    /// The triple braces give a literal placeholder: with SelectedDefinition "Speed", "{Speed}" is
    /// appended to Format.
    /// </summary>
    public RelayCommand AddDefinitionCmd => addDefinitionCmd ?? (addDefinitionCmd = new RelayCommand(() =>
        {
          if (string.IsNullOrEmpty(SelectedDefinition))
            return;
          Format += $"{{{SelectedDefinition}}}";
        }));

    public ObservableCollection<string> IncomingDataDefinitions { get; } = new ObservableCollection<string>();

    [Savable]
    public string Format
    {
      get => format;
      set => Set("Format", ref format, value);
    }

    public DataIOCollectionVM InputCollection { get; }

    [Savable]
    public MatchTypes MatchType
    {
      get => matchType;
      set
      {
        // Matcher.MatchType is only written when the value actually changes.
        if (!Set(nameof(MatchType), ref matchType, value))
          return;
        Matcher.MatchType = value;
      }
    }

    public ISenderReceiver<CommunicationData> Selected
    {
      get => selected;
      set
      {
        // SelectedString follows the selection, null included. lastSelected only takes non-null
        // selections, so the previous name is kept for rebinding.
        if (Set(nameof(Selected), ref selected, value))
          SelectedString = value?.ToString();
        if (value is not null)
          lastSelected = SelectedString;
      }
    }

    public string SelectedDefinition
    {
      get => selectedDefinition;
      set => Set("SelectedDefinition", ref selectedDefinition, value);
    }

    [Savable]
    public string SelectedString
    {
      get => selectedString;
      set => Set("SelectedString", ref selectedString, value);
    }

    public RelayCommand<SelectionChangedEventArgs> SelectionChangedCmd => selectionChangedCmd ?? (selectionChangedCmd = new RelayCommand<SelectionChangedEventArgs>((s) =>
        {
          // The item that lost selection is unsubscribed before the new one subscribes, so each
          // source feeds this overlay only while selected.
          if (s.RemovedItems.Count > 0 && s.RemovedItems[0] is ISenderReceiver<CommunicationData> sr)
            sr.DataReceived -= SenderReceiver_DataReceived;
          if (Selected is not null)
            if (Selected is { } sr2)
              sr2.DataReceived += SenderReceiver_DataReceived;
          if (Selected is null)
            return;
          // The list is rebuilt from the repo's known keys for the new source. If Format is blank,
          // it defaults to one "name: {name}" line per key.
          IncomingDataDefinitions.Clear();
          if (!dataRepo.Data.ContainsKey(Selected))
            return;
          foreach (var definition in dataRepo.Data[Selected].GetData().Select(v => v.Key))
            IncomingDataDefinitions.Add(definition);
          if (string.IsNullOrEmpty(Format.Trim()))
            Format = string.Join("\n", IncomingDataDefinitions.Select(d => $"{d}: {{{d}}}"));
        }));

    public TextVM TextOverlay { get; }

    public override void Close()
    {
      // Detaches the handlers this overlay attached to the matcher, the selected source, the repo
      // and the cleanup timer before the base closes.
      Matcher.MatchUpdated -= Matcher_MatchUpdated;
      Matcher.Close();
      if (Selected is not null)
        Selected.DataReceived -= SenderReceiver_DataReceived;
      dataRepo.DataUpdated -= ParsingService_DataDefined;
      cleanupTimer.Elapsed -= CleanupTimer_Elapsed;
      base.Close();
    }

    public override object GetPropertyObject()
    {
      return GetHashCode(); //We want to replace this even when its the same class. some properties might be different.
    }

    /// <summary>
    /// Matcher settings load first so MatchType can take the matcher's value. After the base load,
    /// a non-empty SelectedString reopens that source by name.
    /// </summary>
    public override async Task LoadSettingsAsync()
    {
      if (Matcher is not null)
        await Matcher.LoadSettingsAsync();
      MatchType = Matcher.MatchType;
      await base.LoadSettingsAsync();
      if (SelectedString is not null && SelectedString != "")
      {
        lastSelected = SelectedString;
        OpenDataSourceByName(SelectedString);
      }
    }

    public override string ToString()
    {
      return TextOverlay.ToString();
    }

    protected override void Matcher_MatchUpdated(object sender, string e) => TextOverlay.TextOverlay = e;

    protected override void TimeoutTimer_Tick(object sender, EventArgs e)
    {
      // A lost connection replaces the overlay text instead of leaving the last value on screen.
      TextOverlay.TextOverlay = "Connection Timeout";
      StopTimeout(this, "Connection Lost");
    }

    private void CleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // Get elements older than Time to Live
      List<KeyValuePair<string, (string, DateTime)>> oldData;
      lock (dataLock)
      {
        // The cutoff is worked out per tick: a value stamped 11 seconds ago is removed, one
        // stamped 9 seconds ago stays. Removal happens under the lock, but the redraw happens
        // outside it.
        oldData = data.Where((d) => d.Value.Item2 < DateTime.Now - ttl).ToList();
        // Remove them from our dictionary
        foreach (var d in oldData)
          if (d.Key is not null)
            data.Remove(d.Key);
      }

      // If there are any
      if (oldData.Any())
      {
        //Update overlay
        UpdateOverlay();
      }
    }

    private void Communicators_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      // Only rebinds while nothing is selected, so a live selection is never replaced.
      if (Selected is null)
        OpenDataSourceByName(lastSelected);
    }

    private void OpenDataSourceByName(string sourceName)
    {
      // Sources are matched by their ToString text. If none matches, Selected becomes null and
      // nothing subscribes.
      Selected = InputCollection.Communicators.FirstOrDefault(c => c.ToString() == sourceName);
      if (Selected is not null)
        Selected.DataReceived += SenderReceiver_DataReceived;
    }

    // Defined Data
    private void ParsingService_DataDefined(object sender, Dictionary<string, string> e)
    {
      // Repo updates count only when they come from the selected source and only in DefinedData
      // mode.
      if (sender != Selected)
        return;
      if (MatchType != MatchTypes.DefinedData)
        return;
      if (e is null || e.Count == 0)
        return;
      foreach (var definition in e.Keys)
        Dispatcher.Invoke(() =>
        {
          if (!IncomingDataDefinitions.Contains(definition))
            IncomingDataDefinitions.Add(definition);
        });

      // See if there is new or changed data to update the overlay
      lock (dataLock)
        foreach (var kv in e)
          if (!string.IsNullOrEmpty(kv.Value))
            // Update or Add the values in our dictionary
            data.Update(kv.Key, (kv.Value, DateTime.Now));

      UpdateOverlay();
    }

    /// <summary>
    /// Used for every MatchType except DefinedData, which is fed by the repo instead. The raw text
    /// is forwarded only after the matcher has parsed it.
    /// </summary>
    private async void SenderReceiver_DataReceived(object sender, string e)
    {
      if (MatchType == MatchTypes.DefinedData)
        return;
      await Matcher.ParseAsync(e);
      InvokeDataRecieved(e);
    }

    // Defined Data
    private void UpdateOverlay()
    {
      // The copy taken under the lock lets the string replacement run without holding it.
      KeyValuePair<string, (string, DateTime)>[] snapshot;
      lock (dataLock)
        snapshot = data.ToArray();
      // Build the string
      if (string.IsNullOrEmpty(Format))
        // set to default
        Format = string.Join("\n", snapshot.Select(d => $"{d.Key}: {{{d.Key}}}"));

      string dFormat = Format;
      // With Format "Speed: {Speed}" and Speed holding "42", the result is "Speed: 42". A
      // placeholder whose key is missing or expired stays as literal text.
      foreach (var d in snapshot)
        dFormat = dFormat.Replace($"{{{d.Key}}}", d.Value.Item1);
      TextOverlay.TextOverlay = dFormat;
    }
  }
}
