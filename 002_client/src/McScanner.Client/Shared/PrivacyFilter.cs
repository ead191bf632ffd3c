/*
 * Makes a masked deep copy of a scan report for upload and leaves the caller's report unchanged.
 * It gathers the user and machine names into a list of secrets. A local Clean function then masks
 * the profile-folder name in Windows user paths, and every whole-word occurrence of those secrets,
 * in each text field that is sent. Raw evidence and the full file list are kept only when the
 * options ask for them. An UploadPrivacy record is attached so the receiver can see what was left
 * out.
 */
using System.Text.RegularExpressions;
using McScanner.Core;

namespace McScanner.Client.Shared;

/// <summary>
/// Web'e gidecekleri sunmadan hemen önce süzer. Panelde tam veri kalır; dışarıya
/// KULLANICI ADI ve kişisel profil yolu çıkmaz.
///   • C:\Users\&lt;ad&gt; yollarındaki ad maskelenir (Public/Default korunur),
///   • ham kanıt gönderilmez (istenirse explicit açılır),
///   • makine adı / oturum kullanıcı adı maskelenir,
///   • rapora gizlilik bilgisi eklenir.
/// Rapor orijinalini (yerel geçmiş kaydı) DEĞİŞTİRMEZ — klon üzerinde çalışır.
/// </summary>
public static class PrivacyFilter
{
    /// <summary>
    /// Every masked value, whether a whole field or a matched part of a string, is replaced by this
    /// same literal.
    /// </summary>
    public const string Mask = "***";

    /// <summary>
    /// Optional userName and machineName replace the current process's user and machine names as
    /// masking sources. The report's own UserName is always added as a further source.
    /// </summary>
    public static ScanResult Apply(
        ScanResult source,
        PrivacyOptions options,
        IReadOnlyCollection<string>? disabledModules = null,
        string clientVersion = "",
        string? userName = null,
        string? machineName = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Orijinale dokunmamak için JSON üzerinden derin kopya.
        var report = ScanJson.Deserialize(ScanJson.Serialize(source)) ?? throw new InvalidOperationException("Rapor kopyalanamadı.");

        var secrets = new[] { userName ?? Environment.UserName, machineName ?? Environment.MachineName, source.UserName }
            .SelectMany(s => (s ?? "").Split('\\', StringSplitOptions.RemoveEmptyEntries))
            .Where(s => s.Length >= 3)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Profil yolundaki ad ve bilinen kullanıcı/makine adları maskelenir.
        string? Clean(string? text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // The profile folder is masked first, so "C:\Users\someone\AppData" becomes
            // "C:\Users\***\AppData". Public and Default folders are left as they are, and the
            // drive letter and "Users" match in any case.
            var result = ProfilePath.Replace(text, m =>
                m.Groups["name"].Value.Equals("Public", StringComparison.OrdinalIgnoreCase)
                || m.Groups["name"].Value.Equals("Default", StringComparison.OrdinalIgnoreCase)
                    ? m.Value
                    : m.Groups["prefix"].Value + Mask);
            foreach (var secret in secrets)
            {
                // The lookarounds mask a secret only where no ASCII letter or digit touches it.
                // For secret "abc", "abc.log" becomes "***.log" while "xabc" is left as it is.
                // Regex.Escape makes dots or other symbols in a name match literally.
                result = Regex.Replace(
                    result,
                    "(?<![A-Za-z0-9])" + Regex.Escape(secret) + "(?![A-Za-z0-9])",
                    Mask,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return result;
        }

        // Machine and session user names are blanked outright and are not passed through Clean.
        report.MachineName = Mask;
        report.UserName = Mask;
        // Clean passes null through, so "?? \"\"" keeps these string properties non-null, while
        // nullable fields such as SuppressReason stay null.
        report.PlayerName = Clean(report.PlayerName) ?? "";
        report.CaseNote = Clean(report.CaseNote) ?? "";

        foreach (var f in report.Findings)
        {
            f.Title = Clean(f.Title) ?? "";
            f.Description = Clean(f.Description) ?? "";
            f.SuppressReason = Clean(f.SuppressReason);
            var e = f.Evidence;
            e.Path = Clean(e.Path);
            e.Signer = Clean(e.Signer);
            e.SignatureStatus = Clean(e.SignatureStatus);
            // Raw evidence and Extra values leave the machine only when explicitly enabled.
            // Otherwise they are cleared entirely rather than masked.
            if (options.IncludeRawEvidence)
            {
                e.Raw = Clean(e.Raw);
                e.Extra = e.Extra.ToDictionary(kv => kv.Key, kv => Clean(kv.Value) ?? "");
            }
            else
            {
                e.Raw = null;
                e.Extra = new Dictionary<string, string>();
            }
        }

        foreach (var m in report.Modules)
        {
            m.Error = Clean(m.Error);
        }

        if (report.FileActivity is { } fa)
        {
            // Without the full-list option, only items flagged Suspicious are kept. Only the kept
            // items are cleaned.
            var items = options.IncludeFullFileList
                ? fa.Items
                : fa.Items.Where(i => i.Suspicious).ToList();
            foreach (var i in items)
            {
                i.Path = Clean(i.Path) ?? "";
                i.Name = Clean(i.Name) ?? "";
                i.Detail = Clean(i.Detail);
            }
            // Truncated is set whenever items were dropped. For example, 10 items with 3
            // suspicious gives Shown = 3 and Truncated = true.
            fa.Truncated = fa.Truncated || items.Count < fa.Items.Count;
            fa.Items = items;
            fa.Shown = items.Count;
            fa.Note = Clean(fa.Note) + (options.IncludeFullFileList ? "" : " Gizlilik: yalnızca şüpheli satırlar gönderildi.");
        }

        // UserNamesMasked is set to true on every call. The other flags mirror the options
        // actually applied above.
        report.Privacy = new UploadPrivacy
        {
            UserNamesMasked = true,
            RawEvidenceIncluded = options.IncludeRawEvidence,
            FullFileListIncluded = options.IncludeFullFileList,
            DisabledModules = disabledModules?.ToList() ?? [],
            ClientVersion = clientVersion
        };

        return report;
    }

    // Grup "prefix": "C:\Users\"; grup "name": profil klasörünün adı.
    private static readonly Regex ProfilePath = new(
        @"(?<prefix>[A-Za-z]:\\Users\\)(?<name>[^\\/:*?""<>|\r\n]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
}
