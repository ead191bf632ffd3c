using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Native;

/// <summary>
/// Paylaşılan P/Invoke bildirimleri. Windows olmayan bir sistemde süreç çağrıları reddedilmiş bir
/// çağrı gibi yanıt verir (geçersiz tutamaç), böylece süreç listesi yönetilen yedek yoldan gelir.
/// </summary>
internal static class Win32
{
    public const uint PROCESS_VM_READ = 0x0010;
    public const uint PROCESS_QUERY_INFORMATION = 0x0400;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORY_BASIC_INFORMATION
    {
        public long BaseAddress;
        public long AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        private readonly ushort _padding;
        public long RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
        private readonly uint _padding2;
    }

    public static SafeProcessHandle OpenProcess(uint access, bool inherit, int pid) =>
        OperatingSystem.IsWindows() ? OpenProcessNative(access, inherit, pid) : new SafeProcessHandle();

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcessNative(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint VirtualQueryEx(SafeProcessHandle process, nint address, out MEMORY_BASIC_INFORMATION info, nint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool ReadProcessMemory(SafeProcessHandle process, nint address, byte* buffer, nint size, out nint read);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetMappedFileNameW(SafeProcessHandle process, nint address, StringBuilder name, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenThread(uint access, bool inherit, uint threadId);

    [DllImport("ntdll.dll")]
    public static extern int NtQueryInformationThread(nint thread, int infoClass, out nint info, int length, nint returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandleW(string module);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern nint GetProcAddress(nint module, string name);
}
