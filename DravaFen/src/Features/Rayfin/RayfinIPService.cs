/*
 * Holds one settable IP address string and nothing else.
 */
using System.Net;
using System.Net.Http;

namespace DravaFen.Features.Rayfin
{
    public class RayfinIPService
    {
        public string IPAddress { get; set; }
    }
}
