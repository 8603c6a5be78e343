/*
 * Drives the install library from the command line. It checks the five arguments, sends all log
 * levels to the console, then runs each step in turn and prints what the step reports. For
 * Install, the licence check runs first, so the MCLicence.xml it writes in the data folder can be
 * read back at once, and the two services come last. Uninstall only removes the two services, in
 * the reverse order. The exit code is 2 for a wrong argument count and 0 otherwise, whatever the
 * steps report.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;
using PELSATOR;

namespace Example
{
    /// <summary>
    /// The installer's part: runs the install steps in the order an installer does, logging to the console.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly five arguments are required; with any other count nothing is logged or
            // changed, and only the usage line is printed.
            if (args.Length != 5)
            {
                Console.WriteLine("usage: Example.exe Install|Uninstall Client|Standalone|Server AppFolder DataFolder Version");
                return 2;
            }
            LoggingConfiguration logging = new LoggingConfiguration();
            logging.AddRuleForAllLevels(new ConsoleTarget("console"));
            LogManager.Configuration = logging;
            Logger logger = LogManager.GetLogger("Installer");

            // Enum.Parse ignores case here, so "install" works too; a name that matches no member
            // throws ArgumentException and ends the program before any step runs.
            Config.InstallationType type = (Config.InstallationType)Enum.Parse(typeof(Config.InstallationType), args[0], true);
            Config.ConfigTypes role = (Config.ConfigTypes)Enum.Parse(typeof(Config.ConfigTypes), args[1], true);
            string appFolder = Path.GetFullPath(args[2]);
            string dataFolder = Path.GetFullPath(args[3]);
            bool is64Bit = Environment.Is64BitOperatingSystem;

            // Any type other than Install takes the uninstall branch.
            if (type == Config.InstallationType.Install)
            {
                using (LicenceCheck licence = new LicenceCheck(args[4], true, appFolder, dataFolder, logger))
                    Console.WriteLine("LicenceCheck: exit code {0}, support valid {1}, first installed {2}", licence.MCBRIDGELicenceCheckExitCode, licence.MCSupportvalid, licence.MCInstalledDate);
                using (XMLSerializer xml = new XMLSerializer())
                    Console.WriteLine("MCLicence.xml: courts {0}", xml.GetXMLData(Path.Combine(dataFolder, "MCLicence.xml")).LicencedCourtsTotal);
                using (SetPermissions permissions = new SetPermissions(appFolder, is64Bit, logger))
                    Console.WriteLine("SetPermissions: Success {0}", permissions.Success);
                using (SetupWebSite webSite = new SetupWebSite(appFolder, is64Bit, logger))
                    Console.WriteLine("SetupWebSite: Success {0}", webSite.Success);
                using (InstallSIRouter router = new InstallSIRouter(logger, appFolder, dataFolder, role, type))
                    Console.WriteLine("InstallSIRouter: Success {0}", router.Success);
                using (InstallMCService service = new InstallMCService(logger, appFolder, dataFolder, role, type))
                    Console.WriteLine("InstallMCService: Success {0}", service.Success);
            }
            else
            {
                // MCService is removed before the router, the reverse of the install order.
                using (InstallMCService service = new InstallMCService(logger, appFolder, dataFolder, role, type))
                    Console.WriteLine("InstallMCService: Success {0}", service.Success);
                using (InstallSIRouter router = new InstallSIRouter(logger, appFolder, dataFolder, role, type))
                    Console.WriteLine("InstallSIRouter: Success {0}", router.Success);
            }
            // Flushes and closes the console target before the process exits.
            LogManager.Shutdown();
            return 0;
        }
    }
}
