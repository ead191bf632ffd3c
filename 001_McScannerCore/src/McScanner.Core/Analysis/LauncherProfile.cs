/*
 * Holds one launcher profile read from a source: its name plus optional version, paths, JVM
 * arguments and launch commands.
 */
namespace McScanner.Core.Analysis;

public sealed record LauncherProfile(
    string Source,
    string Name,
    string? LastVersionId = null,
    string? JavaArgs = null,
    string? GameDir = null,
    string? JavaPath = null,
    DateTimeOffset? LastUsed = null,
    string? WrapperCommand = null,
    string? PreLaunchCommand = null);
