using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZapretGui.Core;
using ZapretGui.UI;
using ZapretGui.Win;

namespace ZapretGui.Tests
{
    /// <summary>Главная, трей, журнал и служба — через окно программы на папке с заглушкой winws.exe.</summary>
    public class BypassTests : IDisposable
    {
        readonly ZapretFolder tool = Stubs.Tool();
        readonly MainForm form;
        readonly string[] names;

        public BypassTests()
        {
            form = Ui.MainWindow(tool);
            names = form.Strategies().Select(s => s.Name).ToArray();
        }

        public void Dispose()
        {
            Ui.Run(() => { form.Controller.StopEverything(removeService: false); form.Dispose(); });
        }

        string LogText => Ui.Run(() => Ui.All(form).OfType<TextBox>().First(t => t.ReadOnly).Text);

        static int WinwsCount() => Process.GetProcessesByName("winws").Length;

        void WaitIdle(Mode mode) => Ui.WaitFor(() => !form.Busy && form.Status.Mode == mode);

        [Fact]
        public void Home_turns_bypass_on_restarts_it_with_another_strategy_and_turns_it_off()
        {
            HomePage home = Ui.Run(() => Ui.All(form).OfType<HomePage>().First());
            Ui.Run(() => Ui.Find<Button>(home, "Включить").PerformClick());
            WaitIdle(Mode.Session);
            Assert.Equal(names[0], form.Status.Strategy);
            Assert.Contains("--wf-tcp=80,443,12", LogText);         // развёрнутые аргументы и то, что написал winws
            Assert.Contains("winws: started", LogText);
            Assert.True(Ui.Run(() => Ui.All(home).Any(c => c is Label && c.Text == "Обход работает")));

            Ui.Run(() => { Ui.All(home).OfType<ComboBox>().First().SelectedItem = names[1]; });
            Ui.WaitFor(() => !form.Busy && form.Status.Strategy == names[1]);
            Assert.Equal(Mode.Session, form.Status.Mode);
            Assert.Equal(1, WinwsCount());

            Ui.Run(() => Ui.Find<Button>(home, "Выключить").PerformClick());
            WaitIdle(Mode.Off);
            Assert.Equal(0, WinwsCount());
            Assert.True(Ui.Run(() => Ui.All(home).Any(c => c is Label && c.Text == "Обход выключен")));
        }

        [Fact]
        public void A_winws_started_by_hand_is_external_and_turning_off_ends_it()
        {
            using (Process p = Process.Start(new ProcessStartInfo(tool.WinwsExe) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                Ui.Run(() => form.RefreshStatus());
                Assert.Equal(Mode.External, form.Status.Mode);
                Ui.Run(() => form.TurnOff());
                WaitIdle(Mode.Off);
                Assert.True(p.WaitForExit(3000));
            }
        }

        [Fact]
        public void A_strategy_whose_list_is_missing_fails_to_start()
        {
            File.Delete(Path.Combine(tool.Lists, "list-general.txt"));
            var x = Assert.Throws<InvalidOperationException>(() => form.Controller.StartSession(form.Strategies()[0]));
            Assert.Contains("код 1", x.Message);
            Assert.Equal(Mode.Off, form.Controller.GetStatus().Mode);
            Assert.Equal(0, WinwsCount());
        }

        [Fact]
        public void Service_install_ends_in_the_service_managers_error_here_and_leaves_nothing_behind()
        {
            // на Windows служба ставится через advapi32; здесь её нет — ошибка, а статус по-прежнему читается
            Assert.ThrowsAny<Exception>(() => form.Controller.InstallService(form.Strategies()[0]));
            Status st = form.Controller.GetStatus();
            Assert.False(st.ServiceInstalled);
            Assert.Equal(Mode.Off, st.Mode);
        }

        [Fact]
        public void Tray_menu_toggles_and_switches_strategy_and_closing_hides_to_the_tray()
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            MethodInfo build = typeof(MainForm).GetMethod("BuildTrayMenu", BindingFlags.NonPublic | BindingFlags.Instance);
            ToolStripItem Item(string text) => Ui.Run(() =>
            {
                build.Invoke(form, null);
                ToolStripItemCollection items = tray.ContextMenuStrip.Items;
                return items.Cast<ToolStripItem>().Concat(((ToolStripMenuItem)items[1]).DropDownItems.Cast<ToolStripItem>()).First(i => i.Text == text);
            });

            Ui.Run(() => Item("Включить обход").PerformClick());
            WaitIdle(Mode.Session);
            Assert.StartsWith("zapret: работает", tray.Text);
            Ui.Run(() => Item(names[2]).PerformClick());
            Ui.WaitFor(() => !form.Busy && form.Status.Strategy == names[2]);
            Assert.True(Ui.Run(() => ((ToolStripMenuItem)Item(names[2])).Checked));
            Ui.Run(() => Item("Выключить обход").PerformClick());
            WaitIdle(Mode.Off);
            Assert.Equal("zapret: выключен", tray.Text);

            Ui.Run(() => form.Close());
            Assert.False(form.IsDisposed || Ui.Run(() => form.Visible));
            Assert.True(AppSettings.Load(Path.Combine(tool.Root, "ZapretGUI.ini")).TrayHintShown);
            Ui.Run(() => Item("Открыть").PerformClick());
            Assert.True(Ui.Run(() => form.Visible));
        }

        [Fact]
        public void Log_copies_and_clears()
        {
            Ui.Run(() => form.Select(5));
            string text = LogText;
            Assert.Contains("zapret 1.8.0 в " + tool.Root, text);
            Ui.Run(() => Ui.Find<Button>(form, "Копировать").PerformClick());
            Assert.Equal(text, Ui.Run(() => Clipboard.GetText()));
            Ui.Run(() => Ui.Find<Button>(form, "Очистить").PerformClick());
            Assert.Equal("", LogText);
        }

        [Fact]
        public void Every_theme_rebuilds_the_window_paints_each_page_and_is_remembered()
        {
            foreach (ThemeDef t in Theme.All.AsEnumerable().Reverse())
            {
                Ui.Run(() =>
                {
                    form.SetTheme(t.Id);
                    for (int page = 0; page < 6; page++)
                    {
                        form.Select(page);
                        using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                            form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
                    }
                });
                Assert.Equal(t.Id, AppSettings.Load(Path.Combine(tool.Root, "ZapretGUI.ini")).Theme);
                Assert.Same(t, Theme.Current);
            }
        }
    }
}
