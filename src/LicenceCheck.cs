/*
 * Reads the installed licence file, combines it with a registry-held evaluation record, and writes
 * the outcome to MCLicence.xml, all from the LicenceCheck constructor. getLicenceData fills one
 * LicenceData from the '|' separated authentication data of the licence. It then derives
 * CurrentSupportValid and SupportVersionMatches from expiry, licensed major version and days since
 * first use. upDateXMLFile serialises that same object, and the constructor copies a few of its
 * fields into public members for the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

using System.Xml;
using System.Xml.Serialization;
using Infralution.Licensing.Forms;
using Microsoft.Win32;
using NLog;
using SmartAssembly.Attributes;

namespace PELSATOR
{
    public class LicenceCheck : IDisposable
    {
        #region Properties

        /// <summary>
        /// Static, so every instance logs through the logger most recently passed to a constructor.
        /// </summary>
        private static Logger logger { get; set; }
        private string VersionBeingInstalled { get; set; }
        private bool LoggingEnabled { get; set; }

        private string dataDirectory { get; set; }

        /// <summary>
        /// Result of the licence check.
        /// 0==licence data read
        /// 1==licence data could not be read
        /// </summary>
        public int MCBRIDGELicenceCheckExitCode = 0;
        public bool MCOldLicenceDetected = false;
        public bool SupportVersionsMatches = false;
        public bool MCSupportvalid = false;
        /// <summary>
        /// Filled from FirstInstallDate as the day, the full month name and a four-digit year, in
        /// the current culture.
        /// </summary>
        public string MCInstalledDate = "";
        /// <summary>
        /// The one record that this class reads into, derives values on and serialises.
        /// </summary>
        LicenceData licencedData = new LicenceData();
        #endregion




        /// <summary>
        /// AppDirectory and DataDirectory become the licence and XML paths as given. Logger must be
        /// non-null because it is used before any work starts.
        /// </summary>
        public LicenceCheck(string VersionBeingInstalled, bool CreateLogger, string AppDirectory, string DataDirectory, Logger Logger)
        {
            LoggingEnabled = CreateLogger;
            dataDirectory = DataDirectory;
            licencedData.VersionBeingInstalled = VersionBeingInstalled;

            licencedData.AppPath = AppDirectory;
            licencedData.DataPath = DataDirectory;

            logger = Logger;
            logger.Debug("Getting licence data");

            // Its result only selects the exit code; the XML write and the field copies run either
            // way.
            bool success = getLicenceData();
            //always overwrite the licence XML file as a fall back in the service
            upDateXMLFile();

            //these are copied from the current licence not the XML file
                MCOldLicenceDetected = licencedData.OldLicenceDetected;
                MCSupportvalid = licencedData.CurrentSupportValid;
                SupportVersionsMatches = licencedData.SupportVersionMatches;
                MCInstalledDate = string.Format("{0:d MMMM yyyy}", licencedData.FirstInstallDate);

                // success reflects the evaluation-data step at the end of getLicenceData, so 1
                // means that step failed.
                if (success) MCBRIDGELicenceCheckExitCode = 0; else MCBRIDGELicenceCheckExitCode = 1;
            logger.Debug("Licence check exit code = {0}", MCBRIDGELicenceCheckExitCode);
        }

        /// <summary>
        /// IA 32-bit is HKLM\SOFTWARE\[Wow6432Node\]MyCourts
        /// IA-64/3 64-bit is HKLM\SOFTWARE\MyCourts
        /// </summary>
        /// <returns></returns>
        private bool getDirectoriesFromRegistry()
        {
            bool success = false;

            try
            {
                // The WOW6432Node key is tried first, then the native key; the method returns
                // false when neither exists.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432NODE\Aquarius Communications\MyCourts");
                if (registryKey == null) registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Aquarius Communications\MyCourts");
                if (registryKey != null)
                {

                    //Check App path is properly slashed
                    string AppPath = "";
                    object value = registryKey.GetValue("AppDirectory");
                    if (value != null)
                    {
                        AppPath = value.ToString();
                        if (!AppPath.EndsWith(@"\")) AppPath += @"\";
                    }
                    // A missing AppDirectory value stores an empty path, and getLicenceData then
                    // skips the licence file.
                    licencedData.AppPath = AppPath;
                    

                    //Check Data Path is properly slashed
                    value = null;
                    value = registryKey.GetValue("DataDirectory");
                    // An empty DataDirectory value falls back to SharedDataDirectory; a missing
                    // DataDirectory value does not, and stores an empty path.
                    if (value != null && string.IsNullOrEmpty(value.ToString())) value = registryKey.GetValue(@"SharedDataDirectory");
                    string DataPath = "";
                    if (value != null)
                    {
                        DataPath = value.ToString();
                        // A trailing backslash is added so the path always names a folder, e.g.
                        // C:\Data becomes C:\Data\.
                        if (!DataPath.EndsWith(@"\")) DataPath += @"\";
                    }
                    licencedData.DataPath = DataPath;

                    success = true;

                }
                else success = false;
            }
            catch (Exception ex)
            {
                success = false;
                if (LoggingEnabled)
                    logger.Fatal(ex, "Unable to get paths: {0}");
            }

            return success;
        }

        private bool getLicenceData()
        {
            //Reads the licence file [AppPath]\bin\MyCourts.lic if present
            bool success = false;
            string licencePath = "";


            licencedData.IsLicenced = false;

            try
            {
                // An empty AppPath skips the file, leaving AuthenticatedLicence null and the
                // product treated as unlicensed below.
                if (!string.IsNullOrEmpty(licencedData.AppPath))
                {
                    licencePath = Path.Combine(licencedData.AppPath, @"bin\MyCourts.lic");

                    if (File.Exists(licencePath))
                    {
                        AuthenticatedLicenseProvider authenticatedLicenseProvider =
                new AuthenticatedLicenseProvider(Parameters,licencePath);
                        licencedData.AuthenticatedLicence = authenticatedLicenseProvider.GetLicense(true, true);
                        licencedData.LicenceFile = licencePath;

                    }

                }





                try
                {

                    if (licencedData.AuthenticatedLicence != null)
                    {
                        licencedData.LicenceChecked = true;
                        licencedData.IsLicenced = true;
                        // Field order: 0 court total, 1 club name checksum, 2 purchase date, 3 Y
                        // when the licence expires, 4 expiry date, and an optional 5 for the
                        // licensed major version.
                        string[] sLicenceData = licencedData.AuthenticatedLicence.AuthenticationData.Split(new[] { '|' });
                        int lbkingsCountLincenced = 8;
                        // int.TryParse writes 0 to its out argument when parsing fails, so an
                        // unparsable total is stored as 0.
                        int.TryParse(sLicenceData[0], out lbkingsCountLincenced);
                        licencedData.LicencedCourtsTotal = lbkingsCountLincenced;
                        licencedData.LicencedClubNameCheckSum = sLicenceData[1];
                        DateTime ldop = DateTime.UtcNow;
                        // DateTime.TryParse writes DateTime.MinValue on failure, so an unparsable
                        // date is stored as MinValue rather than the starting value.
                        DateTime.TryParse(sLicenceData[2], out ldop);
                        licencedData.DOP = ldop;
                        licencedData.DateOfPurchase = ldop;
                        if (sLicenceData[3] == "Y")
                            licencedData.LicenceExpires = true;
                        else
                            licencedData.LicenceExpires = false;
                        DateTime dtExpiry = DateTime.MinValue;
                        // An unparsable expiry leaves MinValue, which makes the expiry check near
                        // the end skip, so CurrentSupportValid stays false.
                        DateTime.TryParse(sLicenceData[4], out dtExpiry);
                        licencedData.LicenceExpiryDate = dtExpiry;



                        if (sLicenceData.Length < 6) //no licenced major version in the licence
                        {
                            licencedData.VersionLicenced = 0;
                        }
                        else
                        {
                            int version = 0;
                            int.TryParse(sLicenceData[5], out version);
                            licencedData.VersionLicenced = version;
                        }

                        //Check Versions install =  n.0.0.0 must match licenced = n.0.0.0
                        //Fall back is if n.0.0.0 ==0.0.0.0 allow install of any version
                        if (licencedData.VersionLicenced == 0)
                            licencedData.SupportVersionMatches = true;
                        else
                        {
                            if (licencedData.VersionBeingInstalled != null)
                            {
                                Version licencedVer = new Version(string.Format("{0}.0.0.0", licencedData.VersionLicenced));
                                

                                // A malformed VersionBeingInstalled makes new Version throw, which
                                // the catch just below logs.
                                if (licencedVer.Major == new Version(licencedData.VersionBeingInstalled).Major)
                                    licencedData.SupportVersionMatches = true;
                                else
                                    licencedData.SupportVersionMatches = false;
                            }
                            else
                                licencedData.SupportVersionMatches = true;
                        }


                    }
                    else
                    {
                        licencedData.IsLicenced = false;
                        licencedData.LicencedCourtsTotal = 48;
                    }
                }//try sub routine
                catch (Exception ex)
                {
                    success = false; 
                    logger.Error(ex, "Getting licence data failed.");

                }
            }
            catch (Exception ex)
            {
                success = false;
                logger.Error(ex, "Initialization failed.");
            }


            //Evaluation data is used if the product is not licensed
            
                try
                {
                    //Gets the individual date of installation & days since licence
                    RegistryEvaluationMonitor whenFirstused = new RegistryEvaluationMonitor("4ee01198-399f-4322-881b-1a9947821378", false, false);

                    // The method's final result comes from this block: true when the evaluation
                    // data was read, false when it threw.
                    if (whenFirstused != null)
                    {
                        licencedData.DaysSinceInstalled = whenFirstused.DaysInUse;
                        licencedData.FirstInstallDate = whenFirstused.FirstUseDate;
                        success = true;
                    }
                    else
                        licencedData.IsLicenced = false;
                }
                catch (Exception ex)
                {
                    success = false;
                    logger.Error(ex, "Registry Evaluation Monitor failed.");

                }
            

            
            if (!licencedData.IsLicenced)
            {
                // Unlicensed installs count as supported for their first 32 days: 32 days in use
                // passes and 33 fails.
                if (licencedData.DaysSinceInstalled < 33)
                {
                    licencedData.CurrentSupportValid = true;
                    licencedData.SupportVersionMatches = true;
                }
                else
                    licencedData.CurrentSupportValid = false;
            }
            // With a parsed expiry, support is valid only while the expiry is later than today; an
            // expiry equal to today is already invalid.
            if (licencedData.IsLicenced && licencedData.LicenceExpiryDate > DateTime.MinValue)
            {
                if (licencedData.LicenceExpiryDate > DateTime.Today)
                    licencedData.CurrentSupportValid = true;
                else
                    licencedData.CurrentSupportValid = false;
            }


           


            return success;
        }

        /// <summary>
        /// Writes all of licencedData except the XmlIgnore licence object to MCLicence.xml,
        /// creating the folder if needed; errors are logged and not thrown.
        /// </summary>
        private void upDateXMLFile()
        {
            //update XML file
            string licenceXMLFile = "";
            if (!string.IsNullOrEmpty(licencedData.DataPath))
                licenceXMLFile = Path.Combine(licencedData.DataPath, "MCLicence.xml");
            else
                licenceXMLFile = @"C:\MyCourts\MCLicence.xml";
            try
            {
                System.IO.FileInfo t = new System.IO.FileInfo(licenceXMLFile);
                if (!Directory.Exists(t.DirectoryName))
                    Directory.CreateDirectory(t.DirectoryName);

                System.Xml.Serialization.XmlSerializer writer =
    new System.Xml.Serialization.XmlSerializer(licencedData.GetType());

                // XmlWriter.Create replaces any existing file at that path.
                using (XmlWriter myWriter = XmlWriter.Create(licenceXMLFile))
                {

                    writer.Serialize(myWriter, licencedData);
                }


            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to serialize data.");
            }

        }



        #region Dispose

        ~LicenceCheck()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds nothing to release; the method only completes the dispose pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

            if (disposing)
            {
            }

        }

        #endregion


        /// <summary>
        /// Handed as it stands to AuthenticatedLicenseProvider in getLicenceData, together with the
        /// licence file path.
        /// </summary>
        public static string Parameters =
          "<AuthenticatedLicenseParameters>\r\n" +
"\t  <EncryptedLicenseParameters>\r\n" +
"\t    <ProductName>MyCourts</ProductName>\r\n" +
"\t    <RSAKeyValue>\r\n" +
"\t      <Modulus>09NPNq3qej6KEAWNzp/7FoZajr0Z44kVdxo4hsNiKZHeOIVx0PelsaTor+EZeVWIu3oMuFUzVDU4KrmdnbTvGa+Pi9G4FLqJJ04Wmb20NHX/zkURyQua/srvs/ZZGrf0bBxX4WOmIG8Yj3Y8puFJdNZq4S5nfNK02gtslIFbCyFfXK0E=</Modulus>\r\n" +
"\t      <Exponent>AQAB</Exponent>\r\n" +
"\t    </RSAKeyValue>\r\n" +
"\t    <DesignSignature>ap0CO91AvttoVkcyZhkWIzZ2xsSCkLJB4ZX4Nm86ilUghoyg6WfQMF4QO8NjBJkhFaLQXT2K5YBBpAvKGkibzJiaBvOrX2+H5LW4dd3dlXrVStYDQBghN4U3MktXVqV646htA9Gw69Yq22P22DMCNQQJB1tUCCbqim8aVr30mmc=</DesignSignature>\r\n" +
"\t    <RuntimeSignature>qiaZtsrPdl6UDaGu06p7wZQYLYQwyVlk2J0qdZiN1J3ySsE/DFltmidXWdmx3ws3QLM9Rmxh6o2bqUa0lo9liXN8eojy3hawnGXnTc/Tf1TjgbMfG7se8lK5/iu1Ecu4qDcV9UL8Fk8BeJMr/RSWus4tbPNCG5x2TXXrem+x6ww=</RuntimeSignature>\r\n" +
"\t    <KeyStrength>7</KeyStrength>\r\n" +
"\t    <ChecksumProductInfo>True</ChecksumProductInfo>\r\n" +
"\t    <ShortSerialNo>False</ShortSerialNo>\r\n" +
"\t  </EncryptedLicenseParameters>\r\n" +
"\t  <BlockTerminalServices>True</BlockTerminalServices>\r\n" +
"\t  <DisableExpiredLicenses>False</DisableExpiredLicenses>\r\n" +
"\t  <AuthenticationServerURL>http://licensing.example/authentication\\AuthenticationService.asmx</AuthenticationServerURL>\r\n" +
"\t  <ServerRSAKeyValue>\r\n" +
"\t    <Modulus>pNjvzDF0xQmMXl2zXVyAwoaOBMtkiz1ii2+hLmr1NOTispEetaN3N9Zp9Z2adNeEgh64DhFDGzBUUCKbSdGPUUWBGfX7+Sjcux5uY66n4re1gDNoGs3RsC8ITtwhEouzBz0qHU7gZPbfqp/dOzbCDLtdnmu38RsDrgUtOELeR7M=</Modulus>\r\n" +
"\t    <Exponent>AQAB</Exponent>\r\n" +
"\t  </ServerRSAKeyValue>\r\n" +
"\t</AuthenticatedLicenseParameters>";
    
    }

    /// <summary>
    /// Record filled by LicenceCheck and written by XmlSerializer, which uses its implicit public
    /// parameterless constructor and its public settable properties.
    /// </summary>
    [Serializable]
    [Guid("425c36a6-df37-4564-bf40-c1b766a5faf4")]
    [DoNotObfuscate]
    public class LicenceData
    {
        /// <summary>
        /// Left out of the XML; only the values parsed from it are written.
        /// </summary>
        [XmlIgnore]
        public AuthenticatedLicense AuthenticatedLicence { get; set; }
        public string AppPath { get; set; }
        public bool CurrentSupportValid { get; set; }
        public string DataPath { get; set; }
        /// <summary>
        /// DateOfPurchase and DOP are both set from the same parsed purchase date.
        /// </summary>
        public DateTime DateOfPurchase { get; set; }
        /// <summary>
        /// Filled from the evaluation monitor; getLicenceData compares it with 33 for unlicensed
        /// installs.
        /// </summary>
        public int DaysSinceInstalled { get; set; }
        public DateTime DOP { get; set; }
        public DateTime FirstInstallDate { get; set; }
        public bool IsLicenced { get; set; }
        public bool LicenceExpires { get; set; }
        public string LicenceFile { get; set; }
        public bool LicenceChecked { get; set; }
        public DateTime LicenceExpiryDate { get; set; }
        public string LicencedClubNameCheckSum { get; set; }
        public int LicencedCourtsTotal { get; set; }
        public bool OldLicenceDetected { get; set; }
        public bool SupportVersionMatches { get; set; }
        /// <summary>
        /// 0 means the licence names no major version, which allows any version to be installed.
        /// </summary>
        public int VersionLicenced { get; set; }
        public string VersionBeingInstalled { get; set; }

    }

}
