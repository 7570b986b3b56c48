/*
 * Holds the name, baud rate and serial standard of one auxiliary device, each setter going through
 * MvvmLight's Set so bound views are notified only when a value actually changes.
 */
namespace DravaFen.Features.Rayfin
{
    #region Usings

    using System.Collections.Concurrent;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml.Serialization;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Microsoft.AspNetCore.SignalR.Client;
    using Newtonsoft.Json;
    using SoldeNia.Core.Desktop.Messaging.Interfaces;
    using SoldeNia.Core.Features.DefinedData;
    using DravaFen;
    using DravaFen.Services;
    using SymeBex;
    using SymeBex.Attributes;

    #endregion

    /// <summary>
    /// One auxiliary serial port setting; all values are strings, as the camera's state uses them.
    /// </summary>
    public class AuxDevice : ObservableObject
    {
        /// <summary>
        /// Kept as text such as "115200" and put straight into the setdevice request path.
        /// </summary>
        private string baudRate;
        /// <summary>
        /// Filled from the camera state, so it holds the camera's name, such as "KongsbergPanTilt",
        /// rather than a display name.
        /// </summary>
        private string name;
        /// <summary>
        /// ApplyStateAsync falls back to "RS485" when the state has no standard.
        /// </summary>
        private string serialStandard;

        #region Properties

        public string BaudRate
        {
            get
            {
                return this.baudRate;
            }

            set 
            {
                // The string passed to Set must match the property name, or bindings will not
                // refresh.
                Set("BaudRate", ref this.baudRate, value);
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                Set("Name", ref this.name, value);
            }
        }

        public string SerialStandard
        {
            get
            {
                return this.serialStandard;
            }

            set
            {
                Set("SerialStandard", ref this.serialStandard, value);
            }
        }

        #endregion
    }
}
