namespace McScanner.Client.Shared;

/// <summary>
/// Tarama kodu biçimi ve normalizasyonu (istemci tarafı ön-doğrulama — kesin
/// doğrulama sunucuda yapılır). Alfabe Crockford Base32'den kalma: yazım hatalarını
/// önlemek için I/L/O/U çıkarılmış; geri kalanı 0-9 A-H J K M N P-T V-Z.
/// </summary>
public static class ScanCode
{
    public const int Length = 6;
    /// <summary>
    /// There are 32 symbols: 10 digits plus 22 letters.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Boşluk/tire/alt çizgi temizlenir, büyük harfe çevrilir, karıştırılan
    /// karakterler (I/L→1, O→0) düzeltilir.</summary>
    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        var chars = new List<char>(input.Length);
        foreach (var ch in input.Trim())
        {
            // Separators are removed anywhere in the input. Lowercase and look-alike letters are
            // then fixed, so "ab-l0o" becomes "AB100".
            if (ch is ' ' or '-' or '_' or '\t') continue;
            var c = char.ToUpperInvariant(ch);
            chars.Add(c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c
            });
        }
        return new string(chars.ToArray());
    }

    /// <summary>
    /// This expects already normalized input; lowercase or separators fail.
    /// </summary>
    public static bool IsValid(string? normalized) =>
        normalized?.Length == Length && normalized.All(Alphabet.Contains);

    /// <summary>Kullanıcı girdisini doğrular; geçerliyse normalize kodu verir.</summary>
    public static bool TryParse(string? input, out string code, out string? error)
    {
        code = Normalize(input);
        error = null;
        // Checks run in order (empty, length, characters) so the message names the first problem.
        // Since I, L and O were already mapped to digits, a character error can only come from U
        // or symbols.
        if (code.Length == 0)
            error = "Tarama kodu girilmedi.";
        else if (code.Length != Length)
            error = $"Tarama kodu {Length} karakter olmalı (girilen: {code.Length}).";
        else if (!IsValid(code))
            error = "Tarama kodunda geçersiz karakter var (U harfi ve özel işaretler kullanılmaz).";
        return error == null;
    }
}
