/*
 * Stands for one strategy .bat file and turns its winws.exe call into a single argument string.
 * BuildArgs finds the first line that mentions winws.exe and joins it with any caret-continued
 * lines. It then removes batch escapes with Unescape and substitutes variables with Expand. It
 * throws if any %NAME% variable is still left. Expand takes folder paths from ZapretFolder and
 * port values from GameFilter.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZapretGui.Core
{
    /// <summary>Scope is exactly the standard general(*.bat)/service.bat format - anything
    /// stranger fails the parse.</summary>
    public sealed class Strategy
    {
        public string FilePath { get; }
        public string Name { get; }

        public Strategy(string filePath)
        {
            FilePath = filePath;
            // The name is the file name without extension. It is used in error messages and by
            // ToString.
            Name = Path.GetFileNameWithoutExtension(filePath);
        }

        public override string ToString() => Name;

        /// <summary>args: everything after winws.exe, following ^ line continuations.</summary>
        public string BuildArgs(ZapretFolder folder, GameFilter gameFilter)
        {
            var lines = File.ReadAllLines(FilePath, Encoding.UTF8);

            // The match ignores case. Only the first matching line is used, and any later
            // winws.exe lines are ignored.
            int start = Array.FindIndex(lines, l => l.IndexOf("winws.exe", StringComparison.OrdinalIgnoreCase) >= 0);
            if (start < 0) throw new InvalidDataException("В " + Name + ".bat нет запуска winws.exe");

            string winwsLine = lines[start];
            int i = winwsLine.IndexOf("winws.exe", StringComparison.OrdinalIgnoreCase) + "winws.exe".Length;
            // Steps past the closing quote of a quoted executable path. Example: "%BIN%winws.exe"
            // --wf leaves " --wf".
            if (i < winwsLine.Length && winwsLine[i] == '"') i++;

            var args = new StringBuilder();
            string segment = winwsLine.Substring(i);
            int li = start;
            while (true)
            {
                string s = segment.TrimEnd();
                // A caret at the end of a line, after trailing spaces are removed, means the
                // command goes on. The caret is dropped and the pieces are joined with single
                // spaces. The loop also stops at end of file.
                bool continues = s.EndsWith("^");
                if (continues) s = s.Substring(0, s.Length - 1);
                args.Append(s.Trim()).Append(' ');
                if (!continues || ++li >= lines.Length) break;
                segment = lines[li];
            }

            // Escapes are removed before variables are expanded, so carets inside substituted
            // paths are kept as literal text.
            string expanded = Expand(Unescape(args.ToString().Trim()), folder, gameFilter);

            // Any %word% still left is an unsupported variable. It is reported here rather than
            // passed through to the process.
            var unknown = Regex.Match(expanded, @"%[A-Za-z_~][A-Za-z0-9_]*%");
            if (unknown.Success) throw new InvalidDataException("В " + Name + ".bat неизвестная переменная " + unknown.Value);
            return expanded;
        }

        public static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A quote flips the quoted state and is itself copied. Inside quotes a caret is
                // kept literally. Outside, a caret is dropped and the next character is copied as
                // is, so ^& becomes &. A caret at the very end is kept.
                if (ch == '"') quoted = !quoted;

                if (ch == '^' && !quoted && i + 1 < text.Length)
                {
                    sb.Append(text[++i]);
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>Replaces the .bat variables (%BIN%, %LISTS%, the game filter ports and %~dp0),
        /// ignoring case.</summary>
        public static string Expand(string text, ZapretFolder folder, GameFilter gf)
        {
            // The dictionary and the regex both ignore case, so %bin% and %BIN% are replaced
            // alike.
            var table = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "%BIN%", folder.Bin },
                { "%LISTS%", folder.Lists },
                { "%GameFilter%", gf.FilterValue },
                { "%GameFilterTCP%", gf.TcpValue },
                { "%GameFilterUDP%", gf.UdpValue },
            };
            foreach (var kv in table)
            {
                // Each $ in a value is doubled so that Regex.Replace inserts it literally instead
                // of reading it as a group reference.
                text = Regex.Replace(text, Regex.Escape(kv.Key), kv.Value.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }
            // %~dp0 is replaced last, with the root plus a separator. If Root is C:\z, then
            // "%~dp0bin\" becomes "C:\z\bin\".
            return Regex.Replace(text, Regex.Escape("%~dp0"), (folder.Root + Path.DirectorySeparatorChar).Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}
