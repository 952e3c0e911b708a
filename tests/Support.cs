using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZapretGui.Core;

// winws.exe ищется и завершается по имени во всей системе, а Tester и подбор меняют рабочую папку
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZapretGui.Tests
{
    /// <summary>Папки с образцом релиза из stubs/ и сервер релизов из stubs/.</summary>
    internal static class Stubs
    {
        public static readonly string Repo = FindRepo();

        static Stubs()
        {
            // stand-ins for ipconfig, explorer.exe and curl.exe
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "tools") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zapretgui-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Готовая папка zapret (winws.exe — заглушка), цели проверки — на port.</summary>
        public static ZapretFolder Tool(int port = 8642)
        {
            string dir = TempDir();
            Python("--make", dir, "--port", port.ToString()).WaitForExit();
            return new ZapretFolder(dir);
        }

        public static Process Python(params string[] args)
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "release_server.py") + "\" "
                + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(psi);
        }
    }

    /// <summary>Сервер релизов; пока он жив, Updater ходит к нему (ZAPRET_GUI_SERVER).</summary>
    internal sealed class ReleaseServer : IDisposable
    {
        readonly Process p;
        public readonly string Url;

        public ReleaseServer(string version)
        {
            p = Stubs.Python("--port", "0", "--version", version);
            Url = p.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("ZAPRET_GUI_SERVER", Url);
        }

        public int Port => new Uri(Url).Port;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZAPRET_GUI_SERVER", null);
            p.Kill();
            p.WaitForExit();
        }
    }

    /// <summary>Один поток интерфейса с циклом сообщений на все тесты: окна живут на нём, как в программе.</summary>
    internal static class Ui
    {
        static readonly Form host = Start();

        static Form Start()
        {
            Form form = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                form = new Form();
                _ = form.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return form;
        }

        public static T Run<T>(Func<T> f) => (T)host.Invoke(f);
        public static void Run(Action a) => host.Invoke(a);

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!Run(condition))
            {
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("не дождались");
                Thread.Sleep(100);
            }
        }

        /// <summary>Главное окно на папке, как его открывает Program (скрытое — как при --tray).</summary>
        public static ZapretGui.UI.MainForm MainWindow(ZapretFolder tool, bool hidden = false) => Run(() =>
        {
            var f = new ZapretGui.UI.MainForm(tool, AppSettings.Load(Path.Combine(tool.Root, "ZapretGUI.ini")), hidden);
            f.Show();
            return f;
        });

        /// <summary>Все потомки control (страницы, карточки, кнопки).</summary>
        public static System.Collections.Generic.IEnumerable<Control> All(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().First(c => c.Text == text);
    }
}
