/*
 * Keeps per-user running totals of seconds per day and rule in memory. They are saved as
 * tab-separated day, rule and seconds lines, at most 14 days of them. Parent bonus minutes live in
 * one shared file, summed per day and rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Binarnik {
    class State {
        const int KeepDays = 14;
        /// <summary>
        /// Day key to rule key to seconds used; keys are whatever strings callers pass, compared
        /// exactly.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, double>> byDay = new Dictionary<string, Dictionary<string, double>>();

        public double Get(string day, string rule) {
            Dictionary<string, double> d;
            double s;
            return byDay.TryGetValue(day, out d) && d.TryGetValue(rule, out s) ? s : 0;
        }
        public void Add(string day, string rule, double seconds) {
            Dictionary<string, double> d;
            if (!byDay.TryGetValue(day, out d)) byDay[day] = d = new Dictionary<string, double>();
            double old;
            d.TryGetValue(rule, out old);
            d[rule] = old + seconds;
        }

        public static State Load(string user) {
            State st = new State();
            try {
                // Any failure, a missing file included, stops reading and keeps the lines parsed
                // so far.
                foreach (string line in File.ReadAllLines(Paths.State(user), Encoding.UTF8)) {
                    string[] p = line.Split('\t');
                    if (p.Length != 3) continue;
                    Dictionary<string, double> d;
                    if (!st.byDay.TryGetValue(p[0], out d)) st.byDay[p[0]] = d = new Dictionary<string, double>();
                    d[p[1]] = Double.Parse(p[2], CultureInfo.InvariantCulture);
                }
            } catch (Exception) { /* нет файла — день только начался */ }
            return st;
        }

        public void Save(string user) {
            try {
                List<string> keys = new List<string>(byDay.Keys);
                keys.Sort(StringComparer.Ordinal);
                // Ordinal sort puts the oldest day first only if day keys sort by date, as
                // zero-padded year-month-day text does. The smallest keys are then dropped until
                // 14 remain.
                while (keys.Count > KeepDays) { byDay.Remove(keys[0]); keys.RemoveAt(0); }
                StringBuilder sb = new StringBuilder();
                // Seconds are rounded to whole numbers when written.
                foreach (string day in keys)
                    foreach (KeyValuePair<string, double> kv in byDay[day])
                        sb.Append(day).Append('\t').Append(kv.Key).Append('\t')
                          .Append(kv.Value.ToString("0", CultureInfo.InvariantCulture)).Append('\n');
                string path = Paths.State(user);
                File.WriteAllText(path + ".tmp", sb.ToString(), Encoding.UTF8);
                // The old file is deleted before the temporary one is moved in, since File.Move
                // cannot overwrite.
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            } catch (Exception e) {
                Logger.Write("Не смог сохранить состояние: " + e.Message);
            }
        }

        // родительские бонус-минуты (файл bonus, общий на всех)
        public static int BonusFor(string day, string rule) {
            int sum = 0;
            try {
                if (!File.Exists(Paths.Bonus)) return 0;
                foreach (string line in File.ReadAllLines(Paths.Bonus, Encoding.UTF8)) {
                    string[] p = line.Split('\t');
                    // All matching lines add up, so two grants of 15 for the same day and rule
                    // give 30. An unreadable line ends the scan with the sum so far.
                    if (p.Length == 3 && p[0] == day && p[1] == rule) sum += Int32.Parse(p[2]);
                }
            } catch (Exception) { }
            return sum;
        }

        public static void AddBonus(string day, string rule, int minutes) {
            // Only lines starting with the same day are kept, so adding a bonus also drops every
            // other day's grants.
            List<string> lines = new List<string>();
            if (File.Exists(Paths.Bonus))
                foreach (string line in File.ReadAllLines(Paths.Bonus, Encoding.UTF8))
                    if (line.StartsWith(day + "\t")) lines.Add(line);
            lines.Add(day + "\t" + rule + "\t" + minutes);
            File.WriteAllLines(Paths.Bonus, lines.ToArray(), Encoding.UTF8);
        }
    }
}
