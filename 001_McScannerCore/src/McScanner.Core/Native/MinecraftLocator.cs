namespace McScanner.Core.Native;

/// <summary>Oyun kökleri: <c>.minecraft</c> ve üçüncü parti başlatıcıların örnek klasörleri.</summary>
public static class MinecraftLocator
{
    // ApplicationData altında örnek (instance) klasörlerini tutan başlatıcı dizinleri.
    private static readonly string[] AppDataInstanceDirs =
    {
        "PrismLauncher/instances", "PolyMC/instances", "ATLauncher/instances", "gdlauncher_next/instances",
        "com.modrinth.theseus/profiles",
    };

    /// <summary>Var olan oyun kökleri; <see cref="ScanOptions.MinecraftDirectory"/> önce gelir.</summary>
    public static IReadOnlyList<string> GameRoots(ScanOptions options)
    {
        var roots = new List<string>();
        void Add(string? dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
            var full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            if (!roots.Contains(full, StringComparer.OrdinalIgnoreCase)) roots.Add(full);
        }

        Add(options.MinecraftDirectory);
        Add(DefaultRoot(options));
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var container in AppDataInstanceDirs.Select(d => Path.Combine(appData, d))
                     .Append(Path.Combine(profile, "curseforge/minecraft/Instances")))
        {
            if (!Directory.Exists(container)) continue;
            try
            {
                foreach (var instance in Directory.GetDirectories(container))
                {
                    var inner = new[] { ".minecraft", "minecraft" }.Select(n => Path.Combine(instance, n)).FirstOrDefault(Directory.Exists);
                    Add(inner ?? instance);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Add(Path.Combine(profile, ".lunarclient"));
        return roots;
    }

    /// <summary>Varsayılan <c>%APPDATA%\.minecraft</c> yolu (var olmasa da).</summary>
    public static string DefaultRoot(ScanOptions options) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
}
