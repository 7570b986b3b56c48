/*
 * Wraps a Matcher so its settings can be bound and persisted: each savable setter forwards its
 * value to the matcher, and the matcher's results flow back through LatestMatch, which raises
 * MatchUpdated for listeners. LoadSettingsAsync also moves settings stored under older keys into
 * HeaderToMatch and Format, deleting those keys once read.
 */
using SymeBex.Interfaces;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System;
using System.Threading.Tasks;

namespace SymeBex.Overlay.ViewModels;

public class MatcherVM : BaseOverlayVM
{
    private string expressionToMatch;
    private string format;
    private string headerToMatch;
    private string latestMatch;
    private MatchTypes matchType;

    private readonly Matcher matcher = new();

    public event EventHandler<string>? MatchUpdated;

    public MatcherVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
    {
        matcher.MatchUpdated += Matcher_MatchUpdated;
    }

    [Savable]
    public string ExpressionToMatch
    {
        get => expressionToMatch;
        set
        {
            // Forwarded only when Set reports a change, so assigning the same value again leaves
            // the matcher untouched.
            if (Set(nameof(ExpressionToMatch), ref expressionToMatch, value))
                matcher.ExpressionToMatch = value;
        }
    }

    [Savable]
    public string Format
    {
        get => format;
        set
        {
            if (Set(nameof(Format), ref format, value))
                matcher.Format = value;
        }
    }

    [Savable]
    public string HeaderToMatch
    {
        get => headerToMatch;
        set
        {
            if (Set(nameof(HeaderToMatch), ref headerToMatch, value))
            {
                matcher.HeaderToMatch = value;
            }
        }
    }

    public string LatestMatch
    {
        get => latestMatch;
        private set
        {
            // MatchUpdated fires only when the match text changes; a repeated identical match
            // raises nothing.
            if (Set(nameof(LatestMatch), ref latestMatch, value))
                MatchUpdated?.Invoke(this, value);
        }
    }

    [Savable]
    public MatchTypes MatchType
    {
        get => matchType;
        set
        {
            Set(nameof(MatchType), ref matchType, value);
            // Unlike the other setters, this forwards to the matcher even when Set reports no
            // change.
            matcher.MatchType = value;
        }
    }

    public override void Close()
    {
        matcher.MatchUpdated -= Matcher_MatchUpdated;
        base.Close();
    }

    public override object GetPropertyObject()
    {
        return new
        {
            Match = Format,
            HeaderToMatch
        };
    }

    public override async Task LoadSettingsAsync()
    {
        string? savedMatchType = default;
        // MatchType is stored as text and parsed by name; a missing or unparsable value keeps the
        // current type. This runs before the base load.
        if (settings.TryLoad(nameof(MatchType), ref savedMatchType) && Enum.TryParse(savedMatchType, out MatchTypes m))
        {
            MatchType = m;
        }

        await base.LoadSettingsAsync();

        string key;

        key = $"{nameof(HeaderToMatch)}{SettingsID.ID.TrimEnd('\\')}";
        string? header = default;
        if (settings.TryLoad(key, ref header))
        {
            HeaderToMatch = header;
            // Removing the key makes this migration happen only once.
            settings.Remove(key);
        }

        // Each comma-separated name is appended to Format as a placeholder with a trailing space,
        // e.g. "A,B" adds "{A} {B} ".
        key = $"CellsToMatch{SettingsID.ID.TrimEnd('\\')}";
        string? cellNames = default;
        if (settings.TryLoad(key, ref cellNames))
        {
            foreach (var c in cellNames.Split(','))
            {
                Format += $"{{{c}}} ";
            }
            settings.Remove(key);
        }

        key = $@"{(string)SettingsID}\CellsToMatch";
        string? keyNames = default;
        if (settings.TryLoad(key, ref keyNames))
        {
            foreach (var k in keyNames.Split(','))
            {
                // Empty names are skipped here, so "A,,B" adds "{A} {B} ".
                Format += !string.IsNullOrEmpty(k) ? $"{{{k}}} " : string.Empty;
            }
            settings.Remove(key);
        }
    }

    public async Task ParseAsync(string data)
    {
        await matcher.ParseAsync(data);
    }

    private void Matcher_MatchUpdated(object? sender, string e)
    {
        LatestMatch = e;
    }
}
