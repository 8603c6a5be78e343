/*
 * Checks the MCService step on a fresh Machine, which has its own folders, a service folder and a
 * log of each tool command line. Each test builds the step through run, because the constructor
 * does the whole install or uninstall and only Success is left to read. An install registers the
 * service, writes its logging file and settings, and calls the tools, while a second install stops
 * early. Uninstall goes through the service's executable when it is present and through
 * ServiceInstaller otherwise.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using Xunit;

namespace PELSATOR.Tests
{
    public class InstallMCServiceTests : Machine
    {
        private InstallMCService run(Config.ConfigTypes role, Config.InstallationType type)
        {
            return new InstallMCService(Logger, App, Data, role, type);
        }

        [Fact]
        public void InstallRegistersTheServiceAndWritesItsSettings()
        {
            // The service is registered but not started: MCService is left Stopped.
            Assert.True(run(Config.ConfigTypes.Client, Config.InstallationType.Install).Success);

            Assert.Equal(System.ServiceProcess.ServiceControllerStatus.Stopped, Service("MCService").Status);
            string sic = File.ReadAllText(Path.Combine(App, "MCService.sic"));
            Assert.Contains("AppName = MCService", sic);
            Assert.Contains("filename=\"$logPath$\\MCService.sil\"", sic);
            Assert.Contains("pipe(pipename=\"siMCRouter\"", sic);
            var settings = ConfigurationManager.OpenExeConfiguration(Path.Combine(App, "MCService.exe")).AppSettings.Settings;
            Assert.Equal(Data, settings["DBPath"].Value);
            Assert.Equal(App, settings["AppDirectory"].Value);
            // ComputerRole is Server even though the step ran as Client; only Standalone keeps its
            // own role, as a later test shows.
            Assert.Equal("Server", settings["ComputerRole"].Value);
            string[] calls = ToolCalls();
            Assert.Contains("MCService.exe -i", calls);
            Assert.Contains("subinacl.exe /SERVICE MCService /GRANT=USERS=TOP", calls);
            // reset=86400 is one day in seconds, and each of the two restart actions waits 60000
            // ms.
            Assert.Contains("sc.exe failure mcservice reset=86400 actions=restart/60000/restart/60000//", calls);
            Assert.Contains(calls, c => c.StartsWith("netsh.exe") && c.Contains(" add "));
        }

        [Fact]
        public void InstallLetsAToolThatWritesMuchFinish()
        {
            // The noisy subinacl prints 20000 lines before doing its work, so this test passes
            // only if the step does not block on the tool's full output.
            Noisy("subinacl.exe");

            Assert.True(run(Config.ConfigTypes.Server, Config.InstallationType.Install).Success);

            Assert.Contains("subinacl.exe /SERVICE MCService /GRANT=USERS=TOP", ToolCalls());
        }

        [Fact]
        public void InstallOnARegisteredServiceSkipsTheLaterSteps()
        {
            run(Config.ConfigTypes.Client, Config.InstallationType.Install);
            // This is the tool count after the first install; an unchanged count after the second
            // install shows that no later step ran.
            int calls = ToolCalls().Length;

            Assert.False(run(Config.ConfigTypes.Client, Config.InstallationType.Install).Success);

            Assert.Equal(calls, ToolCalls().Length);
            // The service from the first install is still registered after the failed second one.
            Assert.NotNull(Service("MCService"));
        }

        [Fact]
        public void StandaloneLogsToTheFileOnlyAndKeepsItsRole()
        {
            run(Config.ConfigTypes.Standalone, Config.InstallationType.Install);

            // On a Standalone machine the logging file has no pipe connection, only its .sil file.
            Assert.DoesNotContain("pipe(", File.ReadAllText(Path.Combine(App, "MCService.sic")));
            var settings = ConfigurationManager.OpenExeConfiguration(Path.Combine(App, "MCService.exe")).AppSettings.Settings;
            Assert.Equal("Standalone", settings["ComputerRole"].Value);
        }

        [Fact]
        public void UninstallRemovesTheServiceThroughItsExecutable()
        {
            run(Config.ConfigTypes.Server, Config.InstallationType.Install);

            Assert.True(run(Config.ConfigTypes.Server, Config.InstallationType.Uninstall).Success);

            Assert.Null(Service("MCService"));
            Assert.Contains("MCService.exe -u", ToolCalls());
        }

        [Fact]
        public void UninstallWithoutTheExecutableRemovesTheServiceThroughServiceInstaller()
        {
            run(Config.ConfigTypes.Server, Config.InstallationType.Install);
            // With the executable gone, the -u command cannot run, so removal must go through
            // ServiceInstaller.
            File.Delete(Path.Combine(App, "MCService.exe"));

            Assert.True(run(Config.ConfigTypes.Server, Config.InstallationType.Uninstall).Success);

            Assert.Null(Service("MCService"));
            Assert.DoesNotContain("MCService.exe -u", ToolCalls());
        }
    }
}
