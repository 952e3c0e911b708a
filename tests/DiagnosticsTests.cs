/*
 * Makes the diagnostics find a running process named goodbyedpi and an enabled per-user proxy,
 * applies each item's Fix and checks that a second run is clean. It then clears a Discord cache
 * under roaming application data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using ZapretGui.Win;

namespace ZapretGui.Tests
{
    public class DiagnosticsTests
    {
        const string ProxyKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        [Fact]
        public void Check_finds_another_bypass_and_a_proxy_and_their_fixes_clear_them()
        {
            // /bin/sleep copied under the name goodbyedpi gives a process with that name that
            // lives 60 seconds.
            string fake = Path.Combine(Stubs.TempDir(), "goodbyedpi");
            File.Copy("/bin/sleep", fake);
            using (Process other = Process.Start(fake, "60"))
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ProxyKey))
            {
                k.SetValue("ProxyEnable", 1);
                k.SetValue("ProxyServer", "127.0.0.1:3128");
                var items = Diagnostics.Run(Stubs.Tool());
                DiagItem bypass = items.Single(i => i.Text.Contains("goodbyedpi"));
                DiagItem proxy = items.Single(i => i.Text.Contains("127.0.0.1:3128"));
                Assert.Equal(Level.Error, bypass.Level);
                Assert.Equal(Level.Warn, proxy.Level);

                // Each Fix returns a report line. The process fix stops it, so WaitForExit
                // succeeds within three seconds.
                Assert.Equal("Остановлено процессов goodbyedpi: 1", bypass.Fix());
                Assert.Equal("Системный прокси выключен", proxy.Fix());
                Assert.True(other.WaitForExit(3000));
                // With both problems cleared, a single Ok item remains, and ProxyEnable is set to
                // 0 rather than deleted.
                DiagItem ok = Diagnostics.Run(Stubs.Tool()).Single();
                Assert.Equal(Level.Ok, ok.Level);
                using (RegistryKey again = Registry.CurrentUser.OpenSubKey(ProxyKey))
                    Assert.Equal(0, again.GetValue("ProxyEnable"));
            }
        }

        [Fact]
        public void Discord_cache_folders_are_removed_and_reported()
        {
            string config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string cache = Path.Combine(config, "discord", "Cache");
            Directory.CreateDirectory(Path.Combine(cache, "Cache_Data"));
            File.WriteAllText(Path.Combine(cache, "Cache_Data", "f_000001"), "x");

            // Only the Cache folder goes and its discord parent stays, so a second call finds
            // nothing to remove.
            Assert.Equal("Удалено: " + cache, Diagnostics.ClearDiscordCache());
            Assert.False(Directory.Exists(cache));
            Assert.True(Directory.Exists(Path.Combine(config, "discord")));
            Assert.Equal("Кэш Discord не найден", Diagnostics.ClearDiscordCache());
        }
    }
}
