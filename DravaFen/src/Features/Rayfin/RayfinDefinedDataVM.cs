/*
 * Keeps an observable key/value table of defined data for the device address currently chosen in
 * RayfinNetworkVM. Repo_DataUpdated merges updates sent by a RayfinDataListener whose IP matches
 * that address and stamps each key with its arrival time. The cleanup timer marks values older
 * than 6 s as "N/A" and removes keys older than 15 s. An IP change clears Data but leaves the
 * timestamps, which then age out. All three handlers are MethodImplOptions.Synchronized, so they
 * lock on this instance and never run at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Serialization;
using SoldeNia.Core.Features.DefinedData;
using SymeBex.Extensions;
using SymeBex.Extras;

namespace DravaFen.Features.Rayfin
{
    public class RayfinDefinedDataVM : ObservableObject
    {
        private readonly RayfinNetworkVM networkVM;

        /// <summary>
        /// Runs every 4 seconds on a thread-pool thread, not the dispatcher; the handlers that
        /// write the same collections are synchronized, so they take turns.
        /// </summary>
        private readonly System.Timers.Timer cleanupTimer = new System.Timers.Timer(TimeSpan.FromSeconds(4).TotalMilliseconds);

        /// <summary>
        /// Time of the last update per key, refreshed even when the value did not change; only the
        /// cleanup pass reads it.
        /// </summary>
        private readonly Dictionary<string, DateTime> dataTimestamps = new();
        /// <summary>
        /// Age after which a value is shown as "N/A".
        /// </summary>
        private readonly TimeSpan tts = TimeSpan.FromSeconds(6);
        /// <summary>
        /// Age after which a key is dropped from both Data and the timestamps.
        /// </summary>
        private readonly TimeSpan ttl = TimeSpan.FromSeconds(15);

        public RayfinDefinedDataVM(DefinedDataRepo repo, RayfinNetworkVM networkVM)
        {
            this.networkVM = networkVM;
            repo.DataUpdated += Repo_DataUpdated;
            networkVM.IPChanged += RayfinNetworkVM_IPChanged;
            cleanupTimer.Elapsed += CleanupTimer_Elapsed;
            cleanupTimer.Start();
        }

        public event EventHandler<IDictionary<string, string>> DataChanged;

        public ObservableDictionary<string, string> Data { get; } = new();

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Check for old data and set it to N/A if so
            var dataOlderThanThreshold = DateTime.Now - tts;
            bool reset = false;
            foreach (var kvp in dataTimestamps)
            {
                if (kvp.Value < dataOlderThanThreshold)
                {
                    try
                    {
                        // Keys no longer in Data, for example after an IP change cleared it, are
                        // skipped rather than brought back as "N/A".
                        if (!Data.ContainsKey(kvp.Key))
                        {
                            continue;
                        }

                    }
                    catch (ArgumentNullException) // rare race condition. must restart.
                    {
                        reset = true;
                        break;
                    }

                    Data[kvp.Key] = "N/A";
                }
            }

            // After the exception, all timestamps are discarded and the removal pass waits for the
            // next tick; keys still in Data then get no new timestamp until their next update.
            if (reset)
            {
                dataTimestamps.Clear();
                return;
            }

            // Remove any ultra-old elements
            var itemsToRemove = dataTimestamps.Where(d => d.Value < DateTime.Now - ttl);
            if (itemsToRemove.Any())
            {
                try
                {
                    foreach (var item in itemsToRemove)
                    {
                        if (item.Key is not null)
                        {
                            dataTimestamps.Remove(item.Key);
                            // Removing the key from both collections keeps a removed key from
                            // coming back as "N/A" on a later tick.
                            Data.Remove(item.Key);
                        }
                    }

                    RaisePropertyChanged(nameof(Data));
                }
                catch { }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RayfinNetworkVM_IPChanged(object sender, EventArgs e)
        {
            // Only Data is cleared here; the leftover timestamps are skipped by the stale pass and
            // removed once they pass the 15 s limit.
            Data.Clear();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Repo_DataUpdated(object sender, Dictionary<string, string> e)
        {
            // Updates count only when the sender is a RayfinDataListener with a non-empty IP that
            // equals the address currently selected in networkVM; every other sender is ignored.
            var listener = sender as RayfinDataListener;
            if (listener is null || string.IsNullOrEmpty(listener.IPAddress))
            {
                return;
            }

            if (listener?.IPAddress == networkVM?.IPAddress)
            {
                var anyChanged = false;
                foreach (var key in e.Keys)
                {
                    if (!Data.ContainsKey(key) || Data[key] != e[key])
                    {
                        anyChanged = true;
                        Data.Update(key, e[key]);
                    }

                    // The timestamp is refreshed even for an unchanged value, so a value that
                    // keeps repeating never goes stale.
                    dataTimestamps.Update(key, DateTime.Now);
                }

                if (anyChanged)
                {
                    RaisePropertyChanged(nameof(Data));
                    // Subscribers receive the live Data dictionary itself, with the listener as
                    // the sender.
                    DataChanged?.Invoke(sender, Data);
                }
            }
        }
    }
}
