/*
 * Logs the device in through ValidationService and turns the returned client records into entries
 * in a shared stream client list. LogIn only starts validation. The outcome arrives through the
 * Validated or Activated events subscribed in the constructor, and both success paths run the same
 * Validated routine. That routine sets GroupId and fetches presentations for the group. It then
 * appends one copy per client record to the list, raises LoggedIn with the group id and finally
 * sets IsValidated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SymeBex.Helpers;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Standard.Models;
using SymeBex.FenreRia.Services;
using SoldeNia.Core.Features.MAPI;
using GalaSoft.MvvmLight;

namespace DravaFen.Services
{
    public class StreamLogInService : ObservableObject
    {
        private readonly ActivationService activationService;
        private readonly SimpleIoc ioc;
        private readonly MAPIService managementService;
        private readonly List<StreamClientInfo> streamClientRepo;
        private readonly int numberOfChannels;
        private readonly ValidationService validationService;
        private bool isValidated;
        private bool isValidationComplete;
        private string groupId;

        public StreamLogInService(ValidationService validationService,
            ActivationService activationService,
            SimpleIoc ioc,
            MAPIService managementService,
            List<StreamClientInfo> streamClientRepo,
            int numberOfChannels)
        {
            this.validationService = validationService;
            this.activationService = activationService;
            this.ioc = ioc;
            this.managementService = managementService;
            this.streamClientRepo = streamClientRepo;
            this.numberOfChannels = numberOfChannels;
            validationService.Validated += this.ValidationService_Validated;
            activationService.Activated += this.ActivationService_Activated;
        }

        public event EventHandler<string> LoggedIn;

        public bool IsValidated
        {
            get => isValidated;
            private set => Set(ref isValidated, value);
        }

        public string GroupId
        {
            get => groupId; set => Set(ref groupId, value);
        }

        public bool IsValidationComplete
        {
            get => isValidationComplete;
            private set => Set(ref isValidationComplete, value);
        }

        /// <summary>
        /// The value from StreamCheck.GetMACAddress serves as both username and password, and
        /// numberOfChannels is sent as the input count.
        /// </summary>
        public Task<ValidationResult> LogIn()
        {
            return validationService.ValidateAsync(new ValidationCredentials
            {
                Username = StreamCheck.GetMACAddress,
                Password = StreamCheck.GetMACAddress,
                NumberOfInputs = numberOfChannels
            }, "2.2");
        }

        private void ActivationService_Activated(object sender, ActivationResult e)
        {
            // A successful activation also marks the validation service valid before the client
            // records are processed.
            if (!e.IsSuccess) return;
            validationService.IsValid = true;
            Validated(e.ClientInfo.ToArray());
        }

        private async Task Validated(StreamClientInfo[] clientInfos)
        {
            // An empty record array throws before GroupId is set, so LoggedIn is not raised and
            // IsValidated stays false.
            if (!clientInfos.Any())
            {
                throw new Exception("There is no client infomation.");
            }
            // GroupId comes from the record with the lowest Id.
            var infos = clientInfos.OrderBy(c => c.Id);
            GroupId = infos.First().GroupId;
            await managementService.GetPresentationsAsync(GroupId);
            // Each copy gets its loop index appended to SignalingServerUrl, so with two records a
            // base URL U becomes U0 and U1. The copies go into the list passed to the constructor,
            // so its owner sees them.
            for (int i = 0; i < infos.Count(); i++)
            {
                var info = clientInfos[i];
                StreamClientInfo newInfo = new StreamClientInfo
                {
                    AccountId = info.AccountId,
                    Id = info.Id,
                    JanusAddress = info.JanusAddress,
                    LastOnline = info.LastOnline,
                    MAC = info.MAC,
                    PresentationId = info.PresentationId,
                    SignalingServerUrl = info.SignalingServerUrl + i.ToString(),
                    SourceName = info.SourceName,
                    TurnAddress = info.TurnAddress,
                    GroupId = info.GroupId
                };
                streamClientRepo.Add(newInfo);
            }
            LoggedIn?.Invoke(this, GroupId);
            IsValidated = true;
        }

        private async void ValidationService_Validated(object sender, ValidationResult e)
        {
            // This is set before the success check, so views can tell a finished attempt from a
            // pending one even when the attempt failed.
            IsValidationComplete = true;

            if (!e.IsSuccess) return;
            Validated(e.ClientInfo.ToArray());
        }
    }
}
