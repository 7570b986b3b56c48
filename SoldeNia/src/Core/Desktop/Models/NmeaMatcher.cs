/*
 * Picks one NMEA sentence out of incoming text by its header, splits it on commas, and rebuilds it
 * as the header plus the fields placed into a positional format string. When no header is set, it
 * learns one from the first field if that field starts with $. The format is regenerated to one
 * placeholder per field when the field count stops matching LatestMatchData. Parsing returns empty
 * text until SetDefs supplies definitions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.Models;

namespace SoldeNia.Core.Desktop.Models;

public class NmeaMatcher : IMatcher, INotifyPropertyChanged
{
    private string format = "{0}";

    private string headerToMatch = string.Empty;

    private string latestMatch = string.Empty;

    private DateTime latestMatchTime = DateTime.MinValue;

    private IEnumerable<NmeaDefinition> defs;
    private int fieldsCount = 0;
    private RelayCommand updateDefCmd;


    public NmeaMatcher()
    {
        // Each field added to LatestMatchData gets a handler that raises PropertyChanged for
        // LatestMatchData when the field's Name changes, so bindings to the whole list refresh.
        LatestMatchData.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null && e.NewItems.Count > 0)
            {
                foreach (var o in e.NewItems)
                {
                    var field = (NmeaField)o;
                    field.PropertyChanged += (__, ee) =>
                    {
                        if (ee.PropertyName == nameof(NmeaField.Name))
                        {
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatestMatchData)));
                        }
                    };
                }
            }
        };
    }

    public NmeaMatcher(IEnumerable<NmeaDefinition> defs) : this() => SetDefs(defs);

    public event EventHandler<NmeaDefinition> DefinitionUpdated;

    public event EventHandler<string> MatchUpdated;

    public event PropertyChangedEventHandler? PropertyChanged;

    [JsonIgnore]
    public int FieldsCount
    {
        get => fieldsCount;
        set
        {
            if (fieldsCount == value) return;
            fieldsCount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FieldsCount)));
        }
    }

    [JsonIgnore]
    public string Format
    {
        get => format;
        set
        {
            if (format == value) return;
            format = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Format)));
        }
    }

    /// <summary>
    /// Of the public properties, only HeaderToMatch is left to JSON serialization, so a learned
    /// header is saved while format and match state are not.
    /// </summary>
    [JsonProperty]
    public string HeaderToMatch
    {
        get => headerToMatch;
        set
        {
            if (headerToMatch == value) return;
            headerToMatch = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HeaderToMatch)));
        }
    }

    [JsonIgnore]
    public string LatestMatch
    {
        get => latestMatch;
        private set
        {
            // PropertyChanged and MatchUpdated fire only when the rebuilt text differs, so
            // repeated identical sentences raise nothing, though LatestMatchTime is still
            // refreshed.
            if (latestMatch != value)
            {
                latestMatch = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatestMatch)));
                MatchUpdated?.Invoke(this, value);
            }
        }
    }

    [JsonIgnore]
    public DateTime LatestMatchTime
    {
        get => latestMatchTime;
        private set => latestMatchTime = value;
    }

    [JsonIgnore]
    public ObservableCollection<NmeaField> LatestMatchData { get; } = new();

    [JsonIgnore]
    public string MatchType { get; set; } = "Header";

    [JsonIgnore]
    public RelayCommand UpdateDefCmd => updateDefCmd
        ?? (updateDefCmd = new RelayCommand(() => { UpdateDefinition(); }, () => defs is not null));

    public string Parse(string data)
    {
        if (string.IsNullOrEmpty(data)) return string.Empty;

        if (defs is null) return string.Empty;

        var fields = HeaderParse(data).ToArray();

        // FieldsCount excludes the header. It is set before the emptiness check, so when no
        // sentence is found it is left at -1.
        FieldsCount = fields.Length - 1;

        if (!fields.Any()) return string.Empty;

        if (string.IsNullOrEmpty(HeaderToMatch))
        {
            if (!string.IsNullOrEmpty(fields[0]) && fields[0].StartsWith("$")) HeaderToMatch = fields[0];
        }

        // result takes the Format in effect before the SetFormat call below, so a regenerated
        // format is used from the next call.
        var result = Format.ToLiteral();

        if (LatestMatchData.Count != FieldsCount) SetFormat(FieldsCount);

        result = HeaderToMatch + "," + result;

        for (var i = 1; i <= FieldsCount; i++)
        {
            // Placeholder {i-1} receives fields[i]. For $GPGGA,12,34 the fields are $GPGGA, 12 and
            // 34, so {0} becomes 12 and {1} becomes 34.
            result = result.Replace("{" + (i - 1) + "}", fields[i]);
        }

        LatestMatchTime = DateTime.Now;

        LatestMatch = result.ToString();

        return LatestMatch;
    }

    public async Task ParseAsync(string data)
    {
        await Task.Run(() => Parse(data));
    }

    public void SetDefs(IEnumerable<NmeaDefinition> defs)
    {
        this.defs = defs;
    }

    private IEnumerable<string> HeaderParse(string data)
    {
        var lines = data.Split('\n');

        // With a header set, only the first line starting with it is used. If no line does, data
        // becomes null and no fields are returned.
        data = string.IsNullOrEmpty(HeaderToMatch) ? data : lines.FirstOrDefault(l => l.StartsWith(HeaderToMatch));

        if (data is not null) return Regex.Split(data, ",");

        return new string[0];
    }

    private void SetFormat(int fieldsCount)
    {
        var indeces = new uint[fieldsCount];
        // For three fields this builds indices 0, 1, 2 and a Format of {0},{1},{2}.
        for (uint i = 0; i < fieldsCount; i++) indeces[i] = i;

        SetFormat(indeces);
    }

    private void SetFormat(uint[] indeces)
    {
        Format = string.Join(",", indeces.Select(i => $"{{{i}}}"));
    }

    private void UpdateDefinition()
    {
        // This is reached only through UpdateDefCmd, whose CanExecute requires defs. For a
        // definition with three fields and five entries in LatestMatchData, entries 3 and 4 get
        // empty names.
        var def = defs.FirstOrDefault(d
            => d.Header == HeaderToMatch);

        if (def is not null)
        {
            for (var i = 0; i < LatestMatchData.Count; i++)
            {
                if (i >= def.Fields.Count)
                    LatestMatchData[i].Name = string.Empty;
            }
        }
    }
}
