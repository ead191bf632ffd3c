using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Native;

/// <summary>
/// Captures a snapshot of all processes. Prefers WMI (command line,
/// parent PID, session) and falls back to <see cref="Process.GetProcesses()"/>
/// + native calls when WMI is unavailable.
/// </summary>
public static class ProcessSnapshot
{
    private const uint TOKEN_QUERY = 0x0008;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(
        SafeProcessHandle process,
        uint flags,
        System.Text.StringBuilder name,
        ref uint size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        SafeProcessHandle process,
        uint access,
        out SafeAccessTokenHandle token);

    public static IReadOnlyList<ProcessInfo> Capture()
    {
        List<ProcessInfo> list = [];

        try
        {
            using ManagementObjectSearcher searcher =
                new("SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine, CreationDate, SessionId FROM Win32_Process");
            using ManagementObjectCollection results = searcher.Get();

            foreach (ManagementBaseObject mo in results)
            {
                using (mo)
                {
                    int pid = ToInt(mo["ProcessId"]);
                    if (pid <= 0)
                    {
                        continue;
                    }

                    string? exe = mo["ExecutablePath"] as string;
                    if (string.IsNullOrEmpty(exe))
                    {
                        exe = QueryImagePath(pid);
                    }

                    list.Add(new ProcessInfo
                    {
                        Pid = pid,
                        ParentPid = ToInt(mo["ParentProcessId"]),
                        Name = mo["Name"] as string ?? "",
                        Path = string.IsNullOrEmpty(exe) ? null : exe,
                        CommandLine = mo["CommandLine"] as string,
                        StartTime = ParseDate(mo["CreationDate"] as string),
                        SessionId = ToInt(mo["SessionId"]),
                        User = QueryOwner(pid),
                    });
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or InvalidOperationException or TypeInitializationException or PlatformNotSupportedException)
        {
            // Fall through to the managed fallback below.
            list.Clear();
        }

        if (list.Count == 0)
        {
            list.AddRange(CaptureManaged());
        }

        return list;
    }

    private static IEnumerable<ProcessInfo> CaptureManaged()
    {
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id <= 0)
                {
                    continue;
                }

                DateTime? start = null;
                try
                {
                    start = process.StartTime;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Access denied or the process exited already.
                }

                string name = process.ProcessName;
                if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    name += ".exe";
                }

                yield return new ProcessInfo
                {
                    Pid = process.Id,
                    ParentPid = 0,
                    Name = name,
                    Path = QueryImagePath(process.Id),
                    CommandLine = null,
                    StartTime = start,
                    SessionId = SafeSession(process),
                    User = QueryOwner(process.Id),
                };
            }
        }
    }

    private static int SafeSession(Process process)
    {
        try
        {
            return process.SessionId;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            return 0;
        }
    }

    private static int ToInt(object? value)
    {
        try
        {
            return value == null ? 0 : Convert.ToInt32(value);
        }
        catch (Exception ex) when (ex is OverflowException or FormatException or InvalidCastException)
        {
            return 0;
        }
    }

    private static DateTime? ParseDate(string? dmtf)
    {
        if (string.IsNullOrEmpty(dmtf))
        {
            return null;
        }

        try
        {
            return ManagementDateTimeConverter.ToDateTime(dmtf);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or FormatException)
        {
            return null;
        }
    }

    public static string? QueryImagePath(int pid)
    {
        using SafeProcessHandle handle = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle.IsInvalid)
        {
            return null;
        }

        StringBuilder buffer = new(1024);
        uint size = (uint)buffer.Capacity;
        return QueryFullProcessImageNameW(handle, 0, buffer, ref size)
            ? buffer.ToString(0, (int)size)
            : null;
    }

    private static string? QueryOwner(int pid)
    {
        using SafeProcessHandle process = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process.IsInvalid)
        {
            return null;
        }

        if (!OpenProcessToken(process, TOKEN_QUERY, out SafeAccessTokenHandle token))
        {
            return null;
        }

        using (token)
        {
            try
            {
                using var identity = new WindowsIdentity(token.DangerousGetHandle());
                return identity.Name;
            }
            catch (Exception ex) when (ex is ArgumentException or System.Security.SecurityException or UnauthorizedAccessException or IdentityNotMappedException or SystemException)
            {
                return null;
            }
        }
    }
}
