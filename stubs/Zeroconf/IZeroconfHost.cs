// Stand-in for the Zeroconf package: a host that answered an mDNS query.
using System.Collections.Generic;

namespace Zeroconf
{
    public interface IZeroconfHost
    {
        string IPAddress { get; }

        IReadOnlyDictionary<string, IService> Services { get; }
    }
}
