using System.Text.Json;
using System.Text.Json.Serialization;

namespace McScanner.Core;

/// <summary>One step of the self-test: its status, row count, detail text and sample rows.</summary>
public sealed class SelfTestStep
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public long Rows { get; set; }
    public string Detail { get; set; } = "";
    public List<string> Samples { get; set; } = new();
    public long DurationMs { get; set; }               // per-substep duration
}

/// <summary>Self-test report: machine, elevation, version and the results of each step.</summary>
public sealed class SelfTestReport
{
    /// <summary>
    /// Builds fresh options on every call. Camel-case names make the JSON keys start lower-case,
    /// e.g. "durationMs" and "steps".
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Keep non-ASCII characters as-is (not \uXXXX).
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    });

    /// <summary>
    /// These defaults are taken when the report object is created, not when it is serialized.
    /// </summary>
    public DateTimeOffset Time { get; set; } = DateTimeOffset.Now;
    public string Machine { get; set; } = Environment.MachineName;
    public bool Elevated { get; set; }
    /// <summary>
    /// Taken from ScanEngine.Version when the report is created.
    /// </summary>
    public string Version { get; set; } = ScanEngine.Version;
    public List<SelfTestStep> Steps { get; set; } = new();
}
