// Stand-in for the ONVIF client package: the media service of a camera; the camera is not reached, so each call fails.
using Onvif.Core.Client;
using System.Threading.Tasks;

namespace Onvif.Core.Client.Common
{
    public class MediaClient
    {
        private readonly Account account;

        internal MediaClient(Account account)
        {
            this.account = account;
        }

        public Task<GetProfilesResponse> GetProfilesAsync() =>
            Task.FromException<GetProfilesResponse>(Camera.Unreachable(account));

        public Task<MediaUri> GetStreamUriAsync(StreamSetup streamSetup, string profileToken) =>
            Task.FromException<MediaUri>(Camera.Unreachable(account));
    }
}
