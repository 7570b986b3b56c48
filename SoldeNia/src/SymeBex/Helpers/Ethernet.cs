using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SymeBex.Helpers
{
    public static class Ethernet
    {
        /// <summary>
        /// The IPv4 addresses of this computer's network interfaces that are up, loopback left out.
        /// </summary>
        public static IEnumerable<IPAddress> GetIPAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .ToList();
        }

        /// <summary>
        /// The first UDP port from first to last that no socket of this computer listens on, or 0
        /// when all are taken.
        /// </summary>
        public static Task<int> GetOpenUDPPortAsync(int first, int last)
        {
            return Task.Run(() =>
            {
                var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Select(e => e.Port).ToHashSet();
                return Enumerable.Range(first, last - first + 1).FirstOrDefault(p => !used.Contains(p));
            });
        }
    }
}
