/*
 * Shared string constants naming the display categories of scan modules and findings, such as the
 * string an IScanModule returns from Category. Most values are Turkish display text. Being const,
 * each value is copied into every assembly that uses it, so changing one needs those assemblies
 * rebuilt.
 */
namespace McScanner.Core;

/// <summary>Display categories of scan modules and findings.</summary>
public static class Categories
{
    public const string CheatClient = "Hile İstemcisi";
    public const string GhostClient = "Ghost Client";
    public const string Injection = "Enjeksiyon";
    public const string Integrity = "Sistem Bütünlüğü";
    public const string ExternalTool = "Harici Araç";
    public const string Execution = "Yürütme Kanıtı";
    public const string Residue = "Kalıntı";
    public const string Network = "Ağ";
    public const string Driver = "Sürücü";
    public const string Jvm = "JVM";
    public const string Process = "Süreç";
    public const string Generic = "Genel İşaret";
    public const string Diagnostic = "Operasyonel";
}
