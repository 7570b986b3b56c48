/*
 * Finds cameras on the local network with the Zeroconf library by browsing every advertised domain
 * and resolving it. Hosts are kept when a service key contains SoldeNiaRayfin, and each host's
 * first service is turned into a CameraInfo with a TCP address on port 8888. Discovery errors are
 * written to the event log and give an empty list.
 */
using SymeBex.Droid;
using SymeBex.Extensions;
using SymeBex.Interfaces;
using SymeBex.Communicators.DataTypes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zeroconf;
using System.Diagnostics;

namespace SymeBex.Zeroconf
{
    /// <summary>
    /// Uses Zeroconf Nuget library
    /// </summary>
    public class OnoBrowser : IZeroConfDetector
    {
        public async Task<IEnumerable<CameraInfo>> GetCamerasAsync()
        {
            var newCameras = new List<CameraInfo>();
            var cameras = Enumerable.Empty<IZeroconfHost>();
            // If discovery throws, cameras stays empty, so the method returns an empty list.
            await Task.Run(async () =>
            {
                try
                {
                    // Browses all advertised domains, then resolves them all, and keeps hosts
                    // whose service keys contain SoldeNiaRayfin.
                    var found = await ZeroconfResolver.ResolveAsync((await ZeroconfResolver.BrowseDomainsAsync())
                        .Select(g => g.Key));
                    cameras = found.Where(r => r.Services.Select(s => s.Key).Any(k => k.Contains("SoldeNiaRayfin")));
                }
                catch(Exception ex)
                {
                    EventLog.WriteEntry("SoldeNia Rayfin Detection", ex.ToString(), EventLogEntryType.Error);
                }
            });

            foreach(var camera in cameras)
            {
                Dictionary<string, string> values;
                var s = camera.Services.First();
                // Since .+ stops at a line break, a line such as "Name = Cam1\r" captures Name and
                // "Cam1\r", and Trim then leaves "Cam1".
                var matches = Regex.Matches(s.ToString(), @"(\w+) = (.+)");
                values = new Dictionary<string, string>();
                foreach(Match match in matches)
                {
                    values.Update(match.Groups[1].Value, match.Groups[2].Value.Trim());
                }

                try
                {
                    // The JSON round trip maps the dictionary keys onto CameraInfo properties.
                    var dCam = JsonConvert.DeserializeObject<CameraInfo>(JsonConvert.SerializeObject(values));
                    if(string.IsNullOrEmpty(camera.IPAddress))
                    {
                        continue;
                    }

                    // IPAddress.Parse throws on a malformed address, and the empty catch then
                    // skips that camera.
                    dCam.TCPAddress = new EthernetAddress(IPAddress.Parse(camera.IPAddress), 8888, "");
                    newCameras.Add(dCam);
                }
                catch(Exception )
                {
                }
            }
            return newCameras;
        }
    }
}
