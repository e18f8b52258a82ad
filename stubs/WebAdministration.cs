// Stand-in for Microsoft.Web.Administration (IIS's configuration API), which no registry serves here.
// It works over the same IIS state as the IIS:// stand-in (DirectoryServices.cs): application pools are
// the IIsApplicationPool children of W3SVC/AppPools, sites the IIsWebServer children of W3SVC named by
// ServerComment, and a site's bindings its "Bindings" values ("protocol bindingInformation"). SSL
// certificates are bound per endpoint (ip:port), as HTTP.sys does, under
// HKLM\SOFTWARE\StandIns\HttpSys\SslCertificates.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Linq;
    using Microsoft.Win32;
    using Stubs;

    public class ServerManager : IDisposable
    {
        private const string W3svc = "IIS://localhost/W3SVC";
        private readonly List<Site> loadedSites = new List<Site>();

        public ApplicationPoolCollection ApplicationPools
        {
            get
            {
                var pools = new DirectoryEntry(W3svc + "/AppPools").Children.Cast<DirectoryEntry>()
                    .Where(entry => string.Equals(entry.SchemaEntry.Name, "IIsApplicationPool", StringComparison.OrdinalIgnoreCase))
                    .Select(entry => new ApplicationPool(entry.Name));
                return new ApplicationPoolCollection(pools.ToList());
            }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(this); }
        }

        public void CommitChanges()
        {
            // Only the bindings of sites looked up through this ServerManager are written; the
            // real CommitChanges saves every change made through it.
            foreach (Site site in loadedSites)
                site.Save();
        }

        public void Dispose()
        {
        }

        internal Site FindSite(string name)
        {
            DirectoryEntry entry = new DirectoryEntry(W3svc).Children.Cast<DirectoryEntry>().FirstOrDefault(server =>
                string.Equals(server.SchemaEntry.Name, "IIsWebServer", StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)server.Properties["ServerComment"].Value, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                return null;
            var site = new Site(entry);
            loadedSites.Add(site);
            return site;
        }
    }

    public class ApplicationPool
    {
        internal ApplicationPool(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly List<ApplicationPool> pools;

        internal ApplicationPoolCollection(List<ApplicationPool> pools)
        {
            this.pools = pools;
        }

        public IEnumerator<ApplicationPool> GetEnumerator()
        {
            return pools.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SiteCollection
    {
        private readonly ServerManager serverManager;

        internal SiteCollection(ServerManager serverManager)
        {
            this.serverManager = serverManager;
        }

        /// <summary>The site of that name, or null.</summary>
        public Site this[string name]
        {
            get { return serverManager.FindSite(name); }
        }
    }

    public class Site
    {
        private readonly DirectoryEntry entry;

        internal Site(DirectoryEntry entry)
        {
            this.entry = entry;
            Bindings = new BindingCollection(entry.Properties["Bindings"].Cast<object>()
                .Select(value => ((string)value).Split(new[] { ' ' }, 2))
                .Select(parts => new Binding { Protocol = parts[0], BindingInformation = parts[1] }));
        }

        public BindingCollection Bindings { get; private set; }

        internal void Save()
        {
            entry.Properties["Bindings"].Value = Bindings.Select(binding => (object)(binding.Protocol + " " + binding.BindingInformation)).ToArray();
            entry.CommitChanges();
        }
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly List<Binding> bindings;

        internal BindingCollection(IEnumerable<Binding> bindings)
        {
            this.bindings = bindings.ToList();
        }

        public Binding CreateElement()
        {
            return new Binding();
        }

        public Binding Add(Binding binding)
        {
            // A duplicate binding is kept here; IIS refuses a duplicate collection entry.
            bindings.Add(binding);
            return binding;
        }

        public IEnumerator<Binding> GetEnumerator()
        {
            return bindings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationElement
    {
        internal readonly Dictionary<string, object> Attributes = new Dictionary<string, object>();

        public void SetAttributeValue(string attributeName, object value)
        {
            // Any attribute name is accepted; the real SetAttributeValue throws for an attribute
            // that the element's schema does not define.
            Attributes[attributeName] = value;
        }
    }

    public class Binding : ConfigurationElement
    {
        internal const string SslCertificates = StandInRegistry.Root + @"\HttpSys\SslCertificates\";

        public string Protocol { get; set; }

        /// <summary>ip:port:host, where the ip * stands for every address.</summary>
        public string BindingInformation { get; set; }

        /// <summary>The hash of the certificate bound to this binding's endpoint, or null.</summary>
        public byte[] CertificateHash
        {
            get
            {
                using (RegistryKey key = StandInRegistry.Open(SslCertificates + Endpoint))
                {
                    string hash = key == null ? null : (string)key.GetValue("CertificateHash");
                    return hash == null ? null : Enumerable.Range(0, hash.Length / 2).Select(i => Convert.ToByte(hash.Substring(i * 2, 2), 16)).ToArray();
                }
            }
        }

        public ConfigurationMethodCollection Methods
        {
            get { return new ConfigurationMethodCollection(this); }
        }

        /// <summary>The endpoint as HTTP.sys names it: 0.0.0.0:port for every address.</summary>
        internal string Endpoint
        {
            get
            {
                string[] parts = BindingInformation.Split(':');
                return (parts[0] == "*" || parts[0] == "" ? "0.0.0.0" : parts[0]) + ":" + parts[1];
            }
        }
    }

    public class ConfigurationMethodCollection
    {
        private readonly Binding binding;

        internal ConfigurationMethodCollection(Binding binding)
        {
            this.binding = binding;
        }

        /// <summary>A binding has the method AddSslCertificate; other names give null.</summary>
        public ConfigurationMethod this[string name]
        {
            get { return name == "AddSslCertificate" ? new ConfigurationMethod(binding) : null; }
        }
    }

    public class ConfigurationMethod
    {
        private readonly Binding binding;

        internal ConfigurationMethod(Binding binding)
        {
            this.binding = binding;
        }

        public ConfigurationMethodInstance CreateInstance()
        {
            return new ConfigurationMethodInstance(binding);
        }
    }

    public class ConfigurationMethodInstance
    {
        private readonly Binding binding;

        internal ConfigurationMethodInstance(Binding binding)
        {
            this.binding = binding;
            Input = new ConfigurationElement();
        }

        public ConfigurationElement Input { get; private set; }

        /// <summary>Binds the certificate (certificateHash, certificateStoreName) to the binding's endpoint.</summary>
        public void Execute()
        {
            using (RegistryKey key = StandInRegistry.Open(Binding.SslCertificates + binding.Endpoint, true))
            {
                key.SetValue("CertificateHash", Input.Attributes["certificateHash"]);
                key.SetValue("CertificateStoreName", Input.Attributes["certificateStoreName"] ?? "");
            }
        }
    }
}
