using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Services;
using SymeBex.ViewModels;

namespace DravaFen.Features.Data;

/// <summary>
/// Adds the communicator set up in the data wizard to a data collection (IO names which, e.g.
/// "Input"), and shows the data that the relay service then carries from it.
/// </summary>
public class DataWizardService : ObservableObject
{
    private readonly DataIOCollectionVM collection;
    private ICommunicator? added;
    private string? latestData;

    public DataWizardService(DataIOCollectionVM collection, DataRelayService relayService, string io) {
        this.collection = collection;
        IO = io;
        relayService.DataReceived += RelayService_DataReceived;
    }

    public string IO { get; }

    /// <summary>
    /// The latest data the relay service carried from the communicator added last.
    /// </summary>
    public string? LatestData {
        get => latestData;
        private set => Set(ref latestData, value);
    }

    /// <summary>
    /// Connects the communicator when it is not connected yet and adds it to the collection; one
    /// that does not connect is not added, and false is returned.
    /// </summary>
    public async Task<bool> AddAsync(ICommunicator communicator) {
        if (!communicator.IsConnected && !await communicator.ConnectAsync()) return false;

        added = communicator;
        LatestData = null;
        collection.Add(communicator);
        return true;
    }

    private void RelayService_DataReceived(object? sender, string e) {
        if (sender is null || !ReferenceEquals(sender, added)) return;
        LatestData = e;
    }
}
