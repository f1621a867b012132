using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenvaRix;

/// <summary>
/// Das echte <see cref="IWaechterSystem"/> auf dem Kinder-PC: Uhr, Vordergrundfenster, Leerlauf,
/// Sperrbildschirm und die Prozesse der eigenen Sitzung (user32/kernel32).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WaechterSystemWindows : IWaechterSystem
{
    private readonly Func<TimeSpan> wach;
    private readonly LeerlaufOhneSchlaf leerlauf = new();
    private readonly System.Threading.Lock sync = new();

    public WaechterSystemWindows(Action<string> log) => wach = WachUhr.Standard(log);

    public DateTimeOffset WallNow => DateTimeOffset.Now;

    // GetTickCount64 zaehlt auch im Standby weiter; die Wachzeit ohne Schlaf kommt aus der Wach-Uhr.
    public TimeSpan Monotonic => WachUhr.Verstrichen();

    public TimeSpan WachZeit => wach();

    public int OwnSessionId { get; } = Process.GetCurrentProcess().SessionId;

    public int OwnPid => Environment.ProcessId;

    public WaechterProzess? Foreground()
    {
        var fenster = GetForegroundWindow();
        if (fenster == IntPtr.Zero || GetWindowThreadProcessId(fenster, out var pid) == 0 || pid == 0) return null;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return new WaechterProzess(p.Id, Name(p), p.SessionId, true);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    public TimeSpan Idle()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        lock (sync) return leerlauf.Korrigieren(info.dwTime, unchecked((uint)Environment.TickCount), WachZeit);
    }

    // Im gesperrten Zustand ist der Anmeldedesktop der Eingabedesktop und fuer die Sitzung nicht zu oeffnen.
    public bool SessionLocked()
    {
        var desktop = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
        if (desktop == IntPtr.Zero) return true;
        CloseDesktop(desktop);
        return false;
    }

    public IReadOnlyList<WaechterProzess> Processes()
    {
        var mitFenster = SichtbareFenster().Select(f => f.Pid).ToHashSet();
        var liste = new List<WaechterProzess>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { liste.Add(new WaechterProzess(p.Id, Name(p), p.SessionId, mitFenster.Contains(p.Id))); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        return liste;
    }

    public bool Kill(int pid, string expectedName)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Nur derselbe Prozess: eine inzwischen neu vergebene Pid mit anderem Namen bleibt unberuehrt.
            if (p.SessionId != OwnSessionId || !GleicherName(p, expectedName)) return false;
            p.Kill();
            return p.WaitForExit(2000);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException) { return false; }
    }

    // Hoeflich: WM_CLOSE an die sichtbaren Fenster des Prozesses; das Programm darf noch speichern.
    public bool Schliessen(int pid, string expectedName)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.SessionId != OwnSessionId || !GleicherName(p, expectedName)) return false;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return false; }
        var gefragt = false;
        foreach (var (fenster, _) in SichtbareFenster().Where(f => f.Pid == pid))
            gefragt |= PostMessage(fenster, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        return gefragt;
    }

    private static string Name(Process p) => p.Id is 0 or 4 ? p.ProcessName : p.ProcessName + ".exe";

    private static bool GleicherName(Process p, string erwartet) =>
        ScreenTimePolicy.NormalizeApp(Name(p)) == ScreenTimePolicy.NormalizeApp(erwartet);

    private static List<(IntPtr Fenster, int Pid)> SichtbareFenster()
    {
        var liste = new List<(IntPtr, int)>();
        EnumWindows((f, _) =>
        {
            if (IsWindowVisible(f) && GetWindowThreadProcessId(f, out var pid) != 0) liste.Add((f, (int)pid));
            return true;
        }, IntPtr.Zero);
        return liste;
    }

    private const uint DESKTOP_SWITCHDESKTOP = 0x0100, WM_CLOSE = 0x0010;

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    private delegate bool EnumWindowsProc(IntPtr fenster, IntPtr lParam);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr fenster, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [DllImport("user32.dll")] private static extern IntPtr OpenInputDesktop(uint flags, bool erben, uint zugriff);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc rueckruf, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr fenster);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr fenster, uint nachricht, IntPtr wParam, IntPtr lParam);
}
