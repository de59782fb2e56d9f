/*
 * Reads and writes the plain-text settings file: global keys come first, then bracketed sections,
 * and each section becomes one Rule. A Rule holds daily minute limits, an allowed time window, and
 * the processes, path keyword or window-title words it counts. Load walks the file once. Keys seen
 * before the first section go to the global fields, and later keys go to the most recent section.
 * A line that fails to parse is logged and skipped, so the rest still applies. Save rebuilds the
 * whole file from the fields, so hand-written comments are not kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Binarnik {
    /// <summary>
    /// One section of the file. Limits are minutes per day, with -1 meaning no limit. HoursFrom and
    /// HoursTo are minutes since midnight in the range 0..1440.
    /// </summary>
    class Rule {
        public string Name;
        public int Weekday = -1;          // -1: без лимита
        public int Weekend = -1;
        public int HoursFrom = 0;          // минуты дня; окно от — до
        public int HoursTo = 24 * 60;
        /// <summary>
        /// Load stores names lowercased and without a trailing .exe.
        /// </summary>
        public List<string> Processes = new List<string>();
        public string Keyword = "";        // слово из пути exe, напр. roblox
        public List<string> Titles = new List<string>();   // слова из заголовка окна, напр. youtube

        /// <summary>
        /// A keyword alone makes the rule count programs, even when the process list is empty.
        /// </summary>
        public bool HasProcesses { get { return Processes.Count > 0 || Keyword.Length > 0; } }
        public bool HasTitles { get { return Titles.Count > 0; } }
        // правило «за компьютером»: что бы на экране ни было — плюсуется оно
        public bool IsComputer { get { return !HasProcesses && !HasTitles; } }
        /// <summary>
        /// Case-insensitive identity of the rule, used by FindRule; two sections that differ only
        /// in case share a key.
        /// </summary>
        public string Key { get { return Name.ToLowerInvariant(); } }

        /// <summary>
        /// Saturday and Sunday take Weekend, and all other days take Weekday; -1 from either means
        /// no limit.
        /// </summary>
        public int Limit(DateTime now) {
            bool weekend = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;
            return weekend ? Weekend : Weekday;
        }

        /// <summary>
        /// False only for the full-day default 00:00-24:00, which Save then leaves out of the file.
        /// </summary>
        public bool HasHours { get { return HoursFrom != 0 || HoursTo != 24 * 60; } }
        public bool InHours(DateTime now) {
            int min = now.Hour * 60 + now.Minute;
            // A normal window includes its start and excludes its end: 08:00-21:00 allows minutes
            // 480..1259, so 21:00 itself is outside.
            if (HoursFrom <= HoursTo) return min >= HoursFrom && min < HoursTo;
            // A start later than the end wraps past midnight. For 21:00-07:00, from is 1260 and to
            // is 420, so 23:00 (1380) and 05:00 (300) are inside and 12:00 (720) is not.
            return min >= HoursFrom || min < HoursTo;
        }
        public string HoursText() {
            // Inverse of SetHours: 1440 prints as 24:00, which ParseTime reads back as 1440.
            return String.Format("{0:00}:{1:00}-{2:00}:{3:00}", HoursFrom / 60, HoursFrom % 60, HoursTo / 60, HoursTo % 60);
        }
        public void SetHours(string val) {
            // En and em dashes become a plain hyphen, so a value typed as 08:00–21:00 still splits
            // into two parts.
            val = val.Trim().Replace('–', '-').Replace('—', '-');
            // An empty value restores the full day.
            if (val.Length == 0) { HoursFrom = 0; HoursTo = 24 * 60; return; }
            string[] p = val.Split('-');
            if (p.Length != 2) throw new FormatException("часы пишутся так: 08:00-21:00");
            int a = Config.ParseTime(p[0]), b = Config.ParseTime(p[1]);
            // Each end may be 0..1440. The fields are assigned only after both parts pass, so a
            // bad value leaves the old window untouched.
            if (a < 0 || a > 24 * 60 || b < 0 || b > 24 * 60) throw new FormatException("часы пишутся так: 08:00-21:00");
            HoursFrom = a; HoursTo = b;
        }

        /// <summary>
        /// Load lowercases Titles, so lowering the window title makes the substring test
        /// case-insensitive; any one word is enough.
        /// </summary>
        public bool TitleMatches(string title) {
            if (String.IsNullOrEmpty(title)) return false;
            string t = title.ToLowerInvariant();
            foreach (string w in Titles) if (t.Contains(w)) return true;
            return false;
        }
    }

    class Config {
        /// <summary>
        /// Starter file text; %USERS% marks where the account list goes.
        /// </summary>
        public const string Template =
@"# Настройки binarnik. Изменения подхватываются сами, перезапуск не нужен.
# Лимиты — минут в день (weekday — будни, weekend — суббота и воскресенье),
# off — без лимита. hours — в какие часы вообще можно (ЧЧ:ММ-ЧЧ:ММ).

# Чьи учётки ограничиваем (имена учёток Windows через запятую)
users = %USERS%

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
";

        /// <summary>
        /// Account names to limit; IsTarget compares them without regard to case.
        /// </summary>
        public List<string> Users = new List<string>();
        /// <summary>
        /// Hours added to UTC by Now. Load accepts fractional values such as 5.5.
        /// </summary>
        public double UtcOffset = 3;
        /// <summary>
        /// Minutes before the end at which warnings are due; Load replaces the whole list.
        /// </summary>
        public List<int> Warn = new List<int>(new int[] { 10, 5, 1 });
        public int IdleMinutes = 10;
        public bool Overlay = true;     // показывать ребёнку таймер на рабочем столе
        /// <summary>
        /// Kept in file order, so for the same text FindRule returns the earlier section.
        /// </summary>
        public List<Rule> Rules = new List<Rule>();

        public static Config Load() {
            Config cfg = new Config();
            // A missing file gives the built-in defaults and no rules.
            if (!File.Exists(Paths.Config)) return cfg;
            Rule cur = null;
            foreach (string raw in File.ReadAllLines(Paths.Config, Encoding.UTF8)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A [Name] line opens a new rule, and every later key line belongs to it until the
                // next header. A repeated name adds a second rule rather than merging into the
                // first.
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    cur = new Rule { Name = line.Substring(1, line.Length - 2).Trim() };
                    cfg.Rules.Add(cur);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines without = are ignored silently, unlike values that fail to parse.
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                // Each line is parsed on its own. An exception from any value is logged below and
                // only that line is skipped; unknown keys fall through both switches unnoticed.
                try {
                    if (cur == null) {
                        switch (key) {
                            case "users": cfg.Users = List(val, false); break;
                            // A comma is accepted as the decimal separator: "5,5" becomes 5.5.
                            case "utc_offset": cfg.UtcOffset = Double.Parse(val.Replace(',', '.'), CultureInfo.InvariantCulture); break;
                            case "idle": cfg.IdleMinutes = Int32.Parse(val); break;
                            // Any value other than off or нет, in any case, turns the overlay on.
                            case "overlay": cfg.Overlay = val.ToLowerInvariant() != "off" && val.ToLowerInvariant() != "нет"; break;
                            case "warn":
                                cfg.Warn = new List<int>();
                                foreach (string x in List(val, false)) cfg.Warn.Add(Int32.Parse(x));
                                break;
                        }
                    } else {
                        switch (key) {
                            case "weekday": cur.Weekday = Minutes(val); break;
                            case "weekend": cur.Weekend = Minutes(val); break;
                            case "keyword": cur.Keyword = val.ToLowerInvariant(); break;
                            case "titles": cur.Titles = List(val, true); break;
                            case "hours": cur.SetHours(val); break;
                            case "processes":
                                cur.Processes = new List<string>();
                                // List has already lowercased the names, so RobloxPlayerBeta.EXE
                                // becomes robloxplayerbeta.exe and then robloxplayerbeta.
                                foreach (string p in List(val, true))
                                    cur.Processes.Add(p.EndsWith(".exe") ? p.Substring(0, p.Length - 4) : p);
                                break;
                        }
                    }
                } catch (Exception) {
                    Logger.Write("Не разобрал строку настроек: " + raw);
                }
            }
            return cfg;
        }

        /// <summary>
        /// Splits on commas, trims each part, drops empty parts and optionally lowercases: " A, ,B
        /// " gives [A, B].
        /// </summary>
        static List<string> List(string val, bool lower) {
            List<string> r = new List<string>();
            foreach (string part in val.Split(',')) {
                string s = part.Trim();
                if (s.Length > 0) r.Add(lower ? s.ToLowerInvariant() : s);
            }
            return r;
        }

        // -1 — без лимита
        public static int Minutes(string val) {
            // Empty, off, нет or - mean no limit. Otherwise a whole number 0..1440 is required,
            // and any other text throws for Load to log.
            string s = val.Trim().ToLowerInvariant();
            if (s == "" || s == "off" || s == "нет" || s == "-") return -1;
            int n = Int32.Parse(s);
            if (n < 0 || n > 24 * 60) throw new FormatException("лимит — от 0 до 1440 минут");
            return n;
        }

        public static int ParseTime(string s) {           // ЧЧ:ММ или ЧЧ → минут дня
            // Hours are not range-checked here; SetHours bounds the total. "8" gives 480 and
            // "08:30" gives 510, while minutes outside 00..59 throw.
            string[] p = s.Trim().Split(':');
            int h = Int32.Parse(p[0]), m = p.Length > 1 ? Int32.Parse(p[1]) : 0;
            if (m < 0 || m > 59) throw new FormatException("минуты — от 00 до 59");
            return h * 60 + m;
        }

        /// <summary>
        /// Writes every field in the format Load reads back, so a save followed by a load yields
        /// the same settings. The file's own comments and key order are replaced by this fixed
        /// header.
        /// </summary>
        public void Save() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Настройки binarnik. Удобнее менять в программе: меню «Пуск» → Binarnik.");
            sb.AppendLine("# Изменения подхватываются сами, перезапуск не нужен.");
            sb.AppendLine("# Лимиты — минут в день (weekday — будни, weekend — суббота и воскресенье), off — без лимита.");
            sb.AppendLine("# hours — в какие часы вообще можно. Правило с titles считает окна (YouTube),");
            sb.AppendLine("# с processes/keyword — программы (игры), без них — всё время за компьютером.");
            sb.AppendLine();
            sb.AppendLine("users = " + String.Join(", ", Users.ToArray()));
            sb.AppendLine("utc_offset = " + UtcOffset.ToString(CultureInfo.InvariantCulture));
            List<string> w = new List<string>();
            foreach (int x in Warn) w.Add(x.ToString());
            sb.AppendLine("warn = " + String.Join(", ", w.ToArray()));
            sb.AppendLine("idle = " + IdleMinutes);
            sb.AppendLine("overlay = " + (Overlay ? "on" : "off"));
            foreach (Rule r in Rules) {
                sb.AppendLine();
                sb.AppendLine("[" + r.Name + "]");
                sb.AppendLine("weekday = " + (r.Weekday < 0 ? "off" : r.Weekday.ToString()));
                sb.AppendLine("weekend = " + (r.Weekend < 0 ? "off" : r.Weekend.ToString()));
                // hours, titles, processes and keyword are written only when set, since Load
                // treats their absence as the defaults.
                if (r.HasHours) sb.AppendLine("hours = " + r.HoursText());
                if (r.Titles.Count > 0) sb.AppendLine("titles = " + String.Join(", ", r.Titles.ToArray()));
                if (r.Processes.Count > 0) sb.AppendLine("processes = " + String.Join(", ", r.Processes.ToArray()));
                if (r.Keyword.Length > 0) sb.AppendLine("keyword = " + r.Keyword);
            }
            // The text goes to a temporary file that is then swapped in, so a reader never sees a
            // half-written config. File.Replace handles the case where the target exists, because
            // File.Move would fail on an existing file.
            string tmp = Paths.Config + ".tmp";
            // UTF8Encoding(true) writes a byte order mark, which Load's UTF-8 read skips.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(true));
            if (File.Exists(Paths.Config)) File.Replace(tmp, Paths.Config, null);
            else File.Move(tmp, Paths.Config);
        }

        /// <summary>
        /// Clock for day boundaries and weekends: UTC plus the configured offset, so changing the
        /// Windows time zone does not move it.
        /// </summary>
        public DateTime Now() { return DateTime.UtcNow.AddHours(UtcOffset); }

        public bool IsTarget(string user) {
            // Null or empty names never match.
            if (String.IsNullOrEmpty(user)) return false;
            foreach (string u in Users) if (u.Equals(user, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public Rule FindRule(string name) {
            name = name.ToLowerInvariant();
            // An exact, case-insensitive name wins. Otherwise the first rule whose name starts
            // with the text is returned, so "you" finds YouTube and an empty name finds the first
            // rule.
            foreach (Rule r in Rules) if (r.Key == name) return r;
            foreach (Rule r in Rules) if (r.Key.StartsWith(name)) return r;
            return null;
        }
    }
}
