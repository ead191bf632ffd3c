/*
 * Maps process names, without ".exe", to a known tool's label, kind and severity for lookup
 * through ByProcessName.
 */
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

public sealed record KnownTool(string Label, string Kind, Severity Severity);

/// <summary>
/// İmza veritabanında olmayan, ekran paylaşımında sorulması gereken bilinen araçlar; anahtar,
/// <c>.exe</c>'siz süreç adıdır (büyük/küçük harf duyarsız).
/// </summary>
public static class SensitiveToolCatalog
{
    /// <summary>
    /// These shared instances are reused under several process names, so every AutoHotkey or Bloody
    /// variant reports the same label.
    /// </summary>
    private static readonly KnownTool AutoHotkey = new("AutoHotkey", "Makro aracı", Severity.Review);
    private static readonly KnownTool Bloody = new("Bloody", "Makrolu fare yazılımı", Severity.Review);

    /// <summary>
    /// The comparer ignores case, so "autohotkey64" finds the same entry. Keys containing spaces or
    /// dots must still match the process name exactly apart from case. A duplicate key in the
    /// initializer would throw during type initialization.
    /// </summary>
    public static IReadOnlyDictionary<string, KnownTool> ByProcessName { get; } =
        new Dictionary<string, KnownTool>(StringComparer.OrdinalIgnoreCase)
        {
            ["AutoHotkey"] = AutoHotkey,
            ["AutoHotkey64"] = AutoHotkey,
            ["AutoHotkey32"] = AutoHotkey,
            ["AutoHotkeyU64"] = AutoHotkey,
            ["AutoHotkeyU32"] = AutoHotkey,
            ["AutoHotkeyA32"] = AutoHotkey,
            ["TinyTask"] = new("TinyTask", "Makro kaydedici", Severity.Review),
            ["MacroRecorder"] = new("Jitbit Macro Recorder", "Makro kaydedici", Severity.Review),
            ["MacroCreator"] = new("Pulover's Macro Creator", "Makro kaydedici", Severity.Review),
            ["Bloody7"] = Bloody,
            ["Bloody6"] = Bloody,
            ["GS Auto Clicker"] = new("GS Auto Clicker", "Otomatik tıklayıcı", Severity.Medium),
            ["ArtMoney"] = new("ArtMoney", "Bellek düzenleyici", Severity.Medium),
            ["ReClass.NET"] = new("ReClass.NET", "Bellek düzenleyici", Severity.Medium),
        };
}
