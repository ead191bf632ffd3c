using System.Text.Json;
using McScanner.Core.Analysis;

namespace McScanner.Signatures;

/// <summary>
/// İmza veritabanı. Ad, yol ve komut satırları büyük/küçük harf duyarsız alt dize olarak,
/// karmalar büyük/küçük harf duyarsız tam eşitlikle, sınıf yolları <c>/</c> ile ayrılmış önek olarak eşlenir.
/// Boş ya da null metin hiçbir şeyle eşleşmez.
/// </summary>
public sealed class SignatureDatabase
{
    public const string ResourceName = "signatures.json";

    private readonly SignatureEntry[] _entries;
    private readonly Lazy<CompiledSignature[]> _compiled;

    public SignatureDatabase(IEnumerable<SignatureEntry> entries)
    {
        _entries = entries.Where(e => !string.IsNullOrEmpty(e.Match)).ToArray();
        _compiled = new(() => _entries.Select(e => new CompiledSignature(e)).ToArray());
    }

    public static SignatureDatabase Empty { get; } = new(Array.Empty<SignatureEntry>());

    public int Count => _entries.Length;

    /// <summary>Çekirdekle gelen imza dosyasını (gömülü <see cref="ResourceName"/>) okur.</summary>
    public static SignatureDatabase LoadDefault()
    {
        using var stream = typeof(SignatureDatabase).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Gömülü imza dosyası bulunamadı: " + ResourceName);
        return new(JsonSerializer.Deserialize<List<SignatureEntry>>(stream, McScanner.Core.ScanJson.Options) ?? new());
    }

    /// <summary>Bir türün metinle eşleşen tüm girdileri.</summary>
    public IEnumerable<SignatureEntry> Match(SignatureType type, string? text) => MatchAny(text, type);

    /// <summary>Verilen türlerden metinle eşleşen tüm girdiler.</summary>
    public IEnumerable<SignatureEntry> MatchAny(string? text, params SignatureType[] types)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<SignatureEntry>();
        return _entries.Where(e => types.Contains(e.Type) && !e.IsHash && e.Type != SignatureType.ClassPath
                                   && text.Contains(e.Match, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>En güçlü eşleşme: önce önem, sonra en uzun (en belirgin) desen.</summary>
    public SignatureEntry? BestMatch(string? text, params SignatureType[] types) =>
        MatchAny(text, types).OrderByDescending(e => e.Severity).ThenByDescending(e => e.Match.Length).FirstOrDefault();

    public SignatureEntry? MatchHash(string? sha256)
    {
        if (string.IsNullOrEmpty(sha256)) return null;
        return _entries.FirstOrDefault(e => e.IsHash && string.Equals(e.Match, sha256, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sınıf yolu imzalarını satırlarda arar (jar girdileri ya da log satırları). Önek bir yol
    /// bölümünün başında durmalıdır; <see cref="LegitMods.IsBenignClassPath"/> satırları sayılmaz.
    /// İmza başına tek isabet: kaç satırda geçtiği ve ilk satır. <paramref name="alternate"/> bir satırın
    /// ikinci biçimini verir; iki biçimde de eşleşen satır bir kez sayılır.
    /// </summary>
    public IEnumerable<ClassPathHit> MatchClassPaths(IEnumerable<string> lines, Func<string, string>? alternate = null)
    {
        var patterns = _entries.Where(e => e.Type == SignatureType.ClassPath).ToArray();
        if (patterns.Length == 0) return Array.Empty<ClassPathHit>();
        var counts = new int[patterns.Length];
        var samples = new string?[patterns.Length];
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line)) continue;
            var other = alternate?.Invoke(line);
            for (int i = 0; i < patterns.Length; i++)
            {
                var matched = ContainsPrefix(line, patterns[i].Match) ? line
                    : other is not null && ContainsPrefix(other, patterns[i].Match) ? other : null;
                if (matched is null) continue;
                counts[i]++;
                samples[i] ??= matched;
            }
        }
        return patterns.Select((p, i) => (p, i)).Where(x => counts[x.i] > 0)
            .Select(x => new ClassPathHit(x.p, counts[x.i], samples[x.i]!)).ToList();
    }

    private static bool ContainsPrefix(string line, string prefix)
    {
        for (int at = line.IndexOf(prefix, StringComparison.Ordinal); at >= 0; at = line.IndexOf(prefix, at + 1, StringComparison.Ordinal))
        {
            var before = at == 0 ? ' ' : line[at - 1];
            if (char.IsLetterOrDigit(before) || before is '_' or '$' or '.') continue;
            if (!LegitMods.IsBenignClassPath(line[at..])) return true;
        }
        return false;
    }

    /// <summary>Bir türün bayt taraması için derlenmiş girdileri (bir kez derlenir).</summary>
    public IEnumerable<CompiledSignature> OfType(SignatureType type) => _compiled.Value.Where(c => c.Entry.Type == type);
}
