using Newtonsoft.Json;
using SymeBex.Droid;
using SymeBex.Extensions;
using SymeBex.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using ZeroconfService;

namespace SymeBex.Zeroconf
{
    /// <summary>
    /// Uses a locally ran instance of the Bonjour mDNSResponder.
    /// Send a request for devices in form of _SoldeNiaRayfin._tcp and add to dictionary of devices to return
    /// </summary>
    public class Browser : IZeroConfDetector
    {
        /// <summary>
        /// The running mDNSResponder process, started with the -server argument
        /// </summary>
        private Process server;
        /// <summary>
        /// Shared browser: the constructor handler and each GetDevices call's handler are both
        /// attached to its DidFindService event.
        /// </summary>
        private readonly NetServiceBrowser nsBrowser = new NetServiceBrowser();
        /// <summary>
        /// How long GetDevices waits for services to be found and resolved; each resolve has 2
        /// seconds of its own.
        /// </summary>
        private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(5);

        public Browser()
        {
            nsBrowser.AllowApplicationForms = true;
            nsBrowser.AllowMultithreadedCallbacks = true;
            nsBrowser.DidFindService += NsBrowser_DidFindService;
        }

        ~Browser()
        {
            StopServer();
            nsBrowser.Dispose();
        }

        public event EventHandler<Dictionary<string, string>> DeviceFound;

        public async Task<IEnumerable<CameraInfo>> GetCamerasAsync() =>
            new List<CameraInfo>(JsonConvert.DeserializeObject<IEnumerable<CameraInfo>>(JsonConvert.SerializeObject(await GetDevices())));

        /// <summary>
        /// Find devices with the service name of _SoldeNiaRayfin._tcp
        /// </summary>
        /// <returns></returns>
        public Task<IEnumerable<Dictionary<string, string>>> GetDevices() => GetDevices("_SoldeNiaRayfin._tcp");

        public async Task<IEnumerable<Dictionary<string, string>>> GetDevices(string type)
        {
            // GetDevices needs the responder started by StartServer first; a null server process
            // means no search can run.
            if(server is null)
            {
                throw new Exception("Start server before trying to find devices");
            }

            var devices = new ConcurrentBag<Dictionary<string, string>>();

            // Set before ResolveWithTimeout together with the pending count, under sync, so the
            // wait finishes only once no started resolve is still outstanding.
            bool isFinal = false;
            int pending = 0;
            var sync = new object();
            var tcs = new TaskCompletionSource<bool>();

            NetServiceBrowser.ServiceFound serviceFoundHandler = (browser, service, moreComing) =>
            {
                lock(sync)
                {
                    pending++;
                    isFinal = !moreComing;
                }
                // Each found service gets its own resolve handler; the result is gathered only
                // once the service resolves.
                service.DidResolveService += s =>
                {
                    s.StartMonitoring();

                    var info = ParseTXT(s.TXTRecordData);
                    // A service that resolves without addresses is still added, just with no IP
                    // key.
                    if(s.Addresses.Count > 0)
                    {
                        string ip = s.Addresses[0].ToString();
                        info.Update("IP", ip);
                    }

                    devices.Add(info);
                    // Only the last pending resolve after isFinal is set completes the wait; if
                    // that resolve never arrives, the search timeout below ends the wait.
                    lock(sync)
                    {
                        pending--;
                        if(isFinal && pending == 0)
                        {
                            tcs.TrySetResult(true);
                        }
                    }
                };
                // Resolution is asynchronous; the found handler returns before the service is
                // resolved.
                service.ResolveWithTimeout(2);
            };

            nsBrowser.DidFindService += serviceFoundHandler;

            try
            {
                nsBrowser.SearchForService(type, "");
            }
            catch
            {
                // A failed search start cancels the task so the await below returns the empty bag
                // instead of waiting.
                tcs.TrySetCanceled();
            }

            // With no matching service, or one that never resolves, the wait ends after the
            // search timeout with the devices found so far.
            _ = Task.Delay(SearchTimeout).ContinueWith(_ => tcs.TrySetCanceled());
            try
            {
                await tcs.Task;
            }
            catch(TaskCanceledException)
            { }

            // Stops monitoring and unhooks this call's handler so a later GetDevices call does not
            // also receive these services.
            nsBrowser.foundServices.ForEach(s => s.StopMonitoring());
            nsBrowser.DidFindService -= serviceFoundHandler;
            nsBrowser.foundServices.Clear();
            return devices;
        }

        /// <summary>
        /// Search for SoldeNia Zeroconf devices
        /// </summary>
        public void Search() => Search("_SoldeNiaRayfin._tcp");

        /// <summary>
        /// Search for devices of a type
        /// </summary>
        /// <param name="type">Service name in form of ___._tcp</param>
        public void Search(string type)
        {
            if(server is null)
            {
                throw new Exception("Start server before trying to find devices");
            }

            nsBrowser.SearchForService(type, "");
        }

        /// <summary>
        /// Start Bonjour mDNSResponder.exe with arguments -server in same folder
        /// </summary>
        public void StartServer() => StartServer("mDNSResponder.exe");

        /// <summary>
        /// Start the Bonjour mDNSResponder.exe with arguments -server with path provided
        /// </summary>
        public void StartServer(string mdnsResponderPath)
        {
            var process = new ProcessStartInfo(mdnsResponderPath)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = "-server "
            };

            server = Process.Start(process);
        }

        /// <summary>
        /// Send a signal to shutdown the mDNSResponder if it is currently running
        /// </summary>
        public void StopServer()
        {
            if(server is null)
            {
                return;
            }

            // Kill is skipped for a process that has already exited.
            if(!server.HasExited)
            {
                server?.Kill();
            }

            server.Dispose();
            // Cleared so StopServer can be called again, as the finalizer does, without touching a
            // disposed process.
            server = null;
        }

        private static Dictionary<string, string> ParseTXT(byte[] data)
        {
            var dict = NetService.DictionaryFromTXTRecordData(data);
            var outDict = new Dictionary<string, string>();

            foreach(System.Collections.DictionaryEntry record in dict)
            {
                string key = (string)record.Key;
                byte[] b = (byte[])record.Value;
                string value = Encoding.UTF8.GetString(b);

                // A key that appears twice in the TXT record keeps its last value.
                if(outDict.ContainsKey(key))
                {
                    outDict[key] = value;
                }
                else
                {
                    outDict.Add(key, value);
                }

            }
            return outDict;
        }

        private void NsBrowser_DidFindService(NetServiceBrowser browser, NetService service, bool moreComing)
        {
            // Starts monitoring every found service, including those found through Search with no
            // resolve handler attached.
            service.StartMonitoring();
        }
    }
}
