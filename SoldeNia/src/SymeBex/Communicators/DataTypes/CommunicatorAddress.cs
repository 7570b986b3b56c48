using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace SymeBex.Communicators.DataTypes
{
    /// <summary>
    /// Where a communicator connects, kept as named values.
    /// </summary>
    public class CommunicatorAddress : Dictionary<string, string>
    {
        public override string ToString() => string.Join(" ", Values);
    }

    /// <summary>
    /// An IP address and port.
    /// </summary>
    public class EthernetAddress : CommunicatorAddress
    {
        public EthernetAddress(IPAddress address, int port, string name = "")
        {
            Address = address;
            Port = port;
            Name = name;
            this["Address"] = address?.ToString();
            this["Port"] = port.ToString();
        }

        public IPAddress Address { get; }

        public string Name { get; }

        public int Port { get; }

        public override string ToString() => $"{Address}:{Port}";
    }

    /// <summary>
    /// A serial port name and baud rate. The port may be given as the device's description, such
    /// as "USB Serial Port (COM4)", as the serial port list shows it; ComPort is then the port
    /// named in it.
    /// </summary>
    public class SerialAddress : CommunicatorAddress
    {
        public SerialAddress(string port, int baudRate = 9600)
        {
            Port = port;
            BaudRate = baudRate;
            // A description that names no COM port (a device path such as /dev/ttyUSB0) is the
            // port itself.
            var match = Regex.Match(port?.ToUpper() ?? string.Empty, @"COM\d+");
            ComPort = match.Success ? match.Value : port;
            this["Port"] = port;
            this["BaudRate"] = baudRate.ToString();
            this["PortDescription"] = port;
            this["ComPort"] = ComPort;
        }

        public int BaudRate { get; }

        /// <summary>
        /// The name the port is opened by.
        /// </summary>
        public string ComPort { get; }

        public string Port { get; }

        public override string ToString() => $"{Port} @ {BaudRate}";
    }
}
