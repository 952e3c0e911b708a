/*
 * Ranks bypass strategies by starting each one in turn and measuring which network checks succeed
 * while it runs. Run starts the strategy's process with arguments from Strategy.BuildArgs, waits
 * until it looks alive, then checks every target in parallel: three curl requests per URL target
 * plus an ICMP ping. The outcome strings stored in TargetResult are counted by StrategyResult, and
 * Best picks the winner from those counts. Progress and StrategyDone fire on the calling thread,
 * once per strategy, before and after its checks; cancellation is only checked between strategies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZapretGui.Core;

namespace ZapretGui.Win;

// Проверка стратегий через curl: для каждой — свой запуск winws, прогон всех
// проверочных целей и пинг.
public sealed class TargetResult
{
    public string Name;
    public bool IsUrl;
    /// <summary>
    /// One status per HttpTests entry, in that order: OK, ERROR, SSL or UNSUP; stays empty for
    /// targets without a URL.
    /// </summary>
    public string[] Http = new string[0];
    /// <summary>
    /// Round-trip text such as "23 ms", "Timeout", or null when the target has no ping host.
    /// </summary>
    public string Ping;
}

public sealed class StrategyResult
{
    public string Strategy;
    /// <summary>
    /// Set to false when the process fails to start, exits during the startup check, or anything in
    /// the run throws; such results keep an empty Targets list.
    /// </summary>
    public bool Started = true;
    public List<TargetResult> Targets = new();

    public int Ok => Targets.Sum(t => t.Http.Count(h => h == "OK"));
    /// <summary>
    /// SSL failures are counted together with ERROR, while UNSUP is counted separately.
    /// </summary>
    public int Errors => Targets.Sum(t => t.Http.Count(h => h == "ERROR" || h == "SSL"));
    public int Unsupported => Targets.Sum(t => t.Http.Count(h => h == "UNSUP"));
    /// <summary>
    /// Counts targets, not requests: a target with a measured ping counts once, while null (no ping
    /// host) and Timeout do not.
    /// </summary>
    public int PingOk => Targets.Count(t => t.Ping != null && t.Ping != "Timeout");
    /// <summary>
    /// Three per URL target; for example, 4 URL targets and 2 ping-only targets give 12.
    /// </summary>
    public int Total => Targets.Sum(t => t.Http.Length);
}

public sealed class Tester
{
    readonly ZapretFolder f;
    public event Action<int, int, string> Progress;   // current, total, name
    public event Action<StrategyResult> StrategyDone;

    public Tester(ZapretFolder folder) { f = folder; }

    public static string CurlPath
    {
        get
        {
            // Only the copy in the system directory is used; when it is absent CurlPath is null,
            // every Curl call lands in its catch and reports ERROR.
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe");
            return File.Exists(p) ? p : null;
        }
    }

    public List<StrategyResult> Run(IList<Strategy> strategies, CancellationToken ct)
    {
        GameFilter gf = GameFilter.Load(f);
        var targets = f.Targets();
        var results = new List<StrategyResult>();
        f.EnsureUserLists();                       // чтобы winws.exe не завершился с кодом 1

        for (int i = 0; i < strategies.Count && !ct.IsCancellationRequested; i++)
        {
            Strategy st = strategies[i];
            Progress?.Invoke(i + 1, strategies.Count, st.Name);
            var r = new StrategyResult { Strategy = st.Name };
            Controller.KillWinws();

            Process p = null;
            try
            {
                p = Process.Start(new ProcessStartInfo(f.WinwsExe, st.BuildArgs(f, gf))
                {
                    WorkingDirectory = f.Bin,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (!WaitStarted(p)) r.Started = false;
                else
                {
                    // Each target runs on its own thread-pool task, so the wait is bounded by the
                    // slowest target (up to three curl runs plus a 1 s ping) rather than by the
                    // sum of all targets.
                    var tasks = targets.Select(t => Task.Run(() => Check(t))).ToArray();
                    Task.WaitAll(tasks);
                    r.Targets = tasks.Select(t => t.Result).ToList();
                }
            }
            catch { r.Started = false; }
            finally
            {
                // Kill is inside a try because the process may exit between the HasExited check
                // and the Kill call; the 3 s wait lets it finish before the next strategy starts.
                try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch { }
                p?.Dispose();
                Controller.KillWinws();
            }
            results.Add(r);
            StrategyDone?.Invoke(r);
        }
        return results;
    }

    // winws при запуске без драйвера сразу рушится — отличаем от рабочего запуска
    static bool WaitStarted(Process p)
    {
        // Polls every 200 ms; once past 700 ms it waits another 300 ms and reports whether the
        // process is still alive, so a healthy start is accepted after about 1.1 s. An exit seen
        // at any poll returns false, and the 5 s bound with the final return serves only as a
        // fallback.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 5000)
        {
            if (p.HasExited) return false;
            if (sw.ElapsedMilliseconds > 700)
            {
                Thread.Sleep(300);
                return !p.HasExited;
            }
            Thread.Sleep(200);
        }
        return !p.HasExited;
    }

    const int CurlTimeout = 4;

    static TargetResult Check(TestTarget t)
    {
        // IsUrl records whether HTTP checks ran, which tells a ping-only target apart from a URL
        // target.
        var r = new TargetResult { Name = t.Name, IsUrl = t.Url != null };
        // The three curl runs for one target are sequential, so a target can take about three
        // times CurlTimeout before its ping starts.
        if (t.Url != null)
            r.Http = HttpTests.Select(test => Curl(t.Url, test.extra)).ToArray();
        r.Ping = Ping(t.PingTarget);
        return r;
    }

    // три прогона curl: HTTP/1.1, TLS 1.2 и TLS 1.3
    static readonly (string label, string extra)[] HttpTests =
    {
        ("HTTP", "--http1.1"),
        ("TLS1.2", "--tlsv1.2 --tls-max 1.2"),
        ("TLS1.3", "--tlsv1.3 --tls-max 1.3"),
    };

    //  - SSL: не разрешилось имя или не прошла проверка сертификата
    //  - UNSUP: ключ или протокол не поддерживается этой сборкой curl
    static string Curl(string url, string extra)
    {
        // Sends a HEAD request (-I), throws the body away, prints only the status code, and keeps
        // error text on stderr through --show-error despite -s. Double quotes in the URL become
        // %22 so they cannot close the quoted argument early.
        string args = $"-I -s -m {CurlTimeout} --connect-timeout 2 -o NUL -w %{{http_code}} --show-error {extra} \"{url?.Replace("\"", "%22")}\"";
        try
        {
            var psi = new ProcessStartInfo(CurlPath, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var p = Process.Start(psi))
            {
                // Both pipes are drained asynchronously so that curl cannot block on a full
                // buffer; stdout is read only to empty the pipe, and the printed code is never
                // used.
                p.StandardOutput.ReadToEndAsync();
                var err = p.StandardError.ReadToEndAsync();
                // 17 s is an outer guard far above curl's own 4 s limit; a process that has not
                // exited by then is killed and counted as ERROR.
                if (!p.WaitForExit(17000))
                {
                    try { p.Kill(); } catch { }
                    return "ERROR";
                }
                string e = err.Result;
                // Checked before the unsupported patterns, so text matching both lists, for
                // example containing both "certificate" and "schannel", is reported as SSL.
                if (Regex.IsMatch(e, "Could not resolve host|certificate|SSL certificate problem" +
                    "|self[- ]?signed|certificate verify failed|unable to get local issuer certificate",
                    RegexOptions.IgnoreCase)) return "SSL";
                // Exit code 35 counts as unsupported regardless of the stderr text.
                if (p.ExitCode == 35 || Regex.IsMatch(e, "does not support|not supported|unsupported protocol" +
                    "|Unrecognized option|Unknown option|unsupported option|unsupported feature|schannel",
                    RegexOptions.IgnoreCase)) return "UNSUP";
                // Any HTTP status counts as OK as long as curl exits with 0, because without
                // --fail curl does not treat 4xx or 5xx responses as errors.
                return p.ExitCode == 0 ? "OK" : "ERROR";
            }
        }
        catch { return "ERROR"; }
    }

    static string Ping(string host)
    {
        // No ping host gives null, which PingOk does not count.
        if (string.IsNullOrEmpty(host)) return null;
        try
        {
            using (var p = new Ping())
            {
                PingReply rep = p.Send(host, 1000);
                // Any non-success status and any exception, such as a host that cannot be
                // resolved, both become Timeout.
                return rep.Status == IPStatus.Success ? $"{rep.RoundtripTime} ms" : "Timeout";
            }
        }
        catch { return "Timeout"; }
    }

    // лучшая — с наибольшим числом OK, при равенстве — по числу ответивших на пинг
    public static StrategyResult Best(IEnumerable<StrategyResult> results) =>
        results.Where(r => r.Started && r.Ok > 0)
            .OrderByDescending(r => r.Ok).ThenByDescending(r => r.PingOk)
            .FirstOrDefault();
}
