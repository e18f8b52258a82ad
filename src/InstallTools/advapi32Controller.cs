/*
 * Declares P/Invoke entry points into the Windows service control manager, with the access, type
 * and start values they take. The A functions take ANSI strings, which is how the default
 * marshaling passes String. Handles come back as Int32, zero on failure, and are passed on by
 * value. A manager handle from OpenSCManagerA feeds LockServiceDatabase and OpenServiceA, a
 * service handle feeds ChangeServiceConfigA, the lock goes back to UnlockServiceDatabase, and each
 * open handle ends with CloseServiceHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace Installer.InstallTools
{
    /// <summary>
    /// The service control manager functions of advapi32.dll, with the values they take.
    /// </summary>
    public class advapi32Controller
    {
        public enum ServiceControlManagerType
        {
            SC_MANAGER_CONNECT = 0x0001,
            SC_MANAGER_CREATE_SERVICE = 0x0002,
            SC_MANAGER_ENUMERATE_SERVICE = 0x0004,
            SC_MANAGER_LOCK = 0x0008,
            SC_MANAGER_QUERY_LOCK_STATUS = 0x0010,
            SC_MANAGER_MODIFY_BOOT_CONFIG = 0x0020,
            /// <summary>
            /// 0xF003F is STANDARD_RIGHTS_REQUIRED 0xF0000 plus all six rights above, since 0x01
            /// through 0x20 sum to 0x3F.
            /// </summary>
            SC_MANAGER_ALL_ACCESS = 0xF003F
        }

        public enum ACCESS_TYPE
        {
            SERVICE_QUERY_CONFIG = 0x0001,
            SERVICE_CHANGE_CONFIG = 0x0002,
            SERVICE_QUERY_STATUS = 0x0004,
            SERVICE_ENUMERATE_DEPENDENTS = 0x0008,
            SERVICE_START = 0x0010,
            SERVICE_STOP = 0x0020,
            SERVICE_PAUSE_CONTINUE = 0x0040,
            SERVICE_INTERROGATE = 0x0080,
            SERVICE_USER_DEFINED_CONTROL = 0x0100,
            /// <summary>
            /// 0xF01FF is 0xF0000 plus the nine rights above, which sum to 0x1FF.
            /// </summary>
            SERVICE_ALL_ACCESS = 0xF01FF
        }

        public enum ServiceType
        {
            /// <summary>
            /// -1 is the Win32 SERVICE_NO_CHANGE value, so ChangeServiceConfigA leaves the service
            /// type as it is; ServiceStartType has no such member.
            /// </summary>
            SERVICETYPE_NO_CHANGE = -1,
            SERVICE_KERNEL_DRIVER = 0x0001,
            SERVICE_FILE_SYSTEM_DRIVER = 0x0002,
            SERVICE_WIN32_OWN_PROCESS = 0x0010,
            SERVICE_WIN32_SHARE_PROCESS = 0x0020,
            SERVICE_INTERACTIVE_PROCESS = 0x0100
        }

        /// <summary>
        /// Sequential layout gives one string pointer, the shape of Win32's service description
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_DESCRIPTION
        {
            public String lpDescription;
        }

        [DllImport("advapi32.dll")]
        public static extern Int32 OpenSCManagerA(String lpMachineName, String lpDatabaseName, ServiceControlManagerType dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern Int32 LockServiceDatabase(Int32 hSCManager);

        [DllImport("advapi32.dll")]
        public static extern Int32 OpenServiceA(Int32 hSCManager, String lpServiceName, ACCESS_TYPE dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern Boolean ChangeServiceConfigA(Int32 hService, ServiceType dwServiceType, ServiceStartType dwStartType, Int32 dwErrorControl,
                                                          String lpBinaryPathName, String lpLoadOrderGroup, Int32 lpdwTagId, String lpDependencies,
                                                          String lpServiceStartName, String lpPassword, String lpDisplayName);

        [DllImport("advapi32.dll")]
        public static extern Boolean UnlockServiceDatabase(Int32 hSCLock);

        [DllImport("advapi32.dll")]
        public static extern Boolean CloseServiceHandle(Int32 hSCObject);
    }

    /// <summary>
    /// Windows' service start types.
    /// </summary>
    public enum ServiceStartType
    {
        SERVICE_BOOT_START = 0,
        SERVICE_SYSTEM_START = 1,
        SERVICE_AUTO_START = 2,
        SERVICE_DEMAND_START = 3,
        SERVICE_DISABLED = 4
    }
}
