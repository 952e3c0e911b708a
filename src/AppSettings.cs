using System.IO;

namespace ZapretGui
{
    /// <summary>Настройки программы: простой файл ключ=значение в папке программы.</summary>
    internal sealed class AppSettings
    {
        private readonly string path;

        public string Theme;
        public string Strategy;
        public string ZapretPath;
        public bool TrayHintShown;

        private AppSettings(string path) { this.path = path; }

        public static AppSettings Load(string path)
        {
            var s = new AppSettings(path);
            if (!File.Exists(path)) return s;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string value = line.Substring(eq + 1).Trim();
                if (value.Length == 0) value = null;
                switch (line.Substring(0, eq).Trim())
                {
                    case "Theme": s.Theme = value; break;
                    case "Strategy": s.Strategy = value; break;
                    case "ZapretPath": s.ZapretPath = value; break;
                    case "TrayHintShown": s.TrayHintShown = value == "True"; break;
                }
            }
            return s;
        }

        public void Save()
        {
            File.WriteAllLines(path, new[]
            {
                "Theme=" + Theme,
                "Strategy=" + Strategy,
                "ZapretPath=" + ZapretPath,
                "TrayHintShown=" + TrayHintShown,
            });
        }
    }
}
