// Stand-in for the ONVIF discovery package: a discovery round lasts its timeout and finds no device here.
using OnvifDiscovery.Models;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace OnvifDiscovery
{
    public class Discovery
    {
        /// <summary>
        /// Waits out one round of timeout seconds and yields no device; cancelling ends the round with
        /// OperationCanceledException.
        /// </summary>
        public async IAsyncEnumerable<DiscoveryDevice> DiscoverAsync(int timeout, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await Task.Delay(TimeSpan.FromSeconds(timeout), cancellationToken);
            yield break;
        }
    }
}
