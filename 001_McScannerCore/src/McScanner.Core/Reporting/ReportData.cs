/*
 * Builds one shared, read-only view of a scan result for the report writers. The constructor swaps
 * missing collections for empty ones and splits findings into scored, suppressed and diagnostic
 * lists, each sorted. It also works out the per-severity and per-category counts up front, so
 * every consumer reads the same numbers. The static helpers turn enum values, times, durations and
 * weights into Turkish display text, and strip control characters from free text, so every output
 * format prints identical labels. Instances are created only through From, and all derived lists
 * are built once at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using McScanner.Signatures;

namespace McScanner.Core.Reporting;

/// <summary>
/// Metin ve PDF rapor üreticilerinin ortak veri omurgası: sıralı/filtreli <see cref="ScanResult"/> görünümü
/// ve her iki formatın aynı tasnif ve etiket kurallarına uyması için ortak yardımcı fonksiyonlar.
/// </summary>
internal sealed class ReportData
{
    /// <summary>PDF üreticisi ve alt bilgi metni.</summary>
    public const string Attribution = "renretra scanner — built by lorbezo";

    /// <summary>PDF ve metin raporlarının bulgu gruplarında kullandığı şiddet sırası (kritikten bilgiye).</summary>
    public static readonly Severity[] SeverityOrder =
    {
        Severity.Critical,
        Severity.High,
        Severity.Medium,
        Severity.Low,
        Severity.Info
    };

    /// <summary>
    /// Resolved once when the type is first used and applied only for upper-casing, so that Turkish
    /// casing rules apply (a lowercase i becomes İ); when tr-TR is unavailable, the invariant
    /// culture is used instead.
    /// </summary>
    private static readonly CultureInfo Turkish = CreateTurkishCulture();

    private ReportData(ScanResult result)
    {
        Result = result;
        Score = result.Score ?? new ScoreResult();
        // Modules sort by the number inside their id, so M2 comes before M10, unlike a plain
        // string sort; the case-insensitive id breaks ties, for example between ids that have no
        // digits.
        Modules = (result.Modules ?? new List<ModuleRunInfo>())
            .OrderBy(m => ModuleOrder(m.Id)).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var all = result.Findings ?? new List<Finding>();
        // All keeps suppressed and diagnostic findings as well, and uses the same ordering as
        // Scored.
        All = Sort(all);
        Scored = Sort(all.Where(f => !f.IsDiagnostic && !f.Suppressed));
        Suppressed = Sort(all.Where(f => !f.IsDiagnostic && f.Suppressed));
        // Diagnostics are not ordered by severity, only by module number and then title.
        Diagnostics = all.Where(f => f.IsDiagnostic)
            .OrderBy(f => ModuleOrder(f.ModuleId)).ThenBy(f => f.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every level in SeverityOrder gets a key even when its count is zero, so callers can
        // index the dictionary by any of those levels without checking first.
        SeverityCounts = new Dictionary<Severity, int>();
        foreach (Severity severity in SeverityOrder)
        {
            SeverityCounts[severity] = Scored.Count(f => f.Severity == severity);
        }

        // Blank or whitespace categories are grouped under "-". The largest group comes first and
        // ties go alphabetically, e.g. {a:2, B:2, C:5} gives C, a, B.
        CategoryCounts = Scored
            .GroupBy(f => string.IsNullOrWhiteSpace(f.Category) ? "-" : f.Category)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
            .ToList();

        FileActivity = result.FileActivity;
        // Suspicious records come first and are newest-first within each group; a missing summary
        // or item list gives an empty list, while FileActivity itself stays null.
        FileActivityItems = (FileActivity?.Items ?? new List<FileActivityRecord>())
            .OrderByDescending(i => i.Suspicious).ThenByDescending(i => i.Time)
            .ToList();
    }

    public ScanResult Result { get; }
    public ScoreResult Score { get; }
    public List<ModuleRunInfo> Modules { get; }
    public List<Finding> All { get; }
    /// <summary>Teşhis notu olmayan ve dışlanmamış bulgular — kategori sayıları ve bulgu listesi buna dayanır.</summary>
    public List<Finding> Scored { get; }
    /// <summary>Skordan düşürülen (dışlanmış) bulgular; raporda ayrı listelenir.</summary>
    public List<Finding> Suppressed { get; }
    /// <summary>Skora dahil edilmeyen teşhis/sağlık notları (bilgi olarak listelenir).</summary>
    public List<Finding> Diagnostics { get; }
    /// <summary>Şiddet başına skorlanan bulgu sayısı (tüm <see cref="SeverityOrder"/> düzeyleri için, sıfırlar dahil).</summary>
    public Dictionary<Severity, int> SeverityCounts { get; }
    /// <summary>Skorlanan bulguların kategoriye göre sayıları (çoktan aza).</summary>
    public List<KeyValuePair<string, int>> CategoryCounts { get; }
    public FileActivitySummary? FileActivity { get; }
    public List<FileActivityRecord> FileActivityItems { get; }

    public static ReportData From(ScanResult result) => new(result);

    /// <summary>Oyuncu adı (yoksa yer tutucu).</summary>
    public string Player => string.IsNullOrWhiteSpace(Result.PlayerName) ? "(belirtilmedi)" : Result.PlayerName.Trim();

    /// <summary>Vaka/ticket notu (yoksa "-").</summary>
    public string CaseNote => string.IsNullOrWhiteSpace(Result.CaseNote) ? "-" : Result.CaseNote.Trim();

    /// <summary>Tarama kodu (yoksa "-").</summary>
    public string ScanCode => string.IsNullOrWhiteSpace(Result.ScanCode) ? "-" : Result.ScanCode.Trim();

    /// <summary>
    /// An explicit label on the score wins; the enum-based text is used only when that label is
    /// blank.
    /// </summary>
    public string VerdictLabel => string.IsNullOrWhiteSpace(Score.VerdictLabel) ? VerdictText(Score.Verdict) : Score.VerdictLabel;

    public string VerdictLabelUpper => VerdictLabel.ToUpper(Turkish);

    /// <summary>
    /// A finish time that is not later than the start, including an unset one, counts as
    /// unfinished, so Finished and Duration both show "-".
    /// </summary>
    public bool HasFinished => Result.FinishedAt > Result.StartedAt;

    public string Started => FormatTime(Result.StartedAt);

    public string Finished => FormatTime(HasFinished ? Result.FinishedAt : (DateTimeOffset?)null);

    public string Duration => HasFinished ? FormatDuration(Result.FinishedAt - Result.StartedAt) : "-";

    public string AdminState => Result.IsElevated ? "Evet" : "Hayır (tarama kısıtlı)";

    public string RunState => Result.Cancelled ? "İptal edildi (kısmi sonuç)" : "Tamamlandı";

    public string Version => string.IsNullOrWhiteSpace(Result.ScannerVersion) ? "-" : Result.ScannerVersion;

    /// <summary>Önce yüksek şiddet, aynı şiddette ağırlık yüksek olan önce, sonra modül sırası ve başlığa göre.</summary>
    private static List<Finding> Sort(IEnumerable<Finding> findings)
    {
        // Severity and weight are compared by descending value; ties fall to the module number and
        // then to the title, ignoring case.
        return findings
            .OrderByDescending(f => f.Severity)
            .ThenByDescending(f => f.Weight)
            .ThenBy(f => ModuleOrder(f.ModuleId))
            .ThenBy(f => f.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>"M6" gibi modül kimliğinin numarası (sıralama için); tanınmayan kimlikler sona gider.</summary>
    public static int ModuleOrder(string? moduleId)
    {
        // A null or empty id sorts after every numbered module.
        if (string.IsNullOrEmpty(moduleId))
        {
            return int.MaxValue;
        }

        // Every digit is collected wherever it sits: "M6" gives 6 and "M1a2" gives 12. No digits
        // yields an empty string, and a run too large for int fails to parse; both cases return
        // int.MaxValue.
        string digits = new(moduleId.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
            ? number
            : int.MaxValue;
    }

    /// <summary>
    /// Any verdict value other than the three named ones falls through to the last label.
    /// </summary>
    public static string VerdictText(Verdict verdict) => verdict switch
    {
        Verdict.Clean => "Temiz",
        Verdict.Suspicious => "Şüpheli",
        Verdict.Dirty => "Kirli",
        _ => "Net Hile"
    };

    /// <summary>
    /// A status not listed here is shown by its enum name.
    /// </summary>
    public static string StatusText(ModuleRunStatus status) => status switch
    {
        ModuleRunStatus.Pending => "Bekliyor",
        ModuleRunStatus.Running => "Çalışıyor",
        ModuleRunStatus.Completed => "Tamamlandı",
        ModuleRunStatus.Failed => "Hata",
        ModuleRunStatus.TimedOut => "Zaman aşımı",
        ModuleRunStatus.Cancelled => "İptal",
        _ => status.ToString()
    };

    /// <summary>
    /// Null is treated like an empty action and shown as "-"; unknown action names pass through
    /// unchanged.
    /// </summary>
    public static string ActionText(string? action) => (action ?? "") switch
    {
        "Deleted" => "Silindi",
        "Renamed" => "Yeniden adlandırıldı",
        "Modified" => "Değiştirildi",
        "Created" => "Oluşturuldu",
        "" => "-",
        var other => other
    };

    public static string SeverityUpper(Severity severity) => severity.ToTurkish().ToUpper(Turkish);

    /// <summary>
    /// An unset (default) time prints "-". Other times are converted to the machine's local zone
    /// and formatted with the invariant culture, so separators do not depend on the current
    /// culture.
    /// </summary>
    public static string FormatTime(DateTimeOffset time) => time == default
        ? "-"
        : time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    public static string FormatTime(DateTimeOffset? time) => time is null
        ? "-"
        : FormatTime(time.Value);

    /// <summary>ISO-8601 zaman (yerel saatte); değer yoksa boş metin.</summary>
    public static string FormatIso(DateTimeOffset? time) => time is null || time == default
        ? ""
        : time.Value.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    public static string FormatDuration(TimeSpan duration)
    {
        // A negative span is clamped to zero and so prints "0 ms".
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        // Worked values: 0.4 s gives "400 ms", 12.34 s gives "12.3 sn", and 125 s gives "2 dk 5
        // sn".
        if (duration.TotalSeconds < 1)
        {
            return duration.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";
        }

        if (duration.TotalMinutes < 1)
        {
            return duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " sn";
        }

        // Whole minutes come from TotalMinutes, so hours fold into minutes: 1 h 2 min 3 s prints
        // "62 dk 3 sn".
        return $"{(int)duration.TotalMinutes} dk {duration.Seconds} sn";
    }

    /// <summary>Milisaniye cinsinden süreyi okunur metne çevirir; negatif değerler sıfır sayılır.</summary>
    public static string FormatDurationMs(long milliseconds) =>
        FormatDuration(TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)));

    /// <summary>Ağırlık etiketi için ortak formatlama (tüm çıktı formatlarında aynı biçim).</summary>
    public static string FormatWeight(double weight) => weight.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Serbest metni rapora yazmadan önce kontrol karakterlerinden ve bozuk vekil çiftlerinden arındırır, gerekirse kırpar.</summary>
    public static string Clean(string? text, int maxLength = int.MaxValue, bool singleLine = false)
    {
        // Null and empty input both return an empty string, never null.
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        // Initial capacity is capped at 4096, so a huge maxLength does not preallocate a huge
        // buffer.
        var result = new StringBuilder(Math.Min(text.Length, Math.Min(maxLength, 4096)) + 1);
        bool truncated = false;
        for (int i = 0; i < text.Length; i++)
        {
            // The limit is checked before each character, so the ellipsis is added only when input
            // remains: "abcdef" with maxLength 3 gives "abc…", but "abc" gives "abc" with no
            // ellipsis.
            if (result.Length >= maxLength)
            {
                truncated = true;
                break;
            }

            char c = text[i];
            switch (c)
            {
                // Carriage returns are dropped, so CRLF becomes a single newline, or a single
                // space in single-line mode.
                case '\r':
                    break;
                case '\n':
                    result.Append(singleLine ? ' ' : '\n');
                    break;
                case '\t':
                    result.Append(singleLine ? " " : "    ");
                    break;
                default:
                    // Any other control character is replaced by one space, which keeps the
                    // surrounding words apart.
                    if (char.IsControl(c))
                    {
                        result.Append(' ');
                    }
                    else if (char.IsHighSurrogate(c))
                    {
                        // A valid pair is copied whole and the index skips its low half; a high
                        // surrogate without a following low one becomes "?".
                        if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                        {
                            result.Append(c).Append(text[i + 1]);
                            i++;
                        }
                        else
                        {
                            result.Append('?');
                        }
                    }
                    else if (char.IsLowSurrogate(c))
                    {
                        // A low surrogate reached here had no high surrogate before it, so it is
                        // replaced with "?".
                        result.Append('?');
                    }
                    else
                    {
                        result.Append(c);
                    }

                    break;
            }
        }

        if (truncated)
        {
            result.Append('…');
        }

        return result.ToString();
    }

    /// <summary>
    /// Büyük harfe çevirme için tr-TR kültürü; bulunamazsa kültürden bağımsız kültür.
    /// </summary>
    private static CultureInfo CreateTurkishCulture()
    {
        try
        {
            return CultureInfo.GetCultureInfo("tr-TR");
        }
        catch (CultureNotFoundException)
        {
            // A missing tr-TR culture only changes upper-casing; it never stops a report from
            // being produced.
            return CultureInfo.InvariantCulture;
        }
    }
}
