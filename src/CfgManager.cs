/*
 * Overwrites one existing appSettings value in the configuration file of a given executable and
 * saves it.
 */
using System.Configuration;


namespace PELSATOR {
    class CfgManager {

        private void UpdateConfig(string fileName, string key, string value) {
            Configuration config = ConfigurationManager.OpenExeConfiguration(fileName);
            config.AppSettings.Settings[key].Value = value;
            config.Save();
        }
    }
}
