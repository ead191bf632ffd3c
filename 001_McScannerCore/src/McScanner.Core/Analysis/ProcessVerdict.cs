using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>A process finding that alone warrants attention.</summary>
public sealed record ProcessVerdict(string Code, Severity Severity, string Title, string Description);
