/*
 * Levels of mod legitimacy; Unknown is the zero default value here.
 */
namespace McScanner.Core.Analysis;

public enum ModLegitimacy
{
    Unknown,
    Legit,
    LegitNotable,
}
