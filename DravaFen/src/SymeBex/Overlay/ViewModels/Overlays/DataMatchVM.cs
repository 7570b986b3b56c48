/*
 * View model for one data-match setting. It stores the expression, header, format and match type,
 * and copies each change into its own Matcher. Once an input communicator is selected, every
 * non-empty message it receives is passed to the matcher and, subject to the header filter,
 * recorded as the latest data. The matcher's results arrive through Matcher_MatchUpdated, become
 * LatestMatch and are raised again as this object's MatchUpdated event. ApplySettingsAsync copies
 * settings from a clone and reselects the input by matching its text form.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Standard.Interfaces;
using SymeBex;
using SymeBex.Attributes;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.ViewModels;
using System.Reflection;
using System.Windows.Controls;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace SymeBex.Overlay.ViewModels.Overlays;

[Obfuscation(Exclude = true)]
public class DataMatchVM : ObservableObject, ISetting, IId
{
    /// <summary>
    /// Each instance owns its own matcher.
    /// </summary>
    private readonly Matcher matcher = new();
    private string expressionToMatch;
    private string format;

    private string headerToMatch;
    private string latestData;

    private string latestMatch;
    private MatchTypes matchType;

    private ISenderReceiver<CommunicationData> selected;

    private RelayCommand<SelectionChangedEventArgs> selectionChangedCmd;

    /// <summary>
    /// Used for deserialization. It sets only Id, so InputCollection stays null and no events are
    /// wired. ApplySettingsAsync needs the other constructor.
    /// </summary>
    [JsonConstructor]
    public DataMatchVM(int id)
    {
        Id = id;
    }

    [PreferredConstructor]
    public DataMatchVM(int id, DataIOCollectionVM inputs)
    {
        Id = id;
        InputCollection = inputs;

        matcher.MatchUpdated += Matcher_MatchUpdated;
        // A new Selected gets its DataReceived subscription here. Removing the handler from the
        // old input is left to SelectionChangedCmd. Assigning the same object again raises no
        // change, so it is not subscribed twice.
        PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Selected) && Selected != null)
            {
                Selected.DataReceived += SenderReceiver_DataReceived;
            }
        };
    }

    public event EventHandler<string> MatchUpdated;

    public string ExpressionToMatch
    {
        get => expressionToMatch;
        set
        {
            // Setting an expression switches the mode to Expression, and setting a header switches
            // it to Header, so whichever was set last decides the mode.
            if (Set(ref expressionToMatch, value))
            {
                matcher.ExpressionToMatch = value;
                MatchType = MatchTypes.Expression;
            }
        }
    }

    public string Format
    {
        get => format;
        set
        {
            if (Set(ref format, value))
            {
                matcher.Format = value;
            }
        }
    }

    public string HeaderToMatch
    {
        get => headerToMatch;
        set
        {
            if (Set(ref headerToMatch, value))
            {
                matcher.HeaderToMatch = value;
                MatchType = MatchTypes.Header;
            }
        }
    }

    [PrimaryKey]
    public int Id { get; set; }

    [JsonIgnore] public DataIOCollectionVM InputCollection { get; }

    [JsonIgnore]
    public string LatestData
    {
        get => latestData;
        private set => Set(ref latestData, value);
    }

    [JsonIgnore]
    public string LatestMatch
    {
        get => latestMatch;
        private set
        {
            if (Set(ref latestMatch, value))
            {
                MatchUpdated?.Invoke(this, value);
            }
        }
    }

    public Matcher Matcher => matcher;

    public MatchTypes MatchType
    {
        get => matchType;
        set
        {
            // The matcher receives the value even when Set reports no change.
            Set(ref matchType, value);
            matcher.MatchType = value;
        }
    }

    public ISenderReceiver<CommunicationData> Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }

    [JsonIgnore]
    public RelayCommand<SelectionChangedEventArgs> SelectionChangedCmd => selectionChangedCmd ??= new RelayCommand<SelectionChangedEventArgs>(s =>
    {
        // Only the first removed item is unsubscribed.
        if (s.RemovedItems.Count > 0)
        {
            if (s.RemovedItems[0] is ISenderReceiver<CommunicationData> dataIO)
            {
                dataIO.DataReceived -= SenderReceiver_DataReceived;
            }
        }
    });

    public async Task ApplySettingsAsync(object clone)
    {
        var dvm = (DataMatchVM)clone;
        Id = dvm.Id;
        ExpressionToMatch = dvm.ExpressionToMatch;
        Format = dvm.Format;
        HeaderToMatch = dvm.HeaderToMatch;
        // MatchType is assigned after the expression and the header, so the clone's mode wins over
        // the one those setters chose.
        MatchType = dvm.MatchType;

        // The input is found by comparing ToString text. With no match the current selection
        // stays; with several, the first is taken.
        if (InputCollection.Communicators.Any(c => c.ToString() == dvm.Selected?.ToString()))
        {
            Selected = InputCollection.Communicators.First(c => c.ToString() == dvm.Selected.ToString());
        }
    }

    public string Parse(string data) => matcher.Parse(data);

    private void Matcher_MatchUpdated(object sender, string e) => LatestMatch = e;

    private async void SenderReceiver_DataReceived(object sender, string e)
    {
        if (string.IsNullOrEmpty(e)) return;

        // The matcher sees every non-empty message. The header filter below limits only what
        // LatestData records.
        await matcher.ParseAsync(e);

        // In Header mode, messages that do not start with the header are dropped. An empty header
        // lets every message through.
        if (MatchType == MatchTypes.Header && !string.IsNullOrEmpty(HeaderToMatch) && !e.StartsWith(HeaderToMatch))
        {
            return;
        }

        LatestData = e;
    }
}
