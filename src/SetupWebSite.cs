/*
 * Rewrites the ports of IIS site bindings so that two named sites sit on fixed ports and other
 * sites move off those ports. The constructor does all the work by calling setup, which walks
 * every site through ServerManager, edits binding strings in memory and saves them with one
 * CommitChanges call at the end. Success is true only when the whole pass and the commit finish
 * without an exception; any failure is logged and nothing is saved.
 */
using Microsoft.Web.Administration;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PELSATOR
{
    public class SetupWebSite : IDisposable
    {
        /// <summary>
        /// Static, so shared by all instances; each constructor call replaces it.
        /// </summary>
        private static Logger logger { get; set; }
        private List<string> directories { get; set; }
        private string dataDir { get; set; }
        private string templateDir { get; set; }
        private string programDir { get; set; }
        private bool isWin64Bit { get; set; }
        public bool Success { get; set; }

        public SetupWebSite(string ProgramDirectory, bool is64Bit, Logger Logger)
        {
            programDir = ProgramDirectory;
            isWin64Bit = is64Bit;
            logger = Logger;
            logger.Info("SetupWebSite");
            directories = new List<string>();
            Success = false;
            // Setup runs in the constructor, so constructing the object changes IIS configuration;
            // any exception from that work is logged in setup and makes Success false.
            Success = setup();
            logger.Info("Finished");
        }

        private bool setup()
        {
            bool ok = true;
            try
            {
                // Binding edits live only in this ServerManager until CommitChanges; an exception
                // before the commit discards them all.
                using (ServerManager sm = new ServerManager())
                {
                    BindingCollection bc;
                    SiteCollection sc = sm.Sites;
                    for (int n = 0; n < sc.Count; n++)
                    {
                        // Lowercased so the match ignores case: a site shown as Default Web Site
                        // matches the first case.
                        string siteName = sc[n].Name.ToLower();
                        bc = sc[n].Bindings;
                        switch (siteName)
                        {
                            case "default web site":
                                {
                                    for (int i = 0; i < bc.Count; i++)
                                    {
                                        // Each binding is tested for both protocols separately;
                                        // for this site http goes to 8080 and https to 8434, and a
                                        // binding already on the wanted port is left as it is.
                                        if (bc[i].Protocol == "http")
                                        {
                                            string binding = bc[i].BindingInformation;
                                            string desiredBinding = "8080";
                                            // BindingInformation has the form address:port:host,
                                            // so after splitting on ':' index 1 is the port; for
                                            // example "*:80:" splits into "*", "80" and "", and
                                            // the string is rebuilt with the same address and host
                                            // and only the port replaced.
                                            string[] bindingInformation = binding.Split(':');
                                            if (bindingInformation[1] != desiredBinding)
                                                bc[i].BindingInformation = String.Format("{0}:{1}:{2}", bindingInformation[0], desiredBinding, bindingInformation[2]);
                                        }
                                        if (bc[i].Protocol == "https")
                                        {
                                            string binding = bc[i].BindingInformation;
                                            string desiredBinding = "8434";
                                            string[] bindingInformation = binding.Split(':');
                                            if (bindingInformation[1] != desiredBinding)
                                                bc[i].BindingInformation = String.Format("{0}:{1}:{2}", bindingInformation[0], desiredBinding, bindingInformation[2]);
                                        }
                                    }
                                    break;
                                }
                            case "mycourts":
                                {
                                    // For the second named site, http goes to 80 and https to 434
                                    // in the same way.
                                    for (int i = 0; i < bc.Count; i++)
                                    {
                                        if (bc[i].Protocol == "http")
                                        {
                                            string binding = bc[i].BindingInformation;
                                            string desiredBinding = "80";
                                            string[] bindingInformation = binding.Split(':');
                                            if (bindingInformation[1] != desiredBinding)
                                                bc[i].BindingInformation = String.Format("{0}:{1}:{2}", bindingInformation[0], desiredBinding, bindingInformation[2]);
                                        }
                                        if (bc[i].Protocol == "https")
                                        {
                                            string binding = bc[i].BindingInformation;
                                            string desiredBinding = "434";
                                            string[] bindingInformation = binding.Split(':');
                                            if (bindingInformation[1] != desiredBinding)
                                                bc[i].BindingInformation = String.Format("{0}:{1}:{2}", bindingInformation[0], desiredBinding, bindingInformation[2]);
                                        }
                                    }
                                    break;
                                }
                            // Any other site keeps its ports unless one is among the four assigned
                            // above; such a port is raised by one, so 80 becomes 81 and 8080
                            // becomes 8081.
                            default:
                                {
                                    for (int i = 0; i < bc.Count; i++)
                                    {
                                        if (bc[i].Protocol == "http")
                                        {
                                            string binding = bc[i].BindingInformation;
                                            int x = 0;
                                            string[] bindingInformation = binding.Split(':');
                                            if (bindingInformation[1] == "80" || bindingInformation[1] == "8080" )
                                            {
                                                // The value was just matched against a numeric
                                                // literal, so TryParse succeeds; for example
                                                // "*:8080:" gives x = 8080, then 8081, and the
                                                // binding becomes "*:8081:".
                                                int.TryParse(bindingInformation[1], out x);
                                                x++;
                                                bc[i].BindingInformation = String.Format("{0}:{1}:{2}", bindingInformation[0], x, bindingInformation[2]);
                                            }
                                        }
                                        if (bc[i].Protocol == "https")
                                        {
                                            string binding = bc[i].BindingInformation;
                                            int x = 0;
                                            string[] bindingInformation = binding.Split(':');
                                            // Same rule for https: 434 becomes 435 and 8434
                                            // becomes 8435.
                                            if (bindingInformation[1] == "434" || bindingInformation[1] == "8434")
                                            {
                                                int.TryParse(bindingInformation[1], out x);
                                                x++;
                                                bc[i].BindingInformation = String.Format("{0}:{1}:{2}", bindingInformation[0], x, bindingInformation[2]);
                                            }
                                        }
                                    }
                                    break;
                                }
                        }
                    }
                    // One commit writes every site's changes together, and it is reached only if
                    // no binding step threw.
                    sm.CommitChanges();
                }

            }
            catch (Exception x)
            {
                ok = false;
                logger.Error(x, "Unable to change IIS Web Site bindings");
            }
            return ok;
        }




        /// <summary>
        /// Dispose(false) does nothing, since the class holds no resources.
        /// </summary>
        ~SetupWebSite() // finalizer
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
