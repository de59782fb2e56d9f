/*
 * Shows a modal dialog with the new-password fields and Save/Cancel buttons. The caller reads
 * Result only after ShowDialog returns OK. Save passes the dialog to fields.Validate, and only a
 * non-null result closes it with OK.
 */
using System.Windows.Forms;

namespace Binarnik
{
    // Смена пароля программы: ввод нового пароля с проверкой.
    class ChangePasswordDialog : Form
    {
        public string Result;
        readonly NewPasswordFields fields = new NewPasswordFields();

        public ChangePasswordDialog()
        {
            Gui.SetupDialog(this, "Новый пароль");

            var col = Gui.Column();

            fields.AddTo(col, 300);

            var ok = new Button { Text = "Сохранить", AutoSize = true };

            // When Validate returns null, DialogResult is left unset, so the dialog stays open for
            // the user to correct the input.
            ok.Click += delegate
            {
                Result = fields.Validate(this);

                if (Result != null) DialogResult = DialogResult.OK;
            };

            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, AutoSize = true };

            // RightToLeft flow places the first-added Cancel at the right edge and Save to its
            // left.
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };

            row.Controls.Add(cancel);

            row.Controls.Add(ok);

            col.Controls.Add(row);

            Controls.Add(col);

            AcceptButton = ok;

            CancelButton = cancel;
        }
    }
}
