/*
 * Wraps an MWebRTC plugin as an output stream. StartAsync inserts the plugin into the caller's
 * IMPlugins chain, pushes bitrate, encoder and optional audio settings to it, then logs in to the
 * stored "soldenia:address" on a worker thread. Property names with the "soldenia:" prefix are
 * kept in a local dictionary, and all other names go to the plugin. Plugin events drive
 * reconnection: a disconnect or abort logs out, removes the plugin, raises Disconnected and starts
 * a 30-second timer that calls StartAsync again with the same chain, while a "logged_in" event
 * raises Connected and stops that timer.
 */
using MPLATFORMLib;

using Newtonsoft.Json;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;

using SoldeNia.Standard.Attributes;
using SoldeNia.Standard.Enum;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;

using DravaFen.Services;

using SymeBex.Extensions;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;

using SymeBex.FenreRia.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;

using Timer = System.Timers.Timer;

namespace SymeBex.FenreRia.Models
{
    /// <summary>
    /// WebRTC output stage added to an MPlatform plugin chain; keeps its own "soldenia:"-prefixed
    /// settings apart from the plugin's native properties and restarts itself after a dropped
    /// connection.
    /// </summary>
    public class SoldeNiaWebRTCOutput : ObservableObject, ISoldeNiaStream
    {
        /// <summary>
        /// Receives login, logout, failure and plugin-event text; the one-argument constructor
        /// supplies a file logger writing under ./log.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Holds only the keys set with the "soldenia:" prefix, stored without it, e.g.
        /// "soldenia:address" is kept under "address".
        /// </summary>
        private readonly Dictionary<string, string> properties = [];

        /// <summary>
        /// The wrapped plugin. Its event handler is attached once in the constructor, but the
        /// plugin is added to the chain on each start and removed on stop, on a failed login and on
        /// a dropped connection.
        /// </summary>
        private readonly MWebRTC_PluginClass webRtc;

        // This timer is to handle automatically reconnecting if there is
        // a network error
        private readonly Timer reconnectionTimer;

        private int bitRate;

        private string encoder;

        private bool isStarted;

        /// <summary>
        /// Chain given to the last StartAsync call, stored even when null. The timer-driven restart
        /// reuses it, and StopAsync and the disconnect handler remove the plugin from it.
        /// </summary>
        private IMPlugins plugin;

        /// <summary>
        /// Used for container and JSON creation; it chains to the two-argument constructor, which
        /// does the null checks, the event wiring and the timer setup.
        /// </summary>
        [PreferredConstructor]
        [JsonConstructor]
        public SoldeNiaWebRTCOutput(MWebRTC_PluginClass webRtc) : this(webRtc, new FileLoggingService(new FileInfo("./log/SoldeNiaWebRTCOutput.log"), true))
        {
        }

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public event EventHandler<string> Error;

        public event EventHandler<bool> IsStartedChanged;

        public event EventHandler<string> Warning;

        public int BitRate
        {
            get => bitRate;
            set => Set(ref bitRate, value);
        }

        public string Encoder
        {
            get => encoder;
            set => Set(ref encoder, value);
        }

        /// <summary>
        /// Values offered for Encoder; StartAsync sends the chosen one lower-cased as
        /// "video_encoder".
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> Encoders => ["vp9", "gpu_h264", "h264"];

        public bool IsStarted
        {
            get => isStarted;
            private set
            {
                // Set returns false for an unchanged value, so IsStartedChanged fires only on a
                // real transition.
                if (!Set(ref isStarted, value))
                {
                    return;
                }

                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public int Latency { get; set; }

        [JsonIgnore]
        public RelayCommand<int> SetLatencyCmd => new(_ => { });

        [JsonIgnore]
        public TransmissionTypes TransmissionType => TransmissionTypes.OUT_WEBRTC;

        public void PropsGet(string propertyName, out string value)
        {
            // A "soldenia:" key that was never set reads back as an empty string.
            value = string.Empty;
            // Splits on the first colon only, so "soldenia:a:b" gives the local key "a:b".
            string[] categories = propertyName.Split(new char[] { ':' }, 2);
            if (categories is null)
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            // Anything without the "soldenia" prefix, case-insensitive, goes straight to the
            // plugin; a name with no colon is passed through whole.
            if (categories.FirstOrDefault().ToLower() != $"soldenia")
            {
                webRtc.PropsGet(propertyName, out value);
                return;
            }

            // A name of exactly "soldenia" has no second element, so this index throws.
            propertyName = categories[1];
            if (properties.ContainsKey(propertyName))
            {
                value = properties[propertyName];
            }
        }

        public void PropsSet(string propertyName, string value)
        {
            // Null or empty values are rejected before routing, for both local and plugin keys.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(nameof(value));
            }

            string[] categories = propertyName?.Split(new char[] { ':' }, 2);
            if (categories is null || !categories.Any())
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            // Same split and prefix test as PropsGet, so "Soldenia:address" is also stored locally
            // under "address".
            if (categories.FirstOrDefault().ToLower() != $"soldenia")
            {
                webRtc.PropsSet(propertyName, value);
                return;
            }

            propertyName = categories[1];
            properties.Update(propertyName, value);
        }

        /// <summary>
        /// The chain insert, the settings and the encoder warning run on the caller's thread. Only
        /// Login runs inside the returned task, so a login failure surfaces when that task is
        /// awaited.
        /// </summary>
        public Task StartAsync(IMPlugins plugin)
        {
            this.plugin = plugin;
            // A null chain only writes a Windows event log entry and completes without starting.
            // Because the null was already stored, a timer-driven restart takes the same path.
            if (plugin is null)
            {
                EventLog.WriteEntry("SoldeNiaWebRTCOutput", "Unable to stream out a WebRTC input. Feature coming soon. Please contact support@vendor.example");
                return Task.CompletedTask;
            }

            try
            {
                // A COM failure while inserting or reordering is rethrown as a general exception
                // that keeps the original as its inner exception.
                plugin.PluginsAdd(webRtc, 0);
                plugin.PluginsReorder(webRtc, -1);
            }
            catch (InvalidComObjectException ex)
            {
                throw new Exception("Failed to add webRtc plugin to IMPlugins object.\n" + ex.Message, ex);
            }

            // An unset address gives an empty string, which is passed to Login as is.
            PropsGet("soldenia:address", out string address);
            PropsGet($"soldenia:audio", out string audio);

            // enable_audio is sent only when a "soldenia:audio" value was stored; otherwise the
            // plugin keeps its own setting.
            if (!string.IsNullOrEmpty(audio))
            {
                webRtc.PropsSet("enable_audio", audio);
            }

            // BitRate is in kilobits per second: 4000 is sent as "4000k".
            webRtc.PropsSet("video_bitrate", BitRate + "k");
            webRtc.PropsSet("video_encoder", Encoder.ToLower());
            // Example: gpu_h264 at BitRate 4000 raises the warning, and at 5000 it does not. The
            // warning never blocks the start.
            if (Encoder == "gpu_h264" && BitRate < 5000)
            {
                Warning?.Invoke(this, "Using the gpu_h264 encoder at less than 5Mbps may result in artifacting.");
            }

            return Task.Run(() =>
            {
                try
                {
                    _ = logger.LogAsync($"login: " + address);
                    // Only an exception from Login counts as failure. In that case the plugin is
                    // taken back out of the chain and the exception is rethrown into the task.
                    webRtc.Login(address, string.Empty, out string strError);
                    _ = logger.LogAsync("success: " + address);
                    IsStarted = true;
                }
                catch (Exception ex)
                {
                    _ = logger.LogAsync("fail: " + ex.Message);
                    IsStarted = false;
                    plugin.PluginsRemove(webRtc);
                    throw;
                }
            });
        }

        /// <summary>
        /// The timer is stopped first, so a pending retry cannot log back in after this logout.
        /// </summary>
        public async Task StopAsync()
        {
            reconnectionTimer.Stop();
            await Task.Run(async () =>
            {
                // IsStarted goes false before Logout, so plugin events raised during the logout
                // are ignored by WebRtc_OnEventSafe.
                IsStarted = false;
                await logger.LogAsync("logout");

                webRtc.Logout();
                EventLog.WriteEntry($"SoldeNia:SoldeNiaWebRTCOutput", "Logged out of WebRTC streamer", EventLogEntryType.Information);

                // plugin is null if StartAsync was never called or was given null, so removal is
                // then skipped.
                plugin?.PluginsRemove(webRtc);
            }).ConfigureAwait(false);
        }

        public SoldeNiaWebRTCOutput(MWebRTC_PluginClass webRtc, ILogger logger)
        {
            this.webRtc = webRtc ?? throw new ArgumentNullException(nameof(webRtc));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The handler stays attached for the object's lifetime and returns early while
            // IsStarted is false.
            webRtc.OnEventSafe += WebRtc_OnEventSafe;

            // 30000 ms gives a retry every 30 seconds. System.Timers.Timer repeats by default, so
            // retries continue until a "logged_in" event or StopAsync stops it.
            reconnectionTimer = new Timer { Interval = 30000 };
            reconnectionTimer.Elapsed += ReconnectionTimer_Elapsed;
        }

        /// <summary>
        /// Runs on a thread-pool thread as async void. A failed restart is caught and logged here
        /// instead of escaping, and the timer keeps running for the next attempt.
        /// </summary>
        private async void ReconnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PropsGet("soldenia:address", out string address);
            try
            {
                Task task = StartAsync();
                await task.ConfigureAwait(false);
                if (task.Exception is not null)
                {
                    throw task.Exception;
                }
            }
            catch (Exception ex)
            {
                _ = logger.LogAsync("fail: " + ex.Message);
            }
        }

        /// <summary>
        /// Restarts into the chain stored by the last public StartAsync call.
        /// </summary>
        private Task StartAsync() => StartAsync(plugin);

        private async void WebRtc_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            // Every event is logged, including those that arrive while not started.
            _ = logger.LogAsync($"Information: {bsChannelID} {bsEventName} {bsEventParam}");
            if (!IsStarted)
            {
                return;
            }

            // Matches "error-abort" exactly, or any name containing "disconnected" in any case,
            // such as "peer_Disconnected". Logout and removal run off the event thread before
            // Disconnected is raised and the retry timer starts.
            if (bsEventName == "error-abort" || bsEventName.ToLower().Contains("disconnected"))
            {
                await Task.Run(() =>
                {
                    webRtc.Logout();
                    plugin?.PluginsRemove(webRtc);
                }).ConfigureAwait(false);
                Disconnected?.Invoke(this, EventArgs.Empty);
                reconnectionTimer.Start();
            }

            if (bsEventName == "logged_in")
            {
                Connected?.Invoke(this, EventArgs.Empty);
                reconnectionTimer.Stop();
            }

            // Events handled while started reach this release; events that arrive while not
            // started return earlier.
            Helpers.Helpers.ReleaseComObj(pEventObject);
        }
    }
}
