/*
 * Fixed locations: the executable lives under Program Files. All data (config, bonus, log,
 * password, lockout and per-user state files) lives in the shared ProgramData folder, and the
 * Start-menu shortcut is placed for all users.
 */
using System;
using System.IO;

namespace Binarnik {
    static class Paths {
        public const string ServiceName = "Binarnik";

        public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Binarnik");
        public static readonly string InstalledExe = Path.Combine(InstallDir, "binarnik.exe");
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Binarnik");
        public static readonly string Config = Path.Combine(DataDir, "config.ini");
        public static readonly string Bonus = Path.Combine(DataDir, "bonus.txt");
        public static readonly string Log = Path.Combine(DataDir, "log.txt");
        public static readonly string Password = Path.Combine(DataDir, "password.txt");
        public static readonly string Lockout = Path.Combine(DataDir, "lockout.txt");
        public static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Binarnik.lnk");

        // файл учёта времени для учётки; недопустимые в имени файла символы заменяются на _
        public static string State(string user) {
            // Invalid characters become _ and the name is lowercased, so Kid and KID share
            // state-kid.txt.
            foreach (char c in Path.GetInvalidFileNameChars()) user = user.Replace(c, '_');
            return Path.Combine(DataDir, "state-" + user.ToLowerInvariant() + ".txt");
        }
    }
}
