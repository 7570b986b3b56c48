using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SoldeNia.Standard.Interfaces;
using System.Diagnostics;
using SymeBex.FenreRia.Helpers;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SymeBex.Attributes;
using DravaFen.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DravaFen.Features.RTSPOutput;

[Obfuscation(Exclude = true)]
public class RTSPOutputVM: ObservableObject, ISetting, IId
{
    private readonly IEnumerable<IPreviewInput> inputs;
    private readonly VideoScalingService scaler;
    /// <summary>
    /// Created only by the injected constructor; the JSON constructor leaves this, inputs and
    /// scaler null, so Start and Stop need an instance built the other way.
    /// </summary>
    private readonly MWriterClass writer;
    private string encoder = "H.264";
    [JsonIgnore]
    public string Encoder
    {
        get => encoder;
        set => Set(ref encoder, value);
    }
    [JsonIgnore]
    public IEnumerable<string> Encoders => new[] { "H.264", "mpeg4" };

    /// <summary>
    /// This output's framerate.
    /// </summary>
    private double framerate;

    /// <summary>
    /// This output's framerate.
    /// </summary>
    [JsonIgnore]
    public double Framerate
    {
        get => framerate;
        set => Set(ref framerate, value);
    }
    [PrimaryKey]
    public int Id { get; set; }
    [JsonIgnore]
    public System.Net.IPAddress IPAddress { get; set; }
    [JsonIgnore]
    public List<System.Net.IPAddress> IPAddresses { get; }

    private bool isRestartOnOpen;
    public bool IsRestartOnOpen
    {
        get => isRestartOnOpen;
        set => Set(ref isRestartOnOpen, value);
    }
    /// <summary>
    /// Null means a start or stop is in progress; true or false is the writer's running state read
    /// afterwards.
    /// </summary>
    private bool? isStarted = false;
    public bool? IsStarted
    {
        get => isStarted;
        set => Set(ref isStarted, value);
    }
    /// <summary>
    /// Default port, replaced by the value parsed from the settings file when the constructor's
    /// TryParsePort succeeds.
    /// </summary>
    private int port = 8554;
    private Size resolution;

    [JsonIgnore]
    public Size Resolution 
    {
        get => resolution;
        set => Set(ref resolution, value);
    }

    private IPreviewInput scaledInput;

    [JsonIgnore]
    public RelayCommand StartCmd => startCmd ??= new RelayCommand(() =>
    {
        // Marks the stream as wanted by the user, which lets input restarts and writer errors
        // start it again.
        userStarted = true;
        Start();
    });
    
    [JsonIgnore]
    public RelayCommand StopCmd => stopCmd ??= new RelayCommand(() =>
    {
        // Clearing the flag stops automatic restarts from input changes and writer errors.
        userStarted = false;
        Stop();
    });

    private string streamAddress;
    public string StreamAddress
    {
        get => streamAddress;
        private set => Set(ref streamAddress, value);
    }

    [JsonConstructor]
    public RTSPOutputVM(int id)
    {
        Id = id;
    }
    [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
    public RTSPOutputVM(int id, SoldeNiaFileClass mFileClass, IEnumerable<IPreviewInput> inputs, VideoScalingService scaler)
    {
        Id = id;
        writer = new MWriterClass();
        writer.OnEventSafe += Writer_OnEventSafe;
        this.inputs = inputs;
        this.scaler = scaler;
        // Only IPv4 addresses of this host are offered.
        IPAddresses = new(System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork));
        IPAddress = IPAddresses.Where(ip => ip.ToString().StartsWith("10.")).FirstOrDefault();

        // If the settings file or its port is missing, or no input is running, the constructor
        // returns early: IsRestartOnOpen stays false and no input events are subscribed.
        if (!TryParsePort())
            return;

        var input = inputs.LastOrDefault(i => i.IsStarted == true);
        if (input is null)
            return;
        IPreviewInput input1 = input;
        if (input1 is null)
            return;
        SoldeNiaPreview preview = input1.GetPreview();
        if (preview is null)
            return;

        IsRestartOnOpen = true;
        // From here on, each input's start and stop drives this output through
        // Input_IsStartedChanged.
        inputs.ToList().ForEach(i => i.IsStartedChanged += Input_IsStartedChanged);
    }

    private void Input_IsStartedChanged(object sender, bool? e)
    {
        // An input coming up restarts the stream only if the user started it; an input going down
        // always stops it, and a null state does nothing.
        if (e == true && userStarted)
            Start();
        if (e == false)
            Stop();
    }

    public async Task ApplySettingsAsync(object clone)
    {
        if (!(clone is RTSPOutputVM other))
            return;

        // Starting here does not set userStarted, so a stream started this way is not restarted by
        // input changes or error-abort events.
        IsRestartOnOpen = other.IsRestartOnOpen;
        if (other.IsStarted == true && IsRestartOnOpen)
            Start();
    }

    /// <summary>
    /// Attempts to parse the port from the rtsp settings file, returning whether the parsing was successful.
    /// </summary>
    private bool TryParsePort()
    {
        // Relative path, so it resolves against the current working directory.
        string path = "./Utilities/rtsp-simple-server.yml";
        if (!File.Exists(path))
            return false;
        string text = File.ReadAllText(path);
        // Matches text such as rtspAddress: :8554 and captures the digits after the second colon.
        Regex regex = new Regex("rtspAddress: :(\\d+)");
        var match = regex.Match(text);
        if (!match.Success)
            return false;
        // A digit run too large for an int makes int.Parse throw OverflowException.
        port = int.Parse(match.Groups[1].Value);
        return true;
    }

    /// <summary>
    /// Starts RTSP output.
    /// </summary>
    /// <exception cref="InvalidCastException"/>
    /// <exception cref="NullReferenceException"/>
    public void Start()
    {
        IsStarted = null;

        if (string.IsNullOrEmpty(Encoder))
            Encoder = "H.264";

        // Takes the first running input, while the constructor checked the last one; with a single
        // running input they are the same.
        var input = inputs.FirstOrDefault(i => i.IsStarted == true);

        if (input is null)
        {
            EventLog.WriteEntry(SKUService.ApplicationTitle + ":SoldeNiaMultiStreamingVM", "Input was null.");
            IsStarted = false;
            return;
        }

        // A non-default size or framerate routes the input through the scaler; the scaled source
        // is kept in a field so Stop can stop it.
        if (Resolution != default || Framerate != default)
        {
            scaledInput = scaler.GetScaledSource(input as IMObject, Resolution, Framerate);
            input = scaledInput;
        }


        StreamAddress = "rtsp://" + IPAddress + ":" + port + "/stream" + Id;

        // Only mpeg4 is passed through as is; H.264 and any other value select libopenh264.
        string encoder = Encoder == "mpeg4" ? Encoder : "libopenh264";
        writer.WriterNameSet(StreamAddress, "format='rtsp' protocol='rtsp://' video::codec='" + encoder + "'");
        writer.ObjectStart(input);
        // IsStarted ends true only if the writer reports running; any other state leaves it false.
        writer.ObjectStateGet(out var state);
        IsStarted = state == eMState.eMS_Running;
    }

    private RelayCommand startCmd;

    /// <summary>
    /// Stops this RTSP output.
    /// </summary>
    public async Task Stop()
    {
        await Task.Run(async () =>
        {
            IsStarted = null;
            try
            {
                // Close failures are ignored, so the state is still read and the scaled source
                // still stopped.
                writer.ObjectClose();
            }
            catch { }

            writer.ObjectStateGet(out var state);
            IsStarted = state == eMState.eMS_Running;
            if (scaledInput != null)
                await scaledInput.StopAsync();
        });
    }

    private RelayCommand stopCmd;

    /// <summary>
    /// When an error occurs with writing, it tries to restart.
    /// </summary>
    private void Writer_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
    {
        // Only error-abort triggers recovery: the writer is stopped, then started again if the
        // user had started it.
        if(bsEventName == "error-abort")
        {
            Task.Run(async () => //start and stop writer off main thread
            {
                await Stop();
                if (userStarted)
                    Start();
            });
        }
        // The event object is released for every event, including ones not handled above.
        SymeBex.FenreRia.Helpers.Helpers.ReleaseComObj(pEventObject);
    }

    private RelayCommand copyCmd;

    /// <summary>
    /// Copies this output's full address to the clipboard.
    /// </summary>
    [JsonIgnore]
    public RelayCommand CopyCmd => copyCmd ??= new RelayCommand(() => 
    {
        try
        {
            // Clipboard errors are swallowed, so a failed copy has no visible effect.
            System.Windows.Clipboard.SetText(StreamAddress);
        }
        catch { }
    });

    /// <summary>
    /// Set by StartCmd, cleared by StopCmd; gates restarts from input changes and writer errors.
    /// </summary>
    private bool userStarted;
}
