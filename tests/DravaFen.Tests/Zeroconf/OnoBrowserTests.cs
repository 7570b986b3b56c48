using SymeBex.Interfaces;
using SymeBex.Zeroconf;
using System;
using System.Threading.Tasks;

namespace DravaFen.Tests.Zeroconf
{
    /// <summary>
    /// Browses as the program does (OnoBrowser behind IZeroConfDetector), with real mDNS queries.
    /// </summary>
    public class OnoBrowserTests
    {
        [Fact]
        public async Task BrowseCompletesWithoutThrowing()
        {
            IZeroConfDetector detector = new OnoBrowser();
            var browse = detector.GetCamerasAsync();

            Assert.Same(browse, await Task.WhenAny(browse, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.All(await browse, c => Assert.Equal(8888, c.TCPAddress.Port));
        }
    }
}
