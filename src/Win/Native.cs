/*
 * Registers and removes Windows services by calling the service control manager in advapi32
 * through P/Invoke. Each public method opens its own manager handle with full access, works on one
 * service handle and closes both in finally blocks, so callers keep no handles between calls. Full
 * access to the manager normally requires an elevated process; when opening it fails, a
 * Win32Exception built from the last error is thrown.
 */
using System;
using System.Runtime.InteropServices;

namespace ZapretGui.Win;

// Создание и удаление автозапускаемой службы через advapi32 напрямую.
internal static class Native
{
    /// <summary>
    /// Access masks and service settings passed unchanged to the advapi32 calls; SERVICE_ALL_ACCESS
    /// on the new handle also allows the later description change.
    /// </summary>
    const uint SC_MANAGER_ALL_ACCESS = 0xF003F, SERVICE_ALL_ACCESS = 0xF01FF;
    const uint SERVICE_WIN32_OWN_PROCESS = 0x10, SERVICE_AUTO_START = 2, SERVICE_ERROR_NORMAL = 1;
    const uint SERVICE_CONFIG_DESCRIPTION = 1, DELETE = 0x00010000;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenSCManager(string machine, string database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateService(IntPtr scm, string name, string displayName, uint access, uint type,
        uint start, uint error, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies,
        string account, string password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    /// <summary>
    /// Sequential Unicode layout makes the single string field marshal as the wide-string pointer
    /// that the description level of ChangeServiceConfig2 reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SERVICE_DESCRIPTION { public string lpDescription; }
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_DESCRIPTION info);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Creates an auto-start, own-process service that runs binaryPathWithArgs under the default
    /// account (null account and password), then attaches the description. A failed CreateService,
    /// such as when the name is already taken, throws; the description call's result is not
    /// checked, so the service can exist without its text.
    /// </summary>
    public static void CreateAutoService(string name, string displayName, string description, string binaryPathWithArgs)
    {
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
        try
        {
            IntPtr svc = CreateService(scm, name, displayName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binaryPathWithArgs, null, IntPtr.Zero, null, null, null);
            if (svc == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
            var d = new SERVICE_DESCRIPTION { lpDescription = description };
            ChangeServiceConfig2(svc, SERVICE_CONFIG_DESCRIPTION, ref d);
            CloseServiceHandle(svc);
        }
        finally { CloseServiceHandle(scm); }
    }

    // удаляет службу, если она есть; ошибку «нет такой службы» проглатывает
    public static bool DeleteServiceByName(string name)
    {
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
        try
        {
            IntPtr svc = OpenService(scm, name, DELETE);
            // Any OpenService failure, not only a missing service, returns false instead of
            // throwing.
            if (svc == IntPtr.Zero) return false;
            try
            {
                // A service already marked for deletion still counts as deleted, so repeating a
                // pending delete returns true.
                if (!DeleteService(svc)
                    && Marshal.GetLastWin32Error() != 1072 /*ERROR_SERVICE_MARKED_FOR_DELETE*/)
                    throw new System.ComponentModel.Win32Exception();
                return true;
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }
}
