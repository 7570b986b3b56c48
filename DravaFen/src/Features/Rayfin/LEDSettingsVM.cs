/*
 * Mirrors the lamp and strobe settings of the device's LED and sends changes to it over REST. The
 * on/off commands send a request and then read the actual state back. Brightness values are
 * clamped to 5 to 100. A PropertyChanged handler sends each changed brightness to the device and
 * replaces it with the value the device reports, so the properties settle on what the device
 * accepted. ApplyStateAsync loads all four values from a saved snapshot, and any brightness it
 * changes also goes through that handler.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin;

public class LEDSettingsVM : ObservableObject
{
    public LEDSettingsVM(RestHelper restHelper)
    {
        this.restHelper = restHelper;

        // Subscribing to its own event routes every brightness change, whatever its source,
        // through the device round trip.
        PropertyChanged += LEDSettingsVM_PropertyChanged;
    }

    /// <summary>
    /// This System.Text.Json attribute leaves the on/off flags and these commands out of
    /// serialization; the brightness properties have no such attribute.
    /// </summary>
    [JsonIgnore]
    public bool LampIsOn
    {
        get => lampIsOn;
        set => Set(ref lampIsOn, value);
    }

    [JsonIgnore]
    public bool IsStrobeEnabled
    {
        get => isStrobeEnabled;
        set => Set(ref isStrobeEnabled, value);
    }

    [JsonIgnore]
    public RelayCommand<bool> SetLampCmd => setLampCmd ?? (setLampCmd = new RelayCommand<bool>(async e =>
    {
        await restHelper.RestGetAsync($"/led/lamp/{(e ? "on" : "off")}");
        // LampIsOn follows the device's reply, not the requested value e, and is updated about a
        // second after the request.
        await Task.Delay(1000);
        var isLampOn = await restHelper.RestGetAsync<bool>($"/led/lamp/ison");
        LampIsOn = isLampOn;
    }));

    [JsonIgnore]
    public RelayCommand<string> SetStrobeBrightness => setStrobeBrightness ?? (setStrobeBrightness = new RelayCommand<string>(async e =>
    {
        // Text that is not an integer is ignored. A number is clamped first, so "150" sends 100
        // and "2" sends 5, and the assignment also triggers the handler's own request when the
        // value changes.
        if (int.TryParse(e, out int val))
        {
            StrobeBrightness = val;
            await restHelper.RestGetAsync($"/led/strobe/brightness/{StrobeBrightness}");
        }
    }));

    [JsonIgnore]
    public RelayCommand<string> SetLampBrightness => setLampBrightness ?? (setLampBrightness = new RelayCommand<string>(async e =>
    {
        if (int.TryParse(e, out int val))
        {
            LampBrightness = val;
            await restHelper.RestGetAsync($"/led/lamp/brightness/{LampBrightness}");
        }
    }));

    [JsonIgnore]
    public RelayCommand<bool> SetStrobeCmd => setStrobeCmd ?? (setStrobeCmd = new RelayCommand<bool>(async e =>
    {
        await restHelper.RestGetAsync($"/led/strobe/{(e ? "enable" : "disable")}");
        var isStrobeEnabled = await restHelper.RestGetAsync<bool>($"/led/strobe/isenabled");
        IsStrobeEnabled = isStrobeEnabled;
    }));

    public int LampBrightness
    {
        get => lampBrightness;
        set
        {
            // Set reports whether the value changed, and only a change raises PropertyChanged and
            // so a device update; 0 or any lower value is stored as 5.
            _ = Set(ref lampBrightness, Math.Clamp(value, 5, 100));
        }
    }

    public int StrobeBrightness
    {
        get => strobeBrightness;
        set
        {
            _ = Set(ref strobeBrightness, Math.Clamp(value, 5, 100));
        }
    }

    public RelayCommand LampBrightnessUpCmd => lampBrightnessUpCmd ?? (lampBrightnessUpCmd = new RelayCommand(async () =>
    {
        await restHelper.RestGetAsync($"/led/lamp/brightness/up");
        LampBrightness = await restHelper.RestGetAsync<int>("/led/lamp/brightness");
    }, () => LampBrightness < 100));

    public RelayCommand LampBrightnessDownCmd => lampBrightnessDownCmd ?? (lampBrightnessDownCmd = new RelayCommand(async () =>
    {
        await restHelper.RestGetAsync($"/led/lamp/brightness/down");
        LampBrightness = await restHelper.RestGetAsync<int>("/led/lamp/brightness");
    }, () => LampBrightness > 5));

    public RelayCommand StrobeBrightnessUpCmd => strobeBrightnessUpCmd ?? (strobeBrightnessUpCmd = new RelayCommand(async () =>
    {
        await restHelper.RestGetAsync($"/led/strobe/brightness/up");
        var strobe = await restHelper.RestGetAsync<int>("/led/strobe/brightness");
        StrobeBrightness = strobe;
    }, () => StrobeBrightness < 100));

    public RelayCommand StrobeBrightnessDownCmd => strobeBrightnessDownCmd ?? (strobeBrightnessDownCmd = new RelayCommand(async () =>
    {
        await restHelper.RestGetAsync($"/led/strobe/brightness/down");
        var strobe = await restHelper.RestGetAsync<int>("/led/strobe/brightness");
        StrobeBrightness = strobe;
    }, () => StrobeBrightness > 5));

    public async Task ApplyStateAsync(RayfinState state)
    {
        // The key led.IsLEDOn feeds LampIsOn, and each brightness passes through the clamp, so a 0
        // from the snapshot is stored as 5.
        state.TryGetValue("led.IsLEDOn", out bool isLampOn);
        state.TryGetValue("led.LampBrightness", out int lampBrightness);
        state.TryGetValue("led.IsStrobeEnabled", out bool isStrobeEnabled);
        state.TryGetValue("led.StrobeBrightness", out int strobeBrightness);

        LampIsOn = isLampOn;
        LampBrightness = lampBrightness;
        IsStrobeEnabled = isStrobeEnabled;
        StrobeBrightness = strobeBrightness;
    }

    private void LEDSettingsVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LampBrightness))
        {
            // The lambda runs on the UI thread up to its first await, so the handler returns
            // before the device replies.
            App.Current.Dispatcher.Invoke(async () =>
            {
                await restHelper.RestGetAsync($"/led/lamp/brightness/{LampBrightness}");
                // Writing back the device's value raises this handler again only if it differs, so
                // an adjusted value costs one more round trip and an equal value ends the cycle.
                LampBrightness = await restHelper.RestGetAsync<int>("/led/lamp/brightness");
                LampBrightnessUpCmd.RaiseCanExecuteChanged();
                LampBrightnessDownCmd.RaiseCanExecuteChanged();
            });
        }

        if (e.PropertyName == nameof(StrobeBrightness))
        {
            App.Current.Dispatcher.Invoke(async () =>
            {
                await restHelper.RestGetAsync($"/led/strobe/brightness/{StrobeBrightness}");
                StrobeBrightness = await restHelper.RestGetAsync<int>("/led/strobe/brightness");
                StrobeBrightnessUpCmd.RaiseCanExecuteChanged();
                StrobeBrightnessDownCmd.RaiseCanExecuteChanged();
            });
        }
    }

    readonly RestHelper restHelper;
    int lampBrightness;
    int strobeBrightness;

    RelayCommand lampBrightnessUpCmd;
    RelayCommand lampBrightnessDownCmd;
    RelayCommand strobeBrightnessUpCmd;
    RelayCommand strobeBrightnessDownCmd;
    RelayCommand<bool> setLampCmd;
    bool lampIsOn = false;
    bool isStrobeEnabled = false;
    RelayCommand<bool> setStrobeCmd;
    RelayCommand<string> setStrobeBrightness;
    RelayCommand<string> setLampBrightness;
}
