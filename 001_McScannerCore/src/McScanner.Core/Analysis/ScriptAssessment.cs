/*
 * Immutable result pairing a script's kind, optional severity, indicators and summary.
 */
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

public sealed record ScriptAssessment(
    ScriptKind Kind,
    Severity? Severity,
    IReadOnlyList<string> Indicators,
    string Summary)
{
    /// <summary>
    /// Reporting hinges only on whether any severity was assigned.
    /// </summary>
    public bool ShouldReport => Severity.HasValue;
}
