// Stand-in for Microsoft.Web.Administration (IIS is a host program and is not rebuilt; no package
// is served here). ServerManager reads the sites and their bindings from IIS's own configuration
// file, %windir%\system32\inetsrv\config\applicationHost.config, and CommitChanges writes the
// changed bindings back to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly string configFile = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "system32", "inetsrv", "config", "applicationHost.config");
        private XDocument document;
        private SiteCollection sites;

        public SiteCollection Sites
        {
            get
            {
                if (sites == null)
                {
                    document = XDocument.Load(configFile);
                    sites = new SiteCollection();
                    foreach (XElement site in document.Root.Element("system.applicationHost").Element("sites").Elements("site"))
                        sites.Add(new Site(site));
                }
                return sites;
            }
        }

        public void CommitChanges()
        {
            if (document != null)
                document.Save(configFile);
        }

        /// <summary>
        /// Releases nothing in this stub, unlike Microsoft.Web.Administration, whose ServerManager
        /// frees the configuration system it holds when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SiteCollection : List<Site>
    {
    }

    public class BindingCollection : List<Binding>
    {
    }

    public class Site
    {
        internal Site(XElement site)
        {
            Name = (string)site.Attribute("name");
            Bindings = new BindingCollection();
            XElement bindings = site.Element("bindings");
            if (bindings != null)
                foreach (XElement binding in bindings.Elements("binding"))
                    Bindings.Add(new Binding(binding));
        }

        public string Name { get; }
        public BindingCollection Bindings { get; }
    }

    public class Binding
    {
        private readonly XElement binding;

        internal Binding(XElement binding)
        {
            this.binding = binding;
        }

        public string Protocol
        {
            get { return (string)binding.Attribute("protocol"); }
        }

        public string BindingInformation
        {
            get { return (string)binding.Attribute("bindingInformation"); }
            set { binding.SetAttributeValue("bindingInformation", value); }
        }
    }
}
