using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static FenvaRix.Win32Fenster;
using System.Security.Principal;

namespace FenvaRix;

/// <summary>
/// Der Helfer in der Sitzung des Kindes (<c>--waechter-helfer [--versteckt]</c>, vom Dienst gestartet):
/// meldet Prozesse, Vordergrund und Leerlauf an den Dienst, fuehrt dessen Auftraege aus (Erinnerungen,
/// Sperrseite, Schliessen, Beenden), zeigt das Symbol im Infobereich mit Text und Menue und legt die
/// eigenen Symbole des Kindes an. Dazu die Erinnerungsprobe (<c>--waechter-erinnerung-probe</c>).
/// </summary>
[SupportedOSPlatform("windows")]
public static class WaechterHelferHost
{
    public static async Task<int> Run(string[] args)
    {
        var P = WaechterPfade.Standard();
        var konfig = WaechterKonfig.Lesen(P.Konfig);
        string? sid;
        using (var id = WindowsIdentity.GetCurrent()) sid = id.User?.Value;
        // Only the configured child account runs a helper; elsewhere there is nothing to report.
        if (!HelferKern.IstKind(konfig, sid))
        {
            WaechterCli.Log("waechter-helfer", "nicht das Kinderkonto - kein Helfer");
            return 0;
        }
        Action<string> log = s => WaechterCli.Log("waechter-helfer", s);
        var exe = Environment.ProcessPath!;
        var dienst = new PipeDienstVerbindung(WaechterDienstNamen.Pipe, s => s == 0, TimeSpan.FromSeconds(5));
        var kern = new HelferKern(new WaechterSystemWindows(log), dienst, new ErinnerungWindows(),
            KinderFensterOeffner.Verfuegbar() ? new KinderFensterOeffner(exe) : null);
        var shell = new InfobereichWindows();
        var symbol = new InfobereichSymbol(shell, WachUhr.Verstrichen, log,
            arg => Process.Start(new ProcessStartInfo(exe, arg) { UseShellExecute = false })?.Dispose());
        shell.Starten(symbol);
        var takt = new InfobereichTakt(dienst, symbol.Zeigen, () => symbol.Entfernen(), log);
        try { SymbolPflegeWindows.Helfer(P, log); }
        catch (Exception e) when (e is not OutOfMemoryException) { log("symbolpflege: " + e.GetType().Name); }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        try
        {
            while (!cts.IsCancellationRequested)
            {
                var r = kern.Takt();
                takt.Nach(r);
                if (!args.Contains("--versteckt"))
                    log((r.DienstErreichbar ? "dienst erreichbar" : "dienst nicht erreichbar") + " " + string.Join(",", r.Erledigt));
                await Task.Delay(Waechter.Takt, cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        symbol.Entfernen(endgueltig: true);
        return 0;
    }

    /// <summary>Zeigt eine Beispiel-Erinnerung in der angemeldeten Sitzung.</summary>
    public static int ErinnerungProbe()
    {
        new ErinnerungWindows().Zeigen(HelferKern.Titel, HelferKern.ErinnerungsText("warnung5", "minecraft.exe"));
        return 0;
    }
}

/// <summary>Erinnerungen als Hinweisfenster oben auf dem Bildschirm, je auf eigenem Faden, damit der Helfertakt weiterlaeuft.</summary>
[SupportedOSPlatform("windows")]
public sealed class ErinnerungWindows : IErinnerung
{
    private const uint Stil = 0x40000 /* MB_TOPMOST */ | 0x10000 /* MB_SETFOREGROUND */;

    public void Zeigen(string titel, string text) =>
        new Thread(() => Win32Fenster.MessageBoxW(0, text, titel, Stil | 0x40 /* MB_ICONINFORMATION */)).Start();

    public void Fragen(string titel, string text, Action ja) => new Thread(() =>
    {
        if (Win32Fenster.MessageBoxW(0, text, titel, Stil | 0x4 /* MB_YESNO */ | 0x20 /* MB_ICONQUESTION */) == 6) ja();
    }).Start();
}

/// <summary>
/// Das Symbol im Infobereich (Shell_NotifyIcon) mit eigenem unsichtbarem Fenster: Linksklick und Menue
/// ("Meine Zeit anzeigen", "Website anfragen") gehen an InfobereichSymbol.Ereignis, ein Neustart der
/// Taskleiste an TaskleisteNeu.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InfobereichWindows : IInfobereich
{
    private const uint Rueckruf = 0x8001; // WM_APP + 1
    private nint fenster;
    private readonly nint symbolBild = ProgrammSymbol.Klein();
    private InfobereichSymbol? symbol;
    private WndProcDelegate? proc;
    private readonly ManualResetEventSlim bereit = new();

    public void Starten(InfobereichSymbol s)
    {
        symbol = s;
        var faden = new Thread(Schleife) { IsBackground = true };
        faden.SetApartmentState(ApartmentState.STA);
        faden.Start();
        bereit.Wait(TimeSpan.FromSeconds(10));
    }

    private void Schleife()
    {
        var taskleiste = RegisterWindowMessageW("TaskbarCreated");
        proc = (h, msg, w, l) =>
        {
            if (msg == taskleiste) symbol?.TaskleisteNeu();
            else if (msg == Rueckruf && (uint)l == 0x0202 /* WM_LBUTTONUP */) symbol?.Ereignis(InfobereichEreignis.Linksklick);
            else if (msg == Rueckruf && (uint)l == 0x0205 /* WM_RBUTTONUP */) Menue(h);
            return DefWindowProcW(h, msg, w, l);
        };
        var klasse = new WNDCLASS { lpfnWndProc = proc, lpszClassName = "FamilyGuardInfobereich", hInstance = GetModuleHandleW(null) };
        RegisterClassW(ref klasse);
        fenster = CreateWindowExW(0, klasse.lpszClassName, Infobereich.Name, 0, 0, 0, 0, 0, 0, 0, klasse.hInstance, 0);
        bereit.Set();
        while (GetMessageW(out var m, 0, 0, 0) > 0)
        {
            TranslateMessage(ref m);
            DispatchMessageW(ref m);
        }
    }

    private void Menue(nint h)
    {
        var menue = CreatePopupMenu();
        for (var i = 0; i < Infobereich.Menue.Count; i++) AppendMenuW(menue, 0, i + 1, Infobereich.Menue[i]);
        GetCursorPos(out var punkt);
        SetForegroundWindow(h);
        var wahl = TrackPopupMenu(menue, 0x100 /* TPM_RETURNCMD */, punkt.X, punkt.Y, 0, h, 0);
        DestroyMenu(menue);
        if (wahl == 1) symbol?.Ereignis(InfobereichEreignis.MenueMeineZeit);
        else if (wahl == 2) symbol?.Ereignis(InfobereichEreignis.MenueWebsite);
    }

    private bool Aufruf(uint art, string text)
    {
        if (fenster == 0) return false;
        var d = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = fenster, uID = 1,
            uFlags = 0x1 | 0x2 | 0x4 /* MESSAGE | ICON | TIP */, uCallbackMessage = Rueckruf,
            hIcon = symbolBild, szTip = Infobereich.Begrenzen(text),
        };
        return Shell_NotifyIconW(art, ref d);
    }

    public bool Anmelden(string text) => Aufruf(0 /* NIM_ADD */, text);
    public bool TextSetzen(string text) => Aufruf(1 /* NIM_MODIFY */, text);
    public void Entfernen() => Aufruf(2 /* NIM_DELETE */, "");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string? szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint art, ref NOTIFYICONDATA d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMessageW(out MSG m, nint h, uint von, uint bis);
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menue, uint art, nint id, string text);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menue);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(nint menue, uint art, int x, int y, int r, nint h, nint rect);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);
}
