/*
 * Tests NTServiceController against services that TestMachine adds to the registry. It covers
 * lookup by service or display name, registration by running a program, starting, stopping and
 * restarting with a timeout, start types and log-on accounts. It also covers an instance's SQL
 * Server Agent and removal driven by a product's ServiceMetaData keys. Most methods report failure
 * as a message string, with an empty string for success, while the log-on and agent methods return
 * booleans. The last test shows that the write access check and ServiceStartupTypeModifier fail on
 * this platform.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using Installer.InstallTools;
using Xunit;

namespace Installer.Tests
{
    public class NTServiceControllerTests
    {
        private readonly NTServiceController controller = new NTServiceController();

        [Fact]
        public void ServiceExistsByServiceNameOrDisplayName()
        {
            TestMachine.AddService("TsExists", 3, displayName: "Test Exists Service");

            // Names match without case, and a display name is trimmed before matching.
            Assert.True(controller.ServiceExists("tsexists"));
            Assert.True(controller.ServiceExists(" Test Exists Service "));
            Assert.False(controller.ServiceExists("TsNotInstalled"));
        }

        [Fact]
        public void RegistrationRunsTheProgramUnlessTheServiceExists()
        {
            TestMachine.AddService("TsRegistered", 3);
            string folder = TestRun.NewFolder();
            string program = TestRun.ArgumentEcho(folder, "register.exe");

            // An existing service is not registered again: RegisterServiceIfNotExists returns
            // "True", SelfRegisterService with true returns a message, and no args.txt appears
            // because the program never runs.
            Assert.Equal("True", controller.RegisterServiceIfNotExists("TsRegistered", program, "/install"));
            Assert.Equal("The service already exists: TsRegistered", controller.SelfRegisterService("TsRegistered", program, "/install", true));
            Assert.False(File.Exists(Path.Combine(folder, "args.txt")));

            // For a new service, or with the last argument false, the program runs and its output,
            // the echoed arguments, is returned.
            Assert.Equal("/install a", controller.RegisterServiceIfNotExists("TsNew", program, "/install a").Trim());
            Assert.Equal("/self", controller.SelfRegisterService("TsRegistered", program, "/self", false).Trim());
            // A missing program gives the start error text rather than an exception.
            Assert.Contains("Cannot find the specified file", controller.RegisterServiceIfNotExists("TsNew", program + ".missing", ""));
        }

        [Fact]
        public void StartServiceWithTimeout()
        {
            TestMachine.AddService("TsStartStopped", 3);
            TestMachine.AddService("TsStartRunning", 3, running: true);
            TestMachine.AddService("TsStartDisabled", 4);

            Assert.Equal("", controller.StartServiceWithTimeout("TsStartStopped", 5));
            Assert.True(TestMachine.Running("TsStartStopped"));
            Assert.Equal("", controller.StartServiceWithTimeout("TsStartRunning display", 5));
            Assert.True(TestMachine.Running("TsStartRunning"));
            // A disabled service is not started, and the result is still empty.
            Assert.Equal("", controller.StartServiceWithTimeout("TsStartDisabled", 5));
            Assert.False(TestMachine.Running("TsStartDisabled"));
            Assert.Equal("No service has the service name or display name TsStartMissing.", controller.StartServiceWithTimeout("TsStartMissing", 5));
        }

        [Fact]
        public void StopAndRestartServiceWithTimeout()
        {
            TestMachine.AddService("TsStopRunning", 3, running: true);
            TestMachine.AddService("TsRestartRunning", 3, running: true);
            TestMachine.AddService("TsRestartStopped", 3);

            Assert.Equal("", controller.StopServiceWithTimeout("TsStopRunning", 5));
            Assert.False(TestMachine.Running("TsStopRunning"));
            // Stopping an already stopped service still succeeds.
            Assert.Equal("", controller.StopServiceWithTimeout("TsStopRunning", 5));
            Assert.Equal("", controller.RestartServiceWithTimeout("TsRestartRunning", 5));
            Assert.True(TestMachine.Running("TsRestartRunning"));
            // Restart leaves a stopped service stopped and reports no error.
            Assert.Equal("", controller.RestartServiceWithTimeout("TsRestartStopped", 5));
            Assert.False(TestMachine.Running("TsRestartStopped"));
            Assert.Equal("No service has the service name or display name TsStopMissing.", controller.StopServiceWithTimeout("TsStopMissing", 5));
            Assert.Equal("No service has the service name or display name TsStopMissing.", controller.RestartServiceWithTimeout("TsStopMissing", 5));
        }

        [Fact]
        public void StartupTypesAreChangedAndRead()
        {
            TestMachine.AddService("TsStartup", 3);

            // Start types match without case and after trimming, so " DISABLE " gives Disabled;
            // the read side returns Win32_Service start mode names.
            Assert.Equal("", controller.ChangeServiceStartUp("TsStartup", "AUTO"));
            Assert.Equal("Auto", controller.GetServiceStartUp("TsStartup"));
            Assert.Equal("", controller.ChangeServiceStartUp("TsStartup", " DISABLE "));
            Assert.Equal("Disabled", controller.GetServiceStartUp("TsStartup"));
            Assert.Equal("", controller.ChangeServiceStartUp("TsStartup", "MANUAL"));
            Assert.Equal("Manual", controller.GetServiceStartUp("TsStartup"));
            // Manual is index 3 of Boot, System, Auto, Manual, Disabled, so the Start value is 3.
            Assert.Equal(3, TestMachine.Value(TestMachine.Services + "TsStartup", "Start"));

            // BOOT is refused by throwing a plain Exception rather than returning a message.
            Assert.Throws<Exception>(() => controller.ChangeServiceStartUp("TsStartup", "BOOT"));
            Assert.NotEqual("", controller.ChangeServiceStartUp("TsStartupMissing", "AUTO"));
            // For a missing service, the read returns error text containing Not found instead of
            // throwing.
            Assert.Contains("Not found", controller.GetServiceStartUp("TsStartupMissing"));
        }

        [Fact]
        public void SetServiceLogOnAccountChangesTheAccountOfAnExistingService()
        {
            TestMachine.AddService("TsLogOn", 3);

            // A built-in NT AUTHORITY account needs no password; the second call shows the account
            // matching without case and a null password being accepted.
            Assert.True(controller.SetServiceLogOnAccount("TsLogOn", @"NT AUTHORITY\NetworkService", ""));
            Assert.Equal(@"NT AUTHORITY\NetworkService", TestMachine.Value(TestMachine.Services + "TsLogOn", "ObjectName"));
            Assert.True(controller.SetServiceLogOnAccount("TsLogOn", @"nt authority\networkservice", null));
            // The local user is created through the machine's PrincipalContext, so the account
            // check accepts .\TsLogOnUser.
            using (var machine = new PrincipalContext(ContextType.Machine))
            using (var user = new UserPrincipal(machine) { Name = "TsLogOnUser" })
            {
                user.SetPassword(" Pa55 word ");
                user.Save();
            }
            Assert.True(controller.SetServiceLogOnAccount("TsLogOn", @".\TsLogOnUser", " Pa55 word "));
            // The password is stored exactly, spaces included, under ServicePasswords, keyed by
            // service name.
            Assert.Equal(" Pa55 word ", TestMachine.Value(@"SOFTWARE\StandIns\ServicePasswords", "TsLogOn"));

            // An unknown user, a missing service and an empty account each give false.
            Assert.False(controller.SetServiceLogOnAccount("TsLogOn", @".\NoSuchUser", "pw"));
            Assert.False(controller.SetServiceLogOnAccount("TsLogOnMissing", "LocalSystem", ""));
            Assert.False(controller.SetServiceLogOnAccount("TsLogOn", "", ""));
        }

        /// <summary>
        /// A default instance uses the agent SQLSERVERAGENT; a named instance uses SQLAgent$
        /// followed by the name after the backslash.
        /// </summary>
        [Theory]
        [InlineData("HOST", "SQLSERVERAGENT")]
        [InlineData(@"HOST\INST", "SQLAgent$INST")]
        public void SQLServer_CheckSQLAgentFindsSetsStartsAndStopsTheInstancesAgent(string dbName, string agent)
        {
            // Before the agent service exists, checking and starting both return false.
            Assert.False(controller.SQLServer_CheckSQLAgent(dbName, "CheckOnly"));
            Assert.False(controller.SQLServer_CheckSQLAgent(dbName, "Start"));
            TestMachine.AddService(agent, 3);

            Assert.True(controller.SQLServer_CheckSQLAgent(dbName, "CheckOnly"));
            Assert.True(controller.SQLServer_CheckSQLAgent(dbName, "SetAutoStart"));
            // SetAutoStart writes Start value 2, the Auto index in the start mode list.
            Assert.Equal(2, TestMachine.Value(TestMachine.Services + agent, "Start"));
            Assert.True(controller.SQLServer_CheckSQLAgent(dbName, "Start"));
            Assert.True(TestMachine.Running(agent));
            Assert.True(controller.SQLServer_CheckSQLAgent(dbName, "Stop"));
            Assert.False(TestMachine.Running(agent));
            // Pause is not a known action and gives false.
            Assert.False(controller.SQLServer_CheckSQLAgent(dbName, "Pause"));
        }

        [Fact]
        public void RemoveServicesFromMetadataStopsEachListedServiceAndReachesItsUnregisterCommand()
        {
            string folder = TestRun.NewFolder();
            string program = TestRun.ArgumentEcho(folder, "unregister.exe");
            TestMachine.AddService("TsMetaA", 3, running: true);
            TestMachine.AddService("TsMetaB", 3, running: true);
            foreach (string service in new[] { "TsMetaA", "TsMetaB" })
            {
                // Each ServiceMetaData subkey is named after a service and holds its
                // UnregisterCommand, with the program path in quotes.
                using (var key = TestMachine.Key(@"SOFTWARE\TsProduct\ServiceMetaData\" + service))
                    key.SetValue("UnregisterCommand", "\"" + program + "\" -u");
            }

            // The overall result is empty and every listed service is stopped, even though
            // DeleteNTService, called directly below, returns an error.
            Assert.Equal("", controller.RemoveServicesFromMetadata(@"SOFTWARE\TsProduct", @"SOFTWARE\TsProduct\ServiceMetaData", 5));

            Assert.False(TestMachine.Running("TsMetaA"));
            Assert.False(TestMachine.Running("TsMetaB"));
            // Mono starts no program whose name is given in quotes, so the command fails here.
            Assert.Contains("Cannot find the specified file", controller.DeleteNTService(@"SOFTWARE\TsProduct", "TsMetaA"));
            Assert.False(File.Exists(Path.Combine(folder, "args.txt")));
        }

        [Fact]
        public void MissingMetadataKeysAreReported()
        {
            // Creates an empty product key with no ServiceMetaData subkey, so the second message
            // below is reached.
            TestMachine.Key(@"SOFTWARE\TsEmptyProduct").Dispose();

            Assert.Equal(@"Cannot remove service TsX: the registry key SOFTWARE\TsNoProduct could not be opened.", controller.DeleteNTService(@"SOFTWARE\TsNoProduct", "TsX"));
            Assert.Equal(@"Cannot remove service TsX: its metadata key ServiceMetaData\TsX could not be opened.", controller.DeleteNTService(@"SOFTWARE\TsEmptyProduct", "TsX"));
            // Without a ServiceMetaData key there is nothing to list, and this is reported as a
            // non-empty message.
            Assert.NotEqual("", controller.RemoveServicesFromMetadata(@"SOFTWARE\TsEmptyProduct", @"SOFTWARE\TsEmptyProduct\ServiceMetaData", 5));
        }

        [Fact]
        public void FolderAccessAndStartupTypeChangesNeedWindowsAndFailHere()
        {
            TestMachine.AddService("TsAccess", 3);

            // The answer is false even for the temp folder, which exists.
            Assert.False(controller.CheckServiceWriteAccess("TsAccess", Path.GetTempPath()));
            Assert.False(controller.CheckServiceWriteAccess("TsAccess", "/no/such/folder"));
            Assert.Throws<Exception>(() => new ServiceStartupTypeModifier().ChangeStartupType("TsAccess", ServiceStartType.SERVICE_AUTO_START));
        }
    }
}
