using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Die Dienst-CLI des Waechters (Entwicklungsstand): zaehlt im Takt die Bildschirmzeit des Kindes,
/// setzt die Regel durch und zeigt die Sperrseite; Ende mit Strg+C. Dazu das Protokoll, eine
/// JSON-Zeile je Ereignis, das nie wirft.
/// </summary>
public static class WaechterCli
{
    /// <summary>
    /// Keeps lines from concurrent callers from interleaving.
    /// </summary>
    private static readonly System.Threading.Lock logSperre = new();

    public static void Log(object ereignis)
    {
        try
        {
            // Serialised with the runtime type, so all properties of anonymous event objects are
            // written.
            var zeile = JsonSerializer.Serialize(ereignis, ereignis.GetType(), ScreenTimeJson.Options);
            lock (logSperre) Console.WriteLine(zeile);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    public static void Log(string ereignis, string detail) => Log(new { ereignis, detail });

    private static string? Arg(string[] a, string name)
    {
        // The first occurrence wins. A flag in last position has no value and yields null.
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    /// <summary>Rückgabe: 0 nach Strg+C, 2 Aufruf, 5 Kanal oder Zustand nicht zu öffnen.</summary>
    public static async Task<int> Run(string[] args)
    {
        string? dataDir = Arg(args, "--datenordner");
        string? nurProzess = Arg(args, "--nur-prozess");
        // Runs only in test mode with a process filter and an absolute data folder. Anything else
        // exits with 2.
        if (!args.Contains("--testmodus") || nurProzess is null || dataDir is null || !Path.IsPathFullyQualified(dataDir))
        {
            Console.Error.WriteLine("Aufruf: --waechter --testmodus --nur-prozess vv-testspiel-*.exe " +
                "--datenordner <absoluter Ordner> [--kind <Name>] [--relay-test-loopback]");
            Console.Error.WriteLine("        gekoppelt (--waechter-koppeln): Regeln über das Relay, sonst aus <Ordner>\\kanal");
            Console.Error.WriteLine("Produktivbetrieb (Dienst, DPAPI-Datei unter ProgramData) ist in diesem " +
                "Entwicklungsstand nicht freigegeben.");
            return 2;
        }
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Der Wächter läuft nur unter Windows.");
            return 2;
        }
        var kind = Arg(args, "--kind") ?? "kind";

        // Gekoppelter Ordner: Relay-Kanal; sonst der Ordner-Kanal der Eltern-App auf demselben PC.
        IPolicyChannel kanal;
        RelayPolicyChannel? relay = null;
        try
        {
            // Paired only when relay-kanal.json exists, names a device and relay URL, and is not
            // revoked. Otherwise the folder channel is used, and its folder is created if missing.
            var z = File.Exists(Path.Combine(dataDir, "relay-kanal.json")) ? new RelayKanalStore(dataDir).Laden() : null;
            if (z is { DeviceId: not null, RelayUrl: not null, Widerrufen: false })
            {
                relay = RelayPolicyChannel.Oeffnen(new RelayKanalOptionen(
                        RelayEndpoint.Pruefen(z.RelayUrl, args.Contains("--relay-test-loopback")), dataDir, kind, Log: Log),
                    new TresorGeraeteToken(TresorGeraeteToken.ZielFuer(dataDir)));
                relay.Starten();
                kanal = relay;
            }
            else kanal = new DateiPolicyChannel(Directory.CreateDirectory(Path.Combine(dataDir, "kanal")).FullName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            Console.Error.WriteLine(ex.Message);
            return 5;
        }

        // Null until the lock page has started, so the URL callback yields "" until then.
        WaechterSperrseite? seite = null;
        var browser = BrowserAppFenster.Finden();
        if (browser is null) Log(new { ereignis = "sperrseite-fenster", grund = "kein Browser" });
        var anzeige = new SperrseitenAnzeige(new KonsolenAnzeige(),
            browser is null ? null! : new BrowserAppFenster(browser, Path.Combine(dataDir, "sperrseite-browser")),
            app => seite?.Url(app) ?? "");
        Waechter w;
        try
        {
            w = new Waechter(new WaechterSystemWindows(s => Log("wach-uhr", s)), kanal, anzeige,
                new WaechterStore(Path.Combine(dataDir, "zustand")), new WaechterOptionen(true, nurProzess, kind))
            { Protokoll = s => Log("waechter", s) };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            // ArgumentException: --nur-prozess passt nicht; sonst ist der Zustandsordner nicht privat oder kaputt.
            Console.Error.WriteLine(ex is ArgumentException ? ex.Message : "Zustand nicht nutzbar (" + ex.GetType().Name + "): " + ex.Message);
            // The relay was already started and must be released before exiting.
            if (relay is not null) await relay.DisposeAsync();
            return ex is ArgumentException ? 2 : 5;
        }
        seite = await WaechterSperrseite.StartenAsync(w);
        Log(new { ereignis = "gestartet", kanal = relay is null ? "ordner" : "relay", kind, sperrseite = seite.KindUrl() });

        using var cts = new CancellationTokenSource();
        // Cancelling the event keeps the process alive, so the loop ends and cleanup below runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        var programme = ProgrammDienst.Starten(w, Path.Combine(dataDir, "programme"), null, () => relay,
            s => Log("programme", s), cts.Token);
        try
        {
            while (!cts.IsCancellationRequested)
            {
                var t = w.Tick();
                Log(new { ereignis = "takt", app = t.App, zustand = t.Entscheidung?.State, rest = t.Entscheidung?.RemainingSeconds,
                    beendet = t.Beendet, offline = t.Offline });
                // Cancellation throws out of Delay, and the catch below ends the loop.
                await Task.Delay(Waechter.Takt, cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        // The program service reads the relay via its callback, so it is awaited before the page
        // and relay are disposed.
        await programme;
        await seite.DisposeAsync();
        if (relay is not null) await relay.DisposeAsync();
        Log(new { ereignis = "beendet" });
        return 0;
    }

    // Die Grundanzeige der CLI: Warnungen und Sperren als Protokollzeilen.
    private sealed class KonsolenAnzeige : IWaechterAnzeige
    {
        public void Warnung(UsageWarning warnung, string? app, long restSekunden) =>
            Log(new { ereignis = "warnung", stufe = warnung, app, restSekunden });

        public void Sperrseite(string? app, BlockReason grund) => Log(new { ereignis = "gesperrt", app, grund });
    }
}
