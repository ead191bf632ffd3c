using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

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
