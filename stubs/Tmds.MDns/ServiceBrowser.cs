// Stand-in for Tmds.MDns (not served by the package registry): the ServiceBrowser and the
// announcement types that the code uses, handing the mDNS work on to Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Makaretu.Dns;

namespace Tmds.MDns
{
    /// <summary>
    /// One service instance found on the network.
    /// </summary>
    public class ServiceAnnouncement
    {
        public string Instance { get; internal set; }
        public string Type { get; internal set; }
        public string Domain { get; internal set; }
        public string Hostname { get; internal set; }
        public ushort Port { get; internal set; }
        public IList<IPAddress> Addresses { get; internal set; } = new List<IPAddress>();
    }

    public class ServiceAnnouncementEventArgs : EventArgs
    {
        public ServiceAnnouncementEventArgs(ServiceAnnouncement announcement)
        {
            Announcement = announcement;
        }

        public ServiceAnnouncement Announcement { get; }
    }

    /// <summary>
    /// Browses for instances of the given service types and reports them as they come, change
    /// and go.
    /// </summary>
    public class ServiceBrowser
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, ServiceAnnouncement> _services = new Dictionary<string, ServiceAnnouncement>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _types = new List<string>();
        private MulticastService _mdns;
        private ServiceDiscovery _discovery;

        public event EventHandler<ServiceAnnouncementEventArgs> ServiceAdded;
        public event EventHandler<ServiceAnnouncementEventArgs> ServiceRemoved;
        public event EventHandler<ServiceAnnouncementEventArgs> ServiceChanged;

        public bool IsBrowsing
        {
            get { lock (_sync) return _discovery != null; }
        }

        public void StartBrowse(string serviceType)
        {
            StartBrowse(new[] { serviceType });
        }

        public void StartBrowse(IEnumerable<string> serviceTypes)
        {
            lock (_sync)
            {
                if (_discovery != null)
                    throw new InvalidOperationException("Browsing has already started.");
                _types.Clear();
                _types.AddRange(serviceTypes.Select(t => t.TrimEnd('.')));
                // DD_MDNS_INTERFACE keeps the browsing on one network interface (the tests name the
                // loopback one, so that nothing leaves this machine).
                string only = Environment.GetEnvironmentVariable("DD_MDNS_INTERFACE");
                _mdns = only == null ? new MulticastService() : new MulticastService(nics => nics.Where(n => n.Name == only));
                _discovery = new ServiceDiscovery(_mdns);
                _discovery.ServiceInstanceDiscovered += OnInstanceDiscovered;
                _discovery.ServiceInstanceShutdown += OnInstanceShutdown;
                _mdns.NetworkInterfaceDiscovered += (s, e) => QueryAll();
                _mdns.Start();
            }
            QueryAll();
        }

        public void StopBrowse()
        {
            ServiceDiscovery discovery;
            MulticastService mdns;
            lock (_sync)
            {
                discovery = _discovery;
                mdns = _mdns;
                _discovery = null;
                _mdns = null;
                _services.Clear();
            }
            if (discovery != null)
            {
                discovery.ServiceInstanceDiscovered -= OnInstanceDiscovered;
                discovery.ServiceInstanceShutdown -= OnInstanceShutdown;
                discovery.Dispose();
            }
            if (mdns != null)
            {
                mdns.Stop();
                mdns.Dispose();
            }
        }

        private void QueryAll()
        {
            ServiceDiscovery discovery;
            string[] types;
            lock (_sync)
            {
                discovery = _discovery;
                types = _types.ToArray();
            }
            if (discovery == null)
                return;
            foreach (string type in types)
                discovery.QueryServiceInstances(type);
        }

        /// <summary>
        /// Splits "name._ssh._tcp.local" into the instance name, the type it belongs to and the
        /// domain; null when it is none of the browsed types.
        /// </summary>
        private bool Split(DomainName name, out string instance, out string type, out string domain)
        {
            instance = type = domain = null;
            var labels = name.Labels;
            if (labels.Count < 4)
                return false;
            string tail = string.Join(".", labels.Skip(1).Take(2));
            lock (_sync)
            {
                type = _types.FirstOrDefault(t => string.Equals(t, tail, StringComparison.OrdinalIgnoreCase));
            }
            if (type == null)
                return false;
            instance = labels[0];
            domain = string.Join(".", labels.Skip(3));
            return true;
        }

        private void OnInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
        {
            string instance, type, domain;
            if (!Split(e.ServiceInstanceName, out instance, out type, out domain))
                return;

            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            var announcement = new ServiceAnnouncement { Instance = instance, Type = type, Domain = domain };
            SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == e.ServiceInstanceName);
            if (srv != null)
            {
                announcement.Hostname = srv.Target.ToString().TrimEnd('.');
                announcement.Port = srv.Port;
                foreach (var a in records.OfType<AddressRecord>().Where(r => r.Name == srv.Target))
                {
                    if (!announcement.Addresses.Contains(a.Address))
                        announcement.Addresses.Add(a.Address);
                }
            }
            // An answer without the host and its addresses cannot be used to connect; the
            // instance is queried again so that a fuller answer follows.
            if (srv == null || announcement.Addresses.Count == 0)
            {
                ServiceDiscovery discovery;
                lock (_sync) discovery = _discovery;
                if (discovery != null && srv != null)
                    discovery.Mdns.SendQuery(srv.Target, type: DnsType.A);
                return;
            }

            ServiceAnnouncement old;
            EventHandler<ServiceAnnouncementEventArgs> handler;
            lock (_sync)
            {
                string key = type + "/" + instance;
                _services.TryGetValue(key, out old);
                if (old != null && old.Port == announcement.Port && old.Hostname == announcement.Hostname
                    && old.Addresses.SequenceEqual(announcement.Addresses))
                    return;
                _services[key] = announcement;
                handler = old == null ? ServiceAdded : ServiceChanged;
            }
            handler?.Invoke(this, new ServiceAnnouncementEventArgs(announcement));
        }

        private void OnInstanceShutdown(object sender, ServiceInstanceShutdownEventArgs e)
        {
            string instance, type, domain;
            if (!Split(e.ServiceInstanceName, out instance, out type, out domain))
                return;
            ServiceAnnouncement old;
            lock (_sync)
            {
                string key = type + "/" + instance;
                if (!_services.TryGetValue(key, out old))
                    return;
                _services.Remove(key);
            }
            ServiceRemoved?.Invoke(this, new ServiceAnnouncementEventArgs(old));
        }
    }
}
