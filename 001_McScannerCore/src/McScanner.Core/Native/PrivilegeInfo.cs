using System.Runtime.InteropServices;
using System.Security.Principal;

namespace McScanner.Core.Native;

/// <summary>
/// Reports the current token's privilege level.
/// </summary>
public static class PrivilegeInfo
{
    private const int TokenIntegrityLevel = 25;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        nint token,
        int informationClass,
        nint information,
        int length,
        out int returnLength);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthority(nint sid, uint index);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthorityCount(nint sid);

    public static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
    }

    public static string IntegrityLevel()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            GetTokenInformation(identity.Token, TokenIntegrityLevel, 0, 0, out int need);
            if (need <= 0)
            {
                return "Unknown";
            }

            nint buffer = Marshal.AllocHGlobal(need);
            try
            {
                if (!GetTokenInformation(identity.Token, TokenIntegrityLevel, buffer, need, out _))
                {
                    return "Unknown";
                }

                nint sid = Marshal.ReadIntPtr(buffer);
                byte count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                if (count == 0)
                {
                    return "Unknown";
                }

                int rid = Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
                return rid switch
                {
                    < 0x2000 => "Low",
                    < 0x3000 => "Medium",
                    < 0x4000 => "High",
                    _ => "System",
                };
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return "Unknown";
        }
    }
}
