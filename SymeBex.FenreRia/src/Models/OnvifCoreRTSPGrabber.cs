using Onvif.Core.Client;
using Onvif.Core.Client.Common;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.Models;

public class OnvifCoreRTSPGrabber : IRTSPGrabber
{
    public Task<Uri?> GetRTSPUriAsync(string username, string password, string ipAddress)
    {
        return Task.Run(async () =>
        {
            var account = new Account(ipAddress, username, password);
            var camera = new Camera(account);
            var test = await camera.Testing(account, (ex) => { }); // need to do it this way because 'Test' calls 'Dispose' for Camera, which doesn't let us create it

            if (!test)
                return null;

            camera = Camera.Create(account, (ex) => { });
            if (camera is null)
                return null;

            // Requests an RTP unicast stream over UDP for the first profile's token.
            var streamSetup = new StreamSetup
            {
                Stream = StreamType.RTPUnicast,
                Transport = new Transport { Protocol = TransportProtocol.UDP },
            };

            var profiles = await camera.Media.GetProfilesAsync();
            var profile = profiles.Profiles.FirstOrDefault();
            var profileToken = profile.token;
            var rtspUriResponse = await camera.Media.GetStreamUriAsync(streamSetup, profileToken);
            var rtspUri = rtspUriResponse.Uri;
            var cameraRtspUriParts = Regex.Split(rtspUri, "rtsp://");

            if (cameraRtspUriParts.Length == 2)
                return new Uri("rtsp://" + username + ":" + password + "@" + cameraRtspUriParts[1]);

            return null;
        });
    }
}
