using System.Collections.Generic;
using System.Threading.Tasks;
using SoldeNia.Core.Features.Hub;

namespace SoldeNia.Core.Features.Identity
{
    /// <summary>
    /// Finds the clients registered with the hub.
    /// </summary>
    public class IdentityService
    {
        private readonly HubService hubService;

        public IdentityService(HubService hubService)
        {
            this.hubService = hubService;
        }

        /// <summary>
        /// The identities of the clients of one group.
        /// </summary>
        public Task<IEnumerable<Dictionary<string, string>>> GetIdentitiesByGroupId(string groupId)
        {
            return hubService.GetIdentitiesBy("GroupId", groupId);
        }
    }
}
