/*
 * View model for the camera's network settings. ApplyStateAsync copies values from a RayfinState
 * into bindable properties, which the view edits. The DHCP and static-IP commands send those
 * values to the camera through RestHelper. Each change shows a dialog and raises IPChanged,
 * because the camera's address will change. The recovery commands instead multicast a UDP request
 * naming the camera's five-digit serial, sent from every local address, and hold IsRecovering true
 * for 30 seconds.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.Messaging;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.Helpers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class RayfinNetworkVM : ObservableObject
    {

        private readonly IDialogService dialog;

        private readonly RestHelper restHelper;
        private string dns1;
        private string dns2;
        /// <summary>
        /// Command fields are created on first access by the matching properties below and then
        /// reused.
        /// </summary>
        private RelayCommand<SymeBex.FenreRia.ViewModels.RayfinCameraControlVM> enableDHCPCameraCmd;
        private RelayCommand enableDHCPCmd;
        private RelayCommand<string> enableDHCPSerialCmd;
        private RelayCommand enableStaticIPCmd;
        private string gateway;
        private string ipAddress;
        private bool isRecovering;
        private bool isStatic;
        private string staticIpAddress;
        private string subnetMask;

        public RayfinNetworkVM(RestHelper restHelper, IDialogService dialog)
        {
            this.restHelper = restHelper;
            this.dialog = dialog;
        }

        /// <summary>
        /// Raised after a DHCP switch or a successful static-IP change, so listeners can reconnect
        /// to the new address.
        /// </summary>
        public event EventHandler IPChanged;

        public string DNS1
        {
            get => dns1; set => Set(() => DNS1, ref dns1, value);
        }

        public string DNS2
        {
            get => dns2; set => Set(() => DNS2, ref dns2, value);
        }

        public RelayCommand EnableDHCPCmd => enableDHCPCmd ?? (enableDHCPCmd = new RelayCommand(EnableDHCP));

        public RelayCommand EnableStaticIPCmd => enableStaticIPCmd ?? (enableStaticIPCmd = new RelayCommand(() => { EnableStaticIP(); }));

        public string Gateway
        {
            get => gateway; set => Set(() => Gateway, ref gateway, value);
        }

        public string IPAddress
        {
            get => ipAddress; set => Set(() => IPAddress, ref ipAddress, value);
        }

        public bool IsRecovering
        {
            get => isRecovering; set => Set(() => IsRecovering, ref isRecovering, value);
        }

        public bool IsStaticIP
        {
            get => isStatic; set => Set(() => IsStaticIP, ref isStatic, value);
        }

        /// <summary>
        /// The camera's CameraName must contain "#" followed by five digits, or RecoverToDHCP
        /// returns without sending.
        /// </summary>
        public RelayCommand<SymeBex.FenreRia.ViewModels.RayfinCameraControlVM> RecoverToDHCPCameraCmd => 
            enableDHCPCameraCmd ?? (enableDHCPCameraCmd = new RelayCommand<SymeBex.FenreRia.ViewModels.RayfinCameraControlVM>((camera) => { RecoverToDHCP(camera.Camera.CameraName); }));

        /// <summary>
        /// A bare serial gets the "#" prefix the recovery regex needs, so "12345" becomes "#12345".
        /// </summary>
        public RelayCommand<string> RecoverToDHCPSerialCmd => enableDHCPSerialCmd ?? (enableDHCPSerialCmd = new RelayCommand<string>((serial) => { RecoverToDHCP($"#{serial}"); }));

        public string StaticIPAddress
        {
            get => staticIpAddress; set => Set(() => StaticIPAddress, ref staticIpAddress, value);
        }

        public string SubnetMask
        {
            get => subnetMask; set => Set(() => SubnetMask, ref subnetMask, value);
        }

        /// <summary>
        /// Each key is read and assigned whatever its out variable holds; the method has no await,
        /// so it completes synchronously.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state)
        {

            state.TryGetValue("network.DNS1", out string dns1);
            state.TryGetValue("network.DNS2", out string dns2);
            state.TryGetValue("network.Gateway", out string gateway);
            state.TryGetValue("network.IPAddress", out string ipAddress);
            state.TryGetValue("network.IsStaticIP", out bool isStaticIP);
            state.TryGetValue("network.StaticIPAddress", out string staticIPAddress);
            state.TryGetValue("network.SubnetMask", out string subnetMask);

            this.DNS1 = dns1;
            this.DNS2 = dns2;
            this.Gateway = gateway;
            this.IPAddress = ipAddress;
            this.IsStaticIP = isStaticIP;
            this.StaticIPAddress = staticIPAddress;
            this.SubnetMask = subnetMask;
        }

        private void EnableDHCP()
        {
            // The request is not awaited, so the flag, dialog and event below follow whether or
            // not the camera accepted it.
            _ = restHelper.RestGetAsync("/network/enabledhcp");

            IsStaticIP = false;

            dialog.Show("DHCP Enabled. You will need to reconnect to your camera using it's new IP address.", "SoldeNia", MessageBoxButton.OK);
            IPChanged?.Invoke(this, EventArgs.Empty);
        }


        private async Task EnableStaticIP()
        {

            // Validation order: the IP, subnet mask and DNS1 must parse, while DNS2 may be empty
            // but must parse if given; any failure returns silently with no dialog.
            if (!System.Net.IPAddress.TryParse(IPAddress, out var result))
                return;

            if (!System.Net.IPAddress.TryParse(Gateway, out result))
                Gateway = "0.0.0.0";

            if (!System.Net.IPAddress.TryParse(SubnetMask, out result))
                return;

            if (!System.Net.IPAddress.TryParse(DNS1, out result))
                return;

            if (!string.IsNullOrEmpty(DNS2) && !System.Net.IPAddress.TryParse(DNS2, out result))
                return;

            // The body sends IPAddress, not StaticIPAddress, and an empty DNS2 is serialized as
            // is.
            var data = new Dictionary<string, string>
            {
                { "IPAddress", IPAddress ?? "" },
                { "Gateway", Gateway },
                { "DNS1", DNS1 },
                { "DNS2", DNS2 },
                { "SubnetMask", SubnetMask },
            };

            var json = JsonSerializer.Serialize(data);

            var content = new StringContent(json);
            var response = await restHelper.RestPostAsync("/network/enablestaticip", content);

            if (!response.IsSuccessStatusCode)
            {
                // The error page is searched for the text between "Message:</strong>" and "<hr>"
                // on one line. For "Message:</strong> Bad mask<hr>" the dialog shows " Bad mask".
                // With no match, Groups[1].Value is empty and an empty dialog is shown.
                var html = await response.Content.ReadAsStringAsync();
                var regEx = new Regex(@"Message:<\/strong>(.+)<hr>");
                var match = regEx.Match(html);
                var errormessage = match.Groups[1].Value;
                dialog.Show(errormessage, "SoldeNia", MessageBoxButton.OK);

                return;
            }

            // The state flag, dialog and event happen only after a success status.
            IsStaticIP = true;
            dialog.Show("Static IP Enabled. You will need to reconnect to your camera using it's new IP address.", "SoldeNia", MessageBoxButton.OK);
            IPChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the first "#" plus five digits is used, e.g. "Cam #12345" sends "12345 DHCP".
        /// Without a match IsRecovering is left unchanged.
        /// </summary>
        private async Task RecoverToDHCP(string value)
        {

            // Extract the 5 digit serial number using regex
            var regex = new Regex(@"#(\d{5})");
            var match = regex.Match(value);
            if (!match.Success)
                return;

            var ip = System.Net.IPAddress.Parse("239.0.0.1");
            var port = 57845;
            IsRecovering = true;
            var ips = Ethernet.GetIPAddresses();
            foreach (var ipAddress in ips)
            {
                // Each client is bound to one local address with port 0, so the system picks a
                // free port, and is disposed after a single send.
                using (var udpClient = new UdpClient(new IPEndPoint(ipAddress, 0)))
                {
                    var message = $"{match.Groups[1].Value} DHCP";
                    var data = Encoding.UTF8.GetBytes(message);
                    await udpClient.SendAsync(data, data.Length, new IPEndPoint(ip, port));
                }
            }

            // 30 seconds later, turn off dhcp recovery
            await Task.Delay(30000);
            // IsRecovering is cleared only after the 30-second wait following the last send.
            IsRecovering = false;
        }
    }
}
