using System.Runtime.InteropServices;

namespace McScanner.Client.Launcher;

/// <summary>The few user32 calls the launcher's two plain Win32 windows need.</summary>
internal static class WindowNative
{
	public const uint WM_DESTROY = 0x0002;
	public const uint WM_SIZE = 0x0005;
	public const uint WM_CLOSE = 0x0010;
	public const uint WM_SETFONT = 0x0030;
	public const uint WS_OVERLAPPEDWINDOW = 0x00CF0000;
	public const uint WS_POPUP = 0x80000000;
	public const uint WS_VISIBLE = 0x10000000;
	public const uint WS_CHILD = 0x40000000;
	public const uint WS_BORDER = 0x00800000;
	public const uint WS_EX_TOPMOST = 0x00000008;
	public const uint WS_EX_TOOLWINDOW = 0x00000080;
	public const uint SS_CENTER = 0x00000001;
	public const int CW_USEDEFAULT = unchecked((int)0x80000000);

	public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WNDCLASSEX
	{
		public uint cbSize;
		public uint style;
		public nint lpfnWndProc;
		public int cbClsExtra;
		public int cbWndExtra;
		public nint hInstance;
		public nint hIcon;
		public nint hCursor;
		public nint hbrBackground;
		public string? lpszMenuName;
		public string lpszClassName;
		public nint hIconSm;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct MSG
	{
		public nint hwnd;
		public uint message;
		public nint wParam;
		public nint lParam;
		public uint time;
		public int x;
		public int y;
		public uint lPrivate;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern ushort RegisterClassExW(ref WNDCLASSEX wc);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
		int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);

	[DllImport("user32.dll")]
	private static extern bool TranslateMessage(ref MSG msg);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern nint DispatchMessageW(ref MSG msg);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

	[DllImport("user32.dll")]
	public static extern void PostQuitMessage(int code);

	[DllImport("user32.dll")]
	public static extern bool DestroyWindow(nint hwnd);

	[DllImport("user32.dll")]
	public static extern bool GetClientRect(nint hwnd, out RECT rect);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern bool SetWindowTextW(nint hwnd, string text);

	[DllImport("user32.dll")]
	public static extern int GetSystemMetrics(int index);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern nint LoadCursorW(nint instance, nint name);

	[DllImport("gdi32.dll")]
	private static extern nint GetStockObject(int index);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	public static extern nint GetModuleHandleW(string? name);

	/// <summary>Registers <paramref name="className"/> (once per process) with <paramref name="proc"/>,
	/// which the caller keeps alive for as long as the window lives.</summary>
	public static void Register(string className, WndProc proc)
	{
		var wc = new WNDCLASSEX
		{
			cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
			lpfnWndProc = Marshal.GetFunctionPointerForDelegate(proc),
			hInstance = GetModuleHandleW(null),
			hCursor = LoadCursorW(0, 32512), // IDC_ARROW
			hbrBackground = 6, // COLOR_WINDOW + 1
			lpszClassName = className,
		};
		RegisterClassExW(ref wc);
	}

	/// <summary>A child label in the default GUI font.</summary>
	public static nint Label(nint parent, string text, int x, int y, int width, int height)
	{
		var label = CreateWindowExW(0, "STATIC", text, WS_CHILD | WS_VISIBLE | SS_CENTER,
			x, y, width, height, parent, 0, GetModuleHandleW(null), 0);
		SendMessageW(label, WM_SETFONT, GetStockObject(17), 1); // DEFAULT_GUI_FONT
		return label;
	}

	/// <summary>Pumps this thread's messages until its window posts WM_QUIT.</summary>
	public static void RunLoop()
	{
		while (GetMessageW(out var msg, 0, 0, 0) > 0)
		{
			TranslateMessage(ref msg);
			DispatchMessageW(ref msg);
		}
	}
}
