/*
 * Checks the licence step against the evaluation record in the registry and the MCLicence.xml it
 * writes in the data folder. With no validated licence, the copy runs as an evaluation with 48
 * courts, and support holds only while the copy has been in use for fewer than 33 days.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PELSATOR.Tests
{
    public class LicenceCheckTests : Machine
    {
        /// <summary>
        /// Deleting this key or setting its FirstUseDate controls how many days the copy counts as
        /// in use.
        /// </summary>
        private const string evaluationKey = @"Software\Evaluation\4ee01198-399f-4322-881b-1a9947821378";

        private LicenceData check(out LicenceCheck licence)
        {
            // Runs the whole step, then reads back the licence file it left in the data folder.
            licence = new LicenceCheck("7.1.0.0", true, App, Data, Logger);
            using (XMLSerializer xml = new XMLSerializer())
                return xml.GetXMLData(Path.Combine(Data, "MCLicence.xml"));
        }

        [Fact]
        public void NewEvaluationWritesTheLicenceFileAndIsSupported()
        {
            // Passing false means no exception when the key is already absent, so a new evaluation
            // starts today either way.
            Registry.LocalMachine.DeleteSubKeyTree(evaluationKey, false);
            LicenceCheck licence;

            LicenceData data = check(out licence);

            Assert.Equal(0, licence.MCBRIDGELicenceCheckExitCode);
            Assert.True(licence.MCSupportvalid);
            Assert.True(licence.SupportVersionsMatches);
            // The installed date is the day, full month name and four-digit year, in the current
            // culture.
            Assert.Equal(string.Format("{0:d MMMM yyyy}", DateTime.Today), licence.MCInstalledDate);
            Assert.Equal(App, data.AppPath);
            Assert.Equal(Data, data.DataPath);
            Assert.Equal("7.1.0.0", data.VersionBeingInstalled);
            Assert.Equal(DateTime.Today, data.FirstInstallDate);
            Assert.Equal(0, data.DaysSinceInstalled);
            Assert.False(data.IsLicenced);
            Assert.Equal(48, data.LicencedCourtsTotal);
        }

        [Fact]
        public void ALicenceFileThatIsNotValidatedLeavesTheCopyUnlicensed()
        {
            Directory.CreateDirectory(Path.Combine(App, "bin"));
            // The licence file in bin is found and its path recorded, but no licence is granted:
            // IsLicenced and LicenceChecked stay false, and the court total stays 48.
            File.WriteAllText(Path.Combine(App, "bin", "MyCourts.lic"), "48|club|2026-01-01|N||7");
            LicenceCheck licence;

            LicenceData data = check(out licence);

            Assert.Equal(Path.Combine(App, @"bin\MyCourts.lic"), data.LicenceFile);
            Assert.False(data.IsLicenced);
            Assert.False(data.LicenceChecked);
            Assert.Equal(48, data.LicencedCourtsTotal);
        }

        [Theory]
        [InlineData(32, true)]
        [InlineData(33, false)]
        public void TheEvaluationIsSupportedForFewerThan33Days(int daysInUse, bool supported)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(evaluationKey))
                key.SetValue("FirstUseDate", DateTime.Today.AddDays(-daysInUse).ToString("yyyy-MM-dd"));
            LicenceCheck licence;

            LicenceData data = check(out licence);

            Assert.Equal(daysInUse, data.DaysSinceInstalled);
            Assert.Equal(supported, licence.MCSupportvalid);
            Assert.Equal(supported, data.CurrentSupportValid);
        }
    }
}
