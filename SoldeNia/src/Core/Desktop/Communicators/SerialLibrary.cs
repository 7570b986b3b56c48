/*
 * Keeps a process-wide list of serial ports, each wrapped as a serial communicator, in step with
 * the devices the operating system reports. On first use of Instance, a WMI query finds Plug and
 * Play devices whose caption contains "(COM". One communicator is added per caption and registered
 * with the message router. Two WMI event watchers then poll every 2 seconds for devices being
 * added or removed. Added devices are listed, removed devices are matched by their COM name and
 * unregistered, and RefreshCmd re-runs the query to pick up ports not yet listed.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace SoldeNia.Core.Desktop.Communicators
{
    public class SerialLibrary
    {
        /// <summary>
        /// Lazy builds the single instance, and with it the two watchers, on first access to
        /// Instance; Lazy's default mode lets only one thread run the factory.
        /// </summary>
        private static readonly Lazy<SerialLibrary> instance =
            new(() => new SerialLibrary());
        private const string InstanceCreationEvent = "__InstanceCreationEvent";
        private const string InstanceDeletionEvent = "__InstanceDeletionEvent";
        private readonly ManagementEventWatcher addWatcher;
        private readonly ManagementEventWatcher removeWatcher;
        private RelayCommand refreshCmd;

        public ObservableCollection<ICommunicator> AvailableSerial { get; } = new ObservableCollection<ICommunicator>();
        public ObservableCollection<string> AvailableSerialPorts { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Includes the standard rates as well as other commonly used rates
        /// </summary>
        public static IList<int> BaudRates { get; set; } = GetBaudRates(true) as IList<int>;
        /// <summary>
        /// Includes all options up to 921600
        /// </summary>
        public static IList<int> BaudRatesFull { get; set; } = GetBaudRates() as IList<int>;
        /// <summary>
        /// RS232, RS485
        /// </summary>
        public static List<string> Standards { get; set; } = new List<string>
        {
            "RS232",
            "RS485"
        };

        private SerialLibrary()
        {
            // Populate runs before the watchers start, so a device that appears between the two
            // steps is picked up only once RefreshCmd runs.
            Populate();
            string attributes = string.Format("TargetInstance ISA '{0}'", "Win32_PnPEntity");

            // WITHIN 2 makes WMI poll every 2 seconds, so an added or removed device can take up
            // to that long to be reported.
            string wqlAddEvent = $"SELECT * FROM {InstanceCreationEvent} WITHIN 2 WHERE {attributes}";
            WqlEventQuery addQuery = new WqlEventQuery(wqlAddEvent);
            addWatcher = new ManagementEventWatcher(addQuery);
            // Both watchers share this handler, which tells them apart by the class name of the
            // event that arrives.
            addWatcher.EventArrived += WMI_DeviceChanged;
            addWatcher.Start();

            string wqlRemoveEvent = $"SELECT * FROM {InstanceDeletionEvent} WITHIN 2 WHERE {attributes}";
            WqlEventQuery removeQuery = new WqlEventQuery(wqlRemoveEvent);
            removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += WMI_DeviceChanged;
            removeWatcher.Start();
        }

        public static SerialLibrary Instance => instance.Value;
        public RelayCommand RefreshCmd
        {
            get => refreshCmd ?? (refreshCmd = new RelayCommand(() =>
            {
                // Captions already listed are skipped here, and AddSerial checks once more against
                // the existing communicators.
                foreach (var port in GetSerialPortDescriptions().Where(p => !AvailableSerialPorts.Contains(p)))
                {
                    AddSerial(port);
                }
            }));
        }

        public static IEnumerable<int> GetBaudRates(bool standard = false)
        {
            // Both branches return arrays, so the IList<int> casts on BaudRates and BaudRatesFull
            // succeed, but the lists are fixed-size and Add or Remove on them throws.
            return standard ? new[] { 9600, 19200, 57600, 115200 } : new[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
        }

        public static string GetPortFromDescription(string portDescription)
        {
            if (portDescription is null)
                return "";
            // Upper-casing first lets "com3" match too; "USB Serial Device (COM3)" gives "COM3",
            // and text with no COM name gives "".
            var match = Regex.Match(portDescription.ToUpper(), @"COM\d+");
            return match.Success ? match.Value : "";
        }

        public string GetDescriptionFromPort(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
                return "";
            foreach (var item in AvailableSerialPorts)
            {
                // port is used as pattern text between word boundaries, so "COM1" matches a
                // caption ending in "(COM1)" but not one ending in "(COM12)".
                if (Regex.Match(item, @"\b" + port + @"\b").Success)
                    return item;
            }
            return "";
        }

        private void AddSerial(string portDescription)
        {
            // Duplicates are detected by the caption stored under "PortDescription", so a device
            // reported twice yields only one communicator.
            if (!AvailableSerial.Any(s => (string)s.Address["PortDescription"] == portDescription))
            {
                SoldeNiaObservableSerial serial = new SoldeNiaObservableSerial()
                {
                    Address = new SerialAddress(portDescription)
                };
                AvailableSerial.Add(serial);
                if (!AvailableSerialPorts.Contains(portDescription))
                    AvailableSerialPorts.Add(portDescription);
                // Only newly created communicators are registered with the router; RemoveSerial
                // unregisters them again.
                MessageRouter.Instance.Add(serial);
            }
        }

        private static IEnumerable<string> GetSerialPortDescriptions()
        {
            List<string> ports = new();
            // Any failure during the query ends the scan and returns whatever was collected so
            // far, which may be nothing.
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE Caption IS NOT NULL");
                using var collection = searcher.Get();
                foreach (ManagementBaseObject obj in collection)
                {
                    // The query's filter guarantees a non-null Caption; only captions containing
                    // "(COM" are counted as serial ports.
                    var desc = obj["Caption"].ToString();
                    if (desc.Contains("(COM"))
                        ports.Add(desc);
                }
            }
            catch
            {
            }
            return ports;
        }

        /// <summary>
        ///     Populates current available serial ports
        /// </summary>

        private void Populate()
        {
            foreach (var portDescription in GetSerialPortDescriptions().ToList())
            {
                AddSerial(portDescription);
            }
        }

        private void RemoveSerial(string comPort)
        {
            // Looks the communicator up by the "ComPort" entry of its address, such as "COM3" from
            // a removal event.
            var serial = AvailableSerial.FirstOrDefault(s => (string)s.Address["ComPort"] == comPort);
            if (serial is not null)
                RemoveSerial(serial);
        }

        private void RemoveSerial(ICommunicator communicator)
        {
            MessageRouter.Instance.Remove(communicator);
            // Falls back to "" when the caption is not listed, so the Contains check below fails
            // and AvailableSerialPorts is left unchanged.
            var desc = AvailableSerialPorts.FirstOrDefault(s => s == (string)communicator.Address["PortDescription"]) ?? string.Empty;
            if (AvailableSerialPorts.Contains(desc))
                AvailableSerialPorts.Remove(desc);
            AvailableSerial.Remove(communicator);
        }

        private void WMI_DeviceChanged(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Caption of the device that was added or removed; a missing property throws here
                // and is swallowed by the catch below.
                var banana = (e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject).Properties["Caption"].Value.ToString();
                // This match is case-sensitive and needs no parenthesis, and only devices whose
                // caption names a COM port are handled further.
                var match = Regex.Match(banana, @"COM\d+");
                if (match.Success)
                {
                    var eventType = e.NewEvent.ClassPath.ClassName;
                    if (eventType == InstanceCreationEvent)
                    {
                        AddSerial(banana);
                    }
                    else if (eventType == InstanceDeletionEvent)
                    {
                        // A removal passes only the COM name, such as "COM3", rather than the full
                        // caption.
                        RemoveSerial(match.Value);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
