/*
 * Checks the SmartInspect router step. For a client, it writes one logging file per application,
 * each sending to the siMCRouter pipe, and registers no service. For a server, it writes the files
 * without the pipe, registers and starts the router service and adds a netsh rule for it.
 * Uninstall removes the service, its XML settings file and the rule. When the executable is gone,
 * it falls back to ServiceInstaller, which removes the service but reports failure and leaves the
 * rule.
 */
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace PELSATOR.Tests
{
    public class InstallSIRouterTests : Machine
    {
        private InstallSIRouter run(Config.ConfigTypes role, Config.InstallationType type)
        {
            return new InstallSIRouter(Logger, App, Data, role, type);
        }

        [Fact]
        public void ClientInstallWritesEachLoggingFileWithThePipeAndItsColour()
        {
            Assert.True(run(Config.ConfigTypes.Client, Config.InstallationType.Install).Success);

            // Each row holds an application name, then the SessionDefaults colour and the
            // Session.Main colour its file must contain; the two colours are equal in every row.
            var colours = new[] {
                new[] { "MCAdmin", "0x80FF80", "0x80FF80" }, new[] { "MCManager", "0xFFFF80", "0xFFFF80" },
                new[] { "MCSupport", "0xFFFF80", "0xFFFF80" }, new[] { "MCWCFService", "0x8080FF", "0x8080FF" },
                new[] { "MyCourts", "0xE4FD5B", "0xE4FD5B" }, new[] { "MyCourtsMaintenance", "0xFFFF80", "0xFFFF80" },
                new[] { "MyCourtsReports", "0xE4FD5B", "0xE4FD5B" } };
            foreach (string[] app in colours)
            {
                string sic = File.ReadAllText(Path.Combine(App, app[0] + ".sic"));
                Assert.Contains("AppName = " + app[0], sic);
                Assert.Contains("filename=\"$logPath$\\" + app[0] + ".sil\"", sic);
                Assert.Contains("pipe(pipename=\"siMCRouter\"", sic);
                Assert.Contains("SessionDefaults.Color = " + app[1], sic);
                Assert.Contains("Session.Main.Color = " + app[2], sic);
            }
            // Exactly these seven files are expected: any extra .sic file in the app folder makes
            // the count differ.
            Assert.Equal(colours.Length, Directory.GetFiles(App, "*.sic").Length);
            // A client install registers no router service.
            Assert.Null(Service("SmartInspectRouter"));
        }

        [Fact]
        public void ServerInstallRegistersAndStartsTheRouter()
        {
            Assert.True(run(Config.ConfigTypes.Server, Config.InstallationType.Install).Success);

            // On a server, the logging files carry no pipe connection.
            Assert.DoesNotContain("pipe(", File.ReadAllText(Path.Combine(App, "MyCourts.sic")));
            Assert.Equal(ServiceControllerStatus.Running, Service("SmartInspectRouter").Status);
            string[] calls = ToolCalls();
            Assert.Contains("SmartInspectRouter.exe /install", calls);
            Assert.Contains("subinacl.exe /SERVICE SmartInspectRouter /GRANT=USERS=TOP", calls);
            Assert.Contains(calls, c => c.StartsWith("netsh.exe") && c.Contains("add") && c.Contains("SmartInspectRouter"));
        }

        [Fact]
        public void ServerInstallFailsWhenTheRouterCannotBeRegistered()
        {
            // Without the executable, the /install command cannot run, so the router is never
            // registered and Success is false.
            File.Delete(Path.Combine(App, "SmartInspectRouter.exe"));

            Assert.False(run(Config.ConfigTypes.Server, Config.InstallationType.Install).Success);

            Assert.Null(Service("SmartInspectRouter"));
        }

        [Fact]
        public void ServerUninstallRemovesTheRouterItsRuleAndItsSettings()
        {
            run(Config.ConfigTypes.Server, Config.InstallationType.Install);
            // The settings file is created by hand so the test can see the uninstall delete it.
            File.WriteAllText(Path.Combine(App, "SmartInspectRouter.xml"), "<router/>");
            int calls = ToolCalls().Length;

            Assert.True(run(Config.ConfigTypes.Server, Config.InstallationType.Uninstall).Success);

            Assert.Null(Service("SmartInspectRouter"));
            Assert.False(File.Exists(Path.Combine(App, "SmartInspectRouter.xml")));
            // Only the commands run by the uninstall are kept: first the executable's /uninstall,
            // then one netsh delete, and nothing more.
            string[] uninstall = ToolCalls().Skip(calls).ToArray();
            Assert.Equal(2, uninstall.Length);
            Assert.Equal("SmartInspectRouter.exe /uninstall", uninstall[0]);
            Assert.StartsWith("netsh.exe", uninstall[1]);
            Assert.Contains(" delete ", uninstall[1]);
        }

        [Fact]
        public void ServerUninstallWithoutTheExecutableFallsBackToServiceInstallerAndKeepsTheRule()
        {
            run(Config.ConfigTypes.Server, Config.InstallationType.Install);
            File.Delete(Path.Combine(App, "SmartInspectRouter.exe"));
            int calls = ToolCalls().Length;

            // The fallback removes the service but still reports failure, and it runs no tool at
            // all, so the netsh rule stays.
            Assert.False(run(Config.ConfigTypes.Server, Config.InstallationType.Uninstall).Success);

            Assert.Null(Service("SmartInspectRouter"));
            Assert.Equal(calls, ToolCalls().Length);
        }
    }
}
