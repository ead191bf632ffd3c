using System;

namespace McScanner.Core.Analysis;

/// <summary>
/// Parsed $Recycle.Bin ($I metadata) record. Version 1
/// (Vista-Win7) stores a fixed 520-byte path; version 2 (Win8+) a length-prefixed one.
/// </summary>
public sealed record RecycleBinEntry(
    int Version,
    long OriginalSize,
    DateTimeOffset? DeletedAt,
    string OriginalPath);
