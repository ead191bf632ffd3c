namespace McScanner.Core.Analysis;

using McScanner.Signatures;

/// <summary>
/// A database's memory signatures compiled ONCE for byte scanning:
/// literals and their UTF-16LE twins ride a single Aho–Corasick automaton
/// pass; AOB signatures keep their own matcher.
/// </summary>
public sealed class MemoryPatternSet
{
    private MemoryPatternSet(
        SignatureEntry[] signatures,
        AhoCorasick automaton,
        int[] literalOwner,
        PatternEncoding[] literalEncoding,
        int[] literalLength,
        (int SignatureIndex, AobPattern Pattern)[] aobs)
    {
        Signatures = signatures;
        Automaton = automaton;
        LiteralOwner = literalOwner;
        LiteralEncoding = literalEncoding;
        LiteralLength = literalLength;
        Aobs = aobs;
        MaxAobLength = aobs.Length == 0 ? 0 : aobs.Max(a => a.Pattern.Length);
        // Counts both AOB and literal lengths, and a UTF-16 twin is twice its ASCII length: a
        // 12-byte AOB plus "abcdefgh" (8 ASCII, 16 wide) gives 16. An empty set gives 0.
        MaxPatternLength = Math.Max(MaxAobLength, literalLength.Length == 0 ? 0 : literalLength.Max());
    }

    public IReadOnlyList<SignatureEntry> Signatures { get; }
    public AhoCorasick Automaton { get; }
    internal int[] LiteralOwner { get; }
    internal PatternEncoding[] LiteralEncoding { get; }
    internal int[] LiteralLength { get; }
    public IReadOnlyList<(int SignatureIndex, AobPattern Pattern)> Aobs { get; }

    public int LiteralCount => LiteralOwner.Length;
    public int AobCount => Aobs.Count;
    public int MaxAobLength { get; }
    /// <summary>Longest pattern in bytes — the scanner's window-overlap basis.</summary>
    public int MaxPatternLength { get; }
    public bool IsEmpty => Signatures.Count == 0;

    public static MemoryPatternSet FromSignatures(IEnumerable<CompiledSignature> signatures)
    {
        ArgumentNullException.ThrowIfNull(signatures);
        var entries = new List<SignatureEntry>();
        var patterns = new List<byte[]>();
        var owners = new List<int>();
        var encodings = new List<PatternEncoding>();
        var aobs = new List<(int, AobPattern)>();
        foreach (var c in signatures)
        {
            // FromSignatures accepts any sequence, so non-memory entries are skipped here.
            if (c.Entry.Type != SignatureType.Memory) continue;
            if (c.Aob is not null)
            {
                // AOB shapes stay on their own matcher: the automaton has no
                // notion of wildcard bytes.
                aobs.Add((entries.Count, c.Aob));
                entries.Add(c.Entry);
                continue;
            }
            var ascii = c.MemoryAscii;
            // A non-AOB signature with no ASCII literal is left out of Signatures entirely.
            if (ascii is null || ascii.Length == 0) continue;
            // The index is taken before adding, so the ASCII literal and its UTF-16 twin both
            // point at the same entry; owners index into entries, not into patterns.
            var index = entries.Count;
            entries.Add(c.Entry);
            patterns.Add(ascii);
            owners.Add(index);
            encodings.Add(PatternEncoding.Ascii);
            // UTF-16LE twin — Java Strings are stored as UTF-16LE in the JVM
            // heap, so ASCII patterns alone would miss them.
            var wide = c.MemoryUtf16;
            if (wide is not null && wide.Length > 0)
            {
                patterns.Add(wide);
                owners.Add(index);
                encodings.Add(PatternEncoding.Utf16);
            }
        }
        // Patterns, owners, encodings and lengths are parallel arrays filled in the same order, so
        // position i in each describes the same literal.
        return new MemoryPatternSet(entries.ToArray(), new AhoCorasick(patterns),
            owners.ToArray(), encodings.ToArray(), patterns.Select(p => p.Length).ToArray(), aobs.ToArray());
    }

    public static MemoryPatternSet FromDatabase(SignatureDatabase database) =>
        FromSignatures(database.OfType(SignatureType.Memory));
}
