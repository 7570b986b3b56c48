/*
 * Tracks the laser's on and inverted state and switches it over REST. ToggleLaserCmd has two
 * modes. With IsInverted set, it ignores its argument, requests the opposite of LaserIsOn and does
 * not read the result back. Otherwise it requests the given state, waits a second and sets
 * LaserIsOn from the device's reply through the dispatcher. ApplyStateAsync loads the state only
 * when an aux device is a laser.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json.Linq;
using Swan;
using SymeBex.Interfaces;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin;

public class LaserSettingsVM : ObservableObject
{
    public LaserSettingsVM(RestHelper restHelper, IDispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        this.restHelper = restHelper;
    }

    [JsonIgnore]
    public bool IsInverted
    {
        get => isInverted;
        set => Set(ref isInverted, value);
    }

    [JsonIgnore]
    public bool LaserIsOn
    {
        get => laserIsOn;
        set => Set(ref laserIsOn, value);
    }

    [JsonIgnore]
    public RelayCommand<string> MantaRayInvertCmd => mantaRayInvertCmd ?? (mantaRayInvertCmd = new RelayCommand<string>(async e =>
    {
        // The string argument is converted with the Swan ToBoolean extension, and IsInverted takes
        // the same converted value after the request.
        await restHelper.RestGetAsync($"/laser/invert/{e.ToBoolean()}");
        IsInverted = e.ToBoolean();

    }));

    [JsonIgnore]
    public RelayCommand<bool> ToggleLaserCmd => toggleLaserCmd ?? (toggleLaserCmd = new RelayCommand<bool>(async e =>
    {
        if (IsInverted)
        {
            await restHelper.RestGetAsync($"/laser/{(LaserIsOn ? "off" : "on")}");
            await Task.Delay(1000);
        }
        else
        {
            await restHelper.RestGetAsync($"/laser/{(e ? "on" : "off")}");
            await Task.Delay(1000);
            var isOn = await restHelper.RestGetAsync<bool>("/laser/ison");
            dispatcher.Invoke(() => LaserIsOn = isOn);
        }
    }));

    public async Task ApplyStateAsync(RayfinState state)
    {
        state.TryGetValue("auxinput.AuxDevice0", out string? aux0);
        state.TryGetValue("auxinput.AuxDevice1", out string? aux1);

        // Contains is case-sensitive, so only a device name containing "Laser" qualifies; with no
        // match, both properties keep their current values.
        if ((!string.IsNullOrEmpty(aux0)&&aux0.Contains("Laser")) || (!string.IsNullOrEmpty(aux1) && aux1.Contains("Laser")))
        {
            state.TryGetValue("laser.IsOn", out bool laserIsOn);
            state.TryGetValue("laser.IsInverted", out bool laserIsInverted);

            LaserIsOn = laserIsOn;
            IsInverted = laserIsInverted;
        }
    }

    readonly IDispatcher dispatcher;
    readonly RestHelper restHelper;
    bool isInverted;
    bool laserIsOn;
    RelayCommand<string> mantaRayInvertCmd;
    RelayCommand<bool> toggleLaserCmd;
}
