/*
 * Shows whether the bypass is running and lets the user switch it on or off, pick a strategy and
 * toggle starting as a Windows service. The page passes every action on to MainForm (TurnOn,
 * TurnOff, SetAutostart, Select). ShowStatus rebuilds all visible state from m.Status. It runs
 * each time MainForm raises StatusChanged and each time the page becomes visible. While ShowStatus
 * writes into the combo box and checkbox it holds the updating flag, so their change handlers
 * ignore those writes and only real user edits save settings or restart the bypass.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZapretGui.Win;

namespace ZapretGui.UI
{
    /// <summary>Главная: «Включить/Выключить» и выбор стратегии.</summary>
    internal sealed class HomePage : Panel
    {
        private readonly MainForm m;
        /// <summary>
        /// True only inside ShowStatus. The strategy and autostart handlers return early while it
        /// is set, so a programmatic selection does not save the setting, restart the bypass or
        /// install a service.
        /// </summary>
        private bool updating;

        private readonly Dot dot = new Dot();
        private readonly Label title = Theme.Label("", Theme.Big);
        private readonly Label subtitle = Theme.Hint("");

        private readonly ComboBox strategy = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 340, Font = Theme.Base,
        };
        /// <summary>
        /// Its text and colour are not fixed: ShowStatus sets them on every refresh to match Busy
        /// and the current mode.
        /// </summary>
        private readonly Button toggle = Theme.Button("Включить", true);
        private readonly CheckBox autostart = new CheckBox
        {
            Text = "Запускать вместе с Windows (служба)", AutoSize = true,
            Margin = new Padding(0, 4, 0, 8),
        };
        private readonly Label update = Theme.Label("", Theme.Base, Theme.Accent);
        private readonly Label info = Theme.Hint("");

        public HomePage(MainForm main)
        {
            m = main;
            Dock = DockStyle.Fill;

            Panel scroll = Theme.Page("Главная", out FlowLayoutPanel page);
            Controls.Add(scroll);

            toggle.MinimumSize = new Size(200, 44);
            toggle.Font = Theme.H2;

            // —— состояние
            FlowLayoutPanel stateRow = Theme.Row(dot, Theme.Stack());
            ((FlowLayoutPanel)stateRow.Controls[1]).Controls.AddRange(new Control[] { title, subtitle });
            // The first card holds the status dot with title and subtitle, then the toggle, then
            // the autostart checkbox.
            page.Controls.Add(Theme.Card(stateRow,
                Theme.Row(toggle),
                autostart));

            // —— стратегия
            page.Controls.Add(Theme.Card(
                Theme.Label("Стратегия", Theme.H2),
                Theme.Hint("Способ обмануть блокировку. Разным провайдерам подходят разные. "
                         + "Не открываются YouTube или Discord — попробуйте другую или запустите «Подбор стратегии»."),
                strategy,
                Theme.Row(LinkButton("Подобрать автоматически", () => m.Select(1)))));

            // —— обновление
            update.Cursor = Cursors.Hand;
            // Index 3 is the fourth page MainForm adds, the settings page. The "pick
            // automatically" link uses index 1, the strategy test page.
            update.Click += (s, e) => m.Select(3);
            page.Controls.Add(Theme.Card(update, info));

            // —— действия
            toggle.Click += (s, e) =>
            {
                // Any mode other than Off, including External, counts as running, so the button
                // stops it. With an empty list SelectedItem is null, FindStrategy returns null and
                // TurnOn does nothing.
                if (m.Status.Mode == Mode.Off) m.TurnOn((string)strategy.SelectedItem, autostart.Checked);
                else m.TurnOff();
            };
            strategy.SelectedIndexChanged += (s, e) =>
            {
                if (updating) return;
                string name = (string)strategy.SelectedItem;
                m.Settings.Strategy = name;
                // The choice is saved even when the bypass is off. It is applied immediately only
                // in Session or Service mode, keeping the same mode. In External mode nothing is
                // restarted.
                m.Settings.Save();
                // Меняем стратегию — применяем сразу, если обход уже работает.
                if (m.Status.Mode == Mode.Session) m.TurnOn(name, false);
                else if (m.Status.Mode == Mode.Service) m.TurnOn(name, true);
            };
            autostart.CheckedChanged += (s, e) =>
            {
                if (updating) return;
                // Checking calls TurnOn as a service with the selected strategy. Unchecking
                // removes the service and, if the bypass was running, continues it as a session.
                m.SetAutostart(autostart.Checked, (string)strategy.SelectedItem);
            };

            // MainForm.SetTheme clears StatusChanged and rebuilds all pages, so each new HomePage
            // subscribes again here.
            m.StatusChanged += ShowStatus;
            // Refreshes on becoming visible so the page is current before the next timer tick.
            VisibleChanged += (s, e) => { if (Visible) ShowStatus(); };
        }

        /// <summary>
        /// A borderless accent-coloured button that runs the given action when clicked.
        /// </summary>
        private static Button LinkButton(string text, Action click)
        {
            Button b = Theme.Button(text, false);
            b.FlatAppearance.BorderSize = 0;
            b.ForeColor = Theme.Accent;
            b.Padding = new Padding(0);
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Works only from m.Status, m.Busy and m.LatestVersion, and calls no Controller method
        /// itself. It is therefore cheap enough for the 2-second poll.
        /// </summary>
        private void ShowStatus()
        {
            updating = true;
            try
            {
                Status st = m.Status;

                string[] names = m.Strategies().Select(x => x.Name).ToArray();
                // Items are replaced only when the strategy names or their order differ. Clearing
                // would otherwise drop the current selection on every poll.
                if (!names.SequenceEqual(strategy.Items.Cast<string>())) { strategy.Items.Clear(); strategy.Items.AddRange(names); }
                string selected = m.SelectedStrategy;
                // The target comes from MainForm.SelectedStrategy: the running strategy first,
                // then the service's, then the saved setting, then the first in the list.
                if (selected != null && (string)strategy.SelectedItem != selected) strategy.SelectedItem = selected;

                switch (st.Mode)
                {
                    case Mode.Service:
                        dot.Color = Theme.Ok;
                        title.Text = "Обход работает";
                        subtitle.Text = st.Strategy + " · служба Windows, включается сама при запуске компьютера";
                        break;
                    case Mode.Session:
                        dot.Color = Theme.Ok;
                        title.Text = "Обход работает";
                        subtitle.Text = st.Strategy + " · пока открыта программа (можно свернуть в трей)";
                        break;
                    case Mode.External:
                        dot.Color = Theme.Warn;
                        title.Text = "Работает winws.exe, запущенный не отсюда";
                        subtitle.Text = "Например, через general.bat. «Выключить» его остановит.";
                        break;
                    default:
                        dot.Color = Theme.Off;
                        title.Text = "Обход выключен";
                        subtitle.Text = st.ServiceInstalled
                            ? "Служба установлена (" + st.ServiceStrategy + "), но остановлена"
                            : "Нажмите «Включить»";
                        break;
                }
                // Requests a repaint so the dot shows its new colour.
                dot.Invalidate();

                // Reflects whether a service is installed, not the saved preference. The updating
                // flag keeps this write from calling SetAutostart.
                autostart.Checked = st.ServiceInstalled;

                // Busy wins over the mode: the button shows the current action's text, for example
                // "Запуск…", in the Off colour.
                if (m.Busy)
                {
                    toggle.Text = m.BusyText + "…"; Theme.SetPrimary(toggle, Theme.Off);
                }
                else if (st.Mode == Mode.Off)
                {
                    toggle.Text = "Включить"; Theme.SetPrimary(toggle, Theme.Go);
                }
                else
                {
                    toggle.Text = "Выключить"; Theme.SetPrimary(toggle, Theme.Bad);
                }
                // All three inputs are disabled while an action runs, because RunBusy silently
                // ignores a second request.
                toggle.Enabled = strategy.Enabled = autostart.Enabled = !m.Busy;

                string version = m.Folder.Version ?? "?";
                // The banner appears only after an update check has set LatestVersion and
                // Updater.IsNewer says it is newer than the installed version. The "?" fallback is
                // used only for the info line.
                if (m.LatestVersion != null && Updater.IsNewer(m.LatestVersion, m.Folder.Version))
                {
                    update.Text = "Доступна новая версия zapret " + m.LatestVersion + " → обновить в настройках";
                    update.Visible = true;
                }
                else update.Visible = false;

                info.Text = "zapret-discord-youtube " + version + " · " + m.Folder.Root;
            }
            finally { updating = false; }
        }
    }
}
