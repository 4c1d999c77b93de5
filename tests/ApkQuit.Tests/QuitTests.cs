/*
 * Runs the Quit program's entry points end to end against a registry kept under the temp
 * directory. It sets up three VMs, two driver services and two per-VM services. It starts
 * processes under product names plus the frontend program, and runs Quit. It then checks which
 * processes exited, which service Status values became Stopped, what the frontend received and
 * what was logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BrilaLix.hyperDroid.Common;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.hyperDroid.Quit.Tests
{
    // HD-Quit against copies of sleep, the frontend stand-in and a registry of its own
    public class QuitTests : IDisposable
    {
        /// <summary>
        /// Full key prefix for Registry.SetValue and GetValue.
        /// </summary>
        private const string Services = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";
        private static readonly string sRoot = Path.Combine(Path.GetTempPath(), "hd-quit-tests");
        /// <summary>
        /// The same path that Logger.InitUserLog builds, so the tests can read what Logger wrote.
        /// </summary>
        private static readonly string sLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaLix", "Logs",
            Process.GetCurrentProcess().ProcessName + ".log");
        /// <summary>
        /// One port chosen for the whole run: Android's registry entry and the frontend process
        /// both use it.
        /// </summary>
        private static readonly int sPort = FreePort();
        /// <summary>
        /// Every started process is kept so that Dispose can kill the ones still running.
        /// </summary>
        private readonly List<Process> mProcesses = new List<Process>();

        static QuitTests()
        {
            // Set before any registry access, so that the whole run reads and writes a registry
            // under the temp root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(sRoot, "registry"));
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix", "InstallDir", Path.Combine(sRoot, "install"));
            // Android's port gets a listening frontend. Android_1's port has nothing listening.
            // Android_2 has no port, so reading it throws.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix\Guests\Android", "FrontendServerPort", sPort);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix\Guests\Android_1", "FrontendServerPort", FreePort());
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\BrilaLix\Guests\Android_2", "PlusHostPid", 0); // no port
            // Sends Logger output to the user log file, then deletes that file so the log checks
            // start from empty text.
            Logger.InitUserLog();
            File.Delete(sLog);
        }

        public QuitTests()
        {
            // Runs before each test and puts all four services back to Running (4). Type 1 marks
            // the Drv names as drivers, and Type 16 marks the others as services.
            foreach (string name in new[] { "BstHdDrv", "BstkDrv", "BstHdPlusAndroidSvc", "BstHdPlusAndroid_1Svc" })
            {
                Registry.SetValue(Services + name, "Type", name.EndsWith("Drv") ? 1 : 16);
                Registry.SetValue(Services + name, "Status", 4);
                // DisplayName keeps the original case, because the registry lowers the case of key
                // names.
                Registry.SetValue(Services + name, "DisplayName", name);
            }
        }

        public void Dispose()
        {
            // Kill only the processes that are still running, so no process outlives the test.
            mProcesses.Where(process => !process.HasExited).ToList().ForEach(process => process.Kill());
        }

        [Fact]
        public void MainQuitsProcessesFrontendsAndHypervisorDriver()
        {
            Process[] processes = new[] { "HD-ApkHandler", "HD-Adb", "Brilalix", "HD-RunApp", "HD-Updater",
                "BrilalixTV", "HD-OBS", "HD-Troubleshooter", "HD-Agent" }.Select(name => Start("other", name)).ToArray();
            Process frontend = StartFrontend(); // Android_1's is not running, Android_2 has no port

            Quit.Main(new string[0]);

            Assert.All(processes, process => Assert.True(process.WaitForExit(5000)));
            // The name is lower case because quitting all VMs sends the map's keys, and those come
            // from the lowered subkey names.
            Assert.Contains("reason quit, vmname android", frontend.StandardOutput.ReadToEnd());
            // 1 is Stopped.
            Assert.Equal(1, Registry.GetValue(Services + "BstHdDrv", "Status", 0));
            Assert.Contains("Quit: Killed all processes", File.ReadAllText(sLog));
        }

        [Fact]
        public void MainKeepsAgentWithIgnoreAgentAndUnloadsPlusDriverWithKillService()
        {
            Process agent = Start("other", "HD-Agent");
            Process comServer = Start("other", "BstkSVC");
            // A static switch on Quit. It is turned back off after the call so that the other
            // tests run without it.
            Quit.sKillService = true;

            // "-unknown" goes through GetOpt's log-and-skip path.
            Quit.Main(new[] { "-IgnoreAgent", "-unknown" });
            Quit.sKillService = false;

            Assert.True(comServer.WaitForExit(5000));
            Assert.False(agent.HasExited);
            Assert.Equal(1, Registry.GetValue(Services + "BstkDrv", "Status", 0));
        }

        [Fact]
        public void QuitInstanceStopsTheVmsServiceAndProcessesOutsideTheInstallDir()
        {
            Process outside = Start("other", "HD-Adb");
            // This copy sits under the registered InstallDir, so the test expects it to survive.
            Process inside = Start("install", "HD-Adb");

            Quit.QuitInstance(new[] { "Android" });

            Assert.True(outside.WaitForExit(5000));
            Assert.False(inside.HasExited);
            // Only Android's per-VM service should go from 4 to 1; the drivers and Android_1's
            // service stay Running.
            Assert.Equal(new object[] { 4, 1, 4, 4 }, new[] { "BstHdDrv", "BstHdPlusAndroidSvc", "BstHdPlusAndroid_1Svc",
                "BstkDrv" }.Select(name => Registry.GetValue(Services + name, "Status", 0)));
        }

        [Fact]
        public void QuitInstanceAsksFrontendsToQuitWhenTheGameManagerQuitsInstances()
        {
            // The property has a private setter, so reflection sets it. The finally block restores
            // false for the other tests.
            var setting = typeof(Oem).GetProperty("IsQuitingMultiInstanceFromGameManager");
            setting.SetValue(Oem.Instance, true);
            try
            {
                Process frontend = StartFrontend();
                Process adb = Start("other", "HD-Adb");

                Quit.QuitInstance(new[] { "Android", "Android_1" }); // Android_1's frontend is not running

                // The VM name keeps the case it was passed with, and the reason differs from the
                // one Main sends.
                Assert.Contains("reason stop vm instance, vmname Android", frontend.StandardOutput.ReadToEnd());
                Assert.Contains("Response from QuitFrontend: {\"success\":true}", File.ReadAllText(sLog));
                Assert.False(adb.HasExited);
            }
            finally
            {
                setting.SetValue(Oem.Instance, false);
            }
        }

        private Process Start(string dir, string name)
        {
            // The "install" directory matches the InstallDir value set in the static constructor.
            string path = Path.Combine(sRoot, dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The copy is made once and reused by later tests.
            if (!File.Exists(path))
                File.Copy("/bin/sleep", path);
            // A 600-second sleep keeps the process alive well past the 5-second waits.
            return Track(new ProcessStartInfo(path, "600"));
        }

        private Process StartFrontend()
        {
            string frontend = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HD-Frontend.exe");
            // Standard output is redirected so the test can read what the frontend printed.
            Process process = Track(new ProcessStartInfo("mono", frontend + " " + sPort) { RedirectStandardOutput = true });
            // Blocks until the frontend prints its listening line, so the listener is up before
            // Quit posts to it.
            process.StandardOutput.ReadLine(); // listening
            return process;
        }

        private Process Track(ProcessStartInfo info)
        {
            // Required when standard output is redirected.
            info.UseShellExecute = false;
            mProcesses.Add(Process.Start(info));
            return mProcesses.Last();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is closed at once, so
            // the port is free when it is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
