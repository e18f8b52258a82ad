// Stand-in for System.ServiceProcess (the Windows Service Control Manager), which these machines lack.
// The installed services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services, as on Windows
// (DisplayName, Start 2/3/4, ObjectName, ImagePath). No service program runs here: the stand-in keeps
// a service's current state in its key's value "Status" (a ServiceControllerStatus number; none means
// stopped), and Start and Stop change it at once.
namespace System.ServiceProcess
{
    using System.ComponentModel;
    using System.Linq;
    using Microsoft.Win32;
    using Stubs;

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const int Disabled = 4;

        /// <summary>Takes the service name or the display name, as Windows does.</summary>
        public ServiceController(string name)
        {
            ServiceName = FindServiceName(name) ?? name;
        }

        public string ServiceName { get; private set; }

        public string DisplayName
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    return (string)key.GetValue("DisplayName", ServiceName);
                }
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    // Read from the registry on every get; the real ServiceController caches the
                    // status until Refresh is called.
                    return (ServiceControllerStatus)(int)key.GetValue("Status", (int)ServiceControllerStatus.Stopped);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = StandInRegistry.Open(ServicesKey))
            {
                return services == null ? new ServiceController[0] : services.GetSubKeyNames().Select(name => new ServiceController(name)).ToArray();
            }
        }

        public void Start()
        {
            using (RegistryKey key = OpenService(true))
            {
                if ((int)key.GetValue("Start", 3) == Disabled)
                    throw Refused("start", 1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.");
                if (Status != ServiceControllerStatus.Stopped)
                    throw Refused("start", 1056, "An instance of the service is already running.");
                // The status goes straight to Running with no StartPending stage, unlike a real
                // service, which reports StartPending until it has started.
                key.SetValue("Status", (int)ServiceControllerStatus.Running);
            }
        }

        public void Stop()
        {
            using (RegistryKey key = OpenService(true))
            {
                if (Status == ServiceControllerStatus.Stopped)
                    throw Refused("stop", 1062, "The service has not been started.");
                // Dependent services are left alone and the status goes straight to Stopped; the
                // real Stop stops dependent services first.
                key.SetValue("Status", (int)ServiceControllerStatus.Stopped);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Releases nothing here; the real ServiceController closes its service handles.
        /// </summary>
        public void Dispose()
        {
        }

        private static string FindServiceName(string name)
        {
            using (RegistryKey services = StandInRegistry.Open(ServicesKey))
            {
                if (services == null)
                    return null;
                return services.GetSubKeyNames().FirstOrDefault(service =>
                {
                    using (RegistryKey key = services.OpenSubKey(service))
                    {
                        return string.Equals(service, name, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals((string)key.GetValue("DisplayName"), name, StringComparison.OrdinalIgnoreCase);
                    }
                });
            }
        }

        private RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, writable);
            if (key == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
            return key;
        }

        private InvalidOperationException Refused(string action, int error, string reason)
        {
            return new InvalidOperationException(string.Format("Cannot {0} service {1} on computer '.'.", action, ServiceName), new Win32Exception(error, reason));
        }
    }
}
