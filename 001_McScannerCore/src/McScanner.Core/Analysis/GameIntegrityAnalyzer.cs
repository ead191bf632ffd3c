using System.Buffers.Binary;
using McScanner.Core.Native;

namespace McScanner.Core.Analysis;

/// <summary>
/// Game process integrity checks: inline hook detection on function prologues (memory
/// compared against the PE on disk), overlay and driver module classification, unload
/// trace parsing and a native method census of Java class files.
/// </summary>
public static class GameIntegrityAnalyzer
{
    /// <summary>
    /// Must be at least 12, the length of the longest pattern DecodeJump recognises (mov rax,
    /// imm64; jmp rax).
    /// </summary>
    public const int PrologueBytes = 16;

    /// <summary>
    /// Modules and the exports whose prologues are checked for hooks.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> HookTargets =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["opengl32.dll"] = ["wglSwapBuffers", "wglSwapLayerBuffers", "glBegin", "glEnd",
                "glDrawArrays", "glDrawElements", "glClear", "glViewport", "glOrtho",
                "glEnable", "glDisable", "glDepthFunc", "glDepthMask"],
            ["gdi32.dll"] = ["SwapBuffers"],
            ["gdi32full.dll"] = ["SwapBuffers"],
            ["user32.dll"] = ["GetAsyncKeyState", "GetKeyState", "SendInput", "mouse_event",
                "keybd_event", "GetCursorPos", "SetCursorPos", "PeekMessageW", "GetMessageW",
                "CallNextHookEx"],
            ["ws2_32.dll"] = ["send", "recv", "WSASend", "WSARecv"],
            ["jvm.dll"] = null, ["glfw.dll"] = null,
            ["lwjgl.dll"] = null, ["lwjgl_opengl.dll"] = null,
        };

    /// <summary>
    /// Entries must stay lowercase. They are matched as substrings of a lowercased file name, so a
    /// short fragment matches any name that contains it.
    /// </summary>
    private static readonly string[] OverlayModuleFragments =
    [
        "discord", "gameoverlayrenderer", "graphics-hook", "rtsshooks", "nvspcap", "nvcamera", "overwolf", "medal",
        "outplayed", "obs-", "fraps", "action_x64", "bdcamvk", "dxtory", "reshade", "nahimic", "sonar", "mirillis", "xsplit", "evga", "msiafterburner", "rivatuner",
        "gamebar", "playtv", "raptr", "steamoverlay", "nvda", "nvidia share", "nvcontainer", "bandicam", "bdcam",
        "shadowplay", "amdrelive", "radeon", "razer", "cortex", "lightstream", "streamlabs", "twitch",
        "faceit", "vgk", "geforce", "insights", "gamecapture", "elgato", "playclaw"
    ];

    public static bool IsKnownOverlayModule(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Lowercasing once lets the ordinal Contains below act case-insensitively. Only the file
        // name is tested, so directory names never match.
        string name = Path.GetFileName(path).ToLowerInvariant();
        return OverlayModuleFragments.Any(f => name.Contains(f, StringComparison.Ordinal));
    }

    /// <summary>
    /// Looks for a jump detour in the prologue in memory. If the disk image holds the same
    /// jump bytes, it is a thunk or stub and not an inline hook.
    /// </summary>
    public static InlineHook? DetectInlineHook(
        ReadOnlySpan<byte> memory, ReadOnlySpan<byte> disk,
        long address, Func<long, long?> readPointer)
    {
        // DecodeJump reads code[1] in the 0xFF branch before it checks the length, so callers must
        // pass at least 6 bytes.
        if (memory.Length < 6 || disk.Length < 6) return null;
        (HookKind memoryKind, long target) = DecodeJump(memory, address, readPointer);
        if (memoryKind == HookKind.None) return null;

        (HookKind diskKind, _) = DecodeJump(disk, address, _ => null);
        // This compares only the shorter of the two spans. A prologue identical to disk is left as
        // built.
        if (diskKind == memoryKind && memory[..Math.Min(memory.Length, disk.Length)]
            .SequenceEqual(disk[..Math.Min(memory.Length, disk.Length)]))
            return null;                        // identical to disk: import thunk/stub

        // Disk already jumps and the first five bytes match: thunk, not a hook.
        if (diskKind != HookKind.None && memory[..5].SequenceEqual(disk[..5])) return null;
        // To get here, memory must jump where disk does not, or the first five bytes must differ
        // from disk.
        return new InlineHook(memoryKind, target);
    }

    /// <summary>
    /// Precondition: at least 6 bytes. Patterns are tried in order, and the first match wins.
    /// </summary>
    private static (HookKind, long) DecodeJump(ReadOnlySpan<byte> code, long address, Func<long, long?> readPointer)
    {
        // E9 rel32 — jmp rel32
        if (code[0] == 0xE9 && code.Length >= 5)
        {
            int rel = BinaryPrimitives.ReadInt32LittleEndian(code[1..]);
            // The displacement is signed and counts from the end of the 5-byte instruction. For
            // example, address 0x1000 with rel 0x20 gives 0x1025, and rel -0x10 gives 0xFF5.
            return (HookKind.JmpRel32, address + 5 + rel);
        }
        // FF 25 disp32 — jmp qword [rip+disp32]
        if (code[0] == 0xFF && code[1] == 0x25 && code.Length >= 6)
        {
            long rel = BinaryPrimitives.ReadInt32LittleEndian(code[2..]);
            // RIP-relative: the target is the pointer stored at address + 6 + disp. If readPointer
            // cannot read it, the target becomes 0.
            return (HookKind.JmpIndirect, readPointer(address + 6 + rel) ?? 0);
        }
        // 48 B8 imm64 / FF E0 — mov rax, imm; jmp rax
        if (code.Length >= 12 && code[0] == 0x48 && code[1] == 0xB8 && code[10] == 0xFF && code[11] == 0xE0)
            return (HookKind.MovRaxJmp, BinaryPrimitives.ReadInt64LittleEndian(code[2..]));
        // 68 imm32 C3 — push imm; ret
        if (code.Length >= 6 && code[0] == 0x68 && code[5] == 0xC3)
            return (HookKind.PushRet, BinaryPrimitives.ReadUInt32LittleEndian(code[1..]));

        // Any other first bytes count as no detour.
        return (HookKind.None, 0);
    }

    /// <summary>Target of a jump at the given address, or null when there is none.</summary>
    public static long? FollowJump(ReadOnlySpan<byte> code, long address, Func<long, long?> readPointer)
    {
        if (code.Length < 6) return null;
        (HookKind kind, long target) = DecodeJump(code, address, readPointer);
        // A zero target (an unreadable indirect pointer) is reported as no jump.
        return kind != HookKind.None && target != 0 ? target : null;
    }

    /// <summary>
    /// Graphics driver and runtime modules, matched by file name prefix.
    /// </summary>
    public static bool IsKnownDriverModule(string name) =>
        GraphicsDriverPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These are prefix matches, so short entries such as "nv" or "ati" accept any name that starts
    /// with those letters.
    /// </summary>
    private static readonly string[] GraphicsDriverPrefixes =
    [
        "nv", "amd", "ati", "aticfx", "igd", "igc", "ig7", "ig8", "ig9", "ig1", "intelocl", "vulkan-",
        "libegl", "libglesv2", "dxgi", "d3d", "opengl", "glu32", "msvcp", "vcruntime", "ucrtbase",
        "api-ms-win", "ext-ms-win"
    ];

    /// <summary>
    /// OpenGL/GDI exports, buffer swap functions and gl-prefixed functions.
    /// </summary>
    public static bool IsRenderFunction(string module, string export) =>
        module.StartsWith("opengl32", StringComparison.OrdinalIgnoreCase)
        || module.StartsWith("gdi32", StringComparison.OrdinalIgnoreCase)
        || export.Contains("Swap", StringComparison.OrdinalIgnoreCase)
        || export.StartsWith("gl", StringComparison.Ordinal);

    /// <summary>
    /// Parses unload trace entries: base address at offset 0, values at offsets 8 and 20,
    /// module name as UTF-16 at offset 28. Pure so it's testable without a live process.
    /// </summary>
    public static List<UnloadedModule> ParseUnloadTrace(ReadOnlySpan<byte> buffer, int elementSize, int count)
    {
        var results = new List<UnloadedModule>();
        // The name field is 64 bytes (32 UTF-16 chars) at offset 28, so shorter elements cannot
        // hold an entry.
        if (elementSize < 28 + 64) return results;
        // Stops at count or at the last whole element, whichever comes first. A trailing partial
        // element is ignored.
        for (int i = 0; i < count && (i + 1) * elementSize <= buffer.Length; i++)
        {
            var e = buffer.Slice(i * elementSize, elementSize);
            long baseAddr = BinaryPrimitives.ReadInt64LittleEndian(e);
            // A zero base address marks an empty slot.
            if (baseAddr == 0) continue;
            string raw = System.Text.Encoding.Unicode.GetString(e.Slice(28, 64)).TrimEnd('\0');
            // Bytes after the first terminator may be left over from an older entry, so the name
            // is cut there as well.
            int nul = raw.IndexOf('\0');
            if (nul >= 0) raw = raw[..nul];
            if (raw.Length == 0) continue;
            // Size is read as 8 bytes at offset 8, and TimeDateStamp as 4 bytes at offset 20.
            results.Add(new UnloadedModule(raw, baseAddr,
                BinaryPrimitives.ReadInt64LittleEndian(e[8..]), BinaryPrimitives.ReadUInt32LittleEndian(e[20..])));
        }
        return results;
    }

    /// <summary>
    /// Counts all methods and native methods (ACC_NATIVE, 0x0100) in a Java class file.
    /// Null when the data isn't a class file or is malformed.
    /// </summary>
    public static (int total, int native)? CountMethods(ReadOnlySpan<byte> data)
    {
        try
        {
            // The header needs 10 bytes: magic, minor, major and constant_pool_count.
            if (data.Length < 10 || BinaryPrimitives.ReadUInt32BigEndian(data) != 0xCAFEBABE) return null;
            int p = 8;                              // magic + minor + major version
            int constantPoolCount = BinaryPrimitives.ReadUInt16BigEndian(data[p..]);
            p += 2;
            // Pool indices start at 1, and the count is one more than the number of slots.
            for (int i = 1; i < constantPoolCount; i++)
            {
                byte t = data[p++];
                switch (t)
                {
                    // Utf8 is a 2-byte length followed by that many bytes.
                    case 1 /*Utf8*/: p += 2 + BinaryPrimitives.ReadUInt16BigEndian(data[p..]); break;
                    case 3 or 4: p += 4; break;
                    case 5 or 6: p += 8; i++; break;            // Long/Double take two slots
                    case 7 or 8 or 16 or 19 or 20: p += 2; break; // Class/String/MethodType/Module/Package
                    case 9 or 10 or 11 or 12 or 17 or 18: p += 4; break;
                    case 15: p += 3; break;
                    // An unknown tag has no known size, so parsing cannot continue.
                    default: return null;
                }
            }
            p += 6;                                 // access flags + this_class + super_class
            int interfaceCount = BinaryPrimitives.ReadUInt16BigEndian(data[p..]);
            p += 2 + interfaceCount * 2;            // interfaces
            int fieldCount = BinaryPrimitives.ReadUInt16BigEndian(data[p..]);
            p += 2;
            for (int i = 0; i < fieldCount; i++) p = SkipMember(data, p);

            // Methods: ACC_NATIVE ones are counted.
            int methodCount = BinaryPrimitives.ReadUInt16BigEndian(data[p..]);
            p += 2;
            int native = 0;
            for (int i = 0; i < methodCount; i++)
            {
                if ((BinaryPrimitives.ReadUInt16BigEndian(data[p..]) & 0x0100) != 0) native++;
                p = SkipMember(data, p);
            }
            // The total is the declared method count, including native methods.
            return (methodCount, native);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static int SkipMember(ReadOnlySpan<byte> data, int p)
    {
        p += 6;                                     // access flags + name + descriptor
        int attributeCount = BinaryPrimitives.ReadUInt16BigEndian(data[p..]);
        p += 2;
        for (int a = 0; a < attributeCount; a++)
        {
            // Each attribute has a 2-byte name index, then a 4-byte big-endian length, then the
            // body.
            int attributeLength = BinaryPrimitives.ReadInt32BigEndian(data[(p + 2)..]);
            // A negative length would move p backwards. Throwing sends it to the caller's catch,
            // which returns null.
            if (attributeLength < 0) throw new ArgumentOutOfRangeException(nameof(data));
            p += 6 + attributeLength;
        }
        return p;
    }

    /// <summary>
    /// Flags code that moves much of its logic into native methods, as native obfuscators do.
    /// </summary>
    public static bool LooksNativeObfuscated(NativeMethodCensus census, bool hasEmbeddedNative, bool jnicMarker)
    {
        // A marker lowers the bar to 5 native methods. Without one, the code needs embedded native
        // code, at least 25 native methods and a ratio of at least 0.35.
        if (jnicMarker && census.NativeMethods >= 5) return true;
        return hasEmbeddedNative && census.NativeMethods >= 25 && census.Ratio >= 0.35;
    }
}

/// <summary>
/// `MEMORY_BASIC_INFORMATION` Type/State/Protect masks.
/// </summary>
public static class MemoryFlags
{
    public const uint MemCommit = 0x1000, MemReserve = 0x2000, MemFree = 0x10000;
    public const uint MemPrivate = 0x20000, MemMapped = 0x40000, MemImage = 0x1000000;

    public const uint PageNoAccess = 0x01, PageReadOnly = 0x02, PageReadWrite = 0x04, PageWriteCopy = 0x08;
    public const uint PageExecute = 0x10, PageExecuteRead = 0x20, PageExecuteReadWrite = 0x40, PageExecuteWriteCopy = 0x80;
    public const uint PageGuard = 0x100, PageNoCache = 0x200, PageWriteCombine = 0x400;

    /// <summary>
    /// 0xF0 covers all four PAGE_EXECUTE* bits.
    /// </summary>
    public static bool IsExecutable(uint protect) => (protect & 0xF0) != 0;
    /// <summary>
    /// 0xCC is ReadWrite | WriteCopy | ExecuteReadWrite | ExecuteWriteCopy.
    /// </summary>
    public static bool IsWritable(uint protect) => (protect & 0xCC) != 0;
    /// <summary>
    /// 0xC0 covers only the two writable execute protections.
    /// </summary>
    public static bool IsWritableExecutable(uint protect) => (protect & 0xC0) != 0;

    /// <summary>
    /// Guarded, no-access and execute-only pages are not readable.
    /// </summary>
    public static bool IsReadable(uint protect)
    {
        // Zero carries no access bits.
        if (protect == 0) return false;
        if ((protect & (PageGuard | PageNoAccess)) != 0) return false;
        // Masking off the modifier bits means that PAGE_EXECUTE | PAGE_NOCACHE (0x210) still
        // counts as execute-only.
        return (protect & 0xFF) != PageExecute;     // execute-only
    }

    public static string DescribeProtection(uint protect)
    {
        // The low byte is the base protection, and modifiers are appended after it. For example,
        // 0x104 gives "RW+G" and 0x240 gives "RWX+NC".
        string s = (protect & 0xFF) switch
        {
            PageNoAccess => "NA", PageReadOnly => "R", PageReadWrite => "RW", PageWriteCopy => "WC",
            PageExecute => "X", PageExecuteRead => "RX", PageExecuteReadWrite => "RWX", PageExecuteWriteCopy => "RWX(wc)",
            0 => "-", _ => $"0x{protect & 0xFF:X2}"
        };
        if ((protect & PageGuard) != 0) s += "+G";
        if ((protect & PageNoCache) != 0) s += "+NC";
        if ((protect & PageWriteCombine) != 0) s += "+WCMB";
        return s;
    }

    /// <summary>
    /// Matches exact values only, so combined or unknown types get the fallback label.
    /// </summary>
    public static string DescribeType(uint type) => type switch
    {
        MemPrivate => "private", MemMapped => "mapped", MemImage => "image", _ => "bilinmiyor"
    };
}

/// <summary>
/// PE header summary: machine, section count, DLL flag and SizeOfImage.
/// `IsPe` false when MZ/signature doesn't check out.
/// </summary>
public readonly record struct PeHeaderInfo(bool IsPe, ushort Machine, int Sections, bool IsDll, uint SizeOfImage)
{
    /// <summary>
    /// Unknown machine values print as four hex digits, e.g. 0x01C4 gives "0x01C4".
    /// </summary>
    public string MachineName => Machine switch { 0x014C => "x86", 0x8664 => "x64", 0xAA64 => "ARM64", _ => $"0x{Machine:X4}" };
}

/// <summary>
/// Address range of a mapped image. End = exclusive.
/// </summary>
public readonly record struct ImageRange(long Base, long End, string Path)
{
    /// <summary>
    /// End is exclusive, so Contains(End) is false.
    /// </summary>
    public bool Contains(long address) => address >= Base && address < End;
}

/// <summary>Mapped image in a process, with its writable and executable regions.</summary>
public sealed class MappedImage
{
    public long Base { get; init; }
    public long End { get; set; }
    public string Path { get; set; }
    public bool HasExecutable { get; set; }
    public long WritableExecutableBytes { get; set; }
    public ImageRange ToRange() => new(Base, End, Path);
    public List<Native.MemoryRegion> WritableExecutableRegions { get; } = [];
}

/// <summary>Totals of private executable memory in a process.</summary>
public sealed record PrivateExecStats(int RegionCount, long Bytes, int RwxRegionCount, long RwxBytes, int AllocationCount);

/// <summary>Detour found in a function prologue: jump kind and where it leads.</summary>
public sealed record InlineHook(HookKind Kind, long Target);

/// <summary>One RTL_UNLOAD_EVENT_TRACE entry: a DLL that was loaded into the process and unloaded again.</summary>
public sealed record UnloadedModule(string Name, long BaseAddress, long Size, uint TimeDateStamp);
