namespace McScanner.Core.Native;

public sealed class ProcessInfo
{
    public int Pid { get; init; }

    public int ParentPid { get; init; }

    public string Name { get; init; } = "";

    public string? Path { get; init; }

    public string? CommandLine { get; init; }

    public DateTime? StartTime { get; init; }

    public int SessionId { get; init; }

    public string? User { get; init; }

    public string NameWithoutExtension =>
        Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? Name[..^4]
            : Name;

    public bool IsJava(ScanOptions options)
    {
        string n = NameWithoutExtension;
        foreach (string j in options.JavaProcessNames)
        {
            if (string.Equals(j, n, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public override string ToString() => $"{Name} ({Pid})";
}
