using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using ZapretGui.Core;

namespace ZapretGui.Win;

/// <summary>Одна найденная помеха: уровень, текст, ссылка и исправление (если есть).</summary>
public sealed class DiagItem
{
    public Level Level;
    public string Text;
    public string Link;
    public string FixLabel;
    /// <summary>Исправляет и возвращает строку для журнала.</summary>
    public Func<string> Fix;
}

// Ищет то, что мешает zapret: другие обходы, VPN, прокси, конфликтующие программы.
public static class Diagnostics
{
    // другие обходы перехватывают тот же трафик — вместе с winws.exe не работает ни один
    static readonly string[] Bypass = { "goodbyedpi", "spoofdpi", "ciadpi", "byedpi", "GreenTunnel", "PowerTunnel" };
    // программы, которые сами фильтруют трафик и мешают драйверу WinDivert
    static readonly (string process, string title)[] Conflicts =
    {
        ("AdguardSvc", "AdGuard"), ("KillerNetworkService", "Killer Network Service"),
        ("SmartByteNetworkService", "SmartByte"), ("TracSrvWrapper", "Check Point Endpoint"),
    };
    static readonly string[] Vpn = { "VPN", "TAP-Windows", "WireGuard", "Wintun", "AmneziaWG" };
    const string WinDivert = "https://reqrypt.org/windivert.html";
    const string ProxyKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    public static List<DiagItem> Run(ZapretFolder f)
    {
        var items = new List<DiagItem>();
        if (f.HasCyrillicPath)
            items.Add(new DiagItem { Level = Level.Error, Text = "В пути к папке zapret есть русские буквы: " + f.Root + ". winws.exe может не найти свои файлы — перенесите папку, например в C:\\zapret." });
        foreach (string name in Bypass.Where(Controller.Running))
            items.Add(new DiagItem
            {
                Level = Level.Error, Text = "Запущен другой обход: " + name + ". Два обхода мешают друг другу.",
                FixLabel = "Остановить " + name, Fix = () => Stop(name),
            });
        foreach (var (process, title) in Conflicts.Where(c => Controller.Running(c.process)))
            items.Add(new DiagItem { Level = Level.Warn, Text = title + " может мешать zapret. Если обход не работает, выключите или удалите эту программу.", Link = WinDivert });
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            if (ni.OperationalStatus == OperationalStatus.Up && Vpn.Any(v => (ni.Name + " " + ni.Description).IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0))
                items.Add(new DiagItem { Level = Level.Warn, Text = "Включён VPN (" + ni.Description + "). Вместе с ним обход может не работать — выключите одно из двух." });
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ProxyKey))
            if (k?.GetValue("ProxyEnable") is int on && on != 0)
                items.Add(new DiagItem
                {
                    Level = Level.Warn, Text = "Включён системный прокси " + k.GetValue("ProxyServer") + ". Трафик идёт через него, мимо обхода.",
                    FixLabel = "Выключить прокси", Fix = DisableProxy,
                });
        if (items.Count == 0) items.Add(new DiagItem { Level = Level.Ok, Text = "Помех не найдено." });
        return items;
    }

    static string Stop(string process) => "Остановлено процессов " + process + ": " + Controller.Kill(process);

    static string DisableProxy()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ProxyKey, true)) k?.SetValue("ProxyEnable", 0);
        return "Системный прокси выключен";
    }

    /// <summary>Закрывает Discord и удаляет папки его кэша; по строке на каждое действие.</summary>
    public static string ClearDiscordCache()
    {
        var lines = new List<string>();
        if (Controller.Running("Discord")) lines.Add(Stop("Discord"));
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "discord");
        foreach (string dir in new[] { "Cache", "Code Cache", "GPUCache" })
        {
            string path = Path.Combine(root, dir);
            if (!Directory.Exists(path)) continue;
            try
            {
                Directory.Delete(path, true);
                lines.Add("Удалено: " + path);
            }
            catch (Exception x) { lines.Add("Не удалось удалить " + path + ": " + x.Message); }
        }
        if (lines.Count == 0) lines.Add("Кэш Discord не найден");
        return string.Join("\n", lines);
    }
}
