using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace FenvaRix;

/// <summary>Die Windows-Sitzungen (WTS): Id, angemeldeter Benutzer (SID), aktiv, gesperrt.</summary>
[SupportedOSPlatform("windows")]
public sealed class WtsSitzungen : ISitzungen
{
    public IReadOnlyList<WtsSitzung> Alle()
    {
        if (!WTSEnumerateSessionsW(0, 0, 1, out var puffer, out var anzahl))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var liste = new List<WtsSitzung>();
        try
        {
            var groesse = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < anzahl; i++)
            {
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(puffer + i * groesse);
                var sid = s.SessionId == 0 ? null : BenutzerSid(s.SessionId);
                liste.Add(new WtsSitzung(s.SessionId, sid, s.State == 0 /* WTSActive */, Gesperrt(s.SessionId)));
            }
        }
        finally { WTSFreeMemory(puffer); }
        return liste;
    }

    private static string? Text(int sitzung, int klasse)
    {
        if (!WTSQuerySessionInformationW(0, sitzung, klasse, out var p, out _)) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { WTSFreeMemory(p); }
    }

    private static string? BenutzerSid(int sitzung)
    {
        var name = Text(sitzung, 5 /* WTSUserName */);
        if (string.IsNullOrEmpty(name)) return null;
        var domaene = Text(sitzung, 7 /* WTSDomainName */);
        try
        {
            return new NTAccount(string.IsNullOrEmpty(domaene) ? name : domaene + "\\" + name)
                .Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException) { return null; }
    }

    /// <summary>WTSSessionInfoEx, SessionFlags: 0 = gesperrt. Nicht lesbar = nicht gesperrt.</summary>
    private static bool Gesperrt(int sitzung)
    {
        if (!WTSQuerySessionInformationW(0, sitzung, 25 /* WTSSessionInfoEx */, out var p, out var laenge)) return false;
        try { return laenge >= 20 && Marshal.ReadInt32(p, 16) == 0; }
        finally { WTSFreeMemory(p); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(nint server, int reserviert, int version, out nint info, out int anzahl);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, int sitzung, int klasse, out nint puffer, out int laenge);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint p);
}

/// <summary>Die Prozesse einer Sitzung, wie der Dienst sie selbst sieht, und das Beenden durch den Dienst.</summary>
[SupportedOSPlatform("windows")]
public sealed class DienstProzesseWindows : IDienstProzesse
{
    public IReadOnlyList<WaechterProzess> Sitzung(int sitzung)
    {
        var liste = new List<WaechterProzess>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                try
                {
                    if (p.SessionId == sitzung) liste.Add(new WaechterProzess(p.Id, p.ProcessName + ".exe", sitzung));
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
            }
        return liste;
    }

    public bool Beenden(int pid, string erwarteterName, int sitzung)
    {
        if (pid == Environment.ProcessId) return false;
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.SessionId != sitzung || !string.Equals(p.ProcessName + ".exe", erwarteterName,
                    StringComparison.OrdinalIgnoreCase)) return false;
            p.Kill();
            return p.WaitForExit(5000);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }
}

/// <summary>Startet den Helfer in der Sitzung des Kindes: mit dessen Token und dessen Umgebung, nie als SYSTEM.</summary>
[SupportedOSPlatform("windows")]
public sealed class HelferStarterWindows(string exe, IHelferStartNativ nativ) : IHelferStarter
{
    public HelferStarterWindows(string exe) : this(exe, new HelferStartNativWindows()) { }

    public bool Starten(int sitzung)
    {
        if (sitzung == 0 || !File.Exists(exe)) return false;
        if (!nativ.Token(sitzung, out var token)) return false;
        try
        {
            if (!nativ.Umgebung(token, out var umgebung)) return false;
            try
            {
                return nativ.Prozess(token, exe, $"\"{exe}\" --waechter-helfer --versteckt", umgebung,
                    Path.GetDirectoryName(exe)!);
            }
            finally { nativ.UmgebungFreigeben(umgebung); }
        }
        finally { nativ.TokenFreigeben(token); }
    }
}

/// <summary>WTSQueryUserToken, CreateEnvironmentBlock, CreateProcessAsUser.</summary>
[SupportedOSPlatform("windows")]
public sealed class HelferStartNativWindows : IHelferStartNativ
{
    public bool Token(int sitzung, out nint token) => WTSQueryUserToken(sitzung, out token);

    public bool Umgebung(nint token, out nint umgebung) => CreateEnvironmentBlock(out umgebung, token, false);

    public bool Prozess(nint token, string exe, string zeile, nint umgebung, string ordner)
    {
        var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
        // The command line goes in a writable buffer: CreateProcess may change it in place.
        if (!CreateProcessAsUserW(token, exe, new System.Text.StringBuilder(zeile), 0, 0, false,
                0x400 /* CREATE_UNICODE_ENVIRONMENT */ | 0x08000000 /* CREATE_NO_WINDOW */,
                umgebung, ordner, ref si, out var pi))
            return false;
        WaechterPipe.CloseHandle(pi.hThread);
        WaechterPipe.CloseHandle(pi.hProcess);
        return true;
    }

    public void UmgebungFreigeben(nint umgebung) { if (umgebung != 0) DestroyEnvironmentBlock(umgebung); }

    public void TokenFreigeben(nint token) { if (token != 0) WaechterPipe.CloseHandle(token); }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sitzung, out nint token);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint umgebung, nint token, bool erben);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint umgebung);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(nint token, string exe, System.Text.StringBuilder zeile, nint pa, nint ta,
        bool erben, int flags, nint umgebung, string ordner, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
}

/// <summary>Die wache Zeit seit dem Start von Windows (ohne Schlaf/Standby) in 100-ns-Schritten.</summary>
[SupportedOSPlatform("windows")]
public static class WachQuelleWindows
{
    public static long? Lesen() => QueryUnbiasedInterruptTime(out var t) ? (long)t : null;

    [DllImport("kernel32.dll")]
    private static extern bool QueryUnbiasedInterruptTime(out ulong zeit);
}

/// <summary>
/// Uhr, die Schlaf und Standby nicht mitzaehlt. Faellt die Quelle aus, zaehlt sie streng die
/// verstrichene Zeit weiter (einmal protokolliert); kommt die Quelle wieder, geht es ohne Sprung weiter.
/// Nie rueckwaerts.
/// </summary>
public sealed class WachUhr(Func<long?> quelle, Func<TimeSpan> verstrichen, Action<string> log)
{
    private readonly Lock sync = new();
    private TimeSpan? letzter;
    private TimeSpan letzteVerstrichen;
    private TimeSpan versatz;

    public bool Ausgefallen { get; private set; }

    public TimeSpan Jetzt()
    {
        lock (sync)
        {
            var v = verstrichen();
            long? q;
            try { q = quelle(); } catch (Exception e) when (e is not OutOfMemoryException) { q = null; }
            TimeSpan wert;
            if (q is { } ticks)
            {
                if (Ausgefallen || letzter == null)
                {
                    // Continue from the last value, so an outage never jumps.
                    versatz = letzter is { } l ? l - TimeSpan.FromTicks(ticks) : TimeSpan.Zero;
                    if (Ausgefallen) Melden("Wach-Uhr: Quelle wieder da, ohne Schlaf weiter");
                    Ausgefallen = false;
                }
                wert = TimeSpan.FromTicks(ticks) + versatz;
            }
            else
            {
                if (!Ausgefallen) Melden("Wach-Uhr: Quelle ausgefallen, die verstrichene Zeit zaehlt");
                Ausgefallen = true;
                wert = letzter is { } l ? l + (v - letzteVerstrichen) : v;
            }
            if (letzter is { } vorher && wert < vorher) wert = vorher;
            letzter = wert;
            letzteVerstrichen = v;
            return wert;
        }
    }

    private void Melden(string text)
    {
        try { log(text); } catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>Die verstrichene Zeit seit dem Start, Schlaf eingeschlossen.</summary>
    public static TimeSpan Verstrichen() => TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>Die Uhr des Dienstes: unter Windows die wache Zeit, sonst die verstrichene.</summary>
    public static Func<TimeSpan> Standard(Action<string> log) =>
        OperatingSystem.IsWindows() ? new WachUhr(WachQuelleWindows.Lesen, Verstrichen, log).Jetzt : Verstrichen;
}
