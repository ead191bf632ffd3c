using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace McScanner.Core.Analysis;

/// <summary>
/// Pulls path-shaped strings out of whole registry hive files.
/// </summary>
/// <remarks>
/// Scans for UTF-16 paths and for the ASCII key names that precede a
/// <c>|</c> and sixteen hex digits in AmCache data.
/// </remarks>
public static class StringCarver
{
    public const int MinimumChars = 6;

    private const int MaxRunChars = 4096;
    private const int MaxPathChars = 520;
    private const int CancellationCheckInterval = 1 << 20;

    /// <summary>
    /// Upper bound on how far back a key name is walked from its separator.
    /// </summary>
    private const int MaxNameBytes = 255;

    public static readonly IReadOnlyList<string> DefaultExtensions =
        new[] { ".exe", ".dll", ".jar", ".sys", ".bat", ".ps1", ".ahk" };

    /// <summary>
    /// Carves paths ending in one of the wanted extensions out of UTF-16LE
    /// text runs.
    /// </summary>
    /// <remarks>
    /// The buffer is scanned at both byte alignments. Only runs that contain
    /// a dot are decoded, capped at <see cref="MaxRunChars"/> characters, and
    /// handed to <see cref="ExtractPaths"/>.
    /// </remarks>
    public static IReadOnlyList<string> CarveUtf16Paths(
        byte[] data, IReadOnlyCollection<string>? extensions = null, int maxResults = 20000,
        CancellationToken ct = default)
    {
        var results = new List<string>();
        if (data == null || data.Length < 2 * MinimumChars || maxResults <= 0)
        {
            return results;
        }

        // Extensions are normalised to dotted form with case-insensitive duplicates removed; if
        // none remain, nothing is carved.
        var wanted = (extensions ?? DefaultExtensions)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.StartsWith('.') ? e : "." + e)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (wanted.Length == 0)
        {
            return results;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Emit(int start, int end)
        {
            var chars = (end - start) / 2;
            if (chars < MinimumChars)
            {
                return;
            }

            // Decoding stops at MaxRunChars; paths in the tail of a longer run are not found.
            var text = Encoding.Unicode.GetString(data, start, Math.Min(chars, MaxRunChars) * 2);
            foreach (var path in ExtractPaths(text, wanted))
            {
                if (results.Count >= maxResults)
                {
                    return;
                }

                if (seen.Add(path))
                {
                    results.Add(path);
                }
            }
        }

        // Both byte alignments are scanned, since text can start at an odd offset.
        for (var phase = 0; phase < 2 && results.Count < maxResults; phase++)
        {
            var runStart = -1;
            var delimited = false;
            var next = CancellationCheckInterval;
            var i = phase;
            for (; i + 1 < data.Length; i += 2)
            {
                // Cancellation is polled every 1 MiB of input (1 << 20 bytes), not per character.
                if (i >= next)
                {
                    ct.ThrowIfCancellationRequested();
                    next = i + CancellationCheckInterval;
                }

                var c = (char)(data[i] | (data[i + 1] << 8));
                if (IsPathChar(c))
                {
                    if (runStart < 0)
                    {
                        runStart = i;
                        delimited = false;
                    }

                    // Only runs containing a dot can end in an extension, so runs without one are
                    // never decoded.
                    if (c == '.')
                    {
                        delimited = true;
                    }

                    continue;
                }

                if (runStart >= 0)
                {
                    if (delimited)
                    {
                        Emit(runStart, i);
                    }

                    runStart = -1;
                    if (results.Count >= maxResults)
                    {
                        break;
                    }
                }
            }

            // Flushes a run that reaches the end of the buffer.
            if (runStart >= 0 && delimited)
            {
                Emit(runStart, i);
            }
        }

        return results;
    }

    /// <summary>
    /// Carves the ASCII names that precede a <c>|</c> followed by sixteen hex
    /// digits, keeping those that end in a wanted extension.
    /// </summary>
    /// <remarks>
    /// The name is walked back from the separator until a control character,
    /// a non-ASCII byte or a character not allowed in file names.
    /// </remarks>
    public static IReadOnlyList<string> CarveAmcacheKeyNames(
        byte[] data, IReadOnlyCollection<string>? extensions = null, int maxResults = 20000)
    {
        var results = new List<string>();
        if (data == null || data.Length < 20)
        {
            return results;
        }

        var dotted = (extensions ?? DefaultExtensions).Select(e => e.StartsWith('.') ? e : "." + e).ToArray();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var bar = Array.IndexOf(data, (byte)'|');
             bar >= 0 && results.Count < maxResults;
             bar = Array.IndexOf(data, (byte)'|', bar + 1))
        {
            // Sixteen hex digits must follow the bar; any later bar is even closer to the end, so
            // the scan stops.
            if (bar + 17 > data.Length)
            {
                break;
            }

            var hexOk = true;
            for (var h = 1; h <= 16 && hexOk; h++)
            {
                hexOk = Uri.IsHexDigit((char)data[bar + h]);
            }

            if (!hexOk)
            {
                continue;
            }

            var start = bar;
            // Walks back at most MaxNameBytes bytes from the bar.
            while (start > 0 && (bar - start) < MaxNameBytes)
            {
                var b = data[start - 1];
                var reject = b is < (byte)' ' or > (byte)'~'
                   || b is (byte)'"' or (byte)'*' or (byte)'/' or (byte)':' or (byte)'<' or (byte)'>' or (byte)'?' or (byte)'\\' or (byte)'|';
                if (reject)
                {
                    break;
                }

                start--;
            }

            // "a.exe", at five bytes, is the shortest name kept.
            if (bar - start < 5)
            {
                continue;
            }

            // Trimming matters because spaces are allowed during the walk back.
            var name = Encoding.ASCII.GetString(data, start, bar - start).Trim();
            if (dotted.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)) && seen.Add(name))
            {
                results.Add(name);
            }
        }

        return results;
    }

    /// <summary>
    /// Candidates in <paramref name="text"/> that end in a wanted dotted
    /// extension, trimmed, at least six characters, within the length cap.
    /// </summary>
    public static IEnumerable<string> ExtractPaths(string? text, IReadOnlyList<string> extensions)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        foreach (var extension in extensions)
        {
            var from = 0;
            while (from < text.Length)
            {
                var at = text.IndexOf(extension, from, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                {
                    break;
                }

                var end = at + extension.Length;
                // The next search starts after this match, whether or not it is accepted.
                from = end;
                // An extension followed by a letter, digit, underscore or ".x" belongs to a longer
                // name, as in "a.dll_old" or "a.exe.config".
                if (IsNameContinuation(text, end))
                {
                    continue;
                }

                var start = FindPathStart(text, at);
                // A start at or past the extension means there is no name before it.
                if (start < 0 || start >= at)
                {
                    continue;
                }

                var candidate = text.Substring(start, end - start).Trim();
                if (candidate.Length is >= MinimumChars and <= MaxPathChars)
                {
                    yield return candidate;
                }
            }
        }
    }

    private static bool IsPathChar(char c)
    {
        // Surrogates are excluded, and non-ASCII characters count only if they are letters or
        // digits.
        return c is >= (char)0x20 and <= (char)0x7E
            || (c is >= (char)0xA0 and < (char)0xD800 && char.IsLetterOrDigit(c));
    }

    private static bool IsNameContinuation(string text, int index)
    {
        if (index >= text.Length)
        {
            return false;
        }

        var c = text[index];
        if (char.IsLetterOrDigit(c) || c == '_')
        {
            return true;
        }

        return c == '.' && index + 1 < text.Length && char.IsLetterOrDigit(text[index + 1]);
    }

    /// <summary>
    /// Start of the path run ending at <paramref name="extensionIndex"/>:
    /// a drive letter, else a <c>\Device\</c> root, else the first backslash
    /// or the last space after the nearest delimiter.
    /// </summary>
    private static int FindPathStart(string text, int extensionIndex)
    {
        if (extensionIndex <= 0)
        {
            return -1;
        }

        // A path cannot start before the nearest hard delimiter (tab, quote, wildcard, angle
        // bracket, pipe).
        var runLimit = 0;
        for (var k = extensionIndex - 1; k >= 0; k--)
        {
            var c = text[k];
            if (c is '\t' or '"' or '*' or '<' or '>' or '?' or '|')
            {
                runLimit = k + 1;
                break;
            }
        }

        // Searching backward finds the drive letter closest to the extension: "x C:\a D:\b.exe"
        // yields "D:\b.exe".
        for (var k = extensionIndex - 2; k >= runLimit + 1; k--)
        {
            if (text[k] == ':' && text[k + 1] == '\\' && char.IsAsciiLetter(text[k - 1]))
            {
                return k - 1;
            }
        }

        // Searches back from the extension to runLimit for the last "\Device\" root.
        var device = text.LastIndexOf(@"\Device\", extensionIndex, extensionIndex - runLimit + 1, StringComparison.OrdinalIgnoreCase);
        if (device >= runLimit)
        {
            return device;
        }

        var start = runLimit;
        for (var k = extensionIndex - 1; k >= runLimit; k--)
        {
            var c = text[k];
            if (c is '!' or '(' or ')' or ',' or '/' or ':' or ';' or '=' or '[' or ']' or '{' or '}')
            {
                start = k + 1;
                break;
            }
        }

        // A path without a drive begins at its first backslash, as in "\Windows\x.exe".
        var backslash = text.IndexOf('\\', start, extensionIndex - start);
        if (backslash >= 0)
        {
            return backslash;
        }
        // With no backslash, a bare name starts after the last space.
        var space = text.LastIndexOf(' ', extensionIndex - 1, extensionIndex - start);
        return space >= start ? space + 1 : start;
    }
}

/// <summary>
/// Helpers for the name, directory and root of recorded execution paths in
/// their various forms.
/// </summary>
public static class ExecutionPathText
{
    public static string FileName(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        var index = path.LastIndexOfAny(new[] { '\\', '/' });
        return index >= 0 ? path[(index + 1)..] : path;
    }

    public static string DirectoryWithoutUserProfile(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        var normalized = path.Replace('/', '\\');
        var index = normalized.LastIndexOf('\\');
        // With no separator, or only a leading one, there is no directory.
        if (index <= 0)
        {
            return string.Empty;
        }

        var directory = StripRoot(normalized[..index]);
        foreach (var marker in new[] { @"Users\", @"Documents and Settings\" })
        {
            if (directory.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
            {
                var rest = directory.IndexOf('\\', marker.Length);
                return rest < 0 ? string.Empty : directory[(rest + 1)..];
            }
        }

        return string.Equals(directory, "Users", StringComparison.OrdinalIgnoreCase) ? string.Empty : directory;
    }

    /// <summary>
    /// Drops the root parts that say where a path lives rather than how far
    /// down it is: the drive letter, a <c>\VOLUME{guid}</c> prefix, or an NT
    /// <c>\Device\...</c> component.
    /// </summary>
    public static string StripRoot(string path)
    {
        // The "\??\" prefix goes first, so the drive check then sees "C:".
        if (path.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            path = path[4..];
        }

        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
        {
            return path.Length > 2 ? path[2..].TrimStart('\\') : string.Empty;
        }

        if (path.StartsWith(@"\VOLUME{", StringComparison.OrdinalIgnoreCase))
        {
            var brace = path.IndexOf('}');
            return brace >= 0 && brace + 1 < path.Length ? path[(brace + 1)..].TrimStart('\\') : string.Empty;
        }

        if (path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
        {
            // Index 8 is just past "\Device\"; the device name is dropped, so
            // "\Device\HarddiskVolume3\x" gives "x".
            var slash = path.IndexOf('\\', 8);
            return slash >= 0 ? path[(slash + 1)..] : string.Empty;
        }

        return path.TrimStart('\\');
    }

    // A drive-letter rooted path such as C:\...
    public static bool IsDosPath(string path)
    {
        return path != null && path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\';
    }
}
