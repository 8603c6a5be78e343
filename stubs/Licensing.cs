// Stand-in for Infralution.Licensing.Forms (the licensing library; no package is served here).
// The licence provider validates nothing and always refuses, so a copy is never licensed here.
// The evaluation monitor records the day of first use in the registry and counts the days since.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Infralution.Licensing.Forms
{
    public class AuthenticatedLicense
    {
        public string AuthenticationData { get; }
    }

    public class AuthenticatedLicenseProvider
    {
        public AuthenticatedLicenseProvider(string parameters, string licenceFile)
        {
        }

        /// <summary>
        /// Always refuses: no licence file, setting or argument gives a licence.
        /// </summary>
        public AuthenticatedLicense GetLicense(bool option1, bool option2)
        {
            return null;
        }
    }

    public class RegistryEvaluationMonitor
    {
        private const string dateFormat = "yyyy-MM-dd";

        public DateTime FirstUseDate { get; }

        public int DaysInUse
        {
            get { return (DateTime.Today - FirstUseDate).Days; }
        }

        /// <summary>
        /// The first time a product id is seen, today is recorded as its first use; the record is
        /// never reset or moved later.
        /// </summary>
        public RegistryEvaluationMonitor(string productId, bool option1, bool option2)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Evaluation\" + productId))
            {
                string firstUse = key.GetValue("FirstUseDate") as string;
                if (firstUse == null)
                {
                    firstUse = DateTime.Today.ToString(dateFormat, CultureInfo.InvariantCulture);
                    key.SetValue("FirstUseDate", firstUse);
                }
                FirstUseDate = DateTime.ParseExact(firstUse, dateFormat, CultureInfo.InvariantCulture);
            }
        }
    }
}
