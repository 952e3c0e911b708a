/*
 * Manages the .bin files in the Bin folder: it lists the selectable ones, works out which of them
 * an active file matches, and copies a chosen one over an active file. Current relies on Available
 * and compares SHA-256 digests of file contents, not names. Names pass between the methods without
 * the .bin extension, and Replace and Current add it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

namespace ZapretGui.Core
{
    /// <summary>Switching copies the chosen .bin over the ACTIVE_ file.</summary>
    public static class Fakes
    {
        public const string Discord = "ACTIVE_DISCORD_UDP.bin";
        public const string Game = "ACTIVE_GAME_UDP.bin";

        public static List<string> Available(ZapretFolder f)
        {
            // Files whose names start with ACTIVE_ (in any case) are left out, so active targets
            // never appear as choices. Names are sorted case-insensitively.
            return Directory.GetFiles(f.Bin, "*.bin").Select(Path.GetFileNameWithoutExtension)
                .Where(n => !n.StartsWith("ACTIVE_", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Match by content, not filename - ACTIVE_ usually is a copy of one of these, but not always.</summary>
        public static string Current(ZapretFolder f, string active)
        {
            string src = Path.Combine(f.Bin, active);
            // A missing active file gives null, the same result as an active file whose content
            // matches no listed file.
            if (!File.Exists(src)) return null;
            string hash = Hash(src);
            // Every listed file is hashed again on each call. If two files have identical content,
            // the first name in sorted order is returned.
            return Available(f).FirstOrDefault(n => Hash(Path.Combine(f.Bin, n + ".bin")) == hash);
        }

        public static void Replace(ZapretFolder f, string active, string sourceName)
        {
            // overwrite: true replaces the active file in place. A missing source file makes
            // File.Copy throw.
            File.Copy(Path.Combine(f.Bin, sourceName + ".bin"), Path.Combine(f.Bin, active), overwrite: true);
        }

        private static string Hash(string path)
        {
            // BitConverter gives a dash-separated hex string, which is used only to compare
            // digests.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream));
        }
    }
}
