using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using ZapretGui.Core;

namespace ZapretGui.Win;

// Включение и выключение обхода: winws.exe из этой программы (сеанс) или служба Windows.
public sealed class Controller
{
    public const string ServiceName = "zapret";
    // Стратегию установленной службы запоминаем здесь; без записи менеджер служб не спрашиваем.
    const string Key = @"Software\ZapretGUI", Value = "ServiceStrategy";

    readonly ZapretFolder f;
    Process session;
    string sessionStrategy;

    /// <summary>Что делает контроллер и что пишет winws.exe в режиме сеанса.</summary>
    public event Action<string> Log;

    public Controller(ZapretFolder folder) { f = folder; }

    static string RecordedStrategy
    {
        get { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return k?.GetValue(Value) as string; }
        set
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                if (value == null) k.DeleteValue(Value, false);
                else k.SetValue(Value, value);
            }
        }
    }

    public Status GetStatus()
    {
        var st = new Status();
        string recorded = RecordedStrategy;
        if (recorded != null)
        {
            using (ServiceController sc = FindService())
            {
                st.ServiceInstalled = sc != null;
                st.ServiceStrategy = sc != null ? recorded : null;
                if (sc != null && sc.Status == ServiceControllerStatus.Running)
                {
                    st.Mode = Mode.Service;
                    st.Strategy = recorded;
                    return st;
                }
            }
        }
        Process p = session;
        if (p != null && !p.HasExited)
        {
            st.Mode = Mode.Session;
            st.Strategy = sessionStrategy;
        }
        else if (Running("winws")) st.Mode = Mode.External;
        return st;
    }

    public void StartSession(Strategy s)
    {
        StopEverything(removeService: false);
        f.EnsureUserLists();
        string args = s.BuildArgs(f, GameFilter.Load(f));
        Log?.Invoke("Запуск " + s.Name + ": winws.exe " + args);
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(f.WinwsExe, args)
            {
                WorkingDirectory = f.Bin,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) Log?.Invoke(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) Log?.Invoke(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // winws без драйвера или без файла списка сразу завершается — это не запуск
        if (p.WaitForExit(1000))
        {
            p.WaitForExit();
            int code = p.ExitCode;
            p.Dispose();
            throw new InvalidOperationException("winws.exe сразу завершился (код " + code + "), подробности в журнале");
        }
        sessionStrategy = s.Name;
        session = p;
    }

    public void StopSession()
    {
        Process p = session;
        session = null;
        sessionStrategy = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); }
        }
        catch (InvalidOperationException) { }
        p.Dispose();
        Log?.Invoke("winws.exe остановлен");
    }

    public void InstallService(Strategy s)
    {
        StopEverything(removeService: true);
        f.EnsureUserLists();
        string args = s.BuildArgs(f, GameFilter.Load(f));
        Native.CreateAutoService(ServiceName, "zapret", "Обход блокировок: " + s.Name, "\"" + f.WinwsExe + "\" " + args);
        RecordedStrategy = s.Name;
        Log?.Invoke("Служба " + ServiceName + " установлена: " + s.Name);
        StartService();
    }

    public void StartService()
    {
        using (var sc = new ServiceController(ServiceName))
        {
            if (sc.Status == ServiceControllerStatus.Running) return;
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        }
        Log?.Invoke("Служба " + ServiceName + " запущена");
    }

    public void StopService()
    {
        using (ServiceController sc = FindService())
        {
            if (sc == null || sc.Status == ServiceControllerStatus.Stopped) return;
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
        }
        Log?.Invoke("Служба " + ServiceName + " остановлена");
    }

    public void StopEverything(bool removeService)
    {
        StopSession();
        if (RecordedStrategy != null)
        {
            StopService();
            if (removeService)
            {
                Native.DeleteServiceByName(ServiceName);
                RecordedStrategy = null;
                Log?.Invoke("Служба " + ServiceName + " удалена");
            }
        }
        KillWinws();
    }

    static ServiceController FindService() =>
        ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));

    public static void KillWinws() => Kill("winws");

    internal static bool Running(string process)
    {
        Process[] all = Process.GetProcessesByName(process);
        foreach (Process p in all) p.Dispose();
        return all.Length > 0;
    }

    /// <summary>Завершает все процессы с этим именем; возвращает, сколько завершено.</summary>
    internal static int Kill(string process)
    {
        int n = 0;
        foreach (Process p in Process.GetProcessesByName(process))
        {
            using (p)
            {
                try { p.Kill(); p.WaitForExit(3000); n++; } catch (Exception) { }
            }
        }
        return n;
    }

    /// <summary>Консольная утилита без окна; ждёт завершения не дольше timeoutMs. Возвращает код выхода или -1.</summary>
    public static int RunHidden(string exe, string args, int timeoutMs)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using (Process p = Process.Start(psi))
        {
            p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            if (p.WaitForExit(timeoutMs)) return p.ExitCode;
            try { p.Kill(); } catch (InvalidOperationException) { }
            return -1;
        }
    }
}
