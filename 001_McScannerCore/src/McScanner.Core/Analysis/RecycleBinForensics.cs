using System.Text.RegularExpressions;

namespace McScanner.Core.Analysis;

/// <summary>Saf geri dönüşüm kutusu adli analizi; OS erişimi taşıyıcıya bırakılır.</summary>
public static class RecycleBinForensics
{
    // Gerçek bir çöp kutusu kaydı: $I/$R + 6 karakterlik büyük harf/rakam kimliği,
    // ardından isteğe bağlı olarak özgün dosyanın uzantısı.
    private static readonly Regex BinName = new(@"^\$[IR][A-Z0-9]{6}(\.[^\\/]*)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The pattern is case-sensitive, so a lowercase identifier like "$iabc123" is not treated as a
    /// bin item.
    /// </summary>
    public static bool IsBinItemName(string? name)
        => !string.IsNullOrEmpty(name) && BinName.IsMatch(name);

    // "$I<ad>" meta dosyasıdır; içinde asıl silinen dosyanın yolu ve silinme zamanı vardır.
    public static bool IsMetadataName(string? name)
        => IsBinItemName(name) && char.ToUpperInvariant(name![1]) == 'I';

    /// <summary>İlişkilendirme: $I ve $R aynı dosyanın iki yarısıdır; adlarının geri kalanı aynıdır.</summary>
    public static string PairKey(string name)
        => IsBinItemName(name) ? name[2..].ToUpperInvariant() : name.ToUpperInvariant();

    /// <summary>
    /// Silinme kayıtlarını zamana göre sıralar; aralarındaki boşluk <paramref name="gap"/>
    /// değerini aşmayan ardışık kayıtları tek bir temizlik kümesinde toplar. Her kümede
    /// $I/$R çifti tek öğe sayılır; listelenen adlar $I meta dosyalarıdır, yoksa tüm adlar.
    /// </summary>
    public static List<RecycleBinPurge> GroupPurges(IEnumerable<(DateTimeOffset Time, string Name)> deletions, TimeSpan gap)
    {
        // Non-bin names are dropped before sorting. OrderBy is stable, so entries with equal times
        // keep their input order.
        var ordered = deletions.Where(d => IsBinItemName(d.Name)).OrderBy(d => d.Time).ToList();
        var result = new List<RecycleBinPurge>();
        var current = new List<(DateTimeOffset Time, string Name)>();
        void Flush()
        {
            if (current.Count == 0) return;
            // Items counts distinct pair keys, so "$IABC123.txt" and "$RABC123.txt" count as one.
            var keys = current.Select(d => PairKey(d.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var meta = current.Where(d => IsMetadataName(d.Name)).Select(d => d.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (meta.Count == 0) meta = current.Select(d => d.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            result.Add(new RecycleBinPurge(current[0].Time, current[^1].Time, keys.Count, meta));
            current.Clear();
        }
        foreach (var d in ordered)
        {
            // The gap is measured from the latest entry in the cluster, so a chain can span longer
            // than the gap. With a 5 s gap, times 0, 4 and 8 form one purge covering 0–8.
            if (current.Count > 0 && d.Time - current[^1].Time > gap) Flush();
            current.Add(d);
        }
        // Emits the last cluster. Empty input yields an empty list.
        Flush();
        return result;
    }
}

/// <summary>Tek bir geri dönüşüm kutusu temizliği: zaman aralığı, öğe sayısı ve ilgili kayıt adları.</summary>
public sealed record RecycleBinPurge(DateTimeOffset Start, DateTimeOffset End, int Items, IReadOnlyList<string> BinNames);
