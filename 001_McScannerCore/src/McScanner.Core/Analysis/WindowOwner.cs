namespace McScanner.Core.Analysis;

/// <summary>
/// Trust level of a window's owner process, kept free of P/Invoke types so that Analysis
/// stays independent of the native layer (module independence principle).
/// </summary>
public sealed record WindowOwner(
    string? ProcessName,
    string? Path,
    bool IsJava,
    bool IsTrusted,
    bool IsSigned,
    bool IsSystemPath)
{
    /// <summary>Did the owner's executable path resolve?</summary>
    public bool IsKnown => !string.IsNullOrEmpty(Path);

    /// <summary>Unresolved owner (unaffiliated process/unreadable path).</summary>
    public static WindowOwner Unknown(string? processName = null) =>
        new(processName, null, false, false, false, false);
}
