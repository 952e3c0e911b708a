/*
 * Edits three user list files in the zapret lists folder: extra domains to route through the
 * bypass, domains to leave alone, and IPs or subnets to leave alone. Whenever the page becomes
 * visible, LoadLists makes sure the files exist and fills the three boxes with their contents
 * minus blank and placeholder lines. Saving writes all three boxes back, reloads them so they show
 * what Clean keeps, and hands over to MainForm.OfferRestart, which asks about restarting only when
 * the bypass is running.
 */
using System;
using System.Windows.Forms;
using ZapretGui.Core;

namespace ZapretGui.UI
{
    /// <summary>Свои списки сайтов и IP для обхода и исключений.</summary>
    internal sealed class ListsPage : Panel
    {
        private readonly MainForm m;
        private readonly TextBox general = Box();
        private readonly TextBox exclude = Box();
        private readonly TextBox ipExclude = Box();
        private readonly Label saved = Theme.Hint("");

        public ListsPage(MainForm main)
        {
            m = main;
            Dock = DockStyle.Fill;

            Panel scroll = Theme.Page("Свои списки", out FlowLayoutPanel page);
            Controls.Add(scroll);

            Button save = Theme.Button("Сохранить", true);
            Button open = Theme.Button("Открыть папку lists", false);

            page.Controls.Add(Theme.Card(Theme.Label("Сайты для обхода", Theme.H2),
                Theme.Hint("Домены, которые тоже нужно пускать через обход, по одному в строке: example.com (поддомены входят)."),
                general));
            page.Controls.Add(Theme.Card(Theme.Label("Не трогать эти сайты", Theme.H2),
                Theme.Hint("Если какой-то сайт перестал открываться с zapret — добавьте его сюда."),
                exclude));
            page.Controls.Add(Theme.Card(Theme.Label("Не трогать эти IP", Theme.H2),
                Theme.Hint("IP-адреса или подсети: 1.2.3.4 или 10.0.0.0/8."),
                ipExclude));
            // The save and open buttons share one row, with the saved-time hint below them.
            page.Controls.Add(Theme.Card(Theme.Row(save, open), saved));

            save.Click += (s, e) =>
            {
                try
                {
                    // The files are written in order. If one write throws, the later ones are
                    // skipped, earlier ones stay written, and the message goes to a warning box.
                    m.Folder.WriteList(ZapretFolder.UserList, general.Text);
                    m.Folder.WriteList(ZapretFolder.UserExclude, exclude.Text);
                    m.Folder.WriteList(ZapretFolder.UserIpsetExclude, ipExclude.Text);
                    // Reloads from disk so the boxes show the cleaned file contents rather than
                    // what was typed, such as blank lines.
                    LoadLists();
                    saved.Text = "Сохранено в " + DateTime.Now.ToString("HH:mm:ss");
                    m.Log("Свои списки сохранены");
                    // Asks only if the bypass is in Session or Service mode.
                    m.OfferRestart();
                }
                catch (Exception x)
                {
                    MessageBox.Show(this, x.Message, "Списки", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            // Opens the lists folder in Explorer.
            open.Click += (s, e) => MainForm.OpenFolder(m.Folder.Lists);

            // Reloads on every show, so edits made outside the program appear, and unsaved text is
            // discarded when the user leaves the page.
            VisibleChanged += (s, e) => { if (Visible) LoadLists(); };
        }

        private static TextBox Box()
        {
            // Shared setup for the three multi-line monospace editors. Return is accepted as a
            // newline rather than a button press.
            return new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                Font = Theme.Mono, Height = 120, Tag = "stretch",
                BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 8),
            };
        }

        private void LoadLists()
        {
            // Called before reading so ReadList has a file for each of the three names.
            m.Folder.EnsureUserLists();
            general.Text = Clean(m.Folder.ReadList(ZapretFolder.UserList));
            exclude.Text = Clean(m.Folder.ReadList(ZapretFolder.UserExclude));
            ipExclude.Text = Clean(m.Folder.ReadList(ZapretFolder.UserIpsetExclude));
        }

        // Список по умолчанию содержит заглушку — её показывать не нужно.
        private static string Clean(string text)
        {
            // Line endings are unified to LF before splitting, then rejoined with CRLF for the
            // TextBox. For example, "a.com\r\n\r\ndomain.example.abc\r\n" splits into "a.com", "",
            // "domain.example.abc", "", and only "a.com" remains.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            return string.Join("\r\n", Array.FindAll(lines, l =>
            {
                string t = l.Trim();
                // Tests use the trimmed text, but kept lines keep their own surrounding spaces. A
                // placeholder entered by the user is hidden the same way.
                return t.Length > 0 && t != "domain.example.abc" && t != Ipset.Dummy && t != "# Never leave this file empty";
            }));
        }
    }
}
