using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Xunit;

namespace Binarnik.Tests
{
    // The commands through the start command (stubs/binarnik), as a user types them.
    public class CommandTests
    {
        const string YouTube = "[YouTube]\nweekday = 60\nweekend = 60\ntitles = YouTube\n";

        [Fact]
        public void HelpListsTheCommandsAndAnUnknownCommandFails()
        {
            string output;
            // help exits with 0. An unknown command exits with 1 and prints the usage, with the
            // bonus example.
            Assert.Equal(0, Host.Run("help", out output));
            Assert.Contains("binarnik install Имя", output);
            Assert.Equal(1, Host.Run("nonsense", out output));
            Assert.Contains("binarnik bonus 30 youtube", output);
        }

        [Fact]
        public void StatusShowsTodaysUsage()
        {
            Host.Reset();
            Host.WriteConfig(YouTube);
            File.WriteAllText(Paths.State(Host.User), Host.Today + "\tyoutube\t600\n");
            State.AddBonus(Host.Today, "youtube", 15);
            string output;
            Assert.Equal(0, Host.Run("status", out output));
            Assert.Contains("Служба: не установлена", output);
            Assert.Contains("Сегодня: " + Host.Today, output);
            Assert.Contains(Host.User + ":", output);
            // 600 s is 10 minutes. 60 + 15 bonus gives 75, so 65 are left. The spacing is part of
            // the expected text.
            Assert.Contains("YouTube     10 из 75 мин, осталось 65 (бонус +15)", output);
        }

        [Fact]
        public void BonusAddsMinutesForTodayWithThePassword()
        {
            Host.Reset();
            Host.WriteConfig(YouTube + "[Roblox]\nweekday = 60\nprocesses = RobloxPlayerBeta\n");
            Password.Set("secret1");
            string output;
            // A non-numeric amount fails before any password prompt, so no answer is given.
            Assert.Equal(1, Host.Run("bonus lots youtube", out output));
            Assert.Contains("Пример: binarnik bonus 30 youtube", output);
            // "you" is enough to pick the YouTube rule. A wrong password adds nothing.
            Assert.Equal(1, Host.Run("bonus 30 you", out output, "wrong-password"));
            Assert.Contains("Неверный пароль.", output);
            Assert.Equal(0, State.BonusFor(Host.Today, "youtube"));

            Assert.Equal(0, Host.Run("bonus 30 you", out output, "secret1"));
            Assert.Contains("YouTube: бонус на сегодня +30 мин.", output);
            // Nothing is used yet, so 60 + 30 minutes are left.
            Assert.Contains("осталось 90 (бонус +30)", output);
            Assert.Equal(30, State.BonusFor(Host.Today, "youtube"));
        }

        [Fact]
        public void ConfigOpensTheSettingsFileInNotepad()
        {
            Host.Reset();
            Host.WriteConfig(YouTube);
            Password.Set("secret1");
            string output;
            Assert.Equal(0, Host.Run("config", out output, "secret1"));
            Native.Win notepad = new Native.Win();
            // notepad.exe comes from stubs/bin on PATH. Its window is closed afterwards so it does
            // not outlive the test.
            Assert.True(Host.WaitFor(() => Native.VisibleWindows(0).Exists(w => { notepad = w; return w.Title.Contains("config.ini"); }), 30));
            Native.PostMessage(notepad.Handle, Native.WM_CLOSE, System.IntPtr.Zero, System.IntPtr.Zero);
        }

        [Fact]
        public void InstallRefusesAnUnknownAccountAndInstallsAKnownOne()
        {
            Host.Reset();
            string output;
            // An unknown account fails before anything is written, so no config.ini appears.
            Assert.Equal(1, Host.Run("install nosuchchild", out output));
            Assert.Contains("Учётной записи «nosuchchild» на этом компьютере нет", output);
            Assert.False(File.Exists(Paths.Config));

            // Two answers: the new program password and its repetition.
            Assert.Equal(0, Host.Run("install " + Host.User, out output, "secret1", "secret1"));
            Assert.Contains("Служба: работает", output);
            Assert.True(File.Exists(Path.Combine(Host.InstallDir, "binarnik.exe")));
            Assert.Equal(new[] { Host.User }, Config.Load().Users.ToArray());
            Assert.True(Password.Check("secret1"));
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController("Binarnik").Status);
            // Stops the installed service so later tests start without it.
            Host.Reset();
        }

        [Fact]
        public void UninstallRemovesServiceDataAndInstallFolder()
        {
            Host.Reset();
            Host.Install();
            string output;
            Assert.Equal(0, Host.Run("uninstall", out output, "secret1"));
            Assert.Contains("Программа удалена.", output);
            Assert.False(Setup.IsInstalled());
            // the service was stopped, not only forgotten
            Assert.False(File.Exists(Path.Combine(ServiceController.Folder, "Binarnik.pid")));
            Assert.False(Directory.Exists(Paths.DataDir));
            // The install folder goes away after the command has exited, so it is polled.
            Assert.True(Host.WaitFor(() => !Directory.Exists(Host.InstallDir), 30));
        }

        [Fact]
        public void SelfUpdateReinstallsKeepingTheAccounts()
        {
            Host.Reset();
            Host.Install();
            string output;
            Assert.Equal(0, Host.Run("selfupdate", out output));
            Assert.Contains("Обновление: установлена версия " + Updater.Current, Host.Log);
            Assert.Equal(new[] { Host.User }, Config.Load().Users.ToArray());
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController("Binarnik").Status);
            Host.Reset();
        }

        [Fact]
        public void ServiceRunsUntilTheServiceManagerStopsIt()
        {
            Host.Reset();
            Host.WriteConfig(YouTube);
            // Started directly rather than through ServiceController.Start, so the service mode
            // runs as a child of the test.
            var info = new ProcessStartInfo(Path.Combine(Host.Root, "stubs/binarnik"), "service")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process service = Process.Start(info))
            {
                Assert.True(Host.WaitFor(() => Host.Log.Contains("Служба запущена"), 30));
                // Stop only writes the request file, which the running service polls for.
                new ServiceController("Binarnik").Stop();
                Assert.True(service.WaitForExit(30000));
                Assert.Contains("Служба остановлена", Host.Log);
            }
        }
    }
}
