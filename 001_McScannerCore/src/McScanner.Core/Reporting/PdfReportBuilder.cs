/*
 * Renders a finished scan as an A4 PDF report with Turkish labels and returns it as a byte array.
 * Build turns the ScanResult into a ReportData snapshot once, and every Compose method reads from
 * that same object. The page is a repeating header and footer around one content column. That
 * column stacks the summary, the distributions, the module, finding, suppressed and diagnostic
 * tables, and the file activity list in a fixed order. The small cell, colour and Dash helpers at
 * the bottom give all the tables the same look, so a style change there applies everywhere.
 */
using System.Globalization;
using System.Linq;
using McScanner.Signatures;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace McScanner.Core.Reporting;

/// <summary>
/// Turkish scan report as PDF (QuestPDF). Cell text is length-capped so very long
/// values such as file names don't blow up row heights.
/// </summary>
internal static class PdfReportBuilder
{
    /// <summary>
    /// Body text uses Segoe UI, and Arial is named as the fallback family for QuestPDF to try when
    /// the first is unavailable.
    /// </summary>
    private const string BodyFont = "Segoe UI";
    private const string BodyFontFallback = "Arial";
    /// <summary>
    /// Monospace family for paths, hashes and raw evidence, again with a fallback.
    /// </summary>
    private const string MonoFont = "Consolas";
    private const string MonoFontFallback = "Courier New";
    /// <summary>
    /// Upper limit passed to ReportData.Clean for the multi-line raw evidence block and the case
    /// note; both use the same cap.
    /// </summary>
    private const int MaxRawLength = 600;
    /// <summary>
    /// The PDF lists at most this many file activity records; any surplus is only announced with a
    /// note.
    /// </summary>
    private const int MaxFileActivityRows = 300;

    /// <summary>
    /// Runs once, before the first Build call, so the global QuestPDF settings are in place before
    /// any document is created.
    /// </summary>
    static PdfReportBuilder()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.EnableDebugging = false;
        // With this check off, text containing glyphs that the chosen fonts lack is still rendered
        // instead of stopping generation.
        QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;
    }

    /// <summary>
    /// Main entry point: returns the complete PDF bytes for one scan result.
    /// </summary>
    public static byte[] Build(ScanResult result)
    {
        // Built once here and captured by every layout lambda below, so all sections see the same
        // counts, labels and lists.
        var data = ReportData.From(result);

        // The lambdas only describe the layout; QuestPDF runs them when GeneratePdf is called at
        // the end.
        var document = Document.Create(content =>
        {
            content.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginVertical(26);
                page.MarginHorizontal(30);
                page.PageColor(Colors.White);
                // Default text style for the whole page; the sections only override size, colour,
                // weight or font family where they differ.
                page.DefaultTextStyle(style => style
                    .FontFamily(BodyFont, BodyFontFallback)
                    .FontSize(8f)
                    .FontColor(Colors.Grey.Darken4));

                // Header and footer are repeated on every page, and the content flows across as
                // many pages as it needs.
                page.Header().Element(c => ComposeHeader(c, data));
                page.Content().PaddingVertical(8).Element(c => ComposeContent(c, data));
                page.Footer().Element(c => ComposeFooter(c, data));
            });
        });

        // The document properties repeat the player name, the score out of 100 and the verdict
        // label that the summary shows on the page.
        var metadata = new DocumentMetadata
        {
            Title = "renretra scanner tarama raporu - " + data.Player,
            Author = "lorbezo",
            Subject = $"Skor {data.Score.Score}/100 - {data.VerdictLabel}",
            Creator = ReportData.Attribution
        };
        // Metadata is attached before generation, and the PDF is produced in memory as one byte
        // array.
        return document.WithMetadata(metadata).GeneratePdf();
    }

    /// <summary>
    /// Header row: product name on the left, and a fixed 280 pt block on the right with the player
    /// and start time.
    /// </summary>
    private static void ComposeHeader(IContainer container, ReportData data)
    {
        container.BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(4).Row(row =>
        {
            row.RelativeItem().Text(text =>
            {
                text.Span("renretra scanner")
                    .Bold()
                    .FontSize(11);
                text.Span("   Tarama Raporu")
                    .FontSize(9)
                    .FontColor(Colors.Grey.Darken1);
            });
            // The player name is capped at 60 characters here so a long name cannot widen or wrap
            // the header.
            row.ConstantItem(280).AlignRight().AlignBottom()
                .Text(ReportData.Clean(data.Player, 60) + "  ·  " + data.Started)
                .FontSize(8)
                .FontColor(Colors.Grey.Darken1);
        });
    }

    /// <summary>
    /// Footer row: attribution, version and scan ID on the left, with the page counter on the
    /// right.
    /// </summary>
    private static void ComposeFooter(IContainer container, ReportData data)
    {
        container.BorderTop(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingTop(3).Row(row =>
        {
            row.RelativeItem()
                .Text($"{ReportData.Attribution}  ·  v{data.Version}  ·  Tarama ID " + ReportData.Clean(data.Result.Id, 40) + "  ·  salt-okunur tarama")
                .FontSize(6.5f)
                .FontColor(Colors.Grey.Darken1);
            // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in during
            // layout, so the counter reads like "3 / 7".
            row.ConstantItem(90).AlignRight().Text(text =>
            {
                text.DefaultTextStyle(style => style.FontSize(7f).FontColor(Colors.Grey.Darken1));
                text.Span("Sayfa ");
                text.CurrentPageNumber();
                text.Span(" / ");
                text.TotalPages();
            });
        });
    }

    /// <summary>
    /// Sections are stacked vertically with 12 pt between them, and their order here is their order
    /// in the PDF.
    /// </summary>
    private static void ComposeContent(IContainer container, ReportData data)
    {
        container.Column(column =>
        {
            column.Spacing(12);

            column.Item().Element(c => ComposeSummary(c, data));
            column.Item().Element(c => ComposeDistributions(c, data));
            column.Item().Element(c => ComposeModules(c, data));
            column.Item().Element(c => ComposeFindings(c, data));
            // The suppressed and diagnostics sections appear only when they have entries. The
            // other sections are always added and print their own empty-state text.
            if (data.Suppressed.Count > 0)
            {
                column.Item().Element(c => ComposeSuppressed(c, data));
            }
            if (data.Diagnostics.Count > 0)
            {
                column.Item().Element(c => ComposeDiagnostics(c, data));
            }
            column.Item().Element(c => ComposeFileActivity(c, data));
        });
    }

    /// <summary>
    /// Summary: a two-column key/value table on the left and a coloured score box on the right.
    /// </summary>
    private static void ComposeSummary(IContainer container, ReportData data)
    {
        var result = data.Result;
        // The background and text colours of the score box both depend on the verdict.
        var (background, foreground) = VerdictColors(data.Score.Verdict);

        container.Row(row =>
        {
            row.Spacing(14);

            row.RelativeItem().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(78);
                    columns.RelativeColumn();
                });

                // Each call adds two cells, a label and a value. Because the table has exactly two
                // columns, every call fills one row, and the call order sets the row order.
                void KeyValue(string label, string value)
                {
                    table.Cell().Element(MetaCell).Text(label).FontColor(Colors.Grey.Darken1);
                    table.Cell().Element(MetaCell).Text(value);
                }

                KeyValue("Tarama kodu", ReportData.Clean(data.ScanCode, 16));
                KeyValue("Oyuncu", ReportData.Clean(data.Player, 120));
                // The case note keeps its line breaks (singleLine false) and shares the raw
                // evidence cap.
                KeyValue("Vaka notu", ReportData.Clean(data.CaseNote, MaxRawLength, false));
                KeyValue("Makine", ReportData.Clean(Dash(result.MachineName), 80));
                KeyValue("Kullanıcı", ReportData.Clean(Dash(result.UserName), 80));
                KeyValue("Başlangıç", data.Started);
                // Shows the finish time and duration only when the scan finished; otherwise it
                // shows a single dash.
                KeyValue("Bitiş / süre", data.HasFinished ? data.Finished + "  (" + data.Duration + ")" : "-");
                KeyValue("Yönetici", data.AdminState);
                KeyValue("Durum", data.RunState);
                KeyValue("İmza sayısı", result.SignatureCount.ToString(CultureInfo.InvariantCulture));
            });

            // Fixed 150 pt score panel with the score, the verdict in upper case and the number of
            // scored findings.
            row.ConstantItem(150).Background(background).PaddingHorizontal(8).PaddingVertical(12).Column(column =>
            {
                column.Item().AlignCenter().Text("SKOR")
                    .FontSize(8).FontColor(foreground);
                column.Item().AlignCenter().Text(text =>
                {
                    text.Span(data.Score.Score.ToString(CultureInfo.InvariantCulture))
                        .FontSize(38)
                        .Bold()
                        .FontColor(foreground);
                    text.Span(" / 100")
                        .FontSize(10)
                        .FontColor(foreground);
                });
                column.Item().AlignCenter().PaddingTop(2).Text(data.VerdictLabelUpper)
                    .FontSize(14)
                    .Bold()
                    .FontColor(foreground);
                column.Item().AlignCenter().PaddingTop(4).Text($"{data.Scored.Count} skorlanan bulgu")
                    .FontSize(7.5f)
                    .FontColor(foreground);
            });
        });
    }

    /// <summary>
    /// Two side-by-side tables: counts and weights per severity, and counts per category.
    /// </summary>
    private static void ComposeDistributions(IContainer container, ReportData data)
    {
        container.Row(row =>
        {
            row.Spacing(14);

            row.RelativeItem().Column(column =>
            {
                column.Item().Element(c => SectionTitle(c, "Önem dağılımı"));
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.ConstantColumn(50);
                        columns.ConstantColumn(50);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).Text("Önem").SemiBold();
                        header.Cell().Element(HeaderCell).AlignRight().Text("Adet").SemiBold();
                        header.Cell().Element(HeaderCell).AlignRight().Text("Ağırlık").SemiBold();
                    });

                    // Rows follow ReportData.SeverityOrder, not the order of the count data, and a
                    // count is read for each listed severity.
                    foreach (var severity in ReportData.SeverityOrder)
                    {
                        table.Cell().Element(BodyCell).Text(severity.ToTurkish()).SemiBold().FontColor(SeverityColor(severity));
                        table.Cell().Element(BodyCell).AlignRight().Text(data.SeverityCounts[severity].ToString(CultureInfo.InvariantCulture));
                        // The weight column shows each severity's own Weight() value in grey, next
                        // to how many findings have that severity.
                        table.Cell().Element(BodyCell).AlignRight().Text(severity.Weight().ToString(CultureInfo.InvariantCulture)).FontColor(Colors.Grey.Darken1);
                    }
                });
            });

            row.RelativeItem().Column(column =>
            {
                column.Item().Element(c => SectionTitle(c, "Kategori dağılımı"));
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.ConstantColumn(50);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).Text("Kategori").SemiBold();
                        header.Cell().Element(HeaderCell).AlignRight().Text("Adet").SemiBold();
                    });

                    // With no categories, one cell spanning both columns holds the empty message,
                    // and the loop below then adds nothing.
                    if (data.CategoryCounts.Count == 0)
                    {
                        table.Cell().ColumnSpan(2).Element(BodyCell).Text("Skorlanan bulgu yok.").FontColor(Colors.Grey.Darken1);
                    }
                    foreach (var item in data.CategoryCounts)
                    {
                        table.Cell().Element(BodyCell).Text(ReportData.Clean(item.Key, 80));
                        table.Cell().Element(BodyCell).AlignRight().Text(item.Value.ToString(CultureInfo.InvariantCulture));
                    }
                });
            });
        });
    }

    /// <summary>
    /// Module table, one row per module, with seven columns: ID, name, category, status, duration,
    /// finding count and error.
    /// </summary>
    private static void ComposeModules(IContainer container, ReportData data)
    {
        container.Column(column =>
        {
            column.Item().Element(c => SectionTitle(c, $"Modüller ({data.Modules.Count})"));
            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(28);
                    columns.RelativeColumn(4);
                    columns.RelativeColumn(2);
                    columns.ConstantColumn(62);
                    columns.ConstantColumn(48);
                    columns.ConstantColumn(34);
                    columns.RelativeColumn(4);
                });

                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("ID").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Modül").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Kategori").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Durum").SemiBold();
                    header.Cell().Element(HeaderCell).AlignRight().Text("Süre").SemiBold();
                    header.Cell().Element(HeaderCell).AlignRight().Text("Bulgu").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Hata / not").SemiBold();
                });

                // The ColumnSpan(7) placeholder must match the seven columns defined above, or the
                // empty row will not span the table.
                if (data.Modules.Count == 0)
                {
                    table.Cell().ColumnSpan(7).Element(BodyCell).Text("Modül bilgisi yok.").FontColor(Colors.Grey.Darken1);
                }
                foreach (var module in data.Modules)
                {
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(module.Id, 8)).SemiBold();
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(module.Name, 80));
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(module.Category, 40));
                    // The status text and its colour both come from the same ModuleRunStatus
                    // value, so they always agree.
                    table.Cell().Element(BodyCell).Text(ReportData.StatusText(module.Status)).FontColor(StatusColor(module.Status));
                    table.Cell().Element(BodyCell).AlignRight().Text(ReportData.FormatDurationMs(module.DurationMs));
                    table.Cell().Element(BodyCell).AlignRight().Text(module.FindingCount.ToString(CultureInfo.InvariantCulture));
                    // The error or note column uses a smaller grey font and a 240-character cap so
                    // long error messages stay compact.
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(module.Error, 240)).FontSize(7f).FontColor(Colors.Grey.Darken2);
                }
            });
        });
    }

    /// <summary>
    /// Scored findings table: severity, module ID and a stacked body cell for each finding.
    /// </summary>
    private static void ComposeFindings(IContainer container, ReportData data)
    {
        container.Column(column =>
        {
            column.Item().Element(c => SectionTitle(c, $"Bulgular — skorlanan ({data.Scored.Count})"));

            // The return leaves only the column lambda, so the empty message replaces the table
            // while the section title stays.
            if (data.Scored.Count == 0)
            {
                column.Item().PaddingTop(4).Text("Skorlanan bulgu yok.").FontColor(Colors.Grey.Darken1);
                return;
            }

            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(44);
                    columns.ConstantColumn(30);
                    columns.RelativeColumn();
                });

                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("Önem").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Modül").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Bulgu ve kanıt").SemiBold();
                });

                foreach (var finding in data.Scored)
                {
                    table.Cell().Element(BodyCell).Text(finding.Severity.ToTurkish()).SemiBold().FontColor(SeverityColor(finding.Severity));
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(finding.ModuleId, 8));
                    // The third cell is a nested column built by ComposeFindingBody, which lets
                    // one row hold a variable number of lines.
                    table.Cell().Element(BodyCell).Element(c => ComposeFindingBody(c, finding));
                }
            });
        });
    }

    /// <summary>
    /// Builds the detail cell for one finding: title, a meta line, then optional description, path,
    /// hash, signature and raw text.
    /// </summary>
    private static void ComposeFindingBody(IContainer container, Finding finding)
    {
        // A missing Evidence is replaced with an empty instance, so the property checks below need
        // no null guards and just skip blank fields.
        var evidence = finding.Evidence ?? new Evidence();

        container.Column(column =>
        {
            column.Spacing(1.5f);

            column.Item().Text(ReportData.Clean(finding.Title, 300)).FontSize(8.5f).SemiBold();

            // The meta line always has the category (or "-") and the weight. The signature ID and
            // client are appended only when present, then the whole line is capped at 300.
            string meta = Dash(finding.Category) + "  ·  ağırlık " + ReportData.FormatWeight(finding.Weight);
            if (!string.IsNullOrWhiteSpace(finding.SignatureId))
            {
                meta += "  ·  imza " + finding.SignatureId;
            }
            if (!string.IsNullOrWhiteSpace(finding.Client))
            {
                meta += "  ·  istemci " + finding.Client;
            }
            column.Item().Text(ReportData.Clean(meta, 300)).FontSize(7f).FontColor(Colors.Grey.Darken1);

            if (!string.IsNullOrWhiteSpace(finding.Description))
            {
                column.Item().Text(ReportData.Clean(finding.Description, 900, singleLine: false));
            }
            if (!string.IsNullOrWhiteSpace(evidence.Path))
            {
                column.Item().Element(c => LabeledMono(c, "Dosya yolu: ", ReportData.Clean(evidence.Path, 700)));
            }
            if (!string.IsNullOrWhiteSpace(evidence.Sha256))
            {
                column.Item().Element(c => LabeledMono(c, "SHA-256: ", ReportData.Clean(evidence.Sha256, 80)));
            }
            // The signature line appears when either the status or the signer is set. If only the
            // signer is known, the status shows as "-".
            if (!string.IsNullOrWhiteSpace(evidence.SignatureStatus) || !string.IsNullOrWhiteSpace(evidence.Signer))
            {
                column.Item().Text(text =>
                {
                    text.Span("İmza: ").SemiBold();
                    text.Span(ReportData.Clean(Dash(evidence.SignatureStatus), 160));
                    if (!string.IsNullOrWhiteSpace(evidence.Signer))
                    {
                        text.Span("   İmzalayan: ").SemiBold();
                        text.Span(ReportData.Clean(evidence.Signer, 160));
                    }
                });
            }

            // With an event time the line reads "event time … detection …"; without one, only the
            // detection time is shown. A PID is added after either form when the evidence has one.
            string when = finding.EventTime.HasValue
                ? "Olay zamanı: " + ReportData.FormatTime(finding.EventTime) + "   Tespit: " + ReportData.FormatTime(finding.Timestamp)
                : "Tespit: " + ReportData.FormatTime(finding.Timestamp);
            if (evidence.Pid.HasValue)
            {
                when += "   PID: " + evidence.Pid.Value.ToString(CultureInfo.InvariantCulture);
            }
            column.Item().Text(when).FontSize(7f).FontColor(Colors.Grey.Darken1);

            // Raw evidence goes in a shaded monospace box, keeps its line breaks and is capped at
            // MaxRawLength.
            if (!string.IsNullOrWhiteSpace(evidence.Raw))
            {
                column.Item().PaddingTop(1).Background(Colors.Grey.Lighten4).Padding(3)
                    .Text(ReportData.Clean(evidence.Raw, MaxRawLength, singleLine: false))
                    .FontFamily(MonoFont, MonoFontFallback).FontSize(6.5f).FontColor(Colors.Grey.Darken3);
            }
        });
    }

    /// <summary>
    /// Findings taken out of the score, listed with the path and the reason for suppression; this
    /// section is only added when the list is non-empty.
    /// </summary>
    private static void ComposeSuppressed(IContainer container, ReportData data)
    {
        container.Column(column =>
        {
            column.Item().Element(c => SectionTitle(c, $"Meşru / whitelist — skordan düşülen ({data.Suppressed.Count})"));
            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(44);
                    columns.ConstantColumn(30);
                    columns.RelativeColumn(3);
                    columns.RelativeColumn(4);
                    columns.RelativeColumn(2);
                });

                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("Önem").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Modül").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Bulgu").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Dosya yolu").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Neden").SemiBold();
                });

                foreach (var finding in data.Suppressed)
                {
                    table.Cell().Element(BodyCell).Text(finding.Severity.ToTurkish()).FontColor(Colors.Grey.Darken1);
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(finding.ModuleId, 8));
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(finding.Title, 240));
                    // Evidence may be null here, so the null-conditional gives null and Dash turns
                    // it into "-"; the path uses the small monospace font.
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(Dash(finding.Evidence?.Path), 500)).FontFamily(MonoFont, MonoFontFallback).FontSize(6.5f);
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(Dash(finding.SuppressReason), 160)).FontSize(7f);
                }
            });
        });
    }

    /// <summary>
    /// Operational notes that do not count toward the score: module, title and detail, all in
    /// smaller fonts.
    /// </summary>
    private static void ComposeDiagnostics(IContainer container, ReportData data)
    {
        container.Column(column =>
        {
            column.Item().Element(c => SectionTitle(c, $"Operasyonel notlar — skorlanmaz ({data.Diagnostics.Count})"));
            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(30);
                    columns.RelativeColumn(2);
                    columns.RelativeColumn(5);
                });

                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("Modül").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Not").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Detay").SemiBold();
                });

                foreach (var finding in data.Diagnostics)
                {
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(finding.ModuleId, 8));
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(finding.Title, 160)).FontSize(7.5f);
                    table.Cell().Element(BodyCell).Text(ReportData.Clean(finding.Description, 320)).FontSize(7f).FontColor(Colors.Grey.Darken2);
                }
            });
        });
    }

    /// <summary>
    /// File change and delete records in a capped table with a summary line and optional notes.
    /// </summary>
    private static void ComposeFileActivity(IContainer container, ReportData data)
    {
        var activity = data.FileActivity;

        container.Column(column =>
        {
            column.Item().Element(c => SectionTitle(c, "Dosya Hareketleri (değişen / silinen dosyalar)"));

            // A null FileActivity means there is no activity data at all, so a message replaces
            // the whole section. An empty but non-null list is handled further down.
            if (activity == null)
            {
                column.Item().PaddingTop(4).Text("Veri yok: M9 çalışmadı ya da kayıt bulunamadı.").FontColor(Colors.Grey.Darken1);
                return;
            }

            // The suspicious count is taken over all items, not just the rows printed, so it can
            // be larger than what the table shows.
            int suspiciousCount = data.FileActivityItems.Count(i => i.Suspicious);
            // Keeps the list order from ReportData and cuts it at MaxFileActivityRows; with 450
            // items, rows holds the first 300.
            var rows = data.FileActivityItems.Take(MaxFileActivityRows).ToList();

            // WindowHours uses the "0.#" format, so 24 prints as "24" and 24.5 as "24.5". The
            // truncation marker comes from the activity data, not from the row cap here.
            column.Item().PaddingTop(3).Text(
                    $"Toplam {activity.Total} kayıt · raporda saklanan {activity.Shown} · şüpheli {suspiciousCount} · " +
                    $"pencere {activity.WindowHours.ToString("0.#", CultureInfo.InvariantCulture)} saat" +
                    (activity.Truncated ? " · liste kırpıldı" : ""))
                .FontSize(7.5f);

            if (!string.IsNullOrWhiteSpace(activity.Note))
            {
                column.Item().Text(ReportData.Clean(activity.Note, 900, singleLine: false)).FontSize(7f).FontColor(Colors.Grey.Darken2);
            }
            // This note is added only when the PDF cut the list. In the 450-item example it says
            // that only the first 300 rows are shown.
            if (data.FileActivityItems.Count > rows.Count)
            {
                column.Item().Text($"Bu PDF'te ilk {rows.Count} satır (önce şüpheliler) yer alır; tam liste JSON / ZIP raporundadır.")
                    .FontSize(7f).FontColor(Colors.Grey.Darken2);
            }

            // Reached when FileActivity exists but has no items; the summary line above is still
            // printed.
            if (rows.Count == 0)
            {
                column.Item().PaddingTop(4).Text("Kayıt yok.").FontColor(Colors.Grey.Darken1);
                return;
            }

            column.Item().PaddingTop(3).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(74);
                    columns.ConstantColumn(70);
                    columns.RelativeColumn(6);
                    columns.ConstantColumn(40);
                    columns.RelativeColumn(2);
                });

                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("Zaman").SemiBold();
                    header.Cell().Element(HeaderCell).Text("İşlem").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Dosya yolu").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Kaynak").SemiBold();
                    header.Cell().Element(HeaderCell).Text("Detay").SemiBold();
                });

                foreach (var record in rows)
                {
                    // Cell is a local function created inside the loop, so each row's cells use
                    // that row's own suspicious flag to get the light red background.
                    bool suspicious = record.Suspicious;
                    IContainer Cell(IContainer c) => suspicious
                        ? c.Background(Colors.Red.Lighten5).Element(BodyCell)
                        : c.Element(BodyCell);

                    // A null detail becomes empty. A signature ID is then put in front in
                    // brackets, so detail "x" with ID "S1" becomes "[S1] x".
                    string detail = record.Detail ?? "";
                    if (!string.IsNullOrWhiteSpace(record.SignatureId))
                    {
                        detail = "[" + record.SignatureId + "] " + detail;
                    }

                    table.Cell().Element(Cell).Text(ReportData.FormatTime(record.Time)).FontSize(6.5f);
                    table.Cell().Element(Cell).Text(ReportData.ActionText(record.Action)).FontSize(7f).FontColor(ActionColor(record.Action));
                    // Falls back to the record's Name when it has no path.
                    table.Cell().Element(Cell).Text(ReportData.Clean(string.IsNullOrWhiteSpace(record.Path) ? record.Name : record.Path, 500)).FontFamily(MonoFont, MonoFontFallback).FontSize(6.5f);
                    table.Cell().Element(Cell).Text(ReportData.Clean(record.Source, 16)).FontSize(6.5f);
                    table.Cell().Element(Cell).Text(ReportData.Clean(detail, 200)).FontSize(6.5f).FontColor(Colors.Grey.Darken2);
                }
            });
        });
    }

    /// <summary>
    /// The two PaddingBottom calls put 2 pt above and 2 pt below the rule, so the title does not
    /// touch the line or the content under it.
    /// </summary>
    private static void SectionTitle(IContainer container, string title)
    {
        container.PaddingBottom(2).BorderBottom(0.75f).BorderColor(Colors.Grey.Medium).PaddingBottom(2).Text(title)
            .FontSize(10).SemiBold();
    }

    /// <summary>
    /// One text line with a semibold label followed by a monospace value; used for the path and
    /// SHA-256 lines of a finding.
    /// </summary>
    private static void LabeledMono(IContainer container, string label, string value)
    {
        container.Text(text =>
        {
            text.Span(label).SemiBold();
            text.Span(value).FontFamily(MonoFont, MonoFontFallback).FontSize(7f);
        });
    }

    /// <summary>
    /// Cell styles are passed to Element(...) as method groups. Each returns the styled container
    /// so the caller can keep chaining text onto it.
    /// </summary>
    private static IContainer MetaCell(IContainer container)
    {
        return container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(2);
    }

    private static IContainer HeaderCell(IContainer container)
    {
        return container.Background(Colors.Grey.Lighten3).BorderBottom(0.75f).BorderColor(Colors.Grey.Medium).PaddingVertical(3).PaddingHorizontal(4);
    }

    private static IContainer BodyCell(IContainer container)
    {
        return container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(2.5f).PaddingHorizontal(4);
    }

    /// <summary>
    /// Blank or whitespace-only values become "-"; any other value is returned trimmed.
    /// </summary>
    private static string Dash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// Any verdict without its own arm, including values added to Verdict later, falls to dark red
    /// with white text.
    /// </summary>
    private static (Color Background, Color Foreground) VerdictColors(Verdict verdict)
    {
        return verdict switch
        {
            Verdict.Clean => (Colors.Green.Darken2, Colors.White),
            Verdict.Suspicious => (Colors.Yellow.Darken1, Colors.Black),
            Verdict.Dirty => (Colors.Orange.Darken3, Colors.White),
            _ => (Colors.Red.Darken3, Colors.White)
        };
    }

    /// <summary>
    /// Severities without a mapping are drawn in grey.
    /// </summary>
    private static Color SeverityColor(Severity severity)
    {
        return severity switch
        {
            Severity.Critical => Colors.Red.Darken4,
            Severity.High => Colors.Red.Darken1,
            Severity.Medium => Colors.Orange.Darken3,
            Severity.Low => Colors.Blue.Darken2,
            _ => Colors.Grey.Darken1
        };
    }

    private static Color StatusColor(ModuleRunStatus status)
    {
        return status switch
        {
            ModuleRunStatus.Completed => Colors.Green.Darken3,
            ModuleRunStatus.Failed => Colors.Red.Darken2,
            ModuleRunStatus.TimedOut => Colors.Orange.Darken3,
            ModuleRunStatus.Cancelled => Colors.Grey.Darken1,
            _ => Colors.Grey.Darken3
        };
    }

    /// <summary>
    /// Matches the action string exactly and case-sensitively; any other spelling, such as
    /// "deleted", gets the default dark grey.
    /// </summary>
    private static Color ActionColor(string action)
    {
        return action switch
        {
            "Deleted" => Colors.Red.Darken2,
            "Renamed" => Colors.Orange.Darken3,
            "Modified" => Colors.Blue.Darken2,
            "Created" => Colors.Green.Darken3,
            _ => Colors.Grey.Darken3
        };
    }
}
