using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// Opens a jar as a ZIP and reports what the M5 module judges: mod ids, manifest main/agent class,
/// class-name obfuscation, native entries, the native-method census and signature class-path hits,
/// also for the jars nested in it. A file that is not a ZIP yields <see cref="JarReport.IsZip"/> false.
/// </summary>
public static class JarInspector
{
    private const long MaxClassBytes = 4L * 1024 * 1024;
    private const long MaxNestedJarBytes = 64L * 1024 * 1024;

    private static readonly string[] NativeExtensions = { ".dll", ".so", ".dylib", ".jnilib", ".exe" };
    private static readonly Regex TomlModId = new(@"^\s*modId\s*=\s*[""']([^""']+)[""']", RegexOptions.Multiline);
    private static readonly JsonDocumentOptions LenientJson = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    public static Task<JarReport> InspectFileAsync(string path, SignatureDatabase signatures, CancellationToken ct) =>
        Task.Run(() =>
        {
            var report = new JarReport { Name = Path.GetFileName(path) };
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            ZipArchive zip;
            try { zip = new ZipArchive(stream, ZipArchiveMode.Read); }
            catch (InvalidDataException) { return report; }
            using (zip) Inspect(zip, report, signatures, ct);
            return report;
        }, ct);

    private static void Inspect(ZipArchive zip, JarReport report, SignatureDatabase signatures, CancellationToken ct)
    {
        report.IsZip = true;
        int classes = 0, shortNames = 0, censusClasses = 0, methods = 0, natives = 0;
        var packages = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var name = entry.FullName;
            if (name.Split('/').Any(s => s.StartsWith("jnic", StringComparison.OrdinalIgnoreCase))) report.JnicMarker = true;

            if (name.EndsWith(".class", StringComparison.OrdinalIgnoreCase))
            {
                classes++;
                int slash = name.LastIndexOf('/');
                var simple = name[(slash + 1)..^".class".Length].Split('$')[0];
                if (simple.Length is > 0 and <= 2) shortNames++;
                var package = slash < 0 ? "(kök)" : name[..slash];
                packages[package] = packages.GetValueOrDefault(package) + 1;
                if (entry.Length <= MaxClassBytes && GameIntegrityAnalyzer.CountMethods(Read(entry)) is { } count)
                {
                    censusClasses++;
                    methods += count.total;
                    natives += count.native;
                }
            }
            else if (NativeExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                report.NativeEntries.Add(name);
            else if (name.Equals("META-INF/MANIFEST.MF", StringComparison.OrdinalIgnoreCase))
                ReadManifest(ReadText(entry), report);
            else if (name.Equals("fabric.mod.json", StringComparison.OrdinalIgnoreCase))
                AddJsonIds(ReadText(entry), "id", report);
            else if (name.Equals("mcmod.info", StringComparison.OrdinalIgnoreCase))
                AddJsonIds(ReadText(entry), "modid", report);
            else if (name.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) && name.EndsWith("mods.toml", StringComparison.OrdinalIgnoreCase))
                report.ModIds.AddRange(TomlModId.Matches(ReadText(entry)).Select(m => m.Groups[1].Value));
            else if (name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && entry.Length <= MaxNestedJarBytes)
                InspectNested(entry, report, signatures);
        }

        report.ClassCount = classes;
        report.ObfuscationRatio = classes == 0 ? 0 : (double)shortNames / classes;
        report.Packages = packages.Keys;
        report.TopPackages = packages.OrderByDescending(p => p.Value).Take(5).Select(p => $"{p.Key} ({p.Value})").ToList();
        report.NativeCensus = censusClasses == 0 ? null : new NativeMethodCensus(censusClasses, methods, natives, methods == 0 ? 0 : (double)natives / methods);
        report.Hits.AddRange(signatures.MatchClassPaths(zip.Entries.Select(e => e.FullName)).Select(h => (h, report.Name)));
    }

    private static void InspectNested(ZipArchiveEntry entry, JarReport report, SignatureDatabase signatures)
    {
        try
        {
            using var nested = new ZipArchive(new MemoryStream(Read(entry)), ZipArchiveMode.Read);
            report.Hits.AddRange(signatures.MatchClassPaths(nested.Entries.Select(e => e.FullName)).Select(h => (h, entry.FullName)));
        }
        catch (InvalidDataException) { }   // gömülü dosya jar değil
    }

    private static void ReadManifest(string text, JarReport report)
    {
        // Satır devamı: boşlukla başlayan satır öncekine eklenir.
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? last = null;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.StartsWith(' ') && last is not null) { attributes[last] += line[1..]; continue; }
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            last = line[..colon].Trim();
            attributes[last] = line[(colon + 1)..].Trim();
        }
        report.MainClass = attributes.GetValueOrDefault("Main-Class");
        report.AgentClass = attributes.GetValueOrDefault("Premain-Class")
                            ?? attributes.GetValueOrDefault("Agent-Class")
                            ?? attributes.GetValueOrDefault("Launcher-Agent-Class");
    }

    /// <summary>fabric.mod.json is one object; mcmod.info is an array or <c>{"modList": [...]}</c>.</summary>
    private static void AddJsonIds(string json, string key, JarReport report)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, LenientJson);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("modList", out var list)) root = list;
            var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement> { root };
            foreach (var item in items)
            {
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(key, out var id) && id.ValueKind == JsonValueKind.String)
                    report.ModIds.Add(id.GetString()!);
            }
        }
        catch (JsonException) { }   // bozuk meta veri: mod kimliği yok sayılır
    }

    private static byte[] Read(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var buffer = new MemoryStream((int)Math.Min(entry.Length, int.MaxValue));
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static string ReadText(ZipArchiveEntry entry) => System.Text.Encoding.UTF8.GetString(Read(entry)).TrimStart('\uFEFF');
}

/// <summary>What <see cref="JarInspector"/> found in one jar.</summary>
public sealed class JarReport
{
    public bool IsZip { get; set; }
    /// <summary>The jar's file name; <see cref="AllHits"/> names its own hits with it.</summary>
    public string Name { get; set; } = "";
    public List<string> ModIds { get; } = new();
    public string? MainClass { get; set; }
    /// <summary>Premain-Class, Agent-Class or Launcher-Agent-Class of the manifest.</summary>
    public string? AgentClass { get; set; }
    public int ClassCount { get; set; }
    /// <summary>Share of classes with a one- or two-letter name.</summary>
    public double ObfuscationRatio { get; set; }
    /// <summary>The slash-separated packages that hold the jar's classes.</summary>
    public IReadOnlyCollection<string> Packages { get; set; } = Array.Empty<string>();
    /// <summary>The packages holding the most classes, as "a/b (n)".</summary>
    public IReadOnlyList<string> TopPackages { get; set; } = Array.Empty<string>();
    public List<string> NativeEntries { get; } = new();
    public NativeMethodCensus? NativeCensus { get; set; }
    public bool JnicMarker { get; set; }
    internal List<(ClassPathHit Hit, string JarName)> Hits { get; } = new();

    /// <summary>Class-path hits of the jar and of each jar nested in it, with the name of the jar each came from.</summary>
    public IEnumerable<(ClassPathHit Hit, string JarName)> AllHits() => Hits;
}
