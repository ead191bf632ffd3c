using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace McScanner.Core.Reporting;

/// <summary>
/// Tarama sonucunu JSON, metin, PDF ve delil paketi (ZIP) olarak dışarı aktaran tek noktalı sınıf.
/// </summary>
public static class ReportExporter
{
    /// <summary>Girintili JSON; tarama JSON'una <c>generator</c> alanı eklenir.</summary>
    public static string ToJson(ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The result goes through ScanJson first, so field names and converters match the plain
        // scan JSON. Setting "generator" overwrites any existing key of that name.
        JsonObject document = JsonNode.Parse(ScanJson.Serialize(result))!.AsObject();
        document["generator"] = ReportData.Attribution;
        return document.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = ScanJson.Options.Encoder
        });
    }

    /// <summary>İnsan okunur metin raporu.</summary>
    public static string ToText(ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return TextReportBuilder.Build(result);
    }

    /// <summary>PDF raporu.</summary>
    public static byte[] ToPdf(ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return PdfReportBuilder.Build(result);
    }

    /// <summary>Delil paketi ZIP'i.</summary>
    public static byte[] ToEvidenceZip(ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return EvidencePackager.Build(result);
    }
}
