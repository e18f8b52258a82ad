// Stand-in for the Reporting Services WMI configuration provider (System.Management). Namespace
// root\Microsoft\SqlServer\ReportServer\v9\Admin serves MSReportServer_ConfigurationSetting and
// MSReportManager_ConfigurationSetting with one object per 2005 instance, and
// root\Microsoft\SqlServer\ReportServer\RS_<instance>\v10\admin serves MSReportServer_ConfigurationSetting
// for a 2008 instance. The instances are those that setup wrote to
// HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS, each with its Setup\Version (9.x
// or 10.x). What the configuration methods set is kept under HKLM\SOFTWARE\StandIns\ReportServer\<instance>;
// each method answers HRESULT 0 or an error HRESULT.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Linq;
    using System.Management;
    using System.Security.Cryptography;
    using Microsoft.Win32;

    /// <summary>One report server instance: its setup keys and its configuration.</summary>
    internal class ReportServerInstance
    {
        public const string InstanceNames = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS";
        private const int Failed = unchecked((int)0x80004005);

        public ReportServerInstance(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The installed instances whose Setup\Version starts with the major version.</summary>
        public static IEnumerable<ReportServerInstance> Installed(string majorVersion)
        {
            using (RegistryKey names = StandInRegistry.Open(InstanceNames))
            {
                if (names == null)
                    return new ReportServerInstance[0];
                return names.GetValueNames().Select(name => new ReportServerInstance(name))
                    .Where(instance => instance.Setup("Version").StartsWith(majorVersion + ".")).ToList();
            }
        }

        public string Setup(string valueName)
        {
            using (RegistryKey names = StandInRegistry.Open(InstanceNames))
            using (RegistryKey setup = StandInRegistry.Open(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + names.GetValue(Name) + @"\Setup"))
            {
                return setup == null ? "" : Convert.ToString(setup.GetValue(valueName, ""));
            }
        }

        public object this[string name]
        {
            get
            {
                using (RegistryKey key = StandInRegistry.Open(StandInRegistry.Root + @"\ReportServer\" + Name))
                    return key == null ? null : key.GetValue(name);
            }
            set
            {
                using (RegistryKey key = StandInRegistry.Open(StandInRegistry.Root + @"\ReportServer\" + Name, true))
                    key.SetValue(name, value);
            }
        }

        public string Text(string name)
        {
            return Convert.ToString(this[name] ?? "");
        }

        public string[] List(string name)
        {
            return (string[])this[name] ?? new string[0];
        }

        public string ServiceName
        {
            get { return Name == "MSSQLSERVER" ? "ReportServer" : "ReportServer$" + Name; }
        }

        /// <summary>The installation's symmetric key, made when the instance is first configured.</summary>
        private byte[] EncryptionKey
        {
            get
            {
                if (this["EncryptionKey"] == null)
                {
                    var key = new byte[32];
                    using (var random = RandomNumberGenerator.Create())
                        random.GetBytes(key);
                    this["EncryptionKey"] = key;
                }
                return (byte[])this["EncryptionKey"];
            }
        }

        /// <summary>A database connection is set to a database that exists, and the installation's key is registered.</summary>
        public bool IsInitialized
        {
            get
            {
                string database = Text("DatabaseName");
                return database != "" && Text("KeyDeleted") == "" &&
                       new SqlStore(Text("DatabaseServerName")).Names("Databases").Contains(database, StringComparer.OrdinalIgnoreCase);
            }
        }

        public object Property(string property)
        {
            switch (property.ToLowerInvariant())
            {
                case "instancename":
                    return Name;
                case "isinitialized":
                    return IsInitialized;
                case "pathname":
                    return Setup("SQLPath").TrimEnd('\\') + @"\ReportServer\rsreportserver.config";
                case "installationid":
                    if (this["InstallationID"] == null)
                        this["InstallationID"] = Guid.NewGuid().ToString();
                    return Text("InstallationID");
                case "virtualdirectoryreportserver":
                case "virtualdirectoryreportmanager":
                case "databasename":
                case "databaseservername":
                    return Text(property);
                default:
                    throw new ManagementException("Not found");
            }
        }

        public IDictionary<string, object> Invoke(string method, IDictionary<string, object> input, bool reportManager)
        {
            Func<string, string> text = name => Convert.ToString(input.ContainsKey(name) ? input[name] : null);
            string database = text("DatabaseName");
            switch (method)
            {
                case "CreateVirtualDirectory":
                    string name = text("Name");
                    using (var root = new DirectoryEntry(text("IISPath")))
                    using (DirectoryEntry directory = root.Children.Add(name, "IIsWebVirtualDir"))
                    {
                        if (!new DirectoryEntry(text("IISPath") + "/" + name).Exists)
                        {
                            directory.Properties["Path"].Value = Setup("SQLPath").TrimEnd('\\') + (reportManager ? @"\ReportManager" : @"\ReportServer");
                            directory.Invoke("AppCreate", true);
                            directory.CommitChanges();
                        }
                    }
                    this[reportManager ? "VirtualDirectoryReportManager" : "VirtualDirectoryReportServer"] = name;
                    return Result(0);
                // This stub does nothing and reports success, unlike the real provider, which
                // changes the virtual directory mappings.
                case "ResetVirtualDirectoryMappings":
                    return Result(0);
                case "SetVirtualDirectory":
                    string property = text("Application") == "ReportServerWebService" ? "VirtualDirectoryReportServer" :
                                      text("Application") == "ReportManager" ? "VirtualDirectoryReportManager" : null;
                    if (property == null)
                        return Result(Failed, "Error", "Unknown application: " + text("Application"));
                    this[property] = text("VirtualDirectory");
                    return Result(0, "Error", "");
                // Only the list kept with the instance changes here, whereas the real provider
                // also reserves or removes the URL in HTTP.SYS.
                case "ReserveURL":
                case "RemoveURL":
                    string urls = "Urls_" + text("Application");
                    bool reserved = List(urls).Contains(text("URLString"), StringComparer.OrdinalIgnoreCase);
                    if (reserved == (method == "ReserveURL"))
                        return Result(unchecked((int)0x800700B7), "Error", (reserved ? "The URL is already reserved: " : "The URL is not reserved: ") + text("URLString"));
                    this[urls] = method == "ReserveURL" ? List(urls).Concat(new[] { text("URLString") }).ToArray()
                                                        : List(urls).Where(url => !url.Equals(text("URLString"), StringComparison.OrdinalIgnoreCase)).ToArray();
                    return Result(0, "Error", "");
                // The script here only creates the two empty databases, whereas the real one also
                // creates the report server's tables and other objects.
                case "GenerateDatabaseCreationScript":
                    return Result(0, "Script", string.Format("CREATE DATABASE [{0}]\nGO\nCREATE DATABASE [{0}TempDB]\nGO\n", database.Replace("]", "]]")));
                // The script here only adds the user to RSExecRole in both databases, whereas the
                // real script also creates the login and grants rights in master and msdb.
                case "GenerateDatabaseRightsScript":
                    return Result(0, "Script", string.Format("USE [{0}]\nGO\nEXEC sp_addrolemember N'RSExecRole', N'{1}'\nGO\nUSE [{0}TempDB]\nGO\nEXEC sp_addrolemember N'RSExecRole', N'{1}'\nGO\n",
                        database.Replace("]", "]]"), text("UserName").Replace("'", "''")));
                // The password is not kept and no connection is tried: this stub only checks that
                // the database exists on the server, whereas the real provider stores the
                // credentials encrypted in its configuration.
                case "SetDatabaseConnection":
                    if (!new SqlStore(text("Server")).Names("Databases").Contains(database, StringComparer.OrdinalIgnoreCase))
                        return Result(Failed);
                    this["DatabaseServerName"] = text("Server");
                    this["DatabaseName"] = database;
                    this["CredentialsType"] = text("CredentialsType");
                    this["DatabaseUserName"] = text("UserName");
                    return Result(0);
                case "SetWebServiceIdentity":
                case "SetReportManagerIdentity":
                    if (!new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + text("ApplicationPool")).Exists)
                        return Result(Failed);
                    this[method == "SetWebServiceIdentity" ? "WebServiceApplicationPool" : "ReportManagerApplicationPool"] = text("ApplicationPool");
                    return Result(0);
                case "SetReportServerURLs":
                    this["ReportServerVirtualDirectory"] = text("ReportServerVirtualDirectory");
                    this["ReportServerUrl"] = text("ReportServerUrl");
                    return Result(0);
                // The states are only recorded as text, whereas the real provider starts or stops
                // the Windows service and switches the web service and Report Manager on or off.
                case "SetServiceState":
                    foreach (string state in new[] { "EnableWindowsService", "EnableWebService", "EnableReportManager" })
                        this[state] = text(state);
                    return Result(0);
                // Only the account is written to the service's ObjectName, and the password and
                // UseBuiltInAccount are ignored here, unlike the real provider, which changes the
                // service's logon with them.
                case "SetWindowsServiceIdentity":
                    using (RegistryKey service = StandInRegistry.Open(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
                    {
                        if (service == null)
                            return Result(Failed);
                    }
                    using (RegistryKey service = StandInRegistry.Open(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true))
                        service.SetValue("ObjectName", text("Account"));
                    return Result(0);
                // Only a flag is set here, which IsInitialized and BackupEncryptionKey read,
                // whereas the real provider removes the key from the report server database.
                case "DeleteEncryptionKey":
                    if (text("InstallationID") != (string)Property("InstallationID"))
                        return Result(Failed);
                    this["KeyDeleted"] = "1";
                    return Result(0);
                // The key file is this stub's own format from Protect, so only
                // RestoreEncryptionKey here can read it, not the real provider.
                case "BackupEncryptionKey":
                    if (Text("KeyDeleted") != "")
                        return Result(Failed);
                    byte[] keyFile = Protect(EncryptionKey, text("Password"));
                    return Result(0, "KeyFile", keyFile, "Length", keyFile.Length);
                case "RestoreEncryptionKey":
                    byte[] key = Unprotect((byte[])input["KeyFile"], text("Password"));
                    if (key == null)
                        return Result(unchecked((int)0x80090005));
                    this["EncryptionKey"] = key;
                    this["KeyDeleted"] = "";
                    return Result(0);
                default:
                    throw new ManagementException("Method not found");
            }
        }

        private static IDictionary<string, object> Result(int hresult, params object[] values)
        {
            var result = new Dictionary<string, object> { { "HRESULT", hresult } };
            for (int i = 0; i < values.Length; i += 2)
                result[(string)values[i]] = values[i + 1];
            return result;
        }

        /// <summary>A key file: a salt, then the key and its hash encrypted with a key derived from the password.</summary>
        private static byte[] Protect(byte[] key, string password)
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            using (var sha = SHA256.Create())
            using (ICryptoTransform encryptor = Cipher(password, salt).CreateEncryptor())
            {
                byte[] plain = key.Concat(sha.ComputeHash(key)).ToArray();
                return salt.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
            }
        }

        /// <summary>The key, or null when the password is not the one the file was made with.</summary>
        private static byte[] Unprotect(byte[] keyFile, string password)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (ICryptoTransform decryptor = Cipher(password, keyFile.Take(16).ToArray()).CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(keyFile, 16, keyFile.Length - 16);
                    byte[] key = plain.Take(plain.Length - 32).ToArray();
                    return sha.ComputeHash(key).SequenceEqual(plain.Skip(key.Length)) ? key : null;
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private static Aes Cipher(string password, byte[] salt)
        {
            var derived = new Rfc2898DeriveBytes(password ?? "", salt, 10000);
            Aes aes = Aes.Create();
            aes.Key = derived.GetBytes(32);
            aes.IV = derived.GetBytes(16);
            return aes;
        }
    }

    /// <summary>MSReportServer_ConfigurationSetting or MSReportManager_ConfigurationSetting of one version.</summary>
    internal class ReportServerClass : WmiClass
    {
        private static readonly string[] Methods =
        {
            "CreateVirtualDirectory:IISPath,Name", "ResetVirtualDirectoryMappings:",
            "SetVirtualDirectory:Application,VirtualDirectory,Lcid", "ReserveURL:Application,URLString,Lcid", "RemoveURL:Application,URLString,Lcid",
            "GenerateDatabaseCreationScript:DatabaseName,Lcid,IsSharePointMode", "GenerateDatabaseRightsScript:UserName,DatabaseName,IsRemote,IsWindowsUser",
            "SetDatabaseConnection:Server,DatabaseName,CredentialsType,UserName,Password", "SetWebServiceIdentity:ApplicationPool",
            "SetReportManagerIdentity:ApplicationPool", "SetReportServerURLs:ReportServerUrl,ReportServerVirtualDirectory,ReportServerExternalUrl",
            "SetServiceState:EnableWindowsService,EnableWebService,EnableReportManager", "SetWindowsServiceIdentity:UseBuiltInAccount,Account,Password",
            "DeleteEncryptionKey:InstallationID", "BackupEncryptionKey:Password", "RestoreEncryptionKey:KeyFile,Length,Password"
        };

        private readonly string name;
        private readonly Func<IEnumerable<ReportServerInstance>> instances;

        private ReportServerClass(string name, Func<IEnumerable<ReportServerInstance>> instances)
        {
            this.name = name;
            this.instances = instances;
        }

        public override string Name
        {
            get { return name; }
        }

        /// <summary>The classes of a Reporting Services namespace, or null for another namespace.</summary>
        public static IEnumerable<WmiClass> Namespace(string namespacePath)
        {
            const string Prefix = @"root\microsoft\sqlserver\reportserver\";
            if (namespacePath == Prefix + @"v9\admin")
            {
                return new WmiClass[]
                {
                    new ReportServerClass("MSReportServer_ConfigurationSetting", () => ReportServerInstance.Installed("9")),
                    new ReportServerClass("MSReportManager_ConfigurationSetting", () => ReportServerInstance.Installed("9"))
                };
            }
            if (namespacePath.StartsWith(Prefix + "rs_") && namespacePath.EndsWith(@"\v10\admin"))
            {
                string instance = namespacePath.Substring(Prefix.Length + 3, namespacePath.Length - Prefix.Length - 3 - @"\v10\admin".Length);
                return new WmiClass[]
                {
                    new ReportServerClass("MSReportServer_ConfigurationSetting",
                        () => ReportServerInstance.Installed("10").Where(i => i.Name.Equals(instance, StringComparison.OrdinalIgnoreCase)))
                };
            }
            return null;
        }

        public override IEnumerable<string> Keys()
        {
            return instances().Select(instance => instance.Name);
        }

        public override object Get(string key, string property)
        {
            return new ReportServerInstance(key).Property(property);
        }

        public override string[] Parameters(string method)
        {
            string found = Methods.FirstOrDefault(m => m.StartsWith(method + ":"));
            if (found == null)
                throw new ManagementException("Method not found");
            return found.Substring(method.Length + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public override IDictionary<string, object> Invoke(string key, string method, IDictionary<string, object> input)
        {
            Parameters(method);
            return new ReportServerInstance(key).Invoke(method, input, name.StartsWith("MSReportManager"));
        }
    }
}
