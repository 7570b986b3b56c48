using System.Collections.Generic;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// How a client makes itself known to the hub: its connection, its computer and the version it
    /// runs.
    /// </summary>
    public class ClientIdentity
    {
        public ClientIdentity(string connectionId, string computerName, string macAddress, string version, int apiVersion)
        {
            ConnectionId = connectionId;
            ComputerName = computerName;
            MacAddress = macAddress;
            Version = version;
            ApiVersion = apiVersion;
        }

        public string ConnectionId { get; }

        public string ComputerName { get; }

        public string MacAddress { get; }

        public string Version { get; }

        public int ApiVersion { get; }

        /// <summary>
        /// The identity as the hub registers it: one entry per value, keyed by its name.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>
            {
                { nameof(ConnectionId), ConnectionId },
                { nameof(ComputerName), ComputerName },
                { nameof(MacAddress), MacAddress },
                { nameof(Version), Version },
                { nameof(ApiVersion), ApiVersion.ToString() }
            };
        }
    }
}
