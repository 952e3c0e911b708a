/*
 * Builds the settings panel: theme, game filter, ipset mode, fake packets, updates and the zapret
 * folder. Most cards read from and write to the zapret folder held by the main form. Each time the
 * panel becomes visible, LoadSettings refills the controls from disk with the loading flag set, so
 * change handlers that save at once ignore those updates. Handlers that change folder files log
 * through the main form and call OfferRestart. The ipset and hosts updates run through RunBusy,
 * whose second delegate then reloads the page or prompts the user. The main form's StatusChanged
 * event keeps the update status and button in step with its busy state.
 */
using System;
using System.Windows.Forms;
using ZapretGui.Core;
using ZapretGui.Win;

namespace ZapretGui.UI
{
    /// <summary>
    /// Параметры обхода, обновления и файлы — не повседневные, но нужны.
    /// </summary>
    internal sealed class SettingsPage : Panel
    {
        /// <summary>
        /// Main form that supplies the zapret folder, logging, busy state, the latest known version
        /// and restart prompts.
        /// </summary>
        private readonly MainForm m;
        /// <summary>
        /// True only while LoadSettings is writing to controls; the change handlers check it so
        /// that filling the page saves nothing back.
        /// </summary>
        bool loading;

        /// <summary>
        /// Game filter modes; SaveGame maps them back to a mode and stores Disabled when none of
        /// All, TCP or UDP is checked.
        /// </summary>
        readonly RadioButton gOff = Radio("Выключен"), gAll = Radio("TCP и UDP"), gTcp = Radio("Только TCP"), gUdp = Radio("Только UDP");
        /// <summary>
        /// Raw port range text, checked by GameFilter.ValidateRange only when Apply is clicked;
        /// typing alone saves nothing.
        /// </summary>
        readonly TextBox tcpPorts = Ports(), udpPorts = Ports();

        /// <summary>
        /// Ipset modes; checking one writes the mode at once through SetIpset, unlike the game
        /// filter, which waits for Apply.
        /// </summary>
        readonly RadioButton ipLoaded = Radio("По списку IP — обход для адресов из lists\\ipset-all.txt"),
            ipNone = Radio("Выключен — только по спискам сайтов"),
            ipAny = Radio("Для всех IP — шире, но может мешать другим сайтам");

        /// <summary>
        /// Both combos list the same fake-packet file names; a selection replaces the matching
        /// active fake through SetFake.
        /// </summary>
        readonly ComboBox fakeDiscord = Combo(), fakeGame = Combo();
        readonly CheckBox autoUpdate = new CheckBox { Text = "Проверять обновления zapret при запуске", AutoSize = true };
        readonly Label updateStatus = Theme.Hint("");
        /// <summary>
        /// Stays hidden until ShowUpdate finds a release newer than the installed version.
        /// </summary>
        readonly Button updateNow = Theme.Button("Обновить zapret", true);

        /// <summary>
        /// Builds the cards top to bottom and then wires the handlers; settings are read on each
        /// VisibleChanged to visible, not here.
        /// </summary>
        public SettingsPage(MainForm main)
        {
            m = main;
            Dock = DockStyle.Fill;
            Panel page = Theme.Page("Настройки", out FlowLayoutPanel space);
            Controls.Add(page);

            var themes = Theme.Row();
            foreach (var t in Theme.All)
            {
                RadioButton rb = Radio(t.Title);
                // Only the current theme starts checked, and the radios in this row exclude each
                // other as one group.
                rb.Checked = t == Theme.Current;
                // The handler captures this id string rather than the theme object.
                string id = t.Id;
                rb.CheckedChanged += (s, e) =>
                {
                    // BeginInvoke defers the theme switch until this CheckedChanged handler has
                    // returned, because SetTheme may rebuild or restyle the controls that are
                    // raising the event. Comparing with Theme.Current.Id skips the call when LoadSettings
                    // re-checks the radio that is already current.
                    if (rb.Checked && id != Theme.Current.Id)
                        BeginInvoke(new Action(() => m.SetTheme(id)));
                };
                themes.Controls.Add(rb);
            }
            space.Controls.Add(Theme.Card(Theme.Label("Оформление", Theme.H2), themes));

            // Game filter changes are saved only from this button, after both port fields pass
            // validation.
            Button apply = Theme.Button("Применить", true);
            space.Controls.Add(Theme.Card(
                Theme.Label("Игровой фильтр", Theme.H2),
                Theme.Hint("Обход для игр и программ на нестандартных портах. Включайте, если не работают игры — остальное может стать медленнее."),
                Theme.Row(gOff, gAll, gTcp, gUdp),
                Theme.Row(Theme.Label("Порты TCP:"), tcpPorts, Theme.Label("UDP:"), udpPorts),
                Theme.Hint("Например 1024-65535 или 1024-1934,1936-65535."),
                apply));

            Button refresh = Theme.Button("Обновить список IP", false);
            space.Controls.Add(Theme.Card(
                Theme.Label("Список IP (ipset)", Theme.H2),
                ipLoaded, ipNone, ipAny, refresh));

            space.Controls.Add(Theme.Card(
                Theme.Label("Подменные пакеты", Theme.H2),
                Theme.Hint("Какой «фальшивый» пакет отправлять перед настоящим. Менять, если не работает голос в Discord или игры."),
                Theme.Row(Theme.Label("Discord UDP:"), fakeDiscord),
                Theme.Row(Theme.Label("Игровой UDP:"), fakeGame)));

            Button check = Theme.Button("Проверить обновления", false);
            Button hosts = Theme.Button("Обновить hosts", false);
            Button folder = Theme.Button("Открыть папку zapret", false);
            Button otherFolder = Theme.Button("Другая папка zapret…", false);
            updateNow.Visible = false;
            space.Controls.Add(Theme.Card(
                Theme.Label("Обновления и файлы", Theme.H2),
                autoUpdate, Theme.Row(check, updateNow), updateStatus,
                Theme.Hint("hosts — записи из репозитория zapret для Discord (голосовые сервера и т.п.)."),
                Theme.Row(hosts, folder, otherFolder)));

            apply.Click += (s, e) => SaveGame();
            // The event fires for both the radio being unchecked and the one being checked; acting
            // only on the checked one makes each switch call SetIpset once.
            foreach (RadioButton rb in new[] { ipLoaded, ipNone, ipAny })
                rb.CheckedChanged += (s, e) => { if (rb.Checked) SetIpset(); };
            // The IP list download runs as a busy task; afterwards the page is reloaded to show
            // the new state and a restart is offered.
            refresh.Click += (s, e) => m.RunBusy("Обновление списка IP", () =>
            {
                int n = Updater.UpdateIpset(m.Folder);
                m.Log($"Список IP обновлён: {n} строк");
            }, () => { LoadSettings(); m.OfferRestart(); });
            // SetFake ignores these events while LoadSettings refills the lists, because changing
            // the items and selection raises them.
            fakeDiscord.SelectedIndexChanged += (s, e) => SetFake(Fakes.Discord, fakeDiscord);
            fakeGame.SelectedIndexChanged += (s, e) => SetFake(Fakes.Game, fakeGame);
            // While LoadSettings fills the controls, changing the checkbox must not write the same value
            // back to the settings.
            autoUpdate.CheckedChanged += (s, e) => { if (!loading) m.Folder.CheckUpdatesEnabled = autoUpdate.Checked; };
            check.Click += (s, e) =>
            {
                // Interim text; ShowUpdate is passed as the callback that later replaces it with
                // the result of the check.
                updateStatus.Text = "Проверяю…";
                m.CheckUpdates(false, ShowUpdate);
            };
            updateNow.Click += (s, e) =>
            {
                // Offers the latest version found by the last check; only Yes goes on to
                // MainForm.UpdateZapret.
                if (MessageBox.Show(this, "Обновить zapret до " + m.LatestVersion
                    + "? Свои списки и настройки сохранятся, обход ненадолго выключится.",
                    "Обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                m.UpdateZapret();
            };
            hosts.Click += (s, e) => UpdateHosts();
            folder.Click += (s, e) => MainForm.OpenFolder(m.Folder.Root);
            otherFolder.Click += (s, e) => ChangeFolder();

            // The update status is refreshed only while the page is shown and no busy task is
            // running; while one runs, the update button is disabled, as RunBusy would drop its click.
            m.StatusChanged += () =>
            {
                if (Visible && !m.Busy) ShowUpdate(m.LatestVersion);
                else updateNow.Enabled = !m.Busy;
            };
            // Reloading on each show makes the controls reflect the folder's files as they are
            // when the page appears, not as they were when it was built.
            VisibleChanged += (s, e) =>
            {
                if (Visible) LoadSettings();
            };
        }

        /// <summary>
        /// Shared radio style; the right margin spaces radios laid out side by side in a row.
        /// </summary>
        static RadioButton Radio(string text)
        {
            return new RadioButton { Text = text, AutoSize = true, Margin = new Padding(0, 2, 16, 4) };
        }

        static TextBox Ports()
        {
            return new TextBox { Width = 170, Font = Theme.Mono, Margin = new Padding(0, 0, 14, 6) };
        }

        /// <summary>
        /// DropDownList prevents typed names, so SelectedItem is either one of the listed fakes or
        /// null.
        /// </summary>
        static ComboBox Combo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Margin = new Padding(0, 0, 0, 6) };
        }

        /// <summary>
        /// Reads the game filter, ipset mode, fake lists and update options from the folder into
        /// the controls. An exception is logged, not shown, and controls already filled keep their
        /// new values. Loading is reset in finally, so the handlers work again either way.
        /// </summary>
        void LoadSettings()
        {
            loading = true;
            try
            {
                GameFilter g = GameFilter.Load(m.Folder);
                (g.Mode == GameMode.All ? gAll : g.Mode == GameMode.Tcp ? gTcp : g.Mode == GameMode.Udp ? gUdp : gOff).Checked = true;
                tcpPorts.Text = g.TcpRange;
                udpPorts.Text = g.UdpRange;

                IpsetMode ip = Ipset.Get(m.Folder);
                (ip == IpsetMode.None ? ipNone : ip == IpsetMode.Loaded ? ipLoaded : ipAny).Checked = true;
                // The list-based mode can be chosen only when it is already active or a backup of
                // the list exists; otherwise its radio is disabled.
                ipLoaded.Enabled = ip == IpsetMode.Loaded || Ipset.HasBackup(m.Folder);

                string[] names = Fakes.Available(m.Folder).ToArray();
                foreach (var pair in new[] {
                    new { Combo = fakeDiscord, Active = Fakes.Discord },
                    new { Combo = fakeGame, Active = Fakes.Game } })
                {
                    // Clearing and refilling on every load picks up fake files that were added or
                    // removed.
                    pair.Combo.Items.Clear();
                    pair.Combo.Items.AddRange(names);
                    string cur = Fakes.Current(m.Folder, pair.Active);
                    // When the active fake is unknown, the combo stays without a selection after
                    // Clear.
                    if (cur != null) pair.Combo.SelectedItem = cur;
                }
                autoUpdate.Checked = m.Folder.CheckUpdatesEnabled;
                // Shows the last version found by the main form; null shows just the installed
                // version.
                ShowUpdate(m.LatestVersion);
            }
            catch (Exception ex)
            {
                m.Log("Настройки: " + ex.Message);
            }
            finally
            {
                loading = false;
            }
        }

        void SaveGame()
        {
            // ValidateRange returns null for invalid text, and otherwise the value that is saved
            // and logged. Both fields are checked before anything is written, so a bad UDP range
            // also blocks a valid TCP one.
            string tcp = GameFilter.ValidateRange(tcpPorts.Text), udp = GameFilter.ValidateRange(udpPorts.Text);
            if (tcp == null || udp == null)
            {
                MessageBox.Show(this, "Порты: числа до 65535 или диапазоны через запятую, например 1024-65535.", "Игровой фильтр", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var g = new GameFilter { Mode = gAll.Checked ? GameMode.All : gTcp.Checked ? GameMode.Tcp : gUdp.Checked ? GameMode.Udp : GameMode.Disabled, TcpRange = tcp, UdpRange = udp };
            g.Save(m.Folder);
            m.Log($"Игровой фильтр: {g.Mode}, TCP {tcp}, UDP {udp}");
            // Reloads so the fields show the saved, validated ranges instead of the raw text.
            LoadSettings();
            m.OfferRestart();
        }

        void SetIpset()
        {
            // This guard also covers the LoadSettings call at the end of this method, which re-checks a
            // radio and would otherwise call back into SetIpset.
            if (loading) return;
            // Any covers the case where neither of the other two radios is checked.
            IpsetMode mode = ipLoaded.Checked ? IpsetMode.Loaded : ipNone.Checked ? IpsetMode.None : IpsetMode.Any;
            try
            {
                Ipset.Set(m.Folder, mode);
                m.Log("Режим ipset: " + mode);
                m.OfferRestart();
            }
            catch (Exception ex)
            {
                // The failure is shown, but the page is still reloaded below, so the radios return
                // to the mode actually stored in the folder.
                MessageBox.Show(this, ex.Message, "Список IP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            LoadSettings();
        }

        /// <summary>
        /// active names the fake slot to replace, Fakes.Discord or Fakes.Game, and combo supplies
        /// the chosen file. Nothing is reloaded afterwards, so after a failure the combo keeps the
        /// rejected choice until the page is shown again.
        /// </summary>
        void SetFake(string active, ComboBox combo)
        {
            if (loading || combo.SelectedItem == null) return;
            try
            {
                Fakes.Replace(m.Folder, active, (string)combo.SelectedItem);
                m.Log($"{active} ← {combo.SelectedItem}");
                m.OfferRestart();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Подменные пакеты", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Called with the latest version, from LoadSettings, the manual check or StatusChanged.
        /// Compares it with the installed version through Updater.IsNewer to set the text, its
        /// colour and whether the update button appears.
        /// </summary>
        void ShowUpdate(string latest)
        {
            // With no known latest version, the update button is hidden and nothing is compared.
            if (latest == null) { updateStatus.Text = "Установлена версия " + m.Folder.Version; updateNow.Visible = false; return; }
            bool newer = Updater.IsNewer(latest, m.Folder.Version);
            updateStatus.Text = newer ? "Доступна версия " + latest + " (сейчас " + m.Folder.Version + ")"
                : "Установлена последняя версия " + m.Folder.Version;
            updateStatus.ForeColor = newer ? Theme.Accent : Theme.Muted;
            updateNow.Visible = newer;
            // Refreshed here too, so a button revealed during a busy task stays disabled until
            // StatusChanged reports that the task has ended.
            updateNow.Enabled = !m.Busy;
        }

        /// <summary>
        /// The check runs as a busy task that leaves fresh null when hosts is current and holds the
        /// new entries otherwise. The second delegate then asks the user, appends the entries and,
        /// if that throws, falls back to manual copying.
        /// </summary>
        void UpdateHosts()
        {
            // Shared by both delegates: the busy task sets it and the follow-up reads it.
            string fresh = null;
            m.RunBusy("Проверка hosts", () =>
            {
                // HostsUpToDate may still fill fresh through its out parameter, so it is cleared
                // to mean that nothing needs adding.
                if (Updater.HostsUpToDate(out fresh)) fresh = null;
            }, () =>
            {
                if (fresh == null)
                {
                    MessageBox.Show(this, "Файл hosts уже содержит записи zapret.", "hosts", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show(this, "В hosts нет свежих записей zapret. Добавить их? Старый файл сохранится как hosts.zapret-backup.",
                    "hosts", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    Updater.AppendHosts(fresh);
                    m.Log("Записи добавлены в hosts");
                }
                catch (Exception ex)
                {
                    // Нет прав — покажем записи и откроем нужный файл, чтобы добавить вручную.
                    string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zapret_hosts.txt");
                    // The temp file name is fixed, so each failure overwrites the previous copy.
                    System.IO.File.WriteAllText(tmp, fresh);
                    MessageBox.Show(this, "Не удалось изменить hosts (" + ex.Message + "). Скопируйте записи вручную — откроются оба файла.",
                        "hosts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    System.Diagnostics.Process.Start("notepad.exe", "\"" + tmp + "\"");
                    // The /select switch opens Explorer at the hosts file's folder with that file
                    // highlighted.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + Updater.HostsPath + "\"");
                }
            });
        }

        /// <summary>
        /// Accepts only a folder that ZapretFolder.IsValid approves and saves it as the new path.
        /// It then stops the session and restarts the program, so everything starts again with the
        /// new folder.
        /// </summary>
        void ChangeFolder()
        {
            using (var d = new FolderBrowserDialog { Description = "Папка zapret-discord-youtube", SelectedPath = m.Folder.Root })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                if (!ZapretFolder.IsValid(d.SelectedPath))
                {
                    MessageBox.Show(this, "В этой папке нет bin\\winws.exe.", "Папка zapret", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                m.Settings.ZapretPath = d.SelectedPath;
                m.Settings.Save();
                MessageBox.Show(this, "Программа перезапустится с новой папкой.", "Папка zapret", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Stops the running session before Restart launches a new instance.
                m.Controller.StopSession();
                Application.Restart();
                // Ends this process at once instead of returning into the dialog and the rest of
                // the click handler.
                Environment.Exit(0);
            }
        }
    }
}
