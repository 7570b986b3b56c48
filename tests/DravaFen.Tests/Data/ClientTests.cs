using System.Threading.Tasks;
using DravaFen.Features.Signalling;
using DravaFen.ViewModels;
using SoldeNia.Core.Models;
using SymeBex.FenreRia.Services;

namespace DravaFen.Tests.Data
{
    // What the client reports of itself and does for the local API and the hub.
    public class ClientTests
    {
        [Fact]
        public void NetworkStatisticsFollowTheSelectedServer()
        {
            var stats = new NetworkStatsService();
            var streaming = new SoldeNiaMultiStreamingVM(1) { SelectedServer = new ServerId { Id = 1, Name = "A", Address = "localhost" } };
            _ = new NetworkStatsSelectionService(stats, streaming);
            Assert.Equal("localhost", stats.Server);

            streaming.SelectedServer = new ServerId { Id = 2, Name = "B", Address = "localhost:9000" };
            Assert.Equal("localhost:9000", stats.Server);
            Assert.Equal(-1, stats.Latency);
            stats.Stop();
        }
    }
}
