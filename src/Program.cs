using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZapretGui.Core;
using ZapretGui.UI;

namespace ZapretGui
{
    internal static class Program
    {
        /// <summary>Папка программы: здесь настройки и сюда скачивается zapret.</summary>
        public static readonly string AppDir = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));

        [STAThread]
        private static void Main(string[] args)
        {
            // Вторая копия только показывает окно первой (MainForm ждёт это событие) и выходит.
            using (var single = new Mutex(true, "Global\\ZapretGUI", out bool first))
            {
                if (!first)
                {
                    try { EventWaitHandle.OpenExisting("Global\\ZapretGUI-show").Set(); } catch { }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                AppSettings settings = AppSettings.Load(Path.Combine(AppDir, "ZapretGUI.ini"));
                Theme.Apply(settings.Theme);

                string root = FindFolder(settings);
                if (root == null)
                {
                    using (var setup = new SetupForm())
                    {
                        if (setup.ShowDialog() != DialogResult.OK) return;
                        root = setup.Root;
                    }
                    settings.ZapretPath = root;
                    settings.Save();
                }
                // --tray: сразу в трей, без окна (для автозапуска)
                bool hidden = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
                Application.Run(new MainForm(new ZapretFolder(root), settings, hidden));
            }
        }

        /// <summary>Сохранённая папка, если она цела, иначе zapret рядом с программой, иначе сама папка программы.</summary>
        public static string FindFolder(AppSettings settings) =>
            new[] { settings.ZapretPath, Path.Combine(AppDir, "zapret"), AppDir }.FirstOrDefault(ZapretFolder.IsValid);
    }
}
