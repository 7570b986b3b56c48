/*
 * Checks this machine against a remote validation server. It posts credentials as JSON, turns the
 * HTTP outcome into a ValidationResult, updates the bindable IsValidating and IsValid flags and
 * raises Validated. IsValid stays null until the first validation finishes.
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
using SoldeNia.Standard.Models;
using SymeBex.Helpers;

namespace SoldeNia.Core.Desktop.Services;

public class ValidationService : ObservableObject
{
    private readonly Uri validationServer;
    private bool? isValid;
    private bool isValidating;
    private RelayCommand validateCmd;

    public ValidationService(Uri validationServer)
    {
        this.validationServer = validationServer;
    }

    public event EventHandler<ValidationResult> Validated;

    public bool? IsValid
    {
        get => isValid;
        set => Set(ref isValid, value);
    }

    public bool IsValidating
    {
        get => isValidating;
        set => Set(ref isValidating, value);
    }

    /// <summary>
    /// The command sends the value of StreamCheck.GetMACAddress as both username and password with
    /// the default API version, and is disabled while a validation runs.
    /// </summary>
    public RelayCommand ValidateCmd => validateCmd
        ?? (validateCmd = new RelayCommand(async () => await ValidateAsync(new ValidationCredentials
            {
                Username = StreamCheck.GetMACAddress,
                Password = StreamCheck.GetMACAddress
            }),
            () => !IsValidating));

    public async Task<ValidationResult> ValidateAsync(ValidationCredentials request, string apiVersion)
    {
        IsValidating = true;
        var validationResult = new ValidationResult();

        using (var httpClient = new HttpClient
               {
                   BaseAddress = validationServer
               })
        {
            try
            {
                httpClient.DefaultRequestHeaders.Add("X-Version", apiVersion);
                // The relative path is resolved against the server address, so it is appended only
                // when that address ends with a slash; otherwise it replaces the last path
                // segment.
                var respose = await httpClient.PostAsJsonAsync("api/validation", request).ConfigureAwait(false);
                validationResult.ResultCode = respose.StatusCode;
                if (respose.StatusCode == HttpStatusCode.OK)
                {
                    // Only status 200 counts as success; any other code is stored together with
                    // the response text, and IsSuccess is false.
                    validationResult.ClientInfo =
                        await respose.Content.ReadFromJsonAsync<IEnumerable<StreamClientInfo>>()
                            .ConfigureAwait(false);
                    validationResult.IsSuccess = true;
                }
                else
                {
                    validationResult.IsSuccess = false;
                    validationResult.Response = $"Validation failed.\n{respose}";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a network failure, is mapped to status 500 and logged
                // as a warning in the Windows event log.
                validationResult.ResultCode = HttpStatusCode.InternalServerError;
                validationResult.IsSuccess = false;
                validationResult.Response = $"There was a problem contacting validation server\n{ex.InnerException}";
                EventLog.WriteEntry("SoldeNia", validationResult.Response + " " + ex.InnerException?.Message,
                    EventLogEntryType.Warning);
            }
        }

        // Two one-second pauses surround the flag updates, so each call lasts at least two seconds
        // after the request ends. After the ConfigureAwait(false) awaits, these updates and
        // Validated may run off the caller's thread.
        await Task.Delay(1000);
        IsValidating = false;
        IsValid = validationResult.IsSuccess;
        await Task.Delay(1000);

        Validated?.Invoke(this, validationResult);

        return validationResult;
    }

    public Task<ValidationResult> ValidateAsync(ValidationCredentials request)
    {
        return ValidateAsync(request, "2.1");
    }
}
