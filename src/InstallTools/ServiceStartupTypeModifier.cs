/*
 * Changes a service's start type through the service control manager API. It opens the manager
 * with full access, locks the service database, opens the service and calls ChangeServiceConfigA.
 * Each handle is an Int32 in which a value below 1 means failure, and each failure throws a
 * message looked up by key. The finally block releases whatever was obtained, in reverse order.
 */
using System;
using System.ServiceProcess;
using System.Management;
using System.Security.Principal;
using System.DirectoryServices;
using System.Security.AccessControl;

namespace Installer.InstallTools
{
    public class ServiceStartupTypeModifier : advapi32Controller
    {
        public Boolean ChangeStartupType(String serviceName, ServiceStartType startType)
        {
            Int32 hSCManager = 0;
            Int32 lockDatabase = 0;
            Int32 hService = 0;

            try
            {
                hSCManager = advapi32Controller.OpenSCManagerA(null, null, advapi32Controller.ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);

                if (hSCManager < 1)
                {
                    throw new Exception(new CommonClass().GetLogString("LOG_Exp_UnableOpenServiceManager"));
                }

                lockDatabase = advapi32Controller.LockServiceDatabase(hSCManager);

                if (lockDatabase < 1)
                {
                    throw new Exception(new CommonClass().GetLogString("LOG_Exp_UnableLockServiceManager"));
                }

                hService = advapi32Controller.OpenServiceA(hSCManager, serviceName, advapi32Controller.ACCESS_TYPE.SERVICE_ALL_ACCESS);

                if (hService < 1)
                {
                    throw new Exception(new CommonClass().GetLogString("LOG_Exp_UnableOpenServiceMOdify"));
                }

                // The no-change service type, -1 for the error control and null strings leave
                // every other setting as it is. Only startType changes.
                if(!advapi32Controller.ChangeServiceConfigA(hService, advapi32Controller.ServiceType.SERVICETYPE_NO_CHANGE,  startType, 
                                                            -1, null, null, 0, null, null, null, null))
                {
                        throw new Exception(new CommonClass().GetLogString("LOG_Exp_UnableChangeServiceSetting"));
                }

                SERVICE_DESCRIPTION description;
                String customDescription = new CommonClass().GetLogString("LOG_CustomDescription");

                description.lpDescription = customDescription;
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception that carries only the original message.
                throw new Exception(ex.Message);
            }
            finally
            {
                // Releases in reverse order: the service handle first, then the database lock,
                // then the manager handle the lock was taken from.
                if (hService > 0)
                {
                    advapi32Controller.CloseServiceHandle(hService);
                }

                if (lockDatabase > 0)
                {
                    advapi32Controller.UnlockServiceDatabase(lockDatabase);
                }

                if (hSCManager != 0)
                {
                    advapi32Controller.CloseServiceHandle(hSCManager);
                }
            }
            return true;
        }
    }
}
