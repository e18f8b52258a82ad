using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;

namespace Installer.Tests
{
    /// <summary>Sets up what is installed on the test run's machine, in its own registry.</summary>
    static class TestMachine
    {
        public const string Services = @"SYSTEM\CurrentControlSet\Services\";

        public static RegistryKey Key(string path)
        {
            return Registry.LocalMachine.CreateSubKey(path);
        }

        /// <summary>A service with its start type (2 auto, 3 manual, 4 disabled), stopped unless running.</summary>
        public static string AddService(string name, int start, bool running = false, string displayName = null)
        {
            using (RegistryKey key = Key(Services + name))
            {
                key.SetValue("DisplayName", displayName ?? name + " display");
                key.SetValue("Start", start);
                key.SetValue("Status", running ? 4 : 1);
            }
            return name;
        }

        public static object Value(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        public static bool Running(string service)
        {
            return (int)Value(Services + service, "Status") == 4;
        }

        /// <summary>The messages of the install log's entries so far.</summary>
        public static string[] LogMessages()
        {
            string file = GlobalLog.GetLogFileName();
            return File.Exists(file) ? XElement.Load(file).Elements("Log").Select(e => (string)e.Attribute("Message")).ToArray() : new string[0];
        }
    }
}
