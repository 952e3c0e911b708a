/*
 * Checks the zapret folder rules: the game filter file, port range checks, turning a strategy .bat
 * into winws arguments, the IP list and its backup, fake packet files, strategy order and version,
 * and check targets. Each test works in its own freshly built temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZapretGui.Core;

namespace ZapretGui.Tests
{
    /// <summary>Правила папки zapret, на которых стоят Настройки и Подбор.</summary>
    public class CoreTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder from this
        /// initializer.
        /// </summary>
        readonly ZapretFolder tool = Stubs.Tool();

        /// <summary>
        /// Writes into the folder root, where the strategy .bat files and service.bat live, and
        /// returns the full path for the Strategy constructor.
        /// </summary>
        string Write(string name, string text)
        {
            string path = Path.Combine(tool.Root, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Game_filter_round_trips_and_reads_bare_and_mixed_files()
        {
            new GameFilter { Mode = GameMode.Tcp, TcpRange = "80,443", UdpRange = "50000-50100" }.Save(tool);
            GameFilter g = GameFilter.Load(tool);
            Assert.Equal((GameMode.Tcp, "80,443", "50000-50100"), (g.Mode, g.TcpRange, g.UdpRange));

            string file = Path.Combine(tool.Utils, "game_filter.enabled");
            File.WriteAllText(file, "all\r\n");
            Assert.Equal(GameMode.All, GameFilter.Load(tool).Mode);
            // UDP=7-9 is read despite the capitals. The mode ends as Udp even though mode=tcp
            // comes first. tcp=0 fails range validation, as in the theory below, so TCP keeps
            // DefaultRange.
            File.WriteAllText(file, "mode=tcp\r\nUDP=7-9\r\nudp\r\ntcp=0\r\n");
            g = GameFilter.Load(tool);
            Assert.Equal((GameMode.Udp, GameFilter.DefaultRange, "7-9"), (g.Mode, g.TcpRange, g.UdpRange));
        }

        /// <summary>
        /// ValidateRange removes spaces between items and returns null for port 0, a reversed
        /// range, an empty item or a port above 65535. A one-port range such as 53-53 is kept.
        /// </summary>
        [Theory]
        [InlineData("53, 80,1024-65535", "53,80,1024-65535")]
        [InlineData("53-53", "53-53")]
        [InlineData("0", null)]
        [InlineData("80-53", null)]
        [InlineData("53,,80", null)]
        [InlineData("65536", null)]
        public void Port_ranges_are_cleaned_or_refused(string input, string expected)
        {
            Assert.Equal(expected, GameFilter.ValidateRange(input));
        }

        [Fact]
        public void Bat_variables_follow_the_game_filter_mode()
        {
            // One winws.exe command runs over three lines joined by ^. BuildArgs keeps only what
            // follows winws.exe and expands the variables.
            var s = new ZapretGui.Core.Strategy(Write("general (TEST).bat",
                "@echo off\r\nset \"BIN=%~dp0bin\\\"\r\nstart \"x\" /min \"%BIN%winws.exe\" --wf-tcp=80,%GameFilterTCP% ^\r\n" +
                "  --wf-udp=%GameFilterUDP% --old=%GameFilter% --hostlist=\"%LISTS%a^^b.txt\" ^\r\n--fake=%~dp0x.bin\r\n"));
            string Args(GameMode mode) => s.BuildArgs(tool, new GameFilter { Mode = mode, TcpRange = "1-2", UdpRange = "3-4" });

            string lists = tool.Lists, root = tool.Root + Path.DirectorySeparatorChar;
            // With the filter disabled, every game filter variable becomes 12. %LISTS% becomes the
            // lists folder, %~dp0 becomes the root with a trailing separator, and ^^ inside quotes
            // stays as written.
            Assert.Equal("--wf-tcp=80,12 --wf-udp=12 --old=12 --hostlist=\"" + lists + "a^^b.txt\" --fake=" + root + "x.bin", Args(GameMode.Disabled));
            // %GameFilter% takes the TCP range in All and Tcp modes and the UDP range in Udp mode.
            // The side that is off gets 12.
            Assert.StartsWith("--wf-tcp=80,1-2 --wf-udp=3-4 --old=1-2 ", Args(GameMode.All));
            Assert.StartsWith("--wf-tcp=80,1-2 --wf-udp=12 --old=1-2 ", Args(GameMode.Tcp));
            Assert.StartsWith("--wf-tcp=80,12 --wf-udp=3-4 --old=3-4 ", Args(GameMode.Udp));

            // An unknown variable fails with its name in the message, and a file with no winws.exe
            // line fails too.
            var unknown = new ZapretGui.Core.Strategy(Write("u.bat", "winws.exe --x=%NOPE%\r\n"));
            Assert.Contains("%NOPE%", Assert.Throws<InvalidDataException>(() => unknown.BuildArgs(tool, new GameFilter())).Message);
            var none = new ZapretGui.Core.Strategy(Write("n.bat", "@echo off\r\n"));
            Assert.Throws<InvalidDataException>(() => none.BuildArgs(tool, new GameFilter()));
        }

        [Fact]
        public void Ip_list_switches_loaded_none_any_and_back_through_the_backup()
        {
            string list = Path.Combine(tool.Lists, "ipset-all.txt");
            string loaded = File.ReadAllText(list);
            Assert.Equal(IpsetMode.Loaded, Ipset.Get(tool));
            Assert.False(Ipset.HasBackup(tool));

            // Leaving Loaded makes a backup. Any empties the list, and Loaded restores the
            // original text and removes the backup.
            Ipset.Set(tool, IpsetMode.None);
            Assert.Equal((IpsetMode.None, true), (Ipset.Get(tool), Ipset.HasBackup(tool)));
            Ipset.Set(tool, IpsetMode.Any);
            Assert.Equal((IpsetMode.Any, ""), (Ipset.Get(tool), File.ReadAllText(list)));
            Ipset.Set(tool, IpsetMode.Loaded);
            Assert.Equal((loaded, false), (File.ReadAllText(list), Ipset.HasBackup(tool)));

            // Without the backup, Loaded cannot be restored, so Set throws and the mode stays Any.
            Ipset.Set(tool, IpsetMode.Any);
            File.Delete(list + ".backup");
            Assert.Throws<InvalidOperationException>(() => Ipset.Set(tool, IpsetMode.Loaded));
            Assert.Equal(IpsetMode.Any, Ipset.Get(tool));
        }

        [Fact]
        public void Fake_packets_hide_active_files_and_are_named_by_content()
        {
            // ACTIVE_ files are never offered. After each Replace, Current recognises the chosen
            // name from the file's bytes.
            Assert.DoesNotContain(Fakes.Available(tool), n => n.StartsWith("ACTIVE_"));
            foreach (string name in Fakes.Available(tool))
            {
                Fakes.Replace(tool, Fakes.Discord, name);
                Assert.Equal(name, Fakes.Current(tool, Fakes.Discord));
            }
            File.WriteAllText(Path.Combine(tool.Bin, Fakes.Game), "no template has these bytes");
            Assert.Null(Fakes.Current(tool, Fakes.Game));
        }

        [Fact]
        public void Strategies_sort_naturally_without_service_files_and_version_comes_from_service_bat()
        {
            // ALT10 comes after ALT2 because numbers compare by value, and service_ files are not
            // listed.
            Write("general (ALT10).bat", "");
            Write("service_extra.bat", "");
            Assert.Equal(new[] { "general", "general (ALT)", "general (ALT2)", "general (ALT10)" },
                tool.Strategies().Select(s => s.Name).ToArray());
            // The version comes from service.bat; without it, the version is null.
            Assert.Equal("1.8.0", tool.Version);
            Write("service.bat", "@echo off\r\n");
            Assert.Null(tool.Version);
        }

        [Fact]
        public void Targets_are_read_from_targets_txt_else_defaults()
        {
            // Comments are skipped and values must be quoted. A PING: value gives an empty Url. An
            // https URL pings its host. The unquoted line is dropped.
            File.WriteAllText(Path.Combine(tool.Utils, "targets.txt"),
                "# comment\r\nSite = \"https://a.example/path\"\r\nDns = \"PING:192.0.2.1\"\r\nbroken = x\r\n");
            var t = tool.Targets();
            Assert.Equal(new[] { "Site|https://a.example/path|a.example", "Dns||192.0.2.1" },
                t.Select(x => x.Name + "|" + x.Url + "|" + x.PingTarget).ToArray());

            File.Delete(Path.Combine(tool.Utils, "targets.txt"));
            Assert.Equal(3, tool.Targets().Count(x => x.Url.StartsWith("https://")));
        }
    }
}
