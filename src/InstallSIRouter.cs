/*
 * Installs or removes the SmartInspectRouter Windows service, and all of the work runs from the
 * constructor. On install, it writes one .sic logging configuration per application name into the
 * application folder. For a server configuration it then runs SmartInspectRouter.exe /install,
 * grants the Users group rights on the service with subinacl, replaces the netsh firewall rule and
 * starts the service. On a server uninstall, it runs /uninstall and falls back to ServiceInstaller
 * when that did not run, then removes the firewall rule and SmartInspectRouter.xml. The steps
 * share one lazily created ServiceController in sc, which Dispose releases, and their combined
 * outcome is left in Success.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace PELSATOR
{
    /// <summary>
    /// Dispose the instance or create it in a using block, because sc holds a ServiceController
    /// once any start or stop has been attempted.
    /// </summary>
    public class InstallSIRouter : IDisposable
    {
        #region Declarations

        /// <summary>
        /// Used as the Windows service name for lookups, the ServiceController and the
        /// ServiceInstaller fallback. The subinacl and netsh argument strings spell the same name
        /// out literally, so a rename must change them as well.
        /// </summary>
        private const string serviceName = "SmartInspectRouter";

        /// <summary>
        /// Static, so every instance logs through whichever logger the most recent constructor call
        /// supplied.
        /// </summary>
        private static Logger logger { get; set; }

        /// <summary>
        /// Folder holding SmartInspectRouter.exe, the .sic files and SmartInspectRouter.xml.
        /// Several steps also make it the process current directory before starting a child
        /// process.
        /// </summary>
        private string appDirectory { get; set; }

        private string dataDir { get; set; }

        private enum StartStop
        {
            Start,
            Stop
        }

        private Config.InstallationType installType { get; set; }

        private bool uninstall { get; set; }
        
        /// <summary>
        /// Upper limit for WaitForStatus in startStopService; past it WaitForStatus throws, and
        /// startStopService catches that and returns false.
        /// </summary>
        private TimeSpan serviceTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Null until createServiceController first builds it, then reused for every later start or
        /// stop; it is never rebuilt while non-null.
        /// </summary>
        private ServiceController sc {get;set;}
        private Config.ConfigTypes configType { get; set; }
        /// <summary>
        /// Written only by the constructor; false means at least one step reported failure, and the
        /// log says which.
        /// </summary>
        public bool Success { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Constructing the object performs the install or uninstall immediately, so all arguments
        /// must be valid before the call, and Logger must be non-null because every step logs
        /// through it.
        /// </summary>
        public InstallSIRouter(Logger Logger, string AppFolder, string DataFolder, Config.ConfigTypes cfgType, Config.InstallationType InstallType)
        {
            logger = Logger;
            appDirectory = AppFolder;
            dataDir = DataFolder;
            configType = cfgType;
            installType = InstallType;
            // On a server install, Success also needs the service, ACL and firewall steps of
            // installService to succeed.
            if (installType == Config.InstallationType.Install)
            {
                //install
                Success = createSIConfigFiles();
                //install SIRouter
                if (cfgType == Config.ConfigTypes.Server)
                    Success = installService() && Success;

            }

            // Uninstall is acted on only for a server configuration; for client or standalone an
            // Uninstall leaves Success at its default of false, since nothing assigns it.
            if (configType == Config.ConfigTypes.Server)
                //uninstall
                if (installType == Config.InstallationType.Uninstall)
                    Success = unInstallService();
        }

        #endregion

        #region Methods


        /// <summary>
        /// Create the SI Config Files
        /// </summary>
        /// <returns></returns>
        private bool createSIConfigFile(string fileNameNoExt)
        {
            //Create SI config files (.sic) in the application directory
            //The contents of each file is something like this
            //AppName=MCSupport
            //Connections=file(append=true, filename="$logPath$\MCSupport.sil",
            //reconnect=true, reconnect.interval="20", async.enabled=true, async.clearondisconnect=true,
            //rotate=weekly, maxsize="5MB", maxparts=0)
            //DefaultLevel=Message
            //Enabled=True
            //Level=Debug
            //SessionDefaults.Color = 0x80FF80
            //Session.Main.Color = 0x80FF80
            bool cfgOk = true;


                

            // Returns false only when creating or writing the file throws; the exception is logged
            // here and not rethrown, so the caller can carry on with the other files.
            logger.Info(string.Format("Create SI Config file [{0}]", fileNameNoExt));

            //MC Service Config File
            try
            {
                // Named after the application, e.g. MCAdmin becomes MCAdmin.sic in appDirectory;
                // the false argument makes StreamWriter overwrite any existing file rather than
                // append.
                string cfgFile = Path.Combine(appDirectory, string.Format("{0}.sic", fileNameNoExt));
                using (StreamWriter sw = new StreamWriter(cfgFile, false))
                {
                    sw.WriteLine(string.Format("AppName = {0}",fileNameNoExt));
                    
                    //Normal MyCourts Files

                    if (configType == Config.ConfigTypes.Client)
                    {
                        // Client configurations log both to a weekly-rotated .sil file under
                        // $logPath$ and to the named pipe siMCRouter; server and standalone write
                        // the same file connection without the pipe.
                        sw.WriteLine(string.Format("Connections = file(append=true, filename=\"$logPath$\\{0}.sil\", reconnect=true, reconnect.interval=\"20\", async.enabled=true, async.clearondisconnect=true, rotate=weekly, maxsize=\"5MB\", maxparts=0)" +
                         ", pipe(pipename=\"siMCRouter\", reconnect=true, reconnect.interval=\"10\", async.enabled=true)",fileNameNoExt));
                    }
                    if (configType == Config.ConfigTypes.Server)
                    {
                        sw.WriteLine(string.Format("Connections = file(append=true, filename=\"$logPath$\\{0}.sil\", reconnect=true, reconnect.interval=\"20\", async.enabled=true, async.clearondisconnect=true, rotate=weekly, maxsize=\"5MB\", maxparts=0)",fileNameNoExt));
                    }
                    if (configType == Config.ConfigTypes.Standalone)
                    {
                        sw.WriteLine(string.Format("Connections = file(append=true, filename=\"$logPath$\\{0}.sil\", reconnect=true, reconnect.interval=\"20\", async.enabled=true, async.clearondisconnect=true, rotate=weekly, maxsize=\"5MB\", maxparts=0)",fileNameNoExt));
                    }
                    
                    // These three settings are written for every configuration type and every file
                    // name.
                    sw.WriteLine("DefaultLevel = Message");
                    sw.WriteLine("Enabled = True");
                    sw.WriteLine("Level = Debug");

                    //Override settings for files
                    //0xFF8080 - BLUE - D3,E5,ED
                    //0x80FF80 - GREEN - AF,E7,DF
                    //0xFFFF80 - YELLOW
                    //0x8080FF - RED - E7,A8,B3
                    //0x80FFFF - CYAN

                    switch (fileNameNoExt)
                    {
                        // Each listed name gets its own session colour. Names in siCfgFiles
                        // without a case, such as MCSupport and MyCourtsMaintenance, fall to the
                        // default, which writes the same value as MCManager.
                        case "MCAdmin": sw.WriteLine("SessionDefaults.Color = 0x80FF80");
                            sw.WriteLine("Session.Main.Color = 0x80FF80");
                            break;
                        case "MCManager":
                            sw.WriteLine("SessionDefaults.Color = 0xFFFF80");
                            sw.WriteLine("Session.Main.Color = 0xFFFF80");
                            break;
                        case "MCMService":
                            sw.WriteLine("SessionDefaults.Color = 0xC0C0C0");
                            sw.WriteLine("Session.Main.Color = 0xC0C0C0");
                            break;
                        case "MCService":
                            sw.WriteLine("SessionDefaults.Color = 0x80FFFF");
                            sw.WriteLine("Session.Main.Color = 0x80FFFF");
                            break;
                        case "MCWCFService":
                            sw.WriteLine("SessionDefaults.Color = 0x8080FF");
                            sw.WriteLine("Session.Main.Color = 0x8080FF");
                            break;
                        case "MyCourts":
                            sw.WriteLine("SessionDefaults.Color = 0xE4FD5B");
                            sw.WriteLine("Session.Main.Color = 0xE4FD5B");
                            break;
                        case "MyCourtsReports":
                            sw.WriteLine("SessionDefaults.Color = 0xE4FD5B");
                            sw.WriteLine("Session.Main.Color = 0xE4FD5B");
                            break;
                        default:
                            sw.WriteLine("SessionDefaults.Color = 0xFFFF80");
                            sw.WriteLine("Session.Main.Color = 0xFFFF80");
                            break;
                       
                           
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // The partly written file may remain on disk; only the return value signals the
                // failure.
                cfgOk = false;
                logger.Error(ex, @"Unable to create SI Config File.");
            }



            return cfgOk;
        }


        /// <summary>
        /// Create the SI Router Config Files
        /// </summary>
        /// <returns></returns>
        private bool createSIConfigFiles()
        {
            // createSIConfigFile catches its own errors, so every file is tried; this returns false
            // if any of them failed, or on an exception from the loop itself.
            bool cfgOk = true;
            try
            {

                // Seven application names, each giving one .sic file through createSIConfigFile,
                // so adding a name here adds a file.
                List<string> siCfgFiles = new List<string>()
                {
                    "MCAdmin",
                    "MCManager",
                    "MCSupport",
                    "MCWCFService",
                    "MyCourts",
                    "MyCourtsMaintenance",
                    "MyCourtsReports"
                };

                foreach (string siCfgFile in siCfgFiles)
                {
                    // A failed file does not stop the loop, so later names are still written.
                    if (!createSIConfigFile(siCfgFile)) cfgOk = false;
                }
               
            }
            catch (Exception ex)
            {
                cfgOk = false;
                logger.Error(ex, "Unable to create SI Config file.");
            }

            return cfgOk;
        }

        /// <summary>
        /// Install the SI Router as a service.
        /// </summary>
        /// <returns></returns>
        private bool installService()
        {
            bool success = false;
            bool installResult = false;
            logger.Info("Install {0}", serviceName);
            // Only a service named "SmartInspectRouter" counts as installed.
            bool serviceInstalled = checkIfServiceIsInstalled(serviceName);

            // When the service is absent, a controller is created and a stop attempted before the
            // installer runs. When it is already present, the installer is skipped and success
            // starts as true, so the ACL and firewall steps alone decide the result.
            if (!serviceInstalled)
            {
                installResult = true;
                if (sc == null)
                {
                    if (createServiceController(serviceName))
                        //need to stop it in case it is mid install.
                        startStopService(serviceName, StartStop.Stop);
                }

            }
            else
            {
                installResult = false;
                success = true;
            }


            if (installResult)
            {
                logger.Info("Install {0}", serviceName);
                // The current directory is process-wide, so this change stays in effect for the
                // rest of the process.
                Directory.SetCurrentDirectory(appDirectory);

                // Milliseconds given to WaitForExit below.
                int waitTime = 10000; //10sec

                try
                {
                    ProcessStartInfo procStartInfo = new ProcessStartInfo();

                    procStartInfo.FileName = Path.Combine(appDirectory, @"SmartInspectRouter.exe");
                    procStartInfo.Arguments = " /install";
                    logger.Info(string.Format(@"Arguments [{0}]", procStartInfo.Arguments));
                    // The child is created directly rather than through the shell, which
                    // redirecting its output and error streams requires.
                    procStartInfo.UseShellExecute = false;
                    procStartInfo.RedirectStandardOutput = true;
                    procStartInfo.RedirectStandardError = true;
                    procStartInfo.CreateNoWindow = true;
                    procStartInfo.Verb = "runas";

                    using (Process p = Process.Start(procStartInfo))
                    {
                        // Standard output is drained so a child that writes much is not blocked.
                        p.BeginOutputReadLine();

                        // Waits at most waitTime. success is set whether or not the installer
                        // finished and whatever it returned, and is then replaced by the service
                        // lookup below.
                        p.WaitForExit(waitTime);
                        success = true;
                        // ReadToEnd returns only when the child closes its error stream, so this
                        // line can wait past the ten seconds given above.
                        string errors = p.StandardError.ReadToEnd();
                        if (!string.IsNullOrEmpty(errors)) logger.Error(string.Format("StandardError message = {0}", errors));
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    logger.Error(ex, "Unable to install {0}", serviceName);
                }

                // The install counts only if the service list now contains the name.
                if (success)
                    success = checkIfServiceIsInstalled(serviceName);

            }



            
            // The ACL and firewall steps run whatever happened above, and the returned value is
            // true only if the install and both of them succeeded.
            success = GrantACL() && success;

            //create firewall ACLs
            success = createFirewallRules() && success;

            // Runs on every path, including when the service was already installed;
            // startStopService calls Start only when the status is Stopped, and its result does
            // not affect the return value.
            startStopService(serviceName, StartStop.Start);

            
            return success;
        }

        /// <summary>
        /// Searches the services returned by ServiceController.GetServices and stops at the first
        /// name match; the service's state is not looked at.
        /// </summary>
        private bool checkIfServiceIsInstalled(string ServiceName)
        {
            bool serviceInstalled = false;

            ServiceController[] servicesList = ServiceController.GetServices();
            for (int i = 0; i < servicesList.Length; i++)
            {
                // Service names are compared whole and, as Windows does, ignoring case.
                if (string.Equals(servicesList[i].ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
                {
                    serviceInstalled = true;
                }
                if (serviceInstalled) break;

            }

            logger.Info(string.Format("SmartInspectRouter installed = [{0}]", serviceInstalled));

            return serviceInstalled;
        }

        /// <summary>
        /// Gives the Users group TOP access on the service through subinacl. It returns true once
        /// the process has started, whatever its exit code, and false only when setting up or
        /// starting it throws.
        /// </summary>
        private bool GrantACL()
        {
            bool success = false;
            logger.Info("Grant ACL to {0}", serviceName);

            //command
            //subinacl /SERVICE SmartInspectRouter /GRANT=Users=TOP

            try
            {
                // The current directory is one of the places searched for the bare name
                // subinacl.exe when it is started without the shell.
                Directory.SetCurrentDirectory(appDirectory);

                ProcessStartInfo procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = "subinacl.exe";
                // The service name is written literally here rather than taken from serviceName.
                procStartInfo.Arguments = " /SERVICE SmartInspectRouter /GRANT=USERS=TOP";
                procStartInfo.UseShellExecute = false;
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.RedirectStandardError = true;
                procStartInfo.CreateNoWindow = true;

                procStartInfo.Verb = "runas";

                using (Process p = Process.Start(procStartInfo))
                {
                    p.BeginOutputReadLine();
                    // Waits up to 10000 ms; a process still running afterwards is left alone, and
                    // the stream read below may keep waiting for it.
                    p.WaitForExit(10000);
                    success = true;
                    string errors = p.StandardError.ReadToEnd();
                    if (!string.IsNullOrEmpty(errors)) logger.Error(string.Format("StandardError message = {0}", errors));
                }
            }
            catch (Exception ex)
            {
                success = false;
                logger.Error(ex, "Unable to grant ACL to SmartInspectRouter.");
            }


            return success;
        }


        /// <summary>
        /// The parameter hides the serviceName constant inside this method. sc is built only while
        /// it is null, so a later call with another name keeps the first controller. Returns false
        /// only when construction or Refresh throws.
        /// </summary>
        private bool createServiceController(string serviceName)
        {
            bool success = true;

            try
            {

                if (sc == null)
                {
                    logger.Info(string.Format("Instantiating ServiceController {0}",serviceName));

                    sc = new ServiceController(serviceName);
                    sc.Refresh();

                }

            }
            catch (Exception ex)
            {
                success = false;
                logger.Error(ex, "Unable to instatiate ServiceController [{0}]", serviceName);
            }

            logger.Info("Instantiating {0} returned {1}", serviceName, success);

            return success;
        }

        /// <summary>
        /// Moves the service toward the requested state through sc, creating sc first if needed.
        /// The serviceName constant, not the ServiceName argument, goes to createServiceController;
        /// the argument only appears in log messages.
        /// </summary>
        private bool startStopService(string ServiceName, StartStop startStop)
        {
            logger.Info("StartStopService start = {0}", startStop);
            bool success = true;

            if (sc == null)
                success = createServiceController(serviceName);

            try
            {
                if (success && startStop == StartStop.Start)
                {
                    logger.Info(@"Starting SmartInspectRouter");
                    if (sc != null)
                    {
                        // Start is issued only from Stopped. Any other status, such as Running or
                        // StartPending, counts as success without waiting.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, serviceTimeout);
                        }
                        success = true;
                    }
                    else
                    {
                        success = false;
                        logger.Error(string.Format("Unable to start {0}", ServiceName));

                    }
                }
                if (success && startStop == StartStop.Stop)
                {
                    logger.Info(@"Stopping SmartInspectRouter");
                    if (sc != null)
                    {
                        // Stop is issued for every status other than Stopped, then the call waits
                        // up to serviceTimeout for Stopped.
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, serviceTimeout);
                        }
                        success = true;
                    }
                    else
                    {
                        success = false;
                        logger.Error(string.Format("Unable to stop {0}", ServiceName));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from reading Status, from Start or Stop, or from a wait that timed
                // out ends up here and yields false.
                success = false;
                logger.Error(ex, "Unable to {0} the service.", startStop);
            }

            logger.Info("Start/Stop service returning {0}", success);
            return success;
        }

        /// <summary>
        /// Runs netsh with the given arguments, waiting at most 10 seconds. A process still running
        /// after that is killed.
        /// </summary>
        private bool createFirewallRule(string arguments)
        {
            // Becomes true whenever netsh started, even after a timeout kill or a non-zero exit;
            // only an exception leaves it false.
            bool success = false;

            logger.Info(string.Format("Creating Firewall rule [{0}]", arguments));

            try
            {
                Directory.SetCurrentDirectory(appDirectory);

                ProcessStartInfo procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = "netsh.exe";
                procStartInfo.Arguments = arguments;
                procStartInfo.UseShellExecute = false;
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.RedirectStandardError = true;
                procStartInfo.CreateNoWindow = true;
                procStartInfo.Verb = "runas";

                using (Process p = Process.Start(procStartInfo))
                {
                    p.BeginOutputReadLine();
                    p.WaitForExit(10000);
                    if (!p.HasExited)
                    {
                        logger.Error("WARNING: Unable to write firewall rule.");
                        // Kill ends the process so that reading standard error below can reach the
                        // end of the stream.
                        p.Kill();
                    }
                    success = true;
                    string errors = p.StandardError.ReadToEnd();
                    if (!string.IsNullOrEmpty(errors)) logger.Error(string.Format("StandardError message = {0}", errors));
                }
            }
            catch (Exception ex)
            {

                logger.Error(ex, "Unable to write firewall rule.");
            }


            return success;
        }



        /// <summary>
        /// Tries the executable's /uninstall, then falls back to ServiceInstaller when that did not
        /// run. It then removes the firewall rule and the XML file. The return value reflects only
        /// the /uninstall run.
        /// </summary>
        private bool unInstallService()
        {
            bool success = false;
            logger.Info("Un-Install SI Router");
            //first check that the service is installed.
            bool serviceInstalled = checkIfServiceIsInstalled(serviceName);

            int waitTime = 10000; //10sec
            //don't try if the SmartInspect router is not there
            bool unSuccess = false;
            // If the executable is missing, neither flag becomes true. The ServiceInstaller
            // fallback then runs when the service is registered, firewall removal is skipped, and
            // the method returns false.
            if (File.Exists( Path.Combine(appDirectory, "SmartInspectRouter.exe")))
            {
                try
                {
                    ProcessStartInfo procStartInfo = new ProcessStartInfo();

                    procStartInfo.FileName = Path.Combine(appDirectory, @"SmartInspectRouter.exe");
                    procStartInfo.Arguments = " /uninstall";
                    logger.Info(string.Format(@"Arguments [{0}]", procStartInfo.Arguments));
                    procStartInfo.UseShellExecute = false;
                    procStartInfo.RedirectStandardOutput = true;
                    procStartInfo.RedirectStandardError = true;
                    procStartInfo.CreateNoWindow = true;
                    procStartInfo.Verb = "runas";

                    using (Process p = Process.Start(procStartInfo))
                    {
                        p.BeginOutputReadLine();
                        p.WaitForExit(waitTime);
                        // Records that the uninstaller ran, which suppresses the fallback below;
                        // its exit code is not checked.
                        unSuccess = true;
                        success = true;
                        string errors = p.StandardError.ReadToEnd();
                        if (!string.IsNullOrEmpty(errors)) logger.Error(string.Format("StandardError message = {0}", errors));
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    logger.Error(ex, "Unable to un-install SmarterInspectRouter");
                }
            }

            //Sometimes the execution above fails but the service is installed. Ensure it is removed from Services & registry databases
            if (serviceInstalled && !unSuccess)
            {
                try
                {
                    ServiceInstaller siservice = new ServiceInstaller();

                    // InstallContext writes its log to UnInstall.log in that fixed folder; the
                    // null argument passes no command-line parameters.
                    InstallContext context = new InstallContext(Path.Combine(@"C:\MyCourts", "UnInstall.log"), null);
                    
                    siservice.Context = context;
                    siservice.ServiceName = serviceName;
                    // Removes the service registration by name; a failure is logged and leaves
                    // success unchanged.
                    siservice.Uninstall(null);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unable to remove service from registry.");
                }
            

            }

            // Runs only after a completed /uninstall run. Major version 5 uses the older netsh
            // firewall form, and any other version uses the advfirewall form.
            if (success)
            {
                //remove firewall rules
                logger.Info("Create firewall rules");
                try
                {
                    string fwapp = Path.Combine(appDirectory, "SmartInspectRouter.exe");
                    Version osversion = Environment.OSVersion.Version;
                    bool use2ksp = false;
                    if (osversion.Major == 5) use2ksp = true;
                    string siarguments = "";
                    if (use2ksp)
                    {

                        siarguments = string.Format("firewall delete allowedprogram \"{0}\"", fwapp);
                        createFirewallRule(siarguments);

                    }
                    else
                    {
                        siarguments = string.Format("advfirewall firewall delete rule name='SmartInspectRouter' program=\"{0}\"", fwapp);
                        createFirewallRule(siarguments);

                    }

                }
                catch (Exception ex)
                {

                    logger.Error(ex, "Unable to delete firwall exceptions for SmartInspectRouter");
                }
            }


            //Now delete the XML file in appfolder
            try
            {
                // Removed on every path through this method, whatever happened above.
                if (File.Exists(Path.Combine(appDirectory, "SmartInspectRouter.xml")))
                    File.Delete(Path.Combine(appDirectory, "SmartInspectRouter.xml"));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to deletee SmartInspectRouter.xml");
            }

            return success;
        }


        /// <summary>
        /// Create firewall rules so SI Router can run
        /// </summary>
        /// <returns></returns>
        private bool createFirewallRules()
        {
            // Each existing rule is deleted before the new one is added, so repeated installs
            // replace the rule rather than adding another. success is set once the calls return,
            // whatever each netsh run reported.
            bool success = false;
            logger.Info("Create firewall rules");
            try
            {

                //OS major version 5 (Windows 2000, XP, Server 2003) uses the older netsh firewall syntax

                string fwapp = Path.Combine(appDirectory, "SmartInspectRouter.exe");
                Version osversion = Environment.OSVersion.Version;
                bool use2ksp = false;
                if (osversion.Major == 5) use2ksp = true;
                string siarguments ="";
                if (use2ksp)
                {
                    siarguments = string.Format("firewall delete allowedprogram \"{0}\"", fwapp);
                    createFirewallRule(siarguments);

                    siarguments = string.Format("firewall add allowedprogram \"{0}\" 'SmartInspectRouter' ENABLE", fwapp);
                    createFirewallRule(siarguments);
                }
                else
                {
                    siarguments = string.Format("advfirewall firewall delete rule name='SmartInspectRouter' program=\"{0}\"", fwapp);
                    createFirewallRule(siarguments);

                    // The advfirewall rule allows outbound traffic for the executable, tied to the
                    // SmartInspectRouter service.
                    siarguments = string.Format("advfirewall firewall add rule name='SmartInspectRouter' dir=out action=allow program=\"{0}\" service=SmartInspectRouter enable=yes", fwapp);
                    createFirewallRule(siarguments);
                }
                success = true;


            }
            catch (Exception ex)
            {

                logger.Error(ex, "Unable to create firwall exceptions for SmartInspectRouter");
            }
            return success;
        }

        /// <summary>
        /// Modifies SmartInspectRouter.xml in the application directory
        /// Sets the <Connections></Connections> element
        /// </summary>
        /// <returns></returns>
        private bool setconfigfile()
        {
             // Stops the service before editing its XML file; nothing here restarts it.
             logger.Info("Set SI Config file.");
            startStopService(serviceName, StartStop.Stop);           

            bool success = false;
            string siConfigFile = Path.Combine(appDirectory, "SmartInspectRouter.xml");

            if (File.Exists(siConfigFile))
            {

                XDocument theXML = null;
                try
                {
                    // DTD processing is prohibited and no resolver is set, so loading the file
                    // reads no external entity or DTD.
                    XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(siConfigFile, readerSettings))
                        theXML = XDocument.Load(reader);
                    // The path is taken from the root: router, routes, route, connections. Only
                    // the first match is changed, and when none is found the file is left
                    // untouched while the method still returns true.
                    XElement element = theXML.XPathSelectElement(@"router/routes/route/connections");
                    if (element != null)
                    {
                        
                        //Write out file(filename="[appdir]\%appname%_%hostname%.sil", append="true")
                        string filename = Path.Combine(appDirectory,"%appname%_%hostname%.sil");
                        // For example, an appDirectory of D:\App gives
                        // file(filename="D:\App\%appname%_%hostname%.sil", append="true"); the
                        // percent tokens are written literally.
                        string elemValue = string.Format("file(filename=\"{0}\", append=\"true\")",filename);
                        element.SetValue(elemValue);
                        theXML.Save(siConfigFile);
                    }
               
                    success = true;

                }
                catch (Exception ex)
                {

               
                    logger.Error(ex, "Unable to update SmartInspectRouter.xml");
                }
            }
            else
            {
                logger.Error("SI Config file [{0}] does not exist.",siConfigFile);
 
               
            }

            return success;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The finalizer passes false, so sc is not touched from the finalizer thread.
        /// </summary>
        ~InstallSIRouter()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer no longer needs to run after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds no unmanaged resources. The service controller kept in sc is released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

            if (disposing)
            {
                // Releases the ServiceController built by createServiceController, if one was
                // made.
                if (sc != null) sc.Dispose();
            }

        }

        #endregion
    }

}
