using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>A java command line as <see cref="JvmArgAnalyzer"/> parsed it, with the flags it raised.</summary>
public sealed class JvmArgAnalysis
{
    public List<string> Tokens { get; } = new();
    public string? Executable { get; set; }
    public List<string> JvmOptions { get; } = new();
    public List<string> ArgFiles { get; } = new();
    public string? MainClass { get; set; }
    public string? JarPath { get; set; }
    public string? MainModule { get; set; }
    public List<string> ClassPath { get; } = new();
    public List<string> ProgramArguments { get; } = new();
    public Dictionary<string, string> SystemProperties { get; } = new(StringComparer.Ordinal);
    public List<JvmFlag> Flags { get; } = new();
    public List<string> TweakClasses { get; } = new();

    /// <summary>Known third-party launcher the command line belongs to, or null.</summary>
    public string? LauncherContext { get; set; }

    public bool HasJavaAgent => Flags.Any(f => f.Kind == JvmFlagKind.JavaAgent);
}

/// <summary>One risky JVM option: kind, rating, the argument as written and the file it names.</summary>
public sealed record JvmFlag(JvmFlagKind Kind, Severity Severity, string Argument, string? Path, string Title, string Description);
