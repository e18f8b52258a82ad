// Stand-in support: the state that a fresh machine has from the start, written to the stand-ins'
// registry (StandInRegistry) on first use: for WinNT:// the machine's SID and the built-in Users and
// Administrators groups; for IIS:// the Default Web Site (id 1, binding http *:80:) with its Root,
// DefaultAppPool, and the running W3SVC service with IIS's version (Parameters\MajorVersion 7).
namespace Stubs
{
    using System;
    using System.DirectoryServices;
    using System.Security.Principal;
    using Microsoft.Win32;

    internal static class StandInMachine
    {
        private const string AdsiRoot = StandInRegistry.Root + @"\ADSI\";

        public static void Seed(string provider)
        {
            using (RegistryKey existing = StandInRegistry.Open(AdsiRoot + provider))
            {
                if (existing != null)
                    return;
            }
            if (provider == "WinNT")
            {
                var random = new Random();
                using (RegistryKey machine = StandInRegistry.Open(AdsiRoot + provider, true))
                {
                    machine.SetValue("(MachineSid)", string.Format("S-1-5-21-{0}-{1}-{2}", random.Next(), random.Next(), random.Next()));
                    machine.SetValue("(NextRid)", 1000);
                }
                // Only these two groups are seeded; a fresh Windows machine also has accounts such
                // as Administrator and Guest and further built-in groups.
                Add(provider, "Users", "Group", "objectSid", Binary(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null)));
                Add(provider, "Administrators", "Group", "objectSid", Binary(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)));
            }
            else if (provider == "IIS")
            {
                Add(provider, "W3SVC", "IIsWebService");
                Add(provider, @"W3SVC\1", "IIsWebServer", "ServerComment", "Default Web Site", "Bindings", new[] { "http *:80:" });
                Add(provider, @"W3SVC\1\Root", "IIsWebVirtualDir", "Path", @"C:\inetpub\wwwroot");
                Add(provider, @"W3SVC\AppPools", "IIsApplicationPools");
                Add(provider, @"W3SVC\AppPools\DefaultAppPool", "IIsApplicationPool");
                using (RegistryKey service = StandInRegistry.Open(@"SYSTEM\CurrentControlSet\Services\W3SVC", true))
                {
                    service.SetValue("DisplayName", "World Wide Web Publishing Service");
                    service.SetValue("Start", 2);
                    service.SetValue("Status", 4);
                    service.CreateSubKey("Parameters").SetValue("MajorVersion", 7);
                }
            }
        }

        /// <summary>A local user of this machine, named name, .\name or MACHINE\name.</summary>
        public static bool IsLocalUser(string account)
        {
            int slash = account.IndexOf('\\');
            string machine = slash < 0 ? "." : account.Substring(0, slash);
            if (machine != "." && !machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return false;
            using (var user = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + account.Substring(slash + 1)))
            {
                return user.Exists && string.Equals(user.SchemaClassName, "User", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>A new account's SID: the machine's SID and the next relative id.</summary>
        public static byte[] NewSid()
        {
            using (RegistryKey machine = StandInRegistry.Open(AdsiRoot + "WinNT", true))
            {
                int rid = (int)machine.GetValue("(NextRid)");
                machine.SetValue("(NextRid)", rid + 1);
                return Binary(new SecurityIdentifier(machine.GetValue("(MachineSid)") + "-" + rid));
            }
        }

        private static byte[] Binary(SecurityIdentifier sid)
        {
            var binary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binary, 0);
            return binary;
        }

        private static void Add(string provider, string path, string schemaClass, params object[] properties)
        {
            using (RegistryKey key = StandInRegistry.Open(AdsiRoot + provider + "\\" + path, true))
            {
                key.SetValue("(Class)", schemaClass);
                key.SetValue("(Name)", path.Substring(path.LastIndexOf('\\') + 1));
                for (int i = 0; i < properties.Length; i += 2)
                    key.SetValue((string)properties[i], properties[i + 1]);
            }
        }
    }
}
