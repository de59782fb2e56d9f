/*
 * Runs in one of several modes picked by the first command-line argument: a Windows service, a
 * per-session agent, a self-updater, the settings window, or console commands for install,
 * uninstall, status, bonus and config editing. Installing stops the service and other copies of
 * the program, copies the running executable into the install folder, locks the data folder's
 * permissions, writes a default config if none exists, and registers the service with sc.exe,
 * including restart-on-failure and Safe Mode entries. The window first relaunches itself elevated
 * and asks for the program password. It then refreshes an installed copy that differs, runs the
 * setup wizard when no password or no service exists, and opens the main settings form. Usage
 * formats one rule's daily use against its limit and bonus for the status command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Binarnik {
// Лимиты за компьютером: всё время, YouTube, игры. Service — служба SYSTEM,
// Agent — в сессии ребенка, Gui — окно установки и настроек.
internal static class Program {
    /// <summary>
    /// Builds the single-instance mutex name for a session, for example session 2 with global set
    /// gives "Global\binarnik-agent-2". The Global and Local prefixes are separate kernel
    /// namespaces, so the agent mode and the test mode never see each other's mutex.
    /// </summary>
    public static string AgentMutex(int session, bool global) {
        return (global ? "Global\\" : "Local\\") + "binarnik-agent-" + session;
    }

    [STAThread]
    private static int Main(string[] args) {
        // With no argument the settings window opens, and the command is matched
        // case-insensitively.
        string command = args.Length > 0 ? args[0].ToLowerInvariant() : "gui";

        // These four modes return before the console encoding is set and outside the try/catch
        // below, so their exceptions are not turned into "Ошибка" messages here.
        if (command == "service") {
            ServiceBase.Run(new BinarnikService());
            return 0;
        }
        if (command == "agent") return RunAgent(true);
        if (command == "selfupdate") return SelfUpdate();
        if (command == "gui") return Gui.Run();

        // Setting the output encoding can throw when no console is attached, so the failure is
        // ignored.
        try { Console.OutputEncoding = Encoding.UTF8; } catch (Exception) { }

        try {
            switch (command) {
                case "install": return Install(args.Length > 1 ? args[1] : null);
                case "uninstall":
                    // AskPassword lets the caller through when no program password has been set
                    // yet.
                    if (!RequireAdmin() || !AskPassword()) return 1;
                    Setup.Uninstall();
                    Console.WriteLine("Программа удалена.");
                    return 0;
                case "status": return Status();
                case "bonus": return Bonus(args);
                case "config":
                    if (!RequireAdmin() || !AskPassword()) return 1;
                    // Notepad inherits this elevated process's rights, which it needs to write the
                    // config in the locked data folder.
                    Process.Start("notepad.exe", "\"" + Paths.Config + "\"");
                    return 0;
                case "test":
                    // Test mode runs the agent in this console with logging echoed there, under a
                    // Local mutex, so it can run beside the installed agent.
                    Logger.ToConsole = true;
                    Console.WriteLine("Агент в окне, Ctrl+C — выход. Журнал: " + Paths.Log);
                    return RunAgent(false);
                default:
                    Help();
                    // Unknown commands print the help and fail with exit code 1, while an explicit
                    // help exits with 0.
                    return command == "help" ? 0 : 1;
            }
        } catch (Exception e) {
            Console.WriteLine("Ошибка: " + e.Message);
            return 1;
        }
    }

    // Самоустановка по программе из обновления.
    private static int SelfUpdate() {
        // Returns 1 without any message or log entry when the process is not elevated.
        if (!Setup.IsAdmin()) return 1;
        try {
            // An empty user list leaves the users in the existing config untouched.
            Setup.Install(new List<string>());
            Logger.Write("Обновление: установлена версия " + Updater.Current);
            return 0;
        } catch (Exception e) {
            Logger.Write("Обновление не удалось: " + e.Message);
            // Install may fail after it has already stopped the service, so a restart is
            // attempted, and any error from that attempt is swallowed.
            try { Setup.EnsureRunning(); } catch (Exception) { }
            return 1;
        }
    }

    private static int RunAgent(bool global) {
        int session = Process.GetCurrentProcess().SessionId;
        bool created;
        // The mutex is requested already owned, and it is held until Run returns and the using
        // block disposes it.
        using (new Mutex(true, AgentMutex(session, global), out created)) {
            // Another agent already holds the mutex in this session, so this copy quietly exits
            // with success.
            if (!created) return 0;
            new Agent().Run();
        }
        return 0;
    }

    private static void Help() {
        Console.WriteLine(
@"binarnik — лимиты времени за компьютером, на YouTube и на игры

  binarnik                    окно установки и настроек
  binarnik install Имя        установить и ограничивать учётку «Имя»
  binarnik uninstall          удалить программу
  binarnik status             сколько сегодня использовано
  binarnik bonus 30 youtube   добавить 30 минут на сегодня (bonus -30 ... — убавить)
  binarnik config             открыть файл настроек в Блокноте

Все команды, кроме status, — от имени администратора и с паролем программы.
Настройки: " + Paths.Config + @"
Журнал:    " + Paths.Log);
    }

    /// <summary>
    /// Prints a hint about running an elevated prompt instead of throwing, and callers turn false
    /// into exit code 1.
    /// </summary>
    private static bool RequireAdmin() {
        if (Setup.IsAdmin()) return true;
        Console.WriteLine("Нужны права администратора: запустите командную строку «от имени администратора».");
        return false;
    }

    // Ввод пароля звёздочками.
    private static string ReadPassword(string prompt) {
        Console.Write(prompt);
        StringBuilder s = new StringBuilder();
        while (true) {
            ConsoleKeyInfo k = Console.ReadKey(true);
            // Enter ends input and is not added to the password.
            if (k.Key == ConsoleKey.Enter) break;
            if (k.Key == ConsoleKey.Backspace) {
                // "\b \b" moves the cursor back, overwrites the last star with a space and moves
                // back again, matching the removed character.
                if (s.Length > 0) { s.Length -= 1; Console.Write("\b \b"); }
            } else if (k.KeyChar != 0) {
                s.Append(k.KeyChar);
                Console.Write('*');
            }
        }
        Console.WriteLine();
        return s.ToString();
    }

    private static bool AskPassword() {
        // With no password stored there is nothing to check, so every caller passes.
        if (!Password.IsSet) return true;
        if (Password.Check(ReadPassword("Пароль программы: "))) return true;
        Console.WriteLine("Неверный пароль.");
        return false;
    }

    // binarnik install Имя — установка из команды (для скриптов и ручного ввода).
    private static int Install(string user) {
        if (!RequireAdmin()) return 1;
        // A first install with no config has to name the child's account, but an existing config
        // already has its users, so the name may be omitted.
        if (!File.Exists(Paths.Config) && string.IsNullOrEmpty(user)) {
            Console.WriteLine("Укажите учётку ребёнка: binarnik install Имя");
            return 1;
        }
        // The name is checked by translating it to a SID, so a typo is caught before anything is
        // installed.
        if (!string.IsNullOrEmpty(user) && !Setup.UserExists(user)) {
            Console.WriteLine("Учётной записи «" + user + "» на этом компьютере нет. Список: net user");
            return 1;
        }
        // An existing password must be entered, and otherwise a new one of at least 6 characters
        // is created and confirmed.
        if (Password.IsSet) {
            if (!AskPassword()) return 1;
        } else {
            string p = ReadPassword("Придумайте пароль для настроек: ");
            if (p.Length < 6) { Console.WriteLine("Пароль — не короче 6 символов."); return 1; }
            if (ReadPassword("Повторите пароль: ") != p) { Console.WriteLine("Пароли не совпали."); return 1; }
            Password.Set(p);
        }
        // An empty list tells Setup.Install to keep the users already in the config.
        List<string> users = new List<string>();
        if (!string.IsNullOrEmpty(user)) users.Add(user);
        Setup.Install(users);
        Console.WriteLine("Готово: служба запущена и стартует вместе с Windows.");
        Console.WriteLine("Настройки: меню «Пуск» → Binarnik.");
        Console.WriteLine();
        return Status();
    }

    private static int Status() {
        Config cfg = Config.Load();
        // The date comes from the config's clock, Config.Now, not from the Windows local time.
        Console.WriteLine("Служба: " + Setup.ServiceStatus()
            + "    Версия: " + Updater.Current + "    Сегодня: " + cfg.Now().ToString("yyyy-MM-dd"));
        if (cfg.Users.Count == 0) {
            Console.WriteLine("В настройках не указано, кого ограничивать (users).");
        }
        // Prints one line per rule for each restricted account, and nothing per user when the
        // users list is empty.
        foreach (string u in cfg.Users) {
            Console.WriteLine();
            Console.WriteLine(u + ":");
            foreach (Rule r in cfg.Rules) {
                Console.WriteLine("  " + r.Name.PadRight(12) + Usage.Text(cfg, r, u, true));
            }
        }
        return 0;
    }

    // binarnik bonus МИНУТЫ [правило] — на сегодня.
    private static int Bonus(string[] args) {
        if (!RequireAdmin()) return 1;
        Config cfg = Config.Load();
        int minutes;
        // Minutes may be negative to take time away, for example "bonus -30 youtube".
        if (args.Length < 2 || !int.TryParse(args[1], out minutes)) {
            Console.WriteLine("Пример: binarnik bonus 30 youtube");
            return 1;
        }
        Rule r = null;
        // The remaining arguments are joined with spaces so rule names made of several words work,
        // and when only one rule exists it can be left out.
        if (args.Length > 2) r = cfg.FindRule(string.Join(" ", args, 2, args.Length - 2));
        else if (cfg.Rules.Count == 1) r = cfg.Rules[0];
        if (r == null) {
            List<string> names = new List<string>();
            foreach (Rule x in cfg.Rules) names.Add(x.Name);
            Console.WriteLine("Укажите, к чему бонус: " + string.Join(", ", names.ToArray()));
            return 1;
        }
        // The password is asked only after the arguments have been checked, so a typo does not
        // cost a password prompt.
        if (!AskPassword()) return 1;
        string today = cfg.Now().ToString("yyyy-MM-dd");
        // AddBonus takes a day and a rule key but no user name.
        State.AddBonus(today, r.Key, minutes);
        // The format "+0;-0;0" prints 30 as "+30", -30 as "-30" and zero as "0".
        Console.WriteLine(r.Name + ": бонус на сегодня " + State.BonusFor(today, r.Key).ToString("+0;-0;0") + " мин.");
        Console.WriteLine();
        return Status();
    }
}

internal static class Usage {
    public static string Text(Config cfg, Rule r, string user, bool withHours) {
        DateTime now = cfg.Now();
        string day = now.ToString("yyyy-MM-dd");
        State s = State.Load(user);
        // The stored value is divided by 60 and truncated to whole minutes, so 125 becomes 2.
        int used = (int)(s.Get(day, r.Key) / 60.0);
        int limit = r.Limit(now);
        int bonus = State.BonusFor(day, r.Key);
        string text;
        // A negative limit means no limit, and any bonus is then not shown.
        if (limit < 0) {
            text = used + " мин, без лимита";
        } else {
            // The bonus is added and the sum clamped at zero, so a limit of 60 with a bonus of -90
            // gives 0. A limit of 60 with +30 and 100 used shows "100 из 90", with 0 remaining.
            limit = Math.Max(0, limit + bonus);
            text = used + " из " + limit + " мин, осталось " + Math.Max(0, limit - used);
            if (bonus != 0) text += " (бонус " + bonus.ToString("+0;-0") + ")";
        }
        if (withHours && r.HasHours) text += ", можно " + r.HoursText();
        return text;
    }
}

// Окно установки и настроек.
internal static class Gui {
    /// <summary>
    /// Fonts are created once and shared by all dialogs for the life of the process.
    /// </summary>
    public static readonly Font UiFont = new Font("Segoe UI", 9.5f);
    public static readonly Font BoldFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);

    /// <summary>
    /// FreeConsole detaches the window process from the console it was started from.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [DllImport("user32.dll")]   internal static extern bool SetProcessDPIAware();

    public static int Run() {
        // A process without elevation starts an elevated copy with "gui" and exits, and a declined
        // UAC prompt throws Win32Exception, which is ignored.
        if (!Setup.IsAdmin()) {
            try {
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "gui") {
                    Verb = "runas", UseShellExecute = true
                });
            } catch (Win32Exception) { }
            return 0;
        }
        FreeConsole();
        // DPI awareness has to be set before any window is created to take effect.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // The password is checked before anything touches the installation.
            if (Password.IsSet && !PasswordDialog.Verify()) return 1;
            // Re-applies the data folder permissions every time the window is opened.
            Setup.FixPermissions();
            // Запущена копия, отличная от установленной, — она и обновляет установку.
            if (Password.IsSet && Setup.IsInstalled() && Setup.IsOutdated()) Setup.Install(new List<string>());
            // Мастер — один: пароль и учётка. Если программа уже установлена,
            // мастер не нужен — сразу настройки.
            if (!Password.IsSet || !Setup.IsInstalled()) {
                // True asks the wizard to create a password as well as choose an account.
                SetupForm wizard = new SetupForm(!Password.IsSet);
                Application.Run(wizard);
                // A wizard that was closed without finishing exits without opening the settings
                // form.
                if (!wizard.Done) return 0;
            }
            Application.Run(new MainForm());
            return 0;
        } catch (Exception e) {
            // Any exception from setup or the forms ends up in an error box, with exit code 1.
            Error(null, e.Message);
            return 1;
        }
    }

    public static void Error(IWin32Window owner, string text) {
        MessageBox.Show(owner, text, "Binarnik", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    public static void Info(IWin32Window owner, string text) {
        MessageBox.Show(owner, text, "Binarnik", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    public static bool Confirm(IWin32Window owner, string text) {
        return MessageBox.Show(owner, text, "Binarnik",
                   MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>
    /// Gives dialogs a fixed, auto-sized, centered frame, and the caller adds the content.
    /// </summary>
    public static void SetupDialog(Form f, string title) {
        f.Text = title;
        f.Font = UiFont;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        f.Padding = new Padding(12);
    }

    public static TableLayoutPanel Column() {
        return new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
    }

    /// <summary>
    /// The label wraps at the given width, and a maximum height of 0 leaves its height unlimited.
    /// </summary>
    public static Label Text(string text, int width) {
        return new Label {
            Text = text, AutoSize = true, MaximumSize = new Size(width, 0),
            Margin = new Padding(3, 6, 3, 3)
        };
    }

    // Локальные учётные записи, без отключённых.
    public static List<UserItem> LocalUsers() {
        HashSet<string> admins = AdminNames();
        List<UserItem> list = new List<UserItem>();
        using (DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer")) {
            // The filter limits the enumeration of the machine's children to user objects.
            machine.Children.SchemaFilter.Add("user");
            foreach (DirectoryEntry child in machine.Children) {
                using (DirectoryEntry u = child) {
                    int flags = 0;
                    // An unreadable UserFlags leaves 0, so that account is treated as enabled.
                    try { flags = (int)child.Properties["UserFlags"].Value; } catch (Exception) { }
                    // Bit value 2 of UserFlags is the account-disabled flag.
                    if ((flags & 2) != 0) continue;
                    // The name is lowercased to match the lowercase set built by AdminNames.
                    list.Add(new UserItem { Name = child.Name, IsAdmin = admins.Contains(child.Name.ToLowerInvariant()) });
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Collects lowercase names of the local Administrators group members and returns an empty set
    /// on any failure, so no account is then marked as administrator.
    /// </summary>
    private static HashSet<string> AdminNames() {
        HashSet<string> set = new HashSet<string>();
        try {
            // S-1-5-32-544 is the well-known SID of the built-in Administrators group, and
            // translating it gives the group's localized name.
            string sid = new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)).Value;
            // Strips the domain prefix such as "BUILTIN\" to keep only the group name for the
            // WinNT path.
            sid = sid.Substring(sid.IndexOf('\\') + 1);
            using (DirectoryEntry g = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + sid + ",group"))
            foreach (object member in (System.Collections.IEnumerable)g.Invoke("Members")) {
                using (DirectoryEntry m = new DirectoryEntry(member)) set.Add(m.Name.ToLowerInvariant());
            }
        } catch (Exception) { }
        return set;
    }
}

internal class UserItem {
    public string Name;
    public bool IsAdmin;
    public override string ToString() {
        // The text shown for the item, with a warning suffix for administrator accounts.
        return IsAdmin ? Name + "   — администратор!" : Name;
    }
}

// Вход по паролю при запуске окна настроек.
internal class PasswordDialog : Form {
    private readonly TextBox box = new TextBox { UseSystemPasswordChar = true, Width = 280 };

    private PasswordDialog(string prompt) {
        Gui.SetupDialog(this, "Binarnik");
        TableLayoutPanel col = Gui.Column();
        col.Controls.Add(Gui.Text(prompt, 300));
        col.Controls.Add(box);
        // A DialogResult on the buttons makes ShowDialog close and return that result when they
        // are clicked.
        Button ok = new Button { Text = "Войти", DialogResult = DialogResult.OK, AutoSize = true };
        Button cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, AutoSize = true };
        FlowLayoutPanel buttons = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill
        };
        // With right-to-left flow the first added control lands rightmost, so Cancel is on the
        // right and OK to its left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        col.Controls.Add(buttons);
        Controls.Add(col);
        // Enter presses OK and Escape presses Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    // Три попытки, на каждую — задержка, чтобы подбор был бессмысленным.
    public static bool Verify() {
        for (int attempt = 0; attempt < 3; attempt++) {
            using (PasswordDialog d = new PasswordDialog(
                attempt == 0 ? "Пароль программы:" : "Неверный пароль. Попробуйте ещё раз:")) {
                // Cancel or closing the window ends verification at once with false, without a
                // delay or an error box.
                if (d.ShowDialog() != DialogResult.OK) return false;
                if (Password.Check(d.box.Text)) return true;
                // Each wrong attempt is logged with the Windows account name that made it.
                Logger.Write("Неверный пароль в окне настроек (" + Environment.UserName + ")");
                // Waits 1.5 seconds after each wrong password, so three tries take at least 4.5
                // seconds of waiting.
                Thread.Sleep(1500);
            }
        }
        Gui.Error(null, "Неверный пароль.");
        return false;
    }
}

// Два поля ввода пароля с проверкой.
internal class NewPasswordFields {
    public readonly TextBox First = new TextBox { UseSystemPasswordChar = true, Width = 280 };
    public readonly TextBox Second = new TextBox { UseSystemPasswordChar = true, Width = 280 };

    public void AddTo(TableLayoutPanel col, int width) {
        col.Controls.Add(Gui.Text("Пароль для входа в настройки (ребёнку не говорите):", width));
        col.Controls.Add(First);
        col.Controls.Add(Gui.Text("Повторите пароль:", width));
        col.Controls.Add(Second);
    }

    /// <summary>
    /// Returns the password, or null after showing an error, and the length is checked before the
    /// two fields are compared.
    /// </summary>
    public string Validate(IWin32Window owner) {
        if (First.Text.Length < 6) {
            Gui.Error(owner, "Пароль — не короче 6 символов.");
            return null;
        }
        if (First.Text != Second.Text) {
            Gui.Error(owner, "Пароли не совпали.");
            return null;
        }
        return First.Text;
    }
}

// Установка и удаление программы.
internal static class Setup {
    public static bool IsAdmin() {
        WindowsIdentity id = WindowsIdentity.GetCurrent();
        // Under UAC a non-elevated token of an administrator does not report the Administrator
        // role, so this returns false until elevated.
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // Запуск и ожидание. Вывод при ненулевом коде попадает в журнал;
    // возвращает код завершения.
    public static int Run(string exe, string arguments) {
        ProcessStartInfo info = new ProcessStartInfo(exe, arguments) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process p = Process.Start(info)) {
            // Standard output and error are joined into one text that is used only for the log.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Only failures are logged, with the full command line and its trimmed output.
            if (p.ExitCode != 0) Logger.Write(exe + " " + arguments + ": " + output.Trim());
            return p.ExitCode;
        }
    }

    public static bool IsInstalled() {
        // Searches the service list by name case-insensitively instead of opening the service, so
        // a missing service does not throw.
        foreach (ServiceController s in ServiceController.GetServices()) {
            if (s.ServiceName.Equals(Paths.ServiceName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static string ServiceStatus() {
        if (!IsInstalled()) return "не установлена";
        using (ServiceController s = new ServiceController(Paths.ServiceName))
            return s.Status == ServiceControllerStatus.Running ? "работает" : "остановлена";
    }

    // Запускает службу, если она установлена и не работает.
    public static void EnsureRunning() {
        if (!IsInstalled()) return;
        using (ServiceController s = new ServiceController(Paths.ServiceName)) {
            if (s.Status == ServiceControllerStatus.Running) return;
            s.Start();
            // WaitForStatus throws a timeout exception if the service is not running within 30
            // seconds.
            s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }
    }

    // Все копии программы, текущую выключать нельзя — она и есть установщик.
    private static void StopEverything() {
        if (IsInstalled()) {
            using (ServiceController s = new ServiceController(Paths.ServiceName)) {
                // The service is stopped first, and then every process named binarnik except this
                // one is killed, including agents in other sessions.
                if (s.Status != ServiceControllerStatus.Stopped) {
                    s.Stop();
                    s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
        }
        int self = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcessesByName("binarnik")) {
            try {
                if (p.Id != self) { p.Kill(); p.WaitForExit(5000); }
            } catch (Exception) { }
            // Each Process object is disposed whether or not it was killed.
            p.Dispose();
        }
    }

    // Имя есть среди учётных записей.
    public static bool UserExists(string user) {
        try {
            new NTAccount(user).Translate(typeof(SecurityIdentifier));
            return true;
        } catch (Exception) {
            return false;
        }
    }

    // Установка и обновление: остановить всё, скопировать себя, выставить права,
    // завести службу, зарегистрировать её для безопасного режима. Если users
    // не пустой, список в настройках переписывается.
    public static void Install(List<string> users) {
        // Whether this is an update is decided before anything is stopped, and it picks between
        // creating and reconfiguring the service.
        bool update = IsInstalled();
        StopEverything();

        Directory.CreateDirectory(Paths.InstallDir);
        // Копируем себя, если запущены не из папки установки.
        string self = Process.GetCurrentProcess().MainModule.FileName;
        // Stopping everything first means the installed exe is no longer running when it is
        // overwritten. A copy onto itself is skipped by comparing full paths case-insensitively.
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(Paths.InstalledExe), StringComparison.OrdinalIgnoreCase)) {
            File.Copy(self, Paths.InstalledExe, true);
        }
        Directory.CreateDirectory(Paths.DataDir);
        // Permissions are applied before the config is written, so the config is created in the
        // already locked folder.
        FixPermissions();

        // The default config is written only when none exists, and otherwise a non-empty user list
        // replaces only the users setting.
        if (!File.Exists(Paths.Config)) {
            File.WriteAllText(Paths.Config,
@"# Настройки binarnik. Изменения подхватываются сами, перезапуск не нужен.
# Лимиты — минут в день (weekday — будни, weekend — суббота и воскресенье),
# off — без лимита. hours — в какие часы вообще можно (ЧЧ:ММ-ЧЧ:ММ).

# Чьи учётки ограничиваем (имена учёток Windows через запятую)
users = " + string.Join(", ", users.ToArray()) + @"

# Часовой пояс для смены суток (Москва = 3). Не зависит от пояса в Windows,
# чтобы лимит нельзя было обнулить переводом часового пояса.
utc_offset = 3

# За сколько минут до конца предупреждать
warn = 10, 5, 1

# Если мышь и клавиатура не трогали дольше стольких минут, время за компьютером не идёт
idle = 10

# Показывать ребёнку таймер в правом верхнем углу экрана (on/off)
overlay = on

# Всё время за компьютером. Когда кончилось — выход из учётки.
[Компьютер]
weekday = 180
weekend = 240
hours = 08:00-21:00

# Время, пока на экране окно с YouTube (в любом браузере, на любом мониторе,
# в т. ч. в пол-экрана). Когда кончилось — вкладка/окно закрывается.
# В titles можно добавить и другие сайты через запятую, напр.: YouTube, VK Видео, Rutube, Twitch
[YouTube]
weekday = 60
weekend = 90
titles = YouTube

# Игра. Считается, пока запущена или открыта в браузере (облачный Roblox). Когда кончилось — закрывается.
[Roblox]
weekday = 60
weekend = 120
processes = RobloxPlayerBeta, RobloxPlayerLauncher, RobloxStudioBeta
# любой exe, у которого это слово есть в пути или в издателе
# (ловит переименованные копии, Bloxstrap и версию из Microsoft Store)
keyword = Roblox
# ... и окно браузера с Roblox (облачные now.gg и подобные)
titles = Roblox
", Encoding.UTF8);
        } else if (users.Count > 0) {
            Config cfg = Config.Load();
            cfg.Users = users;
            cfg.Save();
        }

        // The escaped quotes make sc.exe store the exe path in quotes followed by the "service"
        // argument, so a path with spaces still works.
        string exe = "\\\"" + Paths.InstalledExe + "\\\" service";
        // Creating the service must succeed or installation throws, while reconfiguring on update
        // ignores the exit code.
        if (!update) {
            if (Run("sc.exe", "create Binarnik binPath= \"" + exe +
                "\" start= auto DisplayName= \"Binarnik\"") != 0) {
                throw new Exception("не удалось создать службу, подробности в журнале " + Paths.Log);
            }
        } else {
            Run("sc.exe", "config Binarnik binPath= \"" + exe + "\" start= auto");
        }
        Run("sc.exe", "description Binarnik \"Родительский контроль: лимиты времени, YouTube, игры\"");
        // Упала — перезапускается сама.
        Run("sc.exe", "failure Binarnik reset= 86400 actions= restart/5000/restart/5000/restart/5000");
        RegisterSafeBoot(true);

        // The service is started last, after its registration and Safe Mode entries are in place.
        EnsureRunning();
        // A failed shortcut is only logged and does not fail the installation.
        try { CreateShortcut(); } catch (Exception e) { Logger.Write("Не создал ярлык: " + e.Message); }
        Logger.Write(update ? "Обновлено" : "Установлено");
    }

    // Владелец папки данных — Администраторы; права задаются явным списком
    // без наследования: полный доступ у Системы и Администраторов,
    // у Пользователей — только чтение.
    public static void FixPermissions() {
        // Does nothing until the data folder exists.
        if (!Directory.Exists(Paths.DataDir)) return;
        // S-1-5-32-544 is Administrators, and /T applies the owner to everything inside the
        // folder.
        Run("icacls.exe", "\"" + Paths.DataDir + "\" /setowner *S-1-5-32-544 /T /Q");
        // Inheritance is removed and replaced with an explicit list: S-1-5-18 (SYSTEM) and
        // Administrators get full control, S-1-5-32-545 (Users) read and execute. (OI)(CI) passes
        // these rights down to files and subfolders.
        Run("icacls.exe", "\"" + Paths.DataDir
            + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX /Q");
        // Вложенные файлы получают права папки.
        if (Directory.GetFileSystemEntries(Paths.DataDir).Length > 0)
            Run("icacls.exe", "\"" + Path.Combine(Paths.DataDir, "*") + "\" /reset /T /Q");
        Password.Lock();
    }

    // Служба запускается и в безопасном режиме.
    private static void RegisterSafeBoot(bool add) {
        // A key under SafeBoot\Minimal and under SafeBoot\Network with default value "Service"
        // lets Windows start the service in both Safe Mode variants.
        string[] layers = { "Minimal", "Network" };
        foreach (string layer in layers) {
            string key = "SYSTEM\\CurrentControlSet\\Control\\SafeBoot\\" + layer + "\\Binarnik";
            try {
                if (add) {
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue("", "Service");
                } else {
                    // DeleteSubKeyTree with false does not throw when the key is already gone.
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
                }
            } catch (Exception e) {
                // Each layer's failure is only logged, so installation and removal continue.
                Logger.Write("SafeBoot " + layer + ": " + e.Message);
            }
        }
    }

    // Запущенная копия отличается от установленной.
    public static bool IsOutdated() {
        string self = Process.GetCurrentProcess().MainModule.FileName;
        // A process started from the install path itself is never outdated.
        if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(Paths.InstalledExe), StringComparison.OrdinalIgnoreCase)) return false;
        // A missing installed exe counts as outdated, so the running copy gets installed.
        if (!File.Exists(Paths.InstalledExe)) return true;
        using (SHA256 sha = SHA256.Create()) {
            byte[] a, b;
            using (FileStream f = File.OpenRead(self)) a = sha.ComputeHash(f);
            using (FileStream f = File.OpenRead(Paths.InstalledExe)) b = sha.ComputeHash(f);
            // Compares the two SHA-256 hashes as Base64 text, so any byte difference between the
            // files counts as outdated.
            return Convert.ToBase64String(a) != Convert.ToBase64String(b);
        }
    }

    /// <summary>
    /// Stops everything first so the service can be deleted and the files are not held by running
    /// copies. Safe Mode keys go next, then the service, whose deletion must succeed. Shortcut and
    /// data are removed on a best-effort basis.
    /// </summary>
    public static void Uninstall() {
        StopEverything();
        RegisterSafeBoot(false);
        if (IsInstalled() && Run("sc.exe", "delete Binarnik") != 0) {
            throw new Exception("не удалось удалить службу");
        }
        try { File.Delete(Paths.Shortcut); } catch (Exception) { }
        try { Directory.Delete(Paths.DataDir, true); } catch (Exception) { }
        // Папку программы удаляет PowerShell после выхода этого процесса.
        ProcessStartInfo info = new ProcessStartInfo("powershell.exe",
            "-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id " +
            Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Start-Sleep 1; Remove-Item -Recurse -Force '" +
            Paths.InstallDir + "'\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() };
        Process.Start(info);
    }

    private static void CreateShortcut() {
        // Builds the Start menu shortcut through late-bound COM on WScript.Shell, pointing at the
        // installed exe with the "gui" argument.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object sc = shellType.InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[] { Paths.Shortcut });
        Type t = sc.GetType();
        t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { Paths.InstalledExe });
        t.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { "gui" });
        t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Настройки родительского контроля" });
        // Nothing is written to disk until Save is called.
        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }
}
}
