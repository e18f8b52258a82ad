/*
 * Covers ReportingServConfig's instance detection and its whole-instance setup for 2005 (version
 * 9.x) and 2008 (10.x) Reporting Services, with instances put in the registry through
 * ReportingServicesMachine. Results are read back from the registry values kept for each instance,
 * from the journal of SQL batches for each database server, from IIS virtual directories and from
 * service entries. A new object is pointed at the instance to verify it, so the check does not
 * lean on the object that did the setup. The last test shows that every setup entry point returns
 * false and runs no SQL when the instance is absent.
 */
using System;
using System.DirectoryServices;
using System.IO;
using Installer.InstallTools;
using Xunit;

namespace Installer.Tests
{
    public class ReportingServConfigTests : IDisposable
    {
        private readonly ReportingServicesMachine machine = new ReportingServicesMachine();
        private readonly ReportingServConfig rs = new ReportingServConfig();
        /// <summary>
        /// Role assignments are stored with the machine-qualified name.
        /// </summary>
        private readonly string ionUser = Environment.MachineName + @"\IONUser";

        public void Dispose()
        {
            machine.Dispose();
        }

        [Fact]
        public void DetectionFindsTheInstalledInstancesAndTheirSetupValues()
        {
            // True only if an earlier test's instances were left installed; Dispose removes them.
            Assert.False(rs.IsRSInstalled());
            string sqlPath05 = machine.Install("DET05", "9.00.1399.06", "Default");
            machine.Install("DET08", "10.0.1600.22");
            // A database engine instance maps DETSQL to MSSQL10.DETSQL, whose Setup key then holds
            // SQLPath.
            using (var names = TestMachine.Key(ReportingServicesMachine.InstanceNames + "SQL"))
                names.SetValue("DETSQL", "MSSQL10.DETSQL");
            using (var setup = TestMachine.Key(@"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL10.DETSQL\Setup"))
                setup.SetValue("SQLPath", "/sql/DETSQL");

            Assert.True(rs.IsRSInstalled());
            // 9.x gives RS2005, 10.x gives RS2008, and an unknown instance gives NotSet.
            Assert.Equal("RS2005", new ReportingServConfig().GetRSVersion("DET05"));
            Assert.Equal("RS2008", new ReportingServConfig().GetRSVersion("DET08"));
            Assert.Equal("NotSet", new ReportingServConfig().GetRSVersion("NOPE"));
            // DET05 was installed with RSConfiguration and counts as configured, even with spaces
            // around its name. DET08, installed without it, does not.
            Assert.True(rs.IsRSConfigured(" DET05 "));
            Assert.False(rs.IsRSConfigured("DET08"));
            Assert.True(rs.DoesRSExist("DET08"));
            Assert.False(rs.DoesRSExist("DET05"));
            // One found instance comes back as "DET08|", and none as an empty string.
            Assert.Equal("DET08|", rs.GetReportServerInstanceListDelimInst("DET08"));
            Assert.Equal("", rs.GetReportServerInstanceListDelimInst("NOPE"));
            // Found through the SQL instance names list and then MSSQL10.DETSQL\Setup.
            Assert.Equal("/sql/DETSQL", rs.GetSQLRegEntry("DETSQL", "SQLPath"));
            Assert.Equal("", rs.GetSQLRegEntry("NOPE", "SQLPath"));
            rs.SetInstance("DET05");
            // SQLPath already ends in a separator, so "ReportServer" is added directly.
            Assert.Equal(sqlPath05 + "ReportServer", rs.GetRSPath());
            rs.SetInstance("NOPE");
            Assert.Equal("", rs.GetRSPath());
        }

        [Fact]
        public void ConfigureRSDatabaseSetsUpA2005InstanceThatThenVerifies()
        {
            machine.Install("CFG05", "9.00.1399.06");
            // The product's virtual directory must exist, because setup turns on its execute
            // access.
            new IISManager().CreateVirtualDirectory("ProductWeb", "/srv/web", "Default.aspx");

            Assert.True(rs.ConfigureRSDatabase("sa", "Pa55word!", "RSDB05", "localhost", "CFG05", "ProductWeb"));

            var verifier = new ReportingServConfig();
            verifier.SetInstance("CFG05");
            Assert.True(verifier.VerifyConfiguration("CFG05"));
            // The journal key pairs the database server with the instance, as RSDB05\CFG05.
            Assert.Contains(@"[master] CREATE DATABASE [ReportServer]", ReportingServicesMachine.Journal(@"RSDB05\CFG05"));
            Assert.Equal("ReportServer", ReportingServicesMachine.State("CFG05", "VirtualDirectoryReportServer"));
            Assert.Equal("Reports", ReportingServicesMachine.State("CFG05", "VirtualDirectoryReportManager"));
            Assert.Equal("True", new DirectoryEntry("IIS://localhost/W3SVC/1/Root/ProductWeb").Properties["AccessExecute"].Value);
            Assert.Contains(ionUser + "|Browser", ReportingServicesMachine.State("CFG05", "Policies/"));
            // The same server key appears lower-cased and escaped, with %5C for the backslash.
            // IONUser becomes db_owner in reportservertempdb.
            Assert.Contains("IONUser", (string[])TestMachine.Value(@"SOFTWARE\StandIns\SqlServer\rsdb05%5Ccfg05\Databases\reportservertempdb\Roles\db_owner", "Members"));

            Assert.True(rs.AddNewRoleAssignment("IONUser"));
            // The second assignment is stored next to the first, so the ';'-joined policies hold
            // two entries.
            Assert.Equal(2, ReportingServicesMachine.State("CFG05", "Policies/").Split(';').Length);
        }

        [Fact]
        public void TheProgressOverloadReportsEachStepThroughTheEngine()
        {
            machine.Install("BW05", "9.00.1399.06");

            // Runs the custom action runner under mono, so the progress messages show in its
            // output.
            string output = TestRun.Mono(Path.Combine(TestRun.OutputFolder, "CustomActionRunner.exe"),
                "ReportingServConfig ConfigureRSDatabase 0 sa Pa55word! RSDBBW localhost \"\" BW05 ReportServer_BW Reports_BW ReportServerBW false true");

            Assert.Contains("Progress 8%: >Creating ReportServer virtual directory...", output);
            Assert.Contains("Progress 13%: success", output);
            Assert.DoesNotContain("Error", output);
            // The last progress line is at 99%, followed by the method's result.
            Assert.EndsWith("Progress 99%: Finished configuration operations\nTrue", output.Trim());
        }

        [Fact]
        public void SimpleRSConfigureSetsUpA2005InstanceOnAnotherDatabaseServer()
        {
            machine.Install("SIM05", "9.00.1399.06");

            // The database goes on RSDBSIM, not on the instance's own machine.
            Assert.True(rs.SimpleRSConfigure("RSDBSIM", "localhost", "MSSQLSERVER", "SIM05", "Server=RSDBSIM", "sa", "Pa55word!", false));

            var verifier = new ReportingServConfig();
            verifier.SetInstance("SIM05");
            Assert.True(verifier.VerifyConfiguration("SIM05"));
            Assert.Equal("RSDBSIM", ReportingServicesMachine.State("SIM05", "DatabaseServerName"));
            // The database is named ReportServer$ followed by the instance.
            Assert.Equal("ReportServer$SIM05", ReportingServicesMachine.State("SIM05", "DatabaseName"));
        }

        [Fact]
        public void ConfigureReportServer2008SetsUpA2008InstanceAndItsRoleAssignments()
        {
            machine.Install("CFG08", "10.0.1600.22");
            // An unnamed ReportServer service set to manual start (3). The assert below expects it
            // not to be running afterwards.
            TestMachine.AddService("ReportServer", 3);
            // The encryption key backup is written here.
            string keys = TestRun.NewFolder();
            rs.GetRSVersion("CFG08");

            Assert.True(rs.ConfigureReportServer2008(@"NT AUTHORITY\NetworkService", "sa", "Pa55word!", "RSDB08", "MSSQLSERVER", "localhost", "CFG08", "Server=RSDB08", false, "KeyPa55", keys));

            Assert.True(new ReportingServConfig().VerifyConfiguration("CFG08"));
            Assert.True(rs.IsReportServerFunctioning2008("localhost", "CFG08", 1000));
            Assert.True(File.Exists(Path.Combine(keys, "ReportingServices2008EncryptionKeyBackup.snk")));
            Assert.False(TestMachine.Running("ReportServer"));
            // The given account becomes the ObjectName of the instance's service,
            // ReportServer$CFG08.
            Assert.Equal(@"NT AUTHORITY\NetworkService", TestMachine.Value(TestMachine.Services + "ReportServer$CFG08", "ObjectName"));
            // Two URLs, joined by ';', for localhost and + on port 80.
            Assert.Equal("http://localhost:80/;http://+:80/", ReportingServicesMachine.State("CFG08", "Urls_ReportServerWebService"));
            Assert.Equal("Reports_CFG08", ReportingServicesMachine.State("CFG08", "VirtualDirectoryReportManager"));

            // An unknown user gets no role assignment.
            Assert.False(rs.AddRoleAssignment2008("TsNoSuchUser", "localhost", "CFG08", 1000));
            Assert.True(rs.SetupEEMReportViewer2008("localhost", "CFG08"));
            Assert.Contains(ionUser + "|Browser", ReportingServicesMachine.State("CFG08", "Policies/"));
            // IONUser gets both Browser on the root and the two system roles.
            Assert.Contains(ionUser + "|System Administrator,System User", ReportingServicesMachine.State("CFG08", "SystemPolicies"));
            Assert.Equal("True", ReportingServicesMachine.State("CFG08", "SystemProperty.EnableClientPrinting"));
            Assert.True(rs.AddRoleAssignment2008("IONUser", "localhost", "CFG08", 1000));
            // An unknown instance does not count as functioning.
            Assert.False(rs.IsReportServerFunctioning2008("localhost", "NOPE", 1000));
        }

        [Fact]
        public void ConfigureReportServer2008SimpleSetsUpA2008Instance()
        {
            machine.Install("SIM08", "10.0.1600.22");
            TestMachine.AddService("ReportServer", 3);
            rs.GetRSVersion("SIM08");

            Assert.True(rs.ConfigureReportServer2008Simple("sa", "Pa55word!", "RSDBSIM08", "MSSQLSERVER", "localhost", "SIM08", "Server=RSDBSIM08", false));

            Assert.True(new ReportingServConfig().VerifyConfiguration("SIM08"));
            // The 2008 simple setup names the virtual directory ReportServer_ followed by the
            // instance.
            Assert.Equal("ReportServer_SIM08", ReportingServicesMachine.State("SIM08", "VirtualDirectoryReportServer"));
            Assert.Contains("[master] CREATE DATABASE [ReportServer$SIM08]", ReportingServicesMachine.Journal("RSDBSIM08"));
            Assert.False(TestMachine.Running("ReportServer"));
        }

        [Fact]
        public void NothingIsConfiguredWhereNoInstanceIsInstalled()
        {
            Assert.False(rs.ConfigureRSDatabase("sa", "Pa55word!", "RSDBNO", "localhost", "NOPE", "ProductWeb"));
            Assert.False(rs.SimpleRSConfigure("RSDBNO", "localhost", "MSSQLSERVER", "NOPE", "Server=RSDBNO", "sa", "Pa55word!", false));
            Assert.False(rs.ConfigureReportServer2008("sa", "sa", "Pa55word!", "RSDBNO", "MSSQLSERVER", "localhost", "NOPE", "Server=RSDBNO", false, "KeyPa55", TestRun.NewFolder()));
            Assert.False(rs.ConfigureReportServer2008Simple("sa", "Pa55word!", "RSDBNO", "MSSQLSERVER", "localhost", "NOPE", "Server=RSDBNO", false));
            Assert.False(rs.VerifyConfiguration("NOPE"));
            Assert.False(rs.AddNewRoleAssignment("IONUser"));
            // None of the failed calls ran any batch on RSDBNO.
            Assert.Empty(ReportingServicesMachine.Journal("RSDBNO"));
        }
    }
}
