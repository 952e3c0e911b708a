/*
 * Drives the main window on the shared interface thread. The strategy check page tests every
 * strategy against the local release server, writes a report, marks the best row and switches it
 * on. The own lists page saves edited lists and reloads them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZapretGui.Core;
using ZapretGui.UI;
using ZapretGui.Win;

namespace ZapretGui.Tests
{
    /// <summary>Подбор стратегии и свои списки — кнопками своих страниц.</summary>
    public class PageTests
    {
        [Fact]
        public void Strategy_test_checks_every_strategy_marks_the_best_writes_the_report_and_turns_it_on()
        {
            // The working directory moves to an empty folder holding curl.exe, so the old one is
            // kept here and restored in finally.
            string cwd = Environment.CurrentDirectory;
            using (var server = new ReleaseServer("1.8.0"))
            {
                // The check targets in this folder point at the release server's port.
                ZapretFolder tool = Stubs.Tool(server.Port);
                // одна стратегия не запускается: её список удалён
                File.WriteAllText(Path.Combine(tool.Root, "general (ALT2).bat"),
                    "\"%BIN%winws.exe\" --hostlist=\"%LISTS%missing.txt\"\r\n");
                Environment.CurrentDirectory = Stubs.TempDir();
                File.Copy(Path.Combine(Stubs.Repo, "stubs", "tools", "curl.exe"), "curl.exe");
                MainForm form = Ui.MainWindow(tool);
                try
                {
                    // Page 1 holds the strategy check. It runs in the background, so the test
                    // polls for up to 120 seconds until Busy clears and the reports folder exists.
                    Ui.Run(() => { form.Select(1); Ui.Find<Button>(form, "Начать проверку").PerformClick(); });
                    string reports = Path.Combine(tool.Utils, "test results");
                    Ui.WaitFor(() => !form.Busy && Directory.Exists(reports), 120);

                    // general passes all 6 HTTP and 3 ping checks, ALT2, whose list is missing,
                    // fails to start, and general is named best.
                    string report = File.ReadAllText(Directory.GetFiles(reports).Single());
                    Assert.Contains("general : HTTP OK: 6, ERR: 0, UNSUP: 0, Ping OK: 3", report);
                    Assert.Contains("Config: general (ALT2).bat (Type: standard) — failed to start", report);
                    Assert.Contains("Best strategy: general", report);
                    ListView table = Ui.Run(() => Ui.All(form).OfType<ListView>().First());
                    // Rows with five columns are results; exactly one carries the best mark.
                    Assert.Equal(new[] { "★ лучшая" }, Ui.Run(() => table.Items.Cast<ListViewItem>()
                        .Where(i => i.SubItems.Count == 5).Select(i => i.SubItems[4].Text).ToArray()));

                    Ui.Run(() => Ui.Find<Button>(form, "Включить выбранную").PerformClick());
                    Ui.WaitFor(() => !form.Busy && form.Status.Mode == Mode.Session);
                    Assert.Equal("general", form.Status.Strategy);
                }
                finally
                {
                    // StopEverything runs before Dispose so no winws process from this test
                    // outlives it.
                    Ui.Run(() => { form.Controller.StopEverything(false); form.Dispose(); });
                    Environment.CurrentDirectory = cwd;
                }
            }
        }

        [Fact]
        public void Own_lists_save_cleaned_keep_a_placeholder_and_reload_without_it()
        {
            ZapretFolder tool = Stubs.Tool();
            MainForm form = Ui.MainWindow(tool);
            try
            {
                Ui.Run(() => form.Select(2));
                TextBox[] boxes = Ui.Run(() => Ui.All(form).OfType<TextBox>().Where(t => !t.ReadOnly && t.Multiline).ToArray());
                // A new user list file holds a placeholder that the box does not show.
                Assert.Equal("", boxes[0].Text);      // заглушка из нового файла не видна
                Ui.Run(() =>
                {
                    boxes[0].Text = "  one.example  \r\n\r\n\ttwo.example\n";
                    boxes[1].Text = "# только комментарий";
                    Ui.Find<Button>(form, "Сохранить").PerformClick();
                });
                // Saving trims lines, drops empty ones and ends each with CRLF. The comment-only
                // exclude list gets a placeholder domain, and the IP exclude list gets an address.
                Assert.Equal("one.example\r\ntwo.example\r\n", File.ReadAllText(Path.Combine(tool.Lists, ZapretFolder.UserList)));
                Assert.Equal("# только комментарий\r\ndomain.example.abc\r\n", File.ReadAllText(Path.Combine(tool.Lists, ZapretFolder.UserExclude)));
                Assert.Equal("203.0.113.113/32\r\n", File.ReadAllText(Path.Combine(tool.Lists, ZapretFolder.UserIpsetExclude)));
                // Reloaded boxes hide placeholders and the final line break.
                Assert.Equal("one.example\r\ntwo.example", Ui.Run(() => boxes[0].Text));
                Assert.Equal("# только комментарий", Ui.Run(() => boxes[1].Text));
            }
            finally { Ui.Run(() => form.Dispose()); }
        }
    }
}
