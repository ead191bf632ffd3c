namespace McScanner.Core;

public sealed class ScanOptions
{
    /// <summary>Per-module timeout.</summary>
    public TimeSpan ModuleTimeout { get; set; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Never below 4. For example, 2 cores gives 4 and 16 cores gives 16.
    /// </summary>
    public int MaxParallelModules { get; set; } = Math.Max(4, Environment.ProcessorCount);

    /// <summary>Explicit Minecraft directory override (folder containing versions/, mods/, logs/).</summary>
    public string? MinecraftDirectory { get; set; }

    /// <summary>Optional extra folders whose *.jar files are scanned.</summary>
    public List<string> ExtraJarDirectories { get; set; } = new();

    public string[] JavaProcessNames { get; set; } = { "java", "javaw" };

    /// <summary>Memory scanning budget per process to keep scans fast.</summary>
    public long MemoryScanMaxBytesPerProcess { get; set; } = 8L * 1024 * 1024 * 1024;
    public TimeSpan MemoryScanBudget { get; set; } = TimeSpan.FromSeconds(70);

    /// <summary>How far back to look for "recent" forensic artifacts.</summary>
    public TimeSpan RecentWindow { get; set; } = TimeSpan.FromHours(24);

    /// <summary>Length of the current game session window.</summary>
    public TimeSpan SessionWindow { get; set; } = TimeSpan.FromHours(6);

    /// <summary>Only hash files smaller than this for signature coverage.</summary>
    public long MaxHashFileSize { get; set; } = 512 * 1024 * 1024;

    /// <summary>Evidence tiering (A/B/C) on/off switch.</summary>
    public bool EvidenceTiering { get; set; } = true;

    /// <summary>
    /// Upper bound on file activity rows kept for display.
    /// </summary>
    public int MaxFileActivityRows { get; set; } = 15000;
    public bool FileActivityIncludeNoise { get; set; }
}
