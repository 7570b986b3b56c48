/*
 * Drives one WebRTC output channel to the server described by EdgeServerModel. It holds the chosen
 * encoder, bitrates, audio flag, resolution and framerate, and derives a per-machine Room and a
 * per-channel Key. StartAsync points the output at a Janus multicast server and feeds it the first
 * started preview input, scaled only when a resolution or framerate is chosen. Streaming state is
 * tri-state: null while starting or stopping, then whatever the output reports. The paired
 * EdgeDataOutputService is started and stopped alongside the stream, and any input reporting it
 * stopped triggers StopAsync.
 */
using Newtonsoft.Json;
using SoldeNia.Standard.Attributes;
using DravaFen.Services;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace DravaFen.Features.Edge;

public class EdgeOutputService
{
    private readonly EdgeDataOutputService dataOutput;
    private readonly IEnumerable<IPreviewInput> inputs;
    private readonly EdgeServerModel model;
    private readonly SoldeNiaWebRTCOutput output;
    private readonly VideoScalingService scaler;
    private string _address;
    private double _framerate;
    private bool isAudioEnabled;
    private Size resolution;
    private int _audioBitrate = 64;
    private int _bitrate = 1024;
    private string _encoder = "vp9";
    /// <summary>
    /// Null means a start or stop is in progress; true and false mirror the output's IsStarted.
    /// </summary>
    private bool? isStreaming = false;

    public EdgeOutputService(int id,
                             IEnumerable<IPreviewInput> inputs,
                             EdgeServerModel model,
                             VideoScalingService scaler,
                             SoldeNiaWebRTCOutput output,
                             EdgeDataOutputService dataOutput)
    {
        this.inputs = inputs;
        this.model = model;
        this.scaler = scaler;
        this.output = output;
        this.dataOutput = dataOutput;
        // On an output error the state falls back to what the output reports, so a failed stream
        // shows false instead of staying null.
        output.Error += (_,_) => IsStreaming = output.IsStarted;
        output.IsStartedChanged += (_, e) => IsStreaming = e;
        Room = HttpUtility.UrlEncode(Environment.MachineName);
        // Key is the first 16 of the 64 uppercase hex characters of the SHA-256 of the machine
        // name plus "channel{id}", followed by "-{id}". For id 2 that gives 16 hex characters then
        // "-2", so channels on one machine differ but each stays the same across runs.
        Key = GetHashString(Environment.MachineName + $"channel{id}").Substring(0, 16) + $"-{id}";
        foreach (var input in inputs)
        {
            // Subscribing to every input lets a stopped input end the stream through
            // Input_IsStartedChanged.
            input.IsStartedChanged += Input_IsStartedChanged;
        }
    }

    #region Events

    public event EventHandler<string>? AddressChanged;

    public event EventHandler<bool?>? IsStreamingChanged;

    #endregion Events

    #region Properties

    public string Address
    {
        get => _address;
        private set
        {
            if (value == _address)
                return;
            _address = value;
            AddressChanged?.Invoke(this, _address);
        }
    }

    /// <summary>
    /// The audio bitrate
    /// </summary>
    public int AudioBitrate { get => _audioBitrate; set => _audioBitrate = value; }
    /// <summary>
    /// The available audio bitrates
    /// </summary>
    [JsonIgnore]
    public IEnumerable<int> AudioBitrateChoices { get; } = new int[] { 320, 256, 128, 64, 32 };

    /// <summary>
    /// The bit bitrate
    /// </summary>
    public int BitRate { get => _bitrate; set => _bitrate = value; }
    /// <summary>
    /// The available bitrates
    /// </summary>
    [JsonIgnore]
    public IEnumerable<int> BitRates { get; } = new int[] { 5120, 4096, 2048, 1024, 768, 512, 256, 128, 64, 32, 16 };


    /// <summary>
    /// The current Encoder
    /// </summary>
    public string Encoder { get => _encoder; set => _encoder = value; }
    /// <summary>
    /// The available encoders
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> Encoders
    {
        get
        {
            // gpu_h264 is offered only when SKUService reports that capability; vp9, the default,
            // is always listed first.
            return SKUService.HasGPU_h264 ?
                new[] { "vp9", "gpu_h264", "h264" } :
                new[] { "vp9", "h264" };
        }
    }

    /// <summary>
    /// The target framerate
    /// </summary>
    [PropertyConverter(typeof(SymeBex.Converters.AutoSettingConverter))]
    public double FrameRate { get => _framerate; set => _framerate = value; }
    /// <summary>
    /// The available framerates
    /// </summary>
    [JsonIgnore]
    public IEnumerable<double> FrameRates { get; } = new double[] { 0, 30, 29.97, 25, 20, 15, 5 };


    /// <summary>
    /// The IP address of the connected server
    /// </summary>
    public string IP
    {
        // Falls back to loopback when there is no model or no address, just as Port falls back to
        // 44301.
        get => model?.Address?.ToString() ?? "127.0.0.1";
    }

    /// <summary>
    /// The enablment of audio
    /// </summary>
    public bool IsAudioEnabled { get => isAudioEnabled; set => isAudioEnabled = value; }

    /// <summary>
    /// Gets whether a valid input has been selected
    /// </summary>
    public bool IsInputStarted => inputs.Any(i => i.IsStarted is true);

    public bool? IsStreaming
    {
        get => isStreaming;
        private set
        {
            if (isStreaming == value)
                return;
            isStreaming = value;
            IsStreamingChanged?.Invoke(this, isStreaming);
        }
    }

    /// <summary>
    /// The unique validation key to be appended to inbound connecions
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// The port of the connected server
    /// </summary>
    public int Port => model?.Port ?? 44301;

    /// <summary>
    /// The current output resolution
    /// </summary>
    [PropertyConverter(typeof(SymeBex.Converters.AutoSettingConverter))]
    public Size Resolution { get => resolution; set => resolution = value; }
    /// <summary>
    /// The available resolutions
    /// </summary>
    [JsonIgnore]
    public virtual IEnumerable<Size> Resolutions { get; } = new Size[] { new(), new(1920, 1080), new(1280, 720), new(720, 480), new(320, 240) };

    /// <summary>
    /// The unique room name
    /// </summary>
    [JsonIgnore]
    public string Room { get; }

    /// <summary>
    /// Same rule StartAsync uses to pick its source: the first input whose IsStarted is true, with
    /// null counting as false.
    /// </summary>
    public IPreviewInput? SelectedInput => inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault());


    [JsonIgnore]
    public ISoldeNiaStream? SelectedStreamer { get => output; set { } }

    #endregion Properties

    #region Methods

    public async Task StartAsync()
    {
        // Null tells IsStreamingChanged listeners that a start is underway before any check can
        // fail; every exit path below sets it back to a bool.
        IsStreaming = null;
        var input = inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault());
        if (input is null)
        {
            IsStreaming = false;
            throw new ArgumentNullException("No input selected.");
        }
        Address = $"https://{model.Address}:{model.Port}/{Room}/{Key}";
        output.PropsSet("multicast_type", "janus");
        // Janus signalling goes to port 8188 on the same server, regardless of model.Port.
        output.PropsSet("multicast_server", $"ws://{model.Address}:8188");
        output.PropsSet("ice_transports", "all");
        output.PropsSet("soldenia:address", Address);
        output.PropsSet("soldenia:audio", $"{IsAudioEnabled}");
        output.BitRate = BitRate;
        output.Encoder = Encoder;

        MPLATFORMLib.IMPlugins provider;
        // An empty Size and framerate 0 are the "auto" entries at the head of Resolutions and
        // FrameRates. If either is set to anything else, the input goes through the scaler; for
        // example, 1280x720 at 0 fps is still scaled.
        if (Resolution != new Size() || FrameRate != 0)
        {
            provider = scaler.GetScaledSource(input.GetMObject(), Resolution, FrameRate);
        }
        else
        {
            provider = input.GetMObject() as MPLATFORMLib.IMPlugins;
        }
        try
        {
            // 15 seconds is passed as the string "15000", in milliseconds.
            output.PropsSet("login_timeout", TimeSpan.FromSeconds(15).TotalMilliseconds.ToString());
            await output.StartAsync(provider);
        }
        catch (Exception)
        {
            // Any start failure resets the state to false and is rethrown as
            // EdgeStreamingException naming the configured address and port; the original
            // exception is not attached.
            IsStreaming = false;
            throw new EdgeStreamingException($"There was an error starting the stream. Please check that the Edge Server is running on port {model.Port} on {model.Address}");
        }

        // The data relay starts only after the output started without throwing.
        dataOutput.Start();
        IsStreaming = output.IsStarted;
    }

    public async Task StopAsync()
    {
        // Same null-then-result pattern as StartAsync; the data relay is stopped only after the
        // output has stopped.
        IsStreaming = null;
        await output.StopAsync();
        dataOutput.Stop();
        IsStreaming = output.IsStarted;
    }

    #endregion Methods
    private byte[] GetHash(string inputString)
    {
        using (HashAlgorithm algorithm = SHA256.Create())
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
    }

    private string GetHashString(string inputString)
    {
        StringBuilder sb = new();
        // Each byte becomes two uppercase hex digits, so SHA-256 yields 64 characters and the
        // constructor's Substring(0, 16) always fits.
        foreach (byte b in GetHash(inputString))
            sb.Append(b.ToString("X2"));

        return sb.ToString();
    }

    private void Input_IsStartedChanged(object? sender, bool? e)
    {
        // Only an explicit false stops the stream; null leaves it alone. The stop is
        // fire-and-forget, so its exceptions are not observed here.
        if (e is false)
            _ = StopAsync();
    }
}
