using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using SymeBex.Communicators.Interfaces;

namespace DravaFen.Features.Data;

/// <summary>
/// The kinds of communicator the data wizard offers (serial, TCP, UDP, UDP broadcast), each
/// given as its type, the name shown and an instance to use or null. Selecting one makes the
/// communicator to set up: the given instance, or a new one of the type.
/// </summary>
public class DataSelectionVM : ObservableObject
{
    private ICommunicator? communicator;
    private Tuple<Type, string, ICommunicator>? selected;

    public DataSelectionVM(IEnumerable<Tuple<Type, string, ICommunicator>> communicators) {
        Communicators = communicators;
    }

    public ICommunicator? Communicator {
        get => communicator;
        private set => Set(ref communicator, value);
    }

    public IEnumerable<Tuple<Type, string, ICommunicator>> Communicators { get; }

    public Tuple<Type, string, ICommunicator>? Selected {
        get => selected;
        set {
            if (!Set(ref selected, value)) return;
            Communicator = value is null ? null : value.Item3 ?? (ICommunicator) Activator.CreateInstance(value.Item1)!;
        }
    }
}
