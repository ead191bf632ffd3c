namespace McScanner.Core;

/// <summary>Read-only rule context for the evidence tiering step.</summary>
public sealed class FindingContext
{
    public HashSet<int> JavaPids { get; init; } = new();
    /// <summary>Full paths of modules loaded by Java processes.</summary>
    public HashSet<string> JavaModulePaths { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Game roots; a known-client signature inside one is tier A, outside it tier B.</summary>
    public IReadOnlyList<string> GameRoots { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Computed at construction: 6 hours before that moment, the same as the
    /// ScanOptions.SessionWindow default.
    /// </summary>
    public DateTimeOffset SessionStart { get; init; } = DateTimeOffset.Now - TimeSpan.FromHours(6);
    public ISessionEvidence Session { get; init; } = new SessionEvidence();

    /// <summary>
    /// A null time is never in session.
    /// </summary>
    public bool InSession(DateTimeOffset? time) => time is { } t && t >= SessionStart;
}

/// <summary>
/// Matches by file name only, ignoring case. Any same-named file in another folder therefore counts
/// as having run.
/// </summary>
public sealed class SessionEvidence : ISessionEvidence
{
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string fileNameOrPath)
    {
        var name = FileName(fileNameOrPath);
        if (name.Length > 0) _names.Add(name);
    }

    public bool RanInSession(string fileNameOrPath) => _names.Contains(FileName(fileNameOrPath));

    /// <summary>
    /// Null or whitespace input yields an empty name, which is never stored and never matches.
    /// </summary>
    private static string FileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var slash = value.LastIndexOfAny(new[] { '\\', '/' });
        return slash < 0 ? value : value[(slash + 1)..];
    }
}
