/*
 * Drives a camera's white balance from a WPF view: commands and property setters turn user actions
 * into REST GET calls under whitebalance/, and device state comes back in through ApplyStateAsync.
 * The R, G and B setters both store a gain and send it to the device, so any assignment is echoed
 * as a request, whether it comes from a button, a slider delta, a read-back or device state.
 * Preset handling shares SelectedWB, SelectedName and IsCustomPresetSelected. Applying a preset
 * goes through SetWhiteBalancePresetsAsync, which sends the mode and then re-reads the channels
 * with GetChannels.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.AspNetCore.SignalR.Client;
using QRCoder;
using DravaFen.Features.Clients;
using SymeBex.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace DravaFen.Features.Rayfin
{
    public class WhiteBalanceVM : ObservableObject
    {
        /// <summary>
        /// These gain bounds are used only by the up/down commands' can-execute checks: a channel
        /// at 3 disables its up button, and at 0 its down button. The setters themselves do not
        /// clamp.
        /// </summary>
        private const int MaxGain = 3;
        private const int MinGain = 0;
        private static readonly bool DefaultWhiteBalance = false;
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Starts in manual mode. Only ToggleWhiteBalanceCmd and ApplyStateAsync change it;
        /// SetIsAutoAsync does not.
        /// </summary>
        private bool isAuto = DefaultWhiteBalance;
        private float b;
        private RelayCommand bDownCmd;

        private RelayCommand bUpCmd;
        private float g;
        private RelayCommand gDownCmd;
        private RelayCommand gUpCmd;
        private float r;
        private RelayCommand rDownCmd;
        private RestHelper restHelper;
        private RelayCommand rUpCmd;
        private string selectedWB;
        private RelayCommand toggleWhiteBalanceCmd;
        private RelayCommand<SelectionChangedEventArgs> selectionChangedCmd;
        private bool isCustomPresetSelected;
        private RelayCommand saveCustomPresetCommand;
        private RelayCommand deleteCustomPresetCommand;
        private RelayCommand cancelCustomPresetCommand;
        private string selectedName;
        private RelayCommand<float> updateRCmd;
        private RelayCommand<float> updateBCmd;
        private RelayCommand<float> updateGCmd;

        /// <summary>
        /// Built-in names, used to tell a built-in selection from a custom one. "Add a custom
        /// preset" is not in this list, so the up/down commands treat that entry like a custom
        /// name.
        /// </summary>
        public List<string> OriginalWBPresetList { get; set; } = new List<string>() { "Manual", "Aquorea LED", "Shallow Water", "CloudyDayLight", "DayLight", "Incandescent", "Shade", "Twilight", "Fluorescent", "Warm Fluorescent" };
        public ObservableCollection<string> WhiteBalancePresets { get; set; } = new ObservableCollection<string>();

        public WhiteBalanceVM(RestHelper restHelper, IDispatcher dispatcher)
        {
            this.restHelper = restHelper;
            this.dispatcher = dispatcher;
            // Order matters: index 0 is the custom-preset entry and index 1 is "Manual", which
            // several commands select through WhiteBalancePresets[1].
            WhiteBalancePresets.Add("Add a custom preset");
            WhiteBalancePresets.Add("Manual");
            WhiteBalancePresets.Add("Aquorea LED");
            WhiteBalancePresets.Add("Shallow Water");
            WhiteBalancePresets.Add("CloudyDayLight");
            WhiteBalancePresets.Add("DayLight");
            WhiteBalancePresets.Add("Incandescent");
            WhiteBalancePresets.Add("Shade");
            WhiteBalancePresets.Add("Twilight");
            WhiteBalancePresets.Add("Fluorescent");
            WhiteBalancePresets.Add("Warm Fluorescent");


        }

        public float B
        {
            get => b;
            set
            {
                // Set returns false for an unchanged value, so an equal assignment sends nothing.
                // Otherwise the request starts without being awaited, and both blue buttons
                // re-check their limits.
                if (Set(() => B, ref b, value))
                {
                    restHelper.RestGetAsync($"whitebalance/bluechannel/{value}");
                    BUpCmd.RaiseCanExecuteChanged();
                    BDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Nudging a channel by hand moves a built-in preset selection to "Manual". For a custom
        /// name it opens custom editing under that name, so the result can be saved. A null
        /// selection is not in the list and takes the custom path. The device steps the channel and
        /// returns the new gain, which the B setter stores and sends back.
        /// </summary>
        public RelayCommand BDownCmd => bDownCmd ?? (bDownCmd = new RelayCommand(async () =>
        {
            if (OriginalWBPresetList.Contains(SelectedWB))
            {
                SelectedWB = WhiteBalancePresets[1];
            }
            else if (!OriginalWBPresetList.Contains(SelectedWB))
            {
                IsCustomPresetSelected = true;
                SelectedName = SelectedWB;
            }
            B = await restHelper.RestGetAsync<float>("whitebalance/bluechannel/down");

        }, () => B > MinGain));

        public RelayCommand BUpCmd => bUpCmd ?? (bUpCmd = new RelayCommand(async () =>
        {
            if (OriginalWBPresetList.Contains(SelectedWB))
            {
                SelectedWB = WhiteBalancePresets[1];
            }
            else if (!OriginalWBPresetList.Contains(SelectedWB))
            {
                IsCustomPresetSelected = true;
                SelectedName = SelectedWB;
            }
            B = await restHelper.RestGetAsync<float>("whitebalance/bluechannel/up");

        }, () => B < MaxGain));

        public float G
        {
            get => g;
            set
            {
                if (Set(() => G, ref g, value))
                {
                    // The float is formatted here with the current culture, while the Update
                    // commands format their deltas with InvariantCulture.
                    restHelper.RestGetAsync($"whitebalance/greenchannel/{value}");
                    GUpCmd.RaiseCanExecuteChanged();
                    GDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand GDownCmd => gDownCmd ?? (gDownCmd = new RelayCommand(async () =>
        {
            if (OriginalWBPresetList.Contains(SelectedWB))
            {
                SelectedWB = WhiteBalancePresets[1];
            }
            else if (!OriginalWBPresetList.Contains(SelectedWB))
            {
                IsCustomPresetSelected = true;
                SelectedName = SelectedWB;
            }
            G = await restHelper.RestGetAsync<float>("whitebalance/greenchannel/down");

        }, () => G > MinGain));

        /// <summary>
        /// The slider amount s is scaled into a step and sent, and the channel is then read back so
        /// R holds the device's value rather than a local sum. For s = 2 the request is
        /// redchannel/0.06. Assigning R then sends that value again through its setter.
        /// </summary>
        public RelayCommand<float> UpdateRCmd => updateRCmd ?? (updateRCmd = new RelayCommand<float>(async (s) =>
        {
            // Value is delta number that is set by .03
            var value = Math.Round(s * 0.03, 2).ToString(CultureInfo.InvariantCulture);
            await restHelper.RestGetAsync<float>($"whitebalance/redchannel/{value}");
            var response = await restHelper.RestGetAsync<float>("whitebalance/redchannel");
            R = response;
        }));

        /// <summary>
        /// Blue counterpart of UpdateRCmd; s = -1 sends bluechannel/-0.03 and then reads the blue
        /// gain back.
        /// </summary>
        public RelayCommand<float> UpdateBCmd => updateBCmd ?? (updateBCmd = new RelayCommand<float>(async (s) =>
        {
            // Value is delta number that is set by .03
            var value = Math.Round(s * 0.03, 2).ToString(CultureInfo.InvariantCulture);
            await restHelper.RestGetAsync<float>($"whitebalance/bluechannel/{value}");
            var response = await restHelper.RestGetAsync<float>("whitebalance/bluechannel");
            B = response;
        }));

        /// <summary>
        /// Green counterpart of UpdateRCmd; it ends by assigning G, which also refreshes the green
        /// buttons' enabled state.
        /// </summary>
        public RelayCommand<float> UpdateGCmd => updateGCmd ?? (updateGCmd = new RelayCommand<float>(async (s) =>
        {
            // Value is delta number that is set by .03
            var value = Math.Round(s * 0.03, 2).ToString(CultureInfo.InvariantCulture);
            await restHelper.RestGetAsync<float>($"whitebalance/greenchannel/{value}");
            var response = await restHelper.RestGetAsync<float>("whitebalance/greenchannel");
            G = response;
        }));





        /// <summary>
        /// Green counterpart of BUpCmd; it is disabled once G reaches 3.
        /// </summary>
        public RelayCommand GUpCmd => gUpCmd ?? (gUpCmd = new RelayCommand(async () =>
        {
            if (OriginalWBPresetList.Contains(SelectedWB))
            {
                SelectedWB = WhiteBalancePresets[1];
            }
            else if (!OriginalWBPresetList.Contains(SelectedWB))
            {
                IsCustomPresetSelected = true;
                SelectedName = SelectedWB;
            }
            G = await restHelper.RestGetAsync<float>("whitebalance/greenchannel/up");

        }, () => G < MaxGain));

        public bool IsAuto
        {
            get => isAuto;
            // The setter is private, so the view cannot flip the mode directly; it must go through
            // ToggleWhiteBalanceCmd.
            private set => Set(() => IsAuto, ref isAuto, value);
        }

        public float R
        {
            get => r;
            set
            {
                if (Set(() => R, ref r, value))
                {
                    restHelper.RestGetAsync($"whitebalance/redchannel/{value}");
                    RUpCmd.RaiseCanExecuteChanged();
                    RDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand RDownCmd => rDownCmd ?? (rDownCmd = new RelayCommand(async () =>
        {
            if (OriginalWBPresetList.Contains(SelectedWB))
            {
                SelectedWB = WhiteBalancePresets[1];
            }
            else if (!OriginalWBPresetList.Contains(SelectedWB))
            {
                IsCustomPresetSelected = true;
                SelectedName = SelectedWB;
            }
            R = await restHelper.RestGetAsync<float>("whitebalance/redchannel/down");

        }, () => R > MinGain));

        public RelayCommand RUpCmd => rUpCmd ?? (rUpCmd = new RelayCommand(async () =>
        {
            if (OriginalWBPresetList.Contains(SelectedWB))
            {
                SelectedWB = WhiteBalancePresets[1];
            }
            else if (!OriginalWBPresetList.Contains(SelectedWB))
            {
                IsCustomPresetSelected = true;
                SelectedName = SelectedWB;
            }
            R = await restHelper.RestGetAsync<float>("whitebalance/redchannel/up");

        }, () => R < MaxGain));

        /// <summary>
        /// The event args are ignored. The command refreshes the preset names from the device and
        /// stops before applying anything if that request throws. New names are appended and none
        /// are removed, so a name the device no longer lists stays in the collection.
        /// </summary>
        public RelayCommand<SelectionChangedEventArgs> SelectionChangedCmd => selectionChangedCmd ?? (selectionChangedCmd = new RelayCommand<SelectionChangedEventArgs>(async (s) =>
        {
            List<string> updatedPresets = Enumerable.Empty<string>().ToList();
            try
            {
                updatedPresets = await restHelper.RestGetAsync<List<string>>("whitebalance/list");
            }
            catch (Exception)
            {
                return;
            }


            if (updatedPresets != null)
            {
                foreach (string preset in updatedPresets)
                {
                    if (!WhiteBalancePresets.Contains(preset))
                        WhiteBalancePresets.Add(preset);
                }
            }


            // In auto mode the selection is not sent, so choosing a preset then only changes what
            // is displayed.
            if (!IsAuto)
            {
                await SetWhiteBalancePresetsAsync(SelectedWB);
            }
        }));

        /// <summary>
        /// Assigning this sends nothing to the device; only SetWhiteBalancePresetsAsync does.
        /// </summary>
        public string SelectedWB
        {
            get => selectedWB;
            set => Set(() => SelectedWB, ref selectedWB, value);
        }

        public string SelectedName
        {
            get => selectedName;
            set => Set(() => SelectedName, ref selectedName, value);
        }

        /// <summary>
        /// Leaving auto sends manual mode, selects "Manual" and applies it, which also re-reads the
        /// channels. IsAuto flips only after the awaited requests finish, so a request that throws
        /// leaves it unchanged.
        /// </summary>
        public RelayCommand ToggleWhiteBalanceCmd => toggleWhiteBalanceCmd ?? (toggleWhiteBalanceCmd = new RelayCommand(async () =>
        {
            if (IsAuto)
            {
                await restHelper.RestGetAsync("whitebalance/mode/manual");
                SelectedWB = WhiteBalancePresets[1];
                await SetWhiteBalancePresetsAsync(SelectedWB);
            }
            else
            {
                await restHelper.RestGetAsync("whitebalance/mode/auto");
            }

            IsAuto = !IsAuto;
        }));

        public bool IsCustomPresetSelected
        {
            get => isCustomPresetSelected;
            set => Set(() => IsCustomPresetSelected, ref isCustomPresetSelected, value);
        }

        /// <summary>
        /// Only the editing flag is cleared; SelectedName and SelectedWB keep their values.
        /// </summary>
        public RelayCommand CancelCustomPresetCommand => cancelCustomPresetCommand ?? (cancelCustomPresetCommand =
            new RelayCommand(async () =>
            {
                IsCustomPresetSelected = false;
            }));

        public RelayCommand SaveCustomPresetCommand => saveCustomPresetCommand ?? (saveCustomPresetCommand =
            new RelayCommand(async () =>
            {

                // The placeholder text set by SetWhiteBalancePresetsAsync blocks saving an unnamed
                // preset. The name is appended to the path as it stands. Selecting and applying it
                // afterwards takes the default branch, which switches the device to custom mode
                // under this name.
                if (IsCustomPresetSelected && SelectedName != "Enter a custom preset")
                {
                    await restHelper.RestGetAsync("whitebalance/add/mode/" + SelectedName);
                    if (!WhiteBalancePresets.Contains(SelectedName))
                        WhiteBalancePresets.Add(SelectedName);
                    IsCustomPresetSelected = false;

                    // IndexOf finds the entry equal to SelectedName, so this sets SelectedWB to
                    // the saved name.
                    SelectedWB = WhiteBalancePresets[WhiteBalancePresets.IndexOf(SelectedName)];
                    await SetWhiteBalancePresetsAsync(SelectedWB);

                }
            }));

        public RelayCommand DeleteCustomPresetCommand => deleteCustomPresetCommand ?? (deleteCustomPresetCommand =
            new RelayCommand(async () =>
            {
                // The same placeholder guard applies. The device delete runs first, then the name
                // is removed locally, and "Manual" at index 1 is selected and applied.
                if (IsCustomPresetSelected && SelectedName != "Enter a custom preset")
                {
                    await restHelper.RestGetAsync("whitebalance/delete/mode/" + SelectedName);
                    WhiteBalancePresets.Remove(SelectedName);
                    IsCustomPresetSelected = false;
                    SelectedWB = WhiteBalancePresets[1];

                    await SetWhiteBalancePresetsAsync(SelectedWB);
                }
            }));

        /// <summary>
        /// Waits one second, then posts a JSON array naming only the whitebalance section to
        /// /state/partial. A non-success status returns and leaves R, G and B untouched. The parsed
        /// gains are assigned through the dispatcher, and each changed gain is also sent back to
        /// the device by its setter.
        /// </summary>
        public async Task GetChannels()
        {
            await Task.Delay(1000);
            var content = new StringContent(
             JsonSerializer.Serialize(new List<string> { "whitebalance" }));

            HttpResponseMessage response = await restHelper.RestPostAsync("/state/partial", content);
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            RayfinState state = new RayfinState(await response.Content.ReadFromJsonAsync<Dictionary<string, string>>());

            state.TryGetValue("whitebalance.RedChannel", out float r);
            state.TryGetValue("whitebalance.GreenChannel", out float g);
            state.TryGetValue("whitebalance.BlueChannel", out float b);

            await dispatcher.Invoke(async () =>
            {
                R = r;
                G = g;
                B = b;
                
            });



        }

        /// <summary>
        /// Applies a device state snapshot: it merges preset names on the initial call, maps the
        /// reported mode onto a list entry, and updates the selection, auto flag and channel gains
        /// as needed.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state, bool initial = false)
        {
            if (initial)
            {
                // Only an initial call merges the comma-separated preset names. A
                // NotSupportedException from Add skips that name without stopping the loop.
                if (state.TryGetValue("whitebalance.Presets", out string presetList))
                {
                    foreach (string preset in presetList.Split(',').ToList())
                    {
                        if (!WhiteBalancePresets.Contains(preset))
                        {
                            try
                            {
                                WhiteBalancePresets.Add(preset);
                            }
                            catch (NotSupportedException)
                            {
                            }
                        }
                    }
                }
            }


            state.TryGetValue("whitebalance.WhiteBalanceMode", out string mode);
            // Without a mode, nothing else is applied, not even the channels.
            if (string.IsNullOrEmpty(mode))
            {
                return;
            }
            var label = string.Empty;
            try
            {
                // Matching ignores case and spaces: mode "shallowWater" and entry "Shallow Water"
                // both reduce to "ShallowWater" and compare equal. A mode with no matching entry,
                // such as "auto" when no preset has that name, falls back to "Manual".
                label = WhiteBalancePresets.FirstOrDefault(p => p.Equals(mode, StringComparison.InvariantCultureIgnoreCase) || p.Replace(" ", string.Empty).Equals(mode.Replace(" ", string.Empty), StringComparison.InvariantCultureIgnoreCase)) ?? "Manual";
            }
            catch
            {

            }

            async Task ApplyChannelsFromStateAsync()
            {
                state.TryGetValue("whitebalance.RedChannel", out float r);
                state.TryGetValue("whitebalance.GreenChannel", out float g);
                state.TryGetValue("whitebalance.BlueChannel", out float b);

                await dispatcher.Invoke(async () =>
                {
                    R = r;
                    G = g;
                    B = b;
                });
            }

            bool skipChannels = false;
            // While "Add a custom preset" is selected, incoming state never moves the selection.
            // Otherwise, a label or auto flag that differs updates both and loads the channels
            // once. For example, with the selection "Manual" and mode "dayLight", the label is
            // "DayLight", so SelectedWB becomes "DayLight", IsAuto becomes false and the gains are
            // applied.
            if (SelectedWB != "Add a custom preset" && (label != SelectedWB || IsAuto != (mode == "auto")))
            {
                // The label is empty only when matching threw; in that case the current selection
                // is kept.
                if (!string.IsNullOrEmpty(label))
                {
                    SelectedWB = label;
                }
                if (mode == "auto")
                {
                    await dispatcher.Invoke(async () =>
                    {
                        IsAuto = true;
                    });
                }
                else
                {
                    IsAuto = false;
                }
                await ApplyChannelsFromStateAsync();
                // This stops the auto-mode block below from loading the same channels a second
                // time.
                skipChannels = true;
            }

            // When nothing differed, gains are still refreshed in auto mode; in manual mode the
            // local values are kept.
            if (IsAuto && !skipChannels)
            {
                await ApplyChannelsFromStateAsync();
            }
        }

        /// <summary>
        /// Only the mode request is sent; IsAuto and the selection are left as they are.
        /// </summary>
        public async Task SetIsAutoAsync(bool isAuto)
        {
            await restHelper.RestGetAsync<string>("whitebalance/mode/" + (isAuto ? "auto" : "manual"));

        }

        /// <summary>
        /// Names that are not in WhiteBalancePresets are ignored and nothing is sent.
        /// </summary>
        public async Task SetWhiteBalancePresetsAsync(string selectedWB)
        {
            if (WhiteBalancePresets.Contains(selectedWB))
            {
                // Enters custom editing with the placeholder name that Save and Delete refuse,
                // then shows the current gains without changing the mode.
                if (selectedWB == "Add a custom preset")
                {
                    IsCustomPresetSelected = true;
                    SelectedName = "Enter a custom preset";
                    await GetChannels();
                    return;
                }

                IsCustomPresetSelected = false;
                // Maps each built-in display name to its route segment.
                switch (selectedWB)
                {
                    case "Manual":
                        await restHelper.RestGetAsync("whitebalance/mode/manual");
                        break;

                    case "Aquorea LED":
                        await restHelper.RestGetAsync("whitebalance/mode/aquorealed");
                        break;

                    case "Shallow Water":
                        await restHelper.RestGetAsync("whitebalance/mode/shallowWater");
                        break;

                    case "CloudyDayLight":
                        await restHelper.RestGetAsync("whitebalance/mode/cloudyDayLight");
                        break;

                    case "DayLight":
                        await restHelper.RestGetAsync("whitebalance/mode/dayLight");
                        break;

                    case "Fluorescent":
                        await restHelper.RestGetAsync("whitebalance/mode/fluorescent");
                        break;

                    case "Incandescent":
                        await restHelper.RestGetAsync("whitebalance/mode/incandescent");
                        break;

                    case "Shade":
                        await restHelper.RestGetAsync("whitebalance/mode/shade");
                        break;

                    case "Twilight":
                        await restHelper.RestGetAsync("whitebalance/mode/twilight");
                        break;

                    case "Warm Fluorescent":
                        await restHelper.RestGetAsync("whitebalance/mode/warmFluorescent");
                        break;

                    // Any other listed name is handled as a custom preset: the device is first put
                    // into custom mode and then given the name. SelectedName is copied from the
                    // SelectedWB property, not from the parameter.
                    default:
                        await restHelper.RestGetAsync("whitebalance/custom");
                        await restHelper.RestGetAsync("whitebalance/mode/" + selectedWB);
                        SelectedName = SelectedWB;
                        break;
                }

                // Re-reads the gains after the one-second wait in GetChannels, so R, G and B show
                // the values of the mode just sent.
                await GetChannels();
            }
        }
    }
}
