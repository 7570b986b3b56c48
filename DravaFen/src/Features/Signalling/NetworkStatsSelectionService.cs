/*
 * Keeps a NetworkStatsService pointed at the server selected in the streaming view model. The
 * constructor sets the current server's address and starts the service, and each
 * SelectedServerChanged event replaces that address with the new one.
 */
using DravaFen.ViewModels;
using SymeBex.FenreRia.Services;

namespace DravaFen.Features.Signalling;

/// <summary>
/// Syncs togglable server selection with network stats showing.
/// </summary>
public class NetworkStatsSelectionService
{
    private readonly NetworkStatsService networkStats;

    public NetworkStatsSelectionService(NetworkStatsService networkStats, SoldeNiaMultiStreamingVM streamingVM)
    {
        networkStats.Server = streamingVM.SelectedServer.Address;
        networkStats.StartAsync();
        streamingVM.SelectedServerChanged += StreamingVM_SelectedServerChanged;
        this.networkStats = networkStats;
    }

    private void StreamingVM_SelectedServerChanged(object sender, SoldeNia.Core.Models.ServerId e)
    {
        networkStats.Server = e.Address;
    }
}
