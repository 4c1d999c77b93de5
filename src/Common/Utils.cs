/*
 * Helpers for shutting the product down. They kill every process with a given name, ask VM
 * frontends over loopback HTTP to quit, and read a VM's host process id from the registry. Errors
 * are logged per process or per VM, so one failure does not stop the rest of the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    public static class Utils
    {
        public static void KillProcessByName(string name)
        {
            // The name is matched without extension, and every matching process is handled.
            foreach (Process process in Process.GetProcessesByName(name))
            {
                Logger.Info("Killing PID {0} -> {1}", process.Id, name);
                // A process that exits between being listed and being killed makes Kill throw. The
                // error is logged and the loop goes on.
                try
                {
                    process.Kill();
                    // Waiting means the process is really gone when this method returns.
                    process.WaitForExit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                }
            }
        }

        public static void KillProcessesByName(string[] names)
        {
            foreach (string name in names)
                KillProcessByName(name);
        }

        // Asks the frontend of that VM, or of every VM when vmName is empty, to quit
        public static void StopFrontend(string vmName)
        {
            var postContent = new Dictionary<string, string>();
            postContent.Add("reason", "quit");
            // Only the empty string selects all VMs, using the key names as the registry gave
            // them. Null is taken as a single name; its lookup throws and is logged.
            string[] vmNames = vmName == string.Empty ? RegistryManager.Instance.mVmKeys.Keys.ToArray() : new[] { vmName };
            foreach (string vm in vmNames)
            {
                // Stays 0 in the log message when the port could not be read.
                int port = 0;
                try
                {
                    // An unknown VM, a missing port value and a refused connection all end up in
                    // the catch below.
                    port = RegistryManager.Instance.mVmKeys[vm].FrontendServerPort;
                    string url = string.Format("http://127.0.0.1:{0}/{1}", port, Strings.QuitFrontend);
                    string response = HTTP.Client.Post(url, postContent, null, false, vm);
                    Logger.Info("Response from QuitFrontend of {0}: {1}", vm, response);
                }
                catch (Exception e)
                {
                    Logger.Info("Frontend of {0} is not listening at Port {1}: {2}", vm, port, e.Message);
                }
            }
        }

        // The hypervisor's COM server
        public static void KillComServer()
        {
            KillProcessByName("BstkSVC");
        }

        public static int GetProcIdForPlusHost(string vmName)
        {
            // Registry.GetValue returns null for a missing key and the default 0 for a missing
            // value, so both cases give 0.
            return (int)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + RegistryManager.GuestsKeyPath + @"\" + vmName,
                "PlusHostPid", 0) ?? 0);
        }
    }
}
