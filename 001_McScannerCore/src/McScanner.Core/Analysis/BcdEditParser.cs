namespace McScanner.Core.Analysis;

/// <summary><c>bcdedit /enum {current}</c> çıktısını (her satır "öğe   değer") <see cref="BcdInfo"/>'ya çevirir.</summary>
public static class BcdEditParser
{
    public static BcdInfo Parse(string bcdeditStdout)
    {
        var info = new BcdInfo();
        foreach (var line in (bcdeditStdout ?? "").Split('\n'))
        {
            // Devam satırları boşlukla başlar; öğe adı sütun başındadır.
            if (line.Length == 0 || char.IsWhiteSpace(line[0])) continue;
            var parts = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            var value = parts[1].Trim();
            info.HasData = true;
            switch (parts[0].ToLowerInvariant())
            {
                case "testsigning": info.TestSigning = YesNo(value); break;
                case "nointegritychecks": info.NoIntegrityChecks = YesNo(value); break;
                case "debug": info.Debug = YesNo(value); break;
                case "hypervisorlaunchtype": info.HypervisorLaunchType = value; break;
                case "loadoptions":
                    info.LoadOptions = value;
                    info.LoadOptionsDisableIntegrity = value
                        .Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Any(t => BootOptionsAnalyzer.IsNoIntegrityToken(t.TrimStart('/', '-')));
                    break;
            }
        }
        return info;
    }

    // bcdedit evet/hayır değerlerini sistem diline göre yazar.
    private static bool? YesNo(string value) => value.ToLowerInvariant() switch
    {
        "yes" or "on" or "true" or "1" or "evet" => true,
        "no" or "off" or "false" or "0" or "hayır" => false,
        _ => null,
    };
}
