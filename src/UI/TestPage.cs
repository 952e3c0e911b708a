/*
 * Runs every zapret strategy in turn through a Tester, shows how many test sites each one reached,
 * marks the best one and lets the user switch to the selected strategy. Run stops the current
 * bypass and hands the strategy list to Tester on a background job via MainForm.RunBusy, and a
 * finally block puts the previous service or session back. Tester events come in off the UI thread
 * and are queued back with BeginInvoke into AddResult, which fills the results list and the table.
 * Finish then picks the best result, highlights it and writes a text report, and selecting a row
 * fills the per-site details list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZapretGui.Core;
using ZapretGui.Win;

namespace ZapretGui.UI
{
    /// <summary>Подбор рабочей стратегии. Как «Run Tests» в оригинале, только
    /// своими силами: curl проверяет сайты (utils\targets.txt).</summary>
    internal sealed class TestPage : Panel
    {
        /// <summary>
        /// Owning form: supplies the strategy list, current status, controller, log and the
        /// busy-job runner.
        /// </summary>
        private readonly MainForm m;
        private readonly Button start = Theme.Button("Начать проверку", true);
        private readonly Button stop = Theme.Button("Остановить", false);
        private readonly Button apply = Theme.Button("Включить выбранную", true);
        private readonly ProgressBar progress = new ProgressBar { Height = 8, Tag = "stretch", Margin = new Padding(0, 4, 0, 6) };
        private readonly Label current = Theme.Hint("");
        private readonly Label best = Theme.Label("", Theme.Bold, Theme.Ok);
        /// <summary>
        /// Summary table with one row per strategy; each row's Tag holds its StrategyResult so
        /// apply, ShowDetails and Finish can read it back.
        /// </summary>
        private readonly ListView table = MakeList("stretch", 280,
            new[] { ("Стратегия", 260), ("Работает", 110), ("Ошибки", 90), ("Пинг", 90), ("", 110) });
        private readonly ListView details = MakeList("stretch", 230,
            new[] { ("Сайт", 200), ("HTTP", 80), ("TLS 1.2", 80), ("TLS 1.3", 80), ("Пинг", 90) });

        /// <summary>
        /// Results in arrival order; Finish and SaveReport read it, and its count drives the
        /// progress bar in AddResult.
        /// </summary>
        private readonly List<StrategyResult> results = new List<StrategyResult>();
        /// <summary>
        /// Replaced on every Run; Finish reads it to tell a stopped run from a completed one.
        /// </summary>
        private CancellationTokenSource cts;

        public TestPage(MainForm main)
        {
            m = main;
            Dock = DockStyle.Fill;

            var page = Theme.Page("Подбор стратегии", out var pageBody);
            Controls.Add(page);

            stop.Enabled = apply.Enabled = false;
            pageBody.Controls.Add(Theme.Card(
                Theme.Label("По очереди включаются все стратегии, и для каждой проверяется, открываются ли "
                    + "Discord, YouTube, Google и Cloudflare (через curl, как «Run Tests» в оригинале). "
                    + "Займёт несколько минут; на это время обход будет переключаться, а потом вернётся как был."),
                Theme.Hint("Сайты для проверки — utils\\targets.txt в папке zapret."),
                Theme.Row(start, stop),
                progress,
                current,
                best));
            pageBody.Controls.Add(Theme.Card(table, Theme.Row(apply), Theme.Hint("Подробно по выбранной стратегии:"), details));

            start.Click += (s, e) => Run();
            // Cancellation only reaches Tester.Run through the token, so the strategy being tested
            // is allowed to finish first.
            stop.Click += (s, e) => { cts?.Cancel(); stop.Enabled = false; current.Text = "Останавливаю после текущей…"; };
            table.SelectedIndexChanged += (s, e) => ShowDetails();
            apply.Click += (s, e) =>
            {
                if (table.SelectedItems.Count == 0) return;
                // Keeps service mode if the service is installed, then switches the form to its
                // first page.
                m.TurnOn(((StrategyResult)table.SelectedItems[0].Tag).Strategy, m.Status.ServiceInstalled);
                m.Select(0);
            };
        }

        /// <summary>
        /// Builds a single-select, full-row details list with the given height and Tag, adding each
        /// (header, width) pair as a column.
        /// </summary>
        private static ListView MakeList(string tag, int height, params (string Text, int Width)[] columns)
        {
            var l = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                Height = height,
                Tag = tag,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 8)
            };
            foreach (var (text, width) in columns) l.Columns.Add(text, width);
            return l;
        }

        private void Run()
        {
            // Without curl nothing can be checked, so the run is refused before any state is
            // changed.
            if (Tester.CurlPath == null)
            {
                MessageBox.Show(this, "Не найден curl.exe (есть в Windows 10 1803 и новее).", "Подбор",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Another background job is already running, and a second one would fight over the
            // bypass.
            if (m.Busy) return;

            var strategies = m.Strategies();
            // Snapshot of the state before the run so the finally block can restore it; if the
            // active strategy can't be found, restore is null and a session is not restarted.
            Status before = m.Status;
            Strategy restore = m.FindStrategy(before.Strategy);

            results.Clear();
            table.Items.Clear();
            details.Items.Clear();
            best.Text = "";
            // Progress sets Value to i-1 while strategy i runs (with 12 strategies the bar sits at
            // 4 during the fifth), and AddResult raises it to the number of finished results.
            progress.Maximum = strategies.Count;
            progress.Value = 0;
            start.Enabled = apply.Enabled = false;
            stop.Enabled = true;

            cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            var tester = new Tester(m.Folder);
            // Tester raises these events on the worker thread, so every UI update is queued with
            // BeginInvoke.
            tester.Progress += (i, count, name) => BeginInvoke(new Action(() =>
            {
                progress.Value = i - 1;
                current.Text = $"[{i}/{count}] {name}";
            }));
            tester.StrategyDone += r => BeginInvoke(new Action(() => AddResult(r)));

            m.Log($"Подбор стратегии: {strategies.Count} шт.");
            m.RunBusy("Подбор стратегии", () =>
            {
                // The running bypass is stopped first so that only the strategy under test is
                // active.
                if (before.Mode == Mode.Service) m.Controller.StopService();
                m.Controller.StopSession();
                try
                {
                    tester.Run(strategies, token);
                }
                finally
                {
                    // вернуть как было — и при остановке тоже
                    if (before.Mode == Mode.Service) m.Controller.StartService();
                    else if (before.Mode == Mode.Session && restore != null) m.Controller.StartSession(restore);
                }
            }, Finish);

            // Start and stop are put back when status next changes with the form no longer busy;
            // the handler unsubscribes itself so repeated runs don't stack it.
            m.StatusChanged += RestoreButtons;
        }

        private void RestoreButtons()
        {
            // Status changes during the run are ignored until Busy clears.
            if (m.Busy) return;
            m.StatusChanged -= RestoreButtons;
            start.Enabled = true;
            stop.Enabled = false;
        }

        private void AddResult(StrategyResult r)
        {
            results.Add(r);
            var item = new ListViewItem(r.Strategy) { Tag = r };
            // A strategy that failed to start gets only one sub-item, so its row has two columns;
            // Finish pads it before writing the star.
            if (!r.Started)
            {
                item.SubItems.Add("не запустилась");
                item.ForeColor = Theme.Muted;
            }
            else
            {
                item.SubItems.Add($"{r.Ok} из {r.Total}");
                item.SubItems.Add(r.Errors.ToString());
                item.SubItems.Add($"{r.PingOk} из {r.Targets.Count}");
                // Grey if nothing was counted, green when every supported check passed, red when
                // none did, normal otherwise. Example: Total 12, Unsupported 2, Ok 10 is green; Ok
                // 0 is red.
                item.ForeColor = r.Total == 0 ? Theme.Muted
                    : r.Ok == r.Total - r.Unsupported ? Theme.Ok
                    : r.Ok == 0 ? Theme.Bad : Theme.Text;
            }
            table.Items.Add(item);
            // Clamped so more results than strategies can't push Value past Maximum.
            progress.Value = Math.Min(progress.Maximum, results.Count);
        }

        private void Finish()
        {
            // cts belongs to the run that just ended, so a Stop click shows as stopped.
            current.Text = cts.IsCancellationRequested ? "Остановлено." : "Готово.";
            // Tester.Best can return null; then no row is marked and apply stays disabled.
            StrategyResult top = Tester.Best(results);
            foreach (ListViewItem item in table.Items)
                if (item.Tag == top)
                {
                    item.Font = Theme.Bold;
                    while (item.SubItems.Count < 5) item.SubItems.Add("");
                    item.SubItems[4].Text = "★ лучшая";
                    item.Selected = true;
                    item.EnsureVisible();
                }
            best.Text = top != null
                ? $"Лучшая: {top.Strategy} — работает {top.Ok} из {top.Total}. Нажмите «Включить выбранную»."
                : "Ни одна стратегия не открыла сайты. Загляните в «Диагностику».";
            best.ForeColor = top != null ? Theme.Ok : Theme.Bad;
            apply.Enabled = top != null;
            // The report is written for stopped runs too and covers whatever results arrived.
            SaveReport(top);
        }

        private void ShowDetails()
        {
            details.Items.Clear();
            if (table.SelectedItems.Count == 0) { apply.Enabled = false; return; }
            var r = (StrategyResult)table.SelectedItems[0].Tag;
            // Apply is allowed only for a strategy that started and while no job is running.
            apply.Enabled = !m.Busy && r.Started;
            foreach (TargetResult t in r.Targets)
            {
                var item = new ListViewItem(t.Name);
                // The three HTTP columns take Http[0..2]; a missing entry comes back null and
                // Human shows it as a dash, and non-URL targets show dashes throughout.
                for (int i = 0; i < 3; i++)
                    item.SubItems.Add(t.IsUrl ? Human(t.Http.ElementAtOrDefault(i)) : "—");
                item.SubItems.Add(t.Ping ?? "—");
                // Only codes other than OK and UNSUP mark a URL target red, so an unsupported
                // check alone doesn't count as a failure.
                bool bad = t.IsUrl && t.Http.Any(h => h != "OK" && h != "UNSUP");
                item.ForeColor = bad ? Theme.Bad : Theme.Text;
                details.Items.Add(item);
            }
        }

        /// <summary>
        /// Anything not listed, including null, is shown as a dash.
        /// </summary>
        private static string Human(string code)
        {
            switch (code)
            {
                case "OK": return "✓";
                case "SSL": return "✗ SSL";
                case "UNSUP": return "нет";
                case "ERROR": return "✗";
                default: return "—";
            }
        }

        /// <summary>Отчёт пишем в utils\test results, как оригинал: потом можно сравнить прогоны
        /// и понять, что на этой сети работает, а что перестало.</summary>
        private void SaveReport(StrategyResult top)
        {
            try
            {
                // Reports go into a subfolder of utils, created if missing; names stamped to the
                // second keep separate runs apart.
                string dir = Path.Combine(m.Folder.Utils, "test results");
                Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                foreach (StrategyResult r in results)
                {
                    sb.AppendLine("Config: " + r.Strategy + ".bat (Type: standard)" +
                        (r.Started ? "" : " — failed to start"));
                    foreach (TargetResult t in r.Targets)
                        sb.AppendLine("  " + t.Name + " : " + string.Join(" ", t.Http) + " | Ping: " + (t.Ping ?? "n/a"));
                    sb.AppendLine();
                }
                sb.AppendLine("=== ANALYTICS ===");
                foreach (StrategyResult r in results)
                    sb.AppendLine($"{r.Strategy} : HTTP OK: {r.Ok}, ERR: {r.Errors}, UNSUP: {r.Unsupported}, Ping OK: {r.PingOk}");
                // With no best result nothing follows the colon, because a null string
                // concatenates as empty.
                sb.AppendLine("Best strategy: " + (top != null ? top.Strategy : null));

                string file = Path.Combine(dir, $"test_results_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                m.Log("Отчёт подбора: " + file);
            }
            catch (Exception ex)
            {
                // Any failure while writing is only logged, so Finish still completes.
                m.Log("Не удалось сохранить отчёт: " + ex.Message);
            }
        }
    }
}
