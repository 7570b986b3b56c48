using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SoldeNia.Standard.Models;

namespace SoldeNia.Core.Features.MAPI
{
    /// <summary>
    /// Client of the management API, which keeps the presentations of each group.
    /// </summary>
    public class MAPIService
    {
        private readonly Uri managementServer;

        public MAPIService(Uri managementServer)
        {
            this.managementServer = managementServer;
        }

        /// <summary>
        /// The presentations of the group; a failed request throws.
        /// </summary>
        public async Task<IEnumerable<Presentation>> GetPresentationsAsync(string groupId)
        {
            using (var client = new HttpClient { BaseAddress = managementServer })
            {
                return await client
                    .GetFromJsonAsync<IEnumerable<Presentation>>($"api/presentations/{Uri.EscapeDataString(groupId)}")
                    .ConfigureAwait(false);
            }
        }
    }
}
