using System.Text;
using System.Text.Json;

namespace McScanner.Core.Distribution;

/// <summary>
/// The stamp the panel writes into an executable it hands out: a small JSON trailer at the
/// very end of the file, behind <see cref="Marker"/>, e.g.
/// <c>…exe bytes…RENRETRA-STAMP{"server":"https://panel.example","allowLocal":false,"code":"ABC123"}</c>.
/// </summary>
public sealed record LaunchStamp(string? Server, bool AllowLocal, string? Code)
{
    public const string Marker = "RENRETRA-STAMP";

    /// <summary>Only the file's tail is read; a stamp is a few hundred bytes.</summary>
    private const int TailBytes = 8192;

    /// <summary>The stamp at the end of <paramref name="exePath"/>, or null when the file has none
    /// (or cannot be read).</summary>
    public static LaunchStamp? Read(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return null;
        try
        {
            byte[] tail;
            using (var file = File.OpenRead(exePath))
            {
                var length = (int)Math.Min(file.Length, TailBytes);
                file.Seek(-length, SeekOrigin.End);
                tail = new byte[length];
                file.ReadExactly(tail);
            }

            var at = tail.AsSpan().LastIndexOf(Encoding.ASCII.GetBytes(Marker));
            if (at < 0) return null;
            using var doc = JsonDocument.Parse(tail.AsMemory(at + Marker.Length));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            return new LaunchStamp(
                Text(root, "server"),
                root.TryGetProperty("allowLocal", out var l) && l.ValueKind == JsonValueKind.True,
                Text(root, "code"));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
