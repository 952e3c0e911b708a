/*
 * Wraps an install folder given by its root path: it checks the folder's layout, reads the version
 * from service.bat, lists strategy batch files in natural numeric order, and keeps the user list
 * files and the update flag. Every path comes from the normalized Root, and each member reads disk
 * on every call. WriteList expects the lists directory to exist, and EnsureUserLists creates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZapretGui.Core
{
    public sealed class ZapretFolder
    {
        /// <summary>
        /// Absolute path with no trailing separator, except a drive root such as C:\.
        /// </summary>
        public string Root { get; }
        /// <summary>
        /// Bin, Lists and Utils end with a separator, so plain concatenation lands inside them;
        /// WinwsExe does not.
        /// </summary>
        public string Bin { get { return Path.Combine(Root, "bin") + Path.DirectorySeparatorChar; } }
        public string Lists { get { return Path.Combine(Root, "lists") + Path.DirectorySeparatorChar; } }
        public string Utils { get { return Path.Combine(Root, "utils") + Path.DirectorySeparatorChar; } }
        public string WinwsExe { get { return Path.Combine(Root, "bin", "winws.exe"); } }

        public ZapretFolder(string root)
        {
            // Trailing slashes are trimmed so Path.Combine and the property paths never produce
            // doubled separators; a drive root keeps its separator, else it would turn relative.
            string full = Path.GetFullPath(root);
            Root = full == Path.GetPathRoot(full) ? full : full.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Checks the path as given, unnormalized; null or empty returns false before any disk
        /// access.
        /// </summary>
        public static bool IsValid(string dir)
        {
            return !string.IsNullOrEmpty(dir)
                && File.Exists(Path.Combine(dir, "bin", "winws.exe"))
                && Directory.Exists(Path.Combine(dir, "lists"));
        }

        public string Version
        {
            get
            {
                string svc = Path.Combine(Root, "service.bat");
                if (!File.Exists(svc)) return null;
                foreach (var line in File.ReadLines(svc))
                {
                    // Captures up to the next quote or whitespace, so set "LOCAL_VERSION=1.2.3"
                    // yields 1.2.3; the first matching line wins.
                    var m = Regex.Match(line, @"LOCAL_VERSION=([^""\s]+)");
                    if (m.Success) return m.Groups[1].Value;
                }
                return null;
            }
        }

        public List<Strategy> Strategies()
        {
            // Only top-level .bat files are taken, skipping names that start with service in any
            // case.
            return Directory.GetFiles(Root, "*.bat")
                .Where(f => !Path.GetFileName(f).StartsWith("service", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => NaturalKey(Path.GetFileNameWithoutExtension(f)), StringComparer.OrdinalIgnoreCase)
                .Select(f => new Strategy(f))
                .ToList();
        }

        public static string NaturalKey(string name)
        {
            // Pads each digit run to eight characters so text order follows numeric order: ALT2
            // becomes ALT00000002 and sorts before ALT00000010.
            return Regex.Replace(name, @"\d+", m => m.Value.PadLeft(8, '0'));
        }

        public const string UserList = "list-general-user.txt";
        public const string UserExclude = "list-exclude-user.txt";
        public const string UserIpsetExclude = "ipset-exclude-user.txt";

        /// <summary>
        /// Writes each user list only if it is absent, never overwriting existing content.
        /// </summary>
        public void EnsureUserLists()
        {
            Directory.CreateDirectory(Lists);
            WriteIfMissing(UserIpsetExclude, Ipset.Dummy + "\r\n");
            WriteIfMissing(UserList, "# Never leave this file empty\r\ndomain.example.abc\r\n");
            WriteIfMissing(UserExclude, "domain.example.abc\r\n");
        }

        public string ReadList(string name)
        {
            string path = Path.Combine(Lists, name);
            // A missing file reads as an empty string instead of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void WriteList(string name, string text)
        {
            // Normalizes line endings, trims lines and drops blank ones; if only comments remain,
            // a placeholder entry is added, so "# a" is saved as "# a" then domain.example.abc.
            var lines = text.Replace("\r\n", "\n").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (!lines.Any(l => !l.StartsWith("#")))
                lines.Add(name == UserIpsetExclude ? Ipset.Dummy : "domain.example.abc");
            // Output uses CRLF with a trailing break and UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(Lists, name), string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        }

        private void WriteIfMissing(string name, string content)
        {
            string path = Path.Combine(Lists, name);
            if (!File.Exists(path)) File.WriteAllText(path, content, new UTF8Encoding(false));
        }

        public bool CheckUpdatesEnabled
        {
            // The setting is only the flag file's presence; false deletes it if present.
            get { return File.Exists(Path.Combine(Utils, "check_updates.enabled")); }
            set
            {
                string path = Path.Combine(Utils, "check_updates.enabled");
                if (value) File.WriteAllText(path, "ENABLED\r\n");
                else if (File.Exists(path)) File.Delete(path);
            }
        }

        public List<TestTarget> Targets()
        {
            string path = Path.Combine(Utils, "targets.txt");
            var list = new List<TestTarget>();
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    // Accepts lines like Name = "value" with a word-character name and skips the
                    // rest.
                    var m = Regex.Match(line, @"^\s*(\w+)\s*=\s*""(.*)""\s*$");
                    if (m.Success) list.Add(TestTarget.Parse(m.Groups[1].Value, m.Groups[2].Value));
                }
            }
            // Falls back to three defaults when the file is missing or has no valid line.
            if (list.Count == 0)
            {
                list.Add(TestTarget.Parse("DiscordMain", "https://discord.com"));
                list.Add(TestTarget.Parse("YouTubeWeb", "https://www.youtube.com"));
                list.Add(TestTarget.Parse("GoogleMain", "https://www.google.com"));
            }
            return list;
        }

        /// <summary>
        /// True when Root holds a Russian Cyrillic letter, ё and Ё included.
        /// </summary>
        public bool HasCyrillicPath { get { return Regex.IsMatch(Root, "[а-яА-ЯёЁ]"); } }
    }

    public sealed class TestTarget
    {
        public string Name;
        public string Url;        // null for PING targets
        public string PingTarget;

        public static TestTarget Parse(string name, string value)
        {
            // The PING: prefix matches in any case; the trimmed rest is the target and Url stays
            // null.
            if (value.StartsWith("PING:", StringComparison.OrdinalIgnoreCase))
                return new TestTarget { Name = name, PingTarget = value.Substring(5).Trim() };
            // The host is the value with the scheme and everything from the port or first slash removed.
            string host = Regex.Replace(Regex.Replace(value, "^https?://", ""), "[:/].*$", "");
            return new TestTarget { Name = name, Url = value, PingTarget = host };
        }
    }
}
