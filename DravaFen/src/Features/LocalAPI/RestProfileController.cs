/*
 * Exposes profile and channel operations as a local REST API. Profile records are created, read,
 * updated and deleted through the auto-increment CRUD store. Running and stopping profiles goes to
 * the profile service, and starting and stopping channels goes to the channel service. Request
 * bodies are deserialized from the HTTP context. Handlers that need an id or an index answer 400
 * Bad Request when the body lacks that key.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using SoldeNia.Core.Features.Client;
using DravaFen.Features.ClientIO;
using DravaFen.Features.Profiles;
using SymeBex.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using global::DravaFen.Features.Clients;

namespace DravaFen.Features.LocalAPI
{
  internal class RestProfileController : WebApiController
  {
    private readonly ChannelService channelService;

    private readonly ClientIOService clientService;

    private readonly AutoIncrementCRUD<Profile> profileCRUD;

    private readonly ProfileService profileService;

    public RestProfileController(
      ProfileService profileService,
      AutoIncrementCRUD<Profile> profileCRUD,
      ClientIOService clientService,
      ChannelService channelService)
    {
      this.profileService = profileService;
      this.profileCRUD = profileCRUD;
      this.clientService = clientService;
      this.channelService = channelService;
    }

    [Route(EmbedIO.HttpVerbs.Post, "/create")]
    public async Task CreateProfileAsync()
    {
      // The Profile is bound from the request body and handed straight to the CRUD store.
      Profile profile = await HttpContext.GetRequestDataAsync<Profile>();
      profileCRUD.Create(profile);
    }

    [Route(EmbedIO.HttpVerbs.Post, "/delete")]
    public async Task DeleteProfileAsync()
    {
      // Expects a body such as { Id: 4 }, where the Id entry selects the profile to delete.
      Dictionary<string, int> properties =
        await HttpContext.GetRequestDataAsync<Dictionary<string, int>>();

      if (properties == null || !properties.ContainsKey("Id"))
      {
        throw HttpException.BadRequest("Profile id is invalid.");
      }

      profileCRUD.Delete(properties["Id"]);
    }

    [Route(EmbedIO.HttpVerbs.Post, "/start")]
    public async Task ExecuteProfileAsync()
    {
      Profile profile =
        await HttpContext.GetRequestDataAsync<Profile>();

      await profileService.ExecuteProfileAsync(profile);
    }

    [Route(EmbedIO.HttpVerbs.Get, "/start/{id}")]
    public async Task ExecuteProfileWithIdAsync(int id)
    {
      // The profile is looked up in the stored list rather than taken from the request, so an
      // unknown id gets a 400 before anything runs.
      Profile profile =
        profileCRUD
          .ReadAll()
          .FirstOrDefault(p => p.Id == id);

      if (profile is null)
      {
        throw HttpException.BadRequest("Profile id is invalid.");
      }

      await profileService.ExecuteProfileAsync(profile);
    }

    [Route(EmbedIO.HttpVerbs.Get, "/getclientstate")]
    public async Task<SoldeNia.Core.Features.Client.ClientIO> GetClientState()
    {
      return await clientService.GetClientIOAsync();
    }

    /// <summary>
    /// Returns the profile service's record of the last executed profile as an int and DateTime
    /// pair.
    /// </summary>
    [Route(EmbedIO.HttpVerbs.Get, "/getlast")]
    public Tuple<int, DateTime> LastExecutedProfile()
    {
      return profileService.LastExecutedProfile;
    }

    [Route(EmbedIO.HttpVerbs.Get, "/getall")]
    public IEnumerable<Profile> ReadProfiles()
    {
      return profileCRUD.ReadAll();
    }

    [Route(EmbedIO.HttpVerbs.Get, "/getallsimple")]
    public Dictionary<int, string> ReadProfilesSimple()
    {
      // Maps each profile to an Id-to-Name entry. ToDictionary throws if two profiles share an Id.
      return
        profileCRUD
          .ReadAll()
          .ToDictionary(p => p.Id, p => p.Name);
    }

    [Route(EmbedIO.HttpVerbs.Post, "/startchannel")]
    public async Task StartChannelAsync()
    {
      // Item1 and Item2 of the posted pair become the first two arguments of ExecuteChannelAsync,
      // and true is passed as the third.
      Tuple<int, Channel> request =
        await HttpContext.GetRequestDataAsync<Tuple<int, Channel>>();

      await channelService.ExecuteChannelAsync(request.Item1, request.Item2, true);
    }

    [Route(EmbedIO.HttpVerbs.Get, "/stop")]
    public async Task StopAsync()
    {
      await profileService.StopAsync();
    }

    [Route(EmbedIO.HttpVerbs.Post, "/stopchannel")]
    public async Task StopChannelAsync()
    {
      Dictionary<string, int> properties =
        await HttpContext.GetRequestDataAsync<Dictionary<string, int>>();

      // Requires an Index key, for example { Index: 2 }, which is passed to the channel service's
      // StopAsync.
      if (properties == null || !properties.ContainsKey("Index"))
      {
        throw HttpException.BadRequest("Profile id is invalid.");
      }

      await channelService.StopAsync(properties["Index"]);
    }

    /// <summary>
    /// Update is mapped to PUT, while the other write routes use POST.
    /// </summary>
    [Route(EmbedIO.HttpVerbs.Put, "/update")]
    public async Task UpdateProfileAsync()
    {
      Profile profile = await HttpContext.GetRequestDataAsync<Profile>();
      profileCRUD.Update(profile);
    }
  }
}
