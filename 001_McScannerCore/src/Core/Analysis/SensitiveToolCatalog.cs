using McScanner.Signatures;

namespace McScanner.Core.Analysis;

public sealed record KnownTool(string Label, string Kind, Severity Severity);
