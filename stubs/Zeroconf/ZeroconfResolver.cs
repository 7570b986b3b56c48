// Stand-in for the Zeroconf package: ZeroconfResolver sends real mDNS queries through Makaretu.Dns.Multicast
// and returns what answers within the scan time.
using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zeroconf
{
    public static class ZeroconfResolver
    {
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Asks for every advertised service type; each key is a service type, its elements the addresses that named it.
        /// </summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync()
        {
            var answers = await QueryAsync(new[] { ServiceDiscovery.ServiceName.ToString() });
            return answers
                .SelectMany(a => a.Message.Answers.Concat(a.Message.AdditionalRecords)
                    .OfType<PTRRecord>()
                    .Where(r => r.Name == ServiceDiscovery.ServiceName)
                    .Select(r => new { Type = r.DomainName.ToString(), Host = a.RemoteEndPoint.Address.ToString() }))
                .Distinct()
                .ToLookup(p => p.Type, p => p.Host);
        }

        /// <summary>
        /// Asks for the instances of each service type and returns one host for each address that answered.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols)
        {
            var names = protocols.Select(p => new DomainName(p)).ToList();
            var answers = await QueryAsync(names.Select(n => n.ToString()));
            var hosts = new Dictionary<IPAddress, ZeroconfHost>();
            foreach(var answer in answers)
            {
                var records = answer.Message.Answers.Concat(answer.Message.AdditionalRecords).ToList();
                foreach(var pointer in records.OfType<PTRRecord>().Where(r => names.Contains(r.Name)))
                {
                    var address = records.OfType<AddressRecord>().Select(r => r.Address).FirstOrDefault()
                        ?? answer.RemoteEndPoint.Address;
                    if(!hosts.TryGetValue(address, out var host))
                    {
                        host = new ZeroconfHost { IPAddress = address.ToString() };
                        hosts.Add(address, host);
                    }

                    var service = new Service { Name = pointer.DomainName.ToString() };
                    var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == pointer.DomainName);
                    if(srv != null)
                    {
                        service.Port = srv.Port;
                    }
                    foreach(var txt in records.OfType<TXTRecord>().Where(r => r.Name == pointer.DomainName))
                    {
                        foreach(var entry in txt.Strings)
                        {
                            var split = entry.IndexOf('=');
                            service.PropertyList[split < 0 ? entry : entry.Substring(0, split)] =
                                split < 0 ? "" : entry.Substring(split + 1);
                        }
                    }
                    host.ServiceList[pointer.Name.ToString()] = service;
                }
            }
            return hosts.Values.ToList();
        }

        /// <summary>
        /// Sends a PTR query for each name and gathers the answers that arrive within the scan time.
        /// </summary>
        private static async Task<List<MessageEventArgs>> QueryAsync(IEnumerable<string> names)
        {
            var answers = new List<MessageEventArgs>();
            using(var mdns = new MulticastService())
            {
                mdns.AnswerReceived += (s, e) =>
                {
                    lock(answers)
                    {
                        answers.Add(e);
                    }
                };
                mdns.Start();
                foreach(var name in names)
                {
                    mdns.SendQuery(name, type: DnsType.PTR);
                }
                await Task.Delay(ScanTime);
                mdns.Stop();
            }
            lock(answers)
            {
                return answers.ToList();
            }
        }
    }
}
