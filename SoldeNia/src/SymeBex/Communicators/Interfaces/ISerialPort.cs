using System;

namespace SymeBex.Communicators.Interfaces
{
    /// <summary>
    /// The parts of a serial port that a serial communicator uses, so that it can be given a port
    /// other than the system's.
    /// </summary>
    public interface ISerialPort
    {
        /// <summary>
        /// Raised, on a thread of the port's own, when bytes have arrived.
        /// </summary>
        event EventHandler DataReceived;

        int BaudRate { get; set; }

        bool DtrEnable { get; set; }

        bool IsOpen { get; }

        string PortName { get; set; }

        bool RtsEnable { get; set; }

        void Close();

        void DiscardInBuffer();

        void Open();

        string ReadExisting();

        void Write(string data);
    }
}
