/*
 * Builds the settings window: the target-account list, an overlay checkbox, a per-rule limits grid
 * and a bonus-minutes row. LoadConfig fills these controls from Config, and SaveConfig writes them
 * back. The loading flag keeps change handlers quiet while controls are being filled. The dirty
 * flag records user edits, so Activated reloads only when the file's write stamp changed and
 * nothing is pending, and closing asks whether to save. A ten-second timer refreshes the status
 * line and the "Сегодня" column. Saving checks every grid row before changing any Rule, then
 * saves, ensures the service runs, logs and reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Binarnik
{
    // Окно настройки: лимиты, выбор учёток, бонусное время.
    class MainForm : Form
    {
        readonly Label status;
        readonly CheckedListBox users;
        readonly Label adminWarn;
        readonly CheckBox overlayBox;
        readonly DataGridView grid;
        readonly ComboBox bonusRule;
        readonly NumericUpDown bonusMinutes;
        readonly Timer timer;

        /// <summary>
        /// The loaded configuration. Grid row Tags point at its Rule objects, so SaveConfig updates
        /// those rules in place.
        /// </summary>
        Config cfg;
        /// <summary>
        /// UTC last-write time of the config file at the last load, or DateTime.MinValue if the
        /// file was absent.
        /// </summary>
        DateTime loadedStamp;
        /// <summary>
        /// dirty marks unsaved user edits. loading is true while LoadConfig fills the controls, so
        /// their change events are ignored.
        /// </summary>
        bool dirty, loading;

        public MainForm()
        {
            Text = "Binarnik — родительский контроль";
            Font = Gui.UiFont;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(820, 680);
            MinimumSize = new Size(640, 560);

            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            status = new Label { AutoSize = true, Font = Gui.BoldFont, Margin = new Padding(3, 3, 3, 8) };
            page.Controls.Add(status);

            var who = new GroupBox { Text = "Кого ограничиваем", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8) };
            var whoCol = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true };
            users = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Fill, Height = 90 };
            whoCol.Controls.Add(users);
            adminWarn = new Label { AutoSize = true, ForeColor = Color.Firebrick, Dock = DockStyle.Fill };
            whoCol.Controls.Add(adminWarn);
            overlayBox = new CheckBox { Text = "Показывать ребёнку таймер в правом верхнем углу экрана", AutoSize = true, Margin = new Padding(3, 6, 3, 0) };
            whoCol.Controls.Add(overlayBox);
            who.Controls.Add(whoCol);
            page.Controls.Add(who);

            var limits = new GroupBox { Text = "Лимиты на день", Dock = DockStyle.Fill, Padding = new Padding(8) };
            grid = new DataGridView();
            SetupGrid();
            var gridCol = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            gridCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            gridCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            gridCol.Controls.Add(grid);
            limits.Controls.Add(gridCol);
            gridCol.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0),
                Text = "Лимит — минут в день, пусто — без лимита. «Когда можно» — например 08:00-21:00, пусто — в любое время.\n" +
                       "Компьютер — всё время за ПК, по окончании выход из учётки. YouTube — пока вкладка на экране. Игры — пока запущены."
            });
            page.Controls.Add(limits);

            var bonus = new GroupBox { Text = "Добавить время на сегодня", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8) };
            var bonusRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            bonusRule = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            bonusRow.Controls.Add(bonusRule);
            bonusMinutes = new NumericUpDown { Minimum = -600, Maximum = 600, Increment = 15, Value = 30, Width = 70 };
            bonusRow.Controls.Add(bonusMinutes);
            bonusRow.Controls.Add(new Label { Text = "мин", AutoSize = true, Margin = new Padding(0, 7, 12, 0) });
            var addButton = new Button { Text = "Добавить", AutoSize = true };
            addButton.Click += delegate { AddBonus(); };
            bonusRow.Controls.Add(addButton);
            bonusRow.Controls.Add(new Label { Text = "На компьютере ребёнка — Ctrl+Alt+P и пароль программы", AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(16, 7, 0, 0) });
            bonus.Controls.Add(bonusRow);
            page.Controls.Add(bonus);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            buttons.Controls.Add(MakeButton("Сохранить", delegate { SaveConfig(); }));
            buttons.Controls.Add(MakeButton("Сменить пароль", delegate { ChangePassword(); }));
            buttons.Controls.Add(MakeButton("Файл настроек", delegate { OpenInNotepad(Paths.Config); }));
            buttons.Controls.Add(MakeButton("Журнал", delegate { OpenInNotepad(Paths.Log); }));
            var uninstall = MakeButton("Удалить программу", delegate { Uninstall(); });
            uninstall.Margin = new Padding(40, 3, 3, 3);
            buttons.Controls.Add(uninstall);
            page.Controls.Add(buttons);

            Controls.Add(page);

            // ItemCheck fires before CheckedItems reflects the new state, so the warning update is
            // deferred with BeginInvoke until the check has taken effect.
            users.ItemCheck += delegate
            {
                if (!loading)
                {
                    dirty = true;

                    BeginInvoke((MethodInvoker)UpdateAdminWarning);
                }
            };

            grid.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Only columns 1–3 are user-editable. RefreshUsage writes column 4 on every tick,
                // which would otherwise mark the form dirty.
                if (!loading && e.ColumnIndex >= 1 && e.ColumnIndex <= 3) dirty = true;
            };

            overlayBox.CheckedChanged += delegate { if (!loading) dirty = true; };

            timer = new Timer { Interval = 10000 };
            timer.Tick += delegate { RefreshUsage(); };

            // Picks up changes made to the file outside this window, for example in Notepad. It
            // skips the reload while edits are unsaved so they are not overwritten.
            Activated += delegate { if (!dirty && FileStamp() != loadedStamp) LoadConfig(); };

            FormClosing += OnClosing;

            // cfg must be loaded before the timer starts, because RefreshUsage reads it.
            LoadConfig();

            timer.Start();
        }

        static Button MakeButton(string text, EventHandler click)
        {
            var b = new Button { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2) };

            b.Click += click;

            return b;
        }

        void SetupGrid()
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = SystemColors.Window;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;

            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Что", ReadOnly = true, Width = 110 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Будни, мин", Width = 95 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Выходные, мин", Width = 115 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Когда можно", Width = 110 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Сегодня", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = SystemColors.GrayText, WrapMode = DataGridViewTriState.True } });

            grid.Columns[0].DefaultCellStyle.Font = Gui.BoldFont;
        }

        /// <summary>
        /// A missing file gives MinValue. Creating the file later changes the stamp and triggers a
        /// reload on the next activation.
        /// </summary>
        static DateTime FileStamp()
        {
            return System.IO.File.Exists(Paths.Config) ? System.IO.File.GetLastWriteTimeUtc(Paths.Config) : DateTime.MinValue;
        }

        /// <summary>
        /// The finally block clears loading even if Config.Load throws. The warning and usage
        /// refresh run after loading is cleared, outside the suppressed window.
        /// </summary>
        void LoadConfig()
        {
            loading = true;

            try
            {
                cfg = Config.Load();

                loadedStamp = FileStamp();

                users.Items.Clear();

                // Account names are compared case-insensitively, matching how configured names are
                // checked against local accounts below.
                var localNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (UserItem u in Gui.LocalUsers())
                {
                    localNames.Add(u.Name);

                    users.Items.Add(u, cfg.IsTarget(u.Name));
                }

                // Configured accounts that are not found locally are still listed, checked, with
                // only a Name, so saving keeps them in cfg.Users.
                foreach (string t in cfg.Users)
                    if (!localNames.Contains(t))
                        users.Items.Add(new UserItem { Name = t }, true);

                overlayBox.Checked = cfg.Overlay;

                grid.Rows.Clear();

                bonusRule.Items.Clear();

                foreach (Rule r in cfg.Rules)
                {
                    // The cells are: name, weekday limit, weekend limit, hours text (empty when
                    // the rule has none), and an empty "Сегодня" cell that RefreshUsage fills.
                    int row = grid.Rows.Add(r.Name, LimitCell(r.Weekday), LimitCell(r.Weekend), r.HasHours ? r.HoursText() : "", "");

                    grid.Rows[row].Tag = r;

                    // Bonus items are added in cfg.Rules order, so AddBonus can index cfg.Rules
                    // with SelectedIndex.
                    bonusRule.Items.Add(r.Name);
                }

                if (bonusRule.Items.Count > 0) bonusRule.SelectedIndex = 0;

                dirty = false;
            }
            finally
            {
                loading = false;
            }

            UpdateAdminWarning();

            RefreshUsage();
        }

        /// <summary>
        /// A negative value means no limit and shows as an empty cell. For example, -1 gives "", 0
        /// gives "0" and 90 gives "90".
        /// </summary>
        static string LimitCell(int minutes)
        {
            return minutes >= 0 ? minutes.ToString() : "";
        }

        /// <summary>
        /// Lists every checked account whose IsAdmin is set. The label's MaximumSize makes the
        /// AutoSize text wrap: a client width of 800 gives 740, and 320 gives the floor of 300.
        /// </summary>
        void UpdateAdminWarning()
        {
            var bad = new List<string>();

            foreach (UserItem u in users.CheckedItems)
                if (u.IsAdmin) bad.Add(u.Name);

            adminWarn.Text = bad.Count == 0 ? "" :
                "⚠ У «" + string.Join("», «", bad.ToArray()) + "» права администратора — ограничения можно обойти. Сделайте учётку стандартной: Параметры → Учётные записи → Другие пользователи.";

            adminWarn.MaximumSize = new Size(Math.Max(300, ClientSize.Width - 60), 0);
        }

        /// <summary>
        /// Each row gets one line per account in cfg.Users, the saved list rather than the current
        /// checks. The name is prefixed only when there is more than one account.
        /// </summary>
        void RefreshUsage()
        {
            status.Text = "Служба: " + Setup.ServiceStatus() + "   ·   сегодня " + cfg.Now().ToString("dd.MM.yyyy, dddd");

            foreach (DataGridViewRow row in grid.Rows)
            {
                var rule = (Rule)row.Tag;

                var lines = new List<string>();

                foreach (string u in cfg.Users)
                    lines.Add((cfg.Users.Count > 1 ? u + ": " : "") + Usage.Text(cfg, rule, u, false));

                row.Cells[4].Value = string.Join("\n", lines.ToArray());
            }
        }

        /// <summary>
        /// Returns false when the user declines the empty-selection prompt, a cell fails to parse,
        /// or saving fails. OnClosing relies on this to keep the window open.
        /// </summary>
        bool SaveConfig()
        {
            // Commits the cell currently being edited so its typed text is included in the values
            // read below.
            grid.EndEdit();

            var names = new List<string>();

            foreach (UserItem u in users.CheckedItems)
                names.Add(u.Name);

            if (names.Count == 0 && !Gui.Confirm(this, "Не отмечена ни одна учётка — ограничения действовать не будут. Сохранить?")) return false;

            // Сначала проверяем все поля — потом оставляем в программе и пишем в файл.
            var rows = new List<int[]>();

            foreach (DataGridViewRow row in grid.Rows)
            {
                var rule = (Rule)row.Tag;

                try
                {
                    // Hours are parsed into a throwaway Rule, so an error in a later row returns
                    // before any real Rule has been changed.
                    var probe = new Rule();

                    probe.SetHours(Convert.ToString(row.Cells[3].Value) ?? "");

                    // The array order is weekday, weekend, from, to. The next loop reads the
                    // values back by these indexes.
                    rows.Add(new[]
                    {
                        Config.Minutes(Convert.ToString(row.Cells[1].Value) ?? ""),
                        Config.Minutes(Convert.ToString(row.Cells[2].Value) ?? ""),
                        probe.HoursFrom,
                        probe.HoursTo
                    });
                }
                catch (Exception e)
                {
                    // Only a FormatException with a non-empty message that does not start with
                    // "Input" has its own text shown. Any other failure gets the generic phrase.
                    Gui.Error(this,
                        "«" + rule.Name + "»: " + (e is FormatException && e.Message.Length > 0 && !e.Message.StartsWith("Input") ? e.Message : "непонятное значение") + ".\n\n" +
                        "Лимит — число минут (или пусто), часы — например 08:00-21:00 (или пусто).");

                    return false;
                }
            }

            // rows has exactly one entry per grid row, in grid order, because the loop above
            // either added an entry for every row or returned.
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                var rule = (Rule)grid.Rows[i].Tag;

                rule.Weekday = rows[i][0];

                rule.Weekend = rows[i][1];

                rule.HoursFrom = rows[i][2];

                rule.HoursTo = rows[i][3];
            }

            cfg.Users = names;

            cfg.Overlay = overlayBox.Checked;

            try
            {
                cfg.Save();

                Setup.EnsureRunning();

                Logger.Write("Настройки изменены в окне (" + Environment.UserName + ")");
            }
            catch (Exception e)
            {
                Gui.Error(this, "Не удалось сохранить: " + e.Message);

                return false;
            }

            // Reloading refreshes loadedStamp, clears dirty and rebuilds the rows. Because it also
            // rewrites the status line, the "Сохранено" text is set afterwards.
            LoadConfig();

            status.Text = "Сохранено. Служба: " + Setup.ServiceStatus();

            return true;
        }

        void AddBonus()
        {
            // The bonus range is -600..600, so a negative value takes time away. Zero or no
            // selected rule does nothing.
            if (bonusRule.SelectedIndex < 0 || bonusMinutes.Value == 0) return;

            Rule rule = cfg.Rules[bonusRule.SelectedIndex];

            // The bonus is keyed by the configuration's current day, formatted year-month-day.
            string day = cfg.Now().ToString("yyyy-MM-dd");

            try
            {
                State.AddBonus(day, rule.Key, (int)bonusMinutes.Value);

                // The format {0:+0;-0} always shows a sign: 30 becomes "+30" and -15 becomes
                // "-15".
                Logger.Write(string.Format("Бонус {0:+0;-0} мин на «{1}»", (int)bonusMinutes.Value, rule.Name));
            }
            catch (Exception e)
            {
                Gui.Error(this, "Не удалось добавить время: " + e.Message);

                return;
            }

            RefreshUsage();
        }

        void ChangePassword()
        {
            using (var d = new ChangePasswordDialog())
            {
                // Only an OK result, which the dialog gives only for a validated password, reaches
                // Password.Set. The using block disposes the dialog on both paths.
                if (d.ShowDialog(this) != DialogResult.OK) return;

                Password.Set(d.Result);

                Logger.Write("Пароль программы изменён");

                Gui.Info(this, "Пароль изменён.");
            }
        }

        void OpenInNotepad(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                Gui.Info(this, "Файла пока нет: " + path);

                return;
            }

            // The path is quoted so a path with spaces reaches Notepad as one argument.
            System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\"");
        }

        void Uninstall()
        {
            if (!Gui.Confirm(this, "Удалить Binarnik? Все ограничения перестанут действовать, настройки и журнал будут удалены.")) return;

            try
            {
                Setup.Uninstall();

                // Clearing dirty stops OnClosing from offering to save settings that were just
                // removed.
                dirty = false;

                Gui.Info(this, "Программа удалена.");

                Close();
            }
            catch (Exception e)
            {
                Gui.Error(this, "Не получилось удалить: " + e.Message);
            }
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!dirty) return;

            DialogResult r = MessageBox.Show(this, "Сохранить изменения?", "Binarnik", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

            // Cancel keeps the window open, and so does Yes when SaveConfig returns false. No
            // closes and discards the edits.
            if (r == DialogResult.Cancel || (r == DialogResult.Yes && !SaveConfig())) e.Cancel = true;
        }
    }
}
