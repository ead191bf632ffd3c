/*
 * Assessed states of a journal; Normal is the zero default value.
 */
namespace McScanner.Core.Analysis;

public enum JournalAssessment
{
    Normal,
    RecentlyRecreated,
    FreshInstall,
    ShortCoverage,
}
