/*
 * Holds the results of a memory scan: for each signature key, the addresses, encodings and hit
 * count found, plus totals for bytes scanned, regions and truncation.
 */
using McScanner.Core.Analysis;

namespace McScanner.Core.Modules;

/// <summary>Her imza için bulunan adresler.</summary>
public sealed class MemoryHit
{
    public List<long> Addresses { get; } = [];
    public HashSet<PatternEncoding> Encodings { get; } = [];
    public long Count;
}

public sealed class MemoryScanResult
{
    public Dictionary<int, MemoryHit> Hits { get; } = [];
    public long BytesScanned;
    public int Regions;
    public bool Truncated;
}
