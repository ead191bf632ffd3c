using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace McScanner.Core;

/// <summary>
/// Single shared JSON wiring for the portable artifact: camelCase, enums by NAME,
/// case-insensitive property names, UTF-8 without escaping non-ASCII player/path data.
/// </summary>
public static class ScanJson
{
    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = indented,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Used for compact output and for all reading. Enum names and case-insensitive names let
    /// compact and indented files read back the same way.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create(false);

    /// <summary>Compact JSON, or human-readable when <paramref name="indented"/> is set.</summary>
    public static string Serialize(ScanResult result, bool indented = false) =>
        JsonSerializer.Serialize(result, indented ? IndentedOptions : Options);

    /// <summary>
    /// The literal JSON null gives null here; malformed text throws JsonException.
    /// </summary>
    public static ScanResult? Deserialize(string json) => JsonSerializer.Deserialize<ScanResult>(json, Options);

    private static readonly JsonSerializerOptions IndentedOptions = Create(true);
}
