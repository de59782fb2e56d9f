using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Binarnik
{
    // Выполняется в сессии пользователя и следит за его играми и окнами
    internal class Agent
    {
        const int TickMs = 5000;
        const int LogoffGraceSeconds = 60; // за это время можно сохранить игру
        /// <summary>
        /// Escalation per lockout: 10 min, then 60, then 1440. Later lockouts stay at 1440 because
        /// the index is capped at the last entry.
        /// </summary>
        static readonly int[] LockoutMinutes = { 10, 60, 1440 };  // 10 мин → час → сутки
        const int MaxFailures = 3;
        const int TabStrikesMax = 2; // сколько тиков подряд закрываем вкладку, дальше окно целиком

        readonly string user;
        readonly int session = Process.GetCurrentProcess().SessionId;
        readonly HashSet<string> ticking = new HashSet<string>();
        Config cfg = new Config();
        DateTime cfgStamp = DateTime.MinValue;
        Dictionary<string, HashSet<int>> warned = new Dictionary<string, HashSet<int>>();
        Overlay overlay;
        State state;
        bool dirty;
        DateTime logoffAt = DateTime.MaxValue;
        Dictionary<string, DateTime> lastMsg = new Dictionary<string, DateTime>();
        int tabStrikes;
        string lastTitle;
        string lastDay;
        Dictionary<string, string> companyCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        DateTime pausedAt = DateTime.MinValue;   // когда экран залочился или учётка перестала быть активной
        readonly ClockGuard clock = new ClockGuard();
        ExtendDialog extendDialog;

        public Agent()
        {
            user = Native.SessionUser(session) ?? Environment.UserName;
            state = State.Load(user);
        }

        public void Run()
        {
            Log("агент запущен в сессии " + session);
            Overlay.Init();
            overlay = new Overlay();
            overlay.Hotkey += delegate { OpenExtendDialog(); };   // Ctrl+Alt+P
            if (!overlay.RegisterHotkey()) Log("не удалось занять Ctrl+Alt+P — его использует другая программа");
            SystemEvents.PowerModeChanged += delegate(object s, PowerModeChangedEventArgs e)
            {
                if (e.Mode == PowerModes.Resume) clock.OnResume();
            };
            Stopwatch sw = Stopwatch.StartNew();
            var timer = new System.Windows.Forms.Timer { Interval = TickMs };
            EventHandler tick = delegate
            {
                double elapsed = sw.Elapsed.TotalSeconds;
                sw.Restart();
                // A stall or sleep longer than 15 s is charged as one 5-second tick, not the whole
                // gap.
                if (elapsed > 15) elapsed = TickMs / 1000.0; // лаг или сон — не более одного тика
                try { Tick(elapsed); }
                catch (Exception e) { Log("ошибка: " + e); }
            };
            timer.Tick += tick;
            // Run one tick at once so limits and the overlay don't wait the first 5 s.
            tick(null, EventArgs.Empty);
            timer.Start();
            // A message loop with no form. The Forms timer and the hotkey both need it.
            Application.Run();
        }

        // === Ctrl+Alt+P: добавить время, с паролем ===

        void OpenExtendDialog()
        {
            // уже открыто — выводим вперёд
            if (extendDialog != null && !extendDialog.IsDisposed) { extendDialog.Activate(); return; }

            DateTime now = cfg.Now();
            string day = now.ToString("yyyy-MM-dd");
            var rules = new List<Rule>();
            // pre is the index of the first rule already used up, so the dialog opens on it. It
            // falls back to 0 when none is.
            int pre = -1;
            foreach (Rule r in cfg.Rules)
            {
                int limit = r.Limit(now);
                // Rules with no limit (negative) are not offered in the dialog.
                if (limit < 0) continue;
                // Spent time is in seconds and the limit in minutes. Limit 60 with bonus 30 gives
                // 5400 s.
                if (pre < 0 && state.Get(day, r.Key) >= Math.Max(0, limit + State.BonusFor(day, r.Key)) * 60)
                    pre = rules.Count;
                rules.Add(r);
            }
            if (rules.Count == 0) return;
            Log("открыто окно «Добавить время» (Ctrl+Alt+P)");
            extendDialog = new ExtendDialog(rules, Math.Max(0, pre), TryExtend);
            extendDialog.Show();
            extendDialog.Activate();
        }

        string TryExtend(string password, Rule rule, int minutes)
        {
            // Lockout file format: "failures ticks level". A missing or unreadable file leaves all
            // zeros, meaning no lockout. The level field is optional.
            int failures = 0; int level = 0; DateTime lockout = DateTime.MinValue;
            try
            {
                string[] parts = File.ReadAllText(Paths.Lockout).Trim().Split(' ');
                failures = int.Parse(parts[0]);
                lockout = new DateTime(long.Parse(parts[1]), DateTimeKind.Utc);
                if (parts.Length > 2) level = int.Parse(parts[2]);
            }
            catch (Exception) { }

            if (lockout > DateTime.UtcNow)
            {
                TimeSpan left = lockout - DateTime.UtcNow;
                // 90 minutes or more is shown in hours, rounded up: 100 min shows "2 ч". Shorter
                // waits show minutes, rounded up.
                string again = left.TotalMinutes >= 90 ? (Math.Ceiling(left.TotalHours)) + " ч" : ((int)Math.Ceiling(left.TotalMinutes)) + " мин";
                return "Слишком много неверных попыток. Подождите " + again + ".";
            }
            if (!Password.IsSet) return "Пароль программы не задан — добавьте время в настройках.";
            if (!Password.Check(password))
            {
                System.Threading.Thread.Sleep(1000); // не даём перебирать пароль в лоб
                failures++;
                Log("Ctrl+Alt+P: неверный пароль (" + failures + " из " + MaxFailures + ")");
                string message;
                if (failures >= MaxFailures)
                {
                    // After 3 wrong tries the counter restarts at 0 and the level rises. Only a
                    // correct password, which deletes the file, resets the level.
                    int lockMinutes = LockoutMinutes[Math.Min(level, LockoutMinutes.Length - 1)];
                    lockout = DateTime.UtcNow.AddMinutes(lockMinutes);
                    failures = 0;
                    level++;
                    message = "Неверный пароль. Окно заблокировано на " +
                        (lockMinutes >= 60 ? (lockMinutes / 60) + " ч" : lockMinutes + " мин") + ".";
                    Log("Ctrl+Alt+P: блокировка на " + lockMinutes + " мин");
                }
                else message = "Неверный пароль. Осталось попыток: " + (MaxFailures - failures) + ".";
                // If the write fails, the failure count is not kept.
                try { File.WriteAllText(Paths.Lockout, failures + " " + lockout.Ticks + " " + level); } catch (Exception) { }
                return message;
            }
            try { File.Delete(Paths.Lockout); } catch (Exception) { }
            // The day is computed again here, after the one-second delay that follows a wrong
            // password.
            DateTime now = cfg.Now();
            string day = now.ToString("yyyy-MM-dd");
            try { State.AddBonus(day, rule.Key, minutes); }
            catch (Exception e) { return "Не удалось добавить время: " + e.Message; }
            Log("Ctrl+Alt+P: добавлено " + minutes + " мин — " + rule.Name);
            // Let the next limit message show at once instead of waiting out the 60-second
            // throttle.
            lastMsg.Remove(rule.Key);
            // elapsed 0 refreshes state and overlay without charging time.
            Tick(0); // оверлей и состояние сразу с новым лимитом
            return null;
        }

        void Tick(double elapsed)
        {
            ReloadConfig();
            // The service also skips non-target users, so this agent is not started again.
            if (!cfg.IsTarget(user))
            {
                Log("учётка больше не ограничивается — агент завершён");
                Environment.Exit(0);
            }
            // The day comes from the guarded clock plus the configured offset. Setting the system
            // clock forward does not start a new day.
            DateTime now = clock.NowUtc(elapsed, Log).AddHours(cfg.UtcOffset);
            string day = now.ToString("yyyy-MM-dd");
            if (day != lastDay)
            {
                lastDay = day;
                // A new day re-arms all warning thresholds.
                warned.Clear();
            }
            // A locked screen or a non-default input desktop counts as inactive. No time is
            // charged and nothing is closed.
            bool active = Native.SessionActive(session) && Native.InputDesktopIsDefault();
            if (!active && pausedAt == DateTime.MinValue) pausedAt = DateTime.UtcNow;
            if (active && pausedAt != DateTime.MinValue)
            {
                int paused = (int)(DateTime.UtcNow - pausedAt).TotalMinutes;
                // Pauses under a minute are not logged.
                if (paused >= 1) Log("перерыв " + paused + " мин (экран был заблокирован, время не шло)");
                pausedAt = DateTime.MinValue;
            }

            IntPtr fg = active ? Native.GetForegroundWindow() : IntPtr.Zero;
            string title = Native.WindowTitle(fg);
            if (Logger.ToConsole && title != lastTitle) Log("активное окно: «" + title + "»");
            lastTitle = title;
            bool blocked = false, force = false, tabClosed = false;
            ticking.Clear();
            HashSet<IntPtr> closed = new HashSet<IntPtr>(); // окна, закрытые в этот тик
            List<Native.Win> windows = active ? Native.VisibleWindows(session) : new List<Native.Win>();

            // Игры и сайты: время идёт, пока сессия активна; сверх лимита или вне часов — закрываем
            foreach (Rule r in cfg.Rules)
            {
                if (r.IsComputer) continue;
                List<Process> games = r.HasProcesses ? FindGames(r) : null;
                List<Native.Win> found = null;
                if (r.HasTitles)
                {
                    found = new List<Native.Win>();
                    foreach (Native.Win w in windows) if (r.TitleMatches(w.Title)) found.Add(w);
                }
                if ((games != null && games.Count > 0) || (found != null && found.Count > 0))
                {
                    // An open limited game or site keeps computer time counting even without input
                    // (see the idle check below).
                    if (active) blocked = true;
                    // While inactive the rule is still checked with zero elapsed, so it can warn
                    // but not charge time.
                    if (Check(r, now, day, active ? elapsed : 0))
                    {
                        if (active)
                        {
                            if (games != null && games.Count > 0) KillGames(r, games);
                            if (found != null && found.Count > 0) { CloseWindows(r, found, fg, closed); tabClosed = true; }
                        }
                    }
                }
                // Every process object is disposed, killed or not.
                if (games != null) foreach (Process p in games) p.Dispose();
            }
            // Only consecutive ticks that closed a tab count toward closing whole windows, once per
            // tick however many rules matched.
            if (!tabClosed) tabStrikes = 0; else tabStrikes++;

            foreach (Rule r in cfg.Rules)
            {
                if (!r.IsComputer) continue;
                if (active)
                {
                    // Computer time counts only with input within IdleMinutes or a limited game or
                    // site open.
                    bool busy = blocked || Native.IdleSeconds() < cfg.IdleMinutes * 60;
                    if (Check(r, now, day, busy ? elapsed : 0))
                    {
                        force = true;
                        // The first over-limit tick sets logoff 60 s ahead. With 5-second ticks it
                        // happens on the first tick at or after that moment.
                        if (logoffAt == DateTime.MaxValue) logoffAt = DateTime.UtcNow.AddSeconds(LogoffGraceSeconds);
                        if (DateTime.UtcNow >= logoffAt)
                        {
                            Log("выход из учётки — " + r.Name);
                            // Save first so the last seconds before logoff are not lost.
                            if (dirty) { state.Save(user); dirty = false; }
                            Native.WTSLogoffSession(IntPtr.Zero, session, false);
                        }
                    }
                }
            }
            // No computer rule over its limit, for example after a bonus, cancels the pending
            // logoff.
            if (!force) logoffAt = DateTime.MaxValue;
            if (dirty) { state.Save(user); dirty = false; }
            if (overlay != null) overlay.SetRows(cfg.Overlay && active ? BuildRows(now, day) : new List<OverlayRow>());
        }

        List<OverlayRow> BuildRows(DateTime now, string day)
        {
            var rows = new List<OverlayRow>();
            foreach (Rule r in cfg.Rules)
            {
                int limit = r.Limit(now);
                // A rule with hours but no limit still gets a row, with Limit and Left left at -1.
                if (limit < 0 && !r.HasHours) continue;
                OverlayRow row = new OverlayRow
                {
                    Name = r.IsComputer ? "За компьютером" : r.Name,
                    Active = ticking.Contains(r.Key),
                    Blocked = !r.InHours(now),
                    Limit = -1, Left = -1
                };
                if (limit >= 0)
                {
                    row.Limit = Math.Max(0, limit + State.BonusFor(day, r.Key)) * 60;
                    row.Left = Math.Max(0, row.Limit - state.Get(day, r.Key));
                }
                rows.Add(row);
            }
            return rows;
        }

        void Log(string msg) { Logger.Write("[" + user + "] " + msg); }

        void ReloadConfig()
        {
            try
            {
                DateTime stamp = File.Exists(Paths.Config) ? File.GetLastWriteTimeUtc(Paths.Config) : DateTime.MinValue;
                // Reload only when the write time changes. A file missing from the start keeps the
                // default Config, since both stamps are MinValue.
                if (stamp == cfgStamp) return;
                cfgStamp = stamp;
                // If Load throws, the old cfg stays. The new stamp is already stored, so the bad
                // file is not retried until it changes again.
                cfg = Config.Load();
                System.Text.StringBuilder summary = new System.Text.StringBuilder("настройки:");
                foreach (Rule r in cfg.Rules)
                    summary.AppendFormat(" {0} {1}/{2}{3};", r.Name, LimitText(r.Weekday), LimitText(r.Weekend),
                        r.HasHours ? " " + r.HoursText() : "");
                Log(summary.ToString());
            }
            catch (Exception e) { Log("не прочитал настройки: " + e.Message); }
        }

        static string LimitText(int m) { return m < 0 ? "off" : m.ToString(); }

        // true — с этим процессом пора кончать (дальше он закрывается)
        bool Check(Rule r, DateTime now, string day, double elapsed)
        {
            // Outside allowed hours the rule fails even when its limit is off.
            if (!r.InHours(now))
            {
                Message(r, r.IsComputer
                    ? "Сейчас за компьютером нельзя (можно " + r.HoursText() + "). Через минуту будет выход из учётной записи."
                    : "Сейчас " + r.Name + " нельзя (можно " + r.HoursText() + ").");
                return true;
            }
            int limit = r.Limit(now);
            if (limit < 0) return false;
            // A negative sum is clamped to 0. Limit 60 with bonus 30 gives 90 min, or 5400 s.
            limit = Math.Max(0, limit + State.BonusFor(day, r.Key));  // с добавленным по паролю временем
            double left = limit * 60 - state.Get(day, r.Key);
            // Once the limit is reached, nothing more is charged.
            if (left <= 0)
            {
                Message(r, (r.IsComputer ? "Время за компьютером на сегодня закончилось (" + limit + " мин). Через минуту будет выход из учётной записи."
                                        : "Время " + r.Name + " на сегодня закончилось (" + limit + " мин). Завтра можно снова!"));
                return true;
            }
            if (elapsed > 0)
            {
                state.Add(day, r.Key, elapsed);
                ticking.Add(r.Key);
                left -= elapsed;
                dirty = true;
            }
            HashSet<int> mine;
            if (!warned.TryGetValue(r.Key, out mine)) warned[r.Key] = mine = new HashSet<int>();
            // Forget a warning once more than a minute above its threshold, for example after a
            // bonus. The 5-min warning re-arms when left is over 360 s.
            mine.RemoveWhere(delegate(int w) { return left > w * 60 + 60; });
            bool warn = false;
            foreach (int w in cfg.Warn)
                if (left <= w * 60 && mine.Add(w)) warn = true;
            if (warn)
            {
                // Rounded up, at least 1: 61 s left shows 2 minutes.
                int mins = Math.Max(1, (int)Math.Ceiling(left / 60.0));
                string what = r.IsComputer ? "за компьютером" : r.Name;
                Native.ShowMessage(session, "Время " + what + " заканчивается: осталось " + mins + " " + Plural(mins) + "." +
                                            (r.IsComputer ? " Сохрани то, что делаешь." : ""));
                Log("предупреждение: " + r.Name + " — осталось " + mins + " мин");
            }
            return false;
        }

        void Message(Rule r, string text)
        {
            DateTime last;
            // Per rule, at most one message every 60 s.
            if (lastMsg.TryGetValue(r.Key, out last) && (DateTime.UtcNow - last).TotalSeconds < 60) return;
            lastMsg[r.Key] = DateTime.UtcNow;
            Native.ShowMessage(session, text);
        }

        static string Plural(int n)
        {
            // Russian plural: 1 and 21 give "минута"; 2–4 and 22–24 give "минуты"; 11–14 and 5–20
            // give "минут".
            int d = n % 10, d2 = n % 100;
            if (d == 1 && d2 != 11) return "минута";
            if (d >= 2 && d <= 4 && (d2 < 12 || d2 > 14)) return "минуты";
            return "минут";
        }

        // Активное окно сначала закрываем по вкладке; если совпадения идут
        // больше TabStrikesMax тиков подряд — закрываем окна целиком.
        void CloseWindows(Rule r, List<Native.Win> hits, IntPtr fg, HashSet<IntPtr> closed)
        {
            foreach (Native.Win w in hits)
            {
                // A window that an earlier rule matched this tick is already being closed.
                if (!closed.Add(w.Handle)) continue;
                // Only the foreground window gets a tab close. Others, and the foreground one from
                // the third consecutive tick on, get WM_CLOSE.
                if (w.Handle == fg && tabStrikes < TabStrikesMax) Native.CloseTab();
                else Native.PostMessage(w.Handle, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            Log("закрыт " + r.Name + " (" + hits.Count + (hits.Count == 1 ? " окно" : " окон") +
                (tabStrikes >= TabStrikesMax ? ", целиком)" : ")"));
        }

        void KillGames(Rule r, List<Process> games)
        {
            foreach (Process p in games)
            {
                try { string name = p.ProcessName; p.Kill(); Log("закрыт " + name + " — " + r.Name); }
                catch (Exception e) { Log("не смог закрыть " + p.ProcessName + ": " + e.Message); }
            }
        }

        List<Process> FindGames(Rule r)
        {
            List<Process> hits = new List<Process>();
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                bool hit = false;
                // Exited or inaccessible processes throw here and are skipped.
                try { hit = p.Id != self && p.SessionId == session && IsGame(r, p); }
                catch (Exception) { }
                // Non-matches are disposed here. Matches belong to the caller.
                if (hit) hits.Add(p); else p.Dispose();
            }
            return hits;
        }

        bool IsGame(Rule r, Process p)
        {
            if (r.Processes.Contains(p.ProcessName.ToLowerInvariant())) return true;
            // An empty keyword turns off path and company matching.
            if (r.Keyword.Length == 0) return false;
            string path = Native.ImagePath(p.Id);
            if (path == null) return false;
            // Path and company are lowercased, so Keyword matches only if stored lowercase.
            if (path.ToLowerInvariant().Contains(r.Keyword)) return true;
            return Company(path).Contains(r.Keyword);
        }

        string Company(string path)
        {
            string company;
            if (companyCache.TryGetValue(path, out company)) return company;
            try { company = (FileVersionInfo.GetVersionInfo(path).CompanyName ?? "").ToLowerInvariant(); }
            catch (Exception) { company = ""; }
            // The cache is cleared whole past 2000 entries to bound memory. Unreadable files are
            // cached as "" and not retried.
            if (companyCache.Count > 2000) companyCache.Clear();
            companyCache[path] = company;
            return company;
        }
    }
}
