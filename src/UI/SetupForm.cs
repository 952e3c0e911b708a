/*
 * Shows a fixed-size first-run dialog that gets a zapret folder in one of two ways. It either
 * downloads the latest release into a zapret folder next to the program or lets the user pick an
 * existing folder. Each way sets Root and then closes the dialog with OK. A failure leaves the
 * dialog open with a message in the status label.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ZapretGui.Core;
using ZapretGui.Win;

namespace ZapretGui.UI
{
    /// <summary>
    /// Окно первого запуска: программа — оболочка, обход лежит отдельно как
    /// zapret-discord-youtube — скачать его сюда одним нажатием или указать папку вручную.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        readonly Label status;
        readonly Button download, browse;
        /// <summary>
        /// Null until a download or a valid folder choice succeeds.
        /// </summary>
        public string Root { get; private set; }

        public SetupForm()
        {
            Text = "Zapret GUI";
            Font = Theme.Base;
            BackColor = Theme.Back;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(24);
            Icon = Theme.DotIcon(Theme.Accent);

            // The download target is fixed relative to the program folder and is shown to the user
            // before they choose.
            string target = Path.Combine(Program.AppDir, "zapret");

            download = Theme.Button("Скачать zapret", true);
            browse = Theme.Button("Указать папку…", false);
            status = Theme.Hint("");

            var page = Theme.Stack();
            page.Controls.Add(Theme.Label("zapret-discord-youtube не найден", Theme.H2));
            page.Controls.Add(Theme.Label(
                "Программа — оболочка для zapret-discord-youtube (github.com/Flowseal/zapret-discord-youtube). " +
                "Скачать последнюю версию с GitHub в папку рядом с программой или указать, где он уже распакован?"));
            page.Controls.Add(Theme.Hint("Скачается в: " + target));
            page.Controls.Add(Theme.Row(download, browse));
            page.Controls.Add(status);
            Controls.Add(page);
            Theme.Skin(this);

            download.Click += async (s, e) =>
            {
                // Both buttons are disabled during the download, so a second click cannot start
                // another install or a folder pick.
                download.Enabled = browse.Enabled = false;
                status.Text = "Скачиваю с GitHub…";
                try
                {
                    // Task.Run keeps the blocking install off the UI thread; after await the
                    // handler resumes on the UI thread, where setting Root and DialogResult is
                    // allowed.
                    await System.Threading.Tasks.Task.Run(() => Updater.InstallLatest(target, null));
                    Root = target;
                    // Setting DialogResult closes the form when it was opened with ShowDialog.
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex)
                {
                    status.ForeColor = Theme.Bad;
                    status.Text = "Не удалось скачать: " + ex.Message + "\nСкачайте архив вручную со страницы релизов и укажите папку.";
                    // The buttons are re-enabled only on failure, because success closes the form.
                    download.Enabled = browse.Enabled = true;
                }
            };
            browse.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { Description = "Папка zapret-discord-youtube (в ней bin, lists и general.bat)" })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    // Uses the same check as SettingsPage.ChangeFolder; an invalid choice keeps
                    // the dialog open so the user can try again.
                    if (!ZapretFolder.IsValid(d.SelectedPath))
                    {
                        status.ForeColor = Theme.Bad;
                        status.Text = "В этой папке нет bin\\winws.exe — это не zapret-discord-youtube.";
                        return;
                    }
                    Root = d.SelectedPath;
                    DialogResult = DialogResult.OK;
                }
            };
        }
    }
}
