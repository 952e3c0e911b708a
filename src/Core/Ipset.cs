using System;
using System.IO;

namespace ZapretGui.Core
{
    /// <summary>lists/ipset-all.txt is always present. "Off" means holding the
    /// placeholder 203.0.113.113/32; a loaded list that is switched away from is kept
    /// beside it as ipset-all.txt.backup.</summary>
    public static class Ipset
    {
        public const string Dummy = "203.0.113.113/32";

        private static string ListFile(ZapretFolder f) => Path.Combine(f.Lists, "ipset-all.txt");
        private static string Backup(ZapretFolder f) => Path.Combine(f.Lists, "ipset-all.txt.backup");

        public static IpsetMode Get(ZapretFolder f)
        {
            string file = ListFile(f);
            // A missing or blank file counts as Any, meaning no IP filter.
            if (!File.Exists(file)) return IpsetMode.Any; // empty rule = no filter
            string content = File.ReadAllText(file);
            if (string.IsNullOrWhiteSpace(content)) return IpsetMode.Any;
            // Any content containing the placeholder counts as None. Everything else counts as
            // Loaded.
            return content.Contains(Dummy) ? IpsetMode.None : IpsetMode.Loaded; // anything else = "your" saved list
        }

        public static bool HasBackup(ZapretFolder f) => File.Exists(Backup(f));

        /// <summary>Switching off/back on needs a freshly-fetched list to have been saved
        /// at least once - until then there's nothing real to put back.</summary>
        public static void Set(ZapretFolder f, IpsetMode target)
        {
            IpsetMode current = Get(f);
            // When the mode is already the target, nothing changes, so the backup is not touched.
            if (current == target) return;

            string file = ListFile(f);
            string backup = Backup(f);

            if (target == IpsetMode.Loaded)
            {
                if (!File.Exists(backup))
                    throw new InvalidOperationException("Нет сохранённого списка IP. Сначала нажмите «Обновить список IP».");
                // The current file is Any or None content here, so it is dropped and the backup
                // becomes the live list. After this there is no backup file.
                File.Delete(file);
                File.Move(backup, file);
                return;
            }

            // leaving Loaded (or None) - stash whatever's there now, then install the target content
            if (current == IpsetMode.Loaded)
            {
                // File.Move fails if the destination exists, so an old backup is removed first. It
                // is overwritten by the list that is being left.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(file, backup);
            }
            // None writes only the placeholder line; Any writes an empty file. Both leave the file
            // present.
            File.WriteAllText(file, target == IpsetMode.None ? Dummy + "\r\n" : "");
        }

        /// <summary>Saves a freshly fetched list as lists/ipset-all.txt.</summary>
        public static void WriteLoaded(ZapretFolder f, string content) => File.WriteAllText(ListFile(f), content);
    }
}
