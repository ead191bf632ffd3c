using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// A single finding produced by an external tool.
/// </summary>
public sealed record ToolObservation(Severity Severity, string Title, string Description);
