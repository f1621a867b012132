using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static FenvaRix.Win32Fenster;
using Microsoft.Web.WebView2.Core;

namespace FenvaRix;

/// <summary>
/// Das Kinderfenster (<c>--kinderfenster &lt;url&gt; [--selbstbild]</c>): ein eigenes Fenster mit WebView2,
/// festgehalten auf der Dienstwurzel, die der Waechter selbst nennt. Dazu der Einstieg des Symbols
/// "FamilyGuard" (<c>--bildschirmzeit</c>). Ohne WebView2-Laufzeit gibt es kein Fenster: der Einstieg
/// meldet das wie ein gescheitertes Oeffnen.
/// </summary>
[SupportedOSPlatform("windows")]
public static class KinderFensterHost
{
    private static PipeDienstVerbindung Dienst() =>
        new(WaechterDienstNamen.Pipe, s => s == 0, TimeSpan.FromSeconds(5));

    public static int EinstiegStarten()
    {
        IFensterOeffner fenster = KinderFensterOeffner.Verfuegbar()
            ? new KinderFensterOeffner(Environment.ProcessPath!) : new OhneLaufzeit();
        return KinderEinstieg.Ausfuehren(Dienst(), fenster, Melden);
    }

    public static int Run(string[] args)
    {
        var e = KinderFensterStart.Entscheiden(args, "--kinderfenster",
            () => KinderFensterStart.OhneFensterKontext(() => KinderEinstieg.DienstWurzel(Dienst())));
        if (e.Code != KinderFensterStart.Ok)
        {
            Console.Error.WriteLine("kinderfenster: " + e.Grund);
            return e.Code;
        }
        if (!KinderFensterOeffner.Verfuegbar())
        {
            Melden(KinderEinstieg.TextOeffnenFehlgeschlagen);
            return KinderEinstieg.OeffnenFehlgeschlagen;
        }
        // WebView2 needs a single-threaded apartment with a message loop.
        var code = KinderEinstieg.OeffnenFehlgeschlagen;
        var faden = new Thread(() => code = Fenster(e.Url!, e.Wurzel!));
        faden.SetApartmentState(ApartmentState.STA);
        faden.Start();
        faden.Join();
        return code;
    }

    private static void Melden(string text)
    {
        try { Console.Error.WriteLine(text); } catch (IOException) { }
        if (Environment.UserInteractive)
            MessageBoxW(0, text, KinderEinstieg.Titel, 0x40 /* MB_ICONINFORMATION */ | 0x10000 /* MB_SETFOREGROUND */);
    }

    private sealed class OhneLaufzeit : IFensterOeffner
    {
        public void Oeffnen(string url) => throw new InvalidOperationException("keine WebView2-Laufzeit");
    }

    /// <summary>Fuehrt die Fortsetzungen der WebView2-Aufrufe auf dem Fensterfaden aus.</summary>
    private sealed class FensterKontext : SynchronizationContext
    {
        public readonly ConcurrentQueue<(SendOrPostCallback, object?)> Schlange = new();
        public override void Post(SendOrPostCallback d, object? state) => Schlange.Enqueue((d, state));
    }

    private static CoreWebView2Controller? steuerung;

    private static int Fenster(string url, string wurzel)
    {
        var kontext = new FensterKontext();
        SynchronizationContext.SetSynchronizationContext(kontext);
        WndProcDelegate proc = (h, msg, w, l) =>
        {
            if (msg == 0x0005 /* WM_SIZE */ && steuerung != null && GetClientRect(h, out var r))
                steuerung.Bounds = new System.Drawing.Rectangle(0, 0, r.Rechts - r.Links, r.Unten - r.Oben);
            if (msg == 0x0002 /* WM_DESTROY */) PostQuitMessage(0);
            return DefWindowProcW(h, msg, w, l);
        };
        var klasse = new WNDCLASS { lpfnWndProc = proc, lpszClassName = "FamilyGuardKinderfenster", hInstance = GetModuleHandleW(null) };
        RegisterClassW(ref klasse);
        var fenster = CreateWindowExW(0, klasse.lpszClassName, KinderEinstieg.Titel, 0x10CF0000 /* OVERLAPPEDWINDOW|VISIBLE */,
            unchecked((int)0x80000000), 0, 1000, 720, 0, 0, klasse.hInstance, 0);
        if (fenster == 0) return KinderEinstieg.OeffnenFehlgeschlagen;

        var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERIO", "kinderfenster");
        var start = Starten(fenster, ordner, url, wurzel);
        // Message loop; the queued continuations of the WebView2 calls run between the messages.
        while (true)
        {
            while (PeekMessageW(out var m, 0, 0, 0, 1 /* PM_REMOVE */))
            {
                if (m.message == 0x0012 /* WM_QUIT */) { steuerung?.Close(); GC.KeepAlive(proc); return KinderFensterStart.Ok; }
                TranslateMessage(ref m);
                DispatchMessageW(ref m);
            }
            while (kontext.Schlange.TryDequeue(out var a)) a.Item1(a.Item2);
            if (start.IsFaulted)
            {
                DestroyWindow(fenster);
                Melden(KinderEinstieg.TextOeffnenFehlgeschlagen);
                return KinderEinstieg.OeffnenFehlgeschlagen;
            }
            Thread.Sleep(10);
        }
    }

    private static async Task Starten(nint fenster, string ordner, string url, string wurzel)
    {
        var umgebung = await CoreWebView2Environment.CreateAsync(null, ordner);
        steuerung = await umgebung.CreateCoreWebView2ControllerAsync(fenster);
        if (GetClientRect(fenster, out var r))
            steuerung.Bounds = new System.Drawing.Rectangle(0, 0, r.Rechts - r.Links, r.Unten - r.Oben);
        var web = steuerung.CoreWebView2;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreDefaultContextMenusEnabled = false;
        // Only the service's own pages; anything else is refused, a foreign top frame moves to about:blank.
        web.NavigationStarting += (_, a) => { if (!KinderFensterAdresse.Erlaubt(wurzel, a.Uri)) a.Cancel = true; };
        web.FrameNavigationStarting += (_, a) => { if (!KinderFensterAdresse.Erlaubt(wurzel, a.Uri)) a.Cancel = true; };
        web.SourceChanged += (_, _) =>
        {
            if (web.Source != "about:blank" && !KinderFensterAdresse.RahmenErlaubt(wurzel, web.Source)) web.Navigate("about:blank");
        };
        web.NewWindowRequested += (_, a) => a.Handled = true;
        web.Navigate(url);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Links, Oben, Rechts, Unten; }

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool PeekMessageW(out MSG m, nint h, uint von, uint bis, uint art);
}
