/*
 * Runs updates against the local release server. It covers a full zapret update from a hidden
 * window, an IP list refresh and adding entries to a hosts file. ReleaseServer sets
 * ZAPRET_GUI_SERVER while alive, so Updater calls inside its using block reach it.
 */
using System;
using System.IO;
using Xunit;
using ZapretGui.Core;
using ZapretGui.UI;
using ZapretGui.Win;

namespace ZapretGui.Tests
{
    /// <summary>Обновления, список IP и hosts — с сервера релизов из stubs/.</summary>
    public class UpdaterTests
    {
        [Fact]
        public void Update_installs_the_newer_release_keeping_user_files_and_dropping_old_strategies()
        {
            // Each change here must survive the update: the own list, the IP list, the UDP game
            // filter and the chosen game fake. general (OLD).bat exists only locally.
            ZapretFolder tool = Stubs.Tool();
            tool.EnsureUserLists();
            tool.WriteList(ZapretFolder.UserList, "mine.example");
            File.WriteAllText(Path.Combine(tool.Lists, "ipset-all.txt"), "198.18.0.0/15\r\n");
            new GameFilter { Mode = GameMode.Udp }.Save(tool);
            Fakes.Replace(tool, Fakes.Game, "stun_example");
            File.WriteAllText(Path.Combine(tool.Root, "general (OLD).bat"), "");

            MainForm form = Ui.MainWindow(tool, hidden: true);
            try
            {
                using (new ReleaseServer("1.9.0"))
                {
                    // The check runs in the background with the window hidden and must not show
                    // it, so the test waits on LatestVersion.
                    Ui.Run(() => form.CheckUpdates(false));
                    Ui.WaitFor(() => form.LatestVersion == "1.9.0");
                    Assert.False(form.Visible);
                    Ui.Run(() => form.UpdateZapret());
                    // The update is finished once the form is idle and the folder reports 1.9.0,
                    // within 60 seconds.
                    Ui.WaitFor(() => !form.Busy && tool.Version == "1.9.0", 60);
                }
                Assert.Equal("mine.example\r\n", tool.ReadList(ZapretFolder.UserList));
                Assert.Equal("198.18.0.0/15\r\n", tool.ReadList("ipset-all.txt"));
                Assert.Equal(GameMode.Udp, GameFilter.Load(tool).Mode);
                Assert.Equal("stun_example", Fakes.Current(tool, Fakes.Game));
                // Strategies absent from the new release are deleted and new ones appear.
                Assert.False(File.Exists(Path.Combine(tool.Root, "general (OLD).bat")));
                Assert.True(File.Exists(Path.Combine(tool.Root, "general (ALT).bat")));
            }
            finally { Ui.Run(() => form.Dispose()); }
        }

        [Fact]
        public void Ip_list_refresh_writes_the_servers_list_as_loaded()
        {
            ZapretFolder tool = Stubs.Tool();
            Ipset.Set(tool, IpsetMode.Any);
            // UpdateIpset returns 3 for the server's list and switches Any back to Loaded.
            using (new ReleaseServer("1.8.0")) Assert.Equal(3, Updater.UpdateIpset(tool));
            Assert.Equal(IpsetMode.Loaded, Ipset.Get(tool));
        }

        [Fact]
        public void Hosts_entries_are_appended_once_then_found_present()
        {
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Stubs.TempDir();
            try
            {
                File.WriteAllText(Updater.HostsPath, "127.0.0.1 localhost");
                using (new ReleaseServer("1.8.0"))
                {
                    // The first check fails and returns the text to add. After appending, the same
                    // check passes.
                    Assert.False(Updater.HostsUpToDate(out string fresh));
                    Updater.AppendHosts(fresh);
                    Assert.True(Updater.HostsUpToDate(out _));
                }
                string hosts = File.ReadAllText(Updater.HostsPath);
                // The block follows a CRLF and a blank line, opens with a comment and ends with
                // CRLF. The backup keeps the old content.
                Assert.StartsWith("127.0.0.1 localhost\r\n\r\n#", hosts);
                Assert.EndsWith(".example.test\r\n", hosts);
                Assert.Equal("127.0.0.1 localhost", File.ReadAllText(Updater.HostsPath + ".zapret-backup"));
            }
            finally { Environment.CurrentDirectory = cwd; }
        }
    }
}
