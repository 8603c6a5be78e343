using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using NLog;
using Xunit;

// The install steps set the current folder and share environment variables with the tools they start.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELSATOR.Tests
{
    /// <summary>
    /// A fresh app folder, data folder, service list and tool log for one test, with the stand-in
    /// tools on PATH and the service executables in the app folder, as an installer leaves them.
    /// </summary>
    public class Machine : IDisposable
    {
        public readonly Logger Logger = LogManager.GetLogger("Tests");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pelsator-" + Guid.NewGuid().ToString("N"));
        public string App { get { return Path.Combine(Root, "app"); } }
        public string Data { get { return Path.Combine(Root, "data"); } }
        public string Services { get { return Path.Combine(Root, "services"); } }
        public string ToolsLog { get { return Path.Combine(Root, "tools.log"); } }
        public string Windir { get { return Path.Combine(Root, "windows"); } }

        public Machine()
        {
            string tools = Path.Combine(repository(AppDomain.CurrentDomain.BaseDirectory), "stubs", "tools");
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Data);
            foreach (string exe in new[] { "MCService.exe", "SmartInspectRouter.exe" })
                File.Copy(Path.Combine(tools, exe), Path.Combine(App, exe));
            Environment.SetEnvironmentVariable("SERVICES_DIR", Services);
            Environment.SetEnvironmentVariable("TOOLS_LOG", ToolsLog);
            Environment.SetEnvironmentVariable("windir", Windir);
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.Split(Path.PathSeparator).Contains(tools))
                Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
        }

        private static string repository(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : repository(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }

        public ServiceController Service(string name)
        {
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == name);
        }

        public string[] ToolCalls()
        {
            return File.Exists(ToolsLog) ? File.ReadAllLines(ToolsLog) : new string[0];
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Root, true);
        }
    }
}
