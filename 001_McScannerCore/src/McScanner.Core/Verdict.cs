/*
 * Overall scan verdicts, valued 0 to 3 from Clean to Cheating.
 */
namespace McScanner.Core;

public enum Verdict
{
    Clean,
    Suspicious,
    Dirty,
    Cheating,
}
