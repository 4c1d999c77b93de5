/*
 * Maps the product's registry layout under HKLM\Software\BrilaLix. A singleton lists each VM
 * subkey of Guests once, at first use, into a case-insensitive map of InstanceRegistry objects.
 * The install directory and each VM's frontend port are read fresh from the registry on every
 * property access.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    public class RegistryManager
    {
        public const string BaseKeyPath = @"Software\BrilaLix";
        public const string GuestsKeyPath = BaseKeyPath + @"\Guests";
        /// <summary>
        /// Built on first access to the class, so VMs registered after that point are not in
        /// mVmKeys.
        /// </summary>
        private static readonly RegistryManager sInstance = new RegistryManager();

        // The VMs by name: the subkeys of Guests (Mono's registry gives them in lower case)
        public Dictionary<string, InstanceRegistry> mVmKeys =
            new Dictionary<string, InstanceRegistry>(StringComparer.OrdinalIgnoreCase);

        public static RegistryManager Instance
        {
            get { return sInstance; }
        }

        public string InstallDir
        {
            // Returns null when the key exists but has no InstallDir value.
            get { return (string)Registry.LocalMachine.OpenSubKey(BaseKeyPath).GetValue("InstallDir"); }
        }

        private RegistryManager()
        {
            using (RegistryKey guests = Registry.LocalMachine.OpenSubKey(GuestsKeyPath))
            {
                // A missing Guests key gives an empty map instead of an exception.
                foreach (string vmName in guests?.GetSubKeyNames() ?? new string[0])
                    mVmKeys[vmName] = new InstanceRegistry(GuestsKeyPath + @"\" + vmName);
            }
        }
    }

    public class InstanceRegistry
    {
        private readonly string mKeyPath;

        public InstanceRegistry(string keyPath)
        {
            mKeyPath = keyPath;
        }

        public int FrontendServerPort
        {
            // Unboxing a missing value throws; StopFrontend catches this for each VM, so a VM with
            // no port only gets a log line.
            get { return (int)Registry.LocalMachine.OpenSubKey(mKeyPath).GetValue("FrontendServerPort"); }
        }
    }
}
