// Stand-in for the ZeroconfService package: NetServiceBrowser sends real mDNS queries through
// Makaretu.Dns.Multicast and reports each service instance that answers.
using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZeroconfService
{
    public class NetServiceBrowser : IDisposable
    {
        public delegate void ServiceFound(NetServiceBrowser browser, NetService service, bool moreComing);

        private MulticastService mdns;

        /// <summary>
        /// Every service instance found since the list was last cleared.
        /// </summary>
        public List<NetService> foundServices = new List<NetService>();

        /// <summary>
        /// Kept as set; callbacks come on the thread that received the answer.
        /// </summary>
        public bool AllowApplicationForms { get; set; }

        /// <summary>
        /// Kept as set; callbacks come on the thread that received the answer.
        /// </summary>
        public bool AllowMultithreadedCallbacks { get; set; }

        public event ServiceFound DidFindService;

        /// <summary>
        /// Sends a PTR query for the service type in the domain ("" is local.).
        /// </summary>
        public void SearchForService(string type, string domain)
        {
            if(mdns is null)
            {
                mdns = new MulticastService();
                mdns.AnswerReceived += Mdns_AnswerReceived;
                mdns.Start();
            }
            var name = new DomainName(type + "." + (string.IsNullOrEmpty(domain) ? "local" : domain));
            mdns.SendQuery(name, type: DnsType.PTR);
            lock(searched)
            {
                searched.Add(name);
            }
        }

        private readonly List<DomainName> searched = new List<DomainName>();

        internal void SendQuery(DomainName name, DnsType type) => mdns?.SendQuery(name, type: type);

        private void Mdns_AnswerReceived(object sender, MessageEventArgs e)
        {
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            List<NetService> found;
            lock(foundServices)
            {
                foreach(var service in foundServices)
                {
                    service.Update(records);
                }

                found = new List<NetService>();
                foreach(var pointer in records.OfType<PTRRecord>())
                {
                    bool wanted;
                    lock(searched)
                    {
                        wanted = searched.Contains(pointer.Name);
                    }
                    if(!wanted || foundServices.Any(s => s.InstanceName == pointer.DomainName))
                    {
                        continue;
                    }

                    var service = new NetService(this, pointer.DomainName);
                    service.Update(records);
                    foundServices.Add(service);
                    found.Add(service);
                }
            }

            for(int i = 0; i < found.Count; i++)
            {
                DidFindService?.Invoke(this, found[i], i < found.Count - 1);
            }
        }

        public void Dispose()
        {
            mdns?.Stop();
            mdns?.Dispose();
            mdns = null;
        }
    }
}
