using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using static McScanner.Client.Launcher.WindowNative;

namespace McScanner.Client.Launcher;

/// <summary>
/// The app window: a plain Win32 window on its own STA thread hosting a WebView2 controller
/// on the launcher's page.
/// </summary>
public static class MainWindow
{
	private const string ClassName = "renretra.main";

	/// <summary>Opens the window on <paramref name="url"/>; <paramref name="onClosed"/> runs when the
	/// user closes it; <paramref name="onFallback"/> when the page goes to the browser instead.
	/// Returns the action that closes it.</summary>
	public static Action Show(string url, Action onClosed, Action onFallback)
	{
		nint window = 0;
		using var ready = new ManualResetEventSlim();
		var thread = new Thread(() => Run(url, onClosed, onFallback, h => { window = h; ready.Set(); }))
		{
			IsBackground = true,
			Name = "renretra-window",
		};
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		ready.Wait();
		return () => { if (window != 0) PostMessageW(window, WM_CLOSE, 0, 0); };
	}

	private static void Run(string url, Action onClosed, Action onFallback, Action<nint> created)
	{
		CoreWebView2Controller? controller = null;
		var notify = true;
		nint window = 0;

		void Fit()
		{
			if (controller is null || !GetClientRect(window, out var r)) return;
			controller.Bounds = new System.Drawing.Rectangle(0, 0, r.Right - r.Left, r.Bottom - r.Top);
		}

		// The window or its WebView2 could not be started after all: the page opens in the browser instead and
		// the launcher goes on as it does there.
		void Fallback()
		{
			notify = false;
			onFallback();
			try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
			catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
			DestroyWindow(window);
		}

		WndProc proc = (hwnd, msg, wParam, lParam) =>
		{
			if (msg == WM_SIZE) Fit();
			else if (msg == WM_DESTROY)
			{
				controller?.Close();
				PostQuitMessage(0);
			}
			return DefWindowProcW(hwnd, msg, wParam, lParam);
		};

		try
		{
			Register(ClassName, proc);
			window = CreateWindowExW(0, ClassName, "renretra scanner", WS_OVERLAPPEDWINDOW | WS_VISIBLE,
				CW_USEDEFAULT, CW_USEDEFAULT, 1100, 780, 0, 0, GetModuleHandleW(null), 0);
		}
		finally
		{
			created(window);
		}
		if (window == 0) { Fallback(); return; }

		var dataFolder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renretra", "WebView2");
		// Continuations run on this thread: WebView2 completes its calls from this thread's messages.
		CoreWebView2Environment.CreateAsync(null, dataFolder).ContinueWith(env =>
		{
			if (!env.IsCompletedSuccessfully) { Fallback(); return; }
			env.Result.CreateCoreWebView2ControllerAsync(window).ContinueWith(made =>
			{
				if (!made.IsCompletedSuccessfully) { Fallback(); return; }
				controller = made.Result;
				Fit();
				controller.CoreWebView2.Navigate(url);
			}, TaskContinuationOptions.ExecuteSynchronously);
		}, TaskContinuationOptions.ExecuteSynchronously);

		RunLoop();
		GC.KeepAlive(proc);
		if (notify) onClosed();
	}
}
