/*
 * Checks the parts of ReportingServConfig that edit files, registry keys and databases or run
 * tools: placeholder swaps in config files, XML edits of rsreportserver.config and
 * rssrvpolicy.config, copies into an instance's folders and the designer folder, values under a
 * product key, and aspnet_regiis runs. Each test gets its own ReportingServicesMachine for
 * installed instances and a new temp folder for files. Most methods return a bool, so tests check
 * one call that succeeds and one whose input is missing or wrong.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.InstallTools;
using Xunit;

namespace Installer.Tests
{
    public class ReportingServConfigFilesTests : IDisposable
    {
        /// <summary>
        /// Its Dispose removes the RS instance names this test installed, so detection in the next
        /// test does not find them.
        /// </summary>
        private readonly ReportingServicesMachine machine = new ReportingServicesMachine();
        private readonly ReportingServConfig rs = new ReportingServConfig();
        /// <summary>
        /// A GUID-named folder under the temp path, new for each test instance.
        /// </summary>
        private readonly string folder = TestRun.NewFolder();

        public void Dispose()
        {
            machine.Dispose();
        }

        /// <summary>
        /// Overwrites any file of that name in the test folder and returns its full path.
        /// </summary>
        private string Write(string name, string text)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void DatabaseSettingsRunTheirStatementsInTheProductDatabases()
        {
            const string cs = "Server=RSDBSET";
            // Before the product databases exist, the remote-configured check answers false.
            Assert.False(rs.IsRSRemoteConfigured("RSDBSET", cs));
            // A separate object with its connection string set through SetConnectionString.
            // SetAutoClose fails until ReportServerTempDB exists.
            var setup = new ReportingServConfig();
            setup.SetConnectionString(cs);
            Assert.False(setup.SetAutoClose("X", "Nothing"));
            var sql = new ConfigureSQL();
            sql.SetConnectionString(cs);
            // GO lines split this into three batches run in master. After that, the checks above
            // turn true.
            sql.RunQuery("CREATE DATABASE [ReportServer]\nGO\nCREATE DATABASE [ReportServerTempDB]\nGO\nCREATE DATABASE [ION_Network]", "master");

            Assert.True(rs.IsRSRemoteConfigured("RSDBSET", cs));
            // The quote in "web'host" is doubled in the journal entry below, so the host ends up
            // inside a SQL string literal.
            Assert.True(rs.UpdateDBRSSettings("web'host", cs));
            Assert.True(rs.UpdateDBSettings("webhost", cs));
            Assert.True(setup.SetAutoClose("X", "Nothing"));

            // Each entry is "[database] batch", so the asserts below also check which database
            // each statement ran in.
            string[] journal = ReportingServicesMachine.Journal("RSDBSET");
            Assert.Contains("[ION_Network] UPDATE dbo.CFG_ItemValue SET Value = N'http://web''host/ReportServer/reportservice2005.asmx' WHERE ItemID = (SELECT ItemID FROM dbo.CFG_Item WHERE ItemName = N'reportServerConfigurationServiceURL')", journal);
            Assert.Contains("[ION_Network] UPDATE dbo.CFG_ItemValue SET Value = N'http://webhost/ionreportdataservice/ReportDataService.asmx' WHERE ItemID = (SELECT ItemID FROM dbo.CFG_Item WHERE ItemName = N'WebServiceUrl')", journal);
            // AUTO_CLOSE is switched off for ReportServerTempDB from master.
            Assert.Contains("[master] ALTER DATABASE [ReportServerTempDB] SET AUTO_CLOSE OFF WITH NO_WAIT", journal);
        }

        [Fact]
        public void ConfigFilesGetTheirServerPagesAndConnections()
        {
            string config = Write("rsweb.config", "<a href=\"http://[ServerName]/[ReportServer]\" />");
            // An empty server name fails.
            Assert.False(rs.UpdateReportServerConfig(folder, "rsweb.config", "", "NOPE", "RS"));
            // With an empty last argument, the [ReportServer] placeholder still ends up as plain
            // ReportServer.
            Assert.True(rs.UpdateReportServerConfig(folder, "rsweb.config", "srv", "NOPE", ""));
            Assert.Equal("<a href=\"http://srv/ReportServer\" />", File.ReadAllText(config));
            Assert.False(rs.UpdateReportServerConfig(folder, "missing.config", "srv", "NOPE", "RS"));

            string web = Write("web.config", "<page>Reports/Reports_Main.aspx</page>");
            // Mode 1 changes Reports/Reports_Main.aspx to WebReach/WebReach_Main.aspx, and mode 0
            // changes it back on the same file.
            Assert.True(rs.UpdateWebConfig(web, 1));
            Assert.Equal("<page>WebReach/WebReach_Main.aspx</page>", File.ReadAllText(web));
            Assert.True(rs.UpdateWebConfig(web, 0));
            Assert.Equal("<page>Reports/Reports_Main.aspx</page>", File.ReadAllText(web));
            Assert.False(rs.UpdateWebConfig(web + ".missing", 1));

            string database = Write("db.config", "<value xsi:type=\"xsd:string\">server=(local);database=ION_Network;uid=ION;pwd=PLACEHOLDER_NETWORK_PASSWORD;</value>");
            // The host is trimmed, so " dbhost " replaces (local), and the given password replaces
            // the pwd value.
            Assert.True(rs.UpdateDatabaseConfig(" dbhost ", database, "s3cret"));
            Assert.Equal("<value xsi:type=\"xsd:string\">server=dbhost;database=ION_Network;uid=ION;pwd=s3cret;</value>", File.ReadAllText(database));
        }

        [Fact]
        public void UpdateRSConfigAddsTheExtensionAndACodeGroupPerAssemblyAndReplacesTheRenderers()
        {
            // Version 9.x makes a 2005 instance. The returned SQLPath ends in a separator.
            string sqlPath = machine.Install("UPD05", "9.00.1399.06");
            rs.SetInstance("UPD05");
            string extensions = Directory.CreateDirectory(Path.Combine(folder, "ext")).FullName;
            File.WriteAllText(Path.Combine(extensions, "Viewer.dll"), "");
            string serverConfig = Path.Combine(sqlPath, "ReportServer", "rsreportserver.config");
            // A renderer named OLD is here so the test can show that the renderer list is
            // replaced, not added to.
            File.WriteAllText(serverConfig, "<Configuration><Extensions><Data /><Render><Extension Name=\"OLD\" /></Render></Extensions></Configuration>");
            string policy = Path.Combine(sqlPath, "ReportServer", "rssrvpolicy.config");
            // The FirstMatchCodeGroup already holds one group, First, and the new one must follow
            // it.
            File.WriteAllText(policy, "<configuration><CodeGroup><CodeGroup class=\"FirstMatchCodeGroup\"><CodeGroup Name=\"First\" /></CodeGroup></CodeGroup></configuration>");

            // A DLL's own path is refused; the argument must be the folder that holds it.
            Assert.False(rs.UpdateRSConfig(Path.Combine(extensions, "Viewer.dll")));
            Assert.True(rs.UpdateRSConfig(extensions));

            XElement server = XElement.Load(serverConfig);
            Assert.Equal("IONViewController", (string)server.Element("Extensions").Element("Data").Element("Extension").Attribute("Name"));
            Assert.DoesNotContain("OLD", server.ToString());
            Assert.Contains("PDF_A4Landscape", server.ToString());
            XElement group = XElement.Load(policy).Element("CodeGroup").Element("CodeGroup");
            // FirstNode.NextNode is the second child, so the new group comes right after First.
            Assert.Equal("ViewControllerExtensionCodeGroup", (string)((XElement)group.FirstNode.NextNode).Attribute("Name"));
            // The membership Url is the instance's ReportServer\bin path, written with
            // backslashes, followed by the DLL's name.
            Assert.Equal(sqlPath + @"\ReportServer\bin\Viewer.dll", (string)((XElement)group.FirstNode.NextNode).Element("IMembershipCondition").Attribute("Url"));
        }

        [Fact]
        public void FilesAreCopiedIntoTheReportServerAndDesignerFolders()
        {
            string sqlPath = machine.Install("CPY05", "9.00.1399.06");
            File.WriteAllText(Path.Combine(folder, "Viewer.dll"), "viewer");
            Directory.CreateDirectory(Path.Combine(folder, "lang", "sub"));
            File.WriteAllText(Path.Combine(folder, "lang", "sub", "Strings.resources.dll"), "strings");

            // No instance is selected yet, so there is no ReportServer folder to copy into.
            Assert.False(rs.CopyRSbinFile(folder, "Viewer.dll"));
            rs.SetInstance("CPY05");
            Assert.True(rs.CopyRSbinFile(folder, "Viewer.dll"));
            Assert.Equal("viewer", File.ReadAllText(Path.Combine(sqlPath, "ReportServer", "bin", "Viewer.dll")));
            // The language folder lands under bin\de, and its subfolders are kept.
            Assert.True(rs.CopyRSLanguageFolder(Path.Combine(folder, "lang"), "de", "true"));
            Assert.True(File.Exists(Path.Combine(sqlPath, "ReportServer", "bin", "de", "sub", "Strings.resources.dll")));

            Assert.True(rs.CopyVS90File(folder, "Viewer.dll"));
            // InstallDir is set to the parent of PrivateAssemblies, and the copy must go into
            // PrivateAssemblies under it.
            string designer = Directory.CreateDirectory(Path.Combine(folder, "vs8", "PrivateAssemblies")).Parent.FullName;
            using (var key = TestMachine.Key(@"SOFTWARE\Microsoft\VisualStudio\8.0"))
                key.SetValue("InstallDir", designer);
            Assert.True(rs.CopyVS80File(folder, "Viewer.dll"));
            Assert.True(File.Exists(Path.Combine(designer, "PrivateAssemblies", "Viewer.dll")));
        }

        [Fact]
        public void TheProductKeyGetsTheReportServerAndItsPath()
        {
            // Creating and closing the key makes sure it exists before SetRegKey points at it.
            TestMachine.Key(@"SOFTWARE\TsRsProduct").Dispose();

            rs.SetRegKey(@"SOFTWARE\TsRsProduct");
            Assert.True(rs.SetReportServerKey("rshost"));
            Assert.True(rs.SetReportServerPath("/rs/bin"));

            Assert.Equal("rshost", TestMachine.Value(@"SOFTWARE\TsRsProduct", "ReportServer"));
            Assert.Equal("/rs/bin", TestMachine.Value(@"SOFTWARE\TsRsProduct", "ReportServerPath"));
            // This key was never created, and SetReportServerKey fails rather than making it.
            rs.SetRegKey(@"SOFTWARE\TsNoProduct");
            Assert.False(rs.SetReportServerKey("rshost"));
        }

        [Fact]
        public void GrantASPNETAccessRunsBothToolsAndLogsWhereTheyAreAbsent()
        {
            // The tool folder depends on whether the OS is 64-bit.
            string framework = CommonClass.osType64bit ? "Framework64" : "Framework";
            string[] tools = { Path.Combine(folder, "Microsoft.NET", framework, "v2.0.50727"), Path.Combine(folder, "Microsoft.NET", framework, "v4.0.30319") };
            // windir is global to the process, so it is restored in finally. This assembly turns
            // off parallel test runs.
            string windir = Environment.GetEnvironmentVariable("windir");
            try
            {
                // Pointing windir at the test folder makes GrantASPNETAccess look for both
                // aspnet_regiis tools under it.
                Environment.SetEnvironmentVariable("windir", folder);
                rs.GrantASPNETAccess();
                // With neither tool present, two log messages name the missing file, one for each
                // framework version.
                Assert.Equal(2, TestMachine.LogMessages().Count(message => message.StartsWith("ApplicationName='" + folder) && message.EndsWith("Cannot find the specified file")));

                foreach (string tool in tools)
                    TestRun.ArgumentEcho(Directory.CreateDirectory(tool).FullName, "aspnet_regiis.exe");
                rs.GrantASPNETAccess();
                // The echoed "-ga ASPNET" reaches the log once for each tool, so both tools ran.
                Assert.Equal(2, TestMachine.LogMessages().Count(message => message.Trim() == "-ga ASPNET"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("windir", windir);
            }
        }
    }
}
