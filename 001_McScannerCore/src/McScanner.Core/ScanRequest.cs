namespace McScanner.Core;

/// <summary>Parameters for a scan run.</summary>
/// <param name="ScanId">Optional case/report code shared with the player.</param>
public sealed record ScanRequest(
    string PlayerName,
    string CaseNote,
    IReadOnlyCollection<string> ModuleIds,
    string? ScanId = null);
