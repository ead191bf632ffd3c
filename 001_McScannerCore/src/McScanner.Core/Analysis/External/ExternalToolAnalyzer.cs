using System.Text;
using System.Text.RegularExpressions;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// M12'nin değerlendirme mantığı: süreç adı, monitör sayısı, kurulum kaydı, betik dosyası ve ekran
/// bağdaştırıcısı. Toplama <c>ExternalToolsModule</c>'dedir; burası el ile verilen değerlerle çalışır.
/// </summary>
public static class ExternalToolAnalyzer
{
    private static readonly Dictionary<string, ScriptKind> ScriptExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".ahk"] = ScriptKind.AutoHotkey,
        [".ah2"] = ScriptKind.AutoHotkey,
        [".lua"] = ScriptKind.Lua,
        [".mcr"] = ScriptKind.MacroRecorder,
        [".pmc"] = ScriptKind.MacroRecorder,
        [".amc"] = ScriptKind.BloodyMacro,
    };

    private const RegexOptions LineOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Fare tıklaması gönderen komutlar (AutoHotkey, Logitech Lua, makro kaydedici/Bloody satırları).
    private static readonly Regex ClickLine = new(
        @"\b(Click|MouseClick|ControlClick|PressMouseButton|ReleaseMouseButton|PressAndReleaseMouseButton|mouse_event|LeftDown|LeftUp)\b|\{\s*[LR]Button", LineOptions);

    // Oyun penceresini ya da istemcisini hedefleyen satırlar.
    private static readonly Regex GameLine = new(@"javaw|minecraft|LWJGL|GLFW30|lunar|badlion", LineOptions);

    // PvP makrolarında geçen ifadeler.
    private static readonly Regex PvpLine = new(@"\bcps\b|auto.?click|jitter|butterfly|drag.?click|w-?tap|block.?hit|aim.?assist|strafe", LineOptions);

    private static readonly Regex IconIndex = new(@",\s*-?\d+\s*$", LineOptions);

    // Ad parçası → gösterilen tür; özelden genele, ilk eşleşen kazanır.
    private static readonly (string Part, string Label)[] VirtualDisplays =
    {
        ("Parsec", "Parsec"),
        ("spacedesk", "spacedesk"),
        ("Duet Display", "Duet Display"),
        ("Splashtop", "Splashtop"),
        ("Luna Display", "Luna Display"),
        ("IddSampleDriver", "IddSampleDriver"),
        ("Virtual Display", "Sanal monitör sürücüsü"),
        ("Virtual Monitor", "Sanal monitör sürücüsü"),
        ("Indirect Display", "Dolaylı ekran sürücüsü"),
    };

    /// <summary>İmzada olmayan bilinen araç (<see cref="SensitiveToolCatalog"/>); süreç adı <c>.exe</c>'li ya da <c>.exe</c>'siz.</summary>
    public static KnownTool? ClassifyProcess(string processName)
    {
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return SensitiveToolCatalog.ByProcessName.GetValueOrDefault(name);
    }

    /// <summary>Birden fazla görünür monitör: paylaşılan ekranın dışında pencere açık olabilir.</summary>
    public static ToolObservation? EvaluateMonitorCount(int monitors) => monitors > 1
        ? new ToolObservation(Severity.Review, $"Birden fazla monitör: {monitors}",
            $"Masaüstünde {monitors} monitör görünüyor; ekran paylaşımında yalnızca biri gösterilir, diğerlerindeki pencereler sorulmalı.")
        : null;

    /// <summary>
    /// Kurulu programın klasörü: önce <c>InstallLocation</c>, yoksa <c>DisplayIcon</c> ya da
    /// <c>UninstallString</c>'deki dosyanın klasörü (msiexec kurulum klasörü değildir).
    /// </summary>
    public static string? ResolveInstallPath(string? installLocation, string? displayIcon, string? uninstallString)
    {
        if (!string.IsNullOrWhiteSpace(installLocation)) return installLocation.Trim().Trim('"').TrimEnd('\\', '/');
        var icon = string.IsNullOrWhiteSpace(displayIcon) ? null : IconIndex.Replace(displayIcon.Trim(), "").Trim('"');
        foreach (var file in new[] { icon, RegistryAnalyzer.ExtractExecutablePath(uninstallString) })
        {
            if (string.IsNullOrEmpty(file) || RegistryAnalyzer.FileName(file).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)) continue;
            var cut = file.LastIndexOfAny(new[] { '\\', '/' });
            if (cut > 0) return file[..cut];
        }
        return null;
    }

    /// <summary>Uninstall kaydındaki <c>InstallDate</c> (<c>YYYYMMDD</c>).</summary>
    public static DateTimeOffset? ParseInstallDate(string? yyyymmdd) => RegistryAnalyzer.ParseInstallDate(yyyymmdd);

    /// <summary>Makro/betik dosyası mı (AutoHotkey, Lua, makro kaydı, Bloody makrosu).</summary>
    public static bool IsScriptFile(string fileName) => ScriptExtensions.ContainsKey(RegistryAnalyzer.FileExtension(fileName));

    /// <summary>Betik baytlarını metne çevirir: BOM'a göre, BOM'suz UTF-16LE tanınır, gerisi UTF-8.</summary>
    public static string DecodeText(byte[] buffer)
    {
        // BOM'suz UTF-16LE: ASCII metinde tek konumlu baytların çoğu sıfırdır.
        var sample = Math.Min(buffer.Length, 512) & ~1;
        var oddZeros = 0;
        for (var i = 1; i < sample; i += 2)
        {
            if (buffer[i] == 0) oddZeros++;
        }
        var fallback = sample > 0 && oddZeros * 4 >= sample ? Encoding.Unicode : Encoding.UTF8;
        using var reader = new StreamReader(new MemoryStream(buffer), fallback, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd().TrimEnd('\0');
    }

    /// <summary>
    /// Betiği satır satır değerlendirir. Tıklama gönderen ve oyunu ya da PvP ifadelerini hedefleyen betik
    /// orta, bunlardan biri inceleme düzeyindedir; göstergesiz betik kullanıcı klasöründe bilgi olarak
    /// listelenir, üretici yazılımında (<paramref name="vendorApplication"/>) raporlanmaz.
    /// </summary>
    public static ScriptAssessment AssessScript(string fileName, string text, bool vendorApplication)
    {
        var kind = ScriptExtensions.GetValueOrDefault(RegistryAnalyzer.FileExtension(fileName), ScriptKind.None);
        var indicators = new List<string>();
        bool clicks = false, game = false, pvp = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            bool c = ClickLine.IsMatch(line), g = GameLine.IsMatch(line), p = PvpLine.IsMatch(line);
            if (!(c || g || p)) continue;
            clicks |= c;
            game |= g;
            pvp |= p;
            if (indicators.Count < 20) indicators.Add(PathUtil.Truncate(line, 160));
        }

        Severity? severity = clicks && (game || pvp) ? Severity.Medium
            : clicks || game || pvp ? Severity.Review
            : vendorApplication ? null : Severity.Info;

        var traits = new List<string>();
        if (clicks) traits.Add("fare tıklaması gönderiyor");
        if (game) traits.Add("Minecraft/Java penceresini hedefliyor");
        if (pvp) traits.Add("PvP makro ifadeleri içeriyor (CPS, jitter, w-tap…)");
        var summary = KindLabel(kind) + (traits.Count > 0
            ? ": " + string.Join(", ", traits) + "."
            : ": tıklama ya da oyun göstergesi yok.");
        if (vendorApplication) summary += " Fare/klavye üreticisinin makro yazılımında duruyor.";
        return new ScriptAssessment(kind, severity, indicators, summary);
    }

    public static string KindLabel(ScriptKind kind) => kind switch
    {
        ScriptKind.AutoHotkey => "AutoHotkey betiği",
        ScriptKind.Lua => "Lua makro betiği",
        ScriptKind.MacroRecorder => "Makro kaydı",
        ScriptKind.BloodyMacro => "Bloody fare makrosu",
        _ => "Betik",
    };

    /// <summary>Sanal/ikinci ekran bağdaştırıcısının türü; gerçek bir ekran kartıysa null.</summary>
    public static string? ClassifyVirtualDisplay(string? adapterName)
    {
        if (string.IsNullOrWhiteSpace(adapterName)) return null;
        foreach (var (part, label) in VirtualDisplays)
        {
            if (adapterName.Contains(part, StringComparison.OrdinalIgnoreCase)) return label;
        }
        return null;
    }
}
