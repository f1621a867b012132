using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Waechter-Dienst-Tests: Dienstkern (DienstKern) und Dienstschicht (WaechterPipe) mit
/// Fake-Hebeln, inklusive echtem Named-Pipe-Transport. Kein Sendversuch,
/// kein Dienst, keine Netzwerk-Portbindung, keine Kindsitzung.
/// Aufruf: FenvaRix waechter-dienst-tests
/// </summary>
public static partial class WaechterDienstTests
{
    private static async Task PipeAbsender()
    {
        // Neben der Admin-Pruefung zaehlt die Identitaet des Absenders (ProcessPath).
        // Fremder Pfad -> abgelehnt; der echte Helferpfad wird weiter unten ueber den
        // echten Transport geprueft.
        Check("Absender: gleiche EXE (Gross/Klein egal) erlaubt",
            HelferAbsender.Erlaubt(@"c:\program files\velverio\fenvarix.exe", @"C:\Program Files\VELVERIO\FenvaRix.exe"));
        Check("Absender: andere EXE (eigenes Programm im Benutzerordner, gleicher Dateiname) abgelehnt",
            !HelferAbsender.Erlaubt(@"C:\Users\testnutzer\Downloads\FenvaRix.exe", @"C:\Program Files\VELVERIO\FenvaRix.exe"));
        Check("Absender: unbekannt (null/leer) abgelehnt, fail-closed",
            !HelferAbsender.Erlaubt(null, @"C:\Program Files\VELVERIO\FenvaRix.exe")
            && !HelferAbsender.Erlaubt("", @"C:\Program Files\VELVERIO\FenvaRix.exe")
            && !HelferAbsender.Erlaubt(@"C:\Program Files\VELVERIO\FenvaRix.exe", "")
            && !HelferAbsender.Erlaubt(@"C:\Program Files\VELVERIO\FenvaRix.exe", null));
        Check("Absender: relativer Pfad abgelehnt", !HelferAbsender.Erlaubt("FenvaRix.exe", "FenvaRix.exe"));

        // DienstProzesseWindows: nur die eigene Sitzung, EXE-Namen nie mit Pfad.
        var prozesse = new DienstProzesseWindows();
        var eigene = Process.GetCurrentProcess();
        IReadOnlyList<WaechterProzess>? liste = prozesse.Sitzung(eigene.SessionId);
        // The service reports names with ".exe" appended, while Process.ProcessName has no
        // extension.
        Check("Dienst-Prozessliste (Windows): eigene Sitzung enthaelt diesen Prozess mit EXE-Namen", liste != null && liste.Any(p => p.Pid == eigene.Id && p.Name == eigene.ProcessName + ".exe" && p.SessionId == eigene.SessionId));
        Check("Dienst-Prozessliste (Windows): nie Prozesse anderer Sitzungen", liste != null && liste.All(p => p.SessionId == eigene.SessionId));

        // Beenden: nur passender Name in passender Sitzung, nie der eigene Prozess.
        // Echter Kill auf einen harmlosen Testprozess.
        var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 30 127.0.0.1") { CreateNoWindow = true, UseShellExecute = false };
        // The ping keeps cmd.exe alive for about 30 seconds, long enough for the rejected attempts
        // to show the process still running.
        using (Process testProzess = Process.Start(psi)!)
        {
            Check("Dienst-Beenden (Windows): falscher Name -> abgelehnt, Prozess laeuft weiter",
                !prozesse.Beenden(testProzess.Id, Spiel, eigene.SessionId) && !testProzess.HasExited);
            Check("Dienst-Beenden (Windows): falsche Sitzung -> abgelehnt",
                !prozesse.Beenden(testProzess.Id, "cmd.exe", eigene.SessionId + 1) && !testProzess.HasExited);
            Check("Dienst-Beenden (Windows): nie der eigene Prozess",
                !prozesse.Beenden(eigene.Id, eigene.ProcessName + ".exe", eigene.SessionId));
            Check("Dienst-Beenden (Windows): passender Prozess wird beendet", prozesse.Beenden(testProzess.Id, "cmd.exe", eigene.SessionId) && testProzess.HasExited);
            // Cleans up if the end check failed, so the helper process does not outlive the test.
            if (!testProzess.HasExited) testProzess.Kill();
        }
        Check("Dienst-Beenden (Windows): PID existiert nicht -> false",
            !prozesse.Beenden(2147483640, "cmd.exe", eigene.SessionId));

        // Echter Transport: je Fall ein Server, eine Verbindung. Gegenprobe: mit dem echten
        // Helferpfad muss die Meldung angenommen werden — sonst faellt die Pfadbindung still
        // auf Ablehnung zurueck.
        SecurityIdentifier ich = WindowsIdentity.GetCurrent().User!;
        int sitzung = Process.GetCurrentProcess().SessionId;
        string fremderHelfer = Path.Combine(Path.GetTempPath(), "nicht-der-helfer", "FenvaRix.exe");
        // The foreign path is checked first; the second pass with this test's own executable must
        // be accepted, otherwise a path binding that rejects everything would pass the first case
        // unnoticed.
        foreach ((string helferPfad, bool erwartet) in new (string, bool)[] { (fremderHelfer, false), (Environment.ProcessPath!, true) })
        {
            // A fresh GUID per case keeps both servers on distinct pipe names, so the second
            // connection cannot reach a server left over from the first.
            string kanal = "VELVERIO-Waechter-test-" + Guid.NewGuid().ToString("N");
            var gesehen = 0;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            Task server = WaechterPipe.ServerAsync(kanal, WaechterPipe.Sicherheit(ich, ich), helferPfad, (_, _) =>
            {
                // Interlocked because the handler runs on the server task while the check reads
                // the counter from this method.
                Interlocked.Increment(ref gesehen);
                return new DienstAntwort(true, null, new List<HelferAktion>());
            }, cts.Token);
            var verbindung = new PipeDienstVerbindung(kanal, s => s == sitzung, TimeSpan.FromSeconds(5));
            // Senden is run off the calling thread so the blocking connect and read cannot stall
            // the server task on the same context; the 5-second connection timeout bounds it.
            DienstAntwort? antwort = await Task.Run(() => verbindung.Senden(KindMeldung(sitzung)));
            if (erwartet)
                Check("Echte Pipe Gegenprobe: die Helfer-EXE selbst wird angenommen",
                    antwort is { Angenommen: true } && gesehen == 1);
            else
                Check("Echte Pipe: Programm, das nicht die Helfer-EXE ist, wird abgelehnt (Handler nie aufgerufen)",
                    antwort is { Angenommen: false, Fehler: "Absender ist nicht der Waechter-Helfer" } && gesehen == 0);
            cts.Cancel();
            // Bounded wait so a server that ignores cancellation fails this check instead of
            // hanging the test run; WhenAny returns the delay task in that case.
            Task ende = await Task.WhenAny(server, Task.Delay(TimeSpan.FromSeconds(10)));
            Check("Echte Pipe: Server endet nach Abbruch", ende == server);
        }
    }

    /// <summary>
    /// Waechter fensterlos: ein Hersteller-Helfer ohne Fenster (HatFenster=false) bekommt
    /// bei jeder Meldung sein Beenden, aber nur EINE Sperrseite, auch mit neuer PID je Takt.
    /// Das Spiel mit Fenster bekommt wie bisher eine Sperrseite. Fehlt die Angabe
    /// (HatFenster=null, alte Zeilen), wird die Sperrseite wie bisher wiederholt (fail-safe).
    /// Eine Meldung mit 302 Prozessen samt hatFenster bleibt unter der Haelfte von MaxBytes,
    /// wird angenommen, und die Angabe ueberlebt die JSON-Zeile (true/false/null).
    /// </summary>
    private static void FensterloseHelfer()
    {
        List<HelferAktion> mitFenster = AktionenJeTakt((sitz, pid) => new HelferMeldung(50,
            new WaechterProzess(100, Spiel, sitz),
            0L,
            new List<WaechterProzess> { new(100, Spiel, sitz, true), new(50, "VELVERIO-Waechter-Setup.exe", sitz), new(pid, HerstellerHelfer, sitz, false) }));
        // Only lock-page actions are kept; end orders stay in mitFenster for the per-tick counts.
        List<HelferAktion> ohne = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(mitFenster, a => a.Art == "sperrseite"));
        Check("Dienst fensterlos: Hersteller-Helfer mit neuer PID je Takt - Beenden-Auftrag jedes Mal (Beenden unveraendert)",
            mitFenster.Count(a => a.Art == "beenden" && a.App == HerstellerHelfer) >= 20);
        Check("Dienst fensterlos: ... aber genau EINE Sperrseite fuer den fensterlosen Helfer",
            ohne.Count(a => a.App == HerstellerHelfer) == 1);
        Check("Dienst fensterlos: Spiel mit Fenster und gleicher PID - Sperrseite einmal (wie bisher)",
            ohne.Count(a => a.App == Spiel) == 1);
        List<HelferAktion> fremdePid = AktionenJeTakt((sitz, pid) => new HelferMeldung(50,
            new WaechterProzess(100, Spiel, sitz),
            0L,
            new List<WaechterProzess> { new(100, Spiel, sitz, true), new(50, "VELVERIO-Waechter-Setup.exe", sitz), new(999, HerstellerHelfer, sitz, false) }));
        List<HelferAktion> fremdePidSperrseiten = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(fremdePid, a => a.Art == "sperrseite"));
        // PID 999 is not in the service's own process list, so its HatFenster=false must be
        // ignored and the lock page must keep repeating for each new helper PID.
        Check("Dienst fensterlos: Angabe nur fuer PIDs der eigenen Liste - fremde PID 999 zaehlt nicht, Sperrseite wie bisher wiederholt",
            fremdePidSperrseiten.Count(a => a.App == HerstellerHelfer) >= 3);
        Check("Dienst fensterlos: ... Beenden auch hier jedes Mal",
            fremdePid.Count(a => a.Art == "beenden" && a.App == HerstellerHelfer) >= 20);
        List<HelferAktion> ohneAngaben = AktionenJeTakt((sitz, pid) => new HelferMeldung(50,
            new WaechterProzess(100, Spiel, sitz),
            0L,
            new List<WaechterProzess> { new(100, Spiel, sitz), new(50, "VELVERIO-Waechter-Setup.exe", sitz), new(pid, HerstellerHelfer, sitz) }));
        List<HelferAktion> ohneSperrseiten = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ohneAngaben, a => a.Art == "sperrseite"));
        Check("Dienst fensterlos fail-safe: Helfer ohne Fensterangabe - Sperrseite fuer neue PIDs wie bisher wiederholt",
            ohneSperrseiten.Count(a => a.App == HerstellerHelfer) >= 3);
        Check("Dienst fensterlos fail-safe: Beenden unveraendert",
            ohneAngaben.Count(a => a.Art == "beenden" && a.App == HerstellerHelfer) >= 20);
        // Ein ueber die Liste eingeschmuggeltes HatFenster=true fuer eine fremde PID
        // erzeugt keinen Prozess.
        List<HelferAktion> eingeschmuggelt = AktionenJeTakt((sitz, pid) => new HelferMeldung(50,
            new WaechterProzess(100, Spiel, sitz),
            0L,
            new List<WaechterProzess> { new(100, Spiel, sitz, true), new(50, "VELVERIO-Waechter-Setup.exe", sitz), new(999, "fremd.exe", sitz, true), new(pid, HerstellerHelfer, sitz, false) }));
        // A windowed entry for an unknown PID must produce neither an end order nor a lock page;
        // only processes the service itself sees may trigger actions.
        Check("Dienst fensterlos: fremde PID 999 mit HatFenster=true aus der Meldung erzeugt keinen Prozess - kein Beenden-Auftrag, keine Sperrseite fuer fremd.exe",
            !eingeschmuggelt.Any(a => a.Pid == 999) && !eingeschmuggelt.Any(a => a.App == "fremd.exe"));
        Check("Dienst fensterlos: ... der echte fensterlose Helfer bleibt bei genau einer Sperrseite",
            eingeschmuggelt.Count(a => a.Art == "sperrseite" && a.App == HerstellerHelfer) == 1);

        // 300 zusaetzliche Meldeprozesse mit hatFenster bleiben per JSON-Zeile unter der
        // Haelfte von MaxBytes; die Angabe ueberlebt die Zeile.
        List<WaechterProzess> viele = System.Linq.Enumerable.Range(1000, 300)
            .Select(i => new WaechterProzess(i, "prozess" + i + ".exe", 3, i % 2 == 0)).ToList();
        // Added without a window flag, so PID 50 checks that null also survives; with 300 plus
        // these two the list holds 302 entries.
        viele.Add(new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", 3));
        viele.Add(new WaechterProzess(100, Spiel, 3, true));
        var gross = new HelferMeldung(50, new WaechterProzess(100, Spiel, 3), 0L, viele);
        string zeile = JsonSerializer.Serialize(gross, ScreenTimeJson.Options);
        int bytes = System.Text.Encoding.UTF8.GetByteCount(zeile);
        // Half of MaxBytes leaves headroom for longer names or more processes before a real report
        // hits the limit.
        Check($"Dienst fensterlos: Meldung mit 302 Prozessen inkl. hatFenster = {bytes} B, hoechstens die Haelfte von MaxBytes {ScreenTimeJson.MaxBytes}",
            bytes < ScreenTimeJson.MaxBytes / 2);
        var u = new Uhr { Wall = L("2026-11-04 15:00") };
        var sitzungen = new FakeSitzungen { Liste = new List<WtsSitzung> { new(3, KindSid, true) } };
        var dienst = new DienstKern(KindKonfig, sitzungen, new ZaehlKanal { Regel = new PolicyEnvelope(1, KurzRegel(60)) }, new FakeMelder(),
            null, () => u.Wall, () => u.Mono, new FakeDienstProzesse { Quelle = sz => viele.Where(p => p.SessionId == sz).ToList() }, null, null, null);
        DienstAntwort grossAntwort = dienst.Meldung(3, gross);
        Check("Dienst fensterlos: grosse Meldung wird angenommen", grossAntwort.Angenommen && grossAntwort.Fehler == null);
        HelferMeldung? echt = JsonSerializer.Deserialize<HelferMeldung>(zeile, ScreenTimeJson.Options);
        Check("Dienst fensterlos: hatFenster ueberlebt die JSON-Zeile (true/false/null je Prozess)",
            echt is { Prozesse.Count: 302 }
            && echt.Prozesse.First(p => p.Pid == 1000).HatFenster == true
            && echt.Prozesse.First(p => p.Pid == 1001).HatFenster == false
            && echt.Prozesse.First(p => p.Pid == 50).HatFenster is null);
        // A line in the old format without a hatFenster field must deserialize to null, which
        // keeps the repeating lock page as the fallback.
        HelferMeldung? ohneAlt = JsonSerializer.Deserialize<HelferMeldung>(
            "{\"pid\":50,\"vordergrund\":null,\"leerlaufSekunden\":0,\"prozesse\":[{\"pid\":100,\"name\":\"minecraft.exe\",\"sessionId\":3}]}",
            ScreenTimeJson.Options);
        Check("Dienst fensterlos: Zeile eines alten Helfers ohne hatFenster -> HatFenster null (fail-safe)",
            ohneAlt is { } && ohneAlt.Prozesse.Single().HatFenster is null);
    }

    // --- Helfer-Schutz im Dienst ---

    /// <summary>
    /// Helferschutz-Testkern: drei Sitzungen (1 und 4 fremd, 3 das Kind), Budget aus der
    /// Regel, Fake-Starter auf der Test-Uhr. <paramref name="helfer"/> steuert, ob die
    /// Helfer-PID 50 in der Prozessquelle des Dienstes steht; der Setter im Lauf aendert
    /// das nachtraeglich.
    /// </summary>
    private static HelferschutzLauf HelferschutzKern(int budget = 10, bool helfer = true)
    {
        var u = new Uhr { Wall = L("2026-11-04 15:00") };
        var sitzungen = new FakeSitzungen
        {
            Liste = new List<WtsSitzung>
            {
                new(1, AndereSid, false),
                new(3, KindSid, true),
                new(4, AndereSid, true)
            }
        };
        var melder = new FakeMelder();
        var kanal = new FakeKanal { Regel = new PolicyEnvelope(1, KurzRegel(budget)) };
        var dienstProzesse = new FakeDienstProzesse
        {
            // PID 50 zaehlt nur, solange der Helfer "da" ist — so spielt der Filter den
            // Helferausfall nach.
            Quelle = sz => KindMeldung(sz).Prozesse.Where(p => p.SessionId == sz && (helfer || p.Pid != 50)).ToList()
        };
        var starter = new FakeStarter { Mono = () => u.Mono };
        var dienst = new DienstKern(KindKonfig, sitzungen, kanal, melder, null, () => u.Wall, () => u.Mono,
            dienstProzesse, null, starter, null)
        {
            SperrseitenUrl = app => "http://127.0.0.1:5999/s/abc/?app=" + app
        };
        return new HelferschutzLauf(dienst, u, sitzungen, melder, dienstProzesse, starter, () => helfer, b => helfer = b);
    }

    /// <summary>
    /// Laesst den Lauf ueber <paramref name="dauer"/> Takt fuer Takt weiterlaufen und
    /// sammelt den Zustand jedes Takts.
    /// </summary>
    private static List<string> OhneHelfer(HelferschutzLauf l, TimeSpan dauer)
    {
        var zustaende = new List<string>();
        // Advances the clock before each tick, so a duration of n ticks yields exactly n states
        // and zero yields an empty list.
        for (var t = TimeSpan.Zero; t < dauer; t += Waechter.Takt)
        {
            l.Uhr.Weiter(Waechter.Takt);
            zustaende.Add(l.Kern.Takt().Zustand);
        }
        return zustaende;
    }
}
