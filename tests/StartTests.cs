/*
 * Checks that settings survive saving and loading, and how startup picks a zapret folder. It takes
 * the saved path if it is usable, otherwise the downloaded folder next to the program, otherwise
 * none, which leads to the setup window that downloads one.
 */
using System.IO;
using Xunit;
using ZapretGui.UI;
using ZapretGui.Win;

namespace ZapretGui.Tests
{
    public class StartTests
    {
        [Fact]
        public void Saved_theme_strategy_and_folder_come_back_from_the_file()
        {
            string file = Path.Combine(Stubs.TempDir(), "ZapretGUI.ini");
            AppSettings s = AppSettings.Load(file);
            s.Theme = "matrix";
            s.Strategy = "general (ALT)";
            // A value containing " = " must come back whole from the key=value file.
            s.ZapretPath = "/opt/zapret = copy";
            s.TrayHintShown = true;
            s.Save();

            AppSettings back = AppSettings.Load(file);
            Assert.Equal("matrix", back.Theme);
            Assert.Equal("general (ALT)", back.Strategy);
            Assert.Equal("/opt/zapret = copy", back.ZapretPath);
            Assert.True(back.TrayHintShown);
        }

        [Fact]
        public void Start_takes_a_valid_saved_folder_else_the_downloaded_one_else_the_setup_window()
        {
            AppSettings s = AppSettings.Load(Path.Combine(Stubs.TempDir(), "ZapretGUI.ini"));
            s.ZapretPath = Stubs.Tool().Root;
            Assert.Equal(s.ZapretPath, Program.FindFolder(s));

            // The downloaded folder is deleted first, so neither candidate exists and FindFolder
            // returns null.
            s.ZapretPath = Stubs.TempDir();                 // без bin/winws.exe
            string downloaded = Path.Combine(Program.AppDir, "zapret");
            if (Directory.Exists(downloaded)) Directory.Delete(downloaded, true);
            Assert.Null(Program.FindFolder(s));             // значит, окно первого запуска

            // окно первого запуска скачивает релиз в папку рядом с программой
            using (new ReleaseServer("1.8.0"))
            {
                // The download runs in the background. Root turns non-null when it finishes, and
                // FindFolder then returns the folder next to the program.
                SetupForm setup = Ui.Run(() => { var f = new SetupForm(); f.Show(); return f; });
                Ui.Run(() => Ui.Find<System.Windows.Forms.Button>(setup, "Скачать zapret").PerformClick());
                Ui.WaitFor(() => setup.Root != null);
                Ui.Run(() => setup.Dispose());
            }
            Assert.Equal(downloaded, Program.FindFolder(s));
            Directory.Delete(downloaded, true);
        }
    }
}
