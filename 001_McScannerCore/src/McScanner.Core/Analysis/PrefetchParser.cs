/*
 * Parses uncompressed Windows Prefetch data and turns prefetch path entries into usable paths.
 * Parse checks the header first: MAM data, input under 152 bytes, a missing SCCA signature and
 * unknown versions all throw InvalidDataException. It then picks the version-specific offsets of
 * the run times and run count, and reads the executable name, path hash and loaded-file strings
 * into a PrefetchInfo. TryParse turns those exceptions into an error message. The other helpers
 * work on the results: one recovers the executable from a .pf file name, one finds its full path
 * among the loaded files, and the volume helpers replace a \VOLUME{…} prefix with a drive root
 * from a caller-supplied serial map.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace McScanner.Core.Analysis;

/// <summary>
/// Holds the values Parse extracts. LastRun relies on LastRunTimes being sorted newest-first, which
/// Parse does before building it.
/// </summary>
public sealed class PrefetchInfo
{
    public int Version { get; init; }
    public string ExecutableName { get; init; } = "";
    public uint PathHash { get; init; }
    public int RunCount { get; init; }
    public IReadOnlyList<DateTimeOffset> LastRunTimes { get; init; } = Array.Empty<DateTimeOffset>();
    /// <summary>Most recent (newest-first).</summary>
    public DateTimeOffset? LastRun => LastRunTimes.Count > 0 ? LastRunTimes[0] : null;
    public IReadOnlyList<string> FileNames { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Parser for Windows Prefetch (.pf) files — versions 17, 23, 26, 30 and 31.
/// Extracts the executable name, run count, run times and the list of files
/// the executable loaded.
/// Compressed (MAM) prefetch files are detected but not decompressed.
/// </summary>
public static class PrefetchParser
{
    /// <summary>
    /// FILETIME counts 100-nanosecond ticks since 1601; larger values are treated as invalid by
    /// ToTime.
    /// </summary>
    private const long MaxFileTime = 2_650_467_743_999_999_999L;   // 9999-12-31 in FILETIME

    /// <summary>
    /// Matches data whose first three bytes are "MAM" and whose fourth byte has 4 in its low
    /// nibble, with at least 8 bytes present.
    /// </summary>
    public static bool IsCompressed(ReadOnlySpan<byte> data) =>
        data.Length >= 8 && data[0] == 'M' && data[1] == 'A' && data[2] == 'M' && (data[3] & 0x0F) == 4;

    public static bool TryParse(byte[] data, out PrefetchInfo? info, out string? error)
    {
        info = null;
        error = null;
        if (data == null) { error = "Veri yok."; return false; }
        // Only InvalidDataException is caught; null input is handled above because Parse would
        // throw ArgumentNullException for it.
        try { info = Parse(data); return true; }
        catch (InvalidDataException ex) { error = ex.Message; return false; }
    }

    public static PrefetchInfo Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var span = data.AsSpan();

        if (IsCompressed(span))
            throw new InvalidDataException("Veri MAM sıkıştırmalı; önce açılmalı.");
        if (span.Length < 152)
            throw new InvalidDataException("Prefetch verisi çok kısa.");
        if (span[4] != 'S' || span[5] != 'C' || span[6] != 'C' || span[7] != 'A')
            throw new InvalidDataException("SCCA imzası bulunamadı.");

        int version = BinaryPrimitives.ReadInt32LittleEndian(span);
        if (version is not (17 or 23 or 26 or 30 or 31))
            throw new InvalidDataException($"Desteklenmeyen prefetch sürümü: {version}.");

        // The file-information block offset and size at 100 and 104 feed ReadStrings; headerSize
        // is used only to place the run count.
        uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(span[84..]);
        uint fileInfoOffset = BinaryPrimitives.ReadUInt32LittleEndian(span[100..]);
        uint fileInfoSize = BinaryPrimitives.ReadUInt32LittleEndian(span[104..]);

        int timesOffset;
        int timeCount;
        int runCountOffset;
        switch (version)
        {
            case 17: timesOffset = 120; timeCount = 1; runCountOffset = 144; break;
            case 23: timesOffset = 128; timeCount = 1; runCountOffset = 152; break;
            // Versions 26, 30 and 31 hold eight run times from offset 128 to 191. Their run count
            // is at 200 when the header size is 296 and at 208 otherwise, so those files need at
            // least 212 bytes.
            default: timesOffset = 128; timeCount = 8; runCountOffset = headerSize == 296 ? 200 : 208; break;
        }
        if (span.Length < runCountOffset + 4 || span.Length < timesOffset + timeCount * 8)
            throw new InvalidDataException("Prefetch dosya bilgisi bloğu eksik.");

        var times = new List<DateTimeOffset>(timeCount);
        for (int i = 0; i < timeCount; i++)
        {
            // A zero, negative or out-of-range time is skipped, so the list can hold fewer than
            // timeCount entries.
            var t = ToTime(BinaryPrimitives.ReadInt64LittleEndian(span[(timesOffset + i * 8)..]));
            if (t is { } v) times.Add(v);
        }
        // Sorting descending puts the newest run first, which is what LastRun returns.
        times.Sort((a, b) => b.CompareTo(a));

        int runCount = BinaryPrimitives.ReadInt32LittleEndian(span[runCountOffset..]);
        // A negative stored count is reported as 0.
        if (runCount < 0) runCount = 0;

        return new PrefetchInfo
        {
            Version = version,
            ExecutableName = ReadUtf16Z(span.Slice(16, 60)),
            PathHash = BinaryPrimitives.ReadUInt32LittleEndian(span[76..]),
            RunCount = runCount,
            LastRunTimes = times,
            FileNames = ReadStrings(data, fileInfoOffset, fileInfoSize)
        };
    }

    /// <summary>"CHEAT ENGINE 7.1-791F201C.pf" → "CHEAT ENGINE 7.1". The appended part must be
    /// 8 hex digits; no match means not this format.</summary>
    public static string? ExecutableFromFileName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        string name = Path.GetFileName(fileName);
        if (!name.EndsWith(".pf", StringComparison.OrdinalIgnoreCase)) return null;
        name = name[..^3];
        int dash = name.LastIndexOf('-');
        // The dash must not be the first character, and exactly 8 characters must follow it. For
        // "A-1F.pf" the suffix has length 2, so the result is null.
        if (dash <= 0 || name.Length - dash - 1 != 8) return null;
        for (int i = dash + 1; i < name.Length; i++)
            if (!Uri.IsHexDigit(name[i])) return null;
        return name[..dash];
    }

    /// <summary>
    /// Finds the loaded-files entry corresponding to the executable.
    /// </summary>
    public static string? ResolveExecutablePath(PrefetchInfo info)
    {
        string exe = info.ExecutableName;
        if (string.IsNullOrEmpty(exe)) return null;
        // Names of 29 or more characters may be truncated, so they are matched by prefix.
        bool truncated = exe.Length >= 29;

        foreach (string path in info.FileNames)
        {
            // A path with no backslash, or one ending in a backslash, has no file name and is
            // skipped. The first matching entry in FileNames order wins.
            int slash = path.LastIndexOf('\\');
            if (slash < 0 || slash == path.Length - 1) continue;
            var leaf = path.AsSpan(slash + 1);
            if (truncated
                    ? leaf.StartsWith(exe.AsSpan(), StringComparison.OrdinalIgnoreCase)
                    : leaf.Equals(exe.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return path;
        }
        return null;
    }

    /// <summary>Volume serial from the hex part after the last '-' in "\VOLUME{…-244ebbd4}\...".</summary>
    public static bool TryGetVolumeSerial(string path, out uint serial)
    {
        serial = 0;
        // The prefix "\VOLUME{" is 8 characters long, so requiring the first '}' at index 9 or
        // later leaves at least one character inside the braces.
        if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\VOLUME{", StringComparison.OrdinalIgnoreCase))
            return false;
        int end = path.IndexOf('}');
        if (end < 9) return false;
        var guid = path.AsSpan(8, end - 8);
        // For "\VOLUME{01d2-244ebbd4}\WINDOWS" the braces hold "01d2-244ebbd4", the part after the
        // last dash is "244ebbd4", and serial becomes 0x244EBBD4. Text that is not hex, or too
        // long for a uint, makes it return false.
        int dash = guid.LastIndexOf('-');
        return dash >= 0 && uint.TryParse(guid[(dash + 1)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out serial);
    }

    public static string VolumeRelativePart(string path)
    {
        int end = path.IndexOf('}');
        // Takes the text after the first '}' and strips leading backslashes, so
        // "\VOLUME{x}\WINDOWS\A.DLL" gives "WINDOWS\A.DLL". If there is no brace, or the brace is
        // the last character, the result is empty.
        return end >= 0 && end + 1 < path.Length ? path[(end + 1)..].TrimStart('\\') : "";
    }

    /// <summary>Replaces the \VOLUME{…} prefix in a prefetch path entry with the drive it belongs
    /// to; returns the path unchanged when no map entry matches (mapping logic lives elsewhere).</summary>
    public static string ConvertVolumePath(string path, IReadOnlyDictionary<uint, string>? serialToDriveRoot)
    {
        if (string.IsNullOrEmpty(path)) return "";
        if (serialToDriveRoot == null || !TryGetVolumeSerial(path, out uint serial)
            || !serialToDriveRoot.TryGetValue(serial, out string? root))
            return path;
        // A root of "C:\" is trimmed to "C:" before joining, giving "C:\WINDOWS\A.DLL" instead of
        // a doubled backslash.
        return root.TrimEnd('\\') + "\\" + VolumeRelativePart(path);
    }

    private const int MaxStrings = 16384;

    private static IReadOnlyList<string> ReadStrings(byte[] data, uint offset, uint size)
    {
        if (offset == 0 || size < 2 || offset >= data.Length)
            return Array.Empty<string>();
        // The length is clamped to the bytes left after offset and rounded down to even. For
        // example, size 7 with 100 bytes remaining reads 6 bytes, which is 3 UTF-16 characters.
        int len = (int)Math.Min(size, (uint)data.Length - offset) & ~1;     // UTF-16, even bytes
        if (len < 2) return Array.Empty<string>();
        // The block is a run of NUL-terminated UTF-16 strings; splitting on NUL and dropping empty
        // pieces leaves one entry per file name.
        string[] parts = Encoding.Unicode.GetString(data, (int)offset, len)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= MaxStrings ? parts : parts[..MaxStrings];     // malformed file guard
    }

    private static string ReadUtf16Z(ReadOnlySpan<byte> bytes)
    {
        // An odd trailing byte is dropped before decoding. Without a NUL, the whole 60-byte field
        // (30 characters) is returned.
        string s = Encoding.Unicode.GetString(bytes[..(bytes.Length & ~1)]);
        int end = s.IndexOf('\0');
        return end >= 0 ? s[..end] : s;
    }

    private static DateTimeOffset? ToTime(long fileTime)
    {
        if (fileTime <= 0 || fileTime > MaxFileTime) return null;
        return DateTimeOffset.FromFileTime(fileTime);
    }
}
