using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenvaRix;

/// <summary>
/// Die Win32-Teile eines eigenen Fensters mit Nachrichtenschleife, die das Kinderfenster und das
/// Infobereich-Symbol des Helfers gemeinsam brauchen.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Win32Fenster
{
    internal delegate nint WndProcDelegate(nint h, uint msg, nint w, nint l);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WNDCLASS
    {
        public uint style;
        public WndProcDelegate lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern ushort RegisterClassW(ref WNDCLASS k);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint CreateWindowExW(int exStil, string klasse, string titel, uint stil, int x, int y, int b, int h,
        nint eltern, nint menue, nint instanz, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint DefWindowProcW(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll")]
    internal static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint DispatchMessageW(ref MSG m);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandleW(string? name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int MessageBoxW(nint h, string text, string titel, uint typ);
}
