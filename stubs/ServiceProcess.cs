// Stand-in for the Windows service manager (System.ServiceProcess and System.Configuration.Install),
// which Mono does not implement on Linux. Each registered service is one file, named after the
// service and holding its status, in the folder that SERVICES_DIR names (else "services" in the
// temp folder). The service executables' stand-in (tools/tool) registers and removes services there.
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        Running
    }

    public class ServiceController
    {
        internal static string Folder
        {
            get { return Environment.GetEnvironmentVariable("SERVICES_DIR") ?? Path.Combine(Path.GetTempPath(), "services"); }
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string file
        {
            get { return Path.Combine(Folder, ServiceName); }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder))
                return new ServiceController[0];
            return Directory.GetFiles(Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        /// <summary>
        /// Throws, as Windows does, when the service is not registered.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(file))
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(file).Trim());
            }
        }

        public bool CanStop
        {
            get { return Status == ServiceControllerStatus.Running; }
        }

        /// <summary>
        /// Nothing is cached: each read of Status asks the service folder again.
        /// </summary>
        public void Refresh()
        {
        }

        public void Start()
        {
            change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        private void change(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            if (Status != from)
                throw new InvalidOperationException(string.Format("Service {0} is not {1}.", ServiceName, from));
            File.WriteAllText(file, to.ToString());
        }

        /// <summary>
        /// Holds nothing open: the service's file is read and written at each call.
        /// </summary>
        public void Dispose()
        {
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException(string.Format("Service {0} did not reach {1}.", ServiceName, desiredStatus));
                Thread.Sleep(100);
            }
        }
    }

    public class ServiceInstaller
    {
        public InstallContext Context { get; set; }
        public string ServiceName { get; set; }

        /// <summary>
        /// Removes the service by name; throws, as Windows does, when it is not registered.
        /// </summary>
        public void Uninstall(IDictionary savedState)
        {
            string file = Path.Combine(ServiceController.Folder, ServiceName);
            if (!File.Exists(file))
                throw new InvalidOperationException(string.Format("Service {0} is not registered.", ServiceName));
            File.Delete(file);
        }
    }
}

namespace System.Configuration.Install
{
    /// <summary>
    /// Mono's own throws on the null command line that the install steps pass.
    /// </summary>
    public class InstallContext
    {
        public InstallContext(string logFilePath, string[] commandLine)
        {
        }
    }
}
