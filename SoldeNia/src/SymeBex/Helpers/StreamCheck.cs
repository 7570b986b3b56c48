using System.Linq;
using System.Net.NetworkInformation;

namespace SymeBex.Helpers
{
    public static class StreamCheck
    {
        /// <summary>
        /// The hardware address of the first working network adapter that is not the loopback, as
        /// twelve hex digits; empty when there is none.
        /// </summary>
        public static string GetMACAddress
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(a => a.Length > 0) ?? string.Empty;
            }
        }
    }
}
