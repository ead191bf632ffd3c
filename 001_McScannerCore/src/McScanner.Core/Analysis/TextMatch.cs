namespace McScanner.Core.Analysis;

/// <summary>Metin içinde sözcük sınırlarına oturan arama ("KVM", "SKVM" içinde bulunmaz).</summary>
public static class TextMatch
{
    public static bool BoundaryContains(string text, string needle, bool caseSensitive, bool allowInsideWord)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(needle)) return false;
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int i = text.IndexOf(needle, comparison); i >= 0; i = text.IndexOf(needle, i + 1, comparison))
        {
            int end = i + needle.Length;
            if (allowInsideWord
                || ((i == 0 || !char.IsLetterOrDigit(text[i - 1])) && (end == text.Length || !char.IsLetterOrDigit(text[end]))))
                return true;
        }
        return false;
    }
}
