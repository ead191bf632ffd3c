using System;

namespace McScanner.Core.Analysis;

/// <summary>
/// One top-level window, captured cheaply and platform-independently. Overlay windows are
/// typically topmost, borderless and click-through, and every one of those traits is a
/// number or a flag here. Coordinates are virtual-desktop pixels.
/// <para>
/// Immutable. Styles are stored raw and decoded through the typed properties, so callers
/// never re-derive WS_EX_* bits.
/// </para>
/// </summary>
public sealed record WindowInfo(
    long Handle,         // HWND; platform-specific, never interpreted outside the backend
    string Title,
    string ClassName,
    int Pid,
    bool Visible,
    long Style,          // raw GWL_STYLE
    long ExStyle,        // raw GWL_EXSTYLE
    int Left, int Top, int Right, int Bottom,
    byte? Alpha,         // LWA_ALPHA opacity, when the window is layered
    uint DisplayAffinity, // GetWindowDisplayAffinity: WDA_* - 1/0x11 means screen-capture-excluded
    bool Cloaked)        // DWMWA_CLOAKED (visible but invisible to the compositor)
{
    public int Width => Math.Max(0, Right - Left);
    public int Height => Math.Max(0, Bottom - Top);

    public bool IsTopmost => (ExStyle & WindowAnalyzer.WS_EX_TOPMOST) != 0;
    public bool IsLayered => (ExStyle & WindowAnalyzer.WS_EX_LAYERED) != 0;
    public bool IsClickThrough => (ExStyle & WindowAnalyzer.WS_EX_TRANSPARENT) != 0;
    public bool IsNoActivate => (ExStyle & WindowAnalyzer.WS_EX_NOACTIVATE) != 0;
    public bool IsToolWindow => (ExStyle & WindowAnalyzer.WS_EX_TOOLWINDOW) != 0;

    /// <summary>WDA_MONITOR (1) or WDA_EXCLUDEFROMCAPTURE (0x11): the window is marked not
    /// to appear in screenshots/recordings.</summary>
    public bool IsCaptureExcluded => DisplayAffinity is WindowAnalyzer.WDA_MONITOR or WindowAnalyzer.WDA_EXCLUDEFROMCAPTURE;
}

/// <summary>
/// The geometry of the primary display and the virtual desktop.
/// <see cref="Single"/> builds a one-monitor layout from a width and height.
/// </summary>
public sealed record ScreenInfo(int PrimaryWidth, int PrimaryHeight,
                                int VirtualLeft, int VirtualTop,
                                int VirtualWidth, int VirtualHeight)
{
    public static ScreenInfo Single(int width, int height)
        => new(width, height, 0, 0, width, height);
}
