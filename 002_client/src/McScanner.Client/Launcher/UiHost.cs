using Microsoft.Web.WebView2.Core;

namespace McScanner.Client.Launcher;

/// <summary>Where the launcher's page is shown.</summary>
public enum UiHost
{
	/// <summary>The app window (WebView2).</summary>
	Webview,

	/// <summary>The default browser.</summary>
	Browser,

	/// <summary><c>--no-browser</c>: nothing is opened; the address is in <c>son-oturum.txt</c>.</summary>
	None,
}

public static class UiHostSelector
{
	/// <summary>Is the WebView2 runtime installed? Off Windows its loader is missing, so never.</summary>
	public static bool RuntimeAvailable(out string? version)
	{
		version = null;
		try
		{
			version = CoreWebView2Environment.GetAvailableBrowserVersionString();
			return !string.IsNullOrEmpty(version);
		}
		catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or DllNotFoundException
			or EntryPointNotFoundException or BadImageFormatException or System.Runtime.InteropServices.COMException)
		{
			return false;
		}
	}

	public static UiHost Choose(bool runtimeAvailable, bool forceBrowser, bool noBrowser) =>
		noBrowser ? UiHost.None
		: forceBrowser || !runtimeAvailable ? UiHost.Browser
		: UiHost.Webview;
}
