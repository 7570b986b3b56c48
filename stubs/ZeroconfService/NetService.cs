// Stand-in for the ZeroconfService package: NetService holds what mDNS answers said of one service instance
// (TXT record, addresses) and resolves it by asking for its SRV, TXT and address records.
using Makaretu.Dns;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ZeroconfService
{
    public class NetService
    {
        public delegate void ServiceResolved(NetService service);

        private readonly NetServiceBrowser browser;
        private DomainName target;
        private bool resolving;

        internal NetService(NetServiceBrowser browser, DomainName instanceName)
        {
            this.browser = browser;
            InstanceName = instanceName;
        }

        internal DomainName InstanceName { get; }

        public event ServiceResolved DidResolveService;

        /// <summary>
        /// The TXT record as sent: each string with its length byte before it.
        /// </summary>
        public byte[] TXTRecordData { get; private set; }

        public IList<IPAddress> Addresses { get; } = new List<IPAddress>();

        /// <summary>
        /// Kept as set: whether the caller watches the service for TXT changes.
        /// </summary>
        private bool monitoring;

        public void StartMonitoring() => monitoring = true;

        public void StopMonitoring() => monitoring = false;

        /// <summary>
        /// Asks for the instance's SRV and TXT records; DidResolveService is raised once both are known and an
        /// address answered, or not at all if that does not happen within the timeout.
        /// </summary>
        public void ResolveWithTimeout(double seconds)
        {
            lock(this)
            {
                resolving = true;
            }
            if(TryFinishResolve())
            {
                return;
            }

            browser.SendQuery(InstanceName, DnsType.SRV);
            browser.SendQuery(InstanceName, DnsType.TXT);
            if(target != null)
            {
                browser.SendQuery(target, DnsType.A);
            }
            Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(t =>
            {
                lock(this)
                {
                    resolving = false;
                }
            });
        }

        internal void Update(List<ResourceRecord> records)
        {
            var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == InstanceName);
            bool askAddress = false;
            if(srv != null && target is null)
            {
                target = srv.Target;
                askAddress = true;
            }
            var txt = records.OfType<TXTRecord>().FirstOrDefault(r => r.Name == InstanceName);
            if(txt != null)
            {
                var data = new MemoryStream();
                foreach(var entry in txt.Strings)
                {
                    var bytes = Encoding.UTF8.GetBytes(entry);
                    data.WriteByte((byte)bytes.Length);
                    data.Write(bytes, 0, bytes.Length);
                }
                TXTRecordData = data.ToArray();
            }
            if(target != null)
            {
                foreach(var address in records.OfType<AddressRecord>().Where(r => r.Name == target).Select(r => r.Address))
                {
                    if(!Addresses.Contains(address))
                    {
                        Addresses.Add(address);
                    }
                }
            }

            bool waiting;
            lock(this)
            {
                waiting = resolving;
            }
            if(!waiting)
            {
                return;
            }
            if(askAddress && Addresses.Count == 0)
            {
                browser.SendQuery(target, DnsType.A);
            }
            TryFinishResolve();
        }

        /// <summary>
        /// Raises DidResolveService, on another thread, once the instance's target and TXT record are known.
        /// </summary>
        private bool TryFinishResolve()
        {
            lock(this)
            {
                if(!resolving || target is null || TXTRecordData is null)
                {
                    return false;
                }
                resolving = false;
            }
            Task.Run(() => DidResolveService?.Invoke(this));
            return true;
        }

        /// <summary>
        /// Splits TXT record data into its "key=value" strings: each key maps to its value's bytes.
        /// </summary>
        public static IDictionary DictionaryFromTXTRecordData(byte[] txtRecords)
        {
            var dictionary = new Hashtable();
            int i = 0;
            while(txtRecords != null && i < txtRecords.Length)
            {
                int length = txtRecords[i++];
                var entry = new ArraySegment<byte>(txtRecords, i, Math.Min(length, txtRecords.Length - i)).ToArray();
                i += length;
                int split = Array.IndexOf(entry, (byte)'=');
                string key = Encoding.UTF8.GetString(entry, 0, split < 0 ? entry.Length : split);
                dictionary[key] = split < 0 ? new byte[0] : entry.Skip(split + 1).ToArray();
            }
            return dictionary;
        }
    }
}
