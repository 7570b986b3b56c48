/*
 * Matches presentations from the management API with the streaming channels that members of a
 * group report. Members' connection ids come from identities that have a "ConnectionId" key;
 * PeerService collects their channels, which are then filtered by stream key or presentation id.
 * GroupId must be set before the parameterless lookups are used.
 * GetPresentationSourcesAsync(string) rejects an empty group id, while the channel lookups pass it
 * on unchecked.
 */
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Standard.Models;
using DravaFen.Features.Channels;
using SymeBex.FenreRia.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace DravaFen.Features.Clients;

public class PresentationSourcesService(MAPIService managementService, PeerService peerService, IdentityService identityService)
{
    /// <summary>
    /// A null dependency fails when the service is built, not when it is first used.
    /// </summary>
    private readonly MAPIService managementService = managementService ?? throw new ArgumentNullException(nameof(managementService));
    private readonly PeerService peerService = peerService ?? throw new ArgumentNullException(nameof(peerService));
    private readonly IdentityService identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));

    public string GroupId { get; set; }

    public async Task<Channel> GetChannelAsync(string streamKey)
    {
        // Identities without a "ConnectionId" are skipped, and all remaining ids are queried in
        // one stream.
        var connectionIds = (await identityService.GetIdentitiesByGroupId(GroupId))
            .Where(i => i.ContainsKey("ConnectionId"))
            .Select(i => i["ConnectionId"]);

        var channels = await peerService.GetChannelsAsync(connectionIds);

        // Returns the first channel with that stream key, or null when no member reports one.
        return channels.FirstOrDefault(c => c.Output.StreamKey == streamKey);
    }

    public async Task<IEnumerable<Channel>> GetChannelsAsync(PresentationSources pres)
    {
        var connectionIds = (await identityService.GetIdentitiesByGroupId(GroupId))
            .Where(i => i.ContainsKey("ConnectionId"))
            .Select(i => i["ConnectionId"]);

        var channels = await peerService.GetChannelsAsync(connectionIds);

        return channels.Where(c => c.PresentationId == pres.Presentation.Id);
    }

    public Task<IEnumerable<PresentationSources>> GetPresentationSourcesAsync()
    {
        return GetPresentationSourcesAsync(GroupId);
    }

    public async Task<IEnumerable<PresentationSources>> GetPresentationSourcesAsync(string groupId)
    {
        if (string.IsNullOrEmpty(groupId))
        {
            throw new ArgumentException("GroupId cannot be null or empty.");
        }

        // Only presentations that are not archived and have video enabled count; a null result or
        // an empty filtered list returns early without contacting peers.
        var presentations = (await managementService.GetPresentationsAsync(groupId)!)?.Where(p => !p.IsArchived).Where(p => p.IsVideoEnabled);

        if (presentations == null || !presentations.Any())
        {
            return Enumerable.Empty<PresentationSources>();
        }

        var connectionIds = (await identityService.GetIdentitiesByGroupId(groupId))
            .Where(i => i.ContainsKey("ConnectionId"))
            .Select(i => i["ConnectionId"]);

        var channels = await peerService.GetChannelsAsync(connectionIds);

        if (channels == null)
        {
            return Enumerable.Empty<PresentationSources>();
        }

        // Select is deferred, so the loop below and every later enumeration by the caller build
        // new PresentationSources wrappers and run the channel filter again.
        var presentationsSources = presentations.Select(p => new PresentationSources
        {
            Presentation = p,
            Channels = channels.Where(s => s.PresentationId == p.Id)
        });

        foreach (var presentation in presentationsSources)
        {
            // A presentation counts as started if any of its channels has IsStreaming exactly
            // true, so channels reporting null and true make it started, and null and false do
            // not.
            presentation.Presentation.IsStarted = presentation.Channels.Any(c => c.Output.IsStreaming == true);
        }

        return presentationsSources;
    }
}
