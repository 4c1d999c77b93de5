/*
 * Stops a Windows service by name through ServiceController, logging the status it had first, and
 * can block until the service reports Stopped.
 */
using System.ServiceProcess;

namespace BrilaLix.hyperDroid.Common
{
    public static class ServiceManager
    {
        // Throws InvalidOperationException when the service is not installed
        public static void StopService(string name, bool waitForStopped)
        {
            var service = new ServiceController(name);
            ServiceControllerStatus status = service.Status;
            Logger.Info("Stopping service {0}, status {1}", name, status);
            // Stop is sent only when the service is not already stopped.
            if (status != ServiceControllerStatus.Stopped)
                service.Stop();
            // WaitForStatus has no timeout here, so this blocks until the Stopped state is
            // reached.
            if (waitForStopped)
                service.WaitForStatus(ServiceControllerStatus.Stopped);
        }
    }
}
