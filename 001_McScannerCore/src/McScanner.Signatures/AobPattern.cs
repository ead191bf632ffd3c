using System.Globalization;

namespace McScanner.Signatures;

/// <summary>Joker baytlı desen (array of bytes): <c>48 8B ?? 05</c>; <c>??</c> her bayta uyar.</summary>
public sealed class AobPattern
{
    private readonly byte[] _bytes;
    private readonly bool[] _wild;

    private AobPattern(byte[] bytes, bool[] wild)
    {
        _bytes = bytes;
        _wild = wild;
    }

    /// <summary>Desenin bayt uzunluğu (tarama pencerelerinin örtüşme payı).</summary>
    public int Length => _bytes.Length;

    /// <summary>Boşlukla ayrılmış en az iki iki-haneli onaltılık bayt ya da <c>??</c> ve en az bir sabit bayt; değilse null.</summary>
    public static AobPattern? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return null;
        var bytes = new byte[tokens.Length];
        var wild = new bool[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            if (tokens[i] is "??" or "?") { wild[i] = true; continue; }
            if (tokens[i].Length != 2 || !byte.TryParse(tokens[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                return null;
        }
        return wild.All(w => w) ? null : new AobPattern(bytes, wild);
    }

    /// <summary><paramref name="from"/> konumunda ya da sonrasında ilk eşleşmenin başı; yoksa -1.</summary>
    public int IndexIn(ReadOnlySpan<byte> data, int from)
    {
        for (int i = Math.Max(0, from); i <= data.Length - _bytes.Length; i++)
            if (Matches(data.Slice(i, _bytes.Length))) return i;
        return -1;
    }

    private bool Matches(ReadOnlySpan<byte> window)
    {
        for (int j = 0; j < _bytes.Length; j++)
            if (!_wild[j] && window[j] != _bytes[j]) return false;
        return true;
    }
}
