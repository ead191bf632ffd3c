using McScanner.Core;
using McScanner.Core.Analysis;
using McScanner.Core.Modules;
using McScanner.Signatures;

namespace McScanner.Tests;

public class WindowTests
{
    private const long Topmost = WindowAnalyzer.WS_EX_TOPMOST, Layered = WindowAnalyzer.WS_EX_LAYERED,
        ClickThrough = WindowAnalyzer.WS_EX_TRANSPARENT;

    private static readonly ScreenInfo Screen = ScreenInfo.Single(1920, 1080);

    private static WindowInfo Window(int pid, string title, string className, long exStyle,
        int left = 0, int top = 0, int right = 1920, int bottom = 1080, uint affinity = 0) =>
        new(0x1000 + pid, title, className, pid, true, 0x14000000, exStyle, left, top, right, bottom, 255, affinity, false);

    private static WindowOwner Unsigned(string name) => new(name, @"C:\Users\p\Desktop\" + name, false, false, false, false);

    private static List<Finding> Run(SignatureDatabase db,
        Func<int, WindowOwner> ownerOf, params WindowInfo[] windows)
    {
        var module = new WindowModule(new ScanContext(db));
        module.Evaluate(windows, Screen, ownerOf, CancellationToken.None);
        return module.Snapshot().ToList();
    }

    [Fact]
    public void Evaluate_ReportsClickThroughOverlayAndCaptureHiddenWindow_WithPidOwnerAndTopmost()
    {
        var overlay = Window(10, "", "esp_overlay", Topmost | Layered | ClickThrough);
        var hidden = Window(11, "Menu", "Qt5QWindowIcon", 0, 100, 100, 700, 500, WindowAnalyzer.WDA_EXCLUDEFROMCAPTURE);
        var findings = Run(SignatureDatabase.Empty, pid => Unsigned(pid == 10 ? "esp.exe" : "menu.exe"), overlay, hidden);

        var over = Assert.Single(findings, f => f.Title == "Şüpheli overlay penceresi: esp.exe");
        Assert.Equal(Severity.Medium, over.Severity);
        Assert.Equal(10, over.Evidence.Pid);
        Assert.Equal(@"C:\Users\p\Desktop\esp.exe", over.Evidence.Path);
        Assert.Equal("evet", over.Evidence.Extra["topmost"]);
        Assert.Equal(WindowAnalyzer.FormatRaw(overlay), over.Evidence.Raw);

        var capture = Assert.Single(findings, f => f.Title == "Ekran kaydından gizlenen pencere: menu.exe");
        Assert.Equal(Severity.High, capture.Severity);
        Assert.Equal("hayır", capture.Evidence.Extra["topmost"]);
        Assert.Contains(findings, f => f.Title == "Pencere özeti" && f.Description.StartsWith("2 üst düzey pencere okundu; 2 tanesi"));

        // The resolver tiers on what the module set: a topmost non-Java owner is B, the rest C.
        var resolver = new FindingContextResolver();
        var context = new FindingContext { JavaPids = new() { 99 } };
        Assert.Equal(EvidenceTier.B, resolver.ResolveAsync(over, context).Result);
        Assert.Equal(EvidenceTier.C, resolver.ResolveAsync(capture, context).Result);
    }

    [Fact]
    public void Evaluate_SeparatesTrustedJavaSmallAndOffscreenWindows_AndMatchesTitlesOfInterestingWindowsOnly()
    {
        var owners = new Dictionary<int, WindowOwner>
        {
            [1] = new("Discord.exe", @"C:\Users\p\AppData\Local\Discord\Discord.exe", false, true, true, false),
            [2] = new("javaw.exe", @"C:\Java\bin\javaw.exe", true, true, true, false),
            [3] = Unsigned("small.exe"),
            [4] = Unsigned("ghost.exe"),
        };
        var findings = Run(SignatureDatabase.LoadDefault(), pid => owners.GetValueOrDefault(pid) ?? WindowOwner.Unknown(),
            Window(1, "Discord Overlay", "Chrome_WidgetWin_1", Topmost | Layered | ClickThrough),
            Window(2, "Minecraft 1.21", "GLFW30", 0),
            Window(2, "ClickGUI", "ImGui Platform", Topmost | Layered | ClickThrough),
            Window(3, "", "small", Topmost | Layered | ClickThrough, 0, 0, 400, 300),
            Window(4, "", "ghost", Topmost, -5000, -5000, -4000, -4000),
            Window(5, "Cheat Engine 7.5", "Window", Topmost),
            Window(6, "Cheat Engine indir - Tarayıcı", "Chrome_WidgetWin_1", 0));

        var titles = findings.Where(f => f.Title != "Pencere özeti").Select(f => (f.Title, f.Severity)).ToList();
        Assert.Equal(new[]
        {
            ("Bilinen overlay etkin: Discord.exe", Severity.Info),
            ("Java sürecinde beklenmeyen pencere sınıfı: ImGui Platform", Severity.Low),
            ("İmzasız sürece ait topmost pencere: small.exe", Severity.Low),
            ("Gizli topmost pencere: ghost.exe", Severity.Low),
            ("Bilinen pencere açık: Cheat Engine 7.5", Severity.High),
        }, titles);
        var signature = Assert.Single(findings, f => f.SignatureId == "window.cheatengine");
        Assert.Equal(5, signature.Evidence.Pid);
        Assert.Contains(findings, f => f.Title == "Pencere özeti" && f.Description.Contains("6 tanesi"));
    }
}
