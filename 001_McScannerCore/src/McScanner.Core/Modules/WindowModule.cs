using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using McScanner.Core.Analysis;
using McScanner.Core.Native;
using McScanner.Signatures;

namespace McScanner.Core.Modules;

/// <summary>
/// M13 — Pencere & Overlay.
/// <c>EnumWindows</c> ile üst düzey pencereler (başlık, sınıf, sahip süreç, stiller, dikdörtgen, katman
/// alfası, görüntü yakalama ayarı), dwmapi ile cloaked durumu okunur; karar <see cref="WindowAnalyzer"/>'dadır.
/// </summary>
public sealed class WindowModule : ScanModuleBase
{
    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    private const uint LWA_ALPHA = 0x2;
    private const int DWMWA_CLOAKED = 14;
    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLengthW(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool GetLayeredWindowAttributes(nint hwnd, out uint key, out byte alpha, out uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    public WindowModule(ScanContext context) : base(context)
    {
    }

    public override string Id => "M13";
    public override string Name => "Pencere & Overlay";
    public override string Category => Categories.ExternalTool;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var windows = new List<WindowInfo>();
        if (!Try("pencere listesi", () => windows.AddRange(EnumerateWindows())))
        {
            return;
        }
        var screen = new ScreenInfo(
            GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN),
            GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
            GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

        var processes = await Context.GetProcessesAsync(ct).ConfigureAwait(false);
        var byPid = new Dictionary<int, ProcessInfo>();
        foreach (var process in processes)
        {
            byPid[process.Pid] = process;
        }

        // Sahip süreç bir kez çözülür: imza doğrulaması pahalıdır.
        var owners = new Dictionary<int, WindowOwner>();
        WindowOwner OwnerOf(int pid)
        {
            if (owners.TryGetValue(pid, out var owner))
            {
                return owner;
            }
            if (!byPid.TryGetValue(pid, out var process))
            {
                return owners[pid] = WindowOwner.Unknown();
            }
            var signature = Context.Authenticode.Verify(process.Path ?? "");
            return owners[pid] = new WindowOwner(
                process.Name,
                process.Path,
                process.IsJava(Options),
                IsTrusted: signature.IsValid && Context.Whitelist.IsTrustedSigner(signature.Signer),
                IsSigned: signature.IsValid,
                IsSystemPath: PathUtil.Classify(process.Path) == PathZone.Windows);
        }

        Evaluate(windows, screen, OwnerOf, ct);
    }

    /// <summary>
    /// Pencereleri değerlendirir: her pencere imza veritabanıyla eşlenir; ilgi çekici olanlar
    /// (Java'ya ait, topmost ya da görüntü yakalama ayarlı) sahibinin güven düzeyiyle
    /// <see cref="WindowAnalyzer.Evaluate"/>'ten geçer ve her karar bir bulgu olur.
    /// </summary>
    public void Evaluate(IReadOnlyList<WindowInfo> windows, ScreenInfo screen, Func<int, WindowOwner> ownerOf,
        CancellationToken ct)
    {
        var examined = new List<WindowInfo>();
        int verdictCount = 0;

        Evidence NewEvidence(WindowInfo window, WindowOwner owner)
        {
            return new Evidence { Path = owner.Path, Pid = window.Pid, Raw = WindowAnalyzer.FormatRaw(window) }
                .With("topmost", window.IsTopmost ? "evet" : "hayır")
                .With("surec", owner.ProcessName ?? "");
        }

        foreach (var window in windows)
        {
            ct.ThrowIfCancellationRequested();

            var owner = ownerOf(window.Pid);
            if (!WindowAnalyzer.IsInteresting(window, owner.IsJava))
            {
                continue;
            }
            examined.Add(window);
            foreach (var entry in WindowAnalyzer.MatchSignatures(Signatures, window))
            {
                AddSignature(entry,
                    $"Bilinen pencere açık: {PathUtil.Truncate(window.Title, 60)}",
                    $"{owner.ProcessName ?? "Bilinmeyen süreç"} (PID {window.Pid}) sürecinin penceresi imza veritabanıyla eşleşti ({entry.Client}).",
                    NewEvidence(window, owner));
            }
            foreach (var verdict in WindowAnalyzer.Evaluate(window, owner, screen))
            {
                verdictCount++;
                Add(verdict.Severity, verdict.Title, verdict.Description, NewEvidence(window, owner)
                    .With("karar", verdict.Kind.ToString()));
            }
        }

        Add(Severity.Info, "Pencere özeti",
            $"{windows.Count} üst düzey pencere okundu; {examined.Count} tanesi (Java'ya ait, topmost ya da görüntü yakalama ayarlı) incelendi, "
            + $"{verdictCount} karar çıktı. Ekran: {screen.PrimaryWidth}x{screen.PrimaryHeight}.",
            new Evidence
            {
                Raw = string.Join(Environment.NewLine, examined.Take(80).Select(WindowAnalyzer.FormatRaw)),
            }.With("key", "window-summary"));
    }

    private static List<WindowInfo> EnumerateWindows()
    {
        var handles = new List<nint>();
        if (!EnumWindows((hwnd, _) => { handles.Add(hwnd); return true; }, 0))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        var windows = new List<WindowInfo>(handles.Count);
        var text = new StringBuilder(512);
        foreach (var hwnd in handles)
        {
            text.Clear();
            text.EnsureCapacity(Math.Min(GetWindowTextLengthW(hwnd), 4096) + 1);
            GetWindowTextW(hwnd, text, text.Capacity);
            var title = text.ToString();

            text.Clear();
            GetClassNameW(hwnd, text, 256);
            var className = text.ToString();

            GetWindowThreadProcessId(hwnd, out var pid);
            long style = IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, GWL_STYLE) : (uint)GetWindowLong32(hwnd, GWL_STYLE);
            long exStyle = IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, GWL_EXSTYLE) : (uint)GetWindowLong32(hwnd, GWL_EXSTYLE);
            GetWindowRect(hwnd, out var rect);

            byte? alpha = null;
            if ((exStyle & WindowAnalyzer.WS_EX_LAYERED) != 0
                && GetLayeredWindowAttributes(hwnd, out _, out var layeredAlpha, out var flags)
                && (flags & LWA_ALPHA) != 0)
            {
                alpha = layeredAlpha;
            }

            GetWindowDisplayAffinity(hwnd, out var affinity);
            var cloaked = DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloakedValue, sizeof(int)) == 0 && cloakedValue != 0;

            windows.Add(new WindowInfo(hwnd, title, className, (int)pid, IsWindowVisible(hwnd), style, exStyle,
                rect.Left, rect.Top, rect.Right, rect.Bottom, alpha, affinity, cloaked));
        }

        return windows;
    }
}
