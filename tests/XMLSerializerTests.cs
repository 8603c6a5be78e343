/*
 * Checks that GetXMLData creates a missing licence file with default values, and that values saved
 * with SaveXMLData are read back.
 */
using System;
using System.IO;
using Xunit;

namespace PELSATOR.Tests
{
    public class XMLSerializerTests : Machine
    {
        [Fact]
        public void AMissingFileIsCreatedWithDefaultsAndSavedValuesAreReadBack()
        {
            string file = Path.Combine(Data, "MCLicence.xml");
            using (XMLSerializer xml = new XMLSerializer())
            {
                LicenceData created = xml.GetXMLData(file);

                Assert.True(File.Exists(file));
                Assert.Equal(0, created.LicencedCourtsTotal);
                Assert.False(created.IsLicenced);

                created.LicencedCourtsTotal = 12;
                created.FirstInstallDate = new DateTime(2026, 3, 4);
                created.AppPath = App;
                Assert.True(xml.SaveXMLData(file, created));

                // A second read of the same file returns the saved values, not the defaults of the
                // first read.
                LicenceData read = xml.GetXMLData(file);
                Assert.Equal(12, read.LicencedCourtsTotal);
                Assert.Equal(new DateTime(2026, 3, 4), read.FirstInstallDate);
                Assert.Equal(App, read.AppPath);
            }
        }
    }
}
