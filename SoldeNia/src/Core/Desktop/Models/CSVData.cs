/*
 * Bindable row that holds one text value and a fixed index. Its InsertCmd raises Insert with the
 * row itself as sender, so a listener can tell which row asked.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace SoldeNia.Core.Desktop.Models;

public class CSVData : ObservableObject
{
    private string data;

    private RelayCommand insertCmd;

    public CSVData(int index)
    {
        Index = index;
    }

    public event EventHandler Insert;

    public string Data
    {
        get => data;
        set => Set(ref data, value);
    }

    public int Index { get; }

    public RelayCommand InsertCmd => insertCmd ?? (insertCmd = new RelayCommand(() =>
    {
        Insert?.Invoke(this, EventArgs.Empty);
    }));
}
