/*
 * Lists this host's IPv4 addresses and preselects the first. Its command copies the view address
 * to the clipboard, rewritten to use the selected address.
 */
using GalaSoft.MvvmLight.Ioc;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.Settings.Interfaces;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.ObjectModel;

namespace SymeBex.FenreRia.ViewModels
{
    public class SoldeNiaLanStreamingVM
    {
        #region Fields

        #region Other

        private readonly string viewAddress;
        #endregion Other

        #region Commands

        private RelayCommand copyCmd;

        #endregion Commands

        #endregion Fields

        #region Constructors

        public SoldeNiaLanStreamingVM(
            IEnumerable<IPreviewInput> inputs, 
            IStreamer streamer, 
            string vAddress,
            ISettingsService settings,
            string id)
        {
            // Only InterNetwork (IPv4) addresses of the local host name are kept; SelectedAddress
            // is null when there are none, and the copy command then does nothing.
            IPAddresses = new(Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork));
            SelectedAddress = IPAddresses.FirstOrDefault();
            viewAddress = vAddress;
        }

        #endregion Constructors

        #region Properties

        public RelayCommand CopyCmd => copyCmd
            ?? (copyCmd = new(
                execute: () =>
                {
                    if (SelectedAddress == null)
                        return;
                    // Both the loopback IPv4 literal and "localhost" are replaced,
                    // case-sensitively, so a view address using either host points at the selected
                    // LAN address.
                    var address = viewAddress.Replace("127.0.0.1", SelectedAddress.ToString()).Replace("localhost", SelectedAddress.ToString());
                    try
                    {
                        System.Windows.Clipboard.SetText(address);
                    }
                    catch
                    {
                        
                    }
                }));

        public ObservableCollection<IPAddress> IPAddresses { get; } = new();
        public IPAddress SelectedAddress { get; private set; }

        #endregion Properties
    }
}
