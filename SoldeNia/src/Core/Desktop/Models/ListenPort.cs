/*
 * Pairs a fixed communicator with a bindable listen flag. Changing the flag raises PropertyChanged
 * and then ListenChanged with the new value; assigning the same value raises neither.
 */
using System;
using System.ComponentModel.DataAnnotations;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Helpers;

namespace SoldeNia.Core.Desktop.Models;

public class ListenPort : ObservableObject
{
    private bool listen;

    public ListenPort(ICommunicator communicator)
    {
        Communicator = communicator;
    }

    public event EventHandler<bool> ListenChanged;

    public ICommunicator Communicator { get; }

    public bool Listen
    {
        get => listen;
        set
        {
            if (Set(ref listen, value)) ListenChanged?.Invoke(this, value);
        }
    }
}
