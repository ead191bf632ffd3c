using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace McScanner.Core.Analysis;

/// <summary>
/// Decodes raw registry values and stored command lines into searchable text
/// and paths.
/// </summary>
public static class RegistryAnalyzer
{
    // Paths we care about always lead with a drive letter.
    private static readonly Regex DrivePath = new(@"[A-Za-z]:\\", RegexOptions.CultureInvariant);

    private static readonly string[] ExecutableExtensions =
    {
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".jar", ".dll",
        ".vbs", ".ps1", ".ahk", ".msi", ".lnk", ".js"
    };

    private static readonly HashSet<string> InterestingExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jar", ".exe", ".dll", ".ahk", ".bat", ".cmd", ".lua"
    };

    /// <summary>
    /// Pulls runs of printable UTF-16LE text out of a raw registry value.
    /// </summary>
    /// <remarks>
    /// Accepts printable ASCII, Latin letters, Greek and Cyrillic, so folder
    /// names in those scripts survive alongside plain ASCII paths.
    /// </remarks>
    /// <seealso cref="ExtractAnsiStrings"/>
    public static IReadOnlyList<string> ExtractUtf16Strings(byte[] data, int minLength = 4)
    {
        var results = new List<string>();
        // Each UTF-16 character takes two bytes, so fewer than minLength * 2 bytes cannot hold a
        // run.
        if (data == null || minLength < 1 || data.Length < minLength * 2)
        {
            return results;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = new StringBuilder();

        var i = 0;
        while (i + 1 < data.Length)
        {
            var start = i;
            current.Clear();
            for (; i + 1 < data.Length; i += 2)
            {
                // Little-endian: the low byte comes first, so bytes 0x41 0x00 give 'A'.
                var ch = (char)(data[i] | (data[i + 1] << 8));
                if (!IsTextChar(ch))
                {
                    break;
                }

                current.Append(ch);
            }

            if (current.Length >= minLength)
            {
                var text = current.ToString().Trim();
                // Trimming can shrink the run below minLength, so it is checked again; duplicates
                // are compared ignoring case, and the first spelling wins.
                if (text.Length >= minLength && seen.Add(text))
                {
                    results.Add(text);
                }
            }
            else
            {
                // Not UTF-16 text here: retry one byte further on.
                i = start + 1;
            }
        }

        return results;
    }

    /// <summary>
    /// Pulls runs of printable ANSI/OEM text out of a raw registry value.
    /// </summary>
    /// <remarks>
    /// Boundaries are drawn on raw bytes, not decoded text: <c>encoding</c>
    /// is often multi-byte and maps invalid bytes to U+FFFD, which would
    /// swallow neighbouring runs into one.
    /// </remarks>
    public static IReadOnlyList<string> ExtractAnsiStrings(byte[] data, int minLength = 4, Encoding? encoding = null)
    {
        var results = new List<string>();
        if (data == null || minLength < 1 || data.Length < minLength)
        {
            return results;
        }

        var ansi = encoding ?? DefaultAnsiEncoding();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var runStart = -1;

        // The loop runs one past the end so a run reaching the last byte is still closed and
        // emitted.
        for (var i = 0; i <= data.Length; i++)
        {
            // Bytes 0x80 and above count as printable because code-page text uses them; only
            // control bytes and DEL end a run.
            var printable = i < data.Length && data[i] >= 0x20 && data[i] != 0x7F;
            if (printable)
            {
                if (runStart < 0)
                {
                    runStart = i;
                }

                continue;
            }

            // minLength is counted in bytes before decoding; multi-byte text may decode shorter
            // and is then rejected by the check below.
            if (runStart >= 0 && i - runStart >= minLength)
            {
                var text = ansi.GetString(data, runStart, i - runStart).Trim();
                if (text.Length >= minLength && seen.Add(text))
                {
                    results.Add(text);
                }
            }

            runStart = -1;
        }

        return results;
    }

    private static Encoding DefaultAnsiEncoding()
    {
        try
        {
            var codePage = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            // The provider returns null for a code page it lacks, so Latin1 is the fallback in
            // both that case and the exception case.
            return CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? Encoding.Latin1;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return Encoding.Latin1;
        }
    }

    private static bool IsTextChar(char c)
    {
        // Printable ASCII, Latin-1 and Latin Extended letters, Greek, Cyrillic.
        return c is >= (char)0x20 and <= (char)0x7E
            or >= (char)0xA0 and <= (char)0x24F
            or >= (char)0x370 and <= (char)0x52F;
    }

    /// <summary>
    /// Decodes a RecentDocs <c>MRUListEx</c> entry: UTF-16LE text terminated
    /// by a null; anything after the terminator is ignored.
    /// </summary>
    public static string? DecodeRecentDocsName(byte[] data)
    {
        if (data == null || data.Length < 2)
        {
            return null;
        }

        var sb = new StringBuilder();
        for (var i = 0; i + 1 < data.Length; i += 2)
        {
            var ch = (char)(data[i] | (data[i + 1] << 8));
            // Control characters also end the name, so a value without a null terminator still
            // stops at the first one.
            if (ch == '\0' || char.IsControl(ch))
            {
                break;
            }

            sb.Append(ch);
            // The cap is 520 characters; the text built so far is still returned, truncated.
            if (sb.Length >= 260 * 2)
            {
                // Length guard: anything longer is a binary blob, not a name.
                break;
            }
        }

        var decoded = sb.ToString().Trim();
        return decoded.Length == 0 ? null : decoded;
    }

    /// <summary>
    /// RunMRU appends <c>\1</c> to its entries; strips that suffix.
    /// </summary>
    public static string CleanRunMruValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        return trimmed.EndsWith(@"\1", StringComparison.Ordinal)
            ? trimmed[..^2].TrimEnd()
            : trimmed;
    }

    /// <summary>
    /// Finds a drive-rooted path in raw <c>.lnk</c> bytes.
    /// </summary>
    /// <remarks>
    /// Scans the UTF-16 and ANSI strings embedded in the file. With
    /// <paramref name="fileName"/> given, only a path ending in that name is
    /// returned; otherwise the first path that has a file extension.
    /// </remarks>
    public static string? FindPathInLnk(byte[] data, string? fileName = null)
    {
        if (data == null || data.Length == 0)
        {
            return null;
        }

        string? fallback = null;
        // UTF-16 strings come first, so without fileName the fallback prefers a UTF-16 path.
        foreach (var text in ExtractUtf16Strings(data).Concat(ExtractAnsiStrings(data)))
        {
            var drive = DrivePath.Match(text);
            if (!drive.Success)
            {
                continue;
            }

            // Text before the drive letter is dropped: "xxC:\a\b.exe" becomes "C:\a\b.exe".
            var path = text[drive.Index..].Trim();
            if (path.Length < 4)
            {
                continue;
            }

            if (fileName != null)
            {
                // A backslash is required before the name, so "b.exe" does not match "C:\ab.exe".
                if (path.EndsWith(@"\" + fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }

                continue;
            }

            if (fallback == null && FileExtension(path).Length > 0)
            {
                fallback = path;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Isolates the executable in a stored command line.
    /// </summary>
    /// <remarks>
    /// A quoted path is taken as quoted. An unquoted one ends at the first
    /// known executable extension that is followed by a separator, so paths
    /// with spaces keep their arguments out.
    /// </remarks>
    public static string? ExtractExecutablePath(string? command, bool expandEnvironment = true)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var text = command.Trim();

        if (expandEnvironment)
        {
            // Expansion comes before parsing, so quotes and extensions are found in the expanded
            // text.
            text = Environment.ExpandEnvironmentVariables(text);
        }

        string path;
        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            // An unmatched opening quote, or an empty pair, takes everything after the first
            // quote.
            path = close > 1 ? text.Substring(1, close - 1) : text[1..];
        }
        else
        {
            path = TakeUnquotedPath(text);
        }

        // Removes stray quotes and a trailing comma left when the path ended at a ',' boundary.
        path = path.Trim().Trim('"').TrimEnd(',').Trim();
        return path.Length == 0 ? null : path;
    }

    // The path runs to the earliest known executable extension that is
    // followed by a separator or the end of the text, not to the first space.
    private static string TakeUnquotedPath(string text)
    {
        var end = -1;
        // Each extension contributes its first match that ends at a separator; the smallest end
        // wins whatever the list order. "C:\My App\tool.exe -f x.bat" ends after ".exe".
        foreach (var extension in ExecutableExtensions)
        {
            var search = 0;
            while (search < text.Length)
            {
                var at = text.IndexOf(extension, search, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                {
                    break;
                }

                var boundary = at + extension.Length;
                // A match not followed by a separator, as in "a.exeold", is skipped and the search
                // resumes one character later.
                if (boundary == text.Length || text[boundary] is ' ' or '\t' or '"' or ',')
                {
                    if (end < 0 || boundary < end)
                    {
                        end = boundary;
                    }

                    break;
                }

                search = at + 1;
            }
        }

        if (end > 0)
        {
            return text[..end];
        }

        // No known extension: stop at the first whitespace.
        var space = text.IndexOfAny(new[] { ' ', '\t' });
        return space > 0 ? text[..space] : text;
    }

    /// <summary>
    /// Every absolute path reference inside a command line, expanded.
    /// </summary>
    /// <remarks>
    /// Commands often carry real paths after the executable, so every token
    /// is checked, not only <see cref="ExtractExecutablePath"/>'s result.
    /// Duplicates are dropped.
    /// </remarks>
    public static IReadOnlyList<string> ExtractPathTokens(string? command, bool expandEnvironment = true)
    {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(command))
        {
            return results;
        }

        var expanded = expandEnvironment ? Environment.ExpandEnvironmentVariables(command) : command;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            var token = raw.Trim().Trim('"');
            var match = DrivePath.Match(token);
            if (!match.Success)
            {
                return;
            }

            token = token[match.Index..];
            var comma = token.IndexOf(',');
            // Cuts an entry-point suffix, as in "C:\x.dll,Entry", down to the file path.
            if (comma > 0)
            {
                token = token[..comma];
            }

            token = token.TrimEnd('"', ' ', ';');
            if (token.Length >= 4 && seen.Add(token))
            {
                results.Add(token);
            }
        }

        // The executable path is added first so it leads the results; expansion has already been
        // done once above.
        Add(ExtractExecutablePath(expanded, expandEnvironment: false));
        foreach (var token in Tokenize(expanded))
        {
            Add(token);
        }

        return results;
    }

    /// <summary>
    /// Splits a command line into tokens, honouring double quotes.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return tokens;
        }

        var current = new StringBuilder();
        var inQuotes = false;
        foreach (var ch in text)
        {
            // Quotes toggle grouping and are dropped, so a"b c"d becomes "ab cd"; an unmatched
            // quote joins the rest into one token.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(ch);
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }

    public static string FileName(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Trailing separators are dropped so a directory path still yields
        // its last name.
        var trimmed = path.TrimEnd('\\', '/');
        var index = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        return index < 0 ? trimmed : trimmed[(index + 1)..];
    }

    public static string FileExtension(string? path)
    {
        var name = FileName(path);
        var index = name.LastIndexOf('.');

        // A leading dot, a trailing dot, an overlong suffix or one with
        // non-alphanumeric characters (such as "jre1.8.0_261") is not an
        // extension.
        if (index <= 0 || index == name.Length - 1)
        {
            return string.Empty;
        }

        var extension = name[index..].ToLowerInvariant();
        return extension.Length <= 10 && extension.Skip(1).All(char.IsLetterOrDigit)
            ? extension
            : string.Empty;
    }

    public static bool HasInterestingExtension(string? name)
    {
        return InterestingExtensions.Contains(FileExtension(name));
    }

    /// <summary>
    /// Classifies the handler behind a jar file association.
    /// </summary>
    /// <remarks>
    /// A Java host is reported as <c>JavaWithAgent</c> when its command line
    /// carries suspicious JVM arguments; known archivers and editors count as
    /// <c>Archiver</c>; anything else is <c>Other</c>.
    /// </remarks>
    public static JarAssociationKind ClassifyJarAssociation(string? openCommand)
    {
        if (string.IsNullOrWhiteSpace(openCommand))
        {
            return JarAssociationKind.None;
        }

        // Only the host's file name is compared, so variables are left unexpanded.
        var host = FileName(ExtractExecutablePath(openCommand, expandEnvironment: false));
        if (host.Length == 0)
        {
            return JarAssociationKind.None;
        }

        if (JavaHosts.Contains(host))
        {
            // The whole command line, not just the host, is searched for JVM arguments.
            return LauncherProfileParser.FindSuspiciousJvmArgs(openCommand).Count > 0
                ? JarAssociationKind.JavaWithAgent
                : JarAssociationKind.Java;
        }

        return BenignJarHandlers.Contains(host)
            ? JarAssociationKind.Archiver
            : JarAssociationKind.Other;
    }

    private static readonly HashSet<string> JavaHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "java.exe", "javaw.exe", "javaws.exe", "java", "javaw"
    };

    private static readonly HashSet<string> BenignJarHandlers = new(StringComparer.OrdinalIgnoreCase)
    {
        "winrar.exe", "7zfm.exe", "7zg.exe", "7z.exe", "peazip.exe", "bandizip.exe", "izarc.exe",
        "winzip.exe", "winzip32.exe", "winzip64.exe", "explorer.exe", "openwith.exe",
        "rundll32.exe", "notepad.exe", "notepad++.exe", "code.exe", "idea64.exe", "eclipse.exe"
    };

    /// <summary>
    /// Parses an Add/Remove Programs <c>InstallDate</c> value (<c>YYYYMMDD</c>).
    /// </summary>
    public static DateTimeOffset? ParseInstallDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // AssumeLocal takes the date as local midnight; impossible dates such as month 13 give
        // null.
        return DateTime.TryParseExact(
            value.Trim(),
            "yyyyMMdd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var date)
            ? new DateTimeOffset(date)
            : null;
    }
}
