using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace McScanner.Core.Analysis;

/// <summary>
/// Decodes the Explorer <c>UserAssist</c> registry data. UserAssist is the
/// per-user tally of every program the shell has launched, kept under
/// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{GUID}\Count</c>.
///
/// Each value is a REG_BINARY whose NAME is the launched program's path with every letter
/// ROT13-encoded, and whose DATA is a run count plus, on Windows 7 and later, a focus count,
/// a total focus time and a last-run time.
///
/// The data layouts differ by era, so the decode is deliberately defensive: it works off the
/// buffer length, and an unrecognised shape yields a valid entry with no counts rather than
/// an exception.
/// </summary>
public static class UserAssistDecoder
{
    /// <summary>Latest legal FILETIME: 31 Dec 9999. Anything beyond it is corrupt, and
    /// converting it with <c>DateTimeOffset.FromFileTime</c> would throw.</summary>
    private const long MaxFileTime = 2650467743999999999L;

    /// <summary>
    /// The GUID shell folders the shell rewrites a path against.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> KnownFolders =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = @"%SystemRoot%\System32",
            ["{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}"] = @"%SystemRoot%\SysWOW64",
            ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = @"%SystemRoot%",
            ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = "%ProgramW6432%",
            ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = "%ProgramFiles(x86)%",
            ["{905E63B6-C1BF-494E-B29C-65B732D3D21A}"] = "%ProgramFiles%",
            ["{62AB5D82-FDC1-4DC3-A9DD-070D1D495D97}"] = "%ProgramData%",
            ["{0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8}"] = @"%ProgramData%\Microsoft\Windows\Start Menu\Programs",
            ["{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}"] = @"%APPDATA%\Microsoft\Windows\Start Menu\Programs",
            ["{9E3995AB-1F9C-4F13-B827-48B24B6C7174}"] = @"%APPDATA%\Microsoft\Internet Explorer\Quick Launch\User Pinned",
            ["{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}"] = "%APPDATA%",
            ["{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}"] = "%LOCALAPPDATA%",
            ["{5E6C858F-0E22-4760-9AFE-EA3317B67173}"] = "%USERPROFILE%",
            ["{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}"] = @"%USERPROFILE%\Desktop",
            ["{FDD39AD0-238F-46AF-ADB4-6C85480369C7}"] = @"%USERPROFILE%\Documents",
            ["{374DE290-123F-4565-9164-39C4925E467B}"] = @"%USERPROFILE%\Downloads",
            ["{DFDF76A2-C82A-4D63-906A-5644AC457385}"] = "%PUBLIC%",
            ["{C4AA340D-F20F-4863-AFEF-F87EF2E6BA25}"] = @"%PUBLIC%\Desktop",
        };

    /// <summary>ROT13 a value name back into the path Explorer recorded.</summary>
    public static string Rot13(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return string.Create(text.Length, text, (buffer, source) =>
        {
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // Only ASCII letters rotate, so digits, braces and backslashes survive, and
                // applying it twice gives back the input.
                buffer[i] = c is >= 'a' and <= 'z'
                    ? (char)('a' + (c - 'a' + 13) % 26)
                    : c is >= 'A' and <= 'Z'
                        ? (char)('A' + (c - 'A' + 13) % 26)
                        : c;
            }
        });
    }

    /// <summary>
    /// Turns a leading <c>{GUID}</c> shell folder into its real path, and expands any
    /// environment variables in that folder afterwards.
    /// Unknown GUIDs are left untouched, so a corrupt name degrades rather than throws.
    /// </summary>
    public static string ResolveKnownFolders(string name, Func<string, string>? expand = null)
    {
        // A null name comes back as an empty string, never null.
        if (string.IsNullOrEmpty(name) || name[0] != '{') return name ?? "";
        int close = name.IndexOf('}');
        // The brace comes right after a 36-character GUID, at index 37, so the slice taken next is
        // the 38-character key with both braces, which is how the dictionary keys are written.
        if (close != 37) return name; // not a 36-character GUID - leave it alone
        if (!KnownFolders.TryGetValue(name[..(close + 1)], out var folder)) return name;
        expand ??= Environment.ExpandEnvironmentVariables;
        // Only the folder is expanded; the rest of the name, from the character after the brace,
        // is appended as recorded, so any variables in it stay literal.
        return expand(folder) + name[(close + 1)..];
    }

    /// <summary>
    /// Decodes one UserAssist value. Returns null only for an empty name or a value whose
    /// decoded name starts with "UEME_" ("UEME_CTLSESSION", "UEME_CTLCUACount:ctor") - those
    /// are shell bookkeeping, not runs.
    /// </summary>
    public static UserAssistEntry? Decode(string valueName, byte[]? data, Func<string, string>? expand = null)
    {
        if (string.IsNullOrEmpty(valueName)) return null;
        string name = Rot13(valueName);
        // Tested after decoding because the raw name is itself ROT13-encoded.
        if (name.StartsWith("UEME_", StringComparison.OrdinalIgnoreCase)) return null;

        int runs = 0, focus = 0;
        var focusTime = TimeSpan.Zero;
        DateTimeOffset? lastRun = null;

        if (data != null)
        {
            var span = data.AsSpan();
            // Any other length, whether shorter, 17 to 67, or null data, keeps the zero counts and
            // null time set above.
            if (span.Length >= 68)
            {
                // Win7+: little-endian UINTs - session, run count, focus count, focus ms -
                // then a FILETIME last-run at offset 60.
                runs = Math.Max(0, BinaryPrimitives.ReadInt32LittleEndian(span[4..]));
                // A signed read of a high-bit value such as 0xFFFFFFFF gives -1, so the clamp
                // turns it into 0.
                focus = Math.Max(0, BinaryPrimitives.ReadInt32LittleEndian(span[8..]));
                // Read unsigned so a large tally never turns negative; the ceiling, 4294967295 ms,
                // is about 49.7 days and cannot overflow TimeSpan.
                focusTime = TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(span[12..]));
                // The FILETIME at offset 60 ends at byte 68, which is why 68 is the minimum length
                // for this layout.
                lastRun = ToTime(BinaryPrimitives.ReadInt64LittleEndian(span[60..]));
            }
            else if (span.Length == 16)
            {
                // WinXP: session, a run count that starts at five, then a FILETIME last-run.
                runs = Math.Max(0, BinaryPrimitives.ReadInt32LittleEndian(span[4..]) - 5);
                // Bytes 8 to 16 fill the 16-byte value exactly.
                lastRun = ToTime(BinaryPrimitives.ReadInt64LittleEndian(span[8..]));
            }
        }

        // The resolved path is built from the decoded name, never the raw value name.
        return new UserAssistEntry(name, ResolveKnownFolders(name, expand), runs, focus, focusTime, lastRun);
    }

    /// <summary>A FILETIME as a time; anything out of range (zero, negative, beyond 9999)
    /// is "never" rather than an exception.</summary>
    private static DateTimeOffset? ToTime(long fileTime)
        => fileTime > 0 && fileTime <= MaxFileTime ? DateTimeOffset.FromFileTime(fileTime) : null;
}

/// <summary>One decoded UserAssist tally.</summary>
/// <param name="Name">The raw, ROT13-decoded value name - the launched program's path as the
/// collector saw it, including any shell-folder GUID.</param>
/// <param name="ResolvedPath">The same path with a leading GUID turned into the real folder
/// and environment variables expanded; equal to <paramref name="Name"/> when there was
/// nothing to resolve.</param>
/// <param name="RunCount">Times the program was started, as the shell counted it.</param>
/// <param name="FocusCount">Times it was brought to the foreground (Win7+).</param>
/// <param name="FocusTime">Total time it was in the foreground (Win7+).</param>
/// <param name="LastRun">When it last ran, or null when the data had no usable time.</param>
public sealed record UserAssistEntry(string Name, string ResolvedPath, int RunCount, int FocusCount,
    TimeSpan FocusTime, DateTimeOffset? LastRun);
