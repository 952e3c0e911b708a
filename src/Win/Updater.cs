/*
 * Downloads and applies updates from a release repository: the installed package, the ipset list
 * and the hosts entries. Every request goes through Client with a fixed user agent and a no-cache
 * header, and raw-file requests also get a timestamp query from Bust; the ZAPRET_GUI_SERVER
 * environment variable redirects both the raw files and the release query. InstallLatest reads the
 * latest release JSON with regexes, unpacks its first zip into a temp folder, validates it,
 * removes stale .bat files and copies the tree over the target while keeping the Keep files.
 * HostsUpToDate hands back the fetched text so AppendHosts can write it without a second download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using ZapretGui.Core;

namespace ZapretGui.Win;

// Обновление zapret, ipset-списка и hosts из репозитория релизов.
public static class Updater
{
    // ZAPRET_GUI_SERVER (адрес вида http://127.0.0.1:8642), если задана, заменяет оба адреса GitHub
    static string Server => Environment.GetEnvironmentVariable("ZAPRET_GUI_SERVER");
    /// <summary>
    /// Server is read from the environment on every access, so each request uses the value current
    /// at that moment.
    /// </summary>
    static string Raw => Server == null ? "https://raw.githubusercontent.com/Flowseal/zapret-discord-youtube/main/.service/" : Server + "/.service/";
    public const string ReleasesPage = "https://github.com/Flowseal/zapret-discord-youtube/releases/latest";
    /// <summary>
    /// Against a custom server the release query is Server followed by /releases/latest, without
    /// the /repos prefix the public API uses.
    /// </summary>
    static string LatestApi => Server == null ? "https://api.github.com/repos/Flowseal/zapret-discord-youtube/releases/latest" : Server + "/releases/latest";

    // пользовательские списки, флаги и кэши при обновлении не перетираются
    static readonly string[] Keep = {
        @"lists\list-general-user.txt",
        @"lists\list-exclude-user.txt",
        @"lists\ipset-exclude-user.txt",
        @"lists\ipset-all.txt",
        @"lists\ipset-all.txt.backup",
        @"utils\game_filter.enabled",
        @"utils\check_updates.enabled",
        @"bin\ACTIVE_DISCORD_UDP.bin",
        @"bin\ACTIVE_GAME_UDP.bin",
    };

    static Updater()
    {
        // Adds TLS 1.2 to the process-wide protocol set without removing other protocols, which
        // affects every ServicePointManager-based request in the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// A new client is created for each call and disposed by its caller, since one WebClient cannot
    /// run concurrent requests.
    /// </summary>
    static WebClient Client() => new WebClient
    {
        Encoding = System.Text.Encoding.UTF8,
        Headers = { [HttpRequestHeader.UserAgent] = "ZapretGUI", [HttpRequestHeader.CacheControl] = "no-cache" }
    };

    // raw.githubusercontent.com кэширует ответы — без этого проверка обновлений
    // может показывать старый version.txt и старые списки
    static string Bust() => "?t=" + DateTime.UtcNow.Ticks;

    public static string LatestVersion()
    {
        // Trimmed so that a trailing newline in version.txt does not affect the comparison in
        // IsNewer.
        using (WebClient c = Client())
            return c.DownloadString(Raw + "version.txt" + Bust()).Trim();
    }

    public static bool IsNewer(string remote, string local)
    {
        if (string.IsNullOrEmpty(local)) return true;          // локальная версия неизвестна — считаем устаревшей
        // Non-numeric parts count as 0, so "1.6a" compares as 1.0.
        int[] Num(string s) => s.Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
        int[] a = Num(remote), b = Num(local);
        // Compares part by part, with missing parts treated as 0: remote 1.10 against local 1.9
        // gives 10 > 9 and returns true, while 1.2 against 1.2.0 are equal and return false.
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    // Ставит последнюю версию поверх target; список файлов — из самого релиза.
    // Возвращает тег установленной версии.
    public static string InstallLatest(string target, Action<string> log)
    {
        string zipUrl, tag;
        using (WebClient c = Client())
        {
            string rel = c.DownloadString(LatestApi);
            // The tag is taken from the JSON by regex; when there is no tag_name match it becomes
            // an empty string, not null.
            tag = Regex.Match(rel, "\"tag_name\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            // Uses the first asset URL ending in .zip, in document order, and ignores all other
            // assets.
            zipUrl = Regex.Matches(rel, "\"browser_download_url\"\\s*:\\s*\"([^\"]+\\.zip)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value).FirstOrDefault();
        }
        if (zipUrl == null) throw new InvalidDataException("В последнем релизе нет zip-архива");

        // A unique temp folder per call keeps runs apart; the finally block removes it on success
        // and on failure.
        string tmp = Path.Combine(Path.GetTempPath(), "zapret-gui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            string zip = Path.Combine(tmp, "release.zip");
            log?.Invoke("Скачиваю " + Path.GetFileName(zipUrl) + "…");
            using (WebClient c = Client()) c.DownloadFile(zipUrl, zip);

            string extract = Path.Combine(tmp, "x");
            ZipFile.ExtractToDirectory(zip, extract);
            // в архиве корневая папка с именем релиза; если так — заходим в неё
            string root = Directory.GetDirectories(extract).Length == 1 && Directory.GetFiles(extract).Length == 0
                ? Directory.GetDirectories(extract)[0] : extract;
            // Validation runs on the unpacked tree before target is touched, so a wrong archive
            // leaves the existing install unchanged.
            if (!ZapretFolder.IsValid(root))
                throw new InvalidDataException("Архив не похож на zapret-discord-youtube");

            Directory.CreateDirectory(target);
            // Checked after CreateDirectory: a new or empty folder is not valid, which makes this
            // a fresh install where nothing is preserved or deleted.
            bool update = ZapretFolder.IsValid(target);
            // старые .bat, которых больше нет в релизе (переименованные general/конфиги),
            // удаляем — иначе они хранят стратегии от прежней версии и сломают меню
            if (update)
            {
                // Names are compared case-insensitively, as Windows does, and only top-level .bat
                // files in each folder are considered.
                var current = new HashSet<string>(Directory.GetFiles(root, "*.bat").Select(Path.GetFileName),
                    StringComparer.OrdinalIgnoreCase);
                foreach (string old in Directory.GetFiles(target, "*.bat"))
                    if (!current.Contains(Path.GetFileName(old))) File.Delete(old);
            }
            // root is passed separately so that every recursive call computes paths relative to
            // the archive root.
            CopyTree(root, target, root, keepUserFiles: update);
            log?.Invoke("zapret " + tag + (update ? " обновлён" : " установлен") + " в " + target);
            return tag;
        }
        finally
        {
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    // попавшие в Keep существующие файлы остаются как есть
    static void CopyTree(string dir, string target, string root, bool keepUserFiles)
    {
        foreach (string src in Directory.GetFiles(dir))
        {
            // For example, root C:\t\x\pkg and source C:\t\x\pkg\lists\a.txt give the relative
            // path lists\a.txt.
            string rel = src.Substring(root.Length).TrimStart('\\', '/');
            string dst = Path.Combine(target, rel);
            // A Keep file is skipped only when it already exists in target; when it is missing, or
            // on a fresh install, the release copy is written.
            if (keepUserFiles && File.Exists(dst) && Keep.Any(k => k.Equals(rel.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // Every other file is overwritten, including user edits outside the Keep list.
            File.Copy(src, dst, true);
        }
        foreach (string sub in Directory.GetDirectories(dir))
            CopyTree(sub, target, root, keepUserFiles);
    }

    // Возвращает число непустых строк в свежем списке
    public static int UpdateIpset(ZapretFolder f)
    {
        string content;
        // Whitespace-only content throws before Ipset.WriteLoaded runs, so an empty download does
        // not replace the current list.
        using (WebClient c = Client()) content = c.DownloadString(Raw + "ipset-service.txt" + Bust());
        if (string.IsNullOrWhiteSpace(content)) throw new InvalidDataException("Пустой список");
        Ipset.WriteLoaded(f, content);
        // Splits on \n only; the \r left from CRLF is removed by Trim, so a line holding just \r
        // counts as blank.
        return content.Split('\n').Count(l => l.Trim().Length > 0);
    }

    public static string HostsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

    // true — в hosts уже есть записи с первой и последней строкой свежего списка
    public static bool HostsUpToDate(out string fresh)
    {
        using (WebClient c = Client()) fresh = c.DownloadString(Raw + "hosts" + Bust());
        var lines = fresh.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        // A download with no non-empty lines counts as up to date, so nothing gets appended.
        if (lines.Count == 0) return true;
        string cur = File.Exists(HostsPath) ? File.ReadAllText(HostsPath) : "";
        // Only the first and last non-empty lines are looked for, as plain substrings anywhere in
        // the file; lines in between are not compared.
        return cur.Contains(lines.First().Trim()) && cur.Contains(lines.Last().Trim());
    }

    // дописывает свежий список в hosts (с резервной копией) и сбрасывает кэш DNS
    public static void AppendHosts(string fresh)
    {
        string path = HostsPath;
        string cur = File.Exists(path) ? File.ReadAllText(path) : "";
        // Each run overwrites the backup, so it always holds the hosts file as it was just before
        // the latest append.
        if (File.Exists(path)) File.Copy(path, path + ".zapret-backup", true);
        // A line break is added only when the existing text does not already end with one, so the
        // blank line and the marker line always start on fresh lines.
        string sep = (cur.EndsWith("\n") || cur.Length == 0) ? "" : "\r\n";
        // Line endings are normalised to CRLF and trailing whitespace is trimmed, then exactly one
        // CRLF closes the block.
        string add = sep + "\r\n# zapret-discord-youtube\r\n" +
                     fresh.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd() + "\r\n";
        File.AppendAllText(path, add);
        // Flushes the DNS cache so that the new entries are used instead of cached answers.
        Controller.RunHidden("ipconfig", "/flushdns", 15000);
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the shell, which opens it with its registered handler
        // instead of trying to run it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}
