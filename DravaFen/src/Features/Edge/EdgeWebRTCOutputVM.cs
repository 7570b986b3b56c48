/*
 * View model for one WebRTC edge output channel, holding its encoding settings and relaying them
 * to an EdgeOutputService. The JSON constructor builds a settings-only copy with no service, and
 * the null checks in the setters let that copy hold values without side effects. The preferred
 * constructor wires the service: each changed setting is pushed to it, and the service's address
 * and streaming events flow back through the dispatcher. ApplySettingsAsync copies a saved
 * instance's settings onto a live one through the same setters.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Attributes;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using SymeBex.Converters;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Size = System.Drawing.Size;

namespace DravaFen.Features.Edge
{
    [Obfuscation(Exclude = true)]
    public class EdgeWebRTCOutputVM : ObservableObject, ISetting, IId
    {
        private readonly IDialogService dialogService;
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Null when the instance was built by the JSON constructor.
        /// </summary>
        private readonly EdgeOutputService? edgeOutput;
        private string address;
        private int audioBitrate = 64;
        private int bitrate = 1024;
        private RelayCommand copyUrlCmd;
        private string encoder = "vp9";
        private double framerate;
        private bool isAudioEnabled;
        private bool? isStreaming = false;
        private Size resolution;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private bool wasStreaming;

        [JsonIgnore]
        public virtual IEnumerable<Size> Resolutions { get; } = new Size[]
        {
            new Size(0, 0),
            new Size(1920, 1080),
            new Size(1280, 720),
            new Size(720, 480),
            new Size(320, 240)
        };

        /// <summary>
        /// Used to rebuild saved settings; only Id is set, and the other settings come from their
        /// property setters.
        /// </summary>
        [JsonConstructor]
        public EdgeWebRTCOutputVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public EdgeWebRTCOutputVM(EdgeOutputService edgeOutput, IDialogService dialogService, IDispatcher dispatcher, int id) : this(id)
        {
            this.edgeOutput = edgeOutput;
            this.dialogService = dialogService;
            this.dispatcher = dispatcher;
            // The service raises these events off the UI thread, so the bound properties are
            // updated through the dispatcher.
            edgeOutput.AddressChanged += (_, __) => dispatcher.Invoke(() => Address = edgeOutput.Address);
            edgeOutput.IsStreamingChanged += (_, e) => dispatcher.Invoke(() => IsStreaming = e);
        }

        [JsonIgnore]
        public string Address
        {
            get => address;
            private set => Set(nameof(Address), ref address, value);
        }

        public int AudioBitrate
        {
            get => audioBitrate;
            set
            {
                // Set returns false when the value is unchanged, so the service is only updated on
                // a real change; the same pattern is used by every setting below.
                if (!Set(nameof(AudioBitrate), ref audioBitrate, value))
                    return;

                if (edgeOutput is not null)
                    edgeOutput.AudioBitrate = value;
            }
        }

        public int BitRate
        {
            get => bitrate;
            set
            {
                if (!Set(nameof(BitRate), ref bitrate, value))
                    return;

                if (edgeOutput is not null)
                    edgeOutput.BitRate = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<int> BitRates => edgeOutput.BitRates;

        [JsonIgnore]
        public RelayCommand CopyUrlCmd => copyUrlCmd ?? (copyUrlCmd = new RelayCommand(() =>
        {
            try
            {
                Clipboard.SetDataObject(Address);
            }
            catch (Exception ex)
            {
            }
        }));

        [JsonIgnore]
        public EdgeOutputService EdgeOutput
        {
            get => edgeOutput;
        }

        public string Encoder
        {
            get => encoder;
            set
            {
                if (!Set(nameof(Encoder), ref encoder, value))
                    return;

                if (edgeOutput is not null)
                    edgeOutput.Encoder = value;
            }
        }

        [JsonIgnore]
        public IPreviewInput? SelectedInput => edgeOutput?.SelectedInput;

        [JsonIgnore]
        public IEnumerable<string> Encoders => edgeOutput.Encoders;

        [PropertyConverter(typeof(AutoSettingConverter))]
        public double FrameRate
        {
            get => framerate;
            set
            {
                if (!Set(nameof(FrameRate), ref framerate, value))
                    return;

                if (edgeOutput is not null)
                    edgeOutput.FrameRate = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<double> FrameRates => edgeOutput.FrameRates;

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsAudioEnabled
        {
            get => isAudioEnabled;
            set
            {
                if (!Set(nameof(IsAudioEnabled), ref isAudioEnabled, value))
                    return;

                if (edgeOutput is not null)
                    edgeOutput.IsAudioEnabled = value;
            }
        }

        [JsonIgnore]
        public bool? IsStreaming
        {
            get => isStreaming;
            private set
            {
                Set(nameof(IsStreaming), ref isStreaming, value);
            }
        }

        [PropertyConverter(typeof(AutoSettingConverter))]
        public Size Resolution
        {
            get => resolution;
            set
            {
                if (!Set(nameof(Resolution), ref resolution, value))
                    return;

                if (edgeOutput is not null)
                    edgeOutput.Resolution = value;
            }
        }

        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(async () =>
        {
            try
            {
                await edgeOutput.StartAsync();
            }
            catch (Exception ex)
            {
                dialogService.Show(ex.Message, "Error", MessageBoxButton.OK);
            }
        }));

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () =>
        {
            try
            {
                await edgeOutput.StopAsync();
            }
            catch (Exception ex)
            {
                dialogService.Show(ex.Message, "Error", MessageBoxButton.OK);
            }
        }));

        /// <summary>
        /// The argument must be an EdgeWebRTCOutputVM, or the cast gives null and the first read
        /// throws. Each setting goes through its setter, so only values that differ reach the
        /// service. Id, Address and IsStreaming are not copied.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            var settings = clone as EdgeWebRTCOutputVM;
            BitRate = settings.BitRate;
            Encoder = settings.Encoder;
            Resolution = settings.Resolution;
            FrameRate = settings.FrameRate;
            IsAudioEnabled = settings.IsAudioEnabled;
            AudioBitrate = settings.AudioBitrate;

            return Task.CompletedTask;
        }
    }
}
