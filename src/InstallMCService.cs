/*
 * Installs or uninstalls the MCService Windows service from a constructor that does all the work
 * and reports the outcome in Success. Installing writes a logging settings file, stops a service
 * that is already present, and otherwise runs MCService.exe -i and then subinacl.exe, sc.exe
 * failure settings, netsh firewall rules and edits to MCService.exe.config, each step running only
 * while processSuccess is still true. Uninstalling stops the service and runs MCService.exe -u,
 * falling back to ServiceInstaller. One ServiceController is created lazily, shared by the stop
 * and start logic, and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.XPath;
using NLog;
using System.Configuration;

namespace PELSATOR {
    /// <summary>
    /// Disposable because of the lazily created ServiceController; all installation work has
    /// already run by the time the constructor returns.
    /// </summary>
    public class InstallMCService: IDisposable {
        /// <summary>
        /// Selects the branch taken in startStopService.
        /// </summary>
        private enum StartStop { Start, Stop }

        /// <summary>
        /// Null until createServiceController succeeds; startStopService checks and reuses it.
        /// </summary>
        private ServiceController sc;
        /// <summary>
        /// Upper bound for WaitForStatus; exceeding it throws, which startStopService catches and
        /// reports as false.
        /// </summary>
        private TimeSpan serviceTimeout = TimeSpan.FromSeconds(15);
        private const string serviceName = "MCService";
        /// <summary>
        /// Static, so it is shared by every instance and replaced by each constructor call.
        /// </summary>
        private static Logger logger { get; set; }
        /// <summary>
        /// Install sets this from installMCService's result; uninstall sets it at the end of
        /// uninstallService, and it keeps its default false when no MCService is found.
        /// </summary>
        public Boolean Success { get; set; }
        private Boolean mcServiceInstalled { get; set; }
        /// <summary>
        /// True unless the installed-services list already contains MCService.
        /// </summary>
        private Boolean isNewMCServiceInstallation { get; set; }
        private String appDirectory { get; set; }
        private Boolean install { get; set; }
        private Config.InstallationType instType { get; set; }
        private Config.ConfigTypes configType { get; set; }
        private String dataDirectory { get; set; }



        /// <summary>
        /// The install or uninstall happens inside the constructor, so callers read Success right
        /// after construction.
        /// </summary>
        public InstallMCService(Logger Logger, String AppDirectory, String DataDirectory, Config.ConfigTypes cfgType, Config.InstallationType IType) {
            logger = Logger;
            appDirectory = AppDirectory;
            dataDirectory = DataDirectory;
            configType = cfgType;
            instType = IType;
            logger.Info("InstallMCService");
            // The two checks are exclusive because InstallationType has only Install and
            // Uninstall.
            if (instType == Config.InstallationType.Install) Success = installMCService();
            if (instType == Config.InstallationType.Uninstall) uninstallService();
        }

        #region Install MCService
        /// <summary>
        /// Returns true only if MCService.exe -i was launched and every later step completed
        /// without an exception. When the service already exists, it is stopped, processSuccess
        /// stays false, and the ACL, failure-action, firewall and config steps are all skipped, so
        /// the result is false.
        /// </summary>
        private Boolean installMCService() {
            Boolean processSuccess = false;
            isNewMCServiceInstallation = true;

            // Its boolean result is not consulted; a write failure is only logged and installation
            // continues.
            createSIConfigFile();

            Boolean mcServiceInstalled = checkIfServiceIsInstalled();
            logger.Info(String.Format("MCService installed = [{0}]", mcServiceInstalled));
            if (mcServiceInstalled) {
                isNewMCServiceInstallation = false;
                // The result of the stop is not checked.
                startStopService(serviceName, StartStop.Stop);
            }
            //Install MCService if not already installed.
            if (isNewMCServiceInstallation) {
                logger.Info("Install MCService");
                // The current directory is set before each launch, so bare file names such as
                // subinacl.exe can be found in appDirectory by the process search.
                Directory.SetCurrentDirectory(appDirectory);
                // 10000 ms is ten seconds; unlike the later steps, this child is not killed if it
                // is still running.
                int timeout = 10000;
                Process process = null;

                try {
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.FileName = Path.Combine(appDirectory, "MCService.exe");
                    processInfo.Arguments = " -i";
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardOutput = true;
                    processInfo.RedirectStandardError = true;
                    processInfo.CreateNoWindow = true;
                    processInfo.Verb = "runas";
                    process = Process.Start(processInfo);
                    // Standard output is drained so a child that writes much is not blocked.
                    process.BeginOutputReadLine();
                    // WaitForExit returns false on timeout, and that value is ignored here.
                    process.WaitForExit(timeout);

                    //read error messages
                    string errors = process.StandardError.ReadToEnd();
                    // Error output is only logged and does not change the result.
                    if (!String.IsNullOrEmpty(errors)) logger.Error("StandardError message = {0}", errors);

                    // Success means the process started without an exception; its exit code is not
                    // examined.
                    processSuccess = true;
                }
                catch (Exception ex) {
                    processSuccess = false;
                    logger.Error(ex, "Unable to install MCService.");
                }
                finally {
                    // Close releases the Process object's resources without ending the child.
                    if (process != null) process.Close();
                }
            }

            //Grant MCService ACL to read PC settings
            if (processSuccess) {
                logger.Info("Grant ACL to MCService");
                try {
                    Directory.SetCurrentDirectory(appDirectory);
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.FileName = "subinacl.exe";
                    // The grant is applied to the USERS group with the access value exactly as
                    // written.
                    processInfo.Arguments = " /SERVICE MCService /GRANT=USERS=TOP";
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardOutput = true;
                    processInfo.RedirectStandardError = true;
                    processInfo.CreateNoWindow = true;
                    processInfo.Verb = "runas";
                    // The using block disposes the Process even when Kill or ReadToEnd throws.
                    using (Process process = Process.Start(processInfo)) {
                        process.BeginOutputReadLine();
                        process.WaitForExit(10000);
                        // A process still running after 10 seconds is killed.
                        if (!process.HasExited) {
                            logger.Warn("WARNING: Unable to grant users permissions.");
                            process.Kill();
                        }
                        // Success is set even after a kill, so only a thrown exception stops the
                        // following steps.
                        processSuccess = true;

                        //read error messages
                        string errors = process.StandardError.ReadToEnd();
                        if (!String.IsNullOrEmpty(errors)) logger.Error("StandardError message = {0}", errors);
                    }
                }
                catch (Exception ex) {
                    processSuccess = false;
                    logger.Error(ex, "Unable to grant ACL to MCService.");
                }
            }


            if (processSuccess) {
                logger.Info("Set Service Failure actions");
                try {
                    Directory.SetCurrentDirectory(appDirectory);
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.FileName = "sc.exe";
                    // With sc.exe syntax, reset is in seconds and delays in milliseconds: the
                    // failure count resets after 86400 s (one day), and the first two failures
                    // each restart the service after 60000 ms (one minute).
                    processInfo.Arguments = " failure mcservice reset=86400 actions=restart/60000/restart/60000//";
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardOutput = true;
                    processInfo.RedirectStandardError = true;
                    processInfo.CreateNoWindow = true;
                    processInfo.Verb = "runas";
                    using (Process process = Process.Start(processInfo)) {
                        process.BeginOutputReadLine();
                        process.WaitForExit(10000);
                        if (!process.HasExited) {
                            logger.Warn("WARNING: Unable to set service failure actions.");
                            process.Kill();
                        }
                        // As with the ACL step, a timed-out and killed sc.exe still leaves
                        // processSuccess true.
                        processSuccess = true;

                        //read error messages
                        string errors = process.StandardError.ReadToEnd();
                        if (!String.IsNullOrEmpty(errors)) logger.Error("StandardError message = {0}", errors);
                    }
                }
                catch (Exception ex) {
                    processSuccess = false;
                    logger.Error(ex, "Unable to set service failure actions.");
                }
            }


            // The results of createFirewallRule are ignored, so this block never changes
            // processSuccess.
            if (processSuccess) {
                logger.Info("Create firewall rules");
                // Full executable path used in the program= filter and the older allowedprogram
                // commands.
                string appName = Path.Combine(appDirectory, "MCService.exe");
                //Get windows version information
                Version vs = Environment.OSVersion.Version;
                Boolean XP = false;
                // Major version 5 covers Windows 2000, XP and Server 2003, which provide only the
                // older netsh firewall context; newer versions take the advfirewall branch.
                if (vs.Major == 5) XP = true;

                string arguments = "";
                if (XP) {
                    // Deleting before adding leaves one allowed-program entry even when the
                    // install is repeated.
                    arguments = string.Format(@"firewall delete allowedprogram ""{0}""", appName);
                    createFirewallRule(arguments);
                    arguments = string.Format(@"firewall add allowedprogram ""{0}"" 'MCService' ENABLE", appName);
                    createFirewallRule(arguments);
                }
                else {
                    // Any old program-based rule and the In and Out rules are deleted first so
                    // repeated installs do not pile up duplicates. Failures of the individual netsh
                    // calls do not change processSuccess.
                    arguments = string.Format("advfirewall firewall delete rule name=\"MCService\" program=\"{0}\"", appName);
                    createFirewallRule(arguments);
                    arguments = "advfirewall firewall delete rule name=\"MCService Out\"";
                    createFirewallRule(arguments);
                    arguments = "advfirewall firewall delete rule name=\"MCService In\"";
                    createFirewallRule(arguments);
                    // The rules are tied to the service name rather than to the program path, so
                    // they still match if the executable moves.
                    arguments = "advfirewall firewall add rule name=\"MCService Out\" dir=out action=allow service=MCService";
                    createFirewallRule(arguments);
                    arguments = "advfirewall firewall add rule name=\"MCService In\" dir=in action=allow service=MCService";
                    createFirewallRule(arguments);
                }
            }

            //Populate storage folder path, application directory, and computer role.
            if (processSuccess) {
                logger.Info("Populate cfg file settings.");
                try {
                    // OpenExeConfiguration with an executable path edits that executable's own
                    // .config file, here MCService.exe.config in appDirectory.
                    string cfgName = Path.Combine(appDirectory, "MCService.exe");
                    Configuration config = ConfigurationManager.OpenExeConfiguration(cfgName);
                    KeyValueConfigurationCollection settings = config.AppSettings.Settings;
                    // Add an Application Setting.
                    Dictionary<String, String> list = new Dictionary<String, String>();
                    list.Add("DBPath", dataDirectory);
                    list.Add("AppDirectory", appDirectory);
                    // Only Standalone maps to "Standalone"; both Client and Server are written as
                    // "Server", so configType Client gives ComputerRole=Server.
                    String compRole = "Server";
                    if (configType == Config.ConfigTypes.Standalone) compRole = "Standalone";
                    list.Add("ComputerRole", compRole);

                    foreach (var setting in list) {
                        // Existing keys are overwritten and missing ones added, so running the
                        // step twice leaves one entry per key.
                        if (settings.AllKeys.Contains(setting.Key))
                            config.AppSettings.Settings[setting.Key].Value = setting.Value;
                        else
                            settings.Add(setting.Key, setting.Value);
                    }
                    // Modified mode writes only the changed settings, and RefreshSection makes
                    // later ConfigurationManager reads in this process load the section again from
                    // disk.
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
                }
                catch (ConfigurationErrorsException ex) {
                    // Both catch clauses clear processSuccess; they differ only in the logged
                    // message.
                    processSuccess = false;
                    logger.Error(ex, "Unable to update {0} config file.", serviceName);
                }
                catch (Exception ex) {
                    processSuccess = false;
                    logger.Error(ex, "Unable to set {0} .config file app settings.", serviceName);
                }
            }
            return processSuccess;
        }

        /// <summary>
        /// Returns true if any installed service is named MCService; an empty service list gives
        /// false.
        /// </summary>
        private Boolean checkIfServiceIsInstalled() {
            Boolean mcServiceInstalled = false;
            ServiceController[] scServices;
            scServices = ServiceController.GetServices();
            for (int i = 0; i < scServices.Length; i++) {
                // Service names are compared whole and, as Windows does, ignoring case.
                if (String.Equals(scServices[i].ServiceName, serviceName, StringComparison.OrdinalIgnoreCase)) {
                    mcServiceInstalled = true;

                }
                // Scanning stops at the first match.
                if (mcServiceInstalled)
                    break;
            }
            return mcServiceInstalled;
        }

        /// <summary>
        /// Runs netsh.exe with the given arguments and returns true once it has started without an
        /// exception, even if netsh printed errors or was killed after ten seconds; only an
        /// exception gives false.
        /// </summary>
        private Boolean createFirewallRule(string arguments) {
            Boolean processSuccess = false;
            logger.Info("Creating Firewall rule [{0}]", arguments);
            try {
                Directory.SetCurrentDirectory(appDirectory);
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = "netsh.exe";
                processInfo.Arguments = arguments;
                processInfo.UseShellExecute = false;
                processInfo.RedirectStandardOutput = true;
                processInfo.RedirectStandardError = true;
                processInfo.CreateNoWindow = true;
                processInfo.Verb = "runas";
                using (Process process = Process.Start(processInfo)) {
                    process.BeginOutputReadLine();
                    process.WaitForExit(10000);
                    // A netsh still running after ten seconds is killed and logged, and the method
                    // still returns true.
                    if (!process.HasExited) {
                        logger.Error("WARNING: Unable to write firewall rule.");
                        process.Kill();
                    }
                    processSuccess = true;

                    //read error messages
                    string errors = process.StandardError.ReadToEnd();
                    if (!String.IsNullOrEmpty(errors)) logger.Error("StandardError message = {0}", errors);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "Unable to write firewall rule.");
            }
            return processSuccess;
        }
        #endregion

        #region Toggle Service
        /// <summary>
        /// Returns true when the requested state change finishes or is not needed. The controller
        /// is always built for the serviceName constant; the ServiceName argument appears only in
        /// one log message.
        /// </summary>
        private Boolean startStopService(string ServiceName, StartStop startStop) {
            Boolean processSuccess = false;
            // When sc is null, a controller is created here and its success decides whether the
            // toggle goes ahead.
            if (sc == null) processSuccess = createServiceController(serviceName);
            if (!processSuccess) return processSuccess;
            try {
                if (startStop == StartStop.Start) {//Start Service
                    logger.Info("Starting {0}", serviceName);
                    if (sc != null) {
                        // Refresh makes Status reflect the service's current state rather than a
                        // cached value.
                        sc.Refresh();
                        // Start is sent only from Stopped; a pending or paused service counts as
                        // success without any wait.
                        if (sc.Status == ServiceControllerStatus.Stopped) {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, serviceTimeout);
                        }
                        processSuccess = true;
                    }
                    else {
                        processSuccess = false;
                        logger.Error("service controller {0} is null", ServiceName);
                    }
                }
                else { // Stop Service
                    logger.Info("Stopping {0}.", serviceName);
                    if (sc != null) {
                        sc.Refresh();
                        // If the service is running but CanStop is false, nothing is sent and the
                        // method still returns true.
                        if (sc.Status != ServiceControllerStatus.Stopped) {
                            if (sc.CanStop) {
                                sc.Stop();
                                // Throws if Stopped is not reached within serviceTimeout; the
                                // catch below turns that into false.
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, serviceTimeout);
                            }
                        }
                        processSuccess = true;
                    }
                    else {
                        processSuccess = false;
                        logger.Warn("{0} service controller is null.", serviceName);
                    }
                }
            }
            catch (Exception ex) {
                processSuccess = false;
                logger.Error(ex, string.Format("Toggle service {0} service failed: ", serviceName));
            }
            return processSuccess;
        }
        #endregion

        #region Uninstall services - developer utility feature
        /// <summary>
        /// Does nothing if MCService is not installed. Otherwise it stops the service and runs
        /// MCService.exe -u when the executable exists, and falls back to
        /// ServiceInstaller.Uninstall when that path is not taken or throws. Success records
        /// whether either route completed without an exception.
        /// </summary>
        private void uninstallService() {
            Boolean mcServiceInstalled = checkIfServiceIsInstalled();
            logger.Info(String.Format("MCService installed = [{0}]", mcServiceInstalled));
            // An early return leaves Success unset, so it stays at its default of false.
            if (mcServiceInstalled)
                startStopService(serviceName, StartStop.Stop);
            else
                return;

            logger.Info("Un-Install MCService");
            Directory.SetCurrentDirectory(appDirectory);
            // The uninstaller is given ten seconds, is not killed afterwards, and its exit code is
            // not checked.
            int timeout = 10000;
            Process process = null;
            Boolean processSuccess = false;
            // When MCService.exe is absent from appDirectory, this step is skipped and the
            // fallback below runs.
            if (mcServiceInstalled && File.Exists(Path.Combine(appDirectory, "MCService.exe"))) {
                try {
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.FileName = Path.Combine(appDirectory, "MCService.exe");
                    processInfo.Arguments = " -u";
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardOutput = true;
                    processInfo.RedirectStandardError = true;
                    processInfo.CreateNoWindow = true;
                    processInfo.Verb = "runas";
                    process = Process.Start(processInfo);
                    process.BeginOutputReadLine();
                    process.WaitForExit(timeout);

                    //read error messages
                    string errors = process.StandardError.ReadToEnd();
                    if (!String.IsNullOrEmpty(errors)) logger.Error("StandardError message = {0}", errors);

                    // Set once the uninstaller has started and its error output has been read
                    // without an exception.
                    processSuccess = true;
                }
                catch (Exception ex) {
                    logger.Error(ex, "Unable to un-install MCService.");
                }
                finally {
                    if (process != null) process.Close();
                }
            }

            // Runs when the executable was missing or launching it threw.
            if (!processSuccess) {
                try {
                    //Alternative way to delete the service using ServiceInstaller and Uninstall method.
                    ServiceInstaller serviceInstaller = new ServiceInstaller();
                    // Installer progress is written to the fixed log path given here; no
                    // command-line parameters are passed.
                    InstallContext Context = new InstallContext("C:\\MyCourts\\Uninstall.log", null);
                    serviceInstaller.Context = Context;
                    serviceInstaller.ServiceName = serviceName;
                    // A null saved state is passed because no earlier installer state is available
                    // to this method.
                    serviceInstaller.Uninstall(null);
                    processSuccess = true;
                }
                catch (Exception ex) {
                    logger.Error(ex, "Unable to remove service from registry.");
                }
            }
            Success = processSuccess;
        }
        #endregion

        /// <summary>
        /// Overwrites MCService.sic in appDirectory with a fixed set of logging lines and returns
        /// false only if writing throws. Client adds a pipe connection to the log-file connection;
        /// Server and Standalone write the same file-only line. The {0} placeholder becomes the
        /// service name, giving MCService.sil, while $logPath$ is written literally.
        /// </summary>
        private Boolean createSIConfigFile() {
            Boolean success = true;

            try {
                string fileName = Path.Combine(appDirectory, "MCService.sic");
                // false truncates any existing file instead of appending to it.
                using (StreamWriter outfile = new StreamWriter(fileName, false)) {
                    outfile.WriteLine("AppName = MCService");
                    if (configType == Config.ConfigTypes.Client) {
                        outfile.WriteLine(String.Format("Connections = file(append=true, filename=\"$logPath$\\{0}.sil\", reconnect=true, reconnect.interval=\"20\", async.enabled=true, async.clearondisconnect=true, rotate=weekly, maxsize=\"5MB\", maxparts=0), pipe(pipename=\"siMCRouter\", reconnect=true, reconnect.interval=\"10\", async.enabled=true)", serviceName));
                    }
                    if (configType == Config.ConfigTypes.Server) {
                        outfile.WriteLine(String.Format("Connections = file(append=true, filename=\"$logPath$\\{0}.sil\", reconnect=true, reconnect.interval=\"20\", async.enabled=true, async.clearondisconnect=true, rotate=weekly, maxsize=\"5MB\", maxparts=0)", serviceName));
                    }
                    if (configType == Config.ConfigTypes.Standalone) {
                        outfile.WriteLine(String.Format("Connections = file(append=true, filename=\"$logPath$\\{0}.sil\", reconnect=true, reconnect.interval=\"20\", async.enabled=true, async.clearondisconnect=true, rotate=weekly, maxsize=\"5MB\", maxparts=0)", serviceName));
                    }
                    outfile.WriteLine("DefaultLevel = Message");
                    outfile.WriteLine("Enabled = True");
                    outfile.WriteLine("Level = Debug");
                    outfile.WriteLine("SessionDefaults.Color = 0x80FFFF");
                    outfile.WriteLine("Session.Main.Color = 0x80FFFF");
                }
            }
            catch (Exception ex) {
                success = false;
                logger.Error(ex, "Unable to create SI Config File");
            }
            return success;
        }

        /// <summary>
        /// Creates the shared controller only when none exists, so repeated calls keep the first
        /// instance. Returns false only if construction or Refresh throws.
        /// </summary>
        private Boolean createServiceController(string serviceName) {
            Boolean success = true;
            try {
                if (sc == null) {
                    logger.Info(String.Format("Instantiating ServiceController {0}", serviceName));
                    sc = new ServiceController(serviceName);
                    sc.Refresh();
                }
            }
            catch (Exception ex) {
                success = false;
                logger.Error(ex, "Unable to instatiate ServiceController [{0}]", serviceName);
            }
            return success;
        }

        /// <summary>
        /// Adds the key if absent or overwrites its value, then saves and reloads the section. Only
        /// ConfigurationErrorsException is caught; other exceptions reach the caller.
        /// </summary>
        private void addUpdateAppSettings(string fileName, string key, string value) {
            try {
                Configuration config = ConfigurationManager.OpenExeConfiguration(fileName);
                KeyValueConfigurationCollection settings = config.AppSettings.Settings;
                if (settings[key] == null) {
                    settings.Add(key, value);
                }
                else {
                    settings[key].Value = value;
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException ex) {
                logger.Error(ex, "Unable to update config file for Key [{0}] value [{1}]", key, value);
            }
        }

        // Use C# destructor syntax for finalization code.
        ~InstallMCService() {
            // Simply call Dispose(false).
            this.Dispose(false);
        }

        /// <summary>
        /// Releases the service controller when disposing; the finalizer path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            // The controller is touched only when disposing, because it may already have been
            // finalized on the finalizer path.
            if (disposing) {
                if (sc != null) sc.Dispose();
            }
        }

        /// <summary>
        /// The finalizer is suppressed because the controller has already been released here.
        /// </summary>
        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
