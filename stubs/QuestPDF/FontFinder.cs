// PDFsharp 6 asks an IFontResolver for every font. This one reads the family and style names of the TrueType files in
// the machine's font folders (the Windows fonts folders on Windows, the usual ones elsewhere) and serves their bytes.
using System.Buffers.Binary;
using System.Text;
using PdfSharp.Fonts;

namespace QuestPDF.Layout;

internal sealed class FontFinder : IFontResolver
{
    private static readonly FontFinder Instance = Register();

    /// <summary>"family|R" and "family|B" → file of the regular and the bold face.</summary>
    private readonly Dictionary<string, string> _faces = new(StringComparer.OrdinalIgnoreCase);

    private FontFinder()
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (string folder in Folders().Where(Directory.Exists))
        {
            foreach (string file in Directory.EnumerateFiles(folder, "*.ttf", options))
            {
                var names = ReadNames(file);
                string? kind = names?.Style.ToLowerInvariant() switch
                {
                    "regular" or "book" or "normal" or "roman" => "R",
                    "bold" => "B",
                    _ => null
                };
                if (kind is not null)
                {
                    _faces.TryAdd(names!.Value.Family + "|" + kind, file);
                }
            }
        }
    }

    private static FontFinder Register()
    {
        var finder = new FontFinder();
        GlobalFontSettings.FontResolver = finder;
        return finder;
    }

    private static IEnumerable<string> Folders()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            yield break;
        }
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return "/usr/share/fonts";
        yield return "/usr/local/share/fonts";
        yield return Path.Combine(home, ".local", "share", "fonts");
        yield return Path.Combine(home, ".fonts");
        yield return "/Library/Fonts";
        yield return "/System/Library/Fonts";
    }

    /// <summary>The first of the families found on the machine, else DejaVu Sans (Mono for a monospaced request).</summary>
    public static string Pick(string[] families)
    {
        foreach (string family in families)
        {
            if (Instance._faces.ContainsKey(family + "|R"))
            {
                return family;
            }
        }
        bool mono = families.Any(f => f.Contains("mono", StringComparison.OrdinalIgnoreCase)
            || f.Contains("courier", StringComparison.OrdinalIgnoreCase) || f.Contains("consol", StringComparison.OrdinalIgnoreCase));
        string fallback = mono ? "DejaVu Sans Mono" : "DejaVu Sans";
        if (Instance._faces.ContainsKey(fallback + "|R"))
        {
            return fallback;
        }
        return Instance._faces.Keys.Where(k => k.EndsWith("|R")).Select(k => k[..^2]).FirstOrDefault()
            ?? throw new InvalidOperationException("Bu makinede TrueType yazı tipi bulunamadı (Debian'da: apt-get install fonts-dejavu-core).");
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (bold && _faces.TryGetValue(familyName + "|B", out string? boldFile))
        {
            return new FontResolverInfo(boldFile);
        }
        return _faces.TryGetValue(familyName + "|R", out string? file) ? new FontResolverInfo(file, bold, false) : null;
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

    /// <summary>Family (name 1) and subfamily (name 2) from the font's "name" table, Windows English names first.</summary>
    private static (string Family, string Style)? ReadNames(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var reader = new BinaryReader(stream);
            ushort U16() => BinaryPrimitives.ReverseEndianness(reader.ReadUInt16());
            uint U32() => BinaryPrimitives.ReverseEndianness(reader.ReadUInt32());

            stream.Position = 4;
            int tables = U16();
            for (int i = 0; i < tables; i++)
            {
                stream.Position = 12 + 16 * i;
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "name")
                {
                    continue;
                }
                U32();
                uint table = U32();
                stream.Position = table + 2;
                int count = U16();
                int strings = U16();
                string?[] names = new string?[3];
                for (int j = 0; j < count; j++)
                {
                    stream.Position = table + 6 + 12 * j;
                    int platform = U16(), encoding = U16(), language = U16(), id = U16(), length = U16(), offset = U16();
                    bool windows = platform == 3 && language == 0x409;
                    if (id is not (1 or 2) || !(windows || (platform == 1 && language == 0 && names[id] is null)))
                    {
                        continue;
                    }
                    stream.Position = table + strings + offset;
                    byte[] bytes = reader.ReadBytes(length);
                    names[id] = windows ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                return names[1] is null || names[2] is null ? null : (names[1]!, names[2]!);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }
}
