// Stand-in for Windows' Service Control Manager, compiled instead of System.ServiceProcess.dll on
// builds outside Windows, where Mono's ServiceController is not implemented. The installed
// services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services; each keeps its state in the
// DWORD value Status of its key (none: Stopped).
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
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

    public class ServiceController : IDisposable
    {
        private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenServiceKey(false))
                {
                    return (ServiceControllerStatus)(int)key.GetValue("Status", (int)ServiceControllerStatus.Stopped);
                }
            }
            private set
            {
                using (RegistryKey key = OpenServiceKey(true))
                {
                    key.SetValue("Status", (int)value, RegistryValueKind.DWord);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey services = baseKey.OpenSubKey(ServicesKeyPath))
            {
                return (services?.GetSubKeyNames() ?? new string[0]).Select(name => new ServiceController(name)).ToArray();
            }
        }

        /// <summary>
        /// Sets Stopped at once and never throws, unlike Windows, where Stop only sends a request
        /// and fails for a service that is not running.
        /// </summary>
        public void Stop()
        {
            Status = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            Status = ServiceControllerStatus.Running;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                // This throws System.TimeoutException, where the real class throws
                // System.ServiceProcess.TimeoutException.
                if (watch.Elapsed > timeout) throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus}");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private RegistryKey OpenServiceKey(bool writable)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                RegistryKey key = baseKey.OpenSubKey(ServicesKeyPath + @"\" + ServiceName, writable);
                if (key == null) throw new InvalidOperationException($"Service {ServiceName} was not found");
                return key;
            }
        }
    }
}
