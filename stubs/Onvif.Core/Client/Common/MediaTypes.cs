// Stand-in for the ONVIF client package: the media types that callers set and read.
namespace Onvif.Core.Client.Common
{
    public class StreamSetup
    {
        public StreamType Stream { get; set; }

        public Transport Transport { get; set; }
    }

    public enum StreamType
    {
        RTPUnicast
    }

    public class Transport
    {
        public TransportProtocol Protocol { get; set; }
    }

    public enum TransportProtocol
    {
        UDP
    }

    public class GetProfilesResponse
    {
        public Profile[] Profiles { get; set; }
    }

    public class Profile
    {
        public string token { get; set; }
    }

    public class MediaUri
    {
        public string Uri { get; set; }
    }
}
