// Stand-in for the ONVIF discovery package: a device that answered discovery.
namespace OnvifDiscovery.Models
{
    public class DiscoveryDevice
    {
        public string Mfr { get; set; }

        public string Model { get; set; }

        public string Address { get; set; }
    }
}
