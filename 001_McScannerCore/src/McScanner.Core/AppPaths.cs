namespace McScanner.Core;

/// <summary>
/// Per-user data location. Under %LocalAppData% so the tool runs for a non-privileged
/// user on their own machine WITHOUT administrator rights (a hard requirement of the project).
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Resolved and created once per process. A non-blank MCSCANNER_DATA replaces the LocalAppData
    /// folder.
    /// </summary>
    static readonly Lazy<string> Data = new(() =>
    {
        var overrideDir = Environment.GetEnvironmentVariable("MCSCANNER_DATA");
        var dir = !string.IsNullOrWhiteSpace(overrideDir)
            ? overrideDir!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "McScanner");
        Directory.CreateDirectory(dir);
        return dir;
    });

    public static string DataDirectory => Data.Value;

    public static string EvidenceDirectory
    {
        get
        {
            // The folder is re-created on every access, so writers still work if it was deleted
            // after startup.
            var dir = Path.Combine(DataDirectory, "evidence");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string DatabasePath => Path.Combine(DataDirectory, "mcscanner.db");
}
