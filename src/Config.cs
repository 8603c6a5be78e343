/*
 * Enums naming the computer role and whether the service is installed or removed.
 */
namespace PELSATOR {
    public class Config {

        public enum ConfigTypes {
            Client,
            Standalone,
            Server
        }

        public enum InstallationType {
            Install,
            Uninstall
        }

    }
}
