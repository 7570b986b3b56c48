/*
 * Sets a transitioner's slide index from validation and activation results. The index is slide 0
 * at startup and on a server error, slide 1 when validation returns no content, and slide 2 on a
 * successful validation or activation.
 */
using System;
using System.Net;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Standard.Models;
using SymeBex.FenreRia.Services;

namespace DravaFen.Services
{
    public class StreamTransitionerService : TransitionerService
    {
        public StreamTransitionerService(ValidationService validationService,
            ActivationService activationService,
            TimedSettingsService settingsService)
        {
            if (validationService is null)
                throw new ArgumentNullException(nameof(validationService));
            if (settingsService is null)
                throw new ArgumentNullException(nameof(settingsService));

            validationService.Validated += this.ValidationService_Validated;
            activationService.Activated += this.ActivationService_Activated;
            ActiveSlideIndex = 0;
        }

        private void ActivationService_Activated(object sender, ActivationResult e)
        {
            if (e.IsSuccess)
                ActiveSlideIndex = 2;
        }

        private void ValidationService_Validated(object sender, ValidationResult e)
        {
            // Status codes are checked before IsSuccess, so a NoContent result goes to slide 1
            // whatever its success flag. Other failures leave the current slide unchanged.
            if (e.ResultCode == HttpStatusCode.InternalServerError)
            {
                ActiveSlideIndex = 0;
                return;
            }

            if (e.ResultCode == HttpStatusCode.NoContent)
            {
                ActiveSlideIndex = 1;
                return;
            }

            if (e.IsSuccess)
                ActiveSlideIndex = 2;
        }
    }
}
