namespace McScanner.Core.Analysis;

/// <summary>Parsed PE section header (40-byte on-disk layout).</summary>
public sealed record PeSection(
    string Name,
    uint VirtualAddress,
    uint VirtualSize,
    uint RawPointer,
    uint RawSize);
