/*
 * Connects profile operations to a SignalR hub connection. The constructor registers one handler
 * per incoming message, and each handler calls ProfileService and then posts a reply through
 * HubService to the caller identifier carried in the message. Handlers that change profiles reply
 * with the whole profile state rather than the changed item. No state is kept beyond the captured
 * services.
 */
using Microsoft.Extensions.FileProviders;
using SoldeNia.Core.Features.Client;
using DravaFen.Features.Clients;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;

namespace DravaFen.Features.Profiles
{
    public class ProfileController
    {
        public ProfileController(ProfileService profileService, HubConnection connection, SoldeNia.Core.Features.Hub.HubService hubService, ChannelService channelService)
        {
            // The bare string argument is the caller identifier, used only as the reply target.
            connection.On("GetProfileState", async (string c) => {
                await hubService.Post(c, "ProfileState", profileService.GetProfileState());
            });

            // The tuple carries the reply target in Item1 and the profile id in Item2. The delete
            // runs before the state is read, so the reply already reflects it.
            connection.On("PostDeleteProfile", async (Tuple<string, int> id) => {
                profileService.DeleteProfile(id.Item2);
                await hubService.Post(id.Item1, "ProfileState", profileService.GetProfileState());
            });

            connection.On("PostCreateProfile", async (Tuple<string, Profile> p) =>
            {
                profileService.Create(p.Item2);
                await hubService.Post(p.Item1, "ProfileState", profileService.GetProfileState());
            });



            connection.On("PostUpdateProfile", async (Tuple<string, Profile> p) =>
            {
                profileService.Update(p.Item2);
                await hubService.Post(p.Item1, "ProfileState", profileService.GetProfileState());
            });



            connection.On("GetReadProfiles", async (string c) => {
                await hubService.Post(c, "ReadProfiles", profileService.GetProfiles());
            });


            // Call Execute profile
            connection.On("PostExecuteProfile", async (Tuple<string, Profile> p) => {
                // A failure is reported to the caller as ProfileError, but the handler then
                // carries on, so the caller still gets Channels and ProfileState after the delay.
                try
                {

                    await profileService.ExecuteProfileAsync(p.Item2);
                }
                catch (Exception exc)
                {
                    // Error notification!
                    await hubService.Post(p.Item1, "ProfileError", exc.Message);
                }

                // Wait for llider commands to be executed
                await Task.Delay(TimeSpan.FromSeconds(2));
                await hubService.Post(p.Item1, "Channels", channelService.GetChannels());
                await hubService.Post(p.Item1, "ProfileState", profileService.GetProfileState());
            });
        }
    }
}
