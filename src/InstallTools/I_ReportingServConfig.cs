/*
 * Declares the Reporting Services configuration contract. Most members answer with a bool; a few
 * return text, one returns an ArrayList, and a handful of setters return nothing. Apart from a
 * BackgroundWorker, a RegistryKey and out results, the parameters are strings, ints and bools.
 */
using System.Collections;
using System.ComponentModel;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    /// <summary>
    /// Reporting Services configuration steps that the installer engine calls: detection, database,
    /// identity, URL and role setup for 2005 and 2008 instances, and the files and registry values
    /// of the product.
    /// </summary>
    public interface I_ReportingServConfig
    {
        void ChangeServerName(string serverName);
        bool UpdateReportServerConfig(string filePath, string fileName, string serverName, string reportServerInstanceName, string reportServerRoot);
        string GetRSVersion(string instanceName);
        bool IsOSXP();
        bool IsRSConfigured(string RSInstanceName);
        bool IsRSRemoteConfigured(string RSServerName, string gConnectionStr);
        bool IsRSInstalled();
        bool UpdateDBRSSettings(string serverName, string sConnectionString);
        bool UpdateDBSettings(string serverName, string sConnectionString);
        void SetConnectionString(string connectionStr);
        bool SetAutoClose(string InstanceName, string reportServer);
        void SetRegKey(string prodRegKey);
        void SetInstance(string instance);
        bool UpdateWebConfig(string fileName, int makeWebReachDefault);
        void GrantASPNETAccess();
        bool VerifyConfiguration(string instanceName);
        /// <summary>
        /// Overloaded with the BackgroundWorker form below. Leaving the worker aside, the two take
        /// six and twelve values, so a match by name and that count tells them apart.
        /// </summary>
        bool ConfigureRSDatabase(string userName, string userPass, string DBServerName, string AppServerName, string InstanceName, string sIONWeb);
        bool SimpleRSConfigure(string databaseServerName, string reportServerName, string databaseInstanceName, string reportServerInstanceName, string connectionString, string userName, string userPass, bool forceConfig);
        bool ConfigureRSDatabase(BackgroundWorker bw, int sleepPeriod, string userName, string userPass, string databaseServerMachineName, string appServerMachineName, string databaseInstanceSuffix, string reportingServicesInstanceSuffix, string reportServerVirtualDir, string reportManagerVirtualDir, string rsDbName, bool forceConfiguration, bool createNewRSDatabases);
        /// <summary>
        /// Returns an ArrayList, which a caller printing results as the runner does writes one item
        /// per line; the Delim forms below return a single string instead.
        /// </summary>
        ArrayList GetReportServerInstanceList(string sqlInstance);
        string GetReportServerInstanceListDelim();
        string GetReportServerInstanceListDelimInst(string sqlInstance);
        /// <summary>
        /// The two readRegistryValue overloads differ only in the out type, string or string[].
        /// Both take four values, so name and count alone can't choose between them.
        /// </summary>
        bool readRegistryValue(RegistryKey parentKey, string subKey, string valueName, out string value);
        bool readRegistryValue(RegistryKey parentKey, string subKey, string valueName, out string[] value);
        bool readRegistryValueX64(RegistryKey parentKey, string subKey, string valueName, out string value);
        bool DoesRSExist(string reportServerInstance);
        string GetSQLRegEntry(string SQLInstanceName, string keyName);
        bool AddNewRoleAssignment(string userName);
        bool SetupEEMReportViewer();
        bool SetupEEMReportViewer2008(string rsServerName, string rsInstanceName);
        bool SetReportServerKey(string serverRS);
        bool SetReportServerPath(string path);
        bool UpdateRSConfig(string extensionDllPath);
        bool UpdateDatabaseConfig(string serverName, string fileName, string IONpass);
        bool CopyRSbinFile(string filePath, string fileName);
        string GetRSPath();
        bool CopyRSLanguageFolder(string sourceFolder, string locale, string overwrite);
        bool CopyVS80File(string filePath, string fileName);
        bool CopyVS90File(string filePath, string fileName);
        bool ConfigureReportServer2008Simple(string userName, string userPass, string databaseServerName, string databaseInstanceName, string reportServerName, string reportInstanceName, string connectionString, bool forceConfig);
        bool IsReportServerFunctioning2008(string serverName, string instanceName, int timeoutValue);
        /// <summary>
        /// The default 100000 is compiled into calls made through this interface that omit
        /// timeoutValue. Reflection calls get no default and must pass it.
        /// </summary>
        bool AddRoleAssignment2008(string userName, string serverName, string instanceName, int timeoutValue = 100000);
        /// <summary>
        /// Compared with ConfigureReportServer2008Simple, userPass gives way to sqlUserName and
        /// sqlUserPass, and encryptPass and encryptPath follow forceConfig, which is no longer
        /// last.
        /// </summary>
        bool ConfigureReportServer2008(string userName, string sqlUserName, string sqlUserPass, string databaseServerName, string databaseInstanceName, string reportServerName, string reportInstanceName, string connectionString, bool forceConfig, string encryptPass, string encryptPath);
    }
}
