/*
 * Renders a scan result as a fixed-width plain-text report. Build wraps the result in ReportData
 * and writes the sections in a fixed order: header fields; score with severity and category
 * totals; the module table; scored findings grouped by severity; suppressed findings; diagnostic
 * notes; file activity; and a footer. Free text from findings, modules and file records goes
 * through ReportData.Clean with per-field length limits in single-line mode, so a stray newline
 * cannot break the layout. Apart from its constant separators the class keeps no state, so each
 * Build call is independent.
 */
using System;
using System.Linq;
using System.Text;
using McScanner.Signatures;

namespace McScanner.Core.Reporting;

/// <summary>
/// İnsan okunur metin raporu: başlık alanları, skor ve karar, modüller, şiddete göre gruplanmış bulgular,
/// dışlanan bulgular, operasyonel notlar ve şüpheli dosya hareketleri.
/// </summary>
internal static class TextReportBuilder
{
    /// <summary>
    /// Both separators are 70 characters wide: the heavy one frames the title and footer, and the
    /// thin one underlines each section heading.
    /// </summary>
    private static readonly string Rule = new('=', 70);
    private static readonly string ThinRule = new('-', 70);

    /// <summary>Dosya hareketleri bölümünde listelenen en fazla şüpheli kayıt sayısı.</summary>
    private const int MaxSuspiciousFileRows = 15;

    public static string Build(ScanResult result)
    {
        var data = ReportData.From(result);
        var sb = new StringBuilder(4096);
        sb.AppendLine(Rule);
        sb.AppendLine(" renretra scanner — Tarama Raporu");
        sb.AppendLine(Rule);
        Field(sb, "Tarama kodu", data.ScanCode);
        Field(sb, "Oyuncu", data.Player);
        // The case note is cut to 2000 characters and flattened to one line.
        Field(sb, "Vaka notu", ReportData.Clean(data.CaseNote, 2000, singleLine: true));
        Field(sb, "Makine", Dash(result.MachineName) + "  |  Kullanıcı: " + Dash(result.UserName));
        Field(sb, "Başlangıç", data.Started);
        Field(sb, "Bitiş", data.HasFinished ? data.Finished + "  (süre " + data.Duration + ")" : "-");
        Field(sb, "Yönetici", data.AdminState);
        Field(sb, "Durum", data.RunState);
        Field(sb, "Tarayıcı", $"v{data.Version}  |  İmza sayısı: {result.SignatureCount}");
        Field(sb, "Tarama ID", Dash(result.Id));
        sb.AppendLine();
        sb.AppendLine($"SKOR: {data.Score.Score} / 100    KARAR: {data.VerdictLabelUpper}");
        // Indexing cannot fail because ReportData fills a key for every level in SeverityOrder;
        // zero counts are still printed.
        sb.AppendLine(string.Join(" | ", Array.ConvertAll(
            ReportData.SeverityOrder,
            s => $"{s.ToTurkish()}: {data.SeverityCounts[s]}")));
        // The category line is left out entirely when there are no scored findings.
        if (data.CategoryCounts.Count > 0)
        {
            sb.AppendLine("Kategoriler: " + string.Join(", ", Array.ConvertAll(
                data.CategoryCounts.ToArray(), c => $"{c.Key}: {c.Value}")));
        }

        sb.AppendLine($"Skorlanan bulgu: {data.Scored.Count}  |  Meşru/whitelist: {data.Suppressed.Count}  |  Operasyonel not: {data.Diagnostics.Count}");
        sb.AppendLine();

        sb.AppendLine("MODÜLLER");
        sb.AppendLine(ThinRule);
        if (data.Modules.Count == 0)
        {
            sb.AppendLine("  (modül bilgisi yok)");
        }
        else
        {
            // The name column follows the longest module name, clamped to 10..42 characters: a
            // longest name of 5 gives 10, and one of 60 gives 42, with longer names cut by Fit.
            int nameWidth = Math.Clamp(Math.Max(data.Modules.Max(m => (m.Name ?? "").Length), 10), 10, 42);
            foreach (var module in data.Modules)
            {
                // The id, status and count columns are padded to 4, 12 and 4 characters, and the
                // duration is right-aligned in 10; padding never shortens text, so a longer id or
                // status pushes the later columns right.
                sb.Append("  ")
                    .Append((module.Id ?? "").PadRight(4)).Append(' ')
                    .Append(Fit(module.Name, nameWidth).PadRight(nameWidth)).Append("  ")
                    .Append(ReportData.StatusText(module.Status).PadRight(12))
                    .Append(ReportData.FormatDurationMs(module.DurationMs).PadLeft(10)).Append("  ")
                    .Append(module.FindingCount.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(4)).Append(" bulgu");
                // A module error is appended after the finding count, capped at 200 characters.
                if (!string.IsNullOrWhiteSpace(module.Error))
                {
                    sb.Append("  — ").Append(ReportData.Clean(module.Error, 200, singleLine: true));
                }

                sb.AppendLine();
            }
        }

        sb.AppendLine();

        sb.AppendLine($"BULGULAR (skorlanan: {data.Scored.Count})");
        sb.AppendLine(ThinRule);
        if (data.Scored.Count == 0)
        {
            sb.AppendLine("  Skorlanan bulgu yok.");
        }
        else
        {
            // The counter runs across all severity groups, so numbering is continuous: two
            // critical and three high findings are numbered [1] to [5].
            int index = 0;
            foreach (var severity in ReportData.SeverityOrder)
            {
                // Where keeps the order of Scored, so within a group findings stay sorted by
                // weight, module number and title.
                var group = data.Scored.Where(f => f.Severity == severity).ToList();
                if (group.Count == 0)
                {
                    continue;
                }

                sb.AppendLine($"--- {ReportData.SeverityUpper(severity)} ({group.Count}) ---");
                foreach (var finding in group)
                {
                    index++;
                    AppendFinding(sb, finding, index);
                }

                sb.AppendLine();
            }
        }

        // This section is skipped when nothing is suppressed. Each entry is a single line, plus an
        // indented path line when the evidence has a path.
        if (data.Suppressed.Count > 0)
        {
            sb.AppendLine($"MEŞRU / WHITELIST — skordan düşülen ({data.Suppressed.Count})");
            sb.AppendLine(ThinRule);
            foreach (var finding in data.Suppressed)
            {
                sb.Append("  - [").Append(finding.Severity.ToTurkish()).Append("] [")
                    .Append(Dash(finding.ModuleId)).Append("] ")
                    .Append(ReportData.Clean(finding.Title, 300, singleLine: true));
                if (!string.IsNullOrWhiteSpace(finding.SuppressReason))
                {
                    sb.Append("  (neden: ").Append(ReportData.Clean(finding.SuppressReason, 200, singleLine: true)).Append(')');
                }

                sb.AppendLine();
                if (!string.IsNullOrWhiteSpace(finding.Evidence?.Path))
                {
                    sb.Append("      Dosya yolu: ").AppendLine(ReportData.Clean(finding.Evidence!.Path, 1000, singleLine: true));
                }
            }

            sb.AppendLine();
        }

        // Diagnostic notes are listed without severity, because they are not part of the score.
        if (data.Diagnostics.Count > 0)
        {
            sb.AppendLine($"OPERASYONEL NOTLAR — skorlanmaz ({data.Diagnostics.Count})");
            sb.AppendLine(ThinRule);
            foreach (var finding in data.Diagnostics)
            {
                sb.Append("  - [").Append(Dash(finding.ModuleId)).Append("] ")
                    .Append(ReportData.Clean(finding.Title, 200, singleLine: true));
                if (!string.IsNullOrWhiteSpace(finding.Description))
                {
                    sb.Append(": ").Append(ReportData.Clean(finding.Description, 300, singleLine: true));
                }

                sb.AppendLine();
            }

            sb.AppendLine();
        }

        // File activity always produces a section, even when there is no summary.
        AppendFileActivity(sb, data);

        sb.AppendLine(Rule);
        // The footer time is when the report is generated, not when the scan ran.
        sb.AppendLine($"Rapor oluşturulma: {ReportData.FormatTime(DateTimeOffset.Now)} — {ReportData.Attribution} v{data.Version} (salt-okunur tarama)");
        return sb.ToString();
    }

    private static void AppendFinding(StringBuilder sb, Finding finding, int index)
    {
        // Missing evidence is replaced with an empty object, so the detail lines below need no
        // null checks. The path line is always written ("-" when blank); the other evidence lines
        // appear only when they have a value.
        var ev = finding.Evidence ?? new Evidence();
        sb.Append('[').Append(index).Append("] ").AppendLine(ReportData.Clean(finding.Title, 400, singleLine: true));
        Detail(sb, "Modül", $"{Dash(finding.ModuleId)} | Kategori: {Dash(finding.Category)} | Ağırlık: {ReportData.FormatWeight(finding.Weight)}");
        Detail(sb, "Dosya yolu", string.IsNullOrWhiteSpace(ev.Path) ? "-" : ReportData.Clean(ev.Path, 1000, singleLine: true));
        if (!string.IsNullOrWhiteSpace(ev.Sha256))
        {
            Detail(sb, "SHA-256", ev.Sha256);
        }

        if (!string.IsNullOrWhiteSpace(ev.SignatureStatus) || !string.IsNullOrWhiteSpace(ev.Signer))
        {
            Detail(sb, "İmza", Dash(ev.SignatureStatus) + " | İmzalayan: " + Dash(ev.Signer));
        }

        if (!string.IsNullOrWhiteSpace(finding.SignatureId) || !string.IsNullOrWhiteSpace(finding.Client))
        {
            Detail(sb, "İmza ID", Dash(finding.SignatureId) + " | İstemci: " + Dash(finding.Client));
        }

        if (ev.Pid.HasValue)
        {
            Detail(sb, "PID", ev.Pid.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The event time is preferred; when it is null, a "-" is printed followed by the detection
        // timestamp in parentheses.
        Detail(sb, "Olay zamanı", finding.EventTime is null
            ? "- (tespit: " + ReportData.FormatTime(finding.Timestamp) + ")"
            : ReportData.FormatTime(finding.EventTime));
        if (!string.IsNullOrWhiteSpace(finding.Description))
        {
            Detail(sb, "Açıklama", ReportData.Clean(finding.Description, 600, singleLine: true));
        }
    }

    private static void AppendFileActivity(StringBuilder sb, ReportData data)
    {
        var summary = data.FileActivity;
        // With no summary, a fixed note is written instead of the section body.
        if (summary is null)
        {
            sb.AppendLine("DOSYA HAREKETLERİ: veri yok (M9 çalışmadı ya da kayıt bulunamadı).");
            sb.AppendLine();
            return;
        }

        // FileActivityItems is already suspicious-first and newest-first, so this filtered list is
        // newest-first and the rows shown are the most recent ones.
        var suspicious = data.FileActivityItems.Where(i => i.Suspicious).ToList();
        // Total and Shown come from the summary itself, while the suspicious count is taken from
        // the item list.
        sb.Append("DOSYA HAREKETLERİ: toplam ").Append(summary.Total).Append(" kayıt, gösterilen ").Append(summary.Shown)
            .Append(" (pencere ").Append(summary.WindowHours.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
            .Append(" saat").Append(summary.Truncated ? ", liste kırpıldı" : "").Append(") — şüpheli: ")
            .Append(suspicious.Count).AppendLine();
        if (!string.IsNullOrWhiteSpace(summary.Note))
        {
            sb.Append("  Not: ").AppendLine(ReportData.Clean(summary.Note, 600, singleLine: true));
        }

        // When a record has no path, its name is printed instead.
        foreach (var item in suspicious.Take(MaxSuspiciousFileRows))
        {
            sb.Append("  - ").Append(ReportData.FormatTime(item.Time)).Append("  ")
                .Append(ReportData.ActionText(item.Action).PadRight(20)).Append(' ')
                .Append(ReportData.Clean(string.IsNullOrWhiteSpace(item.Path) ? item.Name : item.Path, 600, singleLine: true));
            if (!string.IsNullOrWhiteSpace(item.SignatureId))
            {
                sb.Append("  [").Append(item.SignatureId).Append(']');
            }

            sb.AppendLine();
        }

        // For example, 20 suspicious records print 15 rows followed by a line saying 5 more.
        if (suspicious.Count > MaxSuspiciousFileRows)
        {
            sb.AppendLine($"  ... ve {suspicious.Count - MaxSuspiciousFileRows} şüpheli kayıt daha (tam liste: JSON / ZIP raporu).");
        }

        sb.AppendLine();
    }

    private static void Field(StringBuilder sb, string label, string value)
    {
        // Labels are padded to 12 characters so the colons line up; longer labels are not cut.
        sb.Append(label.PadRight(12)).Append(": ").AppendLine(value);
    }

    private static void Detail(StringBuilder sb, string label, string value)
    {
        sb.Append("    ").Append(label.PadRight(12)).Append(": ").AppendLine(value);
    }

    /// <summary>
    /// Null or whitespace-only text becomes "-"; anything else is trimmed.
    /// </summary>
    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

    private static string Fit(string? value, int width)
    {
        string text = value ?? "";
        // The result is at most width characters: with width 10, "ABCDEFGHIJKL" becomes
        // "ABCDEFGHI…".
        return text.Length <= width ? text : text[..(width - 1)] + '…';
    }
}
