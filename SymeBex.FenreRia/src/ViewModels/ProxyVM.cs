/*
 * Holds a proxy server URL, username and password as bindable settings and applies them as the
 * process-wide default web proxy. ApplyCmd is enabled only when all three values are non-empty.
 * Running it installs a WebProxy that bypasses local addresses, attaches the credentials and tells
 * the user to restart. ApplySettingsAsync copies the values from another instance and then
 * executes that command.
 */
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace SymeBex.FenreRia.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class ProxyVM : GalaSoft.MvvmLight.ObservableObject, ISetting, IId
    {
        #region Fields

        private readonly IDialogService dialog;

        private RelayCommand applyCmd;

        private string proxyPassword;

        private string proxyServerUrl;

        private string proxyUsername;
        #endregion Fields

        #region Constructors

        public ProxyVM(IDialogService dialog)
        {
            this.dialog = dialog;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// JsonIgnore keeps the command out of saved settings.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ApplyCmd => applyCmd ?? (applyCmd = new RelayCommand(
            execute: Apply,
            canExecute: () => !(string.IsNullOrEmpty(ProxyPassword)
            || string.IsNullOrEmpty(ProxyServerUrl)
            || string.IsNullOrEmpty(ProxyUsername))));

        [PrimaryKey]
        public int Id { get; set; }

        public string ProxyPassword
        {
            get => proxyPassword;
            set => Set(nameof(ProxyPassword), ref proxyPassword, value);
        }

        public string ProxyServerUrl
        {
            get => proxyServerUrl;
            set => Set(nameof(ProxyServerUrl), ref proxyServerUrl, value);
        }

        public string ProxyUsername
        {
            get => proxyUsername;
            set => Set(nameof(ProxyUsername), ref proxyUsername, value);
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Rejects null, then ignores the returned task, which is already complete.
        /// </summary>
        public void ApplySettings(ProxyVM clone) => 
            ApplySettingsAsync(clone ?? throw new ArgumentNullException(nameof(clone)));

        public Task ApplySettingsAsync(object clone)
        {
            // Throws InvalidCastException when the argument is not a ProxyVM.
            var c = (ProxyVM)clone;

            ProxyPassword = c.ProxyPassword;
            ProxyUsername = c.ProxyUsername;
            ProxyServerUrl = c.ProxyServerUrl;
            // MVVM Light's Execute checks canExecute first, so nothing is applied when any value
            // copied from the clone is empty.
            ApplyCmd.Execute(null);

            return Task.CompletedTask;
        }

        private void Apply()
        {
            if (String.IsNullOrEmpty(proxyServerUrl))
                return;
            // The second argument makes the proxy bypass local addresses.
            WebRequest.DefaultWebProxy = new WebProxy(ProxyServerUrl, true)
            {
                Credentials = new NetworkCredential(ProxyUsername, ProxyPassword)
            };
            dialog.ShowDialog("Proxy settings have been applied.  Please restart the application so that the settings can take effect.", "SoldeNia", MessageBoxButton.OK);
        }

        #endregion Methods
    }
}
