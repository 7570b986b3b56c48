/*
 * Activates the application against a remote server. ActivateCmd takes the bound ActivationCode
 * and builds a request holding this machine's MAC address and the configured activation count,
 * then posts it as JSON. The reply becomes an ActivationResult that carries client info on success
 * or a user-facing message on failure, and failures are written to the Windows event log.
 * IsActivating, IsActivated and the Activated event report progress to bound views.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Models;
using SymeBex.Helpers;

namespace SymeBex.FenreRia.Services
{
    public class ActivationService : ObservableObject
    {
        private readonly Uri activationServer;
        private readonly IDialogService dialogService;
        private readonly int numberOfActivations;

        private RelayCommand activateCmd;
        private string activationCode;
        /// <summary>
        /// Null until the first attempt finishes, then holds the outcome of the latest attempt.
        /// </summary>
        private bool? isActivated;
        private bool isActivating;

        public ActivationService(Uri activationServer, IDialogService dialogService, int numberOfActivations)
        {
            this.activationServer = activationServer;
            this.dialogService = dialogService;
            this.numberOfActivations = numberOfActivations;
        }

        public event EventHandler<ActivationResult> Activated;

        /// <summary>
        /// Created on first access. The command can run only while IsActivating is false, which
        /// blocks a second attempt from the UI while one is in progress.
        /// </summary>
        public RelayCommand ActivateCmd => activateCmd ?? (activateCmd = new RelayCommand(async () => await ActivateAsync(ActivationCode), () => !IsActivating));

        public string ActivationCode
        {
            get => activationCode;
            set => Set(ref activationCode, value);
        }

        public bool? IsActivated
        {
            get => isActivated;
            set => Set(ref isActivated, value);
        }

        public bool IsActivating
        {
            get => isActivating;
            set => Set(ref isActivating, value);
        }

        /// <summary>
        /// Posts to api/activation, relative to the server URI, with an X-Version header. A 200
        /// reply is read as the client info list. A 204 means the code was rejected. Any other
        /// status gives a server-problem message, and any thrown exception gives a contact-failure
        /// message.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(ActivationRequest request)
        {
            IsActivating = true;
            var activationResult = new ActivationResult();

            using (var client = new HttpClient { BaseAddress = activationServer })
            {
                try
                {
                    client.DefaultRequestHeaders.Add("X-Version", "3.0");

                    var response = await client
                        .PostAsJsonAsync("api/activation", request).ConfigureAwait(false);

                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            activationResult.ClientInfo = await response
                                .Content.ReadFromJsonAsync<IEnumerable<StreamClientInfo>>().ConfigureAwait(false);
                            activationResult.IsSuccess = true;
                            break;

                        default:
                            activationResult.IsSuccess = false;

                            if (response.StatusCode == HttpStatusCode.NoContent)
                            {
                                activationResult.Response = "The activation code you've entered is invalid, or expired.\nPlease try a new activation code.";
                            }
                            else
                            {
                                activationResult.Response = $"There was a problem with the activation server.\n{client.BaseAddress}\nPlease try again, or contact support@vendor.example";
                            }
                            // Logs the whole response text, status included, as an error under the
                            // ActivationService source.
                            EventLog.WriteEntry("ActivationService", response.ToString(), EventLogEntryType.Error);
                            break;
                    }
                }
                catch (Exception e)
                {
                    activationResult.IsSuccess = false;
                    activationResult.Response = $"There was a problem contacting the activation server.\nPlease try again, or contact support@vendor.example";
                    EventLog.WriteEntry("ActivationService", e.StackTrace, EventLogEntryType.Error);
                }
            }

            // IsActivating stays true for two seconds after the request ends, and the method
            // returns two seconds after Activated is raised. An awaited call therefore takes about
            // four seconds longer than the request itself.
            await Task.Delay(2000);
            IsActivating = false;
            IsActivated = activationResult.IsSuccess;
            Activated?.Invoke(this, activationResult);
            await Task.Delay(2000);
           
            return activationResult;
        }

        /// <summary>
        /// Used by ActivateCmd. NumberOfStreamClients comes from the constructor argument, not from
        /// the code the user entered.
        /// </summary>
        private async Task<ActivationResult> ActivateAsync(string activationCode)
        {
            // The MAC address is written to the event log as a warning before every request.
            var mac = StreamCheck.GetMACAddress;
            EventLog.WriteEntry("ActivationService", "MAC Address: " + mac, EventLogEntryType.Warning);

            var request = new ActivationRequest
            {
                Code = activationCode,
                MACAddress = mac,
                NumberOfStreamClients = numberOfActivations
            };

            return await ActivateAsync(request);
        }
    }
}
