using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Binarnik
{
    // Таймер ребёнка в правом верхнем углу экрана: поверх всех окон, без фокуса и без кликов,
    // чтобы не мешать игре. Через него же приходит Ctrl+Alt+P.
    class Overlay : Form
    {
        const int WM_HOTKEY = 0x0312, HotkeyId = 1;
        const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002;

        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr hwnd, int id, int modifiers, int vk);

        readonly TableLayoutPanel col = Gui.Column();
        string shown;

        public event EventHandler Hotkey;

        // До первого окна агента — как в Gui.Run.
        public static void Init()
        {
            Gui.SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        public Overlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;
            Font = Gui.UiFont;
            Padding = new Padding(6, 4, 6, 4);
            // Полупрозрачное (layered) окно с WS_EX_TRANSPARENT пропускает клики насквозь.
            Opacity = 0.85;
            col.BackColor = BackColor;
            Controls.Add(col);
            // Горячая клавиша нужна и пока таймер скрыт, поэтому окно создаётся сразу.
            CreateHandle();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: клики и фокус проходят мимо
                cp.ExStyle |= 0x00000008 | 0x00000020 | 0x00000080 | 0x08000000;
                return cp;
            }
        }

        public bool RegisterHotkey()
        {
            return RegisterHotKey(Handle, HotkeyId, MOD_CONTROL | MOD_ALT, 'P');
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY && Hotkey != null) Hotkey(this, EventArgs.Empty);
            base.WndProc(ref m);
        }

        public void SetRows(List<OverlayRow> rows)
        {
            var sig = new List<string>();
            foreach (OverlayRow r in rows) sig.Add(r.Signature());
            string now = string.Join("\n", sig.ToArray());
            // Перерисовка — только когда изменились целые минуты или состояние строк.
            if (now == shown) return;
            shown = now;
            if (rows.Count == 0) { Hide(); return; }
            SuspendLayout();
            col.Controls.Clear();
            foreach (OverlayRow r in rows)
            {
                string text = r.Name;
                if (r.Limit >= 0) text += ": осталось " + (int)Math.Ceiling(r.Left / 60) + " из " + (int)(r.Limit / 60) + " мин";
                if (r.Blocked) text += " — сейчас нельзя";
                col.Controls.Add(new Label
                {
                    Text = text, AutoSize = true, Margin = new Padding(2),
                    // Время, которое идёт прямо сейчас, выделено.
                    Font = r.Active ? Gui.BoldFont : Gui.UiFont,
                    ForeColor = r.Blocked ? Color.LightCoral : r.Active ? Color.Gold : Color.White
                });
            }
            ResumeLayout(true);
            Show();
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 8, area.Top + 8);
        }
    }
}
