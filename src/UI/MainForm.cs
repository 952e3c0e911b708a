/*
 * Serves as the application window and hub. It owns the ZapretFolder, Controller and AppSettings
 * that every page reaches through it, a sidebar switching six page panels, the log box and a tray
 * icon. A 2-second timer polls Controller.GetStatus into Status and raises StatusChanged so pages
 * redraw. Long actions go through RunBusy, which runs the work on a pool task and sets Busy so
 * polling pauses and pages disable input. It then returns to the UI thread to refresh and report
 * errors. Closing by the user only hides to the tray, and a named system event lets another
 * process bring the window forward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZapretGui.Core;
using ZapretGui.Win;

namespace ZapretGui.UI
{
    internal sealed class MainForm : Form
    {
        public readonly ZapretFolder Folder;
        public readonly Controller Controller;
        public readonly AppSettings Settings;

        private Panel content;
        /// <summary>
        /// Remembered so SetTheme can reopen the same page after rebuilding.
        /// </summary>
        private int currentPage;
        /// <summary>
        /// A page's position in this list is the index that Select and the nav button use.
        /// </summary>
        private readonly List<(NavButton nav, Control page)> pages = new List<(NavButton, Control)>();
        private readonly NotifyIcon tray;
        private TextBox logBox;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// False when started hidden. SetVisibleCore then keeps the form invisible until
        /// ShowFromTray sets it.
        /// </summary>
        private bool allowShow;
        /// <summary>
        /// Set only by ExitApp, so OnFormClosing lets the close proceed instead of hiding to the
        /// tray.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Mode seen by the previous RefreshStatus, used to notice the bypass stopping on its own.
        /// </summary>
        private Mode lastMode;

        private readonly Icon iconOn = Theme.DotIcon(Theme.Ok);
        private readonly Icon iconOff = Theme.DotIcon(Theme.Off);

        /// <summary>
        /// Starts as an empty Status so pages built before the first poll have something to read.
        /// </summary>
        public Status Status { get; private set; } = new Status();
        public bool Busy { get; private set; }
        public string BusyText { get; private set; }
        public string LatestVersion { get; private set; }
        public event Action StatusChanged;

        public MainForm(ZapretFolder folder, AppSettings settings, bool startHidden)
        {
            Folder = folder;
            Settings = settings;
            Controller = new Controller(Folder);
            Controller.Log += Log;
            allowShow = !startHidden;

            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Zapret GUI";
            ClientSize = new Size(940, 640);
            MinimumSize = new Size(820, 560);
            StartPosition = FormStartPosition.CenterScreen;
            // Falls back to the grey dot icon if the executable gives no icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? iconOff;

            BuildUi();

            tray = new NotifyIcon
            {
                Icon = iconOff, Text = "zapret: выключен", Visible = true,
                ContextMenuStrip = new ContextMenuStrip(),
            };
            // The menu is rebuilt on every opening, so its items match the current mode, Busy
            // state and strategy list.
            tray.ContextMenuStrip.Opening += (s, e) => BuildTrayMenu();
            tray.MouseDoubleClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };

            timer = new System.Windows.Forms.Timer { Interval = 2000 };
            // Polling is skipped while Busy. RunBusy refreshes itself when the work ends.
            timer.Tick += (s, e) => { if (!Busy) RefreshStatus(); };
            timer.Start();

            ListenForSecondInstance();

            // Shows the home page, then polls once so it starts with real state instead of waiting
            // 2 seconds.
            Select(0);
            RefreshStatus();
            Log("zapret " + Folder.Version + " в " + Folder.Root);

            // Silent mode: a newer version shows a tray balloon rather than a result callback.
            if (Folder.CheckUpdatesEnabled) CheckUpdates(silent: true);
        }

        private void BuildUi()
        {
            // Also called again by SetTheme after every control has been disposed, so it must
            // build everything from scratch.
            SuspendLayout();
            Font = Theme.Base;
            BackColor = Theme.Back;

            content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back };

            SidebarPanel sidebar = new SidebarPanel
            {
                Dock = DockStyle.Left, Width = 200,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(0, 16, 0, 0),
            };
            sidebar.Controls.Add(new Logo());

            // Created before the pages so LogPage can place it and any Log call has a target.
            logBox = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = Theme.Mono, BackColor = Theme.CardBack, BorderStyle = BorderStyle.FixedSingle,
                Tag = "stretch", Height = 420, WordWrap = true,
            };

            // The add order fixes the indexes used by Select: 0 home, 1 strategy test, 2 lists, 3
            // settings, 4 diagnostics, 5 log.
            AddPage(sidebar, "Главная", new HomePage(this));
            AddPage(sidebar, "Подбор стратегии", new TestPage(this));
            AddPage(sidebar, "Свои списки", new ListsPage(this));
            AddPage(sidebar, "Настройки", new SettingsPage(this));
            AddPage(sidebar, "Диагностика", new DiagPage(this));
            AddPage(sidebar, "Журнал", LogPage());

            // The Fill panel is added before the Left sidebar so the sidebar claims its width
            // first and the content fills the rest.
            Controls.Add(content);
            Controls.Add(sidebar);
            Theme.Skin(this);
            ResumeLayout();
        }

        /// <summary>Смена темы на лету: снести и построить интерфейс заново.</summary>
        public void SetTheme(string name)
        {
            // A theme change is refused while an action runs, since every control is disposed and
            // rebuilt.
            if (Busy)
            {
                MessageBox.Show(this, "Дождитесь окончания текущего действия.", "Тема", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Settings.Theme = name;
            Settings.Save();
            Theme.Apply(name);

            // The log text and page index are saved before disposal and restored afterwards.
            // Clearing StatusChanged detaches the old pages, and the new ones subscribe in their
            // constructors.
            string log = logBox.Text;
            int page = currentPage;
            StatusChanged = null;

            SuspendLayout();
            // Iterates over a copy because disposing a control removes it from Controls.
            foreach (Control c in Controls.Cast<Control>().ToList()) c.Dispose();
            pages.Clear();
            BuildUi();
            logBox.Text = log;
            Select(page);
            RefreshStatus();
            ResumeLayout();
        }

        private void AddPage(FlowLayoutPanel sidebar, string title, Control page)
        {
            NavButton nav = new NavButton(title);
            // Each button captures its own index at creation, not the page count at click time.
            int index = pages.Count;
            nav.Click += (s, e) => Select(index);
            sidebar.Controls.Add(nav);

            page.Visible = false;
            content.Controls.Add(page);
            pages.Add((nav, page));
        }

        /// <summary>
        /// Exactly one page and its nav button are marked active. An index out of range hides every
        /// page.
        /// </summary>
        public void Select(int index)
        {
            currentPage = index;
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].page.Visible = i == index;
                pages[i].nav.Active = i == index;
            }
        }

        private Control LogPage()
        {
            Panel scroll = Theme.Page("Журнал", out FlowLayoutPanel page);
            Button copy = Theme.Button("Копировать", false);
            Button clear = Theme.Button("Очистить", false);
            // The length check matters because Clipboard.SetText throws on an empty string.
            copy.Click += (s, e) => { if (logBox.TextLength > 0) Clipboard.SetText(logBox.Text); };
            clear.Click += (s, e) => logBox.Clear();
            page.Controls.Add(Theme.Card(Theme.Hint("Что делала программа и что писал winws.exe (в режиме без службы)."), logBox, Theme.Row(copy, clear)));
            return scroll;
        }

        public void Log(string msg)
        {
            // Controller events and background tasks call Log from other threads, so the call is
            // re-posted to the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(() => Log(msg))); return; }
            // Once past 200000 characters the oldest half is dropped. At 200001 characters the
            // last 100001 remain before the new line is appended.
            if (logBox.TextLength > 200000) logBox.Text = logBox.Text.Substring(100000);
            logBox.AppendText($"{DateTime.Now:HH:mm:ss}  {msg}\r\n");
        }

        // ------------------------------------------------------ стратегии

        public List<Strategy> Strategies() => Folder.Strategies();
        /// <summary>
        /// Matching ignores case. A null name gives null without listing, otherwise the folder's
        /// strategies are listed again on each call.
        /// </summary>
        public Strategy FindStrategy(string name) => name == null ? null : Strategies().FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Стратегия, которая выбрана в списке.</summary>
        public string SelectedStrategy => Status.Strategy ?? Status.ServiceStrategy ?? FindStrategy(Settings.Strategy)?.Name ?? Strategies().FirstOrDefault()?.Name;

        // ------------------------------------------------------ состояние

        public void RefreshStatus()
        {
            // On failure the previous Status stays and the error is logged. The tray and pages
            // still refresh.
            try { Status = Controller.GetStatus(); } catch (Exception x) { Log("Статус: " + x.Message); }

            bool on = Status.Mode != Mode.Off;
            tray.Icon = on ? iconOn : iconOff;
            string tip = on ? "zapret: работает" + (Status.Strategy != null ? " — " + Status.Strategy : "") : "zapret: выключен";
            // Tray text is cut to 63 characters, the length NotifyIcon.Text accepts.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;

            // Logged only on a switch from running to Off while no action of this program is in
            // progress, meaning the bypass stopped by other means.
            if (lastMode != Mode.Off && Status.Mode == Mode.Off && !Busy) Log("Обход выключился");
            lastMode = Status.Mode;

            StatusChanged?.Invoke();
        }

        // ------------------------------------------------------ действия

        /// <summary>Выполняет долгую операцию в фоне и блокирует кнопки на время работы.</summary>
        public void RunBusy(string what, Action work, Action after = null)
        {
            // A second call while busy is dropped without any message.
            if (Busy) return;
            Busy = true; BusyText = what;
            // Raised before the work starts so pages disable their buttons and show BusyText.
            StatusChanged?.Invoke();

            Task.Run(work).ContinueWith(t =>
            {
                // The continuation runs on a pool thread, so the state changes and dialogs are
                // posted to the UI thread. Busy is cleared before RefreshStatus so pages
                // re-enable. The after action runs only when the work did not fault.
                BeginInvoke(new Action(() =>
                {
                    Busy = false; BusyText = null;
                    RefreshStatus();
                    if (t.IsFaulted)
                    {
                        Exception x = t.Exception.GetBaseException();
                        Log("Ошибка: " + x.Message);
                        MessageBox.Show(this, x.Message, what, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else after?.Invoke();
                }));
            });
        }

        public void TurnOn(string strategy, bool asService)
        {
            // An unknown or null name does nothing, with no message.
            Strategy s = FindStrategy(strategy);
            if (s == null) return;
            Settings.Strategy = s.Name;
            Settings.Save();

            if (asService)
            {
                // The installed service is only started when it already uses this strategy and no
                // session is running. Otherwise the service is installed again with the new
                // strategy.
                if (Status.ServiceInstalled && s.Name.Equals(Status.ServiceStrategy, StringComparison.OrdinalIgnoreCase) && Status.Mode != Mode.Session)
                    RunBusy("Запуск", () => Controller.StartService(), null);
                else
                    RunBusy("Установка службы", () => Controller.InstallService(s), null);
            }
            else
            {
                RunBusy("Запуск", () => Controller.StartSession(s), null);
            }
        }

        public void TurnOff()
        {
            // Stops whatever is running but leaves an installed service in place.
            RunBusy("Остановка", () => Controller.StopEverything(removeService: false), null);
        }

        /// <summary>
        /// Turning on is the same as starting as a service. Turning off removes the service, and if
        /// the bypass was running it continues as a session with the same strategy. Example: in
        /// Service mode with "A", unchecking runs StopEverything(removeService: true) then
        /// StartSession(A).
        /// </summary>
        public void SetAutostart(bool on, string strategy)
        {
            if (on)
            {
                TurnOn(strategy, true);
                return;
            }
            // Read before RunBusy because Status is replaced by polling and refreshes during the
            // work.
            bool wasOn = Status.Mode != Mode.Off;
            Strategy s = FindStrategy(strategy);
            RunBusy("Удаление службы", () =>
            {
                Controller.StopEverything(removeService: true);
                if (wasOn && s != null) Controller.StartSession(s);
            }, null);
        }

        public void OfferRestart()
        {
            // Only asks when the bypass runs from this program; Off and External return at once.
            if (Status.Mode != Mode.Session && Status.Mode != Mode.Service) return;
            if (MessageBox.Show(this, "Перезапустить обход, чтобы применить изменения?", "zapret",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Prefers the running strategy, falling back to the selected one.
            Strategy s = FindStrategy(Status.Strategy) ?? FindStrategy(SelectedStrategy);
            if (s == null) return;
            // Service mode reinstalls the service, while session mode starts the session again.
            if (Status.Mode == Mode.Service)
                RunBusy("Перезапуск", () => Controller.InstallService(s), null);
            else
                RunBusy("Перезапуск", () => Controller.StartSession(s), null);
        }

        // ------------------------------------------------------ обновления

        public void CheckUpdates(bool silent, Action<string> done = null)
        {
            // The callback gets null on failure or the latest version on success. Either way the
            // callback runs on the UI thread.
            Task.Run(() => Updater.LatestVersion()).ContinueWith(t => BeginInvoke(new Action(() =>
            {
                if (t.IsFaulted)
                {
                    Log("Не удалось проверить обновления: " + t.Exception.GetBaseException().Message);
                    done?.Invoke(null);
                    return;
                }
                LatestVersion = t.Result;
                bool newer = Updater.IsNewer(LatestVersion, Folder.Version);
                Log(newer ? "Доступна новая версия zapret: " + LatestVersion : "Установлена последняя версия zapret (" + Folder.Version + ")");
                // The balloon is shown only for silent checks started at launch. A manual check
                // reports through the done callback.
                if (newer && silent) tray.ShowBalloonTip(5000, "zapret", "Доступна версия " + LatestVersion + ". Обновить можно в настройках.", ToolTipIcon.Info);
                StatusChanged?.Invoke();
                done?.Invoke(LatestVersion);
            })));
        }

        public void UpdateZapret()
        {
            // Status and strategy name are captured before the work starts, because everything is
            // stopped and the service removed before the update.
            Status before = Status;
            string strategy = before.Strategy ?? SelectedStrategy;
            RunBusy("Обновление zapret", () =>
            {
                Controller.StopEverything(removeService: true);
                Updater.InstallLatest(Folder.Root, Log);
                // The strategy is looked up by name in the newly installed files, falling back to
                // the first one if it no longer exists.
                Strategy s = FindStrategy(strategy) ?? Strategies().FirstOrDefault();
                // An installed service is reinstalled, and a session is restarted. A bypass that
                // was off stays off.
                if (before.ServiceInstalled && s != null) Controller.InstallService(s);
                else if (before.Mode == Mode.Session && s != null) Controller.StartSession(s);
            }, () => { LatestVersion = Folder.Version; });
        }

        // ------------------------------------------------------ трей

        private void BuildTrayMenu()
        {
            ContextMenuStrip m = tray.ContextMenuStrip;
            m.Items.Clear();

            // A snapshot taken when the menu opens. The toggle acts on this value, not on the
            // status at click time.
            bool on = Status.Mode != Mode.Off;
            ToolStripMenuItem toggle = new ToolStripMenuItem(on ? "Выключить обход" : "Включить обход") { Enabled = !Busy };
            // Turning on reuses the service mode if a service is installed, otherwise it starts a
            // session.
            toggle.Click += (s, e) => { if (on) TurnOff(); else TurnOn(SelectedStrategy, Status.ServiceInstalled); };
            m.Items.Add(toggle);

            ToolStripMenuItem strat = new ToolStripMenuItem("Стратегия") { Enabled = !Busy };
            foreach (Strategy s in Strategies())
            {
                // Marks the strategy that SelectedStrategy picks, using an exact, case-sensitive
                // comparison.
                ToolStripMenuItem it = new ToolStripMenuItem(s.Name) { Checked = s.Name == SelectedStrategy };
                string name = s.Name;
                it.Click += (a, b) => TurnOn(name, Status.ServiceInstalled);
                strat.DropDownItems.Add(it);
            }
            m.Items.Add(strat);

            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Открыть", null, (s, e) => ShowFromTray());
            m.Items.Add("Выход", null, (s, e) => ExitApp());
        }

        public void ShowFromTray()
        {
            // Allowing visibility first is required, since SetVisibleCore otherwise keeps the form
            // hidden.
            allowShow = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApp()
        {
            // Only session mode asks for confirmation before exiting.
            if (Status.Mode == Mode.Session)
            {
                if (MessageBox.Show(this, "Обход работает без службы и выключится вместе с программой. Выйти?", "zapret",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            Controller.StopSession();
            // Set before Application.Exit so OnFormClosing does not cancel the close.
            exiting = true;
            tray.Visible = false;
            Application.Exit();
        }

        protected override void SetVisibleCore(bool value)
        {
            // While hiding, the window handle is still created so BeginInvoke from Log, RunBusy
            // and the event listener works before the form is ever shown.
            if (!allowShow)
            {
                value = false;
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the window. Other reasons, such as system shutdown or
            // Application.Exit, continue.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!Settings.TrayHintShown)
                {
                    tray.ShowBalloonTip(5000, "zapret", "Программа свернулась в трей. Выход — правой кнопкой по значку.", ToolTipIcon.Info);
                    Settings.TrayHintShown = true;
                    Settings.Save();
                }
                return;
            }
            // ExitApp has already stopped the session, so this covers only closes it did not
            // start.
            if (!exiting) Controller.StopSession();
            tray.Visible = false;
            base.OnFormClosing(e);
        }

        private void ListenForSecondInstance()
        {
            // An auto-reset event in the Global namespace: each time another process sets it, one
            // wait below returns.
            EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\ZapretGUI-show");
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    ev.WaitOne();
                    // BeginInvoke throws once the form handle is gone, which ends the loop.
                    try { BeginInvoke(new Action(ShowFromTray)); }
                    catch { break; }
                }
            });
            // A background thread so the endless wait does not keep the process alive after exit.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// The path is quoted so folders with spaces reach Explorer as one argument.
        /// </summary>
        public static void OpenFolder(string path) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\""));
    }
}
