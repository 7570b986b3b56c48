/*
 * Drives one capture-card source for the UI. It lists the capture devices that pass a name filter,
 * lets the user pick a device, then an input, then a format, and pushes each choice to the wrapped
 * source object. Picking a device reloads the input and format lists, and picking an input clears
 * the format, so choices must be applied in that order. The source's change events are sent
 * through the dispatcher back into the same setters, and a timer copies audio gain from a second
 * source while running. Every property change except Summary rebuilds the Summary text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Standard.Attributes;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Enums;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;

namespace SymeBex.FenreRia.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class LiveSourceVM: ObservableObject, IPreviewInputVM, ISetting, IId
    {
        /// <summary>
        /// Cap on how many formats are listed at first; when more pass the filter,
        /// ShowMoreFormatsButton is raised so GetMoreFormatsCmd can load the full list.
        /// </summary>
        private const int FormatsLimit = 100;

        /// <summary>
        /// Fires every 100 ms to mirror audio gain; because no synchronizing object is set, its
        /// handler runs on a thread-pool thread rather than the UI thread.
        /// </summary>
        private readonly Timer audioGainTimer = new Timer(TimeSpan.FromMilliseconds(100).TotalMilliseconds);
        /// <summary>
        /// Second source, read only for its external audio device and its audio gain.
        /// </summary>
        private readonly FenreRiaSource audioInput;
        private readonly FenreRiaSource livesource;

        private RelayCommand getMoreFormatsCmd;
        /// <summary>
        /// Three states: true when running, false when stopped, and null when the source's
        /// IsStartedChanged event passes null.
        /// </summary>
        private bool? isStarted =false;
        private string resolution;

        private RelayCommand<string> setDeviceCmd;

        private RelayCommand<string> setVideoFormatCmd;

        private RelayCommand<string> setVideoInputCmd;
        private bool showMoreFormatsButton;

        private RelayCommand startCmd;

        private RelayCommand<ICamera> startVideoDeviceCmd;

        private RelayCommand stopCmd;
        private string summary;
        private bool useAudioInput;
        private string videoDevice;
        private string videoFormat;
        private string videoInput;

        /// <summary>
        /// Used when deserializing saved settings: only Id is set and the source fields stay null,
        /// so such an instance only carries values into ApplySettingsAsync.
        /// </summary>
        [JsonConstructor]
        public LiveSourceVM(int id)
        {
            Id = id;
        }
        /// <summary>
        /// Wires the source's change events, starts the gain timer, fills VideoDevices and keeps
        /// Summary in sync with every property change.
        /// </summary>
        [PreferredConstructor]
        public LiveSourceVM(int id, FenreRiaSource livesource, IDispatcher dispatcher, FenreRiaSource audioInput):
            this(id)
        {
            this.livesource = livesource ?? throw new ArgumentNullException(nameof(livesource));
            this.audioInput = audioInput;
            Icon = Application.Current.TryFindResource("Composite") as PathGeometry;
            // Device, input and format changes raised by the source are replayed through the
            // setters on the dispatcher's thread, and they are dropped when the dispatcher is
            // null. Each setter returns early when the value already matches, so echoing a change
            // made here does not loop.
            livesource.DeviceChanged += (_, e) =>
            {
                dispatcher?.Invoke(() => SetVideoDevice(e));
            };
            livesource.InputChanged += (_, e) =>
            {
                dispatcher?.Invoke(() => SetVideoInput(e));
            };
            livesource.FormatChanged += (_, e) =>
            {
                dispatcher?.Invoke(() => SetVideoFormat(e));
            };

            audioGainTimer.Elapsed += AudioGainTimer_Elapsed;
            audioGainTimer.Start();

            // A device is kept only if its name contains, ignoring case, an entry of
            // ValidCaptureDevices and lacks one excluded vendor string; with an entry "capture",
            // "USB Capture HD" is kept.
            foreach (string devName in livesource.GetCaptureDevices())
            {
                if (ValidInputService.Instance.ValidCaptureDevices.Any(v => devName.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0)
                    && !devName.ToLower().Contains("magewell"))
                    VideoDevices.Add(devName);
            }
            // This handler is not dispatched, so IsStarted and IsStartedChanged are raised on
            // whatever thread the source uses.
            livesource.IsStartedChanged += (_, e) => { Input_IsStartedChanged(e); };
            PropertyChanged += (_, e) => { PropertChanged(e); };
        }

        public event EventHandler<bool?> IsStartedChanged;

        [JsonIgnore]
        public RelayCommand GetMoreFormatsCmd =>
            getMoreFormatsCmd ?? (getMoreFormatsCmd = new RelayCommand(() =>
            {
                // Reloads the formats without the FormatsLimit cap and hides the button; the
                // reload also clears VideoFormat.
                GetVideoFormats(false);
                ShowMoreFormatsButton = false;
            }));

        [JsonIgnore]
        public PathGeometry Icon { get; }

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public string InputType => ToString();

        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                // Set returns true only when the value actually changes, so IsStartedChanged fires
                // once for each transition.
                if(Set(ref isStarted, value))
                    IsStartedChanged?.Invoke(this, value);
            }
        }

        [JsonIgnore]
        public RelayCommand<string> SetVideoDeviceCmd =>
            setDeviceCmd ?? (setDeviceCmd = new RelayCommand<string>(SetVideoDevice));

        [JsonIgnore]
        public RelayCommand<string> SetVideoFormatCmd =>
            setVideoFormatCmd ?? (setVideoFormatCmd = new RelayCommand<string>(SetVideoFormat));

        [JsonIgnore]
        public RelayCommand<string> SetVideoInputCmd =>
            setVideoInputCmd ?? (setVideoInputCmd = new RelayCommand<string>(SetVideoInput));

        [JsonIgnore]
        public bool ShowMoreFormatsButton
        {
            get => showMoreFormatsButton;
            set => Set(ref showMoreFormatsButton, value);
        }

        /// <summary>
        /// Enabled when a chosen device has inputs and one of them is selected; otherwise it is
        /// enabled when there are no formats or a format is chosen. For example, a device with
        /// inputs ["HDMI"] and a null VideoInput keeps the command disabled.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd
                                        ?? (startCmd = new RelayCommand(async () => await StartAsync().ConfigureAwait(false),
                                            () => !string.IsNullOrEmpty(VideoDevice) && VideoInputs.Any()
                                                ? !string.IsNullOrEmpty(VideoInput)
                                                : !VideoFormats.Any() || !string.IsNullOrEmpty(VideoFormat)));

        [JsonIgnore]
        public RelayCommand<ICamera> StartVideoDeviceCmd => startVideoDeviceCmd
                                                            ?? (startVideoDeviceCmd =
                                                                new RelayCommand<ICamera>(async c => await StartVideoDeviceAsync(c).ConfigureAwait(false)));

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => await StopAsync().ConfigureAwait(false)));

        public string Summary
        {
            get => summary;
            private set => Set(ref summary, value);
        }

        public bool UseAudioInput
        {
            get => useAudioInput;
            set => Set(ref useAudioInput, value);
        }

        public string VideoDevice
        {
            get => videoDevice;
            set => Set(ref videoDevice, value);
        }

        public string VideoFormat
        {
            get => videoFormat;
            set => Set(ref videoFormat, value);
        }

        public string VideoInput
        {
            get => videoInput;
            set => Set(ref videoInput, value);
        }

        [JsonIgnore]
        public ObservableCollection<string> VideoDevices { get; } = new ObservableCollection<string>();

        [JsonIgnore]
        public ObservableCollection<string> VideoFormats { get; } = new ObservableCollection<string>();

        [JsonIgnore]
        public ObservableCollection<string> VideoInputs { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Restores saved values in dependency order. The device goes first because it reloads and
        /// clears inputs and formats, then the input because it clears the format, and the format
        /// last, where it is ignored unless it appears in the reloaded VideoFormats. Empty saved
        /// values leave the current choice, and the source starts only if it was saved as started.
        /// </summary>
        public async Task ApplySettingsAsync(LiveSourceVM item)
        {
            if (!string.IsNullOrEmpty(item.VideoDevice))
                SetVideoDevice(item.VideoDevice);

            if (!string.IsNullOrEmpty(item.VideoInput))
                SetVideoInput(item.VideoInput);

            if (!string.IsNullOrEmpty(item.VideoFormat))
                SetVideoFormat(item.VideoFormat);
            UseAudioInput = item.UseAudioInput;
            if (item.IsStarted == true)
                await StartAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Throws InvalidCastException when clone is not a LiveSourceVM.
        /// </summary>
        public Task ApplySettingsAsync(object clone) => ApplySettingsAsync((LiveSourceVM)clone);

        public void SetVideoDevice(string device)
        {
            // An unchanged or empty device is ignored, so the input and format lists are not
            // reloaded.
            if (VideoDevice == device)
                return;
            if (string.IsNullOrEmpty(device))
                return;

            VideoDevice = device;

            // Inputs and formats belong to the previous device, so both lists and both selections
            // are reset before loading.
            VideoInputs.Clear();
            VideoInput = null;

            VideoFormats.Clear();
            VideoFormat = null;
            #region load

            // Any exception from setting the device or listing is swallowed; lists not yet loaded
            // stay empty, while VideoDevice keeps the new name.
            try
            {
                livesource.DeviceSet(DeviceTypes.Video, device);

                GetVideoInputs();
                GetVideoFormats();
            }
            catch (Exception) { }
            #endregion
        }

        public void SetVideoFormat(string format)
        {
            // Only a format in the current list is accepted, which rejects one left over from a
            // previous device.
            if (!VideoFormats.Contains(format))
                return;

            if (string.IsNullOrEmpty(format) || VideoFormat == format)
                return;

            VideoFormat = format;
            #region load

            livesource.FormatVideoSet(format);
            #endregion
        }

        public void SetVideoInput(string input)
        {
            VideoFormat = null;

            if (string.IsNullOrEmpty(input) || VideoInput == input)
                return;

            VideoInput = input;

            #region load

            // The source hears only about a new, non-empty input.
            livesource.InputSet(input);
            #endregion
        }

        [RemoteCommand]
        [SoldeNia.Standard.Attributes.Alias("StartVideoInput")]
        public async Task StartAsync()
        {
            // A running source is stopped first, so this method also acts as a restart.
            if (IsStarted == true)
            {
                await StopAsync().ConfigureAwait(false);
            }

            // When enabled, the external audio device chosen on audioInput is copied to this
            // source along with its current gain; if audioInput has no such device, the audio
            // settings are left alone.
            if (UseAudioInput)
            {
                audioInput.DeviceGet("ext_audio", out string deviceValue, out string captureService, out int index);
                if (!string.IsNullOrEmpty(deviceValue))
                {
                    livesource?.DeviceSet("ext_audio", deviceValue, string.Empty);

                    audioInput.PropsGet("object::audio_gain", out string audioGain);
                    if (double.TryParse(audioGain, out double gain))
                        livesource.PropsSet("object::audio_gain", gain.ToString());
                }
            }

            // Names the source object after Id, so Id 3 gives "Channel3".
            livesource.ObjectNameSet("Channel" + Id);
            await livesource.StartAsync().ConfigureAwait(false);
            SetVideoFormat(VideoFormat);
        }

        public async Task StartVideoDeviceAsync(ICamera videoDevice)
        {
            if (IsStarted == true)
                await StopAsync().ConfigureAwait(false);

            SetVideoDevice(videoDevice.VideoDevice);

            await StartAsync().ConfigureAwait(false);
            if (VideoFormats.Any())
                SetVideoFormat(VideoFormats.FirstOrDefault(v => v.Contains(videoDevice.Format)) ?? VideoFormats.First());
        }

        [RemoteCommand]
        public async Task StopAsync()
        {
            // After stopping, the current device is set on the source again, and any error from
            // that step is ignored.
            await livesource.StopAsync().ConfigureAwait(false);

            try
            {
                livesource.DeviceSet(DeviceTypes.Video, VideoDevice);
            }
            catch
            {
            }
        }

        public override string ToString() => "Capture Card";

        private void AudioGainTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Gain is copied only while running, and an unparsable value is skipped, so the source
            // keeps the last gain it was given.
            if (IsStarted != true)
                return;

            audioInput.PropsGet("object::audio_gain", out string audioGain);
            if (double.TryParse(audioGain, out double gain))
                livesource.PropsSet("object::audio_gain", gain.ToString());
        }

        /// <summary>
        /// Keeps formats containing a WIDTHxHEIGHT@RATE token that is followed by one word
        /// character, a space and more text. A format is dropped when an already kept one contains
        /// the same matched text, so the first of several equivalent entries wins.
        /// </summary>
        private void GetVideoFormats(bool truncate = true)
        {
            VideoFormats.Clear();
            VideoFormat = null;

            var deviceFormats = livesource.GetVideoFormats();
            var filteredFormats = new List<string>();

            // Define a regex pattern to extract the resolution and frame rate
            string resolutionPattern = @"\d+x\d+@\d+\.\d+\w .+";

            // Filter formats based on the resolution and frame rate
            foreach (var format in deviceFormats)
            {
                var match = Regex.Match(format, resolutionPattern);
                if (match.Success && !filteredFormats.Any(f => f.Contains(match.Value)))
                {
                    filteredFormats.Add(format);
                }
            }
            // Computed from the full filtered count: with 150 matches the button shows, and only
            // the first 100 are listed until GetMoreFormatsCmd reloads all 150.
            ShowMoreFormatsButton = filteredFormats.Count() > FormatsLimit;
            if (truncate)
                filteredFormats = filteredFormats.Take(FormatsLimit).ToList();
            else
                filteredFormats = filteredFormats.ToList();
            VideoFormats.AddRange(filteredFormats);
        }

        private void GetVideoInputs()
        {
            VideoInputs.Clear();
            VideoInput = null;

            VideoInputs.AddRange(livesource.GetVideoInputs());

            // A source that reports only "Default" gets it selected automatically.
            if (VideoInputs.Count == 1 && VideoInputs.First() == "Default")
                VideoInput = "Default";
        }

        private void Input_IsStartedChanged(bool? e)
        {
            IsStarted = e;
            if (IsStarted == true)
            {
                // The resolution is read each time the source reports started; a size of 1920 by
                // 1080 gives "1920x1080".
                var size = livesource.GetResolution();
                resolution = $"{size.Width}x{size.Height}";
            }
        }

        private void PropertChanged(PropertyChangedEventArgs EventArgs)
        {
            // Skipping Summary's own change stops setting it from re-entering this handler.
            if (EventArgs.PropertyName != "Summary")
            {
                // For example, this yields "Device: Cam A", "VideoInput: HDMI" and an empty
                // "VideoFormat: " on separate lines while no format is chosen.
                var summaryStr = $"Device: {VideoDevice}";
                summaryStr += $"\nVideoInput: {VideoInput}";
                summaryStr += $"\nVideoFormat: {VideoFormat}";

                Summary = summaryStr;
            }
        }
    }
}
