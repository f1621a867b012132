/*
 * Returns icon handles in the system's large and small icon sizes, each size read from
 * GetSystemMetrics. It loads resource 32512 from the running module with the shared flag and falls
 * back to the system application icon when that gives no handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenvaRix;

// Symbol von FamilyGuard.exe: LoadImageW laedt das Icon in der Systemgroesse,
// gelingt das nicht, liefert LoadIconW das Standard-Anwendungssymbol.
[SupportedOSPlatform("windows")]
public static class ProgrammSymbol
{
    private const int ResourceId = 32512; // Win32-Standard-Icon
    private const uint ImageIcon = 1;
    private const uint LrShared = 0x8000;
    private const int SmCxIcon = 11, SmCyIcon = 12, SmCxSmIcon = 49, SmCySmIcon = 50; // Icon gross/klein

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint inst, nint name, uint typ, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint LoadIconW(nint inst, nint name);

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandleW(nint n);

    public static nint Gross() => Laden(GetSystemMetrics(SmCxIcon), GetSystemMetrics(SmCyIcon));
    public static nint Klein() => Laden(GetSystemMetrics(SmCxSmIcon), GetSystemMetrics(SmCySmIcon));

    private static nint Laden(int breite, int hoehe)
    {
        try
        {
            // With a null argument, GetModuleHandleW returns the handle of the running executable.
            // Because LR_SHARED is set, the system manages the handle, so callers do not destroy
            // it.
            var icon = LoadImageW(GetModuleHandleW(nint.Zero), ResourceId, ImageIcon, breite, hoehe, LrShared);
            if (icon != nint.Zero)
            {
                return icon;
            }
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            // A missing user32 entry point or DLL also ends in the default icon. The return below
            // covers the case where LoadImageW gives a zero handle.
            return Standard();
        }
        return Standard();
    }

    private static nint Standard() => LoadIconW(nint.Zero, ResourceId);
}
