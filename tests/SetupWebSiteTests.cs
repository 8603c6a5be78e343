/*
 * Checks that the web site step rewrites the site bindings in the applicationHost.config under the
 * test's windir. The MyCourts site must end up on ports 80 and 434, and the other sites are moved
 * off those ports.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PELSATOR.Tests
{
    public class SetupWebSiteTests : Machine
    {
        private string configFile
        {
            get { return Path.Combine(Windir, "system32", "inetsrv", "config", "applicationHost.config"); }
        }

        /// <summary>
        /// Builds a site element from "protocol/bindingInformation" strings, the same form that
        /// bindings returns.
        /// </summary>
        private static XElement site(string name, params string[] bindings)
        {
            return new XElement("site", new XAttribute("name", name), new XElement("bindings",
                bindings.Select(b => new XElement("binding", new XAttribute("protocol", b.Split('/')[0]), new XAttribute("bindingInformation", b.Split('/')[1])))));
        }

        private string[] bindings(string name)
        {
            return XDocument.Load(configFile).Descendants("site").Single(s => (string)s.Attribute("name") == name)
                .Descendants("binding").Select(b => (string)b.Attribute("protocol") + "/" + (string)b.Attribute("bindingInformation")).ToArray();
        }

        [Fact]
        public void BindingsMoveSoTheProductSiteOwnsPorts80And434()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configFile));
            new XDocument(new XElement("configuration", new XElement("system.applicationHost", new XElement("sites",
                site("Default Web Site", "http/*:80:", "https/*:443:"),
                site("MyCourts", "http/*:8000:", "https/*:4430:"),
                site("Shop", "http/*:80:shop.example", "https/*:434:", "http/*:9000:"))))).Save(configFile);

            Assert.True(new SetupWebSite(App, true, Logger).Success);

            // Default Web Site moves from 80 to 8080 and from 443 to 8434.
            Assert.Equal(new[] { "http/*:8080:", "https/*:8434:" }, bindings("Default Web Site"));
            Assert.Equal(new[] { "http/*:80:", "https/*:434:" }, bindings("MyCourts"));
            // Shop's 80 becomes 81 with its host name kept, and 434 becomes 435; 9000 clashes with
            // nothing and is left as it is.
            Assert.Equal(new[] { "http/*:81:shop.example", "https/*:435:", "http/*:9000:" }, bindings("Shop"));
        }

        [Fact]
        public void AMissingConfigurationFails()
        {
            // No configuration file is written here, so the step reports failure instead of
            // throwing.
            Assert.False(new SetupWebSite(App, true, Logger).Success);
        }
    }
}
