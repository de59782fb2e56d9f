using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Binarnik.Tests
{
    // The agent in the child's session, run as `binarnik test` runs it.
    public class AgentTests
    {
        [Fact]
        public void AgentCountsTitleTimeWarnsAndClosesTheWindowAtTheLimit()
        {
            Host.Reset();
            Host.WriteConfig("[YouTube]\nweekday = 1\nweekend = 1\ntitles = YouTube\n");
            // A state line is date, rule key, seconds used. With 50 s of a 1-minute limit used,
            // the agent should warn at 1 minute left and close the window soon after.
            File.WriteAllText(Paths.State(Host.User), Host.Today + "\tyoutube\t50\n");
            var closed = Host.ShowForm("Котики — YouTube");
            Agent agent;
            var thread = Host.StartAgent(out agent);
            try
            {
                Assert.True(closed.WaitOne(90000), "the YouTube window stays open");
                // The full minute is counted before the window is closed.
                Assert.True(State.Load(Host.User).Get(Host.Today, "youtube") >= 60);
                Assert.Contains("предупреждение: YouTube — осталось 1 мин", Host.Log);
                Assert.Contains("закрыт YouTube", Host.Log);
            }
            finally { Host.Stop(agent, thread); }
        }

        [Fact]
        public void OverlayShowsTheAgentsRowsAndHidesWhenTurnedOff()
        {
            Host.Reset();
            string rules = "[YouTube]\nweekday = 60\nweekend = 60\ntitles = YouTube\n[Ночь]\nweekday = off\nweekend = off\nhours = 00:00-00:00\ntitles = nothing-open\n";
            Host.WriteConfig(rules);
            // 1500 s used of 60 minutes leaves 2100 s, shown as 35 minutes.
            File.WriteAllText(Paths.State(Host.User), Host.Today + "\tyoutube\t1500\n");
            Agent agent;
            var thread = Host.StartAgent(out agent);
            Overlay overlay = Host.Field<Overlay>(agent, "overlay");
            try
            {
                Assert.True(Host.WaitFor(() => overlay.Visible, 30));
                string lines = (string)overlay.Invoke((Func<string>)(() => Host.Texts(overlay)));
                Assert.Contains("YouTube: осталось 35 из 60 мин", lines);
                Assert.Contains("Ночь — сейчас нельзя", lines);

                System.Threading.Thread.Sleep(1100);
                Host.WriteConfig("overlay = off\n" + rules);
                Assert.True(Host.WaitFor(() => !overlay.Visible, 30));
            }
            finally { Host.Stop(agent, thread); }
        }

        [Fact]
        public void CtrlAltPAddsTimeWithTheProgramPassword()
        {
            Host.Reset();
            Host.WriteConfig("[YouTube]\nweekday = 1\nweekend = 1\ntitles = YouTube\n");
            // The limit is used up, so the added 30 minutes (the dialog's default) give "30 из
            // 31".
            File.WriteAllText(Paths.State(Host.User), Host.Today + "\tyoutube\t60\n");
            Password.Set("secret1");
            Agent agent;
            var thread = Host.StartAgent(out agent);
            Overlay overlay = Host.Field<Overlay>(agent, "overlay");
            try
            {
                Assert.True(Host.WaitFor(() => overlay.Visible, 30));
                // A real key press through the X display, so the RegisterHotKey path itself is
                // exercised.
                Process.Start("xdotool", "key ctrl+alt+p").WaitForExit();
                Assert.True(Host.WaitFor(() => Host.Field<ExtendDialog>(agent, "extendDialog") != null, 30), "Ctrl+Alt+P opened nothing");
                ExtendDialog dialog = Host.Field<ExtendDialog>(agent, "extendDialog");
                Func<string, string> submit = password => (string)dialog.Invoke((Func<string>)(() =>
                {
                    TextBox box = FindPasswordBox(dialog);
                    box.Text = password;
                    ((Button)dialog.AcceptButton).PerformClick();
                    // A successful add closes and disposes the dialog, so null means success;
                    // otherwise the texts hold the error.
                    return dialog.IsDisposed ? null : Host.Texts(dialog);
                }));

                Assert.Contains("Неверный пароль. Осталось попыток: 2.", submit("wrong"));
                Assert.Equal(0, State.BonusFor(Host.Today, "youtube"));
                Assert.Null(submit("secret1"));
                Assert.Equal(30, State.BonusFor(Host.Today, "youtube"));
                Assert.Contains("YouTube: осталось 30 из 31 мин", (string)overlay.Invoke((Func<string>)(() => Host.Texts(overlay))));
            }
            finally { Host.Stop(agent, thread); }
        }

        /// <summary>
        /// The box is private, so it is found as the only control that hides its characters.
        /// </summary>
        static TextBox FindPasswordBox(Control c)
        {
            var box = c as TextBox;
            if (box != null && box.UseSystemPasswordChar) return box;
            foreach (Control child in c.Controls) if ((box = FindPasswordBox(child)) != null) return box;
            return null;
        }

        // --- the rules under the agent

        static int Warnings(string rule) { return Regex.Matches(Host.Log, "предупреждение: " + rule).Count; }

        [Fact]
        public void WarningsFireOncePerThresholdAndReArmAfterABonusOrANewDay()
        {
            Host.Reset();
            Host.WriteConfig("[Компьютер]\nweekday = 30\nweekend = 30\n");
            File.WriteAllText(Paths.State(Host.User), Host.Today + "\tкомпьютер\t1200\n");
            var agent = new Agent();
            // A tick of 0 s adds no time. 1200 s of 30 minutes leaves exactly 10 minutes, so it
            // warns once, and the next tick must not repeat it.
            Host.Call(agent, "Tick", 0.0);
            Assert.Equal(1, Warnings("Компьютер — осталось 10 мин"));
            Host.Call(agent, "Tick", 0.0);
            Assert.Equal(1, Warnings("Компьютер"));

            // The bonus makes it 40 minutes left, so no new warning.
            State.AddBonus(Host.Today, "компьютер", 30);
            Host.Call(agent, "Tick", 0.0);
            Assert.Equal(1, Warnings("Компьютер"));
            // 3000 s used of 60 minutes leaves 10 again. The warning was re-armed by the bonus, so
            // it fires a second time.
            Host.Field<State>(agent, "state").Add(Host.Today, "компьютер", 1800);
            Host.Call(agent, "Tick", 0.0);
            Assert.Equal(2, Warnings("Компьютер — осталось 10 мин"));

            // A changed day re-arms the warning even though the usage stays the same.
            Host.SetField(agent, "lastDay", "2000-01-01");
            Host.Call(agent, "Tick", 0.0);
            Assert.Equal(3, Warnings("Компьютер — осталось 10 мин"));
        }

        [Fact]
        public void OutsideTheHoursARuleFailsEvenWithoutALimit()
        {
            Host.Reset();
            var agent = new Agent();
            DateTime noon = new DateTime(2026, 12, 14, 12, 0, 0);
            var rule = new Rule { Name = "Игры", Processes = new List<string> { "game" } };
            // Check returns true when the rule is broken. A rule with no limit and no hours never
            // is, and noon lies outside 18:00-20:00.
            Assert.False((bool)Host.Call(agent, "Check", rule, noon, "2026-12-14", 5.0));
            rule.SetHours("18:00-20:00");
            Assert.True((bool)Host.Call(agent, "Check", rule, noon, "2026-12-14", 5.0));
            rule.Weekday = 60;
            rule.SetHours("");
            Assert.False((bool)Host.Call(agent, "Check", rule, noon, "2026-12-14", 5.0));
            // Three calls each passed 5 s but the state holds 5, so not every Check call counts
            // the time.
            Assert.Equal(5, Host.Field<State>(agent, "state").Get("2026-12-14", "игры"));
        }

        [Fact]
        public void WrongPasswordsLockCtrlAltPForLongerEachTime()
        {
            Host.Reset();
            Host.WriteConfig("[YouTube]\nweekday = 60\nweekend = 60\ntitles = YouTube\n");
            var agent = new Agent();
            var rule = Config.Load().Rules[0];
            Func<string, string> extend = password => (string)Host.Call(agent, "TryExtend", password, rule, 15);
            Assert.Equal("Пароль программы не задан — добавьте время в настройках.", extend("secret1"));

            Password.Set("secret1");
            foreach (string[] expected in new[] { new[] { "10 мин", "10 мин" }, new[] { "1 ч", "60 мин" }, new[] { "24 ч", "24 ч" } })
            {
                // Three wrong tries lock the window. Each lockout is longer: 10 min, then 1 h,
                // then 24 h. The second string is how the remaining wait is shown.
                Assert.Equal("Неверный пароль. Осталось попыток: 2.", extend("a"));
                Assert.Equal("Неверный пароль. Осталось попыток: 1.", extend("b"));
                Assert.Equal("Неверный пароль. Окно заблокировано на " + expected[0] + ".", extend("c"));
                Assert.Equal("Слишком много неверных попыток. Подождите " + expected[1] + ".", extend("secret1"));
                // the lockout is over, its level stays
                string[] lockout = File.ReadAllText(Paths.Lockout).Split(' ');
                File.WriteAllText(Paths.Lockout, lockout[0] + " " + DateTime.UtcNow.AddSeconds(-1).Ticks + " " + lockout[2]);
            }
            // After the last lockout ends, the right password succeeds and deletes the lockout
            // file, its level included.
            Assert.Null(extend("secret1"));
            Assert.False(File.Exists(Paths.Lockout));
            Assert.Equal(15, State.BonusFor(Host.Today, "youtube"));
        }

        [Fact]
        public void PluralGivesTheRussianForms()
        {
            Func<int, string> plural = n => (string)Host.Call(typeof(Agent), "Plural", n);
            // Russian forms: 21 takes the singular, 11 to 14 the plural genitive, and 2 to 4
            // "минуты".
            Assert.Equal("минута", plural(21));
            Assert.Equal("минут", plural(11));
            Assert.Equal("минуты", plural(3));
            Assert.Equal("минут", plural(12));
            Assert.Equal("минут", plural(5));
        }

        [Fact]
        public void OverlayRowSignatureCountsWholeMinutes()
        {
            Func<double, string> signature = left => new OverlayRow { Name = "YouTube", Left = left, Limit = 3600 }.Signature();
            // Whole minutes are cut down here: 61 s and 119 s both make 1, and 120 s makes 2.
            Assert.Equal(signature(61), signature(119));
            Assert.NotEqual(signature(119), signature(120));
        }
    }
}
