using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SoldeNia.Core.Features.Client;
using DravaFen.Features.Clients;
using SymeBex.Settings;

namespace DravaFen.Features.Profiles
{
    /// <summary>
    /// Keeps the profiles of this client and applies them: running a profile applies each of its
    /// channels that this client has, one after another.
    /// </summary>
    public class ProfileService
    {
        private readonly ChannelService channelService;
        private readonly AutoIncrementCRUD<Profile> crud;
        private readonly int numberOfChannels;

        public ProfileService(AutoIncrementCRUD<Profile> crud, ChannelService channelService, int numberOfChannels)
        {
            this.crud = crud;
            this.channelService = channelService;
            this.numberOfChannels = numberOfChannels;
        }

        /// <summary>
        /// The Id of the profile run last and when it was run; null until a profile is run.
        /// </summary>
        public Tuple<int, DateTime> LastExecutedProfile { get; private set; }

        public void Create(Profile profile)
        {
            crud.Create(profile);
        }

        public void DeleteProfile(int id)
        {
            crud.Delete(id);
        }

        /// <summary>
        /// Applies every channel of the profile whose index this client has, and starts it. A
        /// channel that fails does not stop the others; once all have been tried, the failures are
        /// thrown together.
        /// </summary>
        public async Task ExecuteProfileAsync(Profile profile)
        {
            LastExecutedProfile = new Tuple<int, DateTime>(profile.Id, DateTime.Now);

            var errors = new List<Exception>();
            foreach (var channel in profile.Channels.Where(c => c.Index >= 0 && c.Index < numberOfChannels).OrderBy(c => c.Index))
            {
                try
                {
                    await channelService.ExecuteChannelAsync(channel.Index, channel);
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            }

            if (errors.Any())
            {
                throw new AggregateException(errors);
            }
        }

        public ProfileState GetProfileState()
        {
            return new ProfileState(crud.ReadAll(), LastExecutedProfile);
        }

        public IEnumerable<Profile> GetProfiles()
        {
            return crud.ReadAll();
        }

        public Task StopAsync()
        {
            return channelService.StopAllAsync();
        }

        public void Update(Profile profile)
        {
            crud.Update(profile);
        }
    }
}
