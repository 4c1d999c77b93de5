/*
 * Reads OEM boolean switches once from Oem.cfg beside the assembly into a singleton. Each
 * key=value line sets the public property of that name by reflection.
 */
using System;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    // The OEM's settings: key=value lines of Oem.cfg beside the executable, read once
    public class Oem
    {
        private static readonly Oem sInstance = new Oem();

        public static Oem Instance
        {
            get { return sInstance; }
        }

        public bool IsMessageBoxToBeDisplayed { get; private set; }
        public bool IsKeepAgentAlive { get; private set; }
        public bool IsQuitingMultiInstanceFromGameManager { get; private set; }

        private Oem()
        {
            // CodeBase is a URI, so LocalPath is needed to turn it into a filesystem path.
            string dir = Path.GetDirectoryName(new Uri(typeof(Oem).Assembly.CodeBase).LocalPath);
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "Oem.cfg")))
            {
                // Only lines with exactly one "=" are used. A key with no matching property, or a
                // value that bool.Parse rejects, throws inside the static initializer, so the
                // first use of Instance fails.
                string[] pair = line.Split('=');
                if (pair.Length == 2)
                    GetType().GetProperty(pair[0].Trim()).SetValue(this, bool.Parse(pair[1].Trim()));
            }
        }
    }
}
