using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Binarnik.Tests
{
    // The settings window, as Gui.Run opens it after the password.
    public class SettingsWindowTests
    {
        /// <summary>
        /// Rows follow the order of sections in the file, so row 1 is YouTube. Cell 1 is the
        /// weekday limit and cell 3 the hours.
        /// </summary>
        [Fact]
        public void ListsTheAccountsAndSavesEditedLimitsButNotBadHours()
        {
            Host.Reset();
            Host.WriteConfig("[Компьютер]\nweekday = 180\nweekend = 240\n[YouTube]\nweekday = 60\nweekend = 90\ntitles = YouTube\n");
            var window = new MainForm();
            var users = Host.Field<CheckedListBox>(window, "users");
            UserItem root = null;
            // The root account must be listed, marked as admin, ticked and warned about.
            foreach (UserItem u in users.Items) if (u.Name == "root") root = u;
            Assert.True(root.IsAdmin);
            Assert.Contains(root, users.CheckedItems.Cast<UserItem>());
            Assert.Contains("права администратора", Host.Field<Label>(window, "adminWarn").Text);

            var grid = Host.Field<DataGridView>(window, "grid");
            grid.Rows[1].Cells[1].Value = "45";
            grid.Rows[1].Cells[3].Value = "10:00–20:00";
            Assert.True((bool)Host.Call(window, "SaveConfig"));
            Rule youTube = Config.Load().FindRule("youtube");
            Assert.Equal(45, youTube.Weekday);
            // An en dash typed in the grid is saved as a hyphen.
            Assert.Equal("10:00-20:00", youTube.HoursText());

            grid = Host.Field<DataGridView>(window, "grid");
            grid.Rows[0].Cells[3].Value = "25:00-10:00";
            // the error box is closed as its OK would
            var before = Application.OpenForms.Cast<Form>().ToList();
            new Thread(() =>
            {
                Form box = null;
                Host.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f))) != null, 30);
                box.Invoke((MethodInvoker)box.Close);
            }) { IsBackground = true }.Start();
            Assert.False((bool)Host.Call(window, "SaveConfig"));
            // A rejected save writes nothing, so the file still has no hours.
            Assert.False(Config.Load().FindRule("компьютер").HasHours);
            window.Dispose();
        }
    }
}
