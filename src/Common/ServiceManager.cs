using System.ServiceProcess;

namespace BrilaLix.hyperDroid.Common
{
    public static class ServiceManager
    {
        // Throws InvalidOperationException when the service is not installed
        public static void StopService(string name, bool waitForStopped)
        {
            var service = new ServiceController(name);
            Logger.Info("Stopping service {0}, status {1}", name, service.Status);
            if (service.Status != ServiceControllerStatus.Stopped)
                service.Stop();
            if (waitForStopped)
                service.WaitForStatus(ServiceControllerStatus.Stopped);
        }
    }
}
