using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using McScanner.Signatures;

namespace McScanner.Core.Reporting;

/// <summary>
/// Delil paketi ZIP'i: tarama JSON'u, metin ve PDF raporu, raporların kırptığı listelerin tamamı (tüm bulgular ve
/// tüm dosya hareketleri) CSV olarak. Taranan dosyaların kopyası konmaz; yalnızca özet, ad ve zamanlar.
/// </summary>
internal static class EvidencePackager
{
    private static readonly Encoding Utf8Bom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    public static byte[] Build(ScanResult result)
    {
        var data = ReportData.From(result);
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "tarama.json", Encoding.UTF8.GetBytes(ReportExporter.ToJson(result)));
            Add(zip, "rapor.txt", Encoding.UTF8.GetBytes(ReportExporter.ToText(result)));
            Add(zip, "rapor.pdf", ReportExporter.ToPdf(result));
            Add(zip, "bulgular.csv", Csv(
                new[] { "Modül", "Önem", "Durum", "Başlık", "Kategori", "Ağırlık", "Açıklama", "Dosya yolu", "SHA-256",
                    "İmza durumu", "İmzalayan", "İmza ID", "İstemci", "PID", "Olay zamanı", "Tespit zamanı", "Dışlama nedeni" },
                data.All.Select(f => new[]
                {
                    f.ModuleId, f.Severity.ToTurkish(),
                    f.IsDiagnostic ? "Operasyonel not" : f.Suppressed ? "Meşru / whitelist" : "Skorlanan",
                    f.Title, f.Category, ReportData.FormatWeight(f.Weight), f.Description, f.Evidence?.Path, f.Evidence?.Sha256,
                    f.Evidence?.SignatureStatus, f.Evidence?.Signer, f.SignatureId, f.Client,
                    f.Evidence?.Pid?.ToString(CultureInfo.InvariantCulture),
                    ReportData.FormatIso(f.EventTime), ReportData.FormatIso(f.Timestamp), f.SuppressReason
                })));
            Add(zip, "dosya-hareketleri.csv", Csv(
                new[] { "Zaman", "İşlem", "Dosya yolu", "Ad", "Uzantı", "Boyut", "Kaynak", "Şüpheli", "İmza ID", "Detay" },
                data.FileActivityItems.Select(r => new[]
                {
                    ReportData.FormatIso(r.Time), ReportData.ActionText(r.Action), r.Path, r.Name, r.Extension,
                    r.Size?.ToString(CultureInfo.InvariantCulture), r.Source, r.Suspicious ? "Evet" : "Hayır",
                    r.SignatureId, r.Detail
                })));
        }

        return buffer.ToArray();
    }

    private static void Add(ZipArchive zip, string name, byte[] content)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(content);
    }

    /// <summary>RFC 4180 CSV (virgül, CRLF), Excel'in Türkçe harfleri doğru okuması için BOM'lu UTF-8.</summary>
    private static byte[] Csv(string[] header, IEnumerable<string?[]> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows.Prepend(header))
        {
            sb.Append(string.Join(",", row.Select(Field))).Append("\r\n");
        }

        return Utf8Bom.GetPreamble().Concat(Utf8Bom.GetBytes(sb.ToString())).ToArray();
    }

    private static string Field(string? value)
    {
        string text = ReportData.Clean(value);
        return text.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
