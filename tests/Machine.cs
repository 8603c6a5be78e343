using System;
using System.Diagnostics;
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
        private readonly string tools;
        private readonly string path;

        public Machine()
        {
            tools = Path.Combine(repository(AppDomain.CurrentDomain.BaseDirectory), "stubs", "tools");
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Data);
            foreach (string exe in new[] { "MCService.exe", "SmartInspectRouter.exe" })
                File.Copy(Path.Combine(tools, exe), Path.Combine(App, exe));
            Environment.SetEnvironmentVariable("SERVICES_DIR", Services);
            Environment.SetEnvironmentVariable("TOOLS_LOG", ToolsLog);
            Environment.SetEnvironmentVariable("windir", Windir);
            path = Environment.GetEnvironmentVariable("PATH");
            if (!path.Split(Path.PathSeparator).Contains(tools))
                path = tools + Path.PathSeparator + path;
            Environment.SetEnvironmentVariable("PATH", path);
        }

        /// <summary>
        /// Puts first on PATH a tool of that name that writes many lines to its output, more than a
        /// pipe holds, before the stand-in does the tool's work.
        /// </summary>
        public void Noisy(string tool)
        {
            string folder = Path.Combine(Root, "noisy");
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, tool);
            File.WriteAllText(script, "#!/bin/sh\ni=0\nwhile [ $i -lt 20000 ]; do echo \"line $i\"; i=$((i+1)); done\nexec \"" + Path.Combine(tools, tool) + "\" \"$@\"\n");
            using (Process chmod = Process.Start("chmod", "+x " + script))
                chmod.WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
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
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(Root, true);
        }
    }
}
