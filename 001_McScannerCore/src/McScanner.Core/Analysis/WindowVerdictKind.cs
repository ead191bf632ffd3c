/*
 * Kinds of window finding, paired with a Severity in WindowVerdict records.
 */
namespace McScanner.Core.Analysis;

public enum WindowVerdictKind
{
    CaptureExcluded,
    Overlay,
    KnownOverlay,
    HiddenTopmost,
    JavaForeignWindow,
    UnsignedTopmost,
}
