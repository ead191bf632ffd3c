/*
 * Evidence tiers A, B and C; A is the zero default.
 */
namespace McScanner.Core;

public enum EvidenceTier
{
    A,
    B,
    C,
}
