namespace McScanner.Signatures;

/// <summary>Tek imza kaydı. <see cref="Match"/> desendir: ad/yol/komut satırı için alt dize,
/// sınıf yolu için <c>a/b/</c> öneki, bellek için metin ya da <c>??</c> joker içeren bayt dizisi (AOB);
/// 64 onaltılık haneli bir desen SHA-256 karmasıdır.</summary>
public sealed class SignatureEntry
{
    public string Id { get; init; } = "";
    public SignatureType Type { get; init; }
    public string Match { get; init; } = "";
    public string Client { get; init; } = "";
    public string? Category { get; init; }
    public Severity Severity { get; init; }
    public string Note { get; init; } = "";
    public string Source { get; init; } = "";
    /// <summary>"dev", "resident" ya da "injector".</summary>
    public string? ContextClass { get; init; }

    internal bool IsHash => Match.Length == 64 && Match.All(Uri.IsHexDigit);
}

/// <summary>Bir sınıf yolu imzasının satırlardaki isabeti: kaç satırda geçtiği ve bir örnek.</summary>
public sealed record ClassPathHit(SignatureEntry Signature, int Count, string SampleEntry);

/// <summary>Bayt taraması için bir kez hazırlanmış bellek imzası.</summary>
public sealed class CompiledSignature
{
    public CompiledSignature(SignatureEntry entry)
    {
        Entry = entry;
        Aob = AobPattern.TryParse(entry.Match);
        if (Aob is null && entry.Match.Length > 0)
        {
            MemoryAscii = System.Text.Encoding.ASCII.GetBytes(entry.Match);
            MemoryUtf16 = System.Text.Encoding.Unicode.GetBytes(entry.Match);
        }
    }

    public SignatureEntry Entry { get; }
    public AobPattern? Aob { get; }
    public byte[]? MemoryAscii { get; }
    public byte[]? MemoryUtf16 { get; }
}
