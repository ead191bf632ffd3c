using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace McScanner.Core.Analysis;

/// <summary>One decoded AppCompatCache (ShimCache) entry.</summary>
public sealed record ShimCacheEntry(string Path, DateTimeOffset? LastModified, int Index)
{
    /// <summary>
    /// Package entries are tab-delimited or carry no directory; they are not
    /// executable paths.
    /// </summary>
    public bool IsPackage => Path.Contains('\t') || !Path.Contains('\\');

    /// <summary>
    /// The package name held in the fifth field of a tab-delimited package entry.
    /// </summary>
    public string? PackageName =>
        IsPackage ? Path.Split('\t', StringSplitOptions.TrimEntries) is { Length: >= 5 } fields
            ? fields[4]
            : null : null;
}

/// <summary>
/// Decodes the system <c>SYSTEM\CurrentControlSet\Control\Session Manager\AppCompatCache\AppCompatCache</c>
/// value (<c>REG_BINARY</c>).
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>the header's first DWORD is its length (48 or 52 bytes); when it
/// does not point at a record the <c>10ts</c> signature is scanned for;</item>
/// <item>each entry carries its own size, which is used to reach the next one;</item>
/// <item>the FILETIME is eight bytes.</item>
/// </list>
/// </remarks>
public static class ShimCacheParser
{
    private const long MaxFileTime = 2650467743999999999; // 9999-12-31T23:59:59Z

    public static IReadOnlyList<ShimCacheEntry> Parse(byte[] data, int maxEntries = 8192)
    {
        var results = new List<ShimCacheEntry>();
        // A buffer must hold at least the 48-byte short header plus one 14-byte record prefix.
        if (data == null || data.Length < 48 + 14)
        {
            return results;
        }

        var span = data.AsSpan();

        // The first DWORD is the header length. Trust it when it points
        // straight at a record; fall back to scanning the head for the
        // signature bytes so a different header build still parses.
        var first = BinaryPrimitives.ReadUInt32LittleEndian(span);
        var offset = first is 48 or 52 && IsSignature(span, (int)first)
            ? (int)first
            : FindSignature(span, Math.Min(span.Length, 1024));

        // The loop stops at the first position that lacks the "10ts" signature, so a misread size
        // ends parsing instead of producing garbage entries.
        while (offset >= 0 && offset + 14 <= span.Length && results.Count < maxEntries && IsSignature(span, offset))
        {
            var size = BinaryPrimitives.ReadUInt32LittleEndian(span[(offset + 8)..]);
            var pathLength = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 12)..]);
            var pathOffset = offset + 14;

            if (pathOffset + pathLength + 8 > span.Length)
            {
                break;
            }

            // Masking with ~1 drops an odd final byte so only whole UTF-16 units decode; the
            // FILETIME is still read right after the full pathLength.
            var path = Encoding.Unicode.GetString(span.Slice(pathOffset, pathLength & ~1)).TrimEnd('\0');
            var ticks = BinaryPrimitives.ReadInt64LittleEndian(span[(pathOffset + pathLength)..]);
            // Index is the entry's position in parse order, counted from zero.
            results.Add(new ShimCacheEntry(path, ToTime(ticks), results.Count));

            // Sizes are counted after the 12-byte prefix of signature, four bytes and size; offset
            // 52 with size 100 gives next 164. Long arithmetic keeps a size near uint.MaxValue
            // from wrapping.
            var next = offset + 12L + size;
            if (size == 0 || next <= offset || next > span.Length)
            {
                break;
            }

            offset = (int)next;
        }

        return results;
    }

    private static bool IsSignature(ReadOnlySpan<byte> span, int offset)
    {
        return offset >= 0 &&
               offset + 4 <= span.Length &&
               span[offset] == '1' && span[offset + 1] == '0' && span[offset + 2] == 't' && span[offset + 3] == 's';
    }

    private static int FindSignature(ReadOnlySpan<byte> span, int limit)
    {
        for (var i = 0; i + 4 <= limit; i++)
        {
            if (IsSignature(span, i))
            {
                return i;
            }
        }

        return -1;
    }

    private static DateTimeOffset? ToTime(long fileTime)
    {
        // Zero, negative and post-9999 values give null, since FromFileTime throws beyond its
        // range.
        return fileTime > 0 && fileTime <= MaxFileTime
            ? DateTimeOffset.FromFileTime(fileTime)
            : null;
    }
}
