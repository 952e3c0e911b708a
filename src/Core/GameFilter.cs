/*
 * Holds the game port filter settings: a mode plus TCP and UDP port ranges. It loads them from and
 * saves them to a key=value file under Utils, and checks range text. Load accepts both "mode=X"
 * lines and bare keys such as "udp". Anything missing or invalid falls back to Disabled or
 * DefaultRange. Save always writes the three-line mode/tcp/udp form. TcpValue, UdpValue and
 * FilterValue are the strings that strategy expansion puts in place of the .bat port variables.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ZapretGui.Core
{
    /// <summary>Game port filter: a mode plus a TCP and a UDP port range, kept in utils/game_filter.enabled.</summary>
    public sealed class GameFilter
    {
        public const string DefaultRange = "1024-65535";
        public const string Off = "12";                  // port value used when the filter is off

        public GameMode Mode;
        public string TcpRange = DefaultRange;
        public string UdpRange = DefaultRange;

        /// <summary>
        /// Only the protocols the mode covers get their range, and the other gets Off. Example:
        /// Mode Tcp gives TcpValue = TcpRange and UdpValue = "12".
        /// </summary>
        public string TcpValue => Mode == GameMode.All || Mode == GameMode.Tcp ? TcpRange : Off;
        public string UdpValue => Mode == GameMode.All || Mode == GameMode.Udp ? UdpRange : Off;
        // back-compat for anything still reading the pre-split token
        public string FilterValue => Mode == GameMode.Udp ? UdpRange : Mode == GameMode.Disabled ? Off : TcpRange;

        private static string FilePath(ZapretFolder f) => Path.Combine(f.Utils, "game_filter.enabled");

        public static GameFilter Load(ZapretFolder f)
        {
            var g = new GameFilter();
            string path = FilePath(f);
            // With no file, the result keeps Mode at the enum's default value and both ranges at
            // DefaultRange.
            if (!File.Exists(path)) return g;

            string mode = "disabled";
            string tcp = null, udp = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // A line without '=' is taken whole as the key with an empty value. So a bare
                // "udp" sets the mode, while "udp=1000-2000" sets only the UDP range. Later lines
                // override earlier ones.
                string key = (eq < 0 ? line : line.Substring(0, eq)).Trim().ToLowerInvariant();
                string val = eq < 0 ? "" : line.Substring(eq + 1).Trim();
                if (key == "mode") mode = val;
                else if (key == "all") mode = "all";
                else if (key == "udp") { if (val == "") mode = "udp"; else udp = val; }
                else if (key == "tcp") { if (val == "") mode = "tcp"; else tcp = val; }
            }
            // Invalid or missing ranges fall back to DefaultRange instead of failing the load.
            g.TcpRange = ValidateRange(tcp) ?? DefaultRange;
            g.UdpRange = ValidateRange(udp) ?? DefaultRange;
            // The mode is compared ignoring case. Any text other than all/tcp/udp, including
            // "disabled", becomes Disabled.
            switch (mode.ToLowerInvariant())
            {
                case "all": g.Mode = GameMode.All; break;
                case "tcp": g.Mode = GameMode.Tcp; break;
                case "udp": g.Mode = GameMode.Udp; break;
                default: g.Mode = GameMode.Disabled; break;
            }
            return g;
        }

        public void Save(ZapretFolder f)
        {
            string mode = Mode == GameMode.All ? "all" : Mode == GameMode.Tcp ? "tcp" : Mode == GameMode.Udp ? "udp" : "disabled";
            // The ranges are written as they are held, without being checked again, and lines end
            // in CRLF.
            File.WriteAllText(FilePath(f), "mode=" + mode + "\r\ntcp=" + TcpRange + "\r\nudp=" + UdpRange + "\r\n");
        }

        /// <summary>Accepts "1023-65534", "53,80,443", "1024-65535,9-11" - each piece "N" or "A-B", 1-65535,
        /// comma-separated; spaces are dropped. Returns the cleaned string, or null if it won't pass.</summary>
        public static string ValidateRange(string input)
        {
            // Example: "1024-65535, 9-11" loses its space and passes as "1024-65535,9-11". "80-53"
            // fails because lo > hi. A trailing comma leaves an empty piece, which the pattern
            // rejects.
            if (string.IsNullOrWhiteSpace(input)) return null;
            string s = input.Replace(" ", "");
            foreach (string part in s.Split(','))
            {
                // Each bound is one to five digits with no leading zero, so "0" and "080" fail.
                // Five digits allow values up to 99999, so the numeric check below rejects
                // anything above 65535.
                var m = Regex.Match(part, "^([1-9][0-9]{0,4})(?:-([1-9][0-9]{0,4}))?$");
                if (!m.Success) return null;
                int lo = int.Parse(m.Groups[1].Value);
                int hi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : lo;
                if (lo > 65535 || hi > 65535 || lo > hi) return null;
            }
            return s;
        }
    }
}
