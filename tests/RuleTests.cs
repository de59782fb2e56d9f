using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Binarnik.Tests
{
    // The rules the jobs rest on: settings, limits, hours, usage, bonus, password, clock.
    public class RuleTests
    {
        /// <summary>
        /// Settings parsing: a bad line is logged and skipped, and the value read earlier stays in
        /// force, so idle stays 7 after "idle = abc".
        /// </summary>
        [Fact]
        public void ConfigLoadReadsGlobalKeysAndSectionsAndSkipsBadLines()
        {
            Host.Reset();
            // "нет" reads as false and "5,5" as 5.5. Process names lose ".exe" and are lowercased,
            // as are keyword and titles. The "idle = 99" under a section does not change the
            // global idle.
            File.WriteAllText(Paths.Config,
                "# comment\nusers = Petya, Masha\nidle = 7\nidle = abc\nwarn = 15, 3\noverlay = нет\nutc_offset = 5,5\n" +
                "[Игры]\nweekday = 30\nweekend = off\nprocesses = Game.EXE, Other.exe\nkeyword = RoBlox\ntitles = YouTube, VK Видео\nweekday = many\n" +
                "idle = 99\n", Encoding.UTF8);
            Config cfg = Config.Load();
            Assert.Equal(new[] { "Petya", "Masha" }, cfg.Users.ToArray());
            Assert.Equal(7, cfg.IdleMinutes);
            Assert.Equal(new[] { 15, 3 }, cfg.Warn.ToArray());
            Assert.False(cfg.Overlay);
            Assert.Equal(5.5, cfg.UtcOffset);
            Rule r = cfg.Rules.Single();
            Assert.Equal(30, r.Weekday);
            Assert.Equal(-1, r.Weekend);
            Assert.Equal(new[] { "game", "other" }, r.Processes.ToArray());
            Assert.Equal("roblox", r.Keyword);
            Assert.Equal(new[] { "youtube", "vk видео" }, r.Titles.ToArray());
            Assert.Contains("Не разобрал строку настроек: idle = abc", Host.Log);
            Assert.Contains("Не разобрал строку настроек: weekday = many", Host.Log);
            Assert.True(cfg.IsTarget("masha"));
            // Account names match in any case but whole, not by prefix.
            Assert.False(cfg.IsTarget("mash"));
        }

        [Fact]
        public void ConfigSaveThenLoadKeepsEverything()
        {
            Host.Reset();
            var cfg = new Config { Users = new List<string> { "Petya" }, IdleMinutes = 4, Overlay = false, UtcOffset = 2.5, Warn = new List<int> { 7 } };
            var night = new Rule { Name = "Ночь", Weekday = 0, Titles = new List<string> { "twitch" } };
            night.SetHours("22:00-06:00");
            cfg.Rules.Add(night);
            cfg.Rules.Add(new Rule { Name = "Игры", Weekend = 120, Processes = new List<string> { "game" }, Keyword = "roblox" });
            // Saving twice over an existing file must give the same content back, not a doubled
            // one.
            cfg.Save();
            cfg.Save();
            Config back = Config.Load();
            Assert.Equal(new[] { "Petya" }, back.Users.ToArray());
            Assert.Equal(new[] { 4.0, 2.5, 7.0 }, new[] { back.IdleMinutes, back.UtcOffset, back.Warn.Single() });
            Assert.False(back.Overlay);
            // Rules are compared through a text of every field, hours included.
            Func<Rule, string> text = r => string.Join("|", r.Name, r.Weekday, r.Weekend, r.HoursText(), string.Join(",", r.Titles), string.Join(",", r.Processes), r.Keyword);
            Assert.Equal(cfg.Rules.Select(text), back.Rules.Select(text));
        }

        [Fact]
        public void MinutesAndTimesStayInTheirRanges()
        {
            // "off" in any case, with spaces, or an empty value means no limit (-1). A limit runs
            // from 0 to 1440, the minutes of one day.
            Assert.Equal(-1, Config.Minutes(" Off "));
            Assert.Equal(-1, Config.Minutes(""));
            Assert.Equal(0, Config.Minutes("0"));
            Assert.Equal(1440, Config.Minutes("1440"));
            Assert.Throws<FormatException>(() => Config.Minutes("1441"));
            Assert.Throws<FormatException>(() => Config.Minutes("-5"));
            // A bare hour counts whole hours: 8 gives 480. "08:30" gives 8×60+30 = 510.
            Assert.Equal(480, Config.ParseTime("8"));
            Assert.Equal(510, Config.ParseTime("08:30"));
            Assert.Throws<FormatException>(() => Config.ParseTime("08:60"));
        }

        [Fact]
        public void FindRuleTakesTheExactNameBeforeAPrefix()
        {
            var cfg = new Config();
            cfg.Rules.Add(new Rule { Name = "YouTube Kids" });
            cfg.Rules.Add(new Rule { Name = "YouTube" });
            // An exact name in any case wins even when a prefix match stands earlier in the list.
            // A prefix alone takes the first rule in list order.
            Assert.Equal("YouTube", cfg.FindRule("YOUTUBE").Name);
            Assert.Equal("YouTube Kids", cfg.FindRule("you").Name);
            Assert.Null(cfg.FindRule("roblox"));
        }

        [Fact]
        public void HoursWrapPastMidnightAndEqualEndsAllowNothing()
        {
            var r = new Rule();
            // Em and en dashes both separate the ends, and spaces are trimmed. A window whose end
            // is before its start runs past midnight.
            r.SetHours(" 22:00 — 06:00 ");
            Assert.True(r.InHours(new DateTime(2026, 1, 1, 23, 30, 0)));
            Assert.True(r.InHours(new DateTime(2026, 1, 1, 5, 59, 0)));
            Assert.False(r.InHours(new DateTime(2026, 1, 1, 7, 0, 0)));
            r.SetHours("08:00–21:00");
            Assert.Equal(480, r.HoursFrom);
            // The end minute itself is outside the window.
            Assert.False(r.InHours(new DateTime(2026, 1, 1, 21, 0, 0)));
            r.SetHours("10:00-10:00");
            // Equal ends give an empty window, not a whole day.
            Assert.False(r.InHours(new DateTime(2026, 1, 1, 10, 0, 0)));
            r.SetHours("");
            Assert.False(r.HasHours);
            // With no window every time is allowed.
            Assert.True(r.InHours(new DateTime(2026, 1, 1, 0, 0, 0)));
            Assert.Throws<FormatException>(() => r.SetHours("8-9-10"));
            Assert.Throws<FormatException>(() => r.SetHours("25:00-10:00"));
            // A rejected value sets no window.
            Assert.False(r.HasHours);
        }

        [Fact]
        public void WeekendDaysTakeTheWeekendLimitAndTitlesMatchIgnoringCase()
        {
            var r = new Rule { Weekday = 60, Weekend = 120, Titles = new List<string> { "youtube" } };
            // 12 and 13 December 2026 are Saturday and Sunday, and the 14th is Monday.
            Assert.Equal(120, r.Limit(new DateTime(2026, 12, 12)));
            Assert.Equal(120, r.Limit(new DateTime(2026, 12, 13)));
            Assert.Equal(60, r.Limit(new DateTime(2026, 12, 14)));
            // Titles match as substrings in any case. A null title matches nothing.
            Assert.True(r.TitleMatches("Котики - YouTube — Mozilla Firefox"));
            Assert.False(r.TitleMatches("Roblox"));
            Assert.False(r.TitleMatches(null));
        }

        [Fact]
        public void StateKeepsTheLastFourteenDaysAndStopsAtABadNumber()
        {
            Host.Reset();
            var st = new State();
            // Sixteen days go in and only the last fourteen, 3 to 16, come back. Day 3 holds
            // 3×60.4 = 181.2 and reads back as 181. Day 16 adds up to 966.4+100 = 1066.4.
            for (int d = 1; d <= 16; d++) st.Add(string.Format("2026-11-{0:00}", d), "youtube", d * 60.4);
            st.Add("2026-11-16", "youtube", 100);
            st.Save("Petya");
            // The saved file is found whatever the case of the user name.
            State back = State.Load("petya");
            Assert.Equal(0, back.Get("2026-11-02", "youtube"));
            Assert.Equal(181, back.Get("2026-11-03", "youtube"));
            Assert.Equal(1066, back.Get("2026-11-16", "youtube"));

            File.WriteAllText(Paths.State("Masha"), "2026-11-01\ta\t10\nnoise\n2026-11-01\tb\tlots\n2026-11-01\tc\t5\n");
            back = State.Load("Masha");
            Assert.Equal(10, back.Get("2026-11-01", "a"));
            // Reading stops at a bad line. Rows before it are kept, and row "c" after it reads as
            // 0.
            Assert.Equal(0, back.Get("2026-11-01", "c"));
        }

        [Fact]
        public void BonusSumsTheDayAndRuleAndAddingDropsOtherDays()
        {
            Host.Reset();
            File.WriteAllText(Paths.Bonus, "2026-11-01\tyoutube\t30\n2026-11-02\tyoutube\t15\n");
            // Adding a bonus drops rows of other days. Bonuses for the same day and rule add up:
            // 15+20 = 35. A negative bonus is kept.
            State.AddBonus("2026-11-02", "youtube", 20);
            State.AddBonus("2026-11-02", "roblox", -10);
            Assert.Equal(35, State.BonusFor("2026-11-02", "youtube"));
            Assert.Equal(-10, State.BonusFor("2026-11-02", "roblox"));
            Assert.Equal(0, State.BonusFor("2026-11-01", "youtube"));
        }

        [Fact]
        public void PasswordChecksOnlyTheSetOne()
        {
            Host.Reset();
            Assert.False(Password.IsSet);
            Password.Set("секрет123");
            Assert.True(Password.Check("секрет123"));
            Assert.False(Password.Check("секрет124"));
            File.WriteAllText(Paths.Password, "not a hash");
            // A stored value that is not a hash fails the check instead of throwing.
            Assert.False(Password.Check("секрет123"));
        }

        [Fact]
        public void ClockSetForwardIsHeldBackUntilResume()
        {
            var clock = new ClockGuard();
            var logged = new List<string>();
            clock.NowUtc(0, logged.Add);
            // The first call only sets the base, so this one returns system time.
            DateTime first = clock.NowUtc(5, logged.Add);
            Assert.True(Math.Abs((first - DateTime.UtcNow).TotalSeconds) < 5);

            // the system clock is three hours ahead of the guarded one
            DateTime behind = DateTime.UtcNow.AddHours(-3);
            Host.SetField(clock, "virt", behind);
            // While the system clock runs ahead, guarded time moves only by the step given, 5
            // seconds per call. The jump is logged once, not on every call.
            Assert.Equal(behind.AddSeconds(5), clock.NowUtc(5, logged.Add));
            Assert.Equal(behind.AddSeconds(10), clock.NowUtc(5, logged.Add));
            Assert.Single(logged);

            // After resume the system time is taken again, however far it moved.
            clock.OnResume();
            Assert.True(clock.NowUtc(5, logged.Add) > DateTime.UtcNow.AddMinutes(-1));

            // a small gap is the clock's own drift: taken
            Host.SetField(clock, "virt", DateTime.UtcNow.AddSeconds(-200));
            Assert.True(clock.NowUtc(5, logged.Add) > DateTime.UtcNow.AddMinutes(-1));
            Assert.Single(logged);
        }

        [Fact]
        public void UsageTextShowsLimitBonusAndWhatIsLeft()
        {
            Host.Reset();
            var cfg = new Config();
            string day = cfg.Now().ToString("yyyy-MM-dd");
            // Usage is stored in seconds: 4200 s = 70 min. The state file name is lowercase while
            // the user is passed as "Petya".
            File.WriteAllText(Paths.State("petya"), day + "\tyoutube\t4200\n");
            var youTube = new Rule { Name = "YouTube" };
            Assert.Equal("70 мин, без лимита", Usage.Text(cfg, youTube, "Petya", true));
            youTube.Weekday = youTube.Weekend = 60;
            // What is left never goes below 0.
            Assert.Equal("70 из 60 мин, осталось 0", Usage.Text(cfg, youTube, "Petya", true));
            State.AddBonus(day, "youtube", 30);
            youTube.SetHours("08:00-21:00");
            // The bonus raises the limit: 60+30 = 90, and 90-70 = 20 is left.
            Assert.Equal("70 из 90 мин, осталось 20 (бонус +30), можно 08:00-21:00", Usage.Text(cfg, youTube, "Petya", true));
            State.AddBonus(day, "youtube", -150);
            // Bonuses add up to 30-150 = -120, and a limit of 60-120 = -60 is shown as 0. With the
            // last argument false the hours are left out.
            Assert.Equal("70 из 0 мин, осталось 0 (бонус -120)", Usage.Text(cfg, youTube, "Petya", false));
        }
    }
}
