using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Installer.Tests
{
    /// <summary>
    /// Installs Reporting Services instances on the test run's machine as setup would, and removes
    /// them again, so each test sees only its own instances.
    /// </summary>
    class ReportingServicesMachine : IDisposable
    {
        public const string InstanceNames = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\";
        public readonly string Folder = TestRun.NewFolder();

        /// <summary>An instance with Setup\Version, SQLPath (ending in a separator), RSVirtualRootServer and its service.</summary>
        public string Install(string instance, string version, string rsConfiguration = null)
        {
            string sqlPath = Path.Combine(Folder, instance) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(sqlPath, "ReportServer", "bin"));
            using (RegistryKey names = TestMachine.Key(InstanceNames + "RS"))
                names.SetValue(instance, "RS." + instance);
            using (RegistryKey setup = TestMachine.Key(@"SOFTWARE\Microsoft\Microsoft SQL Server\RS." + instance + @"\Setup"))
            {
                setup.SetValue("Version", version);
                setup.SetValue("SQLPath", sqlPath);
                setup.SetValue("RSVirtualRootServer", "ReportServer");
                setup.SetValue("SqlProgramDir", Path.Combine(Folder, "program") + Path.DirectorySeparatorChar);
                if (rsConfiguration != null)
                    setup.SetValue("RSConfiguration", rsConfiguration);
            }
            TestMachine.AddService(instance == "MSSQLSERVER" ? "ReportServer" : "ReportServer$" + instance, 2);
            return sqlPath;
        }

        public static string State(string instance, string name)
        {
            object value = TestMachine.Value(@"SOFTWARE\StandIns\ReportServer\" + instance, name);
            return value is string[] ? string.Join(";", (string[])value) : Convert.ToString(value);
        }

        /// <summary>The batches that the SQL Server stand-in ran on that server, each as "[database] batch".</summary>
        public static string[] Journal(string server)
        {
            return (string[])TestMachine.Value(@"SOFTWARE\StandIns\SqlServer\" + Uri.EscapeDataString(server.ToLowerInvariant()), "Journal") ?? new string[0];
        }

        public void Dispose()
        {
            using (RegistryKey names = Registry.LocalMachine.OpenSubKey(InstanceNames + "RS", true))
            {
                if (names == null)
                    return;
                foreach (string name in names.GetValueNames())
                    names.DeleteValue(name);
            }
            Registry.LocalMachine.DeleteSubKeyTree(InstanceNames + "RS");
        }
    }
}
