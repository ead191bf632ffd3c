/*
 * Classifies enumerated top-level windows for a scanner. IsInteresting filters candidates.
 * MatchSignatures looks up each window's title and class in the signature database. Evaluate
 * combines the window's style flags, geometry and owner trust flags into WindowVerdict records,
 * using ScreenCoverage, IsOffScreen and the static allowlists. It keeps a local verdictIssued
 * flag, so that a capture-exclusion, overlay or hidden-topmost finding blocks the weaker findings
 * checked after it. FormatRaw builds a one-line evidence string. No mutable state is shared; every
 * list is a static readonly array.
 */
namespace McScanner.Core.Analysis;

using McScanner.Signatures;

/// <summary>
/// The sole sink for <see cref="WindowInfo"/> (a P/Invoke type — module independence).
/// <c>MatchSignatures</c> resolves the window registry, <c>Evaluate</c> evaluates
/// the overlay/capture-exclusion heuristics, and <c>FormatRaw</c> prepares raw enumeration
/// evidence — only verdicts enter the engine.
/// </summary>
public static class WindowAnalyzer
{
    /// <summary>
    /// Bit values of the Win32 extended window styles; they are public for callers that decode
    /// ExStyle.
    /// </summary>
    public const long WS_EX_TOPMOST = 0x00000008;
    public const long WS_EX_TRANSPARENT = 0x00000020;
    public const long WS_EX_TOOLWINDOW = 0x00000080;
    public const long WS_EX_LAYERED = 0x00080000;
    public const long WS_EX_NOACTIVATE = 0x08000000;

    public const uint WDA_NONE = 0x00000000;
    public const uint WDA_MONITOR = 0x00000001;
    /// <summary>
    /// This value contains the WDA_MONITOR bit, and Evaluate labels any excluded window whose
    /// affinity is not exactly this value as WDA_MONITOR.
    /// </summary>
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    /// <summary>The smallest overlay-like surface that can contain a useful ESP/radar.</summary>
    public const double OverlayCoverageThreshold = 0.25;

    // Overlay/recorder processes that legitimately draw topmost layers over games.
    static readonly string[] KnownOverlayProcesses =
    [
        "discord", "discordcanary", "discordptb", "discorddevelopment",
        "steam", "steamwebhelper", "gameoverlayui", "gameoverlayui64",
        "nvidia share", "nvidia overlay", "nvidia app", "nvcontainer", "nvsphelper64",
        "nvidia geforce experience", "gamebar", "gamebarftserver", "gamebarpresencewriter",
        "xboxgamebar", "xboxpcappft", "obs", "obs32", "obs64", "streamlabs obs", "streamlabs desktop",
        "rtss", "rtsshooksloader", "rtsshooksloader64", "encoderserver", "encoderserver64",
        "msiafterburner", "overwolf", "overwolfbrowser", "overwolfhelper", "overwolfhelper64",
        "radeonsoftware", "amdow", "amdrsserv", "medal", "medalencoder",
        "eosoverlayrenderer-win64-shipping", "ts3client_win64", "ts3client_win32", "teamspeak",
    ];

    // Java process window class allowlist — LWJGL/GLFW/AWT/Swing transients. ClickGUI
    // (Meteor/Impact) and ImGui hacks create their window from an INJECTED DLL inside the same
    // javaw.exe process, often with a foreign class name — that's how they're told apart.
    static readonly string[] NormalJavaClasses =
    [
        "GLFW30", "LWJGL", "SunAwtFrame", "SunAwtDialog", "SunAwtCanvas", "SunAwtToolkit",
        "SunAwtWindow", "SunAwtLabel", "SunAwtScrollPane", "SunAwtPanel",
        "IME", "MSCTFIME UI", "MSCTFIME Composition", "CiceroUIWndFrame", "CicMarshalWndClass",
        "tooltips_class32", "GDI+ Hook Window Class", "GDI+ Window", "#32770", "#32768",
        "ConsoleWindowClass", "PseudoConsoleWindow", "OleMainThreadWndClass", "OleDdeWndClass",
        "DDEMLEvent", "DDEMLMom", "DDEMLAnsiClient", "DDEMLUnicodeClient", "DDEMLAnsiServer",
        "DDEMLUnicodeServer", "WorkerW", "SystemUserAdapterWindowClass", "UserAdapterWindowClass",
        "DIEmWin", "NVOpenGLPbuffer", "ATIOGLPBUFFER", "AMD EEU Client", "WGL_ARB_pbuffer",
        "MediaContextNotificationWindow", "SystemResourceNotifyWindow", "Battery Watcher",
    ];

    /// <summary>
    /// These are checked with StartsWith, so a variant such as "GLFW31" or any "SunAwt…" class also
    /// counts as normal.
    /// </summary>
    static readonly string[] NormalJavaClassPrefixes =
        ["GLFW", "LWJGL", "SunAwt", "GlassWndClass", "JInput", "OpenAL", "Intel(R)",
         "NVOpenGL", "DSound", "DirectSound"];

    // Shell/menu/IME/thumbnail transients — used to keep topmost system windows out of verdicts.
    static readonly string[] BenignSystemClasses =
    [
        "tooltips_class32", "#32768", "#32769", "#32771", "#32772", "SysShadow", "IME",
        "MSCTFIME UI", "CiceroUIWndFrame", "GDI+ Hook Window Class", "GDI+ Window",
        "DummyDWMListenerWindow", "EdgeUiInputTopWndClass", "EdgeUiInputWndClass",
        "ForegroundStaging", "WorkerW", "Progman", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow", "TaskListThumbnailWnd", "MultitaskingViewFrame",
        "XamlExplorerHostIslandWindow", "Windows.UI.Core.CoreWindow", "ApplicationFrameWindow",
        "ComboLBox", "BaseBar", "Auto-Suggest Dropdown", "SystemTray_Main",
        "OleMainThreadWndClass", "ThumbnailDeviceHelperWnd", "MSTaskSwWClass",
    ];

    // ---------------------------------------------------------- signatures

    /// <summary>True for windows worth analysing: Java-owned, topmost or with a display affinity.</summary>
    public static bool IsInteresting(WindowInfo window, bool ownerIsJava) =>
        ownerIsJava || window.IsTopmost || window.DisplayAffinity != WDA_NONE;

    /// <summary>Matches a window against the signature database — title or class, case-insensitive.</summary>
    public static IReadOnlyList<SignatureEntry> MatchSignatures(
        SignatureDatabase database, WindowInfo window)
    {
        // Title hits are added first, then class hits, and both are deduplicated by Id. An entry
        // matched by both title and class therefore appears once, at its title position.
        var hits = new List<SignatureEntry>();
        foreach (var entry in database.Match(SignatureType.WindowName, window.Title))
            if (hits.All(h => h.Id != entry.Id))
                hits.Add(entry);
        foreach (var entry in database.Match(SignatureType.WindowName, window.ClassName))
            if (hits.All(h => h.Id != entry.Id))
                hits.Add(entry);
        return hits;
    }

    // ---------------------------------------------------------- heuristics

    /// <summary>
    /// Verdicts produced from the window geometry + owner trust level. Overlay findings are
    /// raised only when the window is topmost, layered and click-through/tool/no-activate and
    /// covers at least <see cref="OverlayCoverageThreshold"/> of the screen.
    /// </summary>
    public static IReadOnlyList<WindowVerdict> Evaluate(
        WindowInfo window, WindowOwner owner, ScreenInfo screen)
    {
        var verdicts = new List<WindowVerdict>();
        // Fallback labels in Turkish ("unknown process" and "(untitled)") keep verdict messages
        // readable when the name or title is blank.
        var process = string.IsNullOrWhiteSpace(owner.ProcessName) ? "bilinmeyen süreç" : owner.ProcessName;
        var title = string.IsNullOrWhiteSpace(window.Title) ? "(başlıksız)" : window.Title;
        var systemWindow = IsBenignSystemClass(window.ClassName);
        var knownOverlayName = IsKnownOverlayProcess(owner.ProcessName);
        // The overlay name is accepted when the executable is signed or when its path could not be
        // read (IsKnown false). A readable but unsigned path is flagged as spoofedOverlay instead,
        // which only adds a note to the suspicious-overlay message.
        var trustedOverlay = knownOverlayName && (owner.IsSigned || !owner.IsKnown);
        var spoofedOverlay = knownOverlayName && owner.IsKnown && !owner.IsSigned;
        var verdictIssued = false;

        // Owners flagged trusted are never reported here. Severity is High when the owner's path
        // was readable and Medium when it was not, and the message says so in that case.
        if (window.IsCaptureExcluded && !owner.IsTrusted)
        {
            var method = window.DisplayAffinity == WDA_EXCLUDEFROMCAPTURE
                ? "WDA_EXCLUDEFROMCAPTURE" : "WDA_MONITOR";
            verdicts.Add(new WindowVerdict(
                WindowVerdictKind.CaptureExcluded,
                owner.IsKnown ? Severity.High : Severity.Medium,
                "Ekran kaydından gizlenen pencere: " + process,
                $"'{title}' başlıklı pencere ({window.ClassName}) {method} ile ekran görüntüsü/kaydından hariç tutulmuş. " +
                "Ekran paylaşımında görünmeyen hile menüleri bu yöntemi kullanır." +
                (owner.IsKnown ? "" : " Sahip sürecin yolu okunamadığı için imza doğrulanamadı.")));
            verdictIssued = true;
        }

        // The coverage is computed before the overlay test because it is both a condition and the
        // reported percentage.
        var screenCover = ScreenCoverage(window, screen);
        // A null Alpha counts as opaque, so only an explicit 0 fails this check. Java owners are
        // excluded here; their windows are judged by the foreign-class check further down.
        if (window.Visible && !window.Cloaked
            && window.Alpha is null or > 0 && window.IsTopmost && window.IsLayered
            && (window.IsClickThrough || window.IsNoActivate || window.IsToolWindow)
            && screenCover >= OverlayCoverageThreshold
            && !owner.IsJava)
        {
            // The fraction is rounded to a whole percent, for example 0.254 becomes 25 and 0.255
            // becomes 26.
            var coveragePercent = (int)Math.Round(screenCover * 100);

            // A known overlay name whose executable is signed (or whose path could not be read).
            if (trustedOverlay)
                verdicts.Add(new WindowVerdict(
                    WindowVerdictKind.KnownOverlay, Severity.Info,
                    "Bilinen overlay etkin: " + process,
                    $"Bilinen bir overlay uygulaması ekranın %{coveragePercent} kadarını kaplayan topmost bir katman kullanıyor."));
            else if (owner.IsTrusted)
            {
                // A trusted signed process; copies in a system path get no verdict here.
                if (!owner.IsSystemPath)
                    verdicts.Add(new WindowVerdict(
                        WindowVerdictKind.KnownOverlay, Severity.Info,
                        "İmzalı overlay penceresi: " + process,
                        $"Güvenilir imzalı bir süreç ekranın %{coveragePercent} kadarını kaplayan topmost bir katman kullanıyor."));
            }
            else
            {
                // This is the fall-through for anything neither a trusted overlay name nor a
                // trusted process, which includes processes whose path could not be read.
                verdicts.Add(new WindowVerdict(
                    WindowVerdictKind.Overlay, Severity.Medium,
                    "Şüpheli overlay penceresi: " + process,
                    $"'{title}' ({window.ClassName}) penceresi topmost + layered" +
                    (window.IsClickThrough ? " + tıklama geçirgen" : "") +
                    $" ve ekranın %{coveragePercent} kadarını kaplıyor. Harici ESP/overlay hileleri " +
                    "bu pencere düzenini kullanır." +
                    (spoofedOverlay ? " Süreç adı bilinen bir overlay'i andırıyor ancak dosya imzasız." : "") +
                    (owner.IsKnown ? "" : " Sahip sürecin yolu okunamadı.")));
            }
            // The flag is set even when a trusted process in a system path added no verdict, so
            // such a window also skips the hidden-topmost and unsigned-topmost checks.
            verdictIssued = true;
        }

        // A window counts as hidden when any one of these holds: not visible, cloaked, fully
        // transparent, or lying wholly outside the virtual screen.
        var offscreen = !window.Visible || window.Cloaked
            || window.Alpha == 0 || IsOffScreen(window, screen);
        // This check needs a readable, unsigned, untrusted, non-Java owner and a window that is
        // not a shell transient and is at least 100×100, so tiny helper windows stay out.
        if (!verdictIssued && offscreen
            && window.IsTopmost && owner.IsKnown && !owner.IsSigned && !owner.IsTrusted
            && !owner.IsJava && !systemWindow
            && window.Width >= 100 && window.Height >= 100)
        {
            // The state label follows the first reason that applies, in the order invisible,
            // cloaked, alpha 0, then off-screen.
            var state = !window.Visible
                ? "görünmez"
                : (window.Cloaked ? "cloaked" : (window.Alpha == 0 ? "alfa=0" : "ekran dışında"));
            verdicts.Add(new WindowVerdict(
                WindowVerdictKind.HiddenTopmost, Severity.Low,
                "Gizli topmost pencere: " + process,
                $"İmzasız sürece ait '{title}' ({window.ClassName}) penceresi topmost ama {state}. " +
                "Tuşla açılıp kapanan harici menüler bu durumda bekler."));
            verdictIssued = true;
        }

        // This check ignores verdictIssued and can stack on a capture-exclusion finding. Untitled
        // Java windows are skipped.
        if (owner.IsJava && !string.IsNullOrWhiteSpace(window.Title)
            && !IsNormalJavaWindowClass(window.ClassName))
        {
            verdicts.Add(new WindowVerdict(
                WindowVerdictKind.JavaForeignWindow, Severity.Low,
                "Java sürecinde beklenmeyen pencere sınıfı: " + window.ClassName,
                $"Java süreci '{title}' başlıklı, '{window.ClassName}' sınıfında bir pencereye sahip. " +
                "Bu sınıf LWJGL/GLFW/AWT tarafından oluşturulmaz; enjekte edilmiş bir DLL'in menüsü (ClickGUI/ImGui) olabilir."));
        }

        // This is the weakest finding, reached only when nothing above fired and the window is on
        // screen. Its size floor is 40×40 instead of 100×100.
        if (!verdictIssued && !offscreen && window.IsTopmost && owner.IsKnown && !owner.IsSigned
            && !owner.IsTrusted && !owner.IsJava && !systemWindow && window.Width >= 40 && window.Height >= 40)
        {
            verdicts.Add(new WindowVerdict(
                WindowVerdictKind.UnsignedTopmost, Severity.Low,
                "İmzasız sürece ait topmost pencere: " + process,
                $"'{title}' ({window.ClassName}) penceresi her zaman üstte ve sahibi imzasız bir süreç."));
        }

        return verdicts;
    }

    /// <summary>Share of the screen covered by the window (primary display as denominator).</summary>
    public static double ScreenCoverage(WindowInfo window, ScreenInfo screen)
    {
        // A primary display with no size gives 0 instead of dividing by zero.
        if (screen.PrimaryWidth <= 0 || screen.PrimaryHeight <= 0)
            return 0;

        // The window is clipped to the virtual screen, but the primary display's area is the
        // divisor, so on multiple monitors the result can exceed 1. For example, on a 1920×1080
        // primary, a window at (0,0)-(960,1080) gives 960·1080/(1920·1080) = 0.5.
        int left = Math.Max(window.Left, screen.VirtualLeft);
        int top = Math.Max(window.Top, screen.VirtualTop);
        int right = Math.Min(window.Right, screen.VirtualLeft + screen.VirtualWidth);
        int bottom = Math.Min(window.Bottom, screen.VirtualTop + screen.VirtualHeight);
        if (right <= left || bottom <= top)
            return 0;

        return (double)(right - left) * (bottom - top)
            / ((double)screen.PrimaryWidth * screen.PrimaryHeight);
    }

    /// <summary>Is the window entirely outside the virtual screen?</summary>
    public static bool IsOffScreen(WindowInfo window, ScreenInfo screen)
    {
        // A zero-sized window is never reported as off-screen, whatever its position.
        if (window.Width == 0 || window.Height == 0)
            return false;
        if (screen.VirtualWidth <= 0 || screen.VirtualHeight <= 0)
            return false;

        // Edges are exclusive, so a window whose right edge equals VirtualLeft, that is, just
        // touching the screen, counts as off-screen.
        return window.Right <= screen.VirtualLeft || window.Bottom <= screen.VirtualTop
            || window.Left >= screen.VirtualLeft + screen.VirtualWidth
            || window.Top >= screen.VirtualTop + screen.VirtualHeight;
    }

    /// <summary>Is the name one of the known overlay/recorder processes? (".exe" optional)</summary>
    public static bool IsKnownOverlayProcess(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;

        // The name is trimmed, then one trailing ".exe" is cut off before the case-insensitive
        // match. For example, " OBS64.EXE" becomes "OBS64", which matches "obs64".
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];

        foreach (var known in KnownOverlayProcesses)
            if (string.Equals(name, known, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// An empty class counts as normal, so no foreign-window verdict follows. Non-empty classes go
    /// through an exact match, then a prefix match, then a substring match on tooltips_class32.
    /// </summary>
    public static bool IsNormalJavaWindowClass(string className)
    {
        if (string.IsNullOrEmpty(className))
            return true;

        foreach (var normal in NormalJavaClasses)
            if (string.Equals(className, normal, StringComparison.OrdinalIgnoreCase))
                return true;
        foreach (var prefix in NormalJavaClassPrefixes)
            if (className.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        return className.Contains("tooltips_class32", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Is the window class one of the shell/menu/IME/thumbnail transients?</summary>
    public static bool IsBenignSystemClass(string className)
    {
        // Unlike the Java check, an empty class is not benign here, so it cannot hide a window
        // from the topmost verdicts.
        if (string.IsNullOrEmpty(className))
            return false;

        foreach (var benign in BenignSystemClasses)
            if (string.Equals(className, benign, StringComparison.OrdinalIgnoreCase))
                return true;
        // The BroadcastEventWindow check is a prefix match, so class names that carry text after
        // this prefix also count as benign.
        return className.Contains("tooltips_class32", StringComparison.OrdinalIgnoreCase)
            || className.StartsWith(".NET-BroadcastEventWindow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Detail-panel summary for raw enumeration evidence.</summary>
    public static string FormatRaw(WindowInfo window) =>
        $"hwnd=0x{window.Handle:X} | title={window.Title} | class={window.ClassName} | " +
        $"style=0x{window.Style:X8} | exstyle=0x{window.ExStyle:X8} | " +
        $"rect=({window.Left},{window.Top})-({window.Right},{window.Bottom}) | " +
        $"alpha={(window.Alpha.HasValue ? window.Alpha.Value.ToString() : "-")} | " +
        $"affinity=0x{window.DisplayAffinity:X} | visible={window.Visible} | cloaked={window.Cloaked}";
}
