using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Native;

/// <summary>
/// Opens processes and enumerates / reads their virtual memory.
/// </summary>
public static class ProcessMemory
{
    [DllImport("ntdll.dll")]
    private static extern void RtlGetUnloadEventTraceEx(out nint elementSize, out nint elementCount, out nint eventTrace);

    /// <summary>Opens the process with full query rights, falling back to limited query rights.</summary>
    public static SafeProcessHandle? Open(int pid, bool vmRead)
    {
        uint read = vmRead ? Win32.PROCESS_VM_READ : 0;

        SafeProcessHandle handle = Win32.OpenProcess(Win32.PROCESS_QUERY_INFORMATION | read, false, pid);
        if (!handle.IsInvalid)
        {
            return handle;
        }

        handle.Dispose();

        handle = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION | read, false, pid);
        if (!handle.IsInvalid)
        {
            return handle;
        }

        handle.Dispose();
        return null;
    }

    public static IEnumerable<MemoryRegion> EnumerateRegions(SafeProcessHandle handle)
    {
        long address = 0;
        const long MaxUserAddress = 0x7FFFFFFEFFFF;
        nint size = Marshal.SizeOf<Win32.MEMORY_BASIC_INFORMATION>();

        while (address < MaxUserAddress)
        {
            if (Win32.VirtualQueryEx(handle, (nint)address, out Win32.MEMORY_BASIC_INFORMATION info, size) == 0)
            {
                break;
            }

            long regionSize = info.RegionSize;
            if (regionSize <= 0)
            {
                break;
            }

            yield return new MemoryRegion(
                info.BaseAddress,
                regionSize,
                info.AllocationBase,
                info.State,
                info.Protect,
                info.Type,
                info.AllocationProtect);

            long next = info.BaseAddress + regionSize;
            if (next <= address)
            {
                break;
            }

            address = next;
        }
    }

    /// <summary>Reads up to <c>buffer.Length</c> bytes; returns the number bytes actually read.</summary>
    public static unsafe int Read(SafeProcessHandle handle, long address, Span<byte> buffer)
    {
        if (buffer.IsEmpty)
        {
            return 0;
        }

        fixed (byte* ptr = &buffer.GetPinnableReference())
        {
            nint read;
            bool ok = Win32.ReadProcessMemory(handle, (nint)address, ptr, buffer.Length, out read);
            return ok ? (int)read : Math.Max(0, (int)read);
        }
    }

    /// <summary>Resolves the module / file name backing a mapped region.</summary>
    public static string? GetMappedFileName(SafeProcessHandle handle, long address)
    {
        System.Text.StringBuilder sb = new(1024);
        uint n = Win32.GetMappedFileNameW(handle, (nint)address, sb, (uint)sb.Capacity);
        if (n == 0)
        {
            return null;
        }

        string path = PathUtil.NormalizeNtPath(sb.ToString(0, (int)n));
        return path.Length == 0 ? null : path;
    }

    /// <summary>
    /// Start addresses of each of the process's threads (the kernel records the
    /// address each runs from, which should lie inside a known module). Best
    /// effort; a thread that cannot be queried reports 0.
    /// </summary>
    public static IReadOnlyList<(int ThreadId, long StartAddress)> GetThreadStartAddresses(int pid)
    {
        const uint THREAD_QUERY_INFORMATION = 0x0040;
        const int ThreadQuerySetWin32StartAddress = 9;

        List<(int, long)> list = [];
        try
        {
            using Process process = Process.GetProcessById(pid);
            foreach (ProcessThread thread in process.Threads)
            {
                long start = 0;
                nint h = Win32.OpenThread(THREAD_QUERY_INFORMATION, false, (uint)thread.Id);
                if (h != nint.Zero)
                {
                    try
                    {
                        int status = Win32.NtQueryInformationThread(
                            h, ThreadQuerySetWin32StartAddress, out nint addr, nint.Size, 0);
                        if (status == 0)
                        {
                            start = addr;
                        }
                    }
                    finally
                    {
                        Win32.CloseHandle(h);
                    }
                }

                list.Add((thread.Id, start));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // Process exited or is inaccessible.
        }

        return list;
    }

    /// <summary>
    /// The process's unload-event trace: the ring ntdll keeps of the DLLs last unloaded from it. ntdll sits at the
    /// same address in every process, so the trace's locations found here hold in the target too.
    /// Raw entries with their size and count; null when the trace can't be read.
    /// </summary>
    public static (byte[] Buffer, int ElementSize, int Count)? ReadUnloadTrace(SafeProcessHandle handle)
    {
        RtlGetUnloadEventTraceEx(out nint sizeAt, out nint countAt, out nint traceAt);
        Span<byte> word = stackalloc byte[8];
        if (Read(handle, sizeAt, word[..4]) < 4) return null;
        int elementSize = BinaryPrimitives.ReadInt32LittleEndian(word);
        if (Read(handle, countAt, word[..4]) < 4) return null;
        int count = BinaryPrimitives.ReadInt32LittleEndian(word);
        if (Read(handle, traceAt, word) < 8) return null;
        long trace = BinaryPrimitives.ReadInt64LittleEndian(word);
        if (trace == 0 || elementSize <= 0 || count <= 0 || (long)elementSize * count > 1 << 20) return null;

        byte[] buffer = new byte[elementSize * count];
        return Read(handle, trace, buffer) == buffer.Length ? (buffer, elementSize, count) : null;
    }

    /// <summary>Address (in-process) of an export from a module already loaded in <i>this</i> process.</summary>
    public static long GetProcAddressLocal(string module, string export)
    {
        nint hModule = Win32.GetModuleHandleW(module);
        return hModule == 0 ? 0 : Win32.GetProcAddress(hModule, export);
    }
}
