namespace McScanner.Core.Analysis;

using McScanner.Signatures;

/// <summary>
/// A suspicious verdict produced by the window analyzer.
/// </summary>
public sealed record WindowVerdict(
    WindowVerdictKind Kind,
    Severity Severity,
    string Title,
    string Description);
