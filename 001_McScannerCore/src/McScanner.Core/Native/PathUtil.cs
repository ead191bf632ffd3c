using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using McScanner.Core.Analysis;

namespace McScanner.Core.Native;

/// <summary>Yol yardımcıları: NT yolu çevirisi, konum sınıflaması, kapsama ve kısaltma.</summary>
public static class PathUtil
{
    // Özelden genele: ilk eşleşen bölge kazanır. Her bölge hem makinenin (bir kez okunan) bilinen klasörleriyle
    // hem de Windows'un olağan düzeniyle (yolun kendi sürücüsünde) eşlenir.
    private static readonly (PathZone Zone, Regex Layout, string?[] Roots)[] Zones =
    {
        (PathZone.Temp, Layout(@"(windows\\temp|users\\[^\\]+\\appdata\\local\\temp)\\"),
            new[] { Path.GetTempPath(), Environment.GetEnvironmentVariable("TEMP"), Environment.GetEnvironmentVariable("TMP") }),
        (PathZone.Downloads, Layout(@"users\\[^\\]+\\downloads\\"), new[] { Profile("Downloads") }),
        (PathZone.Desktop, Layout(@"users\\[^\\]+\\(onedrive[^\\]*\\)?desktop\\"), new[] { Folder(Environment.SpecialFolder.DesktopDirectory) }),
        (PathZone.AppData, Layout(@"users\\[^\\]+\\appdata\\"),
            new[] { Folder(Environment.SpecialFolder.ApplicationData), Folder(Environment.SpecialFolder.LocalApplicationData) }),
        (PathZone.Documents, Layout(@"users\\[^\\]+\\(onedrive[^\\]*\\)?documents\\"), new[] { Folder(Environment.SpecialFolder.MyDocuments) }),
        (PathZone.ProgramData, Layout(@"programdata\\"), new[] { Folder(Environment.SpecialFolder.CommonApplicationData) }),
        (PathZone.ProgramFiles, Layout(@"program files( \(x86\))?\\"),
            new[] { Folder(Environment.SpecialFolder.ProgramFiles), Folder(Environment.SpecialFolder.ProgramFilesX86) }),
        (PathZone.Windows, Layout(@"windows\\"), new[] { Folder(Environment.SpecialFolder.Windows) }),
        (PathZone.UserProfile, Layout(@"users\\[^\\]+\\"), new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }),
    };

    public static PathZone Classify(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return PathZone.Other;
        var normalized = Normalize(path) + "\\";
        foreach (var (zone, layout, roots) in Zones)
        {
            if (layout.IsMatch(normalized) || roots.Any(r => !string.IsNullOrWhiteSpace(r) && IsUnder(path, r!)))
                return zone;
        }
        return PathZone.Other;
    }

    /// <summary>Kullanıcının yönetici olmadan yazabildiği konum mu (ProgramData dahil).</summary>
    public static bool IsUserWritable(string? path) =>
        Classify(path) is PathZone.Temp or PathZone.Downloads or PathZone.Desktop or PathZone.AppData
            or PathZone.Documents or PathZone.ProgramData or PathZone.UserProfile;

    /// <summary><paramref name="path"/> <paramref name="root"/> ya da onun altında mı (büyük/küçük harf duyarsız).</summary>
    public static bool IsUnder(string? path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        var p = Normalize(path);
        var r = Normalize(root);
        return r.Length > 0 && p.StartsWith(r, StringComparison.OrdinalIgnoreCase) && (p.Length == r.Length || p[r.Length] == '\\');
    }

    public static string Truncate(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length <= maxLength ? text : text[..Math.Max(0, maxLength - 1)] + "…";
    }

    public static DateTimeOffset? FromFileTime(long fileTime) => NtfsParsers.FileTimeToDateTimeOffset(fileTime);

    /// <summary>
    /// <c>\Device\HarddiskVolumeN\…</c>, <c>\SystemRoot\…</c>, <c>System32\…</c> ve <c>\??\</c> biçimlerini
    /// <c>C:\…</c> yoluna çevirir; çevrilemeyen aygıt yolu için boş dize.
    /// </summary>
    public static string NormalizeNtPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var p = path.Trim().Trim('"');
        if (p.StartsWith(@"\??\", StringComparison.Ordinal) || p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        var windows = WindowsDirectory();
        if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) return Path.Join(windows, p[12..]);
        if (p.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase) || p.StartsWith(@"SysWOW64\", StringComparison.OrdinalIgnoreCase))
            return windows + "\\" + p;
        if (!p.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return p;
        foreach (var (device, drive) in DosDevices())
        {
            if (p.StartsWith(device + "\\", StringComparison.OrdinalIgnoreCase)) return drive + p[device.Length..];
        }
        return "";
    }

    private static string WindowsDirectory() =>
        Environment.GetEnvironmentVariable("SystemRoot") is { Length: > 0 } root ? root.TrimEnd('\\') : @"C:\Windows";

    private static IEnumerable<(string Device, string Drive)> DosDevices()
    {
        var buffer = new StringBuilder(1024);
        foreach (var drive in Environment.GetLogicalDrives())
        {
            var letter = drive.TrimEnd('\\');
            if (QueryDosDeviceW(letter, buffer, buffer.Capacity) > 0) yield return (buffer.ToString(), letter);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(string deviceName, StringBuilder targetPath, int max);

    private static string Normalize(string path) => path.Trim().Replace('/', '\\').TrimEnd('\\');

    private static Regex Layout(string tail) =>
        new(@"^[a-z]:\\" + tail, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static string Folder(Environment.SpecialFolder folder)
    {
        // Windows dışında bazı özel klasörler ev klasörünün kendisidir; o zaman bölge ayırt edilemez.
        var value = Environment.GetFolderPath(folder);
        return IsUnder(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), value) ? "" : value;
    }

    private static string Profile(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);
}
