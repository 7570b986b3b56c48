// Stand-in for the Zeroconf package: the hosts and services built from mDNS answers.
using System.Collections.Generic;
using System.Text;

namespace Zeroconf
{
    internal class ZeroconfHost : IZeroconfHost
    {
        public string IPAddress { get; set; }

        public Dictionary<string, IService> ServiceList { get; } = new Dictionary<string, IService>();

        public IReadOnlyDictionary<string, IService> Services => ServiceList;
    }

    internal class Service : IService
    {
        public string Name { get; set; }

        public int Port { get; set; }

        public Dictionary<string, string> PropertyList { get; } = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> Properties => PropertyList;

        /// <summary>
        /// Name and port, then each TXT property as "Key = Value" on a line of its own.
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            text.AppendLine($"Service: {Name} Port: {Port}");
            foreach(var property in PropertyList)
            {
                text.AppendLine($"{property.Key} = {property.Value}");
            }
            return text.ToString();
        }
    }
}
