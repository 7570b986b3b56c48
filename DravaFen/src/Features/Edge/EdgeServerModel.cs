/*
 * Holds the Edge server's address and port, with 44301 as the default port; both setters ignore
 * assignments equal to the current value.
 */
using System;

namespace DravaFen.Features.Edge
{
    public class EdgeServerModel
    {
        #region Events
        public event EventHandler<System.Net.IPAddress?>? AddressChanged;
        #endregion
        #region Properties
        public System.Net.IPAddress? Address { get => address; set { if (value == address) return; address = value; } }
        
        public int Port { get => port; set { if (value == port) return; port = value; } }
        private int port = 44301;
        #endregion
        #region Variables
        System.Net.IPAddress? address;
        #endregion
    }
}
