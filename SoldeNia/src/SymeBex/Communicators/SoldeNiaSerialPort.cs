/*
 * Adapts SerialPort to ISerialPort: each interface member is implemented explicitly and forwards
 * to the inherited member, and the base DataReceived event is re-raised through a new plain
 * EventHandler event whose sender is this port.
 */
using System.IO.Ports;
using SymeBex.Communicators.Interfaces;

namespace SymeBex.Communicators
{
    public class SoldeNiaSerialPort : SerialPort, ISerialPort
    {
        public SoldeNiaSerialPort() : base ()
        {
            // The base SerialDataReceivedEventArgs are passed on unchanged, typed as EventArgs.
            base.DataReceived += (s, e) =>
            {
                DataReceived?.Invoke(this, e);
            };
        }

        #region Prop

        int ISerialPort.BaudRate
        {
            get =>  base.BaudRate;
            set => base.BaudRate = value;
        }

        bool ISerialPort.DtrEnable
        {
            get => base.DtrEnable;
            set => base.DtrEnable = value;
        }

        bool ISerialPort.IsOpen => base.IsOpen;

        string ISerialPort.PortName
        {
            get => base.PortName;
            set => base.PortName = value;
        }

        bool ISerialPort.RtsEnable
        {
            get => base.RtsEnable;
            set => base.RtsEnable = value;
        }

        #endregion Prop

        #region Event

        public new event System.EventHandler DataReceived;
        #endregion Event

        #region Function
        /// <summary>
        /// Inside these explicit implementations, unqualified calls bind to the inherited
        /// SerialPort methods, not back to the interface members, so they do not recurse.
        /// </summary>
        void ISerialPort.Close() => Close();

        void ISerialPort.DiscardInBuffer() => DiscardInBuffer();

        void ISerialPort.Open() => Open();

        string ISerialPort.ReadExisting() => ReadExisting();

        void ISerialPort.Write(string data) => Write(data);
        #endregion Function
    }
}
