/*
 * Configures SQL Server Reporting Services during setup. It finds installed instances through the
 * registry, then drives each instance's WMI configuration object to create virtual directories,
 * databases, rights scripts, URL reservations and identities, and it rewrites report server and
 * web config files as text or XML. Most entry points take the same path: RSConnect or
 * RSConnect2008 stores the chosen WMI object in the shared instance field, and the private step
 * methods then act on that field and do nothing when it is null. The WMI paths, RSVersion and
 * gRSInstanceName are also shared: GetRSVersion and GetRSInstanceList2008 rewrite WmiNamespace, so
 * a 2008 connect uses whatever namespace the last of those calls left. Nearly every method catches
 * its own exceptions, logs them through SetupLog and reports failure as false or an empty string.
 * The long configure methods retry a failed script or connection step after restarting the service
 * and reconnecting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Web.Services;
using System.Xml;
using System.Xml.XPath;
using System.DirectoryServices;
using Installer.InstallTools.RS2005;
using System.ComponentModel;



namespace Installer.InstallTools
{
    /// <summary>
    /// Its fields carry state from one call to the next: the connected WMI object, the instance
    /// name, the WMI paths and the SQL helper. Calls on one object therefore depend on the order in
    /// which they are made, and the configure methods rely on that order.
    /// </summary>
    public class ReportingServConfig : I_ReportingServConfig
    {
        /// <summary>
        /// Native registry entry points. readRegistryValueX64 and readRegistryKeyX64Exist use them
        /// to read HKEY_LOCAL_MACHINE when the managed Microsoft.Win32.Registry read finds nothing.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        public static extern int RegOpenKeyEx_DllImport(UIntPtr hKey, string subKey, uint options, int sam, out UIntPtr phkResult);

        /// <summary>
        /// readRegistryValueX64 calls this twice. The first call passes a null buffer so that
        /// lpcbData receives the needed size, and the second call passes a buffer of exactly that
        /// size.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        private static extern Int32 RegQueryValueEx_DllImport(UIntPtr hKey, string lpValueName, Int32 lpReserved, out UInt32 lpType, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] Byte[] lpData, ref UInt32 lpcbData);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegDeleteValue")]
        private static extern int RegDeleteValue(UIntPtr hKey, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)] ref string lpValueName);

        /// <summary>
        /// Both native helpers close the handle they opened through this call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
        private static extern int RegCloseKey(UIntPtr hKey);


        /// <summary>
        /// Reporting Services generation detected for the instance that GetRSVersion last checked.
        /// NotSet is the field's value on a fresh object until a version string is recognised.
        /// </summary>
        public enum ReportServerVersion
        {
            NotSet = 0,
            RS2005 = 1,
            RS2008 = 2
        }

        /// <summary>
        /// Registry key whose InstallRoot value SetupASPNET joins with cAspDotNetVersionString to
        /// locate aspnet_regiis.exe.
        /// </summary>
        private const string cAspDotNetRegistry = "SOFTWARE\\Microsoft\\.NETFramework";
        private const string cAspDotNetVersionString = "v2.0.50727";

        /// <summary>
        /// Default service, database and virtual directory name. Named instances get $name appended
        /// for the service and database, and _name appended for the 2008 virtual directories.
        /// </summary>
        private const string cReportServer = "ReportServer";
        private const string cReports = "Reports";
        /// <summary>
        /// Value name under the product key where SetReportServerPath records the ReportServer bin
        /// folder.
        /// </summary>
        private const string cReportServerPath = "ReportServerPath";
        /// <summary>
        /// Setup value under an instance's Setup key that holds the ReportServer virtual root. It
        /// is read through GetRSRegEntry by the 2005 paths and by ConfigureRSDatabase.
        /// </summary>
        private const string cRSRoot = "RSVirtualRootServer";
        /// <summary>
        /// Relative folder, joined to the instance's SQLPath, into which report server assemblies
        /// are copied.
        /// </summary>
        private const string cReportServerBin = "ReportServer\\bin";
        /// <summary>
        /// Setup value read by GetRSVersion. Its leading 9. or 10. selects RS2005 or RS2008.
        /// </summary>
        private const string cVersion = "Version";

        /// <summary>
        /// Name of the default instance. Passing it, or an empty name in the service and registry
        /// helpers, selects the unsuffixed service and database names.
        /// </summary>
        private const string cMSSQL = "MSSQLSERVER";
        /// <summary>
        /// Setup value giving the SQL Server program folder, under which SetupDatabaseConnection
        /// looks for rsconfig.exe.
        /// </summary>
        private const string cSQLDir = "SqlProgramDir";
        /// <summary>
        /// Setup value holding the instance's install folder. The copy, path and extension methods
        /// build every ReportServer path from it.
        /// </summary>
        private const string cSQLPath = "SQLPath";
        /// <summary>
        /// Suffix that names a report server database's companion temp database. For example,
        /// ReportServer$RS1 plus TempDB gives ReportServer$RS1TempDB.
        /// </summary>
        private const string cSQLTempDB = "TempDB";
        /// <summary>
        /// IsRSConfigured treats the RSConfiguration setup value as configured only when it equals
        /// this or cDefault.
        /// </summary>
        private const string cConfigured = "Configured";
        private const string cDefault = "Default";
        /// <summary>
        /// Database that UpdateDBRSSettings and UpdateDBSettings run their UPDATE statements
        /// against.
        /// </summary>
        private const string cNOMDatabase = "ION_Network";


        /// <summary>
        /// Start-page paths that UpdateWebConfig swaps for each other inside a config file.
        /// </summary>
        private const string cReportPage = "Reports/Reports_Main.aspx";
        private const string cWebReachPage = "WebReach/WebReach_Main.aspx";

        /// <summary>
        /// Application names passed to the 2008 WMI methods SetVirtualDirectory, ReserveURL and
        /// RemoveURL.
        /// </summary>
        private const string cRSWebService = "ReportServerWebService";
        private const string cRManager = "ReportManager";
        
        /// <summary>
        /// WMI namespace and class paths. They start as v9 paths on localhost. ChangeServerName
        /// swaps in a host name, and GetRSVersion or GetRSInstanceList2008 replace WmiNamespace
        /// with an instance's v10 path.
        /// </summary>
        private string WmiNamespace;
        private string WmiRSClass;
        private string WmiRMClass;

        /// <summary>
        /// Host used for the report server web service URLs and for the IIS application pool
        /// lookup. ChangeServerName does not touch it, so it stays localhost.
        /// </summary>
        private string RSServerName = "localhost";      
      
        /// <summary>
        /// IIS metabase path of the root of web site 1, passed as the parent path to
        /// CreateVirtualDirectory.
        /// </summary>
        private string WebRoot;
        /// <summary>
        /// Set only by GetRSVersion. It keeps its earlier value when a version string is not
        /// recognised.
        /// </summary>
        private ReportServerVersion RSVersion;

        /// <summary>
        /// Connection string that SetAutoClose uses only when it has to build its own ConfigureSQL.
        /// It is set through SetConnectionString.
        /// </summary>
        public string gConnectionStr = string.Empty;

        /// <summary>
        /// Instance name that RSConnect prefers when choosing among WMI objects, also used by the
        /// registry-based path and copy methods. RSConnect overwrites it with the first object's
        /// name when nothing matches.
        /// </summary>
        public string gRSInstanceName = "";

        /// <summary>
        /// The connected WMI configuration object, set by RSConnect or RSConnect2008. Every WMI
        /// step method reads it and skips its work while it is null.
        /// </summary>
        private ManagementObject instance;
        /// <summary>
        /// SQL helper that most database methods replace with one built from their own connection
        /// string. Its current connection therefore depends on the last method that set it.
        /// </summary>
        private ConfigureSQL config;

        /// <summary>
        /// HKLM subkey of the product's own registry key. SetReportServerKey and
        /// SetReportServerPath open it, so SetRegKey has to run before them.
        /// </summary>
        public string gprodRegKey = "";
        private CommonClass commonClassInst = new CommonClass();
        
        /// <summary>
        /// True only after BackupReportingServicesEncryptionKey returned a key copy.
        /// ConfigureReportServer2008 restores the key only while this is set.
        /// </summary>
        private bool _BackupSuccess;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ReportingServConfig()
        {
            // The defaults target a Reporting Services 2005 instance through the v9 WMI namespace
            // on the local machine. 2008 namespace paths are written later by GetRSVersion.
            instance = null;
            gRSInstanceName = string.Empty;
            config = null;
            WmiNamespace = @"\\localhost\root\Microsoft\SqlServer\ReportServer\v9\Admin";
            WmiRSClass = @"\\localhost\root\Microsoft\SqlServer\ReportServer\v9\admin:MSReportServer_ConfigurationSetting";
            // The Report Manager class path is what RSConnect(WmiRMClass) uses to switch the
            // shared object from Report Server to Report Manager in the 2005 configure paths.
            WmiRMClass = @"\\localhost\root\Microsoft\SqlServer\ReportServer\v9\admin:MSReportManager_ConfigurationSetting";
            WebRoot = "IIS://localhost/W3SVC/1/Root";
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="serverName"></param>
        public void ChangeServerName(string serverName)
        {
            WmiNamespace = WmiNamespace.Replace("localhost", serverName);
            WmiRSClass = WmiRSClass.Replace("localhost", serverName);
            WmiRMClass = WmiRMClass.Replace("localhost", serverName);
            WebRoot = WebRoot.Replace("localhost", serverName);
        }


        /// <summary>
        /// Update the ReportServer configuration file changing the Server Name and Report Server Name
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        /// <param name="serverName"></param>
        /// <param name="reportServerInstanceName"></param>
        /// <param name="reportServerRoot">the ReportServer virtual directory alias</param>
        /// <returns></returns>
        public bool UpdateReportServerConfig(string filePath, string fileName, string serverName, string reportServerInstanceName, string reportServerRoot)
        {
            try
            {
                // The file is treated as a template. Its [ServerName] and [ReportServer] markers
                // are replaced in the text, and the result is written back over the same file.
                string cfgFile = System.IO.Path.Combine(filePath, fileName);
                // A missing file gives false without a log entry.
                if (System.IO.File.Exists(cfgFile))
                {
                    string cfgFileContent = CommonClass.TryReadFile(cfgFile);

                    // An empty server name stops the method before anything is written.
                    if (serverName != string.Empty)
                    {
                        cfgFileContent = cfgFileContent.Replace("[ServerName]", serverName);
                        
                        // get reportserver virtual directory
                        if (reportServerRoot != string.Empty)
                        {
                            cfgFileContent = cfgFileContent.Replace("[ReportServer]", reportServerRoot);
                        }
                        else
                        {
                            // With no explicit root, the version is detected first so that
                            // GetReportServerDirectory uses the registry value for 2005 or the WMI
                            // property for 2008. For example, a 2008 instance RS1 yields its
                            // VirtualDirectoryReportServer value.
                            GetRSVersion(reportServerInstanceName);
                            string rsDir = string.Empty;
                            // GetReportServerDirectory falls back to the literal ReportServer when
                            // its lookup finds nothing, so the marker still gets a value.
                            rsDir = GetReportServerDirectory(reportServerInstanceName);
                            if (rsDir != string.Empty)
                            {
                                cfgFileContent = cfgFileContent.Replace("[ReportServer]", rsDir);
                            }

                            else
                            {
                                SetupLog.Write("Could not determine Virtual Root.");
                                return false;                                
                            }
                        }
                    }

                    else
                    {
                        SetupLog.Write("ServerName is invalid.");
                        return false;
                    }

                    // Reached only after both markers were handled. Any exception, including a
                    // read or write error, ends in false.
                    System.IO.File.WriteAllText(cfgFile, cfgFileContent);                    
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }




        /// <summary>
        /// Reads the instance's Version setup value and sets RSVersion from its leading number. A
        /// 10.x version also points WmiNamespace and WmiRSClass at that instance's v10 admin
        /// namespace, which later RSConnect2008 calls use. For example, instance RS1 with a 10.x
        /// version gives ...\ReportServer\RS_RS1\v10\admin. Returns the enum name, such as RS2008,
        /// or the previous value when the version is neither 9.x nor 10.x.
        /// </summary>
        public string GetRSVersion(string instanceName)
        {
            string version = GetRSRegEntry(instanceName, cVersion);

            if (version.StartsWith("10."))
            {
                RSVersion = ReportServerVersion.RS2008;
                // WmiRMClass is not rewritten here, so the Report Manager class path keeps its v9
                // form.
                WmiNamespace = @"\\localhost\root\Microsoft\SqlServer\ReportServer\RS_" + instanceName + @"\v10\admin";
                WmiRSClass = @"\\localhost\root\Microsoft\SqlServer\ReportServer\RS_" + instanceName + @"\v10\admin:MSReportServer_ConfigurationSetting";
            }
            else if (version.StartsWith("9."))
            {
                RSVersion = ReportServerVersion.RS2005;
            }

            else
            {
                // An unknown or missing version leaves RSVersion as it was, which is NotSet on a
                // fresh object, and VerifyConfiguration then returns false.
                SetupLog.Write("Couldn't determine RS version for instance " + instanceName + ".");
            }

            return RSVersion.ToString();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="RSInstanceName"></param>
        /// <returns></returns>
        private bool StartRSService(string RSInstanceName)
        {
            // Starts the Windows service for the instance. An empty name or MSSQLSERVER maps to
            // ReportServer, and any other name maps to ReportServer$<name>, so RS1 gives
            // ReportServer$RS1. StartServiceWithTimeout returns an empty string on success; any
            // other text is logged and gives false.
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_22"));
                NTServiceController sc = new NTServiceController();

                string startValue;

                if (RSInstanceName == string.Empty || RSInstanceName == cMSSQL)
                {
                    startValue = sc.StartServiceWithTimeout(cReportServer, 300);
                }
                else
                {
                    startValue = sc.StartServiceWithTimeout("ReportServer$" + RSInstanceName, 300);
                }

                if (startValue != string.Empty)
                {
                    SetupLog.Write(startValue);
                    return false;
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return true;
        }

        public bool IsOSXP()
        {
            int iMajor = Environment.OSVersion.Version.Major;
            int iMinor = Environment.OSVersion.Version.Minor;
            if (iMajor == 5 && iMinor == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="RSInstanceName"></param>
        /// <returns></returns>
        private bool ReStartRSService(string RSInstanceName)
        {
            // Stops and then starts the service, using the same name mapping as StartRSService. A
            // failed stop is only logged, and the start is tried anyway after a fixed pause. Only
            // the start's result or an exception decides the return value.
            string retVal;
            string ServiceName = string.Empty;
            try
            {
                NTServiceController sc = new NTServiceController();

                if (RSInstanceName == string.Empty || RSInstanceName == cMSSQL)
                {
                    ServiceName = cReportServer;
                }
                else
                {
                    ServiceName = "ReportServer$" + RSInstanceName;
                }

                retVal = sc.StopServiceWithTimeout(ServiceName, 300);

                if (retVal != string.Empty)
                {
                    SetupLog.Write(retVal);
                }

                // Gives the service ten seconds to finish stopping before the start request.
                System.Threading.Thread.Sleep(10000);

                retVal = sc.StartServiceWithTimeout(ServiceName, 300);
            }
            catch (Exception e)
            {

                SetupLog.Write(e.ToString());
                return false;
            }
            if (retVal != string.Empty)
            {
                SetupLog.Write(retVal);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="RSInstanceName"></param>
        /// <returns></returns>
        public bool IsRSConfigured(string RSInstanceName)
        {
            // Reads the RSConfiguration setup value through GetRSRegEntry, where an empty name
            // means MSSQLSERVER. Configured or Default count as configured; a missing value or any
            // other text gives false.
            RSInstanceName = CommonClass.RemoveWhiteSpace(RSInstanceName);

            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_23"));
                string value = GetRSRegEntry(RSInstanceName, "RSConfiguration");
                if (value == string.Empty)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_24"));
                    return false;
                }
                if (value == cConfigured || value == cDefault)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="RSServerName"></param>
        /// <param name="gConnectionStr"></param>
        /// <returns></returns>
        public bool IsRSRemoteConfigured(string RSServerName, string gConnectionStr)
        {
            // Counts as configured when a database named exactly ReportServer exists behind the
            // given connection string; instance-suffixed names such as ReportServer$RS1 are not
            // checked. The parameters shadow the fields of the same names, and the shared config
            // field is replaced by a new helper.
            RSServerName = CommonClass.RemoveWhiteSpace(RSServerName);
            gConnectionStr = CommonClass.RemoveWhiteSpace(gConnectionStr);

            bool retVal = false;

            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_25") + RSServerName);

                config = new ConfigureSQL();
                config.SetConnectionString(gConnectionStr);
                retVal = config.DatabaseExists(cReportServer);
                if (retVal)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_26"));
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return retVal;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsRSInstalled()
        {
            // Installed means the Instance Names\RS key exists. The managed registry read is tried
            // first and then the native call in readRegistryKeyX64Exist, so a key found in either
            // view counts.
            bool returnValue = false;
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_27"));
                returnValue = readRegistryKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS");

                if (returnValue == false)
                {
                    returnValue = readRegistryKeyX64Exist(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS");
                }

                return returnValue;

            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="sConnectionString"></param>
        /// <returns></returns>
        public bool UpdateDBRSSettings(string serverName, string sConnectionString)
        {
            try
            {
                serverName = CommonClass.RemoveWhiteSpace(serverName);
                sConnectionString = CommonClass.RemoveWhiteSpace(sConnectionString);

                SetupLog.Write(serverName);
                string sqlServerName = serverName.Replace("'", "''");
                config = new ConfigureSQL();
                config.SetConnectionString(sConnectionString);
                string sql = string.Empty;
                // GetReportServerDirectory runs once per statement and repeats its version and WMI
                // lookups for gRSInstanceName. For a named instance, SetInstance therefore has to
                // be called beforehand.
                sql = "UPDATE dbo.CFG_ItemValue SET Value = N'http://" + sqlServerName + "/" + this.GetReportServerDirectory(gRSInstanceName).Replace("'", "''") + "' WHERE ItemID = (SELECT ItemID FROM dbo.CFG_Item WHERE ItemName = N'reportServerRootURL')";
                SetupLog.Write(sql);

                // executeNonQuery reports through its returned string, which is only logged. Only
                // an exception makes the method return false.
                string returnValue = config.executeNonQuery(sql, cNOMDatabase);
                SetupLog.Write(returnValue);

                sql = "UPDATE dbo.CFG_ItemValue SET Value = N'http://" + sqlServerName + "/" + this.GetReportServerDirectory(gRSInstanceName).Replace("'", "''") + "/reportservice2005.asmx' WHERE ItemID = (SELECT ItemID FROM dbo.CFG_Item WHERE ItemName = N'reportServerConfigurationServiceURL')";
                SetupLog.Write(sql);

                returnValue = config.executeNonQuery(sql, cNOMDatabase);
                SetupLog.Write(returnValue);

                sql = "UPDATE dbo.CFG_ItemValue SET Value = N'http://" + sqlServerName + "/" + this.GetReportServerDirectory(gRSInstanceName).Replace("'", "''") + "/ReportExecution2005.asmx' WHERE ItemID = (SELECT ItemID FROM dbo.CFG_Item WHERE ItemName = N'reportServerExecutionServiceURL')";
                SetupLog.Write(sql);

                returnValue = config.executeNonQuery(sql, cNOMDatabase);
                SetupLog.Write(returnValue);
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
            return true;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="sConnectionString"></param>
        /// <returns></returns>
        public bool UpdateDBSettings(string serverName, string sConnectionString)
        {
            try
            {
                // Follows the pattern of UpdateDBRSSettings for a single row: the WebServiceUrl
                // item is set to the report data service address on the given server, with single
                // quotes in the name doubled.
                serverName = CommonClass.RemoveWhiteSpace(serverName);
                sConnectionString = CommonClass.RemoveWhiteSpace(sConnectionString);

                SetupLog.Write(serverName);
                config = new ConfigureSQL();
                config.SetConnectionString(sConnectionString);
                string sql = string.Empty;
                sql = "UPDATE dbo.CFG_ItemValue SET Value = N'http://" + serverName.Replace("'", "''") + "/ionreportdataservice/ReportDataService.asmx' WHERE ItemID = (SELECT ItemID FROM dbo.CFG_Item WHERE ItemName = N'WebServiceUrl')";
                SetupLog.Write(sql);
                string result = config.executeNonQuery(sql, cNOMDatabase);
                SetupLog.Write(result);
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
            return true;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="connectionStr"></param>
        public void SetConnectionString(string connectionStr)
        {
            // Only SetAutoClose reads this value, and only when no ConfigureSQL has been built
            // yet.
            gConnectionStr = connectionStr;
        }

        /// <summary>
        /// Turns AUTO_CLOSE off for a report server database and its TempDB companion, running both
        /// ALTER DATABASE statements against master. The database is the first one found of
        /// ReportServer, ReportServer$&lt;InstanceName&gt; and reportServer. For example,
        /// InstanceName RS1 with only ReportServer$RS1 present alters ReportServer$RS1 and
        /// ReportServer$RS1TempDB.
        /// </summary>
        public bool SetAutoClose(string InstanceName, string reportServer)
        {
            
            try
            {
                string dbName = string.Empty;
                // Reuses whatever ConfigureSQL an earlier step left in config, so the connection
                // may be the one that step set rather than gConnectionStr.
                if (config == null)
                {
                    config = new ConfigureSQL();
                    config.SetConnectionString(gConnectionStr);
                }

                string tempDB = string.Empty;
                if (config.DatabaseExists(cReportServer))
                {
                    dbName = cReportServer;
                    tempDB = cReportServer + cSQLTempDB;
                }
                else if (config.DatabaseExists(@"ReportServer$" + InstanceName))
                {
                    dbName = @"ReportServer$" + InstanceName;
                    tempDB = @"ReportServer$" + InstanceName + cSQLTempDB;
                }
                else if (config.DatabaseExists(reportServer))
                {
                    dbName = reportServer;
                    tempDB = reportServer + cSQLTempDB;

                }
                else
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_32"));
                    return false;
                }
                // ALTER DATABASE takes a literal name, so the name is inserted as a bracketed
                // identifier with every ] doubled. For example, a]b becomes [a]]b].
                string sqlQuery = @"ALTER DATABASE @dbName SET AUTO_CLOSE OFF WITH NO_WAIT";
                sqlQuery = sqlQuery.Replace("@dbName", "[" + dbName.Replace("]", "]]") + "]");
                config.RunQuery(sqlQuery, "master");

                // The same quoting is applied to the TempDB name, which is derived from the main
                // name without a separate existence check.
                sqlQuery = @"ALTER DATABASE @dbName SET AUTO_CLOSE OFF WITH NO_WAIT";
                sqlQuery = sqlQuery.Replace("@dbName", "[" + tempDB.Replace("]", "]]") + "]");
                config.RunQuery(sqlQuery, "master");
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="prodRegKey"></param>
        public void SetRegKey(string prodRegKey)
        {
            // SetReportServerKey, SetReportServerPath, CopyRSbinFile and CopyRSLanguageFolder open
            // this HKLM subkey, so this call has to come before them.
            gprodRegKey = prodRegKey;
            
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="instance"></param>
        public void SetInstance(string instance)
        {
            // Sets the instance that RSConnect prefers and that the registry-based path, copy and
            // URL methods look up.
            gRSInstanceName = instance;
        }

        /// <summary>
        /// Switches the start page in a text config file by plain string replacement. A
        /// makeWebReachDefault of 1 replaces cReportPage with cWebReachPage; any other value does
        /// the reverse. A second run with the same value changes nothing, because the searched text
        /// is already gone.
        /// </summary>
        public bool UpdateWebConfig(string fileName, int makeWebReachDefault)
        {
            try
            {
                fileName = CommonClass.RemoveWhiteSpace(fileName);
                string cfgFile = CommonClass.TryReadFile(fileName);

                if (makeWebReachDefault == 1)
                {
                    cfgFile = cfgFile.Replace(cReportPage, cWebReachPage);
                }
                else
                {
                    cfgFile = cfgFile.Replace(cWebReachPage, cReportPage);
                }

                // The file is rewritten even when no replacement happened.
                System.IO.File.WriteAllText(fileName, cfgFile);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs aspnet_regiis -ga ASPNET from both the 2.0 and the 4.0 framework folders under
        /// %windir%, using Framework64 on 64-bit systems and Framework otherwise. Both outputs are
        /// only logged, and no result is returned to the caller.
        /// </summary>
        public void GrantASPNETAccess()
        {
            string windowsFolder = System.Environment.GetEnvironmentVariable("windir");
            string cmd;
            string cmd1;
            
            if (CommonClass.osType64bit)
            {
                cmd = windowsFolder + @"\Microsoft.NET\Framework64\v2.0.50727\aspnet_regiis.exe";
                cmd1 = windowsFolder + @"\Microsoft.NET\Framework64\v4.0.30319\aspnet_regiis.exe";
            }
            else{
                cmd = windowsFolder + @"\Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe";
                cmd1 = windowsFolder + @"\Microsoft.NET\Framework\v4.0.30319\aspnet_regiis.exe";
            }
            WinUtilities winUtil = new WinUtilities();
            string cmdArgs = " -ga ASPNET";
            SetupLog.Write("cmd: " + cmd);
            SetupLog.Write("cmd: " + cmd1);
            string result = winUtil.RunExecutable(cmd, cmdArgs);            
            SetupLog.Write(result);
            result = winUtil.RunExecutable(cmd1, cmdArgs);
            SetupLog.Write(result);

        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        public bool VerifyConfiguration(string instanceName)
        {
            // The version is detected on first use only. Once RSVersion is set, it is not read
            // again, so a later call with a different instanceName still uses the first version.
            // If detection leaves it NotSet, the result is false.
            if (RSVersion == ReportServerVersion.NotSet)
            {
                GetRSVersion(instanceName);
            }

            if (RSVersion == ReportServerVersion.RS2005)
            {
                return VerifyConfiguration2005();
            }

            else if (RSVersion == ReportServerVersion.RS2008)
            {
                return VerifyConfiguration2008(instanceName);
            }

            return false;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="userPass"></param>
        /// <param name="DBServerName"></param>
        /// <param name="AppServerName"></param>
        /// <param name="InstanceName"></param>
        /// <returns></returns>
        public bool ConfigureRSDatabase(string userName, string userPass, string DBServerName, string AppServerName, string InstanceName, string sIONWeb)
        {
            // Older configuration path for 2005-style WMI classes. Every argument has its
            // whitespace stripped first. The same InstanceName names both the SQL Server instance
            // in the connection string and the Reporting Services instance, so DBServerName db1
            // with InstanceName RS1 connects to db1\RS1.
            userName = CommonClass.RemoveWhiteSpace(userName);
            userPass = CommonClass.RemoveWhiteSpace(userPass);
            DBServerName = CommonClass.RemoveWhiteSpace(DBServerName);
            AppServerName = CommonClass.RemoveWhiteSpace(AppServerName);
            InstanceName = CommonClass.RemoveWhiteSpace(InstanceName);

            WinUtilities winUtilObj = new WinUtilities();
            string resultVal = string.Empty;

            // ASP.NET access is granted before anything else, so it happens even when the install
            // check below fails.
            GrantASPNETAccess();

            if (IsRSInstalled() == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_1"));
                return false;
            }

            // Set before RSConnect so that RSConnect chooses this instance over the first one it
            // finds.
            gRSInstanceName = InstanceName;

            // Every later WMI step needs the connected object, so a failed connect ends the run.
            if (RSConnect(WmiRSClass) == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_2") + gRSInstanceName + commonClassInst.GetLogString("ReportingServConfig_cs_3"));
                commonClassInst.GetLogString("LOG_Exp_UnableOpenServiceMOdify");
                return false;
            }

            string sqlConn = string.Empty;
            if (InstanceName != string.Empty)
            {
                // The master database is used because the generated scripts create and grant
                // rights on other databases by name.
                sqlConn = @"server=" + DBServerName + @"\" + InstanceName + @";database=master;uid=" + userName + ";pwd=" + userPass + ";";
            }
            else
            {
                sqlConn = @"server=" + DBServerName + @";database=master;uid=" + userName + ";pwd=" + userPass + ";";
            }


            // An uninitialized object triggers a start attempt whose result is not checked.
            if (CheckRSService() == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_5"));
                this.StartRSService(gRSInstanceName);
            }

            config = new ConfigureSQL();
            config.SetConnectionString(sqlConn);

            // Virtual root name from setup. It is later passed to SetAutoClose and
            // SetupSQLEEMReportViewer as the last-resort database name.
            string rsInstallDir = GetRSRegEntry(gRSInstanceName, cRSRoot);

            // An instance that is already configured only gets execute permissions, the report
            // viewer account setup and AUTO_CLOSE; no virtual directories or databases are
            // created.
            if (IsRSConfigured(gRSInstanceName) == true)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_4"));
                resultVal = winUtilObj.SetExecutePermissions(sIONWeb);
                SetupLog.Write(resultVal);

                SetupEEMReportViewer();
                SetupSQLEEMReportViewer(DBServerName, gRSInstanceName, sqlConn, rsInstallDir);

                SetAutoClose(gRSInstanceName, rsInstallDir);

                return true;
            }

            else
            {
                // Fresh setup runs in this order: ReportServer virtual directory, creation script,
                // rights script, AUTO_CLOSE, web service identity, database connection, then
                // Report Manager directory, identity, URL and the rsconfig call.
                CreateVirtualDir(WebRoot, cReportServer);

                string ScriptDB = GenerateDBScript(cReportServer);

                // An empty script means the WMI call failed. The service is restarted, waits of 60
                // and 10 seconds surround a reconnect, and the script is generated once more. The
                // second result is run whatever it contains.
                if (ScriptDB == "")
                {
                    ReStartRSService(gRSInstanceName);

                    System.Threading.Thread.Sleep(60000);

                    this.RSConnect(WmiRSClass);

                    System.Threading.Thread.Sleep(10000);

                    ScriptDB = GenerateDBScript(cReportServer);
                }

                config.RunQuery(ScriptDB, "master");

                string DBRightsScript = this.GenerateDBRightsScript(userName, false, cReportServer, false);

                // Same single retry for the rights script, with ten-second waits.
                if (DBRightsScript == "")
                {
                    ReStartRSService(gRSInstanceName);

                    System.Threading.Thread.Sleep(10000);

                    this.RSConnect(WmiRSClass);

                    System.Threading.Thread.Sleep(10000);

                    DBRightsScript = this.GenerateDBRightsScript(userName, false, cReportServer, false);
                }

                config.RunQuery(DBRightsScript, "master");

                SetAutoClose(gRSInstanceName, rsInstallDir);

                this.SetWebServiceIdentity();

                if (InstanceName != string.Empty)
                {
                    // A failed SetDatabaseConnection gets one restart-and-reconnect retry, and the
                    // retry's result is not checked.
                    if (SetDatabaseConnection(DBServerName + @"\" + InstanceName, userName, userPass, cReportServer) == false)
                    {
                        ReStartRSService(gRSInstanceName);

                        System.Threading.Thread.Sleep(10000);

                        this.RSConnect(WmiRSClass);

                        System.Threading.Thread.Sleep(10000);

                        this.SetDatabaseConnection(DBServerName + @"\" + InstanceName, userName, userPass, cReportServer);
                    }
                }
                else
                {
                    if (SetDatabaseConnection(DBServerName, userName, userPass, cReportServer) == false)
                    {
                        ReStartRSService(gRSInstanceName);

                        System.Threading.Thread.Sleep(10000);

                        this.RSConnect(WmiRSClass);

                        System.Threading.Thread.Sleep(10000);

                        this.SetDatabaseConnection(DBServerName, userName, userPass, cReportServer);
                    }
                }

                // Switches the shared object to the Report Manager class, so the directory,
                // identity and URL calls that follow act on it.
                RSConnect(WmiRMClass);

                CreateVirtualDir(WebRoot, cReports);

                this.SetReportManagerIdentity();

                this.SetReportServerURL(cReportServer);

                // rsconfig.exe receives the connection details last. The method returns true
                // whatever the tool reports.
                this.SetupDatabaseConnection(DBServerName, InstanceName, gRSInstanceName, AppServerName, userName, userPass, cReportServer);

                resultVal = winUtilObj.SetExecutePermissions(sIONWeb);
                SetupLog.Write(resultVal);

                SetupEEMReportViewer();

                // Unlike the configured branch, which passes the registry virtual root, this call
                // uses the literal ReportServer as the fallback database name.
                SetupSQLEEMReportViewer(DBServerName, gRSInstanceName, sqlConn, cReportServer);                

                return true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="databaseServerName"></param>
        /// <param name="databaseInstanceName"></param>
        /// <param name="reportServerName"></param>
        /// <param name="reportServerInstanceName"></param>
        /// <param name="connectionString"></param>
        /// <param name="userName"></param>
        /// <param name="userPass"></param>
        /// <returns></returns>
        public bool SimpleRSConfigure(string databaseServerName, string reportServerName, string databaseInstanceName, string reportServerInstanceName, string connectionString, string userName, string userPass, bool forceConfig)
        {
            // Variant of ConfigureRSDatabase that takes a ready connection string and separate
            // database and report server instance names. An MSSQLSERVER database instance is
            // treated as the default instance, and the WMI paths are pointed at reportServerName
            // before connecting.
            GrantASPNETAccess();

            gRSInstanceName = reportServerInstanceName;

            if (databaseInstanceName == cMSSQL)
            {
                databaseInstanceName = string.Empty;
            }

            ChangeServerName(reportServerName);

            // RSConnect runs after gRSInstanceName is set, so that instance is preferred over the
            // first one found.
            if (RSConnect(WmiRSClass) == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_2") + reportServerInstanceName + commonClassInst.GetLogString("ReportingServConfig_cs_3"));
                commonClassInst.GetLogString("LOG_Exp_UnableOpenServiceMOdify");
                return false;
            }
            string sqlConn = connectionString;

            if (CheckRSService() == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_5"));
                this.StartRSService(reportServerInstanceName);
            }

            // Returns early only when the instance is configured and forceConfig is false. A
            // forced run repeats the whole setup over the existing configuration.
            if (IsRSConfigured(reportServerInstanceName) == true && forceConfig == false)
            {
                return true;
            }

            // This is default, so no configuration is needed.

            else
            {
                CreateVirtualDir(WebRoot, cReportServer);

                config = new ConfigureSQL();
                config.SetConnectionString(sqlConn);

                // Database names get a $<instance> suffix except for the default instance: RS1
                // gives ReportServer$RS1, and MSSQLSERVER gives ReportServer.
                string instanceSuffix = string.Empty;
                if (reportServerInstanceName != cMSSQL)
                {
                    instanceSuffix = @"$" + reportServerInstanceName;
                }

                string ScriptDB = GenerateDBScript(cReportServer + instanceSuffix);

                // Same single restart-and-retry as ConfigureRSDatabase when script generation
                // returns an empty string.
                if (ScriptDB == "")
                {
                    ReStartRSService(reportServerInstanceName);

                    System.Threading.Thread.Sleep(60000);

                    this.RSConnect(WmiRSClass);

                    System.Threading.Thread.Sleep(10000);

                    ScriptDB = GenerateDBScript(cReportServer + instanceSuffix);
                }
                config.RunQuery(ScriptDB, "master");

                string DBRightsScript = this.GenerateDBRightsScript(userName, false, cReportServer + instanceSuffix, false);

                if (DBRightsScript == "")
                {
                    ReStartRSService(reportServerInstanceName);

                    System.Threading.Thread.Sleep(10000);

                    this.RSConnect(WmiRSClass);

                    System.Threading.Thread.Sleep(10000);

                    DBRightsScript = this.GenerateDBRightsScript(userName, false, cReportServer + instanceSuffix, false);
                }

                config.RunQuery(DBRightsScript, "master");

                this.SetWebServiceIdentity();

                string dbServerPlusInstance = string.Empty;
                // Builds the server text for SetDatabaseConnection: db1 with instance SQL2 gives
                // db1\SQL2, and an empty or default instance gives db1.
                if (databaseInstanceName != string.Empty && databaseInstanceName != cMSSQL)
                {
                    dbServerPlusInstance = databaseServerName + @"\" + databaseInstanceName;
                }
                else
                {
                    dbServerPlusInstance = databaseServerName;
                }

                if (SetDatabaseConnection(dbServerPlusInstance, userName, userPass, cReportServer + instanceSuffix) == false)
                {
                    ReStartRSService(reportServerInstanceName);

                    System.Threading.Thread.Sleep(10000);

                    this.RSConnect(WmiRSClass);

                    System.Threading.Thread.Sleep(10000);

                    this.SetDatabaseConnection(dbServerPlusInstance, userName, userPass, cReportServer + instanceSuffix);
                }

                RSConnect(WmiRMClass);

                CreateVirtualDir(WebRoot, cReports);

                this.SetReportManagerIdentity();

                this.SetReportServerURL(cReportServer);

                // rsconfig gets reportServerName as the -m machine and the suffixed database name.
                // The method returns true regardless of the tool's outcome.
                this.SetupDatabaseConnection(databaseServerName, databaseInstanceName, reportServerInstanceName, reportServerName, userName, userPass, cReportServer + instanceSuffix);

                return true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="sleepPeriod"></param>
        /// <param name="userName"></param>
        /// <param name="userPass"></param>
        /// <param name="databaseServerMachineName"></param>
        /// <param name="reportingServicesInstanceSuffix"></param>
        /// <returns></returns>
        public bool ConfigureRSDatabase(BackgroundWorker bw, int sleepPeriod, string userName, string userPass, string databaseServerMachineName, string appServerMachineName, string databaseInstanceSuffix, string reportingServicesInstanceSuffix, string reportServerVirtualDir, string reportManagerVirtualDir, string rsDbName, bool forceConfiguration, bool createNewRSDatabases)
        {
            // Configuration path that reports to a BackgroundWorker. Each step reports a
            // description starting with > and then success or an error text. The worker must have
            // WorkerReportsProgress enabled, since ReportProgress throws otherwise. The percentage
            // argument is only a running step count.
            bool retVal = true;
            bool errorVal = false;

            userName = CommonClass.RemoveWhiteSpace(userName);
            userPass = CommonClass.RemoveWhiteSpace(userPass);
            databaseServerMachineName = CommonClass.RemoveWhiteSpace(databaseServerMachineName);
            appServerMachineName = CommonClass.RemoveWhiteSpace(appServerMachineName);
            databaseInstanceSuffix = CommonClass.RemoveWhiteSpace(databaseInstanceSuffix);
            reportingServicesInstanceSuffix = CommonClass.RemoveWhiteSpace(reportingServicesInstanceSuffix);
            reportServerVirtualDir = CommonClass.RemoveWhiteSpace(reportServerVirtualDir);
            reportManagerVirtualDir = CommonClass.RemoveWhiteSpace(reportManagerVirtualDir);

            try
            {
                // progress grows by one per message. The values 99 and 100 are reserved for the
                // final and exception messages.
                int progress = 0;
                bw.ReportProgress(progress++, ">Checking to see if Reporting Services is installed...");
                if (IsRSInstalled() == false)
                {
                    bw.ReportProgress(progress++, "Error: Reporting Services is not installed");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");
                }

                // Set before RSConnect so that this instance is chosen.
                gRSInstanceName = reportingServicesInstanceSuffix;

                bw.ReportProgress(progress++, ">Connecting to Reporting Services instance...");
                if (RSConnect(WmiRSClass) == false)
                {
                    bw.ReportProgress(progress++, "Could not connect to the Reporting Services Instance. Configuration cannot be completed.");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");
                }


                string sqlConn = string.Empty;
                // The database instance suffix is added only when given: db1 plus SQL2 gives
                // server=db1\SQL2, and an empty suffix gives server=db1.
                if (databaseInstanceSuffix != string.Empty)
                {
                    sqlConn = @"server=" + databaseServerMachineName + @"\" + databaseInstanceSuffix + @";database=master;uid=" + userName + ";pwd=" + userPass + ";";
                }
                else
                {
                    sqlConn = @"server=" + databaseServerMachineName + @";database=master;uid=" + userName + ";pwd=" + userPass + ";";
                }

                bw.ReportProgress(progress++, ">Checking to see if Reporting Services is already configured...");
                // An existing configuration ends the run with success unless forceConfiguration is
                // set.
                if (IsRSConfigured(gRSInstanceName) == true && forceConfiguration == false)
                {
                    bw.ReportProgress(progress++, "Reporting Services is already configured. No configuration actions will be performed. The force flag is required to ignore this setting.");
                    return retVal;
                }
                else
                {
                    if (IsRSConfigured(gRSInstanceName) == true && forceConfiguration == true)
                    {
                        bw.ReportProgress(progress++, "Reporting Services is already configured but 'force' option has been selected.");
                    }
                    else
                    {
                        bw.ReportProgress(progress++, "Reporting Services requires configuration.");
                    }
                }

                bw.ReportProgress(progress++, ">Checking to see if the Reporting Services service is running...");
                if (CheckRSService() == false)
                {
                    bw.ReportProgress(progress++, "ReportServer Service is not running");
                    // The start result is not checked; later WMI steps show whether the service
                    // came up.
                    this.StartRSService(gRSInstanceName);
                }
                else
                {
                    bw.ReportProgress(progress++, "service is running");
                }

                bw.ReportProgress(progress++, ">Creating ReportServer virtual directory...");
                // Here the virtual directory names come from the caller, and a failure stops the
                // run.
                if (CreateVirtualDir(WebRoot, reportServerVirtualDir) == false)
                {
                    bw.ReportProgress(progress++, "Error: Could not create the ReportServer virtual directory in IIS");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");

                    // Reapplies the virtual directory mappings right after the directory is
                    // created.
                    ResetVirtualDir();
                }

                bw.ReportProgress(progress++, ">Creating ReportServer database creation script...");
                // When createNewRSDatabases is false, no creation or rights script runs, and
                // rsDbName is used as given in the connection steps below.
                if (createNewRSDatabases == true)
                {
                    config = new ConfigureSQL();
                    config.SetConnectionString(sqlConn);

                    string ScriptDB = GenerateDBScript(rsDbName);
                    // A failed script generation is retried once after the waits and a reconnect,
                    // without the service restart the other paths use. A second failure stops the
                    // run.
                    if (ScriptDB == "")
                    {
                        System.Threading.Thread.Sleep(60000);

                        RSConnect(WmiRSClass);

                        System.Threading.Thread.Sleep(10000);

                        ScriptDB = GenerateDBScript(rsDbName);
                        if (ScriptDB == "")
                        {
                            bw.ReportProgress(progress++, "Error: failed to create the database creation script");
                            return errorVal;
                        }
                        else
                        {
                            bw.ReportProgress(progress++, "success");

                            bw.ReportProgress(progress++, ">Executing ReportServer database creation script...");
                            // A failed script execution is reported but does not stop the run.
                            if (config.RunQuery(ScriptDB, "master") == true)
                            {
                                bw.ReportProgress(progress++, "success");
                            }
                            else
                            {
                                bw.ReportProgress(progress++, "Error: failed to execute the database creation script");
                            }

                        }
                    }
                    else
                    {
                        bw.ReportProgress(progress++, "success");

                        bw.ReportProgress(progress++, ">Executing ReportServer database creation script...");
                        if (config.RunQuery(ScriptDB, "master") == true)
                        {
                            bw.ReportProgress(progress++, "success");
                        }
                        else
                        {
                            bw.ReportProgress(progress++, "Error: failed to execute the database creation script");
                        }
                    }

                    bw.ReportProgress(progress++, ">Generating the database rights script...");
                    string DBRightsScript = this.GenerateDBRightsScript(userName, false, rsDbName, false);
                    // Same pattern for the rights script: a failed generation after the retry
                    // stops the run, while a failed execution is only reported.
                    if (DBRightsScript == "")
                    {
                        System.Threading.Thread.Sleep(10000);

                        RSConnect(WmiRSClass);

                        System.Threading.Thread.Sleep(10000);

                        DBRightsScript = this.GenerateDBRightsScript(userName, false, rsDbName, false);
                        if (DBRightsScript == "")
                        {
                            bw.ReportProgress(progress++, "Error: Failed to create the database rights script.");
                            return errorVal;
                        }
                        else
                        {
                            bw.ReportProgress(progress++, "success");

                            bw.ReportProgress(progress++, ">Running database rights script...");
                            if (config.RunQuery(DBRightsScript, "master") == true)
                            {
                                bw.ReportProgress(progress++, "success");
                            }
                            else
                            {
                                bw.ReportProgress(progress++, "Error: failed to execute the database rights script");
                            }

                        }
                    }
                    else
                    {
                        bw.ReportProgress(progress++, "success");

                        bw.ReportProgress(progress++, ">Running database rights script...");
                        if (config.RunQuery(DBRightsScript, "master") == true)
                        {
                            bw.ReportProgress(progress++, "success");
                        }
                        else
                        {
                            bw.ReportProgress(progress++, "Error: failed to execute the database rights script");
                        }
                    }
                }
                else
                {
                    bw.ReportProgress(progress++, "Reporting Services database creation skipped.");
                }

                bw.ReportProgress(progress++, ">Setting web service identity...");
                // A failure to set the web service identity stops this path.
                if (this.SetWebServiceIdentity() == false)
                {
                    bw.ReportProgress(progress++, "Error: failed to set Web Service identity.");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");

                    bw.ReportProgress(progress++, ">Setting database details, Reporting Services instances, and credentials in the Report Server...");
                    if (databaseInstanceSuffix != string.Empty)
                    {
                        // One reconnect retry after ten-second waits; a second failure stops the
                        // run.
                        if (SetDatabaseConnection(databaseServerMachineName + @"\" + databaseInstanceSuffix, userName, userPass, rsDbName) == false)
                        {
                            System.Threading.Thread.Sleep(10000);

                            this.RSConnect(WmiRSClass);

                            System.Threading.Thread.Sleep(10000);

                            if (SetDatabaseConnection(databaseServerMachineName + @"\" + databaseInstanceSuffix, userName, userPass, rsDbName) == false)
                            {
                                bw.ReportProgress(progress++, "error");
                                return errorVal;
                            }
                            else
                            {
                                bw.ReportProgress(progress++, "success");
                            }
                        }
                        else
                        {
                            bw.ReportProgress(progress++, "success");
                        }
                    }
                    else
                    {
                        if (SetDatabaseConnection(databaseServerMachineName, userName, userPass, rsDbName) == false)
                        {
                            System.Threading.Thread.Sleep(10000);

                            this.RSConnect(WmiRSClass);

                            System.Threading.Thread.Sleep(10000);

                            if (SetDatabaseConnection(databaseServerMachineName, userName, userPass, rsDbName) == false)
                            {
                                bw.ReportProgress(progress++, "error");
                                return errorVal;
                            }
                            else
                            {
                                bw.ReportProgress(progress++, "success");
                            }
                        }
                        else
                        {
                            bw.ReportProgress(progress++, "success");
                        }
                    }
                }

                bw.ReportProgress(progress++, ">Connecting to Report Manager...");

                // Switches the shared object to the Report Manager class, so all following WMI
                // steps act on Report Manager.
                if (RSConnect(WmiRMClass) == false)
                {
                    bw.ReportProgress(progress++, "Error: Failed to Connect to Report Manager. It may not have been installed.");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");
                }

                bw.ReportProgress(progress++, ">Creating the Reports virtual directory in IIS...");
                if (CreateVirtualDir(WebRoot, reportManagerVirtualDir) == false)
                {
                    bw.ReportProgress(progress++, "Error: Could not create the Reports virtual directory in IIS");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");
                }

                // Mappings are reset again after the Reports directory is added.
                ResetVirtualDir();

                bw.ReportProgress(progress++, ">Setting Report Manager Identity...");
                if (this.SetReportManagerIdentity() == false)
                {
                    bw.ReportProgress(progress++, "Error: Failed to set Report Manager Identity");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");
                }

                bw.ReportProgress(progress++, ">Setting Report Server URL...");
                // The URL uses the caller's virtual directory name.
                if (this.SetReportServerURL(reportServerVirtualDir) == false)
                {
                    bw.ReportProgress(progress++, "Error: Failed to set Report Server URL");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");
                }

                bw.ReportProgress(progress++, ">Writing connection and account values to the RSReportServer.config file...");
                // Runs rsconfig.exe with rsDbName. Only an exception or a missing SqlProgramDir
                // setup value makes this step fail.
                if (this.SetupDatabaseConnection(databaseServerMachineName, databaseInstanceSuffix, gRSInstanceName, appServerMachineName, userName, userPass, rsDbName) == false)
                {
                    bw.ReportProgress(progress++, "Error: Failed to set write configuration file");
                    return errorVal;
                }
                else
                {
                    bw.ReportProgress(progress++, "success");
                }

                bw.ReportProgress(progress++, ">Setting up ASP.NET...");
                // Registers ASP.NET 2.0 with IIS; the result is not checked and success is always
                // reported.
                this.SetupASPNET();
                bw.ReportProgress(progress++, "success");
            }
            catch (Exception ex)
            {
                // Reports 100 and rethrows, leaving the handling to the caller.
                bw.ReportProgress(100, "Exception caught during configuration operation: ");
                throw ex;
            }
            finally
            {
                // The finally block runs on every exit, including the early returns and the
                // rethrow, so 99 is always the last report.
                bw.ReportProgress(99, "Finished configuration operations");
            }

            return retVal;
        }


        /// <summary>
        /// Lists instance names from the 2008 namespace of sqlInstance. The lookup connects to
        /// RS_&lt;sqlInstance&gt;\v10\admin, so an empty name, an unreachable namespace or any WMI
        /// error gives an empty list instead of an exception. As a side effect, WmiNamespace is
        /// left pointing at that instance.
        /// </summary>
        public System.Collections.ArrayList GetReportServerInstanceList(string sqlInstance)
        {
            System.Collections.ArrayList reportServerInstances = new System.Collections.ArrayList();

            System.Management.ManagementObjectCollection result = null;

            if (result == null)
            {
                result = GetRSInstanceList2008(sqlInstance);
            }

            if (result == null)
            {
                return reportServerInstances;
            }
            
            foreach (ManagementObject rsinstances in result)
            {
                // Convert.ToString turns a missing InstanceName into an empty string instead of
                // throwing.
                string rsInstance = Convert.ToString(rsinstances["InstanceName"]);
                reportServerInstances.Add(rsInstance);
            }

            return reportServerInstances;
        }


        /// <summary>
        /// Joins the names with a | after each one: A and B give A|B|, and no names give an empty
        /// string. With the empty argument passed here, GetRSInstanceList2008 returns null, so the
        /// list is empty.
        /// </summary>
        public string GetReportServerInstanceListDelim()
        {
            System.Collections.ArrayList rsInstances = GetReportServerInstanceList(string.Empty);
            string retVal = string.Empty;

            foreach (string s in rsInstances)
            {
                retVal = retVal + s + "|";
            }

            return retVal;
        }



        /// <summary>
        /// Same joining as GetReportServerInstanceListDelim, but for the instances in the namespace
        /// of sqlInstance.
        /// </summary>
        public string GetReportServerInstanceListDelimInst(string sqlInstance)
        {
            System.Collections.ArrayList rsInstances = GetReportServerInstanceList(sqlInstance);
            string retVal = string.Empty;

            foreach (string s in rsInstances)
            {
                retVal = retVal + s + "|";
            }

            return retVal;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="parentKey"></param>
        /// <param name="subKey"></param>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool readRegistryValue(Microsoft.Win32.RegistryKey parentKey, string subKey, string valueName, out string value)
        {
            // Opens the subkey writable, so a caller without write access gets an exception, which
            // is logged and returns false like a missing key. A value of another registry type
            // fails the string cast the same way. A missing value returns false with value set to
            // null.
            value = null;
            try
            {
                Microsoft.Win32.RegistryKey rk = parentKey.OpenSubKey(subKey, true);
                if (rk != null)
                {
                    value = (string)rk.GetValue(valueName);

                    if (value != null)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_28") + e.ToString(), true);
                return false;
            }
        }


        /// <summary>
        /// Multi-string counterpart of the overload above, with the same writable open and the same
        /// failure rules.
        /// </summary>
        public bool readRegistryValue(Microsoft.Win32.RegistryKey parentKey, string subKey, string valueName, out string[] value)
        {
            value = null;
            try
            {
                Microsoft.Win32.RegistryKey rk = parentKey.OpenSubKey(subKey, true);
                if (rk != null)
                {
                    value = (string[])rk.GetValue(valueName);

                    if (value != null)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_28") + e.ToString(), true);
                return false;
            }
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="parentKey"></param>
        /// <param name="subKey"></param>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool readRegistryValueX64(Microsoft.Win32.RegistryKey parentKey, string subKey, string valueName, out string value)
        {
            // Reads a string value from HKEY_LOCAL_MACHINE through the native API, as the fallback
            // when the managed read finds nothing. Only LocalMachine is supported; any other
            // parentKey is logged and gives false.
            value = null;

            if (parentKey != Microsoft.Win32.Registry.LocalMachine)
            {
                SetupLog.Write("readRegisterX64 only work for HKLM");
                return false;
            }

            // Predefined handle value of HKEY_LOCAL_MACHINE in the Win32 registry API.
            uint HKEY_LOCAL_MACHINE = 2147483650;
            UIntPtr hkHandler;

            UInt32 tempCount = 0;
            UInt32 tempType;
            byte[] tempBytes = null;


            try
            {
                int tempVal = RegOpenKeyEx_DllImport((UIntPtr)HKEY_LOCAL_MACHINE, subKey, 0, 257, out hkHandler);

                // The first query passes a null buffer, so tempCount receives the value's byte
                // size including its terminating null.
                tempVal = RegQueryValueEx_DllImport(hkHandler, valueName, 0, out tempType, tempBytes, ref tempCount);

                tempBytes = new byte[tempCount];

                // The second query fills a buffer of exactly that size, and its status alone
                // decides success.
                tempVal = RegQueryValueEx_DllImport(hkHandler, valueName, 0, out tempType, tempBytes, ref tempCount);
                RegCloseKey(hkHandler);

                if (tempVal == 0)
                {
                    // With the default ANSI marshalling, each byte is one character, so bytes are
                    // copied one to one and the trailing null is dropped. For example, a 4-byte
                    // buffer holding abc and a null gives the string abc.
                    char[] tempArray = new char[tempCount];
                    for (int i = 0; i < tempCount; i++)
                    {
                        tempArray[i] = (char)tempBytes[i];
                    }
                    value = new string(tempArray, 0, (int)(tempCount - 1));
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                SetupLog.Write("readRegistryX64 Exception: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="WmiClass"></param>
        /// <returns></returns>
        private System.Management.ManagementObjectCollection GetRSInstanceList(string WmiClass)
        {
            // Connects to WmiNamespace and returns all instances of the given class path, or null
            // on any error. RSConnect's loop throws on that null, and its catch turns the throw
            // into false.
            try
            {
                ManagementScope scope = new ManagementScope(WmiNamespace);
                scope.Connect();

                ManagementClass reportServer = new ManagementClass(WmiClass);
                reportServer.Scope = scope;

                ManagementObjectCollection instances = reportServer.GetInstances();
                return instances;
            }
            catch (Exception)
            {                
                return null;
            }
        }


        /// <summary>
        /// Points WmiNamespace at the instance's v10 admin namespace on localhost, even when
        /// ChangeServerName chose another host, and queries MSReportServer_ConfigurationSetting
        /// with a 60-second timeout. An empty name returns null before WmiNamespace is touched.
        /// </summary>
        private System.Management.ManagementObjectCollection GetRSInstanceList2008(string instancename)
        {
            if (instancename == string.Empty)
            {
                return null;
            }

            try
            {
                ConnectionOptions connectionObj = new ConnectionOptions();
                connectionObj.Authentication = AuthenticationLevel.Default;

                ObjectGetOptions optionsObj = new ObjectGetOptions();
                optionsObj.Timeout = new TimeSpan(0, 0, 60);

                // WmiNamespace variable needs to be changed at this point, as we need knowledge of the instance.

                WmiNamespace = @"\\localhost\root\Microsoft\SqlServer\ReportServer\RS_" + instancename + @"\v10\admin";

                ManagementScope scope = new ManagementScope(WmiNamespace, connectionObj);
                scope.Connect();

                ManagementPath mngmtPath = new ManagementPath("MSReportServer_ConfigurationSetting");
                ManagementClass reportServer = new ManagementClass(scope, mngmtPath, optionsObj);
                // Get binds the class, so a missing namespace or class fails here and is caught as
                // null.
                reportServer.Get();

                ManagementObjectCollection instances = reportServer.GetInstances();
                return instances;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="WmiClass"></param>
        /// <returns></returns>
        private bool RSConnect(string WmiClass)
        {
            // Chooses the WMI object to work on. Every instance of WmiClass is listed; the one
            // whose InstanceName equals gRSInstanceName (case-sensitive) is kept, or else the
            // first one is used and gRSInstanceName is overwritten with its name. The previous
            // object is disposed first, followed by a ten-second pause. An empty or failed query
            // makes the code throw, and the method returns false.
            try
            {                
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_6") + WmiClass);

                if (instance != null)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_7"));
                    instance.Dispose();
                    instance = null;
                    System.Threading.Thread.Sleep(10000);
                }

                ManagementObjectCollection instances = GetRSInstanceList(WmiClass);

                ManagementObject first = null;

                foreach (ManagementObject OneRSInstance in instances)
                {
                    if (first == null)
                    {
                        first = OneRSInstance;
                    }
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_8") + Convert.ToString(OneRSInstance["InstanceName"]));

                    // When several objects match, the last one wins.
                    if (gRSInstanceName == Convert.ToString(OneRSInstance["InstanceName"]))
                    {
                        instance = OneRSInstance;
                        SetupLog.Write("RSInst: " + instance);
                    }
                }
                if (instance == null)
                {
                    instance = first;
                    gRSInstanceName = Convert.ToString(instance["InstanceName"]);
                    SetupLog.Write("RSInst: " + instance);
                }
            }
            catch (Exception e)
            {                
                SetupLog.Write(e.ToString());
                return false;
            }
            if (instance != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="IISPath"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        private bool CreateVirtualDir(string IISPath, string Name)
        {
            // Calls CreateVirtualDirectory on the connected object with the IIS parent path and
            // the name. The output is not inspected, so only an exception gives false; with no
            // connected object nothing happens and true is returned.
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_10") + Name);
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("CreateVirtualDirectory");
                    inParams["IISPath"] = IISPath;
                    inParams["Name"] = Name;

                    ManagementBaseObject outParams = instance.InvokeMethod("CreateVirtualDirectory", inParams, null);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool ResetVirtualDir()
        {
            // Calls ResetVirtualDirectoryMappings with default parameters. Like CreateVirtualDir,
            // it returns true unless an exception occurs, including when no object is connected.
            try
            {
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("ResetVirtualDirectoryMappings");
                    ManagementBaseObject outParams = instance.InvokeMethod("ResetVirtualDirectoryMappings", inParams, null);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        private string GenerateDBScript(string Name)
        {
            // Asks the connected object for the creation script of database Name with a fixed
            // locale id. An empty string means failure, either no object or an exception, and the
            // configure methods use it as their cue to restart and retry.
            string ScriptDB = "";
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_11"));

                if (instance != null)
                {

                    ManagementBaseObject inParams = instance.GetMethodParameters("GenerateDatabaseCreationScript");
                    inParams["DatabaseName"] = Name;
                    inParams["Lcid"] = 1033;

                    ManagementBaseObject outParams = instance.InvokeMethod("GenerateDatabaseCreationScript", inParams, null);
                    ScriptDB = outParams["Script"].ToString();
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return "";
            }
            return ScriptDB;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="IsWindows"></param>
        /// <param name="DatabaseName"></param>
        /// <param name="IsRemote"></param>
        /// <returns></returns>
        private string GenerateDBRightsScript(string UserName, bool IsWindows, string DatabaseName, bool IsRemote)
        {
            // Asks for the script that grants UserName rights on DatabaseName; the two flags are
            // passed as the strings True or False. Returns an empty string on any failure, like
            // GenerateDBScript.
            string DBRightsScript = "";
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_12"));

                if (instance != null)
                {


                    ManagementBaseObject inParams = instance.GetMethodParameters("GenerateDatabaseRightsScript");
                    inParams["UserName"] = UserName;
                    inParams["IsWindowsUser"] = IsWindows.ToString();
                    inParams["DatabaseName"] = DatabaseName;
                    inParams["IsRemote"] = IsRemote.ToString();

                    ManagementBaseObject outParams = instance.InvokeMethod("GenerateDatabaseRightsScript", inParams, null);
                    DBRightsScript = outParams["Script"].ToString();
                    string hresult = outParams["HRESULT"].ToString();
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return "";
            }
            return DBRightsScript;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="DBServer"></param>
        /// <param name="DBinstanceName"></param>
        /// <param name="RSinstanceName"></param>
        /// <param name="APPServer"></param>
        /// <param name="userName"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        private bool SetupDatabaseConnection(string DBServer, string DBinstanceName, string RSinstanceName, string APPServer, string userName, string Password, string reportServer)
        {
            // Runs rsconfig.exe -c to store the report server database connection for an instance.
            // The tool is looked up under the instance's SqlProgramDir setup value; without that
            // value the method fails before building any arguments.
            SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_13"));

            string RSconfigPath = string.Empty;

            String rsConfigArgs = null;

            try
            {
                WinUtilities winUtilObj = new WinUtilities();

                RSconfigPath = GetRSRegEntry(RSinstanceName, cSQLDir);
                if (RSconfigPath == string.Empty)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_14"));
                    return false;
                }

                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_15") + RSconfigPath);

                // Instance names become argument fragments: DBinstanceName SQL2 becomes \SQL2
                // after the server, and RSinstanceName RS1 becomes -i RS1.
                if (DBinstanceName != string.Empty)
                {
                    DBinstanceName = @"\" + DBinstanceName;
                }

                if (RSinstanceName != string.Empty)
                {
                    RSinstanceName = " -i " + RSinstanceName;
                }


                // A backslash marks a Windows account and selects Windows authentication with no
                // credentials on the command line; otherwise SQL authentication with -u and -p is
                // used. For example, APPServer app, DBServer db1, instances SQL2 and RS1, database
                // ReportServer and user sa give -c -m app -s db1\SQL2 -i RS1 -d ReportServer -a
                // SQL -u sa -p followed by the password.
                if (userName.Contains(@"\"))
                {
                    rsConfigArgs = " -c -m " + APPServer + " -s " + DBServer + DBinstanceName + RSinstanceName + " -d " + reportServer + " -a Windows";
                }
                else
                {
                    rsConfigArgs = " -c -m " + APPServer + " -s " + DBServer + DBinstanceName + RSinstanceName + " -d " + reportServer + " -a SQL -u " + userName + " -p " + Password;
                }

                // When the tool is not under the stored folder, the same path under Program Files
                // (x86) is used without a second existence check.
                if (!System.IO.File.Exists(RSconfigPath + @"100\Tools\binn\rsconfig.exe"))
                {
                    RSconfigPath = RSconfigPath.Replace("Program Files", "Program Files (x86)");
                }

                string path = "\"" + RSconfigPath + @"100\Tools\binn\rsconfig.exe" + '\"';


                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_16") + path);
                // The logged copy of the arguments masks the password.
                SetupLog.Write(rsConfigArgs.Replace(" -p " + Password, " -p ********"));

                // The tool's output is logged but not parsed, so any run that does not throw
                // returns true.
                string txt = winUtilObj.RunExecutable(path, rsConfigArgs);

                SetupLog.Write(txt);
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="userPass"></param>
        /// <param name="SQLInstance"></param>
        /// <returns></returns>
        private bool SetDatabaseConnection(string SQLInstance, string userName, string userPass, string reportServer)
        {
            try
            {
                // Calls SetDatabaseConnection on the connected object. The backslash test that
                // selects Windows authentication for rsconfig here picks CredentialsType 0, and
                // otherwise 1. Success is an HRESULT of 0; a non-zero HRESULT or no connected
                // object falls through to the FailDBConn entry and false, after which the
                // configure methods restart and retry.
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_17") + SQLInstance);

                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetDatabaseConnection");
                    inParams["Server"] = SQLInstance;
                    inParams["DatabaseName"] = reportServer;

                    if (userName.Contains(@"\"))
                    {

                        inParams["CredentialsType"] = 0;
                    }

                    else
                    {
                        inParams["CredentialsType"] = 1;
                    }

                    inParams["UserName"] = userName;
                    inParams["Password"] = userPass;
                    ManagementBaseObject outParams = instance.InvokeMethod("SetDatabaseConnection", inParams, null);

                    int iVal = (int)outParams["HRESULT"];
                    SetupLog.Write(iVal.ToString());
                    if (iVal == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            SetupLog.Write(commonClassInst.GetLogString("FailDBConn"));
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool SetWebServiceIdentity()
        {

            // Reads the IIS major version from W3SVC\Parameters, where a missing value reads as 0.
            // It then calls SetWebServiceIdentity with the DefaultAppPool application pool and
            // returns true only for an HRESULT of 0.
            Boolean useAppPool = false;
            
            if((int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W3SVC\\Parameters", "MajorVersion", 0) >= 7)
            {
                useAppPool = true;
            }
            
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_18"));

                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetWebServiceIdentity");

                    if (useAppPool)
                    {
                        inParams["ApplicationPool"] = "DefaultAppPool";
                        SetupLog.Write("IIS version 7 or up is detected. Set ApplicationPools to Classic .NET AppPool");
                    }

                    else
                    {
                        inParams["ApplicationPool"] = "DefaultAppPool";
                        SetupLog.Write("IIS version 7 or up is not detected. Set ApplicationPools to DefaultAppPool");
                    }


                    ManagementBaseObject outParams = instance.InvokeMethod("SetWebServiceIdentity", inParams, null);

                    int iVal = (int)outParams["HRESULT"];
                    if (iVal == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }


            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool SetReportManagerIdentity()
        {
            // On IIS 7 or later, first sets ManagedPipelineMode to 1 on DefaultAppPool through
            // ADSI on RSServerName. It then calls SetReportManagerIdentity with that pool. A pool
            // that Find cannot locate throws, which is logged and returns false before the WMI
            // call.
            Boolean useAppPool = false;

            if ((int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W3SVC\\Parameters", "MajorVersion", 0) >= 7)
            {
                useAppPool = true;
            }

            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_19"));

                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetReportManagerIdentity");

                    if (useAppPool)
                    {
                        DirectoryEntry root = new DirectoryEntry("IIS://" + RSServerName + "/W3SVC/AppPools");
                        DirectoryEntry appPool = root.Children.Find("DefaultAppPool", "IISApplicationPool");
                        appPool.InvokeSet("ManagedPipelineMode", new object[] { 1 });
                        appPool.CommitChanges();
                    }

                    inParams["ApplicationPool"] = "DefaultAppPool";
                    SetupLog.Write("Set ApplicationPool to DefaultAppPool");
                    ManagementBaseObject outParams = instance.InvokeMethod("SetReportManagerIdentity", inParams, null);

                    int iVal = (int)outParams["HRESULT"];
                    if (iVal == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }

            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool SetReportServerURL(string reportServer)
        {
            // Calls SetReportServerURLs with only the virtual directory; the URL and external URL
            // are passed empty. True only for an HRESULT of 0.
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_20"));

                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetReportServerURLs");


                    inParams["ReportServerUrl"] = "";
                    inParams["ReportServerVirtualDirectory"] = reportServer;
                    inParams["ReportServerExternalUrl"] = "";

                    ManagementBaseObject outParams = instance.InvokeMethod("SetReportServerURLs", inParams, null);

                    int iVal = (int)outParams["HRESULT"];
                    if (iVal == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }

            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool CheckRSService()
        {
            // The configure methods use this as their test of whether the service is running, but
            // it reads the IsInitialized property of the connected object. With no object it
            // returns false, which leads callers to start the service.
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_21"));

                if (instance != null)
                {
                    return (bool)instance.GetPropertyValue("IsInitialized");
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool CheckRSIsInitialized()
        {
            // Same property read as CheckRSService, with its own log message.
            try
            {
                SetupLog.Write("Checking if Reporting Services has been initialized...");

                if (instance != null)
                {
                    return (bool)instance.GetPropertyValue("IsInitialized");
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="reportServerInstance"></param>
        /// <returns></returns>
        public bool DoesRSExist(string reportServerInstance)
        {
            // True when the instance list from the 2008 namespace of reportServerInstance contains
            // exactly that name. Errors are logged and give false. WmiNamespace is left pointing
            // at that instance.
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_27"));

                System.Collections.ArrayList rsInstances = GetReportServerInstanceList(reportServerInstance);

                foreach (string inst in rsInstances)
                {
                    if (inst == reportServerInstance)
                    {
                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }
            return false;
        }


        /// <summary>
        /// Two-step setup lookup. Instance Names\RS maps the instance name, where an empty name
        /// means MSSQLSERVER, to an instance id. keyName is then read from
        /// SOFTWARE\Microsoft\Microsoft SQL Server\&lt;id&gt;\Setup, so RS1 mapped to id X reads
        /// ...\X\Setup\Version. The managed read is tried first and the native read only when the
        /// first step fails there. Any miss returns an empty string.
        /// </summary>
        private string GetRSRegEntry(string RSInstanceName, string keyName)
        {
            string localRSInstanceName = RSInstanceName;

            string value = string.Empty;

            try
            {
                if (RSInstanceName == string.Empty)
                {
                    localRSInstanceName = cMSSQL;
                }

                SetupLog.Write(localRSInstanceName);
                if (readRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS", localRSInstanceName, out value))
                {
                    SetupLog.Write("1 " + value);
                    // When the first step succeeded through the managed read, a miss at the second
                    // step returns empty without trying the native read.
                    if (!readRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\" + value + @"\Setup", keyName, out value))
                    {
                        SetupLog.Write("2 "+ value);
                        return string.Empty;
                    }
                }
                else if (readRegistryValueX64(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS", localRSInstanceName, out value))
                {
                    if (!readRegistryValueX64(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\" + value + @"\Setup", keyName, out value))
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Same two-step lookup as GetRSRegEntry, but through Instance Names\SQL, so it returns
        /// setup values of the database engine instance with that name.
        /// </summary>
        public string GetSQLRegEntry(string SQLInstanceName, string keyName)
        {
            string localSQLInstanceName = SQLInstanceName;

            string value = string.Empty;

            try
            {
                if (SQLInstanceName == string.Empty)
                {
                    localSQLInstanceName = cMSSQL;
                }

                SetupLog.Write(localSQLInstanceName);
                if (readRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", localSQLInstanceName, out value))
                {
                    SetupLog.Write("1 " + value);
                    if (!readRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\" + value + @"\Setup", keyName, out value))
                    {
                        SetupLog.Write("2 " + value);
                        return string.Empty;
                    }
                }
                else if (readRegistryValueX64(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", localSQLInstanceName, out value))
                {
                    if (!readRegistryValueX64(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\" + value + @"\Setup", keyName, out value))
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return string.Empty;
            }
            return value;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="parentKey"></param>
        /// <param name="subKey"></param>
        /// <returns></returns>
        private bool readRegistryKey(Microsoft.Win32.RegistryKey parentKey, string subKey)
        {
            // Existence test only: a non-null key means the key is present. The writable open
            // turns missing write access into a logged exception and false.
            try
            {
                Microsoft.Win32.RegistryKey rk = parentKey.OpenSubKey(subKey, true);
                if (rk != null)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_28") + e.ToString(), true);
                return false;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="parentKey"></param>
        /// <param name="subKey"></param>
        /// <returns></returns>
        private static bool readRegistryKeyX64Exist(Microsoft.Win32.RegistryKey parentKey, string subKey)
        {
            // Native existence test for HKLM keys. A zero status from RegOpenKeyEx means the key
            // exists, and the handle is closed at once.
            if (parentKey != Microsoft.Win32.Registry.LocalMachine)
            {
                SetupLog.Write("readRegisterX64 only work for HKLM");
                return false;
            }

            uint HKEY_LOCAL_MACHINE = 2147483650;
            UIntPtr hkHandler;
                        

            try
            {
                int tempVal = RegOpenKeyEx_DllImport((UIntPtr)HKEY_LOCAL_MACHINE, subKey, 0, 257, out hkHandler);

                if (tempVal == 0)
                {
                    RegCloseKey(hkHandler);
                    return true;
                }
            }
            catch (Exception ex)
            {
                SetupLog.Write("readRegistryX64 Exception: " + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public bool AddNewRoleAssignment(string userName)
        {

            try
            {
                ReportingService2005 rs = new ReportingService2005();
                rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

                string reportServerName = GetReportServerDirectory(gRSInstanceName);

                rs.Url = "http://" + RSServerName + "/" + reportServerName + "/ReportService2005.asmx";

                SetupLog.Write(rs.Url);

                Role[] roles = rs.ListRoles(SecurityScopeEnum.Catalog);

                string itemPath = @"/";
                bool inheritParent = false;

                Policy[] policies;

                policies = rs.GetPolicies(itemPath, out inheritParent);

                for (int i = 0; i < policies.Length; i++)
                {

                    if (policies[i].GroupUserName == System.Environment.MachineName + @"\" + userName)
                    {
                        return true;
                    }
                }

                // SetPolicies replaces the item's whole policy list, so the existing policies are
                // copied and the new one appended rather than sent alone.
                ArrayList policiesArrayList = new ArrayList(policies);
                Policy Assignment = new Policy();
                Assignment.GroupUserName = userName;
                Assignment.Roles = roles;
                policiesArrayList.Add(Assignment);
                policies = (Policy[])policiesArrayList.ToArray(typeof(Policy));
                rs.SetPolicies(itemPath, policies);

            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_29") + e.ToString(), true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool SetupASPNET()
        {
            // Runs aspnet_regiis -i from the 2.0 folder under the .NET InstallRoot. InstallRoot is
            // read through the native call on 64-bit systems and through the managed registry
            // otherwise. The path is built by plain concatenation, so InstallRoot has to end with
            // a backslash: ...\Framework\ plus v2.0.50727 gives
            // ...\Framework\v2.0.50727\aspnet_regiis.exe.
            try
            {
                WinUtilities winUtilObj = new WinUtilities();

                string aspNETConfigPath = string.Empty;

                if (CommonClass.osType64bit)
                {
                    readRegistryValueX64(Microsoft.Win32.Registry.LocalMachine, cAspDotNetRegistry, "InstallRoot", out aspNETConfigPath);
                }

                else
                {
                    Microsoft.Win32.RegistryKey aspNet = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(cAspDotNetRegistry);
                    aspNETConfigPath = aspNet.GetValue("InstallRoot").ToString();
                }

                aspNETConfigPath += cAspDotNetVersionString;

                string path = "\"" + aspNETConfigPath + "\\aspnet_regiis.exe" + '\"';
                string cmdArgs = " -i ";

                SetupLog.Write("Running aspnet_regiis.exe: " + path);

                // The tool's output is logged only; true is returned whenever no exception occurs.
                string txt = winUtilObj.RunExecutable(path, cmdArgs);

                SetupLog.Write(txt);

                return true;
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool SetupEEMReportViewer()
        {
	        bool result;
            // Sets up the fixed local account used for report viewing. It creates the Windows
            // user, adds it to the root catalog policy with up to three attempts that stop at the
            // first success, and gives it full control of the ASP.NET 2.0 temporary files folder,
            // plus the 64-bit one on 64-bit systems. The return value is the last role assignment
            // result; the user creation result is overwritten, and the folder results are only
            // logged.
            try
            {
                WinUtilities winUtilObj = new WinUtilities();
		   
		        result = winUtilObj.CreateWindowsUser("IONUser", "PLACEHOLDER_PASSWORD", false);
		   
		        for(int i = 0; i < 3; i++)
		        {
			     result = AddNewRoleAssignment("IONUser");
			        if(result)
				        break;
		        }

                string setFolderPerms = System.Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework\v2.0.50727\Temporary ASP.NET Files";
		   
		        SetupLog.Write(setFolderPerms);
		   
		        string resultVal = winUtilObj.assignFullFolderControl("IONUser", setFolderPerms);
		   
		        SetupLog.Write(resultVal);

		        if(CommonClass.osType64bit)
		        {
				    setFolderPerms = System.Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework64\v2.0.50727\Temporary ASP.NET Files";
					
					SetupLog.Write(setFolderPerms);

					resultVal = winUtilObj.assignFullFolderControl("IONUser", setFolderPerms);

					SetupLog.Write(resultVal);


		        }
	        }
	        catch (Exception e)
	        {
		            SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_30") + e.ToString(), true);
		                return false;
	        }
	        return result;
        }

        /// <summary>
        /// Same steps as SetupEEMReportViewer, but the role assignment goes through
        /// AddRoleAssignment2008, which also sets system roles and client printing on the given
        /// server and instance.
        /// </summary>
        public bool SetupEEMReportViewer2008(string rsServerName, string rsInstanceName)
        {
            bool result;
            try
            {
                WinUtilities winUtilObj = new WinUtilities();

                result = winUtilObj.CreateWindowsUser("IONUser", "PLACEHOLDER_PASSWORD", false);

                for (int i = 0; i < 3; i++)
                {
                    result = AddRoleAssignment2008("IONUser", rsServerName, rsInstanceName);                    
                    if (result)
                        break;
                }

                string setFolderPerms = System.Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework\v2.0.50727\Temporary ASP.NET Files";

                SetupLog.Write(setFolderPerms);

                string resultVal = winUtilObj.assignFullFolderControl("IONUser", setFolderPerms);

                SetupLog.Write(resultVal);

                if (CommonClass.osType64bit)
                {
                    setFolderPerms = System.Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework64\v2.0.50727\Temporary ASP.NET Files";

                    SetupLog.Write(setFolderPerms);

                    resultVal = winUtilObj.assignFullFolderControl("IONUser", setFolderPerms);

                    SetupLog.Write(resultVal);


                }
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_30") + e.ToString(), true);
                return false;
            }
            return result;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="DBServerName"></param>
        /// <param name="InstanceName"></param>
        /// <param name="gConnectionStr"></param>
        /// <returns></returns>
        private bool SetupSQLEEMReportViewer(string DBServerName, string InstanceName, string gConnectionStr, string reportServer)
        {
            // Gives the fixed viewer account SQL access to the report server databases. It creates
            // the login if missing, then a user and the owner role in both the main and the TempDB
            // database. Each helper returns an empty string on success; the first non-empty result
            // is logged and ends the method with false.
            SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_31"));
            try
            {
                string dbReportServerName;
                string tempDB;
                string ProcessResult = string.Empty;

                config = new ConfigureSQL();
                config.SetConnectionString(gConnectionStr);
                
                // Uses the same database resolution order as SetAutoClose.
                if (config.DatabaseExists(cReportServer))
                {
                    dbReportServerName = cReportServer;
                    tempDB = cReportServer + cSQLTempDB;
                }
                else if (config.DatabaseExists(@"ReportServer$" + InstanceName))
                {
                    dbReportServerName = @"ReportServer$" + InstanceName;
                    tempDB = @"ReportServer$" + InstanceName + cSQLTempDB;
                }
                else if (config.DatabaseExists(reportServer))
                {
                    dbReportServerName = reportServer;
                    tempDB = reportServer + cSQLTempDB;

                }
                else
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_32"));
                    return false;
                }

                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_34") + dbReportServerName);

                // An existing login is kept as it is; only the user and role steps run for it.
                if (config.LoginExists("IONUser") == false)
                {
                    ProcessResult = config.AddLogin2005("master", "IONUser", "PLACEHOLDER_PASSWORD");
                    if (ProcessResult != string.Empty)
                    {
                        SetupLog.Write(ProcessResult, true);
                        return false;
                    }
                }
                ProcessResult = config.CreateUser2005("IONUser", dbReportServerName);
                if (ProcessResult != string.Empty)
                {
                    SetupLog.Write(ProcessResult, true);
                    return false;
                }

                ProcessResult = config.CreateUser2005("IONUser", tempDB);
                if (ProcessResult != string.Empty)
                {
                    SetupLog.Write(ProcessResult, true);
                    return false;
                }

                ProcessResult = config.AddOwnerRole("IONUser", dbReportServerName);
                if (ProcessResult != string.Empty)
                {
                    SetupLog.Write(ProcessResult, true);
                    return false;
                }

                ProcessResult = config.AddOwnerRole("IONUser", tempDB);
                if (ProcessResult != string.Empty)
                {
                    SetupLog.Write(ProcessResult, true);
                    return false;
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_33") + e.ToString(), true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serverRS"></param>
        /// <returns></returns>
        public bool SetReportServerKey(string serverRS)
        {
            // Writes the value under the product key, opened writable from HKLM. If no key exists
            // at gprodRegKey, OpenSubKey returns null and the write throws, which is logged and
            // gives false.
            try
            {
                Microsoft.Win32.RegistryKey pmRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(gprodRegKey, true);
                pmRegKey.SetValue(cReportServer, serverRS);
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool SetReportServerPath(string path)
        {
            // Same as SetReportServerKey, but for the ReportServerPath value. CopyRSbinFile and
            // CopyRSLanguageFolder call it with the ReportServer\bin folder and ignore its result.
            try
            {
                Microsoft.Win32.RegistryKey pmRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(gprodRegKey, true);
                pmRegKey.SetValue(cReportServerPath, path);
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="extensionDllPath">folder holding the extension assemblies</param>
        /// <returns></returns>
        public bool UpdateRSConfig(string extensionDllPath)
        {
            // Registers the extension named in toAddCfgFile with Reporting Services. Every DLL in
            // extensionDllPath gets a code group in the policy configs, the extension entry goes
            // into rsreportserver.config and, when Visual Studio 2005 is found, into the designer
            // configs. Finally, the Render section of rsreportserver.config is replaced with a
            // fixed list of rendering extensions.
            extensionDllPath = CommonClass.RemoveWhiteSpace(extensionDllPath);
            //Array containing all assemblies in a particular directory
            System.IO.FileInfo[] FileArray;
            System.IO.FileInfo ePath;
            System.IO.DirectoryInfo directory;
            try
            {
                
                ePath = new System.IO.FileInfo(extensionDllPath);
                // The attribute-string check accepts any path whose attributes include Directory;
                // a file path is logged and gives false.
                if (!(ePath.Attributes.ToString().Contains(System.IO.FileAttributes.Directory.ToString())))
                {
                    SetupLog.Write(String.Format("UpdateRSConfig function has wrong parameter. extensionDllPath={0} is not a folder", extensionDllPath));
                    return false;
                }

                directory = new System.IO.DirectoryInfo(extensionDllPath);
                // Only top-level *.dll files are listed, and each one later gets its own code
                // group.
                FileArray = directory.GetFiles("*.dll");
            }
            catch (Exception e)
            {
                SetupLog.Write(String.Format("Exception inside UpdateRSConfig function. {0}", e));
                return false;
            }

            SetupLog.Write("Entering UpdateRSConfig");

            // The SQLPath of gRSInstanceName is the install folder; without it nothing is edited.
            string rsInstallPath = GetRSRegEntry(gRSInstanceName, cSQLPath);
            
            if (rsInstallPath == string.Empty)
            {
                SetupLog.Write("RS not installed. Funciton: UpdateRSConfig()");
                return false;
            }
            SetupLog.Write("UpdateRSConfig(): Reporting Service Install Path is " + rsInstallPath);

            string vs2005InstallPath = string.Empty;
		    

            // Visual Studio 2005 is optional; without it only the two report server files are
            // edited.
            if (!readRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\VisualStudio\8.0", "InstallDir", out vs2005InstallPath))
            {
                
                SetupLog.Write("UpdateRSConfig(): Vs2005 is not installed. But RS is installed.We should continue");
                vs2005InstallPath = string.Empty;
            }
            else
            {
                SetupLog.Write("Vs2005InstallPath valid");
                if (!vs2005InstallPath.EndsWith("\\"))
                    vs2005InstallPath += "\\";
            }
            
            // A trailing backslash is added because later paths are built by concatenation, so
            // C:\RS\ plus ReportServer\rsreportserver.config forms a valid path.
            if (!rsInstallPath.EndsWith("\\"))
            {
                rsInstallPath += "\\";
            }
            SetupLog.Write("rsInstallPath valid");
            //Line to add to rsreportserver.config
            string toAddCfgFile = @"<Extension Name=""IONViewController"" Type=""ValreNex.Reporting.Extensions.ViewControllerConnection,Reporting.Extensions.ViewControllerExtension""/>";

            //Line to add to rssrvpolicy.config
            string toAddPolCfgFile = @"<CodeGroup class=""UnionCodeGroup"" version=""1"" PermissionSetName=""FullTrust"" Name=""ViewControllerExtensionCodeGroup"" Description=""This code group grants FullTrust to the ION-E report controller extension assembly""><IMembershipCondition class=""UrlMembershipCondition"" version=""1"" Url=""<Reporting Services install directory>ReportServer\bin\<DLL_NAME>"" /></CodeGroup>";

            //Line to add to RSPreviewPolicy.config
            string toAddVsCfgFile = @"<CodeGroup class=""UnionCodeGroup"" version=""1"" PermissionSetName=""FullTrust"" Name=""ViewControllerExtensionCodeGroup"" Description=""This code group grants FullTrust to the ION-E report controller extension assembly""><IMembershipCondition class=""UrlMembershipCondition"" version=""1"" Url=""<Visual Studio install directory>Common7\IDE\PrivateAssemblies\<DLL_NAME>"" /></CodeGroup>";

            try
            {
                // Each entry is an array of config file, XPath of the parent node, and XML
                // fragment. The designer config appears twice, once for //Data and once for
                // //Designer, and is loaded and saved separately for each entry.
                ArrayList insertSectionList = new ArrayList();

                insertSectionList.Add(new string[] { (rsInstallPath + @"ReportServer\rsreportserver.config"), "//Data", toAddCfgFile });
                insertSectionList.Add(new string[] { (rsInstallPath + @"ReportServer\rssrvpolicy.config"), @"//CodeGroup/CodeGroup[@class=""FirstMatchCodeGroup""]", toAddPolCfgFile });
                if (vs2005InstallPath != string.Empty)
                {
                    insertSectionList.Add(new string[] { (vs2005InstallPath + @"PrivateAssemblies\RSReportDesigner.config"), "//Data", @"<Extension Name=""IONViewController"" Type=""ValreNex.Reporting.Extensions.ViewControllerConnection,Reporting.Extensions.ViewControllerExtension""/>" });
                    insertSectionList.Add(new string[] { (vs2005InstallPath + @"PrivateAssemblies\RSReportDesigner.config"), "//Designer", @"<Extension Name=""IONViewController"" Type=""Microsoft.ReportingServices.QueryDesigners.GenericQueryDesigner,Microsoft.ReportingServices.QueryDesigners""/>" });
                    insertSectionList.Add(new string[] { (vs2005InstallPath + @"PrivateAssemblies\RSPreviewPolicy.config"), @"//CodeGroup/CodeGroup[@class=""FirstMatchCodeGroup""]", toAddVsCfgFile });
                }
                else
                {
                    SetupLog.Write(@"VS2005 is not found in this computer. The RSReportDesigner.config, RSReportDesigner.config, RSPreviewPolicy.config is skipped");
                }

                foreach (string[] insertSection in insertSectionList)
                {
                    string configFileName = insertSection[0];
                    string xpathSearch = insertSection[1];
                    string toAdd = insertSection[2];
                    // A missing file, unparsable XML or a missing parent node only skips that
                    // entry, and the loop continues with the next one.
                    if (!System.IO.File.Exists(configFileName))
                    {
                        SetupLog.Write(String.Format("Error: Config File {0} Not Found.This file is skipped", insertSection[0]));
                        continue;
                    }
                    XmlDocument oDoc = new XmlDocument();
                    try
                    {
                        oDoc.Load(configFileName);
                    }
                    catch (Exception loadEx)
                    {
                        SetupLog.Write(String.Format("Error: Config File {0} can not open as XML. This file is skipped. Exception is {1}", configFileName, loadEx.Message));
                        continue;
                    }
                    try
                    {
                        XmlNode oRoot;
                        oRoot = oDoc.DocumentElement.SelectSingleNode(xpathSearch);
                        if (oRoot == null)
                        {
                            SetupLog.Write(String.Format("Cannot find node{0} in config file{1}, this file is skipped", xpathSearch, configFileName));
                            continue;
                        }
                        // Code group targets get one fragment per DLL with the install folder and
                        // the DLL name filled in; other targets get the fragment once.
                        if (xpathSearch.StartsWith(@"//CodeGroup/CodeGroup"))
                        {
                            foreach (System.IO.FileInfo fi in FileArray)
                            {
                                SetupLog.Write( "fi file name is " +fi.Name);
                                // For example, install folder C:\RS\ and a.dll give the Url
                                // C:\RS\ReportServer\bin\a.dll.
                                string newtoAdd =toAdd.Replace("<Reporting Services install directory>", rsInstallPath);
                                newtoAdd = newtoAdd.Replace("<DLL_NAME>", fi.Name);
                                newtoAdd = newtoAdd.Replace("<Visual Studio install directory>", vs2005InstallPath);
                                XmlDocument toAddDoc = new XmlDocument();
                                toAddDoc.LoadXml(newtoAdd);
                                XmlNode oNode = oDoc.ImportNode(toAddDoc.FirstChild, true);

                                //Skip the file when a code group with the same Url is already in the config file
                                XmlNode xnNewAdded = oNode.SelectSingleNode(@"//IMembershipCondition");
                                XmlAttribute xaNewAdded = xnNewAdded.Attributes["Url"];
                                string urlFromNewAddedNode = xaNewAdded.Value;

                                // Because the expression starts with //, the duplicate search
                                // covers the whole document, not just oRoot, so a code group with
                                // the same Url anywhere in the file skips this DLL.
                                string xpathSearchUrl = string.Format("//IMembershipCondition[@Url=\"{0}\"]", urlFromNewAddedNode);
                                SetupLog.Write(string.Format("urlFromNewAddedNode is {0}, xpathSearchUrl = {1}", urlFromNewAddedNode, xpathSearchUrl));
                                XmlNode ExistInDoc = oRoot.SelectSingleNode(xpathSearchUrl);

                                if (ExistInDoc == null)
                                {
                                    // The new group goes after the parent's first child, which
                                    // stays first; an empty parent receives it as its only child.
                                    XmlNode oChild = oRoot.FirstChild;
                                    if (oChild != null)
                                        oRoot.InsertAfter(oNode, oChild);
                                    else
                                        oRoot.PrependChild(oNode);
                                }
                                else
                                {
                                    SetupLog.Write(string.Format("We have found this file url {0} in the config xml file {1}, skip this <CodeGroup> section", fi.Name, configFileName));
                                }
                            }
                        }
                        else
                        {
                            string newtoAdd =toAdd.Replace("<Reporting Services install directory>", rsInstallPath);
                            newtoAdd=newtoAdd.Replace("<Visual Studio install directory>", vs2005InstallPath);
                            XmlDocument toAddDoc = new XmlDocument();
                            toAddDoc.LoadXml(newtoAdd);
                            XmlNode oNode = oDoc.ImportNode(toAddDoc.FirstChild, true);
                            // The fragment becomes the parent's first child.
                            oRoot.PrependChild(oNode);
                        }
                        // The file is saved once per entry, after all of that entry's insertions.
                        oDoc.Save(configFileName);
                    }
                    catch (Exception e)
                    {
                        SetupLog.Write(toAdd);

                        SetupLog.Write(String.Format("Error: Config File {0} can not open as XML. This file is skipped. Exception is {1}", insertSection[0], e));
                    }
                }
            }
            catch (Exception oTopLevelEx)
            {
                SetupLog.Write("Exception in UpdateRSConfig(), " + oTopLevelEx.ToString(),true);
                return false;
            }
            {
                // Separately rewrites the Render section of rsreportserver.config as plain text.
                // Everything from <Render> up to, but not including, </Render> is replaced by a
                // fixed list of rendering extensions, so the closing tag and the rest of the file
                // stay. For <a><Render>X</Render></a>, the result is <a><Render> plus the list
                // plus </Render></a>. Only the first <Render> is affected.
                string rsConfigFile = rsInstallPath + @"ReportServer\rsreportserver.config";

                SetupLog.Write("Fixing SCR#17485, rsConfigFile is " + rsConfigFile);
                try
                {
                    // Read the file
                    string originalXml = CommonClass.TryReadFile(rsConfigFile);

                    int renderStart = originalXml.IndexOf(@"<Render>");

                    if (renderStart == -1)
                    {
                        // A missing tag aborts only this rewrite; the exception is logged below,
                        // and the method still returns true.
                        throw new Exception(@"Cannot find <Render>");
                    }

                    int renderEnd = originalXml.IndexOf(@"</Render>", renderStart);

                    if (renderEnd == -1)
                    {
                        throw new Exception(@"Cannot find </Render>");
                    }

                    // Replace the Render section
                    string beforeRender = originalXml.Substring(0, renderStart);
                    string afterRender = originalXml.Substring(renderEnd);

                    string insert = @"<Render><Extension Name=""PDF_A4"" Type=""Microsoft.ReportingServices.Rendering.ImageRenderer.PDFRenderer,Microsoft.ReportingServices.ImageRendering""><Configuration><OverrideNames><Name Language=""en-US"">PDF (A4)</Name></OverrideNames><DeviceInfo><OutputFormat>PDF</OutputFormat><MarginLeft>0.1in</MarginLeft><MarginRight>0.1in</MarginRight><PageHeight>11.69in</PageHeight><PageWidth>8.27in</PageWidth></DeviceInfo></Configuration></Extension><Extension Name=""PDF_A4Landscape"" Type=""Microsoft.ReportingServices.Rendering.ImageRenderer.PDFRenderer,Microsoft.ReportingServices.ImageRendering""><Configuration><OverrideNames><Name Language=""en-US"">PDF (A4 Landscape)</Name></OverrideNames><DeviceInfo><OutputFormat>PDF</OutputFormat><MarginLeft>0.1in</MarginLeft><MarginRight>0.1in</MarginRight><PageHeight>8.27in</PageHeight><PageWidth>11.69in</PageWidth></DeviceInfo></Configuration></Extension><Extension Name=""XML"" Type=""Microsoft.ReportingServices.Rendering.DataRenderer.XmlDataReport,Microsoft.ReportingServices.DataRendering"" /><Extension Name=""NULL"" Type=""Microsoft.ReportingServices.Rendering.NullRenderer.NullReport,Microsoft.ReportingServices.NullRendering"" Visible=""false"" /><Extension Name=""CSV"" Type=""Microsoft.ReportingServices.Rendering.DataRenderer.CsvReport,Microsoft.ReportingServices.DataRendering"" /><Extension Name=""ATOM"" Type=""Microsoft.ReportingServices.Rendering.DataRenderer.AtomDataReport,Microsoft.ReportingServices.DataRendering"" Visible=""false"" /><Extension Name=""PDF"" Type=""Microsoft.ReportingServices.Rendering.ImageRenderer.PDFRenderer,Microsoft.ReportingServices.ImageRendering"" /><Extension Name=""RGDI"" Type=""Microsoft.ReportingServices.Rendering.ImageRenderer.RGDIRenderer,Microsoft.ReportingServices.ImageRendering"" Visible=""false"" /><Extension Name=""HTML4.0"" Type=""Microsoft.ReportingServices.Rendering.HtmlRenderer.Html40RenderingExtension,Microsoft.ReportingServices.HtmlRendering"" Visible=""false"" /><Extension Name=""MHTML"" Type=""Microsoft.ReportingServices.Rendering.HtmlRenderer.MHtmlRenderingExtension,Microsoft.ReportingServices.HtmlRendering"" /><Extension Name=""EXCEL"" Type=""Microsoft.ReportingServices.Rendering.ExcelRenderer.ExcelRenderer,Microsoft.ReportingServices.ExcelRendering"" /><Extension Name=""RPL"" Type=""Microsoft.ReportingServices.Rendering.RPLRendering.RPLRenderer,Microsoft.ReportingServices.RPLRendering"" Visible=""false"" LogAllExecutionRequests=""false"" /><Extension Name=""IMAGE"" Type=""Microsoft.ReportingServices.Rendering.ImageRenderer.ImageRenderer,Microsoft.ReportingServices.ImageRendering"" /><Extension Name=""WORD"" Type=""Microsoft.ReportingServices.Rendering.WordRenderer.WordDocumentRenderer,Microsoft.ReportingServices.WordRendering"" />";

                    string final = beforeRender + insert + afterRender;

                    // Write the file
                    System.IO.File.WriteAllText(rsInstallPath + @"ReportServer\rsreportserver.config", final);
                }
                catch (Exception fixingEx)
                {
                    SetupLog.Write("Fixing SCR#17485, Exception is " + fixingEx.Message);
                }
            }
            // Waits a fixed 30 seconds after the edits before reporting success.
            SleepWhileReportServerConfigures();
            SetupLog.Write("UpdateRSConfig successful");
            return true;
        }

        /// <summary>
        /// Fixed 30-second pause used at the end of UpdateRSConfig.
        /// </summary>
        private static void SleepWhileReportServerConfigures()
        {
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="fileName"></param>
        /// <param name="IONpass"></param>
        /// <returns></returns>
        public bool UpdateDatabaseConfig(string serverName, string fileName, string IONpass)
        {
            // Rewrites three connection-string values in a text config file, pointing the data,
            // network and system log databases at serverName with the given password. Each Replace
            // needs the whole default value element to match exactly, including its xsi:type
            // attribute. A value that differs in any character stays as it was, and the file is
            // written back either way.
            try
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_36"));
                fileName = CommonClass.RemoveWhiteSpace(fileName);
                string cfgFile = CommonClass.TryReadFile(fileName);
                serverName = CommonClass.RemoveWhiteSpace(serverName);

                cfgFile = cfgFile.Replace(@"<value xsi:type=""xsd:string"">server=(local);database=ION_Data;uid=IONEEM;pwd=PLACEHOLDER_PASSWORD;</value>", @"<value xsi:type=""xsd:string"">server=" + serverName + ";database=ION_Data;uid=ION;pwd=" + IONpass + ";</value>");

                cfgFile = cfgFile.Replace(@"<value xsi:type=""xsd:string"">server=(local);database=ION_Network;uid=ION;pwd=PLACEHOLDER_NETWORK_PASSWORD;</value>", @"<value xsi:type=""xsd:string"">server=" + serverName + ";database=ION_Network;uid=ION;pwd=" + IONpass + ";</value>");

                cfgFile = cfgFile.Replace(@"<value xsi:type=""xsd:string"">server=(local);database=ION_SystemLog;uid=ION;pwd=PLACEHOLDER_NETWORK_PASSWORD;</value>", @"<value xsi:type=""xsd:string"">server=" + serverName + ";database=ION_SystemLog;uid=ION;pwd=" + IONpass + ";</value>");

                System.IO.File.WriteAllText(fileName, cfgFile);
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool CopyRSbinFile(string filePath, string fileName)
        {
            // Copies a file, or a whole folder when fileName is empty, into the instance's
            // ReportServer\bin folder; SQLPath C:\RS gives C:\RS\ReportServer\bin. The folder is
            // recorded under the product key first, and that result is not checked.
            SetupLog.Write(String.Format("Entering CopyRSBinFile({0}, {1}",filePath,fileName));
            

            try
            {
                filePath = CommonClass.RemoveWhiteSpace(filePath);
                fileName = CommonClass.RemoveWhiteSpace(fileName);
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_37") + " " + fileName);
                string rsInstallPath = GetRSRegEntry(gRSInstanceName, cSQLPath);
                if (rsInstallPath == string.Empty)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_38") + " " + fileName);
                    return false;
                }

                SetReportServerPath(System.IO.Path.Combine(rsInstallPath, cReportServerBin));

                return this.CopybinFile(filePath, fileName, System.IO.Path.Combine(rsInstallPath, cReportServerBin));
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
        }


        public string GetRSPath()
        {
            // Returns SQLPath joined with ReportServer for gRSInstanceName, or an empty string
            // when the setup value is missing or an error occurs.
            SetupLog.Write("Getting Report Server path");
            try
            {
                string rsInstallPath = GetRSRegEntry(gRSInstanceName, cSQLPath);
                if (rsInstallPath == string.Empty)
                {
                    SetupLog.Write("Could not determine RS path for " + gRSInstanceName);
                    return string.Empty;
                }

                return System.IO.Path.Combine(rsInstallPath, cReportServer);
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return string.Empty;
            }


        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="locale"></param>
        /// <returns></returns>
        public bool CopyRSLanguageFolder(string sourceFolder, string locale, string overwrite)
        {
            // Copies a resource folder recursively to ReportServer\bin\<locale>, so locale de-DE
            // gives ...\ReportServer\bin\de-DE. overwrite is passed on unchanged, as a string, to
            // CopyFilesRecursively.
            WinUtilities winUtilObj = new WinUtilities();

            try
            {
                sourceFolder = CommonClass.RemoveWhiteSpace(sourceFolder);
                string rsInstallPath = GetRSRegEntry(gRSInstanceName, cSQLPath);
                if (rsInstallPath == string.Empty)
                {
                    SetupLog.Write("ERROR --> Could not retrieve Reporting Services path");
                    return false;
                }

                SetReportServerPath(System.IO.Path.Combine(rsInstallPath, cReportServerBin));

                string targetFolder = System.IO.Path.Combine(rsInstallPath, @"ReportServer\bin\" + locale);
                
                return winUtilObj.CopyFilesRecursively(sourceFolder, targetFolder, overwrite);

            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }


        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool CopyVS80File(string filePath, string fileName)
        {
            // Copies into the Visual Studio 2005 PrivateAssemblies folder. A missing
            // VisualStudio\8.0 InstallDir value means there is nothing to do and returns true; an
            // empty value returns false.
            SetupLog.Write(commonClassInst.GetLogString("EnteringCopyVS80File"));
            try
            {
                filePath = CommonClass.RemoveWhiteSpace(filePath);
                fileName = CommonClass.RemoveWhiteSpace(fileName);
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_37") + " " + fileName);
                string VS2005InstallPath = string.Empty;

                if (!readRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\VisualStudio\8.0", "InstallDir", out VS2005InstallPath))
                {
                    SetupLog.Write(commonClassInst.GetLogString("VisualStudioV8notinstalled"));
                    return true;
                }
                if (VS2005InstallPath == string.Empty)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_38") + " " + fileName);
                    return false;
                }
                if (!VS2005InstallPath.EndsWith("\\"))
                    VS2005InstallPath += "\\";

                return this.CopybinFile(filePath, fileName, VS2005InstallPath + @"PrivateAssemblies");
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool CopyVS90File(string filePath, string fileName)
        {
            // Same as CopyVS80File, for the VisualStudio\9.0 InstallDir value.
            SetupLog.Write(commonClassInst.GetLogString("EnteringCopyVS90File"));
            try
            {
                filePath = CommonClass.RemoveWhiteSpace(filePath);
                fileName = CommonClass.RemoveWhiteSpace(fileName);
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_37") + " " + fileName);
                string VS2008InstallPath = string.Empty;

                if (!readRegistryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\VisualStudio\9.0", "InstallDir", out VS2008InstallPath))
                {
                    SetupLog.Write(commonClassInst.GetLogString("VisualStudioV9notinstalled"));
                    return true;
                }
                if (VS2008InstallPath == string.Empty)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_38") + " " + fileName);
                    return false;
                }
                if (!VS2008InstallPath.EndsWith("\\"))
                    VS2008InstallPath += "\\";

                return this.CopybinFile(filePath, fileName, VS2008InstallPath + @"PrivateAssemblies");
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath">Complete Path</param>
        /// <param name="fileName">File that need to be copied. If fileName is empty, then filePath will used to indicated a directory in which all the files will be copied</param> 
        /// <param name="path">Destination path</param>
        /// <returns>True if the copy successed, otherwise false</returns>
        private bool CopybinFile(string filePath, string fileName, string path)
        {
            // Copies one file, or every top-level file of a folder, to path with overwrite, and
            // clears the read-only flag on each copy. A failed single copy is logged and skipped,
            // so true can be returned even when nothing was copied. An IOException at the outer
            // level is handled the same way; only other outer exceptions give false.
            SetupLog.Write(String.Format("Entering CopybinFile({0}, {1}, {2}", filePath, fileName, path));
            try
            {
                
                if (fileName == string.Empty)
                {
                    //Folder case
                    System.IO.FileInfo fi = new System.IO.FileInfo(filePath);
                    if (!(fi.Attributes.ToString().Contains(System.IO.FileAttributes.Directory.ToString())))
                    {
                        SetupLog.Write( "CopybinFile function has wrong parameter. fileName is empty but filePath is not a folder" );
                        return false;
                    }

                    // Path.Combine with an empty fileName returns filePath unchanged, so this
                    // lists filePath itself.
                    System.IO.DirectoryInfo folder = new System.IO.DirectoryInfo(System.IO.Path.Combine(filePath, fileName));
                    System.IO.FileInfo[] allFile = folder.GetFiles();
                    foreach (System.IO.FileInfo scrFileInfo in allFile)
                    {
                        string scrFileName = scrFileInfo.Name;
                        string scrFilePathPlusName = System.IO.Path.Combine(filePath, scrFileName);
                        string dstFilePathPlusName = System.IO.Path.Combine(path, scrFileName);

                        try
                        {
                            System.IO.File.Copy(scrFilePathPlusName, dstFilePathPlusName, true);
                            System.IO.FileInfo dstFileInfo = new System.IO.FileInfo(dstFilePathPlusName);
                            // A copy keeps the source's read-only flag, and an overwriting copy
                            // onto a read-only file throws, so the flag is cleared to let the next
                            // install replace it.
                            dstFileInfo.IsReadOnly = false;
                            SetupLog.Write(String.Format("Copy {0} to {1}", scrFilePathPlusName, dstFilePathPlusName));
                        }
                        catch (Exception eFile)
                        {
                            SetupLog.Write(String.Format("Exception while copying {0} to {1}, the exception is {2}", scrFilePathPlusName, dstFilePathPlusName, eFile.Message));
                        }
                    }
                }
                else
                {
                    //Single File Case
                    string scrFile = System.IO.Path.Combine(filePath, fileName);
                    string dstFile = System.IO.Path.Combine(path, fileName);
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(scrFile);
                    // A directory given as fileName returns false.
                    if ((fileInfo.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                    {
                        SetupLog.Write(String.Format("CopybinFile function has wrong parameter. {0} is not a file, it is a diretory", System.IO.Path.Combine(filePath, fileName)));
                        return false;
                    }

                    try
                    {
                        SetupLog.Write(String.Format("Copying {0} to {1}", scrFile, dstFile));
                        System.IO.File.Copy(scrFile, dstFile, true);
                        System.IO.FileInfo dstFileInfo = new System.IO.FileInfo(dstFile);
                        dstFileInfo.IsReadOnly = false;
                    }
                    catch (Exception eFile)
                    {
                        SetupLog.Write(String.Format("Exception while copying {0} to {1}, the exception is {2}", scrFile, dstFile, eFile.Message));
                    }
                }
            }
            catch (System.IO.IOException e)
            {
                SetupLog.Write(String.Format("The file \"{0}\" is not copied because it may be in used by other process. Copying of this file is skipped. Reference: The message inside Exception is: {1}", (filePath + fileName), e.Message));
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString(), true);
                return false;
            }

            return true;

        }
        private bool VerifyConfiguration2005()
        {
            try
            {
                ReportingService2005 rs = new ReportingService2005();
                rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

                string rsInstallDir = this.GetRSRegEntry(gRSInstanceName, cRSRoot);

                rs.Url = "http://" + RSServerName + "/" + rsInstallDir + "/ReportService2005.asmx";

                SetupLog.Write(rs.Url);

                Role[] roles = rs.ListRoles(SecurityScopeEnum.Catalog);

                string itemPath = @"/";
                bool inheritParent = false;

                Policy[] policies;

                policies = rs.GetPolicies(itemPath, out inheritParent);
                if (policies.Length > 0)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_29") + e.ToString(), true);
            }

            return false;
        }
        /// <summary>
        /// Connects to the named 2008 instance and then checks its WMI properties through
        /// VerifyInit2008; a failed connect gives false.
        /// </summary>
        private bool VerifyConfiguration2008(string instanceName)
        {
            try
            {
                if (RSConnect2008(instanceName))
                {

                    // if none of these values are empty we should be good.
                    // you can use this as a way to tell id ReportServer has been configured.
                    return VerifyInit2008(instanceName);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_29") + e.ToString(), true);
            }
            return false;
        }

        /// <summary>
        /// Selects the 2008 WMI object whose InstanceName matches instanceName, querying
        /// MSReportServer_ConfigurationSetting in whatever namespace WmiNamespace holds.
        /// GetRSVersion and GetRSInstanceList2008 are the methods that point WmiNamespace at an
        /// instance's v10 path. The old object is disposed first, so a failed lookup leaves
        /// instance null and the WMI step methods inactive. Unlike RSConnect, it has no fallback to
        /// the first object and does not change gRSInstanceName.
        /// </summary>
        private bool RSConnect2008(string instanceName)
        {
            try
            {
                if (instance != null)
                {
                    SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_7"));
                    instance.Dispose();
                    instance = null;
                }

                ConnectionOptions connectionObj = new ConnectionOptions();
                connectionObj.Authentication = AuthenticationLevel.Default;

                ObjectGetOptions optionsObj = new ObjectGetOptions();
                optionsObj.Timeout = new TimeSpan(0, 0, 60);

                ManagementScope scope = new ManagementScope(WmiNamespace, connectionObj);
                scope.Connect();

                ManagementPath mngmtPath = new ManagementPath("MSReportServer_ConfigurationSetting");
                ManagementClass reportServer = new ManagementClass(scope, mngmtPath, optionsObj);
                reportServer.Get();

                ManagementObjectCollection instances = reportServer.GetInstances();

                foreach (ManagementObject OneRSInstance in instances)
                {
                    // ToUpper on both sides makes the match case-insensitive, so rs1 matches RS1.
                    if (instanceName.ToUpper() == Convert.ToString(OneRSInstance["InstanceName"]).ToUpper())
                    {
                        instance = OneRSInstance;
                        SetupLog.Write("RSInst: " + instance);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Configured means both virtual directories, the database name and the database server are
        /// non-empty and IsInitialized is true. It is reached only after a successful
        /// RSConnect2008, so instance is set. A null IsInitialized fails the unboxing and is caught
        /// as false.
        /// </summary>
        private bool VerifyInit2008(string instanceName)
        {
            try
            {
                if (instance != null)
                {
                    string repServer = (string)instance.GetPropertyValue("VirtualDirectoryReportServer");
                    SetupLog.Write(repServer);

                    string repManager = (string)instance.GetPropertyValue("VirtualDirectoryReportManager");
                    SetupLog.Write(repManager);

                    bool initialized = (bool)instance.GetPropertyValue("IsInitialized");

                    string dbName = (string)instance.GetPropertyValue("DatabaseName");
                    SetupLog.Write(dbName);

                    string dbSvr = (string)instance.GetPropertyValue("DatabaseServerName");
                    SetupLog.Write(dbSvr);


                    if (repServer == string.Empty || repManager == string.Empty || dbName == string.Empty || dbSvr == string.Empty || !initialized)
                    {
                        return false;
                    }

                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetRSVersion runs first to point WmiNamespace at the instance; then the connected
        /// object's VirtualDirectoryReportServer is returned. Any failure gives an empty string.
        /// </summary>
        private string GetReportServerDirectory2008(string instanceName)
        {
            try
            {
                GetRSVersion(instanceName);
                if (RSConnect2008(instanceName))
                {
                    return (string)instance.GetPropertyValue("VirtualDirectoryReportServer");
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_29") + e.ToString(), true);
            }
            return string.Empty;
        }

        /// <summary>
        /// Same lookup as GetReportServerDirectory2008, for the Report Manager virtual directory.
        /// </summary>
        private string GetReportManagerDirectory2008(string instanceName)
        {
            try
            {
                GetRSVersion(instanceName);
                if (RSConnect2008(instanceName))
                {
                    return (string)instance.GetPropertyValue("VirtualDirectoryReportManager");
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_29") + e.ToString(), true);
            }
            return string.Empty;
        }

        /// <summary>
        /// Same lookup as GetReportServerDirectory2008, for the PathName property.
        /// </summary>
        private string GetReportServerPath2008(string instanceName)
        {
            try
            {
                GetRSVersion(instanceName);
                if (RSConnect2008(instanceName))
                {
                    
                    return (string)instance.GetPropertyValue("PathName");
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_29") + e.ToString(), true);
            }
            return string.Empty;
        }

        /// <summary>
        /// 2008 setup without the encryption key and service identity steps of
        /// ConfigureReportServer2008. Steps run in a fixed order on the one connected object:
        /// optional URL removal, web service directory and URLs, databases, rights, Report Manager
        /// directory and URLs, database connection, and a restart. Step results are not checked, so
        /// true means only that the connection succeeded, or that no configuration was needed.
        /// </summary>
        public bool ConfigureReportServer2008Simple(string userName, string userPass, string databaseServerName, string databaseInstanceName, string reportServerName, string reportInstanceName, string connectionString, bool forceConfig)
        {
            GrantASPNETAccess();

            // Rewrites the default paths with the host; RSConnect2008 then uses whatever namespace
            // WmiNamespace holds.
            ChangeServerName(reportServerName);

            if (RSConnect2008(reportInstanceName) == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_2") + reportInstanceName + commonClassInst.GetLogString("ReportingServConfig_cs_3"));
                commonClassInst.GetLogString("LOG_Exp_UnableOpenServiceMOdify");
                return false;
            }

            if (CheckRSService() == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_5"));
                this.StartRSService(reportInstanceName);
            }

            if (IsRSConfigured(reportInstanceName) == true && forceConfig == false)
            {
                //This is the default configuration, nothing to do.
                return true;
            }

            // A forced run first removes both URL reservations before they are reserved again
            // below.
            if (forceConfig)
            {
                this.RemoveURL2008(cRSWebService, reportServerName, reportInstanceName);
                this.RemoveURL2008(cRManager, reportServerName, reportInstanceName);
            }

            // The default instance gets the directories ReportServer and Reports; a named instance
            // RS1 gets ReportServer_RS1 and Reports_RS1.
            if (reportInstanceName == cMSSQL)
            {
                this.CreateVirtualDir2008(cRSWebService, cReportServer);
            }
            else
            {
                this.CreateVirtualDir2008(cRSWebService, "ReportServer_" + reportInstanceName);
            }

            this.ReserveURL2008(cRSWebService, reportServerName, reportInstanceName);

            // When not forced and ReportServer$<instance> already exists, database creation is
            // skipped and the existing database is used.
            this.CreateRSDatabases2008(connectionString, reportInstanceName, forceConfig);

            bool isRemote = false;
            // Remote means the two names differ as strings, so one machine written two ways, such
            // as localhost and its host name, counts as remote.
            if (databaseServerName != reportServerName)
            {
                isRemote = true;
            }

            this.CreateDatabasesRights2008(connectionString, userName, reportInstanceName, isRemote);

            if (reportInstanceName == cMSSQL)
            {
                this.CreateVirtualDir2008(cRManager, cReports);
            }
            else
            {
                this.CreateVirtualDir2008(cRManager, "Reports_" + reportInstanceName);
            }

            this.ReserveURL2008(cRManager, reportServerName, reportInstanceName);


            string dbServerPlusInstance = string.Empty;
            if (databaseInstanceName != string.Empty && databaseInstanceName != cMSSQL)
            {
                dbServerPlusInstance = databaseServerName + @"\" + databaseInstanceName;
            }
            else
            {
                dbServerPlusInstance = databaseServerName;
            }

            string rsDbInstanceSuffix = string.Empty;
            if (reportInstanceName != cMSSQL)
            {
                rsDbInstanceSuffix = @"$" + reportInstanceName;
            }

            // Database names follow the $<instance> rule: RS1 gives ReportServer$RS1, and
            // MSSQLSERVER gives ReportServer.
            this.SetDatabaseConnection(dbServerPlusInstance, userName, userPass, cReportServer + rsDbInstanceSuffix);

            // The final restart comes after every WMI change; its result is not checked.
            this.ReStartRSService(reportInstanceName);

            return true;
        }

        /// <summary>
        /// Calls SetVirtualDirectory for one application with a fixed locale id. Any Error text is
        /// logged, and true is returned only for an HRESULT of 0.
        /// </summary>
        private bool CreateVirtualDir2008(string application, string virtualDirectory)
        {
            try
            {
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetVirtualDirectory");
                    inParams["Application"] = application;
                    inParams["VirtualDirectory"] = virtualDirectory;
                    inParams["Lcid"] = 1033;
                    ManagementBaseObject outParams = instance.InvokeMethod("SetVirtualDirectory", inParams, null);
                    string error = outParams["Error"].ToString();
                    if (error != string.Empty)
                    {
                        SetupLog.Write(error);
                    }
                    if ((int)outParams["HRESULT"] == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return false;
        }

        private bool ReserveURL2008(string application, string serverName, string instanceName)
        {
            try
            {
                if (instance != null)
                {
                    string urlString = string.Empty;
                    string mixedUrlString = string.Empty;
                    if (IsOSXP())
                    {
                        urlString = @"http://" + serverName + ":8080/";
                        mixedUrlString = @"http://+:8080/";
                    }
                    else
                    {
                        urlString = @"http://" + serverName + ":80/";
                        mixedUrlString = @"http://+:80/";
                    }

                    ManagementBaseObject inParams = instance.GetMethodParameters("ReserveURL");
                    inParams["Application"] = application;
                    inParams["URLString"] = urlString;
                    inParams["Lcid"] = 1033;
                    ManagementBaseObject outParams = instance.InvokeMethod("ReserveURL", inParams, null);
                    string error = outParams["Error"].ToString();
                    if (error != string.Empty)
                    {
                        SetupLog.Write(error);
                        SetupLog.Write(urlString);
                    }
                    if ((int)outParams["HRESULT"] == 0)
                    {
                        inParams["URLString"] = mixedUrlString;
                        outParams = instance.InvokeMethod("ReserveURL", inParams, null);
                        error = outParams["Error"].ToString();
                        if (error != string.Empty)
                        {
                            SetupLog.Write(error);
                            SetupLog.Write(mixedUrlString);
                        }
                        if ((int)outParams["HRESULT"] == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Mirror of ReserveURL2008 that removes the same two URLs in the same order. A failure on
        /// the named-host URL leaves the wildcard reservation in place.
        /// </summary>
        private bool RemoveURL2008(string application, string serverName, string instanceName)
        {
            try
            {
                if (instance != null)
                {
                    string urlString = string.Empty;
                    string mixedUrlString = string.Empty;
                    if (IsOSXP())
                    {
                        urlString = @"http://" + serverName + ":8080/";
                        mixedUrlString = @"http://+:8080/";
                    }
                    else
                    {
                        urlString = @"http://" + serverName + ":80/";
                        mixedUrlString = @"http://+:80/";
                    }

                    ManagementBaseObject inParams = instance.GetMethodParameters("RemoveURL");
                    inParams["Application"] = application;
                    inParams["URLString"] = urlString;
                    inParams["Lcid"] = 1033;
                    ManagementBaseObject outParams = instance.InvokeMethod("RemoveURL", inParams, null);
                    string error = outParams["Error"].ToString();
                    if (error != string.Empty)
                    {
                        SetupLog.Write(error);
                        SetupLog.Write(urlString);
                    }
                    if ((int)outParams["HRESULT"] == 0)
                    {
                        inParams["URLString"] = mixedUrlString;
                        outParams = instance.InvokeMethod("RemoveURL", inParams, null);
                        error = outParams["Error"].ToString();
                        if (error != string.Empty)
                        {
                            SetupLog.Write(error);
                            SetupLog.Write(mixedUrlString);
                        }
                        if ((int)outParams["HRESULT"] == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Creates ReportServer&lt;suffix&gt; from the script the connected object generates.
        /// Without forceConfig, an existing database makes it return false with no changes. With
        /// forceConfig, it first drops the main and TempDB databases, or, for a database that does
        /// not exist, deletes its leftover data and log files in the SQL DATA folder.
        /// </summary>
        private bool CreateRSDatabases2008(string connectionString, string instanceName, bool forceConfig)
        {

            try
            {
                config = new ConfigureSQL();
                config.SetConnectionString(connectionString);

                string instanceSuffix = string.Empty;
                if (instanceName != cMSSQL)
                {
                    instanceSuffix = @"$" + instanceName;
                }
                if (!forceConfig && config.DatabaseExists(cReportServer + instanceSuffix))
                {
                    return false;
                }

                if (forceConfig)
                {
                    try
                    {
                        SetupLog.Write(commonClassInst.GetLogString("ForcingRSDBConfig"));

                        if (config.DatabaseExists(cReportServer + instanceSuffix))
                        {
                            SetupLog.Write(config.DeleteDatabase(cReportServer + instanceSuffix));
                        }
                        else
                        {
                            // File names follow the database names, so RS1 gives
                            // ReportServer$RS1.mdf and ReportServer$RS1_log.ldf. SQLPath comes
                            // from the engine instance with the same name as the report server
                            // instance.
                            string sqlPath = GetSQLRegEntry(instanceName, cSQLPath);
                            System.IO.File.Delete(System.IO.Path.Combine(sqlPath, "DATA", cReportServer + instanceSuffix + @".mdf"));
                            System.IO.File.Delete(System.IO.Path.Combine(sqlPath, "DATA", cReportServer + instanceSuffix + @"_log.ldf"));
                        }
                        if (config.DatabaseExists(cReportServer + instanceSuffix + cSQLTempDB))
                        {
                            SetupLog.Write(config.DeleteDatabase(cReportServer + instanceSuffix + cSQLTempDB));
                        }

                        else
                        {
                            string sqlPath = GetSQLRegEntry(instanceName, cSQLPath);
                            System.IO.File.Delete(System.IO.Path.Combine(sqlPath, "DATA", cReportServer + instanceSuffix + @"TempDB.mdf"));
                            System.IO.File.Delete(System.IO.Path.Combine(sqlPath, "DATA", cReportServer + instanceSuffix + @"TempDB_log.ldf"));
                        }
                    }
                    catch (Exception e)
                    {
                        // Cleanup errors are only logged, so creation is still attempted.
                        SetupLog.Write(e.ToString());
                    }
                }

                if (instance != null)
                {

                    ManagementBaseObject inParams = instance.GetMethodParameters("GenerateDatabaseCreationScript");
                    inParams["DatabaseName"] = cReportServer + instanceSuffix;
                    inParams["Lcid"] = 1033;
                    inParams["IsSharePointMode"] = false;

                    ManagementBaseObject outParams = instance.InvokeMethod("GenerateDatabaseCreationScript", inParams, null);
                    string scriptDB = outParams["Script"].ToString();
                    // Only an HRESULT of exactly 1 stops here; every other value runs the script
                    // against master.
                    if ((int)outParams["HRESULT"] == 1)
                    {
                        return false;
                    }
                    else
                    {
                        config.RunQuery(scriptDB, "master");
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Generates and runs the rights script for userName on ReportServer&lt;suffix&gt;. A
        /// backslash in the name marks a Windows account, and isRemote is passed through. config is
        /// replaced by a new helper on connectionString before the script runs.
        /// </summary>
        private bool CreateDatabasesRights2008(string connectionString, string userName, string instanceName, bool isRemote)
        {
            try
            {
                if (instance != null)
                {

                    ManagementBaseObject inParams = instance.GetMethodParameters("GenerateDatabaseRightsScript");
                    inParams["UserName"] = userName;
                    string instanceSuffix = string.Empty;
                    if (instanceName != cMSSQL)
                    {
                        instanceSuffix = @"$" + instanceName;
                    }
                    inParams["DatabaseName"] = cReportServer + instanceSuffix;
                    inParams["IsRemote"] = isRemote;
                    if (userName.Contains(@"\"))
                    {

                        inParams["IsWindowsUser"] = true;
                    }

                    else
                    {
                        inParams["IsWindowsUser"] = false;
                    }

                    ManagementBaseObject outParams = instance.InvokeMethod("GenerateDatabaseRightsScript", inParams, null);
                    string dBRightsScript = outParams["Script"].ToString();
                    if ((int)outParams["HRESULT"] == 1)
                    {
                        return false;
                    }
                    else
                    {
                        config = new ConfigureSQL();
                        config.SetConnectionString(connectionString);
                        config.RunQuery(dBRightsScript, "master");
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
                return false;
            }
            return true;
        }
        public bool IsReportServerFunctioning2008(string serverName, string instanceName, int timeoutValue)
        {
            //to speed up 
            if (GetRSVersion(instanceName) != ReportServerVersion.RS2008.ToString())
            {
                return false;
            }
            try
            {
                ReportingService2005 rs = new ReportingService2005();
                rs.PreAuthenticate = true;
                rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

                string rsInstallDir = this.GetReportServerDirectory2008(instanceName);

                string port = string.Empty;
                if (IsOSXP())
                {
                    port = @":8080/";
                }
                else
                {
                    port = @":80/";
                }

                rs.Url = "http://" + serverName + port + rsInstallDir + "/ReportService2005.asmx";
                SetupLog.Write(rs.Url);

                rs.Timeout = timeoutValue;
                Role[] roles = rs.ListRoles(SecurityScopeEnum.Catalog);
                if (roles == null || roles.Length < 1)
                {
                    return false;
                }

                string itemPath = @"/";
                bool inheritParent = false;
                Policy[] policies = rs.GetPolicies(itemPath, out inheritParent);
                if (policies != null && policies.Length > 0)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }

            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="serverName"></param>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        public bool AddRoleAssignment2008(string userName, string serverName, string instanceName, int timeoutValue =100000)
        {

            try
            {
                string workingDir = GetRSRegEntry(instanceName, cSQLPath);
                if (workingDir != string.Empty)
                {
                    WinUtilities winUtilObj = new WinUtilities();
                    string folderPath = System.IO.Path.Combine(workingDir, cReportServerBin);
                    string ret = winUtilObj.AssignReadWriteFolderControl("IONUser", folderPath);
                    SetupLog.Write(ret);
                }
                ReportingService2005 rs = new ReportingService2005();
                rs.PreAuthenticate = true;
                rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

                string rsInstallDir = this.GetReportServerDirectory2008(instanceName);

                string port = string.Empty;
                if (IsOSXP())
                {
                    port = @":8080/";
                }
                else
                {
                    port = @":80/";
                }

                rs.Url = "http://" + serverName + port + rsInstallDir + "/ReportService2005.asmx";

                SetupLog.Write(rs.Url);

                rs.Timeout = timeoutValue;
                
                Role[] roles = rs.ListRoles(SecurityScopeEnum.Catalog);

                string itemPath = @"/";
                bool inheritParent = false;


                Policy[] policies;

                policies = rs.GetPolicies(itemPath, out inheritParent);

                for (int i = 0; i < policies.Length; i++)
                {
                    if (policies[i].GroupUserName == System.Environment.MachineName + @"\" + userName)
                    {
                        SetupLog.Write(commonClassInst.GetLogString("Useralreadyinthecurrentpolicy"));
                        return true;
                    }
                }

                // SetPolicies replaces the whole list, so the existing entries are copied first.
                ArrayList policiesArrayList = new ArrayList(policies);
                Policy Assignment = new Policy();
                Assignment.GroupUserName = userName;
                Assignment.Roles = roles;
                policiesArrayList.Add(Assignment);
                policies = (Policy[])policiesArrayList.ToArray(typeof(Policy));
                rs.SetPolicies(itemPath, policies);

                Property clientPrinting = new Property();
                clientPrinting.Name = "EnableClientPrinting";
                clientPrinting.Value = "True";
                rs.SetSystemProperties(new Property[] { clientPrinting });

                Policy[] systemPolicies = rs.GetSystemPolicies();

                // An existing system policy for the user ends the method with true.
                for (int i = 0; i < systemPolicies.Length; i++)
                {
                    if (systemPolicies[i].GroupUserName == System.Environment.MachineName + @"\" + userName)
                    {
                        SetupLog.Write(commonClassInst.GetLogString("Useralreadyinthecurrentsystempolicy"));
                        return true;
                    }
                }

                ArrayList systemPoliciesArrayList = new ArrayList(systemPolicies);
                Policy systemAssignment = new Policy();
                systemAssignment.GroupUserName = userName;
                Role[] systemRoles = rs.ListRoles(SecurityScopeEnum.System);
                // Roles are copied into new objects that carry only Name and Description.
                systemAssignment.Roles = new Role[systemRoles.Length];
                int roleIndex = 0;
                foreach (Role systemRole in systemRoles)
                {
                    systemAssignment.Roles[roleIndex] = new Role();
                    systemAssignment.Roles[roleIndex].Name = systemRole.Name;
                    systemAssignment.Roles[roleIndex].Description = systemRole.Description;
                    roleIndex++;
                }
                systemPoliciesArrayList.Add(systemAssignment);
                systemPolicies = (Policy[])systemPoliciesArrayList.ToArray(typeof(Policy));
                rs.SetSystemPolicies(systemPolicies);

            }
            catch (Exception e)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_29") + e.ToString(), true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="reportServerInstanceName"></param>
        /// <returns></returns>
        private string GetReportServerDirectory(string reportServerInstanceName)
        {
            // Returns the ReportServer virtual directory. For 2005 it comes from the
            // RSVirtualRootServer setup value; otherwise, including an unknown version, it comes
            // from WMI. When both give nothing, the literal ReportServer is returned, so the
            // result is never empty.
            GetRSVersion(reportServerInstanceName);
            string reportServerDir = string.Empty;
            if (RSVersion == ReportServerVersion.RS2005)
            {
                reportServerDir = GetRSRegEntry(reportServerInstanceName, cRSRoot);
            }
            else
            {
                reportServerDir = GetReportServerDirectory2008(reportServerInstanceName);
            }

            if (reportServerDir != string.Empty)
            {
                return reportServerDir;
            }

            return cReportServer;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool ConfigureReportServer2008(string userName, string sqlUserName, string sqlUserPass, string databaseServerName, string databaseInstanceName, string reportServerName, string reportInstanceName, string connectionString, bool forceConfig, string encryptPass, string encryptPath)
        {

            // The order of steps matters here. The service is checked and started, then the WMI
            // object is connected and the configured check runs. After that the key is backed up
            // and deleted, services are disabled, the identity, databases, credentials and rights
            // are set, and services are enabled. Last come the key restore, URL and directory
            // setup, a restart, and a second restore. Results of the individual steps are logged
            // and not checked, so the method returns true once the connection succeeds.
            GrantASPNETAccess();

            ChangeServerName(reportServerName);

            if (CheckRSService() == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_5"));
                this.StartRSService(reportInstanceName);
            }

            if (RSConnect2008(reportInstanceName) == false)
            {
                SetupLog.Write(commonClassInst.GetLogString("ReportingServConfig_cs_2") + reportInstanceName + commonClassInst.GetLogString("ReportingServConfig_cs_3"));
                commonClassInst.GetLogString("LOG_Exp_UnableOpenServiceMOdify");
                return false;
            }

            if (IsRSConfigured(reportInstanceName) == true && forceConfig == false)
            {
                //This is the default configuration, nothing to do.
                return true;
            }

            // The key is saved as ReportingServices2008EncryptionKeyBackup.snk in encryptPath,
            // protected by encryptPass. An existing file there is left untouched, and the
            // in-memory copy is what gets restored.
            string keyFilePath = System.IO.Path.Combine(encryptPath, "ReportingServices2008EncryptionKeyBackup.snk");
            byte[] encryptionKeyFile = this.BackupReportingServicesEncryptionKey(keyFilePath, encryptPass);

            this.DeleteReportingServicesEncryptionKey(databaseInstanceName);

            this.SetReportingServicesState(false);
            this.SetWindowsServiceIdentity(userName);

            this.CreateRSDatabases2008(connectionString, reportInstanceName, forceConfig);

            string rsDbInstanceSuffix = string.Empty;
            if (reportInstanceName != cMSSQL)
            {
                rsDbInstanceSuffix = @"$" + reportInstanceName;
            }

            string dbServerPlusInstance = string.Empty;
            if (databaseInstanceName != string.Empty && databaseInstanceName != cMSSQL)
            {
                dbServerPlusInstance = databaseServerName + @"\" + databaseInstanceName;
            }
            else
            {
                dbServerPlusInstance = databaseServerName;
            }

            // Credentials depend on whether databaseServerName is local: SQL credentials for a
            // remote server, and the service's own credentials for a local one.
            this.SetDatabaseCredentials(dbServerPlusInstance, cReportServer + rsDbInstanceSuffix, databaseServerName, sqlUserName, sqlUserPass);

            bool isRemote = false;
            if (databaseServerName != reportServerName)
            {
                isRemote = true;
            }
            this.CreateDatabasesRights2008(connectionString, userName, reportInstanceName, isRemote);

            this.SetReportingServicesState(true);

            // Restores only when the backup returned a key; after a failed backup _BackupSuccess
            // is false and nothing is restored.
            if (this._BackupSuccess == true)
            {
                RestoreReportingServicesEncryptionKey(encryptionKeyFile, encryptPass);
            }

            if (forceConfig)
            {
                this.RemoveURL2008(cRSWebService, reportServerName, reportInstanceName);
                this.RemoveURL2008(cRManager, reportServerName, reportInstanceName);
            }
            if (reportInstanceName == cMSSQL)
            {
                this.CreateVirtualDir2008(cRSWebService, cReportServer);
            }
            else
            {
                this.CreateVirtualDir2008(cRSWebService, "ReportServer_" + reportInstanceName);
            }

            this.ReserveURL2008(cRSWebService, reportServerName, reportInstanceName);

            if (reportInstanceName == cMSSQL)
            {
                this.CreateVirtualDir2008(cRManager, cReports);
            }
            else
            {
                this.CreateVirtualDir2008(cRManager, "Reports_" + reportInstanceName);
            }

            this.ReserveURL2008(cRManager, reportServerName, reportInstanceName);
            this.ReStartRSService(reportInstanceName);

            // The key is restored a second time, after the restart.
            if (this._BackupSuccess == true)
            {
                RestoreReportingServicesEncryptionKey(encryptionKeyFile, encryptPass);
            }

            return true;
        }


        /// <summary>
        /// Enables or disables the Windows service, the web service and Report Manager together
        /// through SetServiceState. VerifyHRESULT throws on a non-zero HRESULT, and the catch here
        /// turns that into a log entry, so callers never see the failure.
        /// </summary>
        private void SetReportingServicesState(bool enable)
        {
            try
            {
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetServiceState");

                    inParams["EnableWindowsService"] = enable; //Windows Service (Report Service)
                    inParams["EnableWebService"] = enable; //Web Service (Report Server)
                    inParams["EnableReportManager"] = enable; //Report Manager

                    ManagementBaseObject outParams = instance.InvokeMethod("SetServiceState", inParams, null);

                    if (enable)
                    {
                        this.VerifyHRESULT("Enabling reporting services", outParams["HRESULT"], null);
                    }
                    else
                    {
                        this.VerifyHRESULT("Disabling reporting services", outParams["HRESULT"], null);
                    }
                }

            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }

        }


        /// <summary>
        /// Backs up the encryption key through WMI with the password and returns a copy of the key
        /// bytes for a later restore, or null on failure. The key file is written only when no file
        /// exists at keyFilePath. _BackupSuccess is set before the bytes are read and cleared at
        /// the end of every failed path, so it is true exactly when a copy is returned.
        /// </summary>
        private byte[] BackupReportingServicesEncryptionKey(string keyFilePath, string password)
        {
            try
            {
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("BackupEncryptionKey");
                    inParams["Password"] = password;
                    ManagementBaseObject outParams = instance.InvokeMethod("BackupEncryptionKey", inParams, null);

                    if ((int)outParams["HRESULT"] == 0)
                    {
                        this.VerifyHRESULT("SSRS encryption key back up", outParams["HRESULT"], null);

                        _BackupSuccess = true;
                        byte[] encryptionKeyFile = (byte[])outParams["KeyFile"];
                        // Length gives the number of key bytes in KeyFile; the copy and the file
                        // both use it.
                        int keyLength = (int)outParams["Length"];

                        // Copy of the key returned to the caller for the later restore
                        byte[] encryptionKeyFileCopy = new byte[keyLength];
                        encryptionKeyFile.CopyTo(encryptionKeyFileCopy, 0);

                        // Let's export it

                        if (System.IO.File.Exists(keyFilePath))
                        {
                            SetupLog.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture, "SSRS encryption file already exist, backup skipped: \"{0}\"", keyFilePath)); // do not try and overwrite the key file - it is read only
                        }
                        else
                        {
                            using (System.IO.FileStream stream = new System.IO.FileStream(keyFilePath, System.IO.FileMode.Create))
                            {
                                stream.Write(encryptionKeyFile, 0, keyLength);
                                stream.Close();
                            }
                        }

                        return encryptionKeyFileCopy;
                    }

                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }

            _BackupSuccess = false;
            return null;
        }

        /// <summary>
        /// Sends the saved key bytes and the password to RestoreEncryptionKey; an empty array is
        /// logged and skipped. The Length check sits outside the try, so the caller has to pass a
        /// non-null array, which ConfigureReportServer2008 ensures by checking _BackupSuccess.
        /// </summary>
        private void RestoreReportingServicesEncryptionKey(byte[] encryptionKeyFile, string password)
        {

            int keyLength = encryptionKeyFile.Length;
            if (keyLength <= 0)
            {
                SetupLog.Write("SSRS encryption key backup contained no data");
                return;
            }

            try
            {
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("RestoreEncryptionKey");
                    inParams["KeyFile"] = encryptionKeyFile;
                    inParams["Length"] = keyLength;
                    inParams["Password"] = password;

                    ManagementBaseObject outParams = instance.InvokeMethod("RestoreEncryptionKey", inParams, null);

                    this.VerifyHRESULT("SSRS encryption key restore", outParams["HRESULT"], null);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }

        }

        /// <summary>
        /// Sets the service account through SetWindowsServiceIdentity with UseBuiltInAccount true
        /// and an empty password. A non-zero HRESULT becomes VerifyHRESULT's exception and is
        /// logged here.
        /// </summary>
        private void SetWindowsServiceIdentity(string windowsAccount)
        {
            try
            {
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetWindowsServiceIdentity");

                    inParams["UseBuiltInAccount"] = true;
                    inParams["Account"] = windowsAccount;
                    inParams["Password"] = "";

                    ManagementBaseObject outParams = instance.InvokeMethod("SetWindowsServiceIdentity", inParams, null);

                    this.VerifyHRESULT("set windows service identity", outParams["HRESULT"], null);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }

        }


        /// <summary>
        /// Deletes the encryption key for the connected object's own InstallationID; failures are
        /// only logged.
        /// </summary>
        private void DeleteReportingServicesEncryptionKey(string sqlInstanceName)
        {
            try
            {
                if (instance != null)
                {

                    ManagementBaseObject inParams = instance.GetMethodParameters("DeleteEncryptionKey");

                    string installationID = (string)instance.GetPropertyValue("InstallationID");

                    inParams["InstallationID"] = installationID;

                    ManagementBaseObject outParams = instance.InvokeMethod("DeleteEncryptionKey", inParams, null);

                    this.VerifyHRESULT("DeleteEncryptionKeys", outParams["HRESULT"], null);

                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }

        }

        /// <summary>
        /// Sets the database connection on the connected object. For a remote databaseServerName it
        /// sends the SQL user and password with CredentialsType 1; for a local one it sends
        /// CredentialsType 2 with empty credentials. server may include an instance, while the
        /// locality test uses only databaseServerName.
        /// </summary>
        private void SetDatabaseCredentials(string server, string reportServerDatabase, string databaseServerName, string userName, string userPass)
        {
            try
            {
                if (instance != null)
                {
                    ManagementBaseObject inParams = instance.GetMethodParameters("SetDatabaseConnection");
                    WinUtilities winUtilObj = new WinUtilities();

                    if (!winUtilObj.IsLocal(databaseServerName))
                    {
                        inParams["Server"] = server;
                        inParams["DatabaseName"] = reportServerDatabase;
                        inParams["CredentialsType"] = 1;
                        inParams["UserName"] = userName;
                        inParams["Password"] = userPass;
                    }
                    else // use service credentials...
                    {
                        inParams["Server"] = server;
                        inParams["DatabaseName"] = reportServerDatabase;
                        inParams["CredentialsType"] = 2;
                        inParams["UserName"] = "";
                        inParams["Password"] = "";
                    }

                    ManagementBaseObject outParams = instance.InvokeMethod("SetDatabaseConnection", inParams, null);

                    this.VerifyHRESULT("creation of Database Credentials", outParams["HRESULT"], null);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write(e.ToString());
            }
        }

        /// <summary>
        /// Returns quietly when the result text is 0. Otherwise it logs and throws an Exception
        /// whose message names the operation and the code, so operation X with result 5 gives Error
        /// encountered in operation: "X", HRESULT(5). Every caller here passes a null errorMessage
        /// and catches the exception itself.
        /// </summary>
        private void VerifyHRESULT(string operation, object result, string errorMessage)
        {
            string status = result.ToString();

            if (status == "0")
            {
                return;
            }

            string logMessage = string.Empty;

            if (string.IsNullOrEmpty(errorMessage))
            {
                logMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Error encountered in operation: \"{0}\", HRESULT({1}).", operation, status);

            }

            else
            {
                logMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Error encountered in operation: \"{0}\", HRESULT({1}), Error: {2} ", operation, status, errorMessage);
            }

            SetupLog.Write(logMessage);
            throw new Exception(logMessage);
        }

    }
}
