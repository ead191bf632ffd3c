/*
 * Three-state file presence, where Unknown stands apart from both Exists and Missing.
 */
namespace McScanner.Core.Analysis;

public enum FilePresence
{
    Exists,
    Missing,
    Unknown,
}
