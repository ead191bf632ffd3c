/*
 * Outcomes of a loaded-module check; Clean is zero, so an unset verdict reads as Clean.
 */
namespace McScanner.Core.Analysis;

public enum ModuleVerdict
{
    Clean,
    InvalidSignature,
    MissingOnDisk,
    UnsignedForeign,
    UnsignedProgramFiles,
    UnsignedTemp,
    KnownNativeLibrary,
    ForeignSigned,
    TrustedOverlay,
}
