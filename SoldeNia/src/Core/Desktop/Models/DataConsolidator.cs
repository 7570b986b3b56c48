/*
 * View-model object holding a list of NMEA matchers, output fields, an enabled flag, an output
 * string and a current NMEA definition. It raises DefinitionChanged when the definition actually
 * changes. Every constructor chains into the two-argument one, which takes the given matcher
 * collection and subscribes to its changes before setting the definition. A definition list passed
 * to SetDefs is kept for the definition-update command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;

namespace SoldeNia.Core.Desktop.Models;

public class DataConsolidator : ObservableObject, INotifier
{
    private RelayCommand<NmeaField> addCmd;

    private RelayCommand clearCmd;

    private NmeaDefinition definition;
    private IEnumerable<NmeaDefinition> defs;
    private bool isEnabled;
    private string output;
    private RelayCommand updateDefCmd;

    [PreferredConstructor]
    public DataConsolidator()
        : this(new ObservableCollection<NmeaMatcher>())
    {
    }

    public DataConsolidator(
        ObservableCollection<NmeaMatcher> nmeaMatchers)
        : this(nmeaMatchers, null)
    {
    }

    public DataConsolidator(NmeaDefinition def)
        : this(new ObservableCollection<NmeaMatcher>(), def)
    {
    }

    public ObservableCollection<NmeaMatcher> NmeaMatchers { get; } = new();

    public ObservableCollection<NmeaField> OutputFields { get; } = new();

    /// <summary>
    /// The def argument is stored as the initial Definition.
    /// </summary>
    public DataConsolidator(ObservableCollection<NmeaMatcher> nmeaMatchers,
        NmeaDefinition def)
    {
        // This replaces the empty collection from the property initializer, so NmeaMatchers is
        // always the instance passed in. Later additions the caller makes to it reach the
        // subscribed handler.
        NmeaMatchers = nmeaMatchers;
        nmeaMatchers.CollectionChanged += NmeaMatchers_CollectionChanged;
        // Set returns false when def is null, because the field is already null, so no
        // DefinitionChanged fires then. No handler can be attached yet during construction anyway.
        Definition = def;
    }

    public event EventHandler<NmeaDefinition> DefinitionChanged;

    public event EventHandler<string> HeaderChanged;

    public event EventHandler<NotifyEventArgs> Notify;

    public RelayCommand<NmeaField> AddCmd => addCmd
        ?? (addCmd = new RelayCommand<NmeaField>(f => { }));

    public RelayCommand ClearCmd => clearCmd
        ?? (clearCmd = new RelayCommand(() => { }));

    public NmeaDefinition Definition
    {
        get => definition;
        set
        {
            // Set raises PropertyChanged and returns true only for a new value. So
            // DefinitionChanged follows the property notification and never fires for an unchanged
            // assignment.
            if (Set(ref definition, value)) DefinitionChanged?.Invoke(this, Definition);
        }
    }

    public bool IsEnabled
    {
        get => isEnabled;
        set => Set(ref isEnabled, value);
    }

    public string Output
    {
        get => output;
        set => Set(ref output, value);
    }

    public RelayCommand UpdateDefCmd => updateDefCmd
        ?? (updateDefCmd = new RelayCommand(() => { UpdateDefinition(); }));

    public void SetDefs(IEnumerable<NmeaDefinition> defs)
    {
        this.defs = defs;
    }

    private void NmeaMatchers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is null)
        {
            return;
        }

        foreach (var item in e.NewItems)
        {
            _ = (NmeaMatcher)item;
        }
    }

    private void UpdateDefinition()
    {
        if (defs is null)
        {
            return;
        }
    }
}
