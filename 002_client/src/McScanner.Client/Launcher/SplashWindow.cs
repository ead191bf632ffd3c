using static McScanner.Client.Launcher.WindowNative;

namespace McScanner.Client.Launcher;

/// <summary>
/// The small startup window shown until the page is up. Lives on its own thread with its
/// own message loop; <see cref="Show"/> returns null where there is no Windows desktop.
/// </summary>
public sealed class SplashWindow
{
	private const string ClassName = "renretra.splash";
	private const int Width = 420;
	private const int Height = 130;

	private nint _window;
	private nint _status;
	private WndProc? _proc;

	private SplashWindow() { }

	public static SplashWindow? Show(string version)
	{
		var splash = new SplashWindow();
		using var ready = new ManualResetEventSlim();
		var thread = new Thread(() => splash.Run(version, ready)) { IsBackground = true, Name = "renretra-splash" };
		thread.Start();
		ready.Wait();
		return splash._window != 0 ? splash : null;
	}

	private void Run(string version, ManualResetEventSlim ready)
	{
		try
		{
			_proc = (hwnd, msg, wParam, lParam) =>
			{
				if (msg == WM_DESTROY) PostQuitMessage(0);
				return DefWindowProcW(hwnd, msg, wParam, lParam);
			};
			Register(ClassName, _proc);
			var x = (GetSystemMetrics(0) - Width) / 2;
			var y = (GetSystemMetrics(1) - Height) / 2;
			_window = CreateWindowExW(WS_EX_TOPMOST | WS_EX_TOOLWINDOW, ClassName, "renretra scanner",
				WS_POPUP | WS_BORDER | WS_VISIBLE, x, y, Width, Height, 0, 0, GetModuleHandleW(null), 0);
			if (_window == 0) return;
			Label(_window, $"renretra scanner v{version}", 10, 28, Width - 20, 24);
			_status = Label(_window, "Başlatılıyor…", 10, 68, Width - 20, 24);
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
		{
			_window = 0;
			return;
		}
		finally
		{
			ready.Set();
		}
		RunLoop();
		GC.KeepAlive(_proc);
	}

	/// <summary>Shows <paramref name="text"/> under the title.</summary>
	public void Status(string text) => SetWindowTextW(_status, text);

	public void Close() => PostMessageW(_window, WM_CLOSE, 0, 0);
}
