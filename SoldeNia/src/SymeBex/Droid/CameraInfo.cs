using SymeBex.Communicators.DataTypes;

namespace SymeBex.Droid
{
    /// <summary>
    /// A camera as it advertises itself over Zeroconf; the names match the keys of its TXT record.
    /// </summary>
    public class CameraInfo
    {
        public string Name { get; set; }

        public string Nickname { get; set; }

        public EthernetAddress TCPAddress { get; set; }

        public string Version { get; set; }
    }
}
