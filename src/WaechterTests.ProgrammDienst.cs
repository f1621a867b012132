using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// ProgrammListenStore-Teil des Dienst-Startpfads: die gespeicherte Liste gilt sofort UND
    /// weiterhin ohne Relay-Kopplung, eine defekte Datei macht den Dienst nicht unbrauchbar, ein
    /// unbrauchbarer Config-Ordner noch weniger.
    /// </summary>
    private static async Task ProgrammDienstStart()
    {
        var root = PRoot("dienst");
        try
        {
            // Liste erstellen (gespeicherte Fassung sperrt VV-Testspiel ab12).
            new ProgrammListenStore(root).Speichern(RelayListe(
                (Spiel, "block", null, null)));

            // Frischer Waechter ohne Relay-Kopplung (die Grundkonfiguration des Dienstbetriebs ohne
            // Relay-URL), mit der Liste-Quelle des Dienstpfads.
            var (system, chan, _, w) = Neu(30);

            // Dienst-Start mit Rueckabruf ins Leere: laeuft sofort, fragt ab, scheitert protokolliert,
            // laeuft nach dem Stopp ohne Fehler weiter.
            var log = new ConcurrentQueue<string>();
            using var cts = new CancellationTokenSource();
            var lauf = ProgrammDienst.Starten(w, root, null, () => chan, log.Enqueue, cts.Token);

            system.Starte(Spiel);
            // This tick comes before any fetch can have finished, so a kill here can only come
            // from the list saved on disk.
            w.Tick(); // vor dem ersten Abruf: die gespeicherte Liste gilt schon (sofortige Sperrsorge)
            Check("Dienst-Start: gespeicherte Liste gilt sofort (vor dem ersten Abruf), gesperrtes Programm beendet",
                w.Programme is not null && system.Kills.SequenceEqual([Spiel]));

            // The fetch without a relay coupling has to fail and be logged before the stop;
            // waiting up to 5000 ms keeps a slow loop from failing the check by chance.
            var protokolliert = await WarteBis(() => log.Any(x => x.Contains("fehler:IOException", StringComparison.Ordinal)), 5000);
            cts.Cancel();
            // Racing against a 5 s delay lets a loop that ignores the cancellation fail the check
            // instead of hanging the whole test run.
            var fertig = await Task.WhenAny(lauf, Task.Delay(5000));
            Check("Dienst-Start ohne Relay-Kopplung: Abruf scheitert protokolliert, Liste bleibt, Schleife endet beim Stopp ohne Fehler",
                protokolliert && ReferenceEquals(fertig, lauf) && lauf.IsCompletedSuccessfully && w.Programme!.Gesperrt(Spiel, PJetzt));

            // Defekte Datei: Dienst startet trotzdem, mit leerer Liste.
            File.WriteAllText(Path.Combine(root, "programm-liste.json"), "{kaputt");
            // A fresh guard is needed because w already holds the list loaded earlier and would
            // hide whether the broken file was read as empty.
            var (_, chan3, _, w3) = Neu(30);
            var log3 = new ConcurrentQueue<string>();
            using (var cts3 = new CancellationTokenSource())
            {
                // The token is cancelled before the start, so only the load at startup runs and
                // the call returns right after it.
                cts3.Cancel();
                await ProgrammDienst.Starten(w3, root, null, () => chan3, log3.Enqueue, cts3.Token);
                Check("Dienst-Start mit defekter Liste: startet trotzdem mit leerer Liste, Datei beiseitegelegt und protokolliert",
                    w3.Programme is { Liste.Programme.Count: 0 }
                    && log3.Any(x => x.Contains("beiseitegelegt", StringComparison.Ordinal))
                    && !File.Exists(Path.Combine(root, "programm-liste.json")));
            }

            // Unbrauchbarer Speicherort (ist eine Datei): Dienst startet trotzdem, Liste nur im Speicher.
            var kaputt = Path.Combine(root, "kein-ordner");
            // A file under the name the store expects as a folder makes the storage location
            // unusable without needing any special permissions.
            File.WriteAllText(kaputt, "x");
            var (_, chan4, _, w4) = Neu(30);
            var log4 = new ConcurrentQueue<string>();
            using (var cts4 = new CancellationTokenSource())
            {
                // The token is cancelled first, so the check sees only what the start did with the
                // unusable folder.
                cts4.Cancel();
                await ProgrammDienst.Starten(w4, kaputt, null, () => chan4, log4.Enqueue, cts4.Token);
                Check("Dienst-Start mit unbrauchbarem Speicherort: kein Absturz, Liste nur im Speicher, protokolliert",
                    w4.Programme is not null && log4.Any(x => x.Contains("Speicher nicht nutzbar", StringComparison.Ordinal)));
            }
        }
        finally { PLoeschen(root); }
    }

    /// <summary>
    /// Die Sperrseite bei Programm-Sperre: Status meldet Grund Program, «Um mehr Zeit bitten» und
    /// «Noch eine Minute» werden mit 409 abgelehnt, ohne Anfrage und ohne Freigabe.
    /// </summary>
    private static async Task ProgrammSperrseite()
    {
        var (system, kanal, _, w, _) = MitProgrammen(30, true, (Spiel, "block", null));
        await using var seite = await WaechterSperrseite.StartenAsync(w);
        system.Starte(Spiel);
        w.Tick();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var url = seite.Url(Spiel);
        var q = url.IndexOf('?');
        // Status and POST endpoints hang off the page address without its query part.
        var basis = q > 0 ? url[..q] : url;
        // The POSTs carry the page's own loopback origin, so a rejection can only come from the
        // program block.
        var origin = $"http://127.0.0.1:{seite.Port}";

        var s = await StatusAsync(http, basis, Spiel);
        Check("Sperrseite: Status meldet Grund Program", s.GetProperty("gesperrt").GetBoolean()
            && s.GetProperty("grund").GetString() == "Program" && !s.GetProperty("nochEineMinuteMoeglich").GetBoolean());

        // Asking for more time is refused with 409 and creates no request anywhere, neither on the
        // channel nor in the guard state.
        var mz = await Post(http, basis + "mehr-zeit", Spiel, origin, true, "bitte");
        var meldung = await mz.Content.ReadAsStringAsync();
        Check("Sperrseite: 'Um mehr Zeit bitten' bei Programm-Sperre abgelehnt (409 mit Hinweis auf die Eltern-Sperre), keine Anfrage",
            mz.StatusCode == HttpStatusCode.Conflict && meldung.Contains("Eltern", StringComparison.Ordinal)
            && kanal.Anfragen.Count == 0 && w.Zustand.Anfragen.Items.Count == 0);

        // Neither this refusal nor the status check may have granted a one-more-minute release.
        var r = await Post(http, basis + "noch-eine-minute", Spiel, origin, true);
        Check("Sperrseite: 'Noch eine Minute' bei Programm-Sperre abgelehnt (409)",
            r.StatusCode == HttpStatusCode.Conflict && w.Zustand.Freigaben.All(g => g.Kind != GrantKind.OneMoreMinute));
    }

    /// <summary>
    /// Die App-Pfade: durch RelayEntscheidung.Bauen, den Pfad, den auch ein Cockpit bekommt, und von
    /// Hand gefuellt ueber die Eltern-Web-Seite, immer durch denselben Waechterzustand wie die Zeit-
    /// Freigabe, nur dass hier 'freigabe' leer ist.
    /// </summary>
    private static void ProgrammEntscheidung()
    {
        // Eltern-Weg ohne Zeit genehmigt.
        var (system, chan, _, w) = Neu();
        var log = new List<string>();
        w.Protokoll = log.Add;
        w.Tick();
        var r = KindAnfrage(w, system.WallNow, BlockReason.Program, "steam.exe");
        system.Vergehen(TimeSpan.FromMinutes(1));
        chan.Entscheidungen.Add(Bewilligt(r, system.WallNow));
        w.Tick();
        // A second tick makes sure the decision is not applied twice and does not log anything
        // later.
        w.Tick();
        Check("Programm-Entscheidung Eltern-Web (ohne Zeit): angenommen, keine Zeit-Freigabe, nichts im Protokoll",
            r is { Status: RequestStatus.Approved, GrantId: null, DecidedBy: "Eltern" }
            && w.Zustand.Freigaben.Count == 0 && log.Count == 0);

        // Cockpit-Weg mit angehaengter Zeit (60 Min.): angenommen ohne Zeitfreigabe, die ignorierte
        // Zeit gehoert erkennbar ins Protokoll, eine Notiz nicht.
        (system, chan, _, w) = Neu();
        log = [];
        w.Protokoll = log.Add;
        w.Tick();
        r = KindAnfrage(w, system.WallNow, BlockReason.Program, "steam.exe");
        system.Vergehen(TimeSpan.FromMinutes(1));
        // Vor und nach der Entscheidung gemessen (nicht «gestartet mit 60»): jeder Tick des Waechters
        // schliesst noch zugelaufene Zeit auf den Tageskonten ab, das waere sonst als Abweichung
        // gezaehlt, ohne dass ueberhaupt eine Zeit uebernommen wurde.
        var messung = ScreenTimeEngine.Evaluate(
            w.Zustand.Regel, w.Zustand.Ledger, w.Zustand.Freigaben,
            system.WallNow, Spiel, false, 0);
        chan.Entscheidungen.Add(Bewilligt(r, system.WallNow, ScreenTimeGrant.AllowFor(system.WallNow, 60, "Eltern")));
        w.Tick();
        w.Tick();
        w.Tick();
        var nachher = ScreenTimeEngine.Evaluate(
            w.Zustand.Regel, w.Zustand.Ledger, w.Zustand.Freigaben,
            system.WallNow, Spiel, false, 0);
        Check("Programm-Entscheidung Cockpit-Weg mit angehaengter Zeit (60 Min.): Bitte genehmigt, KEINE Zeit-Freigabe uebernommen, Restzeit unveraendert",
            r is { Status: RequestStatus.Approved, GrantId: null } && w.Zustand.Freigaben.Count == 0
            && nachher.RemainingSeconds <= messung.RemainingSeconds);
        Check("Programm-Entscheidung mit angehaengter Zeit: genau eine Protokollzeile (ignorierte Zeit), mit Anfrage-Kennung, ohne Notiz",
            log.Count == 1 && log[0].Contains(r!.Id, StringComparison.Ordinal)
            && log[0].Contains("Zeit", StringComparison.Ordinal)
            && !log[0].Contains("Notiz", StringComparison.Ordinal)
            && !log[0].Contains("Mama", StringComparison.Ordinal));

        // Der Pfad, den das Cockpit und die Eltern-Web-Seite nehmen: RelayEntscheidung.Bauen fuer
        // eine Programm-Bitte.
        var inhalt = new RelayAnfrageInhalt("lokal-p", "kind", "steam.exe", BlockReason.Program, null,
            system.WallNow, "Europe/Madrid");
        Check("Cockpit-Weg: RelayEntscheidung.Bauen bei Programm-Bitte -> '15', '60', 'tag' genehmigt OHNE Zeit-Freigabe, "
            + "'nein' abgelehnt, unbekannte Auswahl wirft",
            new[] { "15", "60", "tag" }.All(o =>
            {
                var e = RelayEntscheidung.Bauen(inhalt, o, system.WallNow, false);
                return e is { Status: RequestStatus.Approved, Freigabe: null, Von: "Eltern" };
            })
            && RelayEntscheidung.Bauen(inhalt, "nein", system.WallNow, false) is
            { Status: RequestStatus.Denied, Freigabe: null }
            && Throws(() => RelayEntscheidung.Bauen(inhalt, "30", system.WallNow, false)));

        (system, chan, _, w) = Neu();
        w.Tick();
        r = KindAnfrage(w, system.WallNow, BlockReason.Program, "steam.exe");
        system.Vergehen(TimeSpan.FromMinutes(1));
        // The note in the request checks that the decision built by Bauen is still taken on the
        // end-to-end path.
        chan.Entscheidungen.Add(RelayEntscheidung.Bauen(
            new RelayAnfrageInhalt(r.Id, "kind", "steam.exe", BlockReason.Program, "geheime Notiz fuer Mama",
                r.CreatedAt, "Europe/Madrid"), "15", system.WallNow, false));
        w.Tick();
        Check("Cockpit-Weg Ende zu Ende: Bauen('15') fuer die Programm-Bitte -> Waechter nimmt an, keine Zeit",
            r.Status == RequestStatus.Approved && w.Zustand.Freigaben.Count == 0);

        // Programm-Bitte vom Vortag: die Entscheidung wird verworfen, auch wenn sie rechtzeitig da
        // ist, die Bitte laeuft ab.
        (system, chan, _, w) = Neu();
        log = [];
        w.Protokoll = log.Add;
        w.Tick();
        // The request is dated the evening before the current test day, so any decision on it
        // arrives on a later day.
        r = KindAnfrage(w, L("2026-11-03 23:50"), BlockReason.Program, "steam.exe");
        // The decision comes in with the current time, in time, so only the age of the request can
        // explain why it is discarded.
        chan.Entscheidungen.Add(Bewilligt(r, system.WallNow));
        system.Vergehen(TimeSpan.FromSeconds(5));
        w.Tick();
        w.Tick();
        w.Tick();
        Check("Programm-Bitte vom Vortag: Entscheidung verworfen (nicht genehmigt), Bitte abgelaufen",
            r.Status == RequestStatus.Expired && w.Zustand.Freigaben.Count == 0);
        Check("Programm-Bitte vom Vortag: genau eine Protokollzeile 'verworfen' mit Grund Vortag und Anfrage-Kennung, ohne Notiz",
            log.Count == 1 && log[0].Contains("verworfen", StringComparison.Ordinal)
            && log[0].Contains("Vortag", StringComparison.Ordinal)
            && log[0].Contains(r.Id, StringComparison.Ordinal)
            && !log[0].Contains("Mama", StringComparison.Ordinal));

        // Alte Bitte, Entscheidung erst danach: die Bitte ist schon abgelaufen, die spaete
        // Entscheidung aendert daran nichts.
        (system, chan, _, w) = Neu();
        log = [];
        w.Protokoll = log.Add;
        w.Tick();
        r = KindAnfrage(w, L("2026-11-03 23:50"), BlockReason.Program, "steam.exe");
        // This tick runs before any decision exists, so it is the one that has to expire the old
        // request.
        w.Tick();
        // The status is captured before the decision is queued, to prove that the expiry came
        // first.
        var schonWeg = r.Status == RequestStatus.Expired;
        chan.Entscheidungen.Add(Bewilligt(r, system.WallNow));
        // The late decision must not change the status or add a second log line to the one from
        // the expiry.
        w.Tick();
        w.Tick();
        Check("Bitte schon abgelaufen (Vortag), Entscheidung kommt danach: bleibt abgelaufen, genau eine Protokollzeile mit Grund Vortag",
            schonWeg && r.Status == RequestStatus.Expired
            && log.Count == 1 && log[0].Contains("Vortag", StringComparison.Ordinal));

        // Gegenprobe Zeit-Bitte: mit angehaengten Zusatzminuten wird die Freigabe genau einmal
        // uebernommen.
        (system, chan, _, w) = Neu(budget: 1);
        log = [];
        w.Protokoll = log.Add;
        w.Tick();
        r = KindAnfrage(w, system.WallNow, BlockReason.Budget, Spiel);
        system.Vergehen(TimeSpan.FromMinutes(1));
        var g4 = ScreenTimeGrant.ExtraMinutes(w.Zustand.Regel, system.WallNow, 15, "Eltern");
        chan.Entscheidungen.Add(Bewilligt(r, system.WallNow, g4));
        w.Tick();
        w.Tick();
        Check("Gegenprobe Zeit-Bitte mit +15 Min.: angenommen, Freigabe genau einmal uebernommen (GrantId gesetzt), nichts im Protokoll",
            r is { Status: RequestStatus.Approved, GrantId: { } gid } && gid == g4.Id
            && w.Zustand.Freigaben.Count(g => g.Id == g4.Id) == 1 && log.Count == 0);

        // Zeit-Bitte genehmigt ohne Freigabe: bleibt offen, mit einer Protokollzeile.
        (system, chan, _, w) = Neu(budget: 1);
        log = [];
        w.Protokoll = log.Add;
        w.Tick();
        r = KindAnfrage(w, system.WallNow, BlockReason.Budget, Spiel);
        system.Vergehen(TimeSpan.FromMinutes(1));
        // A time request approved without a grant carries nothing to apply, so it stays open and
        // must leave exactly one log line.
        chan.Entscheidungen.Add(Bewilligt(r, system.WallNow));
        w.Tick();
        w.Tick();
        Check("Gegenprobe Zeit-Bitte genehmigt OHNE Freigabe: weiter verworfen (offen), jetzt mit genau einer Protokollzeile",
            r is { Status: RequestStatus.Pending } && w.Zustand.Freigaben.Count == 0
            && log.Count == 1 && log[0].Contains(r.Id, StringComparison.Ordinal));

        // Zeitfenster statt Zusatzminuten bleiben verworfen.
        (system, chan, _, w) = Neu(budget: 1);
        w.Tick();
        r = KindAnfrage(w, system.WallNow, BlockReason.Budget, Spiel);
        system.Vergehen(TimeSpan.FromMinutes(1));
        // A time window answers a daily-limit request with the wrong kind of grant, so the request
        // stays open and no grant is stored.
        chan.Entscheidungen.Add(Bewilligt(r, system.WallNow, ScreenTimeGrant.AllowFor(system.WallNow, 15, "Eltern")));
        w.Tick();
        Check("Gegenprobe Zeit-Bitte (Tageslimit) mit Zeitfenster statt Zusatzminuten: weiter verworfen",
            r is { Status: RequestStatus.Pending } && w.Zustand.Freigaben.Count == 0);
    }

    /// <summary>
    /// Waechter auf einem SanftSystem ueber einem Fake-System ab 15 Uhr, mit laufendem Spiel
    /// (300 MB, 2 Threads); die Fenster-Angabe geht an den gestarteten Prozess.
    /// </summary>
    private static (WaechterTests.SanftSystem, WaechterTests.FakeAnzeige, Waechter) SanftLage(
        bool? fenster, Action<WaechterTests.FakeSystem>? vorher = null)
    {
        var quelle = new WaechterTests.FakeSystem { WallNow = L("2026-11-04 15:00") };
        // The hook runs on the bare fake system before SanftSystem wraps it, so setup it does is
        // in place from the first call through the wrapper.
        vorher?.Invoke(quelle);
        var system = new WaechterTests.SanftSystem(quelle);
        var anzeige = new WaechterTests.FakeAnzeige();
        var w = new Waechter(system, new WaechterTests.FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 1)) },
            anzeige, null, new WaechterOptionen(false, null, "kind"));
        // The game starts only after the guard exists, with 300 MB and 2 threads. The window flag
        // goes to this process only.
        quelle.Starte(EchtesSpiel, pid: 300, session: 2, fenster: fenster);
        return (system, anzeige, w);
    }

    /// <summary>Laesst die Zeit laufen, bis eine weitere Sperre angezeigt wird (hoechstens 400 Takte); liefert die monotone Uhr.</summary>
    private static TimeSpan BisGesperrt(WaechterTests.SanftSystem s, WaechterTests.FakeAnzeige a,
        Waechter w, TimeSpan? takt = null)
    {
        var anfang = a.Sperren.Count;
        // The 400-step limit stops the loop even if no new block appears. The clock is returned
        // either way, so the caller has to check the block count itself.
        for (var i = 0; i < 400 && a.Sperren.Count == anfang; i++)
        {
            s.S.Vergehen(takt ?? Waechter.Takt);
            w.Tick();
        }
        return s.S.Monotonic;
    }

    /// <summary>
    /// Laesst die Zeit in den angegebenen Schritten laufen, bis das Spiel ein weiteres Mal beendet
    /// wird (hoechstens 60 Schritte); liefert die monotone Uhr oder null.
    /// </summary>
    private static TimeSpan? BisBeendet(WaechterTests.SanftSystem s, Waechter w, params TimeSpan[] schritte)
    {
        var anfang = s.S.Kills.Count(k => k == EchtesSpiel);
        for (var i = 0; i < 60; i++)
        {
            // The steps repeat in turn. For example, steps (1 s, 4 s) advance time 1, 4, 1, 4 and
            // so on.
            s.S.Vergehen(schritte[i % schritte.Length]);
            w.Tick();
            // Only kills added after the start count, because earlier kills of the game are
            // already in the list.
            if (s.S.Kills.Count(k => k == EchtesSpiel) > anfang)
                return s.S.Monotonic;
        }
        // null means the game was not killed again within 60 steps.
        return null;
    }

    /// <summary>
    /// Zeitplan-Regel mit Lern-Fenster (15-16 Uhr) und Freizeit-Fenster (16-20 Uhr), das Lernprogramm
    /// in der Kategorie Lernen und 60 Minuten fuer Spiele.
    /// </summary>
    private static ScreenTimePolicy SperrRegel(Action<ScreenTimePolicy>? aendern = null)
    {
        var p = ZeitplanRegel(600, true, new[]
        {
            Fenster("Lernen", 15, 16, new[] { "Lernen" }),
            Fenster("Freizeit", 16, 20, new[] { "Spiele", "Lernen" }),
        });
        // The category is set after ZeitplanRegel has built the policy, so it adds to the
        // categories the windows use.
        p.AppCategories[LernProg] = "Lernen";
        // Games get 60 minutes, counted separately from the daily total of 600.
        p.School.CategoryMinutes["Spiele"] = 60;
        // Changes from the caller run last and can override any of these values.
        aendern?.Invoke(p);
        return p;
    }

    /// <summary>Fake-System zur angegebenen Zeit, Meldungs-Anzeige und Waechter mit der Regel, einmal getickt.</summary>
    private static (WaechterTests.FakeSystem, WaechterTests.MeldungAnzeige, Waechter) SperrNeu(string zeit, ScreenTimePolicy p)
    {
        var system = new WaechterTests.FakeSystem { WallNow = L(zeit) };
        var anzeige = new WaechterTests.MeldungAnzeige();
        var chan = new WaechterTests.FakeChannel { Regel = new PolicyEnvelope(1, p) };
        var w = new Waechter(system, chan, anzeige,
            null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        // One tick right away, so the policy from the channel is in force before the caller's
        // first step.
        w.Tick();
        return (system, anzeige, w);
    }
}
