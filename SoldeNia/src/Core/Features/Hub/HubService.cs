using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace SoldeNia.Core.Features.Hub
{
    /// <summary>
    /// Talks to other clients through the client hub: the hub calls the named method on the
    /// clients addressed, with this client's connection id, or with it and the payload.
    /// </summary>
    public class HubService
    {
        private readonly HubConnection connection;

        public HubService(HubConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Asks each of the clients for request: the hub calls request on them with this client's
        /// connection id, and they answer with Post.
        /// </summary>
        public Task Get(IEnumerable<string> connectionIds, string request)
        {
            return connection.SendAsync("GetAsync", connectionIds, request);
        }

        /// <summary>
        /// Sends payload to one client, for its handler of method.
        /// </summary>
        public Task Post(string connectionId, string method, object payload)
        {
            return connection.SendAsync("PostAsync", connectionId, method, payload);
        }

        /// <summary>
        /// The identities registered with the hub whose entry under key has the given value.
        /// </summary>
        public async Task<IEnumerable<Dictionary<string, string>>> GetIdentitiesBy(string key, string value)
        {
            var identities = await connection.InvokeAsync<IEnumerable<Dictionary<string, string>>>("GetIdentities");
            return identities.Where(i => i.TryGetValue(key, out var v) && v == value).ToList();
        }
    }
}
