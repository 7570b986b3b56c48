/*
 * Drives one presentation stream input in a WPF settings screen. It loads presentation sources
 * from a service, lets the user pick a presentation and channel, checks an access code through a
 * remote function, and then starts or stops one of the injected stream inputs. The input is chosen
 * by transmission type. The StartAsync overloads form a chain: the parameterless one builds a room
 * or plain address from the channel, the server overloads compose and rewrite the URL, and the URL
 * overload refetches the channel and configures and starts the input. IsStarted is null while a
 * start or stop is in progress, and true or false once it settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using System.Windows.Media;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Standard.Enum;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using SoldeNia.Standard.Models;
using SymeBex.Attributes;
using SymeBex.Enums;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Windows;
using System.Drawing;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.Features.DataSync;
using DravaFen.Features.Clients;
using DravaFen.Services;
using SymeBex;
using SymeBex.Helpers;

namespace DravaFen.ViewModels;

/// <summary>
/// Serialized as a setting keyed by Id; every command and UI-only property is marked JsonIgnore, so
/// only ids, address, channel, selection and state round-trip.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true)]
public class PresentationInputVM : ObservableObject, ISetting, IId, IPreviewInputVM
{
    private readonly IDialogService dialog;
    private readonly IDispatcher dispatcher;
    private readonly IdentityService identityService;
    private readonly ILogger logger;
    private readonly PresentationSourcesService presentationService;
    private readonly IEnumerable<IDataStreamInput> streamInputs;
    private string address;
    private string accessCode = string.Empty;
    private Channel channel;
    private bool isValidAccessCode;
    private bool ignoreAccessCode = false;
    private IDataStreamInput input;
    private bool isRefreshing;
    private bool? isStarted = false;
    /// <summary>
    /// Copy handed in by ApplySettingsAsync; SelectPresentationAsync reads its selection and
    /// channel to restore them here.
    /// </summary>
    private PresentationInputVM pClone;
    private RelayCommand refreshCmd;
    private string resolution;
    private RelayCommand restartCmd;
    private RelayCommand restartInputCmd;
    /// <summary>
    /// The doubled name is kept as-is; it is backed by RestartInputInputCmd, which calls
    /// RestartInput on the current input.
    /// </summary>
    private RelayCommand restartInputInputCmd;
    private PresentationSources selectedPresentation;
    private RelayCommand<int> setLatencyCmd;
    private RelayCommand startCmd;
    private RelayCommand startOneTimeCmd;
    private RelayCommand stopCmd;
    private string summary;

    [JsonIgnore]
    public ObservableCollection<PresentationSources> PresentationSources { get; } = new();

    /// <summary>
    /// Sets only Id; the serializer fills the other writable properties afterwards, and every
    /// injected service field stays null on such an instance.
    /// </summary>
    [JsonConstructor]
    public PresentationInputVM(int id) => Id = id;

    [PreferredConstructor]
    public PresentationInputVM(int id, IEnumerable<IDataStreamInput> streamInputs, IDialogService dialog,
        IDispatcher dispatcher, PresentationSourcesService presentationService,
        StreamFunctionsService functionsService, ILogger logger, IdentityService identityService) : this(id)
    {
        this.streamInputs = streamInputs;
        this.dialog = dialog;
        this.dispatcher = dispatcher;
        this.presentationService = presentationService;
        this.logger = logger;
        this.identityService = identityService;
        // TryFindResource returns null when the resource is missing, so Icon may be null.
        Icon = Application.Current.TryFindResource("Presentation2") as PathGeometry;
        // Every input forwards its connection events through this instance, not just the one that
        // is currently started.
        foreach (var input in streamInputs)
        {
            input.Connected += Input_Connected;
            input.Disconnected += Input_Disconnected;
        }

        PropertyChanged += async (a, e) =>
        {
            // Rebuilds the summary after any other property change once a presentation and a
            // channel are both set; resolution is the text stored by the last successful start.
            if (e.PropertyName != nameof(Summary) && SelectedPresentation != null && Channel != null)
            {
                // only change summary thru this action, otherwise will have a stack overflow
                var summary = $"Presentation: {SelectedPresentation?.Presentation?.Title}";
                summary += $"\nResolution: {resolution}";
                summary += $"\nChannel: {Channel?.Name}";
                Summary = summary;
            }

            if (e.PropertyName == nameof(AccessCode) && AccessCode is not null)
            {
                // Only a six-character code is checked remotely; any other length, including the
                // empty string set by StopAsync, marks it invalid at once.
                if (AccessCode.Length != 6)
                    IsValidAccessCode = false;
                else
                {
                    // A missing presentation or an id of 0 cannot be checked, so the code counts
                    // as invalid without a remote call.
                    if (SelectedPresentation?.Presentation is null || SelectedPresentation.Presentation.Id == 0)
                    {
                        IsValidAccessCode = false;
                        return;
                    }
                    // The remote function takes the presentation id as a string and the code; its
                    // bool result decides whether StartCmd can execute.
                    IsValidAccessCode = await functionsService
                                                .ExecuteFunction<bool>(
                                                    "Presentation/isvalidaccesscode",
                                                    SelectedPresentation?.Presentation?.Id.ToString(),
                                                    AccessCode)
                                            ;
                }
            }
        };
    }

    public event EventHandler Connected;
    public event EventHandler Disconnected;
    /// <summary>
    /// Raised with null, true or false, but only when the value actually changes.
    /// </summary>
    public event EventHandler<bool?> IsStartedChanged;

    [JsonIgnore]
    public string AccessCode { get => accessCode; set => Set(ref accessCode, value); }

    public string Address { get => address; set => Set(ref address, value); }
    public Channel Channel { get => channel; set => Set(ref channel, value); }

    [JsonIgnore]
    public PathGeometry Icon { get; }

    [PrimaryKey]
    public int Id { get; set; }

    [JsonIgnore]
    public bool IgnoreAccessCode
    {
        get => ignoreAccessCode;
        set
        {
            // StartCmd's CanExecute reads this flag, so the button state is refreshed only when
            // the value really changes.
            if (Set(ref ignoreAccessCode, value)) 
                StartCmd.RaiseCanExecuteChanged();
        }
    }

    [JsonIgnore]
    public string InputType => ToString();

    public bool IsRefreshing { get => isRefreshing; private set => Set(ref isRefreshing, value); }

    public bool? IsStarted
    {
        get => isStarted;
        set
        {
            if (Set(ref isStarted, value))
                IsStartedChanged?.Invoke(this, value);
        }
    }

    [JsonIgnore]
    public RelayCommand RefreshCmd => refreshCmd ??= new(async () => { await RefreshPresentationSourceAsync(); });

    [JsonIgnore]
    public RelayCommand RestartCmd => restartCmd ??= new(async () =>
    {
        // Runs the full stop (which clears the access code and refreshes the sources), waits one
        // second, then starts again from the restored channel.
        await StopAsync();
        await Task.Delay(1000);
        await StartAsync();
    });

    [JsonIgnore]
    public RelayCommand RestartInputCmd => restartInputCmd ??= new(async () =>
    {
        // Restarts only the current input at the last started URL, without refetching the channel;
        // needs an earlier start to have set input.
        await input.StopAsync();
        await Task.Delay(1000);
        await input.StartAsync(address);
    });

    [JsonIgnore]
    public RelayCommand RestartInputInputCmd => restartInputInputCmd ??= new(async () =>
    {
        await input.RestartInput();
    });

    public PresentationSources SelectedPresentation { get => selectedPresentation; set => Set(ref selectedPresentation, value); }

    [JsonIgnore]
    public RelayCommand<int> SetLatencyCmd => setLatencyCmd ??= new(l =>
    {
        // Ignored when no channel or output is selected; the value is used later when an SRT
        // address is built.
        if (Channel is null || Channel.Output is null)
            return;
        Channel.Output.Latency = l;
    });

    [JsonIgnore]
    public RelayCommand StartCmd => startCmd ??= new(async () => { await StartAsync(); },
        () => (IgnoreAccessCode || (!string.IsNullOrEmpty(AccessCode) && IsValidAccessCode))
              && Channel?.Output.IsStreaming == true);

    public bool IsValidAccessCode
    {
        get => isValidAccessCode;
        set
        {
            if (Set(ref isValidAccessCode, value))
                StartCmd.RaiseCanExecuteChanged();
        }
    }

    [JsonIgnore]
    public RelayCommand StartOneTimeCmd => startOneTimeCmd ??= new(async () => await StartOneTimeAsync());

    [JsonIgnore]
    public RelayCommand StopCmd => stopCmd ??= new(async () => { await StopAsync(); });

    public string Summary { get => summary; private set => Set(ref summary, value); }

    /// <summary>
    /// Only keeps the clone, if it is a PresentationInputVM, for SelectPresentationAsync; nothing
    /// else is applied here.
    /// </summary>
    public async Task ApplySettingsAsync(object clone)
    {
        pClone = clone as PresentationInputVM;
        Console.WriteLine();
    }

    public async Task RefreshPresentationSourceAsync()
    {
        // Without a group id no sources are requested and the list is left as it is.
        if (string.IsNullOrEmpty(presentationService.GroupId)) return;
        var selected = SelectedPresentation;
        var chan = Channel;
        IsRefreshing = true;
        // One-time presentations are excluded; a null or empty result leaves the current list and
        // selection untouched.
        var presentations = (await presentationService.GetPresentationSourcesAsync())?
            .Where(p => !p.Presentation.IsOneTime);
        if (presentations is null || !presentations.Any())
        {
            IsRefreshing = false;
            return;
        }
        // make sure this is done on the main thread
        dispatcher.Invoke(() => { PresentationSources.MakeEqualTo(presentations); });

        // Selection is restored by presentation id and the channel by name, because MakeEqualTo
        // may leave new instances in the list.
        SelectedPresentation = PresentationSources
                               .FirstOrDefault(p => p.Presentation?.Id == selected?.Presentation.Id);
        Channel = SelectedPresentation?.Channels.FirstOrDefault(c => c.Name == chan?.Name);
        IsRefreshing = false;
    }

    public async Task SelectPresentationAsync()
    {
        // Does nothing until ApplySettingsAsync has stored a clone.
        if (pClone == null)
            return;
        SelectedPresentation =
            PresentationSources.FirstOrDefault(p => p.Presentation != null && p.Presentation.Id == pClone.SelectedPresentation?.Presentation?.Id);
        // The saved channel is reused only if the matching presentation still offers a channel
        // with the same stream key.
        if (SelectedPresentation == null || !SelectedPresentation.Channels.Any(c => c.Output.StreamKey == pClone.Channel?.Output?.StreamKey))
            return;
        Channel = pClone.Channel;
        // With the code check bypassed, streaming starts immediately; otherwise the user still has
        // to enter a valid code.
        if (IgnoreAccessCode)
            StartAsync();
    }

    public async Task StartAsync(Presentation presentation)
    {
        // Switches the selection to the requested presentation when it differs, throwing if the
        // loaded sources do not contain it.
        if (SelectedPresentation is null || SelectedPresentation.Presentation.Id != presentation.Id)
        {
            var selected = PresentationSources.FirstOrDefault(p => p.Presentation?.Id == presentation.Id);
            if (selected is null)
                throw new ArgumentException("Presentation doesn't exist.");
            SelectedPresentation = selected;
        }

        // Requires Channel to be set already; the channel of the new selection is matched by the
        // current channel's stream key.
        var chan = SelectedPresentation.Channels.FirstOrDefault(c => c.Output.StreamKey == Channel.Output.StreamKey);
        if (chan is null)
            throw new KeyNotFoundException("No channel was found matching stream key: " + Channel.Output.StreamKey);

        // The channel is fetched again by stream key before the parameterless start builds the
        // address from it.
        Channel = (await presentationService.GetChannelAsync(chan.Output.StreamKey))!;
        await StartAsync();
    }

    public async Task StartAsync(string serverAddress,
        string streamKey,
        TransmissionTypes transmissionType)
    {
        // Every input is stopped first, so at most one input is left running after the start.
        await logger.LogAsync($"Starting stream: {serverAddress ?? "null server"} - {streamKey ?? "null stream key"} - {transmissionType}");
        IsStarted = null;
        await logger.LogAsync("Is started null");
        foreach (var stream in streamInputs)
            await stream.StopAsync();
        input = streamInputs.FirstOrDefault(s => s.TransmissionType == transmissionType);
        await logger.LogAsync($"is input null: {input == null}");
        var address = $"https://{serverAddress}/{streamKey}/{streamKey}";
        await logger.LogAsync($"at address {address}");

        if (string.IsNullOrEmpty(address))
        {
            dialog.ShowDialog("Error starting stream. Invalid address: " + address, "SoldeNia", MessageBoxButton.OK);
            IsStarted = false;
            return;
        }

        // SRT specific changes
        if (transmissionType == TransmissionTypes.SRT)
        {
            if (address.Contains("streamid="))
                address = address.Replace("=input", "=output");
            else if (address.Contains("mode="))
                address = address.Replace("mode=caller", "mode=listener");
            else
                address = $"srt://{serverAddress}:1935?streamid=output/live/{streamKey}";

            // An output latency above 10 is divided by 1000; a positive result is multiplied by
            // 1000000 into the query, so 2 gives &latency=2000000.
            if (Channel.Output.Latency > 10)
                Channel.Output.Latency /= 1000;
            if (Channel.Output.Latency > 0)
                address += $"&latency={Channel.Output.Latency * 1000000}";
        }

        // The URL overload refetches the channel and starts the chosen input, which may be null if
        // no input has this transmission type.
        await StartAsync(address, input);
    }

    /// <summary>
    /// Same steps as the two-part overload, except that the room id, not the stream key, is the
    /// first path segment.
    /// </summary>
    public async Task StartAsync(string serverAddress,
        string roomId,
        string streamKey,
        TransmissionTypes transmissionType)
    {
        await logger.LogAsync($"Starting stream: {serverAddress ?? "null server"} - {roomId ?? "null room Id"} - {streamKey ?? "null stream key"} - {transmissionType}");
        IsStarted = null;
        await logger.LogAsync("Is started null");
        foreach (var stream in streamInputs)
            await stream.StopAsync();
        input = streamInputs.FirstOrDefault(s => s.TransmissionType == transmissionType);
        await logger.LogAsync($"is input null: {input == null}");
        var address = $"https://{serverAddress}/{roomId}/{streamKey}";
        await logger.LogAsync($"at address {address}");

        if (string.IsNullOrEmpty(address))
        {
            dialog.ShowDialog("Error starting stream. Invalid address: " + address, "SoldeNia", MessageBoxButton.OK);
            IsStarted = false;
            return;
        }

        // SRT specific changes
        if (transmissionType == TransmissionTypes.SRT)
        {
            if (address.Contains("streamid="))
                address = address.Replace("=input", "=output");
            else if (address.Contains("mode="))
                address = address.Replace("mode=caller", "mode=listener");
            else
                address = $"srt://{serverAddress}:1935?streamid=output/live/{streamKey}";

            if (Channel.Output.Latency > 10)
                Channel.Output.Latency /= 1000;
            if (Channel.Output.Latency > 0)
                address += $"&latency={Channel.Output.Latency * 1000000}";
        }
        await StartAsync(address, input);
    }

    /// <summary>
    /// Returns without changing IsStarted when no channel is selected; otherwise expects a selected
    /// presentation.
    /// </summary>
    public async Task StartAsync()
    {
        if (Channel is null) return;
        IsStarted = null;
        if (SelectedPresentation.Presentation.UseIdInAddress)
        {
            // The room is the presentation id padded to eight digits followed by the stream key,
            // so id 42 and key "abc" give "00000042abc".
            var room = SelectedPresentation.Presentation.Id.ToString("00000000") + Channel.Output.StreamKey;
            var identities = await identityService.GetIdentitiesByGroupId(SelectedPresentation.Presentation.GroupId);
            // The device is identified by finding an identity whose ComputerName occurs in the
            // channel name.
            var identity = identities.FirstOrDefault(i => i.ContainsKey("ComputerName") && Channel.Name.Contains(i["ComputerName"]));

            // Devices that IsOld reports as too old get the bare stream key as the room, without
            // the presentation id prefix.
            if (identity != default && IsOld(identity["Type"], identity["Version"])) room = Channel.Output.StreamKey ?? "";

            await StartAsync(
                Channel.Output.Server.Address, room,
                Channel.Output.StreamKey, Channel.Output.TransmissionType);
        }
        else
            await StartAsync(
                Channel.Output.Server.Address, Channel.Output.StreamKey,
                Channel.Output.TransmissionType);
    }

    public async Task StartAsync(string url, IDataStreamInput input)
    {
        // Without a stream key there is nothing to look up, so the start is reported as failed.
        if (Channel?.Output?.StreamKey is null)
        {
            IsStarted = false;
            return;
        }

        // The channel is replaced by the service's current copy; a null result marks the start as
        // failed.
        var chan = await presentationService.GetChannelAsync(Channel.Output.StreamKey);
        Channel = chan;
        await logger.LogAsync($"Got channel {Channel?.Output?.StreamKey ?? " some piece of that was null"}? {Channel is null}");
        if (Channel == null)
        {
            IsStarted = false;
            return;
        }
        // Embedded-data settings default to off and a frequency of 1 when the output does not
        // supply them.
        input.IsDataEmbedded = Channel.Output?.IsDataEmbedded ?? false;
        input.EmbeddedDataFrequency = Channel.Output?.EmbeddedDataFrequency ?? 1;
        await logger.LogAsync($"is data embedded? {input.IsDataEmbedded}");
        var size = Channel.Output.SourceResolution;
        // The input is locked to the output's source resolution before it starts.
        input.LockResolution(size);
        await logger.LogAsync($"setting resolution: {size.Width}x{size.Height}");
        // The loop body runs once, so a timeout is not retried.
        for (var attempt = 0; attempt <= 0; attempt++)
        {
            try
            {
                var s = $"Start called on {url}";
                await logger.LogAsync(s);
                input.SetName($"Channel{Id}");
                // The URL is stored so RestartInputCmd can start the same input again.
                address = url;
                await input.StartAsync(url);
                await logger.LogAsync("start success");
                resolution = $"{Channel?.Output?.Resolution.Width}x{Channel?.Output?.Resolution.Height}";
                IsStarted = true;
                break;
            }
            catch (TimeoutException e)
            {
                // Outside EarlyAccess deployments the URL is appended to the logged error;
                // exceptions other than TimeoutException leave this method.
                var error = "Unable to connect to peer.";
                if (SymeBex.Helpers.Deploy.GetDeploymentEnvironment() != DeploymentEnvironments.EarlyAccess)
                    error += $"\n{url}";

                await logger.LogAsync(error);
                IsStarted = false;
            }
        }
    }


    public async Task StartOneTimeAsync()
    {
        IsStarted = null;
        try
        {
            // One-time streams always use the RTSP input and the user-entered Address, without any
            // channel lookup.
            input = streamInputs.FirstOrDefault(s => s.TransmissionType == TransmissionTypes.RTSP);
            await input.StartAsync(Address);
            var summary = "One-Time Stream";
            summary += $"\nAddress: {Address}";
            Summary = summary;
        }
        catch
        {
            IsStarted = false;
            return;
        }

        IsStarted = true;
    }

    public async Task StopAsync()
    {
        // Clearing the code makes it invalid through the property handler, so a new code is needed
        // before the next start.
        AccessCode = string.Empty;
        // The input is found by the channel's transmission type; if there is no channel, it falls
        // back to RTSP, the input used for one-time streams.
        var input = streamInputs
                   .FirstOrDefault(s => s.TransmissionType == Channel?.Output?.TransmissionType);
        if (input is null)
        {
            await logger.LogAsync("Probably a one-time presentation");
            input = streamInputs.FirstOrDefault(s => s.TransmissionType == TransmissionTypes.RTSP);
        }

        if (input is null)
        {
            await logger.LogAsync("Stop called, couldn't find input");
            return;
        }

        await logger.LogAsync("Stop called on " + (input.GetAddress() ?? "Unknown"));
        IsStarted = null;
        await logger.LogAsync("stopping is start null");
        await input.StopAsync();

        IsStarted = false;
        await logger.LogAsync("stopped");
        var sel = SelectedPresentation;
        var chan = Channel;
        // Clearing the selection before the refresh makes the refresh select nothing; the previous
        // selection and channel are restored afterwards by id and name.
        SelectedPresentation = null;
        await RefreshPresentationSourceAsync();
        if (sel is null || chan is null)
            return;

        if (PresentationSources.Any(ps => ps.Presentation.Id == sel.Presentation.Id))
            SelectedPresentation = PresentationSources.First(ps => ps.Presentation.Id == sel.Presentation.Id);

        if (SelectedPresentation != null && SelectedPresentation.Channels.Any(cs => cs.Name == chan.Name))
            Channel = SelectedPresentation.Channels.First(cs => cs.Name == chan.Name);
    }

    public override string ToString() => "Presentation";

    private async void Input_Connected(object sender, EventArgs e)
    {
        // The sender is cast to IDataStreamInput, as only the injected inputs are subscribed to
        // this handler.
        await logger.LogAsync("Cloud input connected " + (((IDataStreamInput)sender).GetAddress() ?? "Unknown"));
        Connected?.Invoke(this, e);
    }

    private async void Input_Disconnected(object sender, EventArgs e)
    {
        // A lost connection clears the access code, which disables StartCmd until a valid code is
        // entered again.
        AccessCode = string.Empty;
        await logger.LogAsync("Cloud input disconnected " + (((IDataStreamInput)sender).GetAddress() ?? "Unknown"));
        Disconnected?.Invoke(this, e);
    }

    private static bool IsOld(string type, string version)
    {
        // Only a leading major.minor.patch is read, so "4.8.0-beta" gives 4.8.0, and a version
        // like "4.8" does not match and is never counted as old.
        var regex = new Regex(@"^(\d+)\.(\d+)\.(\d+)");
        var match = regex.Match(version);
        Version? deviceVersion = match.Success ? new(match.Value) : new Version(0, 0, 0);

        if (deviceVersion == new Version(0, 0, 0)) return false;

        if (type.Contains("drametix", StringComparison.CurrentCultureIgnoreCase))
        {
            // With a type containing "drametix", 4.7.9 is old, and so is 4.8.0 when the version
            // text contains "beta"; plain 4.8.0 is not.
            if (deviceVersion < new Version(4, 8, 0) || (deviceVersion == new Version(4, 8, 0) && version.Contains("beta", StringComparison.CurrentCultureIgnoreCase)))
                return true;
        }
        else if (type.Contains("stream", StringComparison.CurrentCultureIgnoreCase))
        {
            if (deviceVersion < new Version(4, 3, 0)) return true;
        }
        else if (type.Contains("dvr", StringComparison.CurrentCultureIgnoreCase))
        {
            if (deviceVersion < new Version(7, 13, 0)) return true;
        }
        // Types that match none of the three names are never treated as old.
        return false;
    }
}
