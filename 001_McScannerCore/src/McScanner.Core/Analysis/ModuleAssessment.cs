using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// Bir modülün sınıflandırma sonucu. <see cref="Severity"/> boşsa modül bulgu değildir.
/// </summary>
public sealed record ModuleAssessment(
    ModuleVerdict Verdict,
    Severity? Severity,
    string Title,
    string Description
) {
    /// <summary>
    /// The null severity makes IsFinding false, and the empty texts are never shown.
    /// </summary>
    public static readonly ModuleAssessment CleanResult = new(ModuleVerdict.Clean, null, "", "");

    public bool IsFinding => Severity.HasValue;
}
