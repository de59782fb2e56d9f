/*
 * Runs setup: it lists local accounts pre-checked from the current config and, when constructed
 * with needPassword, adds new-password fields. On click, each checked account that is an
 * administrator or the current user needs an extra confirmation, and then the password is
 * validated. With the form disabled, it then calls Password.Set (when a password was entered),
 * Setup.Install and Password.Lock. Done becomes true only after all three succeed, and the form
 * then closes through BeginInvoke. On failure an error is shown and the form is re-enabled for
 * another try.
 */
using System;
using System.Windows.Forms;

namespace Binarnik
{
    // Установка Binarnik: выбор учёток и, при первом запуске, придумывание пароля.
    class SetupForm : Form
    {
        readonly CheckedListBox users = new CheckedListBox { CheckOnClick = true, Width = W, Height = 130 };
        /// <summary>
        /// Null when no password is required. DoInstall checks this to decide whether to validate
        /// and set a password.
        /// </summary>
        readonly NewPasswordFields password;

        const int W = 420;

        /// <summary>
        /// Read by the caller after the form closes. It stays false if the user closes the form or
        /// installation fails.
        /// </summary>
        public bool Done;

        public SetupForm(bool needPassword)
        {
            Gui.SetupDialog(this, "Binarnik — установка");

            var col = Gui.Column();

            col.Controls.Add(new Label { Text = "Родительский контроль: лимиты времени, YouTube и игр", AutoSize = true, Font = Gui.BoldFont });

            col.Controls.Add(Gui.Text("Отметьте учётку ребёнка. Она должна быть стандартной, не администратором, иначе ограничения можно обойти.", W));

            var cfg = Config.Load();

            foreach (UserItem u in Gui.LocalUsers())
                users.Items.Add(u, cfg.IsTarget(u.Name));

            col.Controls.Add(users);

            if (needPassword)
            {
                password = new NewPasswordFields();

                password.AddTo(col, W);
            }

            col.Controls.Add(Gui.Text("Программа запускается вместе с Windows. Настройки — меню «Пуск» → Binarnik. Изменить или удалить её можно только с паролем администратора Windows и паролем программы.", W));

            // Shows "Сохранить" when the program is already installed and "Установить" otherwise.
            var install = new Button { Text = Setup.IsInstalled() ? "Сохранить" : "Установить", AutoSize = true, Margin = new Padding(3, 12, 3, 3) };

            install.Click += delegate { DoInstall(); };

            col.Controls.Add(install);

            Controls.Add(col);

            AcceptButton = install;
        }

        void DoInstall()
        {
            var names = new System.Collections.Generic.List<string>();

            foreach (UserItem u in users.CheckedItems)
            {
                // Declining either confirmation aborts the whole installation, not just that
                // account.
                if (u.IsAdmin && !Gui.Confirm(this,
                    "У учётки «" + u.Name + "» права администратора — ребёнок сможет отключить ограничения.\n\n" +
                    "Лучше сделать её стандартной: Параметры → Учётные записи → Другие пользователи.\n\n" +
                    "Всё равно продолжить?")) return;

                if (u.Name.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase) &&
                    !Gui.Confirm(this, "Вы отметили свою же учётку «" + u.Name + "». Ограничения будут и для вас. Продолжить?")) return;

                names.Add(u.Name);
            }

            if (names.Count == 0) { Gui.Error(this, "Отметьте учётку ребёнка."); return; }

            string pass = null;

            // Returning on a null result keeps the form open so the password can be corrected.
            if (password != null)
            {
                pass = password.Validate(this);

                if (pass == null) return;
            }

            // The form is disabled so the button cannot be pressed again while installation runs.
            UseWaitCursor = true;

            Enabled = false;

            try
            {
                // The password is stored before installing, and Password.Lock runs only after
                // Setup.Install returns without error.
                if (pass != null) Password.Set(pass);

                Setup.Install(names);

                Password.Lock();

                Done = true;

                Gui.Info(this, "Готово. Программа работает и будет запускаться вместе с Windows.\n\nСейчас откроются настройки лимитов.");

                // Закрытие — после finally, когда форма снова доступна: выключенная может не закрыться.
                BeginInvoke((MethodInvoker)Close);
            }
            catch (Exception ex)
            {
                Gui.Error(this, "Не получилось установить: " + ex.Message);
            }
            finally
            {
                // Runs on both success and failure, so after an error the form is usable again for
                // another attempt.
                UseWaitCursor = false;

                Enabled = true;
            }
        }
    }
}
