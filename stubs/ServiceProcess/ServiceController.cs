// Stand-in for the Windows Service Control Manager, built in place of System.ServiceProcess off Windows, where
// Mono's throws NotImplementedException. Services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services:
// a DWORD Type of 1 or 2 is a driver, else a service; a DWORD Status is the state (1 Stopped, 4 Running).
// Mono's registry lowers the case of key names, so a service's name is its DisplayName value where it has one.
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services\";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)OpenKey(false).GetValue("Status", (int)ServiceControllerStatus.Stopped); }
        }

        public void Stop()
        {
            // Only writes Stopped to the key with no check; the real class throws when the service
            // cannot be stopped.
            OpenKey(true).SetValue("Status", (int)ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus status)
        {
            while (Status != status)
                Thread.Sleep(250);
        }

        public static ServiceController[] GetServices()
        {
            return GetAll(false);
        }

        public static ServiceController[] GetDevices()
        {
            return GetAll(true);
        }

        private static ServiceController[] GetAll(bool drivers)
        {
            RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKeyPath);
            return (services?.GetSubKeyNames() ?? new string[0])
                .Select(name => services.OpenSubKey(name))
                .Where(key => new object[] { 1, 2 }.Contains(key.GetValue("Type")) == drivers)
                .Select(key => new ServiceController((string)key.GetValue("DisplayName", key.Name.Split('\\').Last())))
                .ToArray();
        }

        private RegistryKey OpenKey(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + ServiceName, writable);
            if (key == null)
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            return key;
        }
    }
}
