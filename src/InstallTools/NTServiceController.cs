/*
 * Manages Windows services for the installer. It checks whether a service exists by service or
 * display name, registers services by running an executable, and unregisters them by running a
 * command stored in the registry. It starts, stops and restarts services with a timeout, reads and
 * changes their start mode and logon account through WMI, and checks whether a service's logon
 * account can write to a folder. The delete, start, stop, restart and start-mode methods return
 * String.Empty when they finish without a caught error, and otherwise a message or the exception
 * text; the boolean methods log the error and return false. ServiceExists is the gate in front of
 * most operations, and the SQL Agent helper maps an instance name to an agent service and then
 * calls the start, stop or start-mode methods.
 */
using System;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.DirectoryServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Installer.InstallTools
{
    public class NTServiceController
    {
        /// <summary>
        /// The shared instance is used only for GetLogString, which turns a message key and
        /// optional values into the text that gets logged or returned.
        /// </summary>
        private readonly CommonClass m_commonClassInst = new CommonClass();
        /// <summary>
        /// When checkExists is true and the service is found, this returns the ServiceExists
        /// message followed by the name and runs nothing. Otherwise it runs serviceExe with
        /// serviceArgs and passes on RunExecutable's result. serviceName is not normalized here
        /// because ServiceExists normalizes it itself. An exception comes back as its full text
        /// rather than being thrown, so a caller sees output, a message or error text in the same
        /// string.
        /// </summary>
        public String SelfRegisterService(String serviceName, String serviceExe, String serviceArgs, bool checkExists)
        {
            try
            {
                //install the service
                if ((checkExists == true) && (ServiceExists(serviceName) == true))
                {
                    // The result is non-empty message text, so a caller can't treat an empty
                    // string as the only sign that nothing was done.
                    return m_commonClassInst.GetLogString("ServiceExists") + serviceName;
                }
                 
                WinUtilities winutilities = new WinUtilities();
                return winutilities.RunExecutable(serviceExe, serviceArgs);
                
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "SelfRegisterService encountered a problem.");
                return ex.ToString();
            }
        }

        /// <summary>
        /// The name is normalized first and then compared, ordinally and ignoring case, against
        /// both the DisplayName and the ServiceName of every local service. The first match returns
        /// true. If enumerating the services throws, the error is logged and false is returned, so
        /// false can mean either "not installed" or "lookup failed".
        /// </summary>
        public bool ServiceExists(String serviceName)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            try
            {
                // For example, "w32time" matches a service whose ServiceName is "W32Time", even
                // when its display name is different.
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    if (String.Compare(sc.DisplayName, serviceName, StringComparison.OrdinalIgnoreCase) == 0 || 
                        String.Compare(sc.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase) == 0
                        )
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "ServiceExists encountered a problem looking checking {0}", serviceName);
                return false;
            }

        }

        /// <summary>
        /// Each subkey name under HKLM\regKeyMeta is taken as a service name. Every listed service
        /// is stopped in the first loop before any unregister command runs in the second. The
        /// strings returned by StopServiceWithTimeout and DeleteNTService are not checked, so only
        /// an exception makes this method return non-empty text. If the key is missing, OpenSubKey
        /// returns null and GetSubKeyNames throws; the catch then returns the message and stack
        /// trace.
        /// </summary>
        public String RemoveServicesFromMetadata(String regKeyRoot, String regKeyMeta, int timeout)
        {
            try
            {
                String[] subKeyList;
                // The names are copied into an array so that the key can be disposed before the
                // slower stop and delete loops run.
                using (Microsoft.Win32.RegistryKey metaKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyMeta))
                {
                    subKeyList = metaKey.GetSubKeyNames();
                }

                foreach (String serviceToStop in subKeyList)
                {
                    SetupLog.Write(String.Format("Stopping service [{0}] with timeout [{1}]", serviceToStop, timeout));
                    StopServiceWithTimeout(serviceToStop, timeout);
                }

                foreach (String serviceToRemove in subKeyList)
                {
                    SetupLog.Write(String.Format("Removing service [{0}] from regKeyRoot [{1}\\{2}]", serviceToRemove, regKeyMeta, serviceToRemove));
                    // DeleteNTService looks for each name under regKeyRoot's ServiceMetaData
                    // subkey, not under regKeyMeta. The unregister command only runs where that
                    // subkey exists for the same name.
                    DeleteNTService(regKeyRoot, serviceToRemove);
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "RemoveServicesFromMetadata encountered a problem.");
                return ex.Message + ex.StackTrace;
            }
            return String.Empty;
        }

        /*
         Regtering of service
         Input: instance Name, Service command with full path, args if any
         Output: string output.
        */
        public String RegisterServiceIfNotExists(String serviceName, String cmd, String args)
        {
            // If the service already exists, this returns the literal "True" without running cmd.
            // Otherwise it returns whatever RunExecutable produces. The normalized name is the one
            // used for the existence check.
            WinUtilities winUtil   = new WinUtilities();
            serviceName            = CommonClass.RemoveWhiteSpace(serviceName);
            
            try
            {

                if (ServiceExists(serviceName) == true)
                {
                    return Boolean.TrueString;
                }

                return winUtil.RunExecutable(cmd, args);
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "RegisterServiceIfNotExists encountered a problem.");
                return ex.ToString();
            }
        }

        /// <summary>
        /// Opens HKLM\regkey, then its ServiceMetaData\serviceName subkey, and reads the
        /// UnregisterCommand value. The value is split at its last double quote into a program path
        /// and an argument string, and the program is run with no window. The method waits up to 60
        /// seconds and returns empty whether or not the process exited, because the exit code is
        /// never read. A missing key returns a logged message; a missing value makes ToString
        /// throw, and the catch returns the exception text.
        /// </summary>
        public String DeleteNTService(String regkey, String serviceName)
        {
            regkey                           = CommonClass.RemoveWhiteSpace(regkey);
            serviceName                      = CommonClass.RemoveWhiteSpace(serviceName);
            const int WAITTIMEOUT            = 60000; //millisec in 60 seconds

            try
            {
                Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regkey);
                if ( rKey != null)
                {
                    // The relative path puts the metadata under regkey. For example, regkey
                    // "Software\App" with service "MySvc" reads
                    // HKLM\Software\App\ServiceMetaData\MySvc.
                    String keyPath = @"ServiceMetaData\" + serviceName;
                    // The using block disposes only the parent key. rKey is reassigned to the
                    // child key, which is closed separately once its value has been read.
                    using (Microsoft.Win32.RegistryKey parentKey = rKey)
                    {
                        rKey = parentKey.OpenSubKey(keyPath);
                    }
                    if (rKey != null)
                    {
                        //Try getting the new key value first
                        String cmd = rKey.GetValue("UnregisterCommand").ToString();
                        rKey.Close();
                        // For the value "C:\svc\tool.exe" -remove (the path in quotes), the last
                        // quote ends the path. The file becomes the quoted path and the arguments
                        // become " -remove". With no quote at all, LastIndexOf returns -1, so the
                        // path is empty and the whole value becomes the arguments; Process.Start
                        // then throws, and the catch returns that error.
                        String exptCmdfile = cmd.Substring(0, cmd.LastIndexOf('"') + 1);
                        String args = cmd.Substring(cmd.LastIndexOf('"') + 1);

                        System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(exptCmdfile);
                        start.Arguments = args;
                        start.CreateNoWindow = true;
                        start.UseShellExecute = false;

                        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
                        {
                            // WaitForExit's return value is ignored, so a process still running
                            // after the wait is reported exactly like one that finished.
                            process.WaitForExit(WAITTIMEOUT);
                        }
                        return String.Empty;
                    }
                    else
                    {
                        String output = m_commonClassInst.GetLogString("LOG_ServiceNoMoveRegistryNoOpen", serviceName, keyPath);
                        InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Error, output);
                        return output;
                    }
                }
                else
                {
                    String output = m_commonClassInst.GetLogString("LOG_ServiceNoMoveKeyNoOpen", serviceName, regkey);
                    InstallerUtil.GlobalLog.LogError(output);
                    return output;
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "DeleteNTService encountered a problem.");
                return ex.Message + ex.StackTrace;
            }

        }

        /// <summary>
        /// Callers get exactly the same lookup, unregister run and return strings as
        /// DeleteNTService.
        /// </summary>
        public String DeleteNTServiceFromRegistryMetadata(String regKey, String serviceName)
        {
            //Just call this because this encapsulates the same exact logic
            return DeleteNTService(regKey, serviceName);
        }

        /// <summary>
        /// Upper-cases both names and compares them to find the service whose ServiceName equals
        /// the input, then returns that service's DisplayName. If nothing matches, it throws with
        /// the LOG_ServiceNameNoExist message. The start, stop and restart methods catch that
        /// exception and turn it into their own not-found message.
        /// </summary>
        String ConvertServiceNameToDisplayName(String displayServiceName)
        {
            displayServiceName          = CommonClass.RemoveWhiteSpace(displayServiceName);
            // If service name was given instead of display name translate service name to display name
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                if(sc.ServiceName.ToUpper().CompareTo(displayServiceName.ToUpper()) == 0)
                {
                    return sc.DisplayName;                    
                }
            }
            throw new Exception(m_commonClassInst.GetLogString("LOG_ServiceNameNoExist"));
            
        }
        /// <summary>
        /// timeout is in seconds. The method returns empty when the service reaches Running. It
        /// also returns empty when the service was already running, which is logged at error level,
        /// and when an InvalidOperationException is caught. A timeout returns the
        /// LOG_TimeOutSeconds message, and any other error returns LOG_UnknownExpStartService with
        /// the exception message.
        /// </summary>
        public String StartServiceWithTimeout(String displayServiceName, int timeout)
        {
            displayServiceName          = CommonClass.RemoveWhiteSpace(displayServiceName);
            try
            {
                // If specified service does not exist search service based on service name
                if (ServiceExists(displayServiceName) == false)
                {
                    // If service name was given instead of display name translate service name to display name
                    try
                    {
                        // This fallback only runs after ServiceExists failed to match either name.
                        // A throw here ends the call with the LOG_ServiceNameNoMatch message.
                        displayServiceName = ConvertServiceNameToDisplayName(displayServiceName);
                    }
                    catch (Exception ex)
                    {
                        InstallerUtil.GlobalLog.LogError(ex, "StartServiceWithTimeout could not find service {0}.", displayServiceName);
                        // Could not find service by neither service nor display name return error
                        return m_commonClassInst.GetLogString("LOG_ServiceNameNoMatch", displayServiceName);
                    }
                }

                // The ServiceController constructor accepts either a service name or a display
                // name, so the name can be used whether or not it was converted.
                using (ServiceController service = new ServiceController(displayServiceName))
                {
                    // If service is already started no point in trying to start it
                    if (!(service.Status == ServiceControllerStatus.Running))
                    {
                        service.Start();
                        // With timeout 60, WaitForStatus waits up to 60 seconds for Running. If
                        // the service doesn't get there, it throws
                        // System.ServiceProcess.TimeoutException, which is handled by the first
                        // catch below.
                        TimeSpan tSpan = TimeSpan.FromSeconds(timeout);
                        service.WaitForStatus(ServiceControllerStatus.Running, tSpan);
                    }
                    else
                    {
                        string output = m_commonClassInst.GetLogString("LOG_ServiceNoStartBecauseRunning", displayServiceName);
                        InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Error, output);
                        return string.Empty;
                    }
                }

            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "StartServiceWithTimeout exceeded timeout of {0} seconds", timeout);
                return m_commonClassInst.GetLogString("LOG_TimeOutSeconds", timeout);
            }
            catch (System.InvalidOperationException ex)
            {
                // This case is logged but returns empty, the same as success.
                // SQLServer_CheckSQLAgent therefore counts it as a started service.
                InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Error, ex, "StartServiceWithTimeout performed an invalid operation while starting {0}.", displayServiceName);
                return string.Empty;
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "StartServiceWithTimeout encountered a problem while starting {0}.",displayServiceName);
                return m_commonClassInst.GetLogString("LOG_UnknownExpStartService", displayServiceName, ex.Message);

            }
            return String.Empty;
        }
        /// <summary>
        /// Name resolution works as in StartServiceWithTimeout, with LOG_ServiceNameNoMatchService
        /// as the not-found result. Stop is called for any status other than Stopped, and an
        /// already stopped service returns empty at once. A timeout returns a message containing
        /// the name and the number of seconds; any other error returns the exception message plus
        /// its stack trace.
        /// </summary>
        public String StopServiceWithTimeout(String serviceName, int timeout)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            try
            {
                // If specified service does not exist search service based on service name
                if (ServiceExists(serviceName) == false)
                {
                    // If service name was given instead of display name translate service name to display name
                    try
                    {
                        serviceName = ConvertServiceNameToDisplayName(serviceName);
                    }
                    catch (Exception)
                    {
                        // Could not find service by neither service nor display name return error
                        return m_commonClassInst.GetLogString("LOG_ServiceNameNoMatchService", serviceName);
                    }

                }
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        TimeSpan tSpan = TimeSpan.FromSeconds(timeout);
                        // For example, timeout 30 allows up to 30 seconds for the service to
                        // report Stopped before TimeoutException is thrown.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, tSpan);
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "StopServiceWithTimeout exceeded timeout of {0} seconds", timeout);
                return m_commonClassInst.GetLogString("LOG_TimeOutNoStopInSeconds", serviceName, timeout);
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "StopServiceWithTimeout encountered a problem.");
                return ex.Message + ex.StackTrace;
            }
            return String.Empty;
        }
        /// <summary>
        /// A service that is already Stopped is left stopped, and the method returns empty; only a
        /// service in some other state is stopped and then started again. The stop wait and the
        /// start wait each get the full timeout, so a call can take up to twice that many seconds.
        /// A timeout in either wait returns LOG_TimeOutNoStopInSeconds.
        /// </summary>
        public String RestartServiceWithTimeout(String serviceName, int timeout)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            try
            {
                // If specified service does not exist search service based on service name
                if (ServiceExists(serviceName) == false)
                {
                    // If service name was given instead of display name translate service name to display name
                    try
                    {
                        serviceName = ConvertServiceNameToDisplayName(serviceName);
                    }
                    catch (Exception)
                    {
                        // Could not find service by neither service nor display name return error
                        return m_commonClassInst.GetLogString("LOG_ServiceNameNoMatchService", serviceName);
                    }

                }

                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        // Start is issued only after Stopped has been confirmed, because calling
                        // Start while the service is still stopping would fail.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeout));
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeout));
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "RestartServiceWithTimeout exceeded timeout of {0} seconds", timeout);
                return m_commonClassInst.GetLogString("LOG_TimeOutNoStopInSeconds", serviceName, timeout);
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "RestartServiceWithTimeout encountered a problem.");
                return ex.Message + ex.StackTrace;
            }
            return String.Empty;
        }


        //calls the Win32_Service.ChangeStartMode()
        public String ChangeServiceStartUp(String serviceName, String startupType)
        {
            // startupType is normalized and then compared case-sensitively with AUTO, DISABLE and
            // MANUAL. Any other value is logged and thrown before the try block, so invalid input
            // reaches the caller as an exception rather than as a returned string.
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            startupType = CommonClass.RemoveWhiteSpace(startupType);
            //check the startup type is known eg. AUTO or DISABLE or MANUAL
            if (startupType != "AUTO" &&
               startupType != "DISABLE" &&
               startupType != "MANUAL")
            {
                InstallerUtil.GlobalLog.LogError("ChangeServiceStartUp was passed an invalid startup type of {0}", startupType);
                throw new Exception(m_commonClassInst.GetLogString("LOG_StartupTypeNoVal"));
            }
            try
            {
                // The WMI object path is keyed by Win32_Service.Name, which is the service name
                // rather than the display name. The value sits inside single quotes, so it is
                // escaped first.
                ManagementObject service = new ManagementObject(new ManagementPath("Win32_Service.Name='" + EscapeWqlValue(serviceName) + "'"));
                // ChangeStartMode takes one parameter. The validation above guarantees that
                // exactly one of the three branches below fills it.
                object[] startMode = new object[1];

                //set the startup type
                if (startupType.CompareTo("AUTO") == 0)
                {
                    startMode[0] = "Automatic";
                }
                if (startupType.CompareTo("MANUAL") == 0)
                {
                    startMode[0] = "Manual";
                }
                if (startupType.CompareTo("DISABLE") == 0)
                {
                    startMode[0] = "Disabled";
                }


                // The WMI return code from InvokeMethod is not examined, so only a thrown
                // exception makes the result non-empty.
                service.InvokeMethod("ChangeStartMode", startMode);
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "ChangeServiceStartUp encountered a problem modifing service {0}.", serviceName);
                return ex.Message + ex.StackTrace;
            }
            return String.Empty;
        }

        public String GetServiceStartUp(String serviceName)
        {
            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            try
            {
                // Reading StartMode binds the object. WMI reports values such as "Auto", "Manual"
                // or "Disabled", which SQLServer_CheckSQLAgent compares against. On failure the
                // returned exception text will not equal any of those values.
                ManagementObject service = new ManagementObject(new ManagementPath("Win32_Service.Name='" + EscapeWqlValue(serviceName) + "'"));
                //get the startup type
                return service["StartMode"].ToString();

            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "GetServiceStartUp encountered a problem modifing service {0}.", serviceName);
                return ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. Doing it the other way round would
        /// double the backslash just added in front of each quote. For example, a\b'c becomes
        /// a\\b\'c, and null passes through as null.
        /// </summary>
        private static String EscapeWqlValue(String value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Blank inputs are rejected before normalization. The account from WMI and the expected
        /// account are compared by exact lowercase-invariant string equality, so "LocalSystem"
        /// matches "localsystem" but ".\svc" does not match "svc". Any exception, including one
        /// from the WMI query, is logged and gives false.
        /// </summary>
        private bool CheckServiceLogOnAccount(String serviceName, String expectedLogOnAccount)
        {
            if (String.IsNullOrWhiteSpace(serviceName) || String.IsNullOrWhiteSpace(expectedLogOnAccount))
            {
                InstallerUtil.GlobalLog.LogError("CheckServiceLogOnAccount was passed an empty paramater.");
                return false;
            }

            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            expectedLogOnAccount = CommonClass.RemoveWhiteSpace(expectedLogOnAccount);

            try
            {
                // If service does not exist return false
                if (ServiceExists(serviceName) == false)
                {
                    InstallerUtil.GlobalLog.LogError("CheckServiceLogOnAccount - service {0} was not found.", serviceName);
                    return false;
                }

                if (GetServiceLogOnAccount(serviceName).ToLowerInvariant() == expectedLogOnAccount.ToLowerInvariant())
                {
                    InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Info, "CheckServiceLogOnAccount - service {0} did not have expected account of {1}.", serviceName, expectedLogOnAccount);
                    return true;
                }
                else //LogOn account for service does not match the expected LogOnAccount return false
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "CheckServiceLogOnAccount for service {0} encountered a problem.", serviceName);
                return false;
            }
        }

        //return the service Service log on account name of the service passed in
        //eg. \LocalSystem
        private static String GetServiceLogOnAccount(String serviceName)
        {
            // Queries Win32_Service by its Name, so only a service name matches, not a display
            // name. The first result's StartName is returned, and an empty string is returned when
            // no service matches. Query errors are not caught here and reach the caller.
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher(new SelectQuery(String.Format("select name, startname from Win32_Service where name = '{0}'", EscapeWqlValue(serviceName)))))
            {
                foreach (ManagementObject svc in mos.Get())
                {
                    return (String)svc["startname"];
                }
            }
            return String.Empty;
        }

        private String GetSecurityIdentifierViaDs(String strLogin)
        {
            String strIdentifier = String.Empty;
            Int32 iSlash = strLogin.IndexOf('\\');

            if (iSlash == -1)
            {
                iSlash = strLogin.IndexOf('@');
            }            

            String sDomainOrMachine = String.Empty;
            String sUserName = String.Empty;

            if (iSlash != -1)
            {
                sDomainOrMachine = strLogin.Substring(0, iSlash);
                sUserName = strLogin.Substring(iSlash + 1);
            }
            else //local machine
            {
                sDomainOrMachine = Environment.MachineName;
                sUserName = strLogin;
            }

            try
            {
                // Reads the account's objectSid byte array through the WinNT provider and turns it
                // into a string. Any failure returns empty, and CheckServiceWriteAccess then falls
                // back to NTAccount translation.
                using (DirectoryEntry dirEntry = new DirectoryEntry(@"WinNT://" + sDomainOrMachine + "/" + sUserName))
                {
                    Object arrSec = dirEntry.Properties["objectSid"].Value;

                    if (arrSec != null)
                    {
                        Byte[] objArrInput = (Byte[])arrSec;
                        strIdentifier = ConvertByteToStringSid(objArrInput);
                    }
                }
            }
            catch
            {
                return String.Empty;
            }

            return strIdentifier;
        }

        /// <summary>
        /// Translates an account name to its SID string. A failure is logged at Info level and
        /// returns empty, which CheckServiceWriteAccess treats as "cannot check".
        /// </summary>
        private static String GetSecurityIdentifier(String acctName)
        {
            try
            {
                NTAccount f = new NTAccount(acctName);
                SecurityIdentifier s = (SecurityIdentifier)f.Translate(typeof(SecurityIdentifier));
                return s.Value;
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Info, ex, "GetSecurityIdentifier account name {0} encountered a problem.", acctName);
                return string.Empty;
            }

        }

        /// <summary>
        /// Builds an "S-" string from the byte array. Byte 0 is the first number. Bytes 1 to 4,
        /// combined least significant first, form the second number when bytes 5 and 6 are zero.
        /// Byte 7 is the count of 4-byte values read from offset 8 onward. Any index or conversion
        /// error is logged and returns empty.
        /// </summary>
        private static string ConvertByteToStringSid(Byte[] sidBytes)
        {
            StringBuilder strSid = new StringBuilder();
            strSid.Append("S-");

            try
            {
                // Add SID revision
                strSid.Append(sidBytes[0].ToString());

                // next 6 bytes are authority values
                if (sidBytes[6] != 0 || sidBytes[5] != 0)
                {
                    string strAuth = String.Format
                          ("0x{0:2x}{1:2x}{2:2x}{3:2x}{4:2x}{5:2x}",
                          (Int16)sidBytes[1],
                          (Int16)sidBytes[2],
                          (Int16)sidBytes[3],
                          (Int16)sidBytes[4],
                          (Int16)sidBytes[5],
                          (Int16)sidBytes[6]);
                    strSid.Append("-");
                    strSid.Append(strAuth); //identifier
                }
                else
                {
                    // For example, bytes 1 to 4 of 05 00 00 00 produce 5, and 00 01 00 00 produce
                    // 256.
                    Int64 iVal = sidBytes[1] +
                                 (sidBytes[2] << 8) +
                                 (sidBytes[3] << 16) +
                                 (sidBytes[4] << 24);
                    strSid.Append("-");
                    strSid.Append(iVal.ToString()); //identifier
                }

                // Cast count of SubAuthorities from SID
                Int32 iCountSubAuths = Convert.ToInt32(sidBytes[7]);
                Int32 iSubAuthOffset = 0;

                for (Int32 j = 0; j < iCountSubAuths; j++)
                {
                    // The values are read at offsets 8, 12, 16 and so on. If the count in byte 7
                    // runs past the end of the array, ToUInt32 throws and the method returns
                    // empty.
                    iSubAuthOffset = 8 + (j * 4);
                    UInt32 uiVal32 = BitConverter.ToUInt32(sidBytes, iSubAuthOffset);

                    strSid.Append("-");
                    strSid.Append(uiVal32.ToString()); //subauth
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "ConvertByteToStringSid encountered a problem.");
                return string.Empty;
            }
            return strSid.ToString();
        }

        /// <summary>
        /// Parses a SID string and translates it back to an account name in DOMAIN\name form. An
        /// invalid SID or one that cannot be translated is logged and returns empty.
        /// </summary>
        private static String GetUserNameFromSid(String identifier)
        {
            try
            {
                SecurityIdentifier sid = new SecurityIdentifier(identifier);
                NTAccount nt = (NTAccount)sid.Translate(typeof(NTAccount));
                return nt.Value;
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "GetUserNameFromSid encountered a problem.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads both explicit and inherited rules, with identities given as NTAccount names. The
        /// first rule whose identity equals acctName, ignoring case, decides the result: true if
        /// that rule includes WriteData, otherwise false, and later rules for the same account are
        /// not examined. Only rules naming the account itself are considered. An empty acctName
        /// matches no rule and returns false.
        /// </summary>
        private static bool CheckAccountWriteAccessOnFolder(String acctName, String directory)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(directory);
                DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.All);

                AuthorizationRuleCollection arc = dSecurity.GetAccessRules(true, true, typeof(NTAccount));

                foreach (FileSystemAccessRule rule in arc)
                {
                    if (rule.IdentityReference.Value.Equals(acctName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if ((rule.FileSystemRights & FileSystemRights.WriteData) > 0)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "CheckAccountWriteAccessOnFolder encountered a problem.");
                return false;
            }
            return false;
        }

        public bool CheckServiceWriteAccess(string serviceName, string directory)
        {
            //Expand environment variables in the target directory
            directory = System.Environment.ExpandEnvironmentVariables(directory);

            //Make sure they are not blank
            if (String.IsNullOrWhiteSpace(serviceName) || !System.IO.Directory.Exists(directory))
            {
                // The directory is checked after environment variables are expanded, so a value
                // such as %ProgramData%\App must exist in its expanded form.
                return false;
            }

            //Get the acct service name it is set to run under
            String logOnAccount = GetServiceLogOnAccount(serviceName);

            // Looks up the service's logon account through WMI, then converts it to a SID (fixed
            // string, directory lookup or NTAccount translation), translates that SID back to an
            // account name and checks the folder's ACL for that name. The round trip through the
            // SID gives an account name in the same form as the identities of the ACL rules.
            SetupLog.Write("Service Log on account is --> " + logOnAccount);

            if (String.IsNullOrWhiteSpace(logOnAccount))
            {
                return false;
            }

            String strSID = String.Empty;

            // The last Contains check already covers the three before it, so any logon name
            // containing "system", in any case, is given the fixed SID string.
            if (logOnAccount.ToLowerInvariant().Contains(@"\system") ||
                logOnAccount.ToLowerInvariant().Contains(@"local system") ||
                logOnAccount.ToLowerInvariant().Contains(@"localsystem") ||
                logOnAccount.ToLowerInvariant().Contains(@"system"))

            {
                strSID = @"S-1-5-18";
            }
            else
            {
                strSID = GetSecurityIdentifierViaDs(logOnAccount);
            }


            // NTAccount translation is used only when the fixed string and the directory lookup
            // both produced nothing.
            if (String.IsNullOrWhiteSpace(strSID))
            {
                strSID = GetSecurityIdentifier(logOnAccount);
            }

            //Is it empty if so return false since we cant process request
            if (String.IsNullOrWhiteSpace(strSID))
            {
                return false;
            }

            // If translating the SID fails, acctName is empty and the ACL check returns false.
            String acctName = GetUserNameFromSid(strSID);
            Boolean isWriteOK = CheckAccountWriteAccessOnFolder(acctName, directory);
            InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Error,"Service [{0}] with Identifier [{1}] and LogOn account [{2}] has write access to directory [{3}] ---> {4}", serviceName, strSID, acctName, directory, isWriteOK);
             
            return isWriteOK;
        }

        //Change LogOn account for service
        public Boolean SetServiceLogOnAccount(String serviceName, String logOnAccount, String password)
        {
            // Blank service or account names are rejected, but the password is passed to WMI
            // unchecked and may be null. When CheckServiceLogOnAccount already reports a match,
            // the method returns true without calling Change, so the password is not applied in
            // that case.
            if (String.IsNullOrWhiteSpace(serviceName) || String.IsNullOrWhiteSpace(logOnAccount))
            {
                InstallerUtil.GlobalLog.LogError("SetServiceLogOnAccount was passed an empty paramater.");
                return false;
            }

            serviceName = CommonClass.RemoveWhiteSpace(serviceName);
            logOnAccount = CommonClass.RemoveWhiteSpace(logOnAccount);

            try
            {
                // If specified service does not exist return false
                if (ServiceExists(serviceName) == false)
                {
                    InstallerUtil.GlobalLog.LogError("SetServiceLogOnAccount could not find service {0}", serviceName);
                    return false;
                }

                if (CheckServiceLogOnAccount(serviceName, logOnAccount))
                {
                    return true;
                }

                // In the Win32_Service Change method, the seventh and eighth arguments are
                // StartName and StartPassword. Only the logon account and password are therefore
                // supplied.
                using (ManagementObject svcObj = new ManagementObject(new ManagementPath(String.Format("Win32_Service.Name='{0}'", EscapeWqlValue(serviceName)))))
                {
                    //Call method
                    //The Change method takes 11 optional parameters. If they are not set prior to calling
                    //the method they are assigned the values they currently have.
                    Object[] args = { null, null, null, null, null, null, logOnAccount, password, null, null, null };

                    // Any non-zero return code is logged with its number and gives false. A return
                    // value that cannot be parsed throws and also ends in false.
                    Int32 result = Int32.Parse(svcObj.InvokeMethod("Change", args).ToString());
                    //Check the return value
                    //  0 : Success.
                    //  1 : Not Supported.
                    //  2 : Access Denied.
                    //  3 : Dependent Services Running.
                    //  4 : Invalid Service Control.
                    //  5 : Service Cannot Accept Control.
                    //  6 : Service Not Active.
                    //  7 : Service Request Timeout.
                    //  8 : Unknown Failure.
                    //  9 : Path Name Not Found.
                    // 10 : Service Already Stopped.
                    // 11 : Service Database Locked.
                    // 12 : Service Dependency Deleted.
                    // 13 : Service Dependency Failure.
                    // 14 : Service Disabled.
                    // 15 : Service Logon Failed.
                    // 16 : Service Marked For Deletion.
                    // 17 : Service No Thread.
                    // 18 : Status Circular Dependency.
                    // 19 : Status Duplicate Name.
                    // 20 : Status Invalid Name.
                    // 21 : Status Invalid Parameter.
                    // 22 : Status Invalid Service Account.
                    // 23 : Status Service Exists.
                    // 24 : Service Already Paused.
                    if (result == 0)
                    {
                        InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Error, "SetServiceLogOnAccount - Setting service [{0}] logOn account to [{1}] was successful.", serviceName, logOnAccount);
                        return true;
                    }
                    else
                    {
                        InstallerUtil.GlobalLog.LogError("SetServiceLogOnAccount - Attempt to set service [{0}] logOn account failed with the following return code {1}", serviceName, result.ToString());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "SetServiceLogOnAccount - encountered a problem");
                return false;
            }
        }

        /// <summary>
        /// Derives the agent service name from dbName. A null name or one without a backslash gives
        /// "SQLSERVERAGENT"; otherwise the text after the last backslash is used, so "DBHOST\SALES"
        /// gives "SQLAgent$SALES". JobType is matched case-sensitively against CheckOnly,
        /// SetAutoStart, Start and Stop, and any other value returns false.
        /// </summary>
        public bool SQLServer_CheckSQLAgent(String dbName, String JobType)
        {
            String strSQLJobAgent = String.Empty;

            // SQLSERVERAGENT     - default instance
            // SQLAgent$drinst    - named instance drinst
            // if no db name(host\instanceName) found then this must be the default instance
            if ((dbName == null) || (dbName.IndexOf("\\") == -1))
            {
                // The default name instance
                strSQLJobAgent = "SQLSERVERAGENT";
            }
            else
            {
                // To extract instance name from "host\instance" or "host\instance\<DB>"                
                Int32 iLastIndexOf = dbName.LastIndexOf("\\");
                //After the last "\" is the instance name.
                String sInstancename = dbName.Substring(iLastIndexOf + 1, dbName.Length - iLastIndexOf - 1);
                strSQLJobAgent = "SQLAgent$" + sInstancename;
            }

            try
            {
                if (JobType == "CheckOnly")
                {
                    return ServiceExists(strSQLJobAgent);
                }
                else if (JobType == "SetAutoStart")    //This is the parameter if the job is auto-start (in case it's not)
                {
                    if (!ServiceExists(strSQLJobAgent))
                    {
                        InstallerUtil.GlobalLog.LogError("SQLServer_CheckSQLAgent SetAutoStart could not start service {0} because it could not be found.", strSQLJobAgent);
                        return false;
                    }
                    else
                    {
                        // The start mode is changed only when it isn't already "Auto" (compared
                        // ignoring case). The result of ChangeServiceStartUp is not checked, so
                        // this branch returns true once the service exists.
                        if (String.Compare(GetServiceStartUp(strSQLJobAgent), "Auto", true) != 0)
                        {
                            ChangeServiceStartUp(strSQLJobAgent, "AUTO");
                        }
                        return true;
                    }
                }
                else if (JobType == "Start")    //This is the parameter to start the job
                {
                    if (!ServiceExists(strSQLJobAgent))
                    {
                        InstallerUtil.GlobalLog.LogError("SQLServer_CheckSQLAgent Start could not start service {0} because it could not be found.", strSQLJobAgent);
                        return false;
                    }
                    else
                    {
                        // StartServiceWithTimeout returns empty for an already running service and
                        // for a caught InvalidOperationException, so both count as success here.
                        // Start and stop both use a 60-second limit.
                        string outp = StartServiceWithTimeout(strSQLJobAgent, 60);
                        if (String.Empty == outp)
                        {
                            return true;
                        }
                        else
                        {
                            InstallerUtil.GlobalLog.LogError("SQLServer_CheckSQLAgent Start could not start service {0}.", strSQLJobAgent);
                            // FALL THROUGH User can choose manual so just fall
                        }
                    }
                }
                else if (JobType == "Stop")    //This is the parameter to Stop the job
                {
                    if (!ServiceExists(strSQLJobAgent))
                    {
                        InstallerUtil.GlobalLog.LogError("SQLServer_CheckSQLAgent Stop could not start service {0} because it could not be found.", strSQLJobAgent);
                        return false;
                    }
                    else
                    {
                        string output = StopServiceWithTimeout(strSQLJobAgent, 60);
                        if (String.Empty == output)
                        {
                            return true;
                        }
                        else
                        {
                            InstallerUtil.GlobalLog.LogError("SQLServer_CheckSQLAgent Stop could not stop service {0}.", strSQLJobAgent);
                            // FALL THROUGH User can choose manual so just fall
                        }
                    }
                }
                // This is reached for an unknown JobType and when a start or stop returned a
                // non-empty message.
                return false;
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "SQLServer_CheckSQLAgent encountered a problem.");
                return false;
            }
        }
    }
}
