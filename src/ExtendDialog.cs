using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Binarnik
{
    // «Добавить время» на компьютере ребёнка (Ctrl+Alt+P): правило, минуты и пароль программы.
    class ExtendDialog : Form
    {
        /// <summary>
        /// Only whole multiples of 15 from 15 to 600 can be chosen, so the cast to int in the click
        /// handler loses nothing.
        /// </summary>
        readonly ComboBox rule = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        readonly NumericUpDown minutes = new NumericUpDown { Minimum = 15, Maximum = 600, Increment = 15, Value = 30, Width = 70 };
        readonly TextBox password = new TextBox { UseSystemPasswordChar = true, Width = 280 };
        readonly Label message = Gui.Text("", 300);

        // tryExtend: null — время добавлено, иначе текст для показа.
        public ExtendDialog(List<Rule> rules, int selected, Func<string, Rule, int, string> tryExtend)
        {
            Gui.SetupDialog(this, "Добавить время");
            // Поверх игры на весь экран.
            TopMost = true;

            var col = Gui.Column();
            col.Controls.Add(Gui.Text("К чему добавить время на сегодня:", 300));
            // Items follow the order of rules, so the combo's SelectedIndex indexes rules directly
            // when the button is clicked.
            foreach (Rule r in rules) rule.Items.Add(r.Name);
            // selected must be a valid index into rules, or setting SelectedIndex throws.
            rule.SelectedIndex = selected;
            col.Controls.Add(rule);

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(minutes);
            row.Controls.Add(new Label { Text = "мин", AutoSize = true, Margin = new Padding(0, 7, 0, 0) });
            col.Controls.Add(row);

            col.Controls.Add(Gui.Text("Пароль программы:", 300));
            col.Controls.Add(password);
            message.ForeColor = Color.Firebrick;
            col.Controls.Add(message);

            var ok = new Button { Text = "Добавить", AutoSize = true };
            ok.Click += delegate
            {
                string error = tryExtend(password.Text, rules[rule.SelectedIndex], (int)minutes.Value);
                if (error == null) { Close(); return; }
                // Окно остаётся: можно ввести пароль ещё раз.
                message.Text = error;
                // A wrong password is never left in the box for the next try.
                password.Clear();
                password.Focus();
            };
            var cancel = new Button { Text = "Отмена", AutoSize = true };
            cancel.Click += delegate { Close(); };

            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            col.Controls.Add(buttons);
            Controls.Add(col);
            // Enter submits and Esc closes, as the two buttons do.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
