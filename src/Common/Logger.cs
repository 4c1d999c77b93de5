/*
 * Writes timestamped, level-tagged lines to the console until InitUserLog sets a file path. From
 * then on it appends each line to that per-program file. One lock keeps writes from different
 * threads from interleaving.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    public static class Logger
    {
        private static readonly object sLock = new object();
        /// <summary>
        /// Null means console output. InitUserLog sets it, and it is never cleared.
        /// </summary>
        private static string sLogFile;

        // The user's log: <local application data>/BrilaLix/Logs/<program>.log
        public static void InitUserLog()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaLix", "Logs");
            Directory.CreateDirectory(dir);
            // The file is named after the current process name, so each executable logs to its own
            // file.
            sLogFile = Path.Combine(dir, Process.GetCurrentProcess().ProcessName + ".log");
        }

        public static void Info(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }

        public static void Debug(string fmt, params object[] args)
        {
            Write("DEBUG", fmt, args);
        }

        private static void Write(string level, string fmt, object[] args)
        {
            // With no arguments the text is used verbatim rather than formatted. A message such as
            // Error(e.ToString()) can hold braces that would otherwise make string.Format throw.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level,
                args.Length > 0 ? string.Format(fmt, args) : fmt);
            // AppendAllText opens and closes the file on each call, so nothing stays open between
            // writes.
            lock (sLock)
            {
                if (sLogFile == null)
                    Console.WriteLine(line);
                else
                    File.AppendAllText(sLogFile, line + Environment.NewLine);
            }
        }
    }
}
