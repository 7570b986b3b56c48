/*
 * View model for a laser sensor attached to a Rayfin. Its commands send REST GET requests through
 * the shared RestHelper, and two bound flags track inversion and laser state. ApplyStateAsync
 * fills those flags from a device state snapshot, and the commands update them after their
 * requests finish. Both flags are marked JsonIgnore, so they are left out of JSON and take their
 * values from the device instead.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Swan;
using SymeBex.Interfaces;
using JsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace DravaFen.Features.Rayfin;

public class MultiSenseSettingsVM : ObservableObject
{
    private readonly IDispatcher dispatcher;
    private readonly RestHelper restHelper;
    
    /// <summary>
    /// The dispatcher is used to write the laser state back on the UI thread once awaited requests
    /// finish.
    /// </summary>
    public MultiSenseSettingsVM(RestHelper restHelper, IDispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        this.restHelper = restHelper;
    }

    private bool isInverted;
    [JsonIgnore]
    public bool IsInverted
    {
        get { return isInverted; }
        set { Set(ref isInverted, value); }
    }

    private bool laserIsOn;

    [JsonIgnore]
    public bool LaserIsOn
    {
        get { return laserIsOn; }
        set { Set(ref laserIsOn, value); }
    }

    private GalaSoft.MvvmLight.Command.RelayCommand<string> mantaRayInvertCmd;
    [JsonIgnore]
    public GalaSoft.MvvmLight.Command.RelayCommand<string> MantaRayInvertCmd => mantaRayInvertCmd ??= new GalaSoft.MvvmLight.Command.RelayCommand<string>(async (e) =>
    {
        // The string parameter is turned into a bool with Swan's ToBoolean. IsInverted is set only
        // after the request completes, so a request that throws leaves it unchanged.
        await restHelper.RestGetAsync($"/multisense/invert/{e.ToBoolean()}");
        IsInverted = e.ToBoolean();
    });

    private GalaSoft.MvvmLight.Command.RelayCommand<bool> toggleLaserCmd;
    [JsonIgnore]
    public GalaSoft.MvvmLight.Command.RelayCommand<bool> ToggleLaserCmd => toggleLaserCmd ??= new GalaSoft.MvvmLight.Command.RelayCommand<bool>(async (e) =>
    {
        // When inverted, the command ignores its parameter and asks for the opposite of the
        // current LaserIsOn. It then waits a second and does not read the state back.
        if (IsInverted)
        {
            await restHelper.RestGetAsync($"/multisense/{(LaserIsOn ? "off" : "on")}");
            await Task.Delay(1000);
            return;
        }else
        {
            // Otherwise the parameter picks on or off. After a one second wait the real state is
            // read from the device, so LaserIsOn shows the reply rather than the request.
            await restHelper.RestGetAsync($"/multisense/{(e ? "on" : "off")}");
            await Task.Delay(1000);
            var state = await restHelper.RestGetAsync<bool>("/multisense/ison");
            // The assignment goes through the dispatcher because the code after an await may not
            // run on the UI thread.
            _ = dispatcher.Invoke(() => LaserIsOn = state);
        }

    });

    private GalaSoft.MvvmLight.Command.RelayCommand zeroCmd;
    [JsonIgnore]
    public GalaSoft.MvvmLight.Command.RelayCommand ZeroCmd => zeroCmd ??= new GalaSoft.MvvmLight.Command.RelayCommand(async () =>
    {
        await restHelper.RestGetAsync($"/multisense/zero");
    });

    public async Task ApplyStateAsync(RayfinState state)
    {
        state.TryGetValue("auxinput.AuxDevice0", out string auxDevice0);
        state.TryGetValue("auxinput.AuxDevice1", out string auxDevice1);
        // The flags are applied only when either aux input slot names a device containing
        // multisense, compared in lower case. Otherwise the current values are kept.
        if ((!string.IsNullOrEmpty(auxDevice0) && auxDevice0.ToLower().Contains("multisense")) || (!string.IsNullOrEmpty(auxDevice1) && auxDevice1.ToLower().Contains("multisense")))
        {
            state.TryGetValue("multisense.IsOn", out bool isOn);
            state.TryGetValue("multisense.IsInverted", out bool isInverted);
            LaserIsOn = isOn;
            IsInverted = isInverted;
        }
    }
}
