// Stand-in for WMI's Win32_Service class (System.Management), over the services that the
// ServiceController stand-in keeps in HKLM\SYSTEM\CurrentControlSet\Services: StartMode from Start,
// StartName from ObjectName, and the methods ChangeStartMode and Change (its StartName, and its
// StartPassword, which the stand-in keeps under HKLM\SOFTWARE\StandIns\ServicePasswords).
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Management;
    using Microsoft.Win32;

    internal class Win32Service : WmiClass
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private static readonly string[] StartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };
        private static readonly string[] ChangeParameters =
        {
            "DisplayName", "PathName", "ServiceType", "ErrorControl", "StartMode", "DesktopInteract",
            "StartName", "StartPassword", "LoadOrderGroup", "LoadOrderGroupDependencies", "ServiceDependencies"
        };

        public override string Name
        {
            get { return "Win32_Service"; }
        }

        public override IEnumerable<string> Keys()
        {
            using (RegistryKey services = StandInRegistry.Open(ServicesKey))
            {
                return services == null ? new string[0] : services.GetSubKeyNames();
            }
        }

        public override object Get(string key, string property)
        {
            using (RegistryKey service = StandInRegistry.Open(ServicesKey + "\\" + key))
            {
                switch (property.ToLowerInvariant())
                {
                    case "name":
                        return key;
                    case "startmode":
                        return StartModes[(int)service.GetValue("Start", 3)];
                    case "startname":
                        return (string)service.GetValue("ObjectName", "LocalSystem");
                    default:
                        throw new ManagementException("Not found");
                }
            }
        }

        public override string[] Parameters(string method)
        {
            switch (method)
            {
                case "ChangeStartMode":
                    return new[] { "StartMode" };
                case "Change":
                    return ChangeParameters;
                default:
                    throw new ManagementException("Method not found");
            }
        }

        /// <summary>Returns 0 on success, 21 for an unknown start mode, 22 for an account this machine does not have.</summary>
        public override IDictionary<string, object> Invoke(string key, string method, IDictionary<string, object> input)
        {
            using (RegistryKey service = StandInRegistry.Open(ServicesKey + "\\" + key, true))
            {
                if (method == "ChangeStartMode")
                {
                    string mode = Convert.ToString(input["StartMode"]);
                    int start = Array.FindIndex(StartModes, m => m == mode || (m == "Auto" && mode == "Automatic"));
                    if (start < 0)
                        return Result(21);
                    service.SetValue("Start", start);
                    return Result(0);
                }

                object startName;
                // This stub applies only StartName and StartPassword and ignores the other
                // declared parameters, such as DisplayName, PathName and ServiceType, whereas
                // Win32_Service.Change in WMI also changes those.
                if (input.TryGetValue("StartName", out startName) && startName != null)
                {
                    if (!IsAccount((string)startName))
                        return Result(22);
                    service.SetValue("ObjectName", startName);
                }
                object startPassword;
                if (input.TryGetValue("StartPassword", out startPassword) && startPassword != null)
                {
                    using (RegistryKey passwords = StandInRegistry.Open(StandInRegistry.Root + @"\ServicePasswords", true))
                        passwords.SetValue(key, startPassword);
                }
                return Result(0);
            }
        }

        /// <summary>Built-in service accounts, and local users.</summary>
        private static bool IsAccount(string account)
        {
            return string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase) ||
                   account.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase) ||
                   StandInMachine.IsLocalUser(account);
        }
    }
}
