using System.IO.Compression;
using System.Text;
using McScanner.Core;
using McScanner.Core.Reporting;
using McScanner.Signatures;
using UglyToad.PdfPig;

namespace McScanner.Tests;

public class ReportTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 20, 0, 0, TimeSpan.Zero);

    /// <summary>A finished scan: findings cycle through the five levels, every other file row is suspicious,
    /// plus one whitelisted finding and one diagnostic note.</summary>
    private static ScanResult Scan(int findings, int fileRows)
    {
        var levels = new[] { Severity.Low, Severity.Critical, Severity.Info, Severity.High, Severity.Medium };
        var result = new ScanResult
        {
            PlayerName = "Şükrü_İğdır", StartedAt = Start, FinishedAt = Start.AddSeconds(42), ScannerVersion = "1.0",
            Score = new ScoreResult { Score = 73, Verdict = Verdict.Dirty, VerdictLabel = "Kirli" },
            Modules = { new ModuleRunInfo { Id = "M1", Name = "Süreç taraması", Category = "Süreç", Status = ModuleRunStatus.Completed } },
            Findings = Enumerable.Range(0, findings).Select(i => new Finding
            {
                ModuleId = "M1", Severity = levels[i % 5], Title = $"Bulgu {i}, şüpheli istemci", Category = "Süreç",
                Description = "Açıklama metni " + new string('x', i % 7 * 40),
                Evidence = new Evidence { Path = $@"C:\Users\oyuncu\AppData\Roaming\.minecraft\mods\hile{i}.jar", Sha256 = new string('a', 64) },
            }).ToList(),
            FileActivity = new FileActivitySummary
            {
                Total = fileRows, Shown = fileRows, WindowHours = 24,
                Items = Enumerable.Range(0, fileRows).Select(i => new FileActivityRecord
                {
                    Time = Start.AddMinutes(-i), Path = $@"C:\Users\oyuncu\Downloads\dosya{i}.jar", Name = $"dosya{i}.jar",
                    Action = "Deleted", Source = "USN", Suspicious = i % 2 == 0,
                }).ToList(),
            },
        };
        result.Findings.Add(new Finding { ModuleId = "M2", Severity = Severity.High, Title = "OBS kancası", Suppressed = true, SuppressReason = "whitelist" });
        result.Findings.Add(new Finding { ModuleId = "M3", Title = "Modül hatası", Description = "erişim reddedildi", IsDiagnostic = true });
        return result;
    }

    [Fact]
    public void Text_GroupsBySeverityInOrder_ShowsOptionalSectionsOnlyWithRows_AndCutsFileActivity()
    {
        string text = ReportExporter.ToText(Scan(10, 40));

        var groups = ReportData.SeverityOrder.Select(s => text.IndexOf($"--- {ReportData.SeverityUpper(s)} (2) ---", StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, groups);
        Assert.Equal(groups.Order(), groups);
        Assert.Contains("MEŞRU / WHITELIST — skordan düşülen (1)", text);
        Assert.Contains("OPERASYONEL NOTLAR — skorlanmaz (1)", text);
        Assert.Equal(15, text.Split('\n').Count(l => l.StartsWith("  - ") && l.Contains(@"\Downloads\")));
        Assert.Contains("... ve 5 şüpheli kayıt daha", text);

        string empty = ReportExporter.ToText(new ScanResult());
        Assert.DoesNotContain("MEŞRU", empty);
        Assert.DoesNotContain("OPERASYONEL", empty);
        Assert.Contains("Skorlanan bulgu yok.", empty);
        Assert.Contains("DOSYA HAREKETLERİ: veri yok", empty);
    }

    [Fact]
    public void Pdf_CarriesScoreVerdictAndTurkishTitles_OverSeveralPagesEachWithItsFooter()
    {
        var result = Scan(60, 40);
        using var pdf = PdfDocument.Open(ReportExporter.ToPdf(result));

        Assert.True(pdf.NumberOfPages > 1);
        var pages = pdf.GetPages().Select(p => p.Text).ToList();
        Assert.Contains("73 / 100", pages[0]);
        Assert.Contains(ReportData.From(result).VerdictLabelUpper, pages[0]);
        Assert.Contains("Önem dağılımı", pages[0]);
        Assert.Contains("Şükrü_İğdır", pages[0]);
        Assert.Contains("Dosya Hareketleri (değişen / silinen dosyalar)", string.Concat(pages));
        Assert.All(pages.Select((text, i) => (text, i)), p => Assert.Contains($"Sayfa {p.i + 1} / {pages.Count}", p.text));

        using var empty = PdfDocument.Open(ReportExporter.ToPdf(new ScanResult()));
        string emptyText = string.Concat(empty.GetPages().Select(p => p.Text));
        Assert.Contains("Modül bilgisi yok.", emptyText);
        Assert.Contains("Skorlanan bulgu yok.", emptyText);
    }

    [Fact]
    public void EvidenceZip_HoldsJsonReportsAndFullListsAsCsv()
    {
        var result = Scan(30, 40);
        var entries = Unzip(ReportExporter.ToEvidenceZip(result));

        Assert.Equal(new[] { "tarama.json", "rapor.txt", "rapor.pdf", "bulgular.csv", "dosya-hareketleri.csv" }, entries.Keys);
        Assert.Equal(result.Id, ScanJson.Deserialize(Encoding.UTF8.GetString(entries["tarama.json"]))!.Id);
        Assert.Contains("... ve 5 şüpheli kayıt daha", Encoding.UTF8.GetString(entries["rapor.txt"]));
        Assert.Equal("%PDF", Encoding.ASCII.GetString(entries["rapor.pdf"], 0, 4));

        var findings = Lines(entries["bulgular.csv"]);
        Assert.Equal(1 + 32, findings.Length);
        Assert.StartsWith("Modül,Önem,Durum,Başlık", findings[0]);
        Assert.Contains(findings, l => l.StartsWith("M1,Kritik,Skorlanan,\"Bulgu 1, şüpheli istemci\","));
        Assert.Contains(findings, l => l.StartsWith("M2,Yüksek,Meşru / whitelist,OBS kancası,") && l.EndsWith(",whitelist"));
        var files = Lines(entries["dosya-hareketleri.csv"]);
        Assert.Equal(1 + 40, files.Length);
        Assert.Equal(20, files.Count(l => l.Contains(",Hayır,")));

        var empty = Unzip(ReportExporter.ToEvidenceZip(new ScanResult()));
        Assert.Single(Lines(empty["bulgular.csv"]));
        Assert.Single(Lines(empty["dosya-hareketleri.csv"]));
        Assert.NotNull(ScanJson.Deserialize(Encoding.UTF8.GetString(empty["tarama.json"])));
    }

    private static Dictionary<string, byte[]> Unzip(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes));
        return zip.Entries.ToDictionary(e => e.FullName, e =>
        {
            using var copy = new MemoryStream();
            e.Open().CopyTo(copy);
            return copy.ToArray();
        });
    }

    private static string[] Lines(byte[] csv) => Encoding.UTF8.GetString(csv).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
}
