/*
 * Appends timestamped lines to the shared log file and optionally echoes them to the console.
 */
using System;
using System.IO;
using System.Text;

namespace Binarnik {
    static class Logger {
        static readonly object Sync = new object();
        public static bool ToConsole;

        public static void Write(string msg) {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg;
            if (ToConsole) Console.WriteLine(line);
            // The lock serialises writers inside this process. Once the log passes 1 MiB, it is
            // copied over the .old file and started afresh.
            lock (Sync) {
                try {
                    FileInfo fi = new FileInfo(Paths.Log);
                    if (fi.Exists && fi.Length > 1024 * 1024) {
                        File.Copy(Paths.Log, Paths.Log + ".old", true);
                        File.Delete(Paths.Log);
                    }
                    File.AppendAllText(Paths.Log, line + Environment.NewLine, Encoding.UTF8);
                } catch (Exception) { /* журнал не должен ронять программу */ }
            }
        }
    }
}
