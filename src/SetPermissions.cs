/*
 * Prepares the machine for the application during setup, with all the work done inside the
 * constructor, so creating the object performs the setup. The constructor builds a list of folders
 * and creates the ASP.NET temporary folders. It then opens a registry key under HKLM to Everyone
 * and Users, grants the same two groups rights on each listed folder, and replaces a set of
 * Windows Firewall rules through netsh. The registry step gates the rest, and Success reports the
 * combined outcome. Helpers mostly log failures instead of throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PELSATOR
{
    public class SetPermissions : IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every instance and replaced by each constructor call; the
        /// last Logger passed in is the one all instances write to.
        /// </summary>
        private static Logger logger { get; set; }
        /// <summary>
        /// Folders that setFolderPermissions walks, in the order the constructor adds them:
        /// program, data, template, the 32-bit ASP.NET temporary folder and, on 64-bit systems, the
        /// 64-bit one.
        /// </summary>
        private List<string> directories { get; set; }
        private string dataDir { get; set; }
        private string templateDir { get; set; }

        private string programDir { get; set; }
        private bool isWin64Bit { get; set; }
        /// <summary>
        /// Stays false until the end of the constructor, where it takes the combined registry,
        /// folder and firewall result.
        /// </summary>
        public bool Success  { get; set; }

        /// <summary>
        /// ProgramDirectory may be null or empty, in which case a fixed subfolder of Program Files
        /// is used; is64Bit decides whether the Framework64 temporary folder is created and
        /// included.
        /// </summary>
        public SetPermissions(string ProgramDirectory, bool is64Bit, Logger Logger)
        {
            programDir = ProgramDirectory;
            isWin64Bit = is64Bit;
            logger = Logger;
            logger.Info("SetPermissions");
            directories = new List<string>();
            Success = false;

            if (String.IsNullOrEmpty(programDir))
            {
                programDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"ZalnoTo\MyCourts");
            }
            directories.Add(programDir);

            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ZalnoTo\MyCourts\Resources");
            directories.Add(dataDir);
            // A fixed folder on drive C, independent of the program directory passed in.
            templateDir = @"C:\MyCourts";
            directories.Add(templateDir);
            // Runs before the temporary folders are added to the list, so they normally exist when
            // permissions are applied; setFolderPermissions also creates any listed folder that is
            // still missing.
            createASPNetTempDirectories();
            directories.Add(@"C:\Windows\Microsoft.Net\Framework\V4.0.30319\Temporary ASP.NET Files");
            if (isWin64Bit)
                directories.Add(@"C:\Windows\Microsoft.Net\Framework64\V4.0.30319\Temporary ASP.NET Files");

            // The registry grant gates everything after it: when it returns false the loop body
            // never runs, and Success ends false with no folder or firewall changes.
            bool ok = grantRegistryAccess();
            // Acts as a single-pass if; the break allows at most one iteration.
            while (ok)
            {
                ok = setFolderPermissions();
                // The firewall call sits left of && so it runs even when folder permissions
                // failed; ok ends true only if both succeed.
                ok = createFirwallRules() && ok;
                break;
            }
            // Replaces any Success = false set by the helpers during the steps above, so the final
            // value depends only on ok.
            Success = ok;
            logger.Info("Finished");
        }

        /// <summary>
        /// Returns false if any folder failed, but keeps going through the remaining folders after
        /// a failure, so one bad path does not block the others; the outer while runs exactly once
        /// because of the break.
        /// </summary>
        private bool setFolderPermissions()
        {
            bool ok = true;
            while (ok)
            {
                foreach (string d in directories)
                {
                    logger.Info(String.Format("Try set permissions for [{0}]", d));
                    string dir = "";
                    try
                    {
                        if(!Directory.Exists(d))
                            Directory.CreateDirectory(d);
                        // FullName turns the listed path into an absolute path, which is the one
                        // that receives the ACL changes.
                        DirectoryInfo info = new DirectoryInfo(d);
                        dir = info.FullName;

                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        // setPermissions rethrows after logging, which lands in the catch below
                        // and marks the whole pass as failed.
                        setPermissions(dir);
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        logger.Error(ex, String.Format("Unable to set permissions for [{0}]", d));
                    }
                }
                break;
            }
            return ok;
        }

        /// <summary>
        /// Adds two inheritable Allow entries to the folder's existing ACL instead of replacing it:
        /// Everyone gets ReadAndExecute and Users gets Modify, and ContainerInherit plus
        /// ObjectInherit with no propagation limits carry both to all subfolders and files.
        /// </summary>
        private void setPermissions(string dir)
        {
            //Users may change the folders' files, everyone may read and run them
            logger.Info(String.Format("Set Permissions [{0}]", dir));
            try
            {
                // Well-known SIDs are translated to account names at run time, so the rules name
                // the right groups on localized Windows, where the display names differ.
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                NTAccount everyone = (NTAccount)sid.Translate(typeof(NTAccount));
                //grant "Everyone" read and execute, "Users" modify
                SecurityIdentifier sid1 = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                NTAccount BUILTIN_Users = sid1.Translate(typeof(NTAccount)) as NTAccount;
                DirectoryInfo d = new DirectoryInfo(dir);
                DirectorySecurity dSecurity = d.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.ReadAndExecute
                    , InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                dSecurity.AddAccessRule(new FileSystemAccessRule(BUILTIN_Users, FileSystemRights.Modify
                    , InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                // Nothing changes on disk until SetAccessControl writes the modified descriptor
                // back; an exception before this leaves the folder's ACL untouched.
                d.SetAccessControl(dSecurity);
                logger.Info(String.Format("Set directory access rights successfully [{0}]", dir));
            }
            catch (Exception x)
            {
                Success = false;
                logger.Error(x, String.Format("Failed to set directory access rights [{0}] : ", dir));
                // Rethrown so setFolderPermissions can record the failure for this folder.
                throw;
            }
        }

        /// <summary>
        /// Creates a Temporary ASP.NET Files folder in the running CLR's directory and in the fixed
        /// 32-bit and 64-bit v4.0.30319 Framework folders. The first block has no try, so an
        /// exception there leaves the constructor; failures for the fixed paths are only logged.
        /// </summary>
        private void createASPNetTempDirectories()
        {
            // This may name the same folder as one of the fixed paths below; each creation is
            // guarded by an existence check, so a repeat does nothing.
            string dir = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
            if (Directory.Exists(dir))
            {
                string finalDir = Path.Combine(dir, "Temporary ASP.NET Files");
                if (!Directory.Exists(finalDir))
                    Directory.CreateDirectory(finalDir);
            }

            if (!Directory.Exists(@"C:\Windows\Microsoft.Net\Framework\V4.0.30319\Temporary ASP.NET Files\"))
            {
                try
                {
                    Directory.CreateDirectory(@"C:\Windows\Microsoft.Net\Framework\V4.0.30319\Temporary ASP.NET Files\");
                }
                catch (Exception x)
                {
                    Success = false;
                    logger.Error(x, "Unable to create ASP.NET V4 x32 Temp directory: ");
                }
            }

            if (isWin64Bit)
            {
                if (!Directory.Exists(@"C:\Windows\Microsoft.Net\Framework64\V4.0.30319\Temporary ASP.NET Files\"))
                {
                    try
                    {
                        Directory.CreateDirectory(@"C:\Windows\Microsoft.Net\Framework64\V4.0.30319\Temporary ASP.NET Files\");
                        logger.Info("Created ASP.NET V4 x64 temp directory");
                    }
                    catch (Exception x)
                    {
                        Success = false;
                        logger.Error(x, "Unable to create ASP.NET V4 x64 Temp directory: ");
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure the HKLM key exists, then adds two inheritable Allow rules: Everyone may
        /// read, and Users may read, write and delete. Returns true if at least one key in the
        /// array succeeded; with the single key present, the result is that key's outcome. Writing
        /// under HKLM needs administrative rights, so without them this returns false and the
        /// constructor skips the rest.
        /// </summary>
        private bool grantRegistryAccess()
        {
            bool ok = false;
            string registryPath = @"Software\ZalnoTo\MyCourts";
            string[] registryKeys = new string[] { registryPath };

            foreach (string rk in registryKeys)
            {
                try
                {
                    // Opened writable only to test existence; a missing key is made with
                    // CreateSubKey and that handle closed at once, since the key is reopened
                    // below.
                    using (var key = Registry.LocalMachine.OpenSubKey(rk, true))
                    {
                        if (key == null)
                            Registry.LocalMachine.CreateSubKey(rk).Close();
                    }

                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    NTAccount everyone = sid.Translate(typeof(NTAccount)) as NTAccount;
                    SecurityIdentifier sid1 = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    NTAccount Builtin_users = sid1.Translate(typeof(NTAccount)) as NTAccount;

                    // Reopened with write access to the key and its subtree; the rules below are
                    // added to the key's current security and written back by SetAccessControl.
                    using (RegistryKey rs = Registry.LocalMachine.OpenSubKey(rk, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        //grant "everyone" read, "Users" read, write and delete
                        RegistrySecurity rsecurity = rs.GetAccessControl();
                        RegistryAccessRule rule = new RegistryAccessRule(everyone.ToString(),
                                                                            RegistryRights.ReadKey,
                                                                            InheritanceFlags.ContainerInherit |
                                                                            InheritanceFlags.ObjectInherit,
                                                                            PropagationFlags.None,
                                                                            AccessControlType.Allow);
                        rsecurity.AddAccessRule(rule);
                        RegistryAccessRule rule1 = new RegistryAccessRule(Builtin_users.ToString(),
                                                                            RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.Delete,
                                                                            InheritanceFlags.ContainerInherit |
                                                                            InheritanceFlags.ObjectInherit,
                                                                            PropagationFlags.None,
                                                                            AccessControlType.Allow);
                        rsecurity.AddAccessRule(rule1);
                        rs.SetAccessControl(rsecurity);
                    }
                    // Set only after SetAccessControl returns, so ok reflects a completed grant;
                    // any earlier exception leaves it false and is only logged.
                    ok = true;
                    logger.Info("Set UAC access rights to Registry Key [{0}] successfully", rk);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Set  UAC access rights to Registry Key [{0}] failed: ", rk);
                }
            }

            return ok;
        }

        /// <summary>
        /// Removes an older rule and then, for each of four rules, deletes any rule with that name
        /// before adding it again, so repeated runs leave one copy of each instead of duplicates
        /// that netsh would otherwise allow. Delete results are ignored because the rule may not
        /// exist yet; only the four add results feed ok, and every add is attempted even after one
        /// fails.
        /// </summary>
        private bool createFirwallRules()
        {

            bool ok = true;

            //new firwall rules for out services
            string cmd = "";
            // This rule name has no direction suffix and is only deleted, never recreated.
            cmd = "advfirewall firewall delete rule name=\"MCService\"";
            manageFirewallRule(cmd);

            string ruleName = "MCService Out";
            logger.Info(String.Format("Delete rule '{0}'", ruleName));
            cmd = String.Format("advfirewall firewall delete rule name=\"{0}\"", ruleName);
            manageFirewallRule(cmd);
            logger.Info(String.Format("Create new rule '{0}'", ruleName));
            cmd = String.Format("advfirewall firewall add rule name=\"{0}\" dir=out action=allow service=MCService", ruleName);
            ok = manageFirewallRule(cmd) && ok;

            ruleName = "MCService In";
            logger.Info(String.Format("Delete rule '{0}'", ruleName));
            cmd = String.Format("advfirewall firewall delete rule name=\"{0}\"", ruleName);
            manageFirewallRule(cmd);
            logger.Info(String.Format("Create new rule '{0}'", ruleName));
            cmd = String.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow service=MCService", ruleName);
            ok = manageFirewallRule(cmd) && ok;

            //setup tcp ports
            ruleName = "MC TCP Inbound";
            logger.Info(String.Format("Delete rule '{0}'", ruleName));
            cmd = String.Format("advfirewall firewall delete rule name=\"{0}\"", ruleName);
            manageFirewallRule(cmd);
            logger.Info(String.Format("Create new rule '{0}'", ruleName));
            // The inbound and outbound TCP rules list the same three local ports; changing one
            // list without the other makes them diverge.
            cmd = String.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow localport=38018,38024,38721  protocol=TCP", ruleName);
            ok = manageFirewallRule(cmd) && ok;

            ruleName = "MC TCP Outbound";
            logger.Info(String.Format("Delete rule '{0}'", ruleName));
            cmd = String.Format("advfirewall firewall delete rule name=\"{0}\"", ruleName);
            manageFirewallRule(cmd);

            logger.Info(String.Format("Create new rule '{0}'", ruleName));
            cmd = String.Format("advfirewall firewall add rule name=\"{0}\" dir=out action=allow localport=38018,38024,38721  protocol=TCP", ruleName);
            ok = manageFirewallRule(cmd) && ok;

            return ok;
        }

        /// <summary>
        /// Runs netsh with the given arguments and no window, reads its standard output to the end
        /// and logs it on one line. Returns true whenever the process starts and its output is
        /// read, because netsh's exit code is not checked; only exceptions, such as netsh failing
        /// to start, give false.
        /// </summary>
        private bool manageFirewallRule(string arguments)
        {
            bool ok = false;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "netsh.exe";
                info.Arguments = arguments;
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.CreateNoWindow = true;
                info.Verb = "runas";

                using (Process p = Process.Start(info))
                {
                    using (StreamReader reader = p.StandardOutput)
                    {
                        // ReadToEnd returns only once netsh closes its output, so each command
                        // finishes before the next one starts.
                        string result = reader.ReadToEnd();
                        logger.Info("Manage Firewall Process result = {0}", result.Replace(Environment.NewLine, string.Empty));
                    }
                }
                ok = true;
            }
            catch (Exception x)
            {
                logger.Error(x, "Manage Firewall: Exception thrown: ");
            }
            return ok;
        }


        /// <summary>
        /// Dispose(false) does nothing, since the class holds no resources.
        /// </summary>
        ~SetPermissions() // finalizer
        {
            Dispose(false);
        }


        // Dispose() calls Dispose(true), passing parameter equal to "true", which indicates that the object is being disposed by user code
        public void Dispose()
        {
            Dispose(true);

            // Take yourself off the Finalization queue to prevent finalization
            GC.SuppressFinalize(this); //To take yourself off the finalizer queue to prevent finalization code for this object from executing a second time
        }

        /// <summary>
        /// The Dispose method calls the protected Dispose method with a bool parameter set to true. 
        /// This indicates that the method is being called from the Dispose method and both managed and unmanaged resources should be disposed. 
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
        }
    }
}
