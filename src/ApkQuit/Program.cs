/*
 * Shuts down the emulator's host-side processes, services and hypervisor driver from the command
 * line, and also offers per-VM teardown of an earlier install's leftovers. Main installs exception
 * logging, parses options and runs QuitAll, which kills processes by name and then stops the
 * driver service. QuitInstance walks the VM names in turn. For each one it runs two parallel
 * threads: one stops that VM's service, plus-host process and driver, and the other either asks
 * the VM's frontend to quit over local HTTP or kills processes outside the install directory. The
 * static flags sIgnoreAgent and sKillService are read by QuitAll and must be set before it runs.
 */
using BrilaLix.hyperDroid.Common;
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Management;

namespace BrilaLix.hyperDroid.Quit
{
    public class Quit
    {
        /// <summary>
        /// Services and drivers are only considered when their names start with one of these two
        /// prefixes; SearchAndStopServices matches them case-insensitively.
        /// </summary>
        private static string BrilaLixServicesPrefix = "BstHd";
        private static string BrilaLixServicesPlusPrefix = "BstkDrv";
        /// <summary>
        /// Exit code returned when a process's module path can't be read, ending the whole utility
        /// at that point.
        /// </summary>
        private const int HD_STARTUP_RESTART_BRILALIX_FOR_ADMIN = 2;
        /// <summary>
        /// Copied from the parsed options in Main before QuitAll reads it; when true, HD-Agent is
        /// left running.
        /// </summary>
        public static bool sIgnoreAgent = false;
        /// <summary>
        /// Gates both the driver unload at the start of QuitAll and the COM server kill near its
        /// end.
        /// </summary>
        public static bool sKillService = false;

        //========================================================
        // M A I N
        //========================================================
        [STAThread]
        public static void Main(string[] args)
        {
            Init();
            Opt opt = new Opt();
            opt.Parse(args);


            // Must be assigned before QuitAll, which is the only reader.
            sIgnoreAgent = opt.ignoreAgent;

            QuitAll();
        }

        /// <summary>
        /// Option holder filled by GetOpt.Parse; ignoreAgent is the one value Main reads
        /// afterwards.
        /// </summary>
        public class Opt:GetOpt
        {
            public bool ignoreAgent = false;
        }

        /// <summary>
        /// The handlers are kept in static fields for the lifetime of the process.
        /// </summary>
        private static ThreadExceptionEventHandler sThreadExceptionHandlerDelegate;
        private static UnhandledExceptionEventHandler sUnhandledExceptionHandlerDelegate;
        private static void Init()
        {
            Logger.InitUserLog();
            //Catching all thread exceptions
            sThreadExceptionHandlerDelegate = (obj, evt) =>
            {
                Logger.Error("Unhandled Exception:");
                Logger.Error(evt.Exception.ToString());
            };

            // Receives exceptions thrown on the Windows Forms UI thread; it only logs them and
            // lets the program continue.
            Application.ThreadException += sThreadExceptionHandlerDelegate;

            //Catching all windows exceptions
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            //Catching all other unhandled exceptions
            sUnhandledExceptionHandlerDelegate = (obj, evt) =>
            {
                Logger.Error("Unhandled Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                if (Oem.Instance.IsMessageBoxToBeDisplayed) {
                    string msg = string.Format("{0} Quit Utility", Strings.ProductDisplayName);
                    string text = "Caught unhandled exception. Please check the log for details.";
                    System.Windows.Forms.MessageBox.Show(text, msg);
                }
                Environment.Exit(1);
            };
            AppDomain.CurrentDomain.UnhandledException += sUnhandledExceptionHandlerDelegate;
        }

        static void QuitAll()
        {
            Logger.Info("Quit: Killing all processes");

            if (sKillService)
            {
                Logger.Info("Unloading driver");
                ServiceManager.StopService(Strings.BstHDPlusDrvName, true);
            }

            //
            // Killing all running processes
            //
            Utils.StopFrontend(String.Empty);
            // GetProcessesByName-style names carry no ".exe"; every process with one of these
            // names is killed, wherever it was started from.
            Utils.KillProcessesByName(new string[]
            {
                "HD-ApkHandler",
                "HD-Adb",
                "Brilalix",
                "HD-RunApp",
                "HD-Updater",
                "BrilalixTV",
                "HD-OBS",
                "HD-Troubleshooter"
            });

            // The agent survives when either the command-line flag or the OEM setting asks to keep
            // it.
            if (!sIgnoreAgent && !Oem.Instance.IsKeepAgentAlive)
            {
                Utils.KillProcessByName("HD-Agent");
            }
            if (sKillService)
            {
                Utils.KillComServer();
            }

            Logger.Info("Quit: Killed all processes");
            Logger.Info("Quit: Exiting BrilaLix");
            // The hypervisor driver is stopped only after all processes are gone, so none of them
            // still depend on it.
            KillHyperVisorDriverAndRotatorService();
            
            Application.Exit();
        }

        static void KillHyperVisorDriverAndRotatorService()
        {
            Logger.Info("Stopping Services {0}", Strings.BstHypervisorDrvName);

            try
            {
                // Passing true, as for the plus driver above; any failure is logged and does not
                // stop Application.Exit from running.
                ServiceManager.StopService(Strings.BstHypervisorDrvName, true);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Error Occured, Err : {0}",e.ToString()));
            }
        }

	    static void SearchAndStopPlusHost(string vmName)
        {
            try
            {
                const string serviceName = "HD-Plus-Service.exe";
                // The WMI query matches on the exact image name, so every running copy is
                // returned, including copies from other install folders.
                var queryString =
                    "SELECT ProcessId, ExecutablePath FROM Win32_Process " + "WHERE Name = '" + serviceName + "'";
                var mos = new ManagementObjectSearcher(queryString);
                foreach (ManagementObject mo in mos.Get())
                {
                    Logger.Info("Found process id {0}, process executable {1}", mo["ProcessId"], mo["ExecutablePath"]);
                    string executablePath = (string) mo["ExecutablePath"];
                    // WMI reports ProcessId as a uint32, and a boxed uint can only be unboxed to
                    // uint, hence the double cast.
                    var pid = (int) (uint) mo["ProcessId"];
                    // Only the copy whose pid matches the host recorded for this VM is handled;
                    // other copies are passed over.
                    if (pid == Utils.GetProcIdForPlusHost(vmName))
                    {
                        string processDirectory = Directory.GetParent(executablePath).ToString();
                        string ignoreDir = RegistryManager.Instance.InstallDir;
                        Logger.Debug("The Process Dir is {0}", processDirectory);
                        // Both paths are normalized with GetFullPath and a trailing backslash is
                        // trimmed before a case-insensitive compare, so "C:\A\B\" and "c:\a\b"
                        // count as the same folder and that host is left alone.
                        string fullIgnoreDir = Path.GetFullPath(ignoreDir).TrimEnd('\\');
                        if (string.Compare(fullIgnoreDir, Path.GetFullPath(processDirectory).TrimEnd('\\'),
                            StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            Logger.Debug(
                                "process:{0} not killed since the process Dir:{1} and Ignore Dir:{2} are same",
                                serviceName, processDirectory, ignoreDir);
                            continue;
                        }

                        Logger.Info("Trying to stop vm {0}, pid {1}", serviceName, pid);
                        // The host is asked to stop by setting its named event "HD-Plus-<pid>";
                        // Modify rights are enough to Set it.
                        var ewhq = EventWaitHandle.OpenExisting(string.Format("HD-Plus-{0}", pid),
                            System.Security.AccessControl.EventWaitHandleRights.Modify);
                        ewhq.Set();

                        Process process = Process.GetProcessById(pid);
                        if (process != null)
                        {
                            Logger.Info("Waiting for pid {0} to exit", pid);
                            // WaitForExit has no timeout, so this thread blocks until the host
                            // actually exits.
                            process.WaitForExit();
                            Logger.Info("pid {0} has exited", pid);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("Exception while stopping HD-Plus-Service.exe");
                Logger.Info(e.ToString());
            }
        }

        static void SearchAndStopServices(ServiceController[] services, string vmId)
        {
            foreach (ServiceController service in services)
            {
                string serviceName = service.ServiceName;

                // StartsWith with ignoreCase true and a null culture compares case-insensitively
                // using the current culture.
                if (serviceName.StartsWith(BrilaLixServicesPrefix, true, null) ||
                    serviceName.StartsWith(BrilaLixServicesPlusPrefix, true, null))
                {
                    // Within the prefix match, only the one service whose name equals this VM's
                    // service name exactly, compared case-sensitively, is stopped, and only while
                    // Running.
                    if (serviceName == Strings.GetHDPlusAndroidServiceName(vmId) &&
                        service.Status == ServiceControllerStatus.Running)
                    {
                        Logger.Info("serviceName: {0} found running and stopping it", serviceName);
                        StopService(service);
                        Logger.Info("ServiceName : {0} is {1}", serviceName, service.Status.ToString());
                    }
                }
            }
        }

        static void QuitPreviousInstanceServices(string vmId)
        {
            Logger.Debug("stopping all the services if running");
            // Regular services are searched first, then the plus host, then the kernel drivers
            // from GetDevices, so the driver goes down last.
            ServiceController[] services = ServiceController.GetServices();
            SearchAndStopServices(services, vmId);
            Logger.Debug("stopping all the PlusHost");
            SearchAndStopPlusHost(vmId);
            // search and stop driver services
            Logger.Debug("stopping driver Services if running");
            ServiceController[] serviceDrivers = ServiceController.GetDevices();
            SearchAndStopServices(serviceDrivers, vmId);
        }

        static void StopService(ServiceController service)
        {
            try
            {
                service.Stop();
                // There is no timeout, so a service that never reaches Stopped blocks the calling
                // quit thread; any exception from Stop or the wait is logged and swallowed.
                service.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            catch (Exception e)
            {
                Logger.Error("Error occured , err {0}",e.ToString());
            }
        }

        public static void QuitInstance(string[] vmNameArr)
        {
            Logger.Debug("trying to quit previous instances");

            // VMs are handled one after another, because QuitVmInstance returns only after both of
            // its threads finish.
            foreach (string vmName in vmNameArr)
            {
                QuitVmInstance(vmName);
            }

            Logger.Debug("quit service and thread completed for all VMs");
        }

        private static void QuitVmInstance(string vmName)
        {
            // The service and process work for one VM run at the same time on two threads.
            var quitServicesThread = new Thread(() =>
            {
                Logger.Debug("starting services quit thread");
                QuitPreviousInstanceServices(vmName);
            });

            var quitProcessThread = new Thread(() =>
            {
                Logger.Debug("starting processes quit thread");
                if (Oem.Instance.IsQuitingMultiInstanceFromGameManager)
                {
                    // This lookup sits outside the try, so a failure here reaches the AppDomain
                    // handler set in Init, which exits with code 1.
                    int vmFrontendServerPort = RegistryManager.Instance.mVmKeys[vmName].FrontendServerPort;
                    try
                    {
                        Logger.Info("Quiting Frontend for vmId: " + vmName);
                        Logger.Info("Frontend Port: " + vmFrontendServerPort);

                        var url = String.Format("http://127.0.0.1:{0}/{1}",
                            vmFrontendServerPort, Strings.QuitFrontend);

                        var postContent = new Dictionary<string, string>();
                        postContent.Add("reason", "stop vm instance");

                        Logger.Info("Sending Quit request to: " + url);
                        // Any failure of the POST, including a refused connection, is taken to
                        // mean the frontend is not listening and is only logged.
                        String response = Common.HTTP.Client.Post(url, postContent, null, false, vmName);
                        Logger.Info("Response from QuitFrontend: " + response);
                    }
                    catch
                    {
                        Logger.Info("Frontend is not listening at Port: " + vmFrontendServerPort);
                    }
                }
                else
                {
                    QuitPreviousInstanceProcesses();
                }
            });

            // Background threads don't keep the process alive by themselves; the Joins below are
            // what make the caller wait.
            quitServicesThread.IsBackground = true;
            quitServicesThread.Start();
            quitProcessThread.IsBackground = true;
            quitProcessThread.Start();

            quitProcessThread.Join();
            quitServicesThread.Join();
            Logger.Debug("quit service and thread completed for vmId: " + vmName);

        }
        static void QuitPreviousInstanceProcesses()
        {
			QuitPreviousInstanceProcesses(new string[]
            {
                "HD-Agent",
                "HD-ApkHandler",
                "HD-Adb",
                "HD-RunApp",
                "BrilaLix"
            });
        }

        static void QuitPreviousInstanceProcesses(string[] processList)
        {
            Logger.Info("quitting previous instance all processes");
            // Processes running from the current install directory are spared, so only copies from
            // other locations are killed.
            string ignoreDir = RegistryManager.Instance.InstallDir;

            Logger.Debug("killing previous instance processes with ignoring the current Directory {0}", ignoreDir);
            KillProcessesByName(processList, ignoreDir);
        }

        public static void KillProcessesByName(string[] nameList, string IgnoreDirectory)
        {
            foreach (string name in nameList)
            {
                KillProcessByNameIgnoreDirectory(name,IgnoreDirectory);
            }
        }

        public static void KillProcessByNameIgnoreDirectory(string name, string IgnoreDirectory)
        {
            Process[] processList = Process.GetProcessesByName(name);
            foreach (Process process in processList)
            {
                String filename = "";

                try
                {
                    // Reading MainModule can throw Win32Exception when access is denied, for
                    // example when the target is elevated or 64-bit and this utility is not.
                    filename = process.MainModule.FileName;
                }
                catch(System.ComponentModel.Win32Exception w32expt)
                {
                    Logger.Error("got the excpetion {0}",w32expt.ToString());
                    Logger.Info("giving the exit code to start as admin");
                    // Exits the whole utility immediately with code 2, even in the middle of the
                    // loop.
                    Environment.Exit(HD_STARTUP_RESTART_BRILALIX_FOR_ADMIN);
                }
                catch(Exception e)
                {
                    Logger.Error("got exception: err {0}", e.ToString());
                    // Any other failure skips only this process.
                    continue;
                }
                // The directory is the parent of the executable's path; for "D:\X\HD-Adb.exe" that
                // is "D:\X", which is compared the same way as in SearchAndStopPlusHost.
                string processDirectory = Directory.GetParent(filename).ToString();
                Logger.Debug("The Process Dir is {0}",processDirectory);
                string fullIgnoreDir = Path.GetFullPath(IgnoreDirectory).TrimEnd('\\');
                if(string.Compare(fullIgnoreDir, Path.GetFullPath(processDirectory).TrimEnd('\\'),
                    StringComparison.InvariantCultureIgnoreCase ) == 0)
                {
                    Logger.Debug("process:{0} not killed since the process Dir:{1} and Ignore Dir:{2} are same",
                        process.ProcessName,processDirectory,IgnoreDirectory);
                    continue;
                }
                Logger.Info("Killing PID " + process.Id + " -> " + process.ProcessName);
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                    continue;
                }

                // Waits at most 5000 ms; on timeout the loop logs this and moves on without
                // retrying.
                if (!process.WaitForExit(5000))
                {
                    Logger.Info("Timeout waiting for process to die");
                }
            }
        }
    }
}
