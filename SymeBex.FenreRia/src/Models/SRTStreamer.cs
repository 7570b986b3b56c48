/*
 * Wraps a writer object as an SRT stream whose settings are observable for binding and
 * serializable with Json.NET; commands and computed members are left out of the JSON. Property
 * names with the local prefix are kept in a dictionary, and all other names go through to the
 * writer. StartAsync starts the writer together with a 3-second retry timer. After that, writer
 * events drive the connection state: an abort raises Disconnected and restarts the retries, and a
 * start stops the retries and raises Connected, at once on a first connect or only after 12 quiet
 * seconds following a loss.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Standard.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using MPLATFORMLib;
using SymeBex.Extensions;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.Models;

public class SRTStreamer : ObservableObject, ISoldeNiaStream
{
    /// <summary>
    /// Set only by the writer constructor; the parameterless JSON constructor leaves it null.
    /// </summary>
    private readonly MWriterClass writer;
    private readonly Dictionary<string, string> properties = [];

    private string encoder;
    private bool isInputBWEnabled;
    private bool isOverheadEnabled;
    private bool? isStarted;
    private int lossMaxTTL;
    private bool lostConnection;
    private IMPlugins plugin;

    private RelayCommand<int>? setLatencyCmd;

    /// <summary>
    /// One-shot: a start after a lost connection must last this long without another abort before
    /// Connected is raised.
    /// </summary>
    private readonly Timer reconnectedTimer = new(TimeSpan.FromSeconds(12).TotalMilliseconds) { AutoReset = false };
    /// <summary>
    /// Repeats every 3 seconds, restarting the writer, until a start event stops it.
    /// </summary>
    private readonly Timer reconnectionTimer = new(TimeSpan.FromSeconds(3).TotalMilliseconds);

    /// <summary>
    /// Holds 'mpeg4' by default; the writer constructor adds 'n265' when H.265 encoding is
    /// detected.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> Encoders { get; } = ["mpeg4"];

    [JsonConstructor]
    public SRTStreamer()
    {
    }

    [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
    public SRTStreamer(MWriterClass writer)
    {
        this.writer = writer;

        if (CanEncodeH265())
        {
            Encoders = ["mpeg4", "n265"];
        }

        // Taking the last entry makes the default 'n265' when H.265 is available and 'mpeg4'
        // otherwise.
        encoder = Encoders.Last();

        writer.PropsSet("events.use_window", "false");
        writer.OnEventSafe += Writer_OnEventSafe;

        reconnectionTimer.Elapsed += ReconnectionTimer_Elapsed;
        // Fires only if no error-abort stopped it first; it then clears the lost flag and reports
        // the link as back.
        reconnectedTimer.Elapsed += (_, __) =>
        {
            lostConnection = false;
            Connected?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? Connected;

    public event EventHandler? Disconnected;

    public event EventHandler<string>? Error;

    public event EventHandler<string>? Warning;

    private int audioBitrate = 64;
    public int AudioBitrate
    {
        get => audioBitrate;
        set => Set(ref audioBitrate, value);
    }

    private int bitRate = 256;
    public int BitRate
    {
        get => bitRate;
        set => Set(ref bitRate, value);
    }

    public string Encoder
    {
        get => encoder;
        set
        {
            // Unknown names fall back to the first encoder; for example, setting 'n265' where only
            // 'mpeg4' is listed, as on an instance built by the JSON constructor, stores 'mpeg4'.
            if (Encoders.Contains(value))
                Set(ref encoder, value);
            else
                Set(ref encoder, Encoders.FirstOrDefault());
        }
    }

    private int inputbw = 131_072;
    public int InputBW
    {
        get => inputbw;
        set => Set(ref inputbw, value);
    }

    public bool IsInputBWEnabled
    {
        get => isInputBWEnabled;
        set => Set(ref isInputBWEnabled, value);
    }

    public bool IsOverheadEnabled
    {
        get => isOverheadEnabled;
        set => Set(ref isOverheadEnabled, value);
    }

    private int latency = 1;
    public int Latency
    {
        get => latency;
        set => Set(ref latency, value);
    }

    public int LossMaxTTL
    {
        get => lossMaxTTL;
        set => Set(ref lossMaxTTL, value);
    }

    private int overhead = 25;
    public int Overhead
    {
        get => overhead;
        set => Set(ref overhead, value);
    }

    [JsonIgnore]
    public RelayCommand<int> SetLatencyCmd
    {
        // Created on first use; it only copies the command parameter into Latency.
        get => setLatencyCmd ??= new(l =>
        {
            Latency = l;
        }, false);
    }

    [JsonIgnore]
    public TransmissionTypes TransmissionType => TransmissionTypes.SRT;

    public void PropsGet(string propertyName, out string value)
    {
        value = string.Empty;

        string[] properties = propertyName.Split(":", 2);
        // Names starting with "soldenia:" are kept in the local dictionary; every other name goes
        // to the writer.
        if (properties.FirstOrDefault()?.ToLower() != "soldenia")
        {
            writer.PropsGet(propertyName, out value);
            return;
        }

        // Only the text after the first colon is used as the key. For example, "soldenia:a:b" is
        // stored as "a:b".
        propertyName = properties[1];

        if (this.properties.ContainsKey(propertyName))
            value = this.properties[propertyName];
    }

    public void PropsSet(string propertyName, string value)
    {
        string[] properties = propertyName.Split(":", 2);
        if (properties.FirstOrDefault()?.ToLower() != "soldenia")
        {
            writer.PropsSet(propertyName, value);
            return;
        }

        propertyName = properties[1];

        // The value is written into the local dictionary under the text after the first colon,
        // through the Update extension; the writer does not receive it.
        this.properties.Update(propertyName, value);
    }

    public Task StartAsync(IMPlugins plugin)
    {
        return Task.Run(() =>
        {
            // Kept so the retry timer can call ObjectStart again with the same plugin.
            this.plugin = plugin;

            // We implement a reconnection timer
            // We don't know how many times the stream is retried, and that is not subscribable,
            // so we just fire it off every 3 seconds until it stops
            reconnectionTimer.Start();

            // Because the timer is already running, a first ObjectStart that never produces a
            // start event is retried every 3 seconds.
            writer.ObjectStart(plugin);
        });
    }

    public Task StopAsync()
    {
        return Task.Run(() =>
        {
            // The retry timer is stopped first; if it kept running, it would go on calling
            // ObjectStart on the closed writer every 3 seconds.
            reconnectionTimer.Stop();
            writer.ObjectClose();
        });
    }

    /// <summary>
    /// Builds a throwaway writer, selects the automatic format and lists its video format entries.
    /// It returns true if any entry mentions NVEnc H.265, and false if none does or any call
    /// throws.
    /// </summary>
    private bool CanEncodeH265()
    {
        try
        {
            // see if we're able to encode H.265
            var sinkTest = new MWriterClass();
            sinkTest.ConfigSet("format", "Auto Select", out IMAttributes _);

            sinkTest.ConfigGetCount("format::video", out int numElements);
            var configs = new List<string>();
            for (var i = 0; i < numElements; i++)
            {
                string config = null;
                sinkTest.ConfigGetByIndex("format::video", i, ref config);
                configs.Add(config);
            }

            if (configs.Any(e => e.Contains("NVEnc H.265")))
            {
                return true;
            }
        }
        catch { }

        return false;
    }

    private void ReconnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Uses the plugin stored by the last StartAsync.
        writer.ObjectStart(plugin);
    }

    private async void Writer_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
    {
        // An abort marks the link as lost, cancels any pending reconnect confirmation, raises
        // Disconnected and restarts the 3-second retries.
        if (bsEventName == "error-abort")
        {
            lostConnection = true;
            reconnectedTimer.Stop();
            Disconnected?.Invoke(this, EventArgs.Empty);
            reconnectionTimer.Start();
        }

        // A start stops the retries; after a loss, Connected waits for the 12-second one-shot
        // timer, otherwise it is raised at once.
        if (bsEventName == "start")
        {
            if (lostConnection)
                reconnectedTimer.Start();
            else
                Connected?.Invoke(this, EventArgs.Empty);

            reconnectionTimer.Stop();
        }

        // The event object is released for every event, whether it was handled or not.
        Helpers.Helpers.ReleaseComObj(pEventObject);
    }
}
