namespace McScanner.Signatures;

/// <summary>
/// Bulgu önemi. Puanlanan beş düzey önce tanımlanır (Info &lt; Low &lt; Medium &lt; High &lt; Critical);
/// diğer adlar bunların takma adlarıdır, böylece <c>ToString()</c> ve JSON yalnızca beş adı verir.
/// </summary>
public enum Severity
{
    Info,
    Low,
    Medium,
    High,
    Critical,

    None = Info,
    Clean = Info,
    Review = Low,
    Suspicious = Low,
    Warning = Medium,
}

public static class SeverityExtensions
{
    public static string ToTurkish(this Severity severity) => severity switch
    {
        Severity.Critical => "Kritik",
        Severity.High => "Yüksek",
        Severity.Medium => "Orta",
        Severity.Low => "Düşük",
        _ => "Bilgi",
    };

    /// <summary>Puan katkısı; <see cref="McScanner.Core.ScoreCalculator"/> eşiklerine (12 / 30 / 55) göre.</summary>
    public static int Weight(this Severity severity) => severity switch
    {
        Severity.Critical => 60,
        Severity.High => 30,
        Severity.Medium => 15,
        Severity.Low => 5,
        _ => 1,
    };
}
