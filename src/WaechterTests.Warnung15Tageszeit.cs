using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    // ========================== Bildschirmzeit-Vertrag ==========================

    // Warnung nach der Gesamtrechnung bei Limit 120 Min.:
    // - Engine: 30 Min. eigene Nutzung + 75 Min. anderer Geraete -> Rest 15 Min., Stufe 15;
    //   ohne andere Geraete Rest 90 Min., keine Warnung.
    // - Waechter: nach 30 eigenen Minuten ohne andere Geraete keine Warnung; melden andere
    //   Geraete danach 75 Min., kommt die 15-Minuten-Warnung sofort, danach 5 und 1 Min.
    //   je einmal und die Sperre mit Grund Tageslimit.
    // - Sind die 75 Min. von Anfang an bekannt, kommt die 15-Minuten-Warnung genau einmal um 15:30.
    private static void Warnung15Tageszeit()
    {
        var regel = Regel(1, 120);
        var ledger = new ScreenTimeLedger();
        ledger.Add(regel, L("2026-11-04 14:00"), L("2026-11-04 14:30"), Spiel, Array.Empty<ScreenTimeGrant>());
        // Worked numbers: limit 120 min = 7200 s, own 30 min = 1800 s, others 4500 s, so the rest
        // is 7200 − 1800 − 4500 = 900 s, which lands on the 15-minute step. Without the others the
        // rest is 7200 − 1800 = 5400 s, and no warning step applies.
        var eigene = ScreenTimeEngine.Evaluate(regel, ledger, Array.Empty<ScreenTimeGrant>(),
            L("2026-11-04 15:00"), Spiel, false, andereSekunden: 4500);
        var allein = ScreenTimeEngine.Evaluate(regel, ledger, Array.Empty<ScreenTimeGrant>(),
            L("2026-11-04 15:00"), Spiel, false, andereSekunden: 0);
        Check("Engine: eigene 30 + andere 75 Min bei Limit 120 -> Rest 15 Min, Stufe 15 Minuten (ohne andere: Rest 90 Min, keine Warnung) ("
            + eigene.RemainingSeconds + " s, " + eigene.Warning + ")",
            eigene != null && eigene.State == UsageState.Allowed && eigene.RemainingSeconds == 900
            && eigene.Warning == UsageWarning.FifteenMinutes
            && allein != null && allein.RemainingSeconds == 5400 && allein.Warning == UsageWarning.None);

        // Waechter: der Herzschlag zunächst allein auf der eigenen Benutzung (Limit
        // 120) - keine Stufe ist erreicht, also nichts; danach melden andere Geraete
        // 75 Min. und die nächste Prüfung löst die 15-Minuten-Warnung aus.
        var (sys, chan, anzeige, sc) = W15Neu(Regel(1, 120), "2026-11-04 15:00");
        sys.Starte(Spiel, pid: 100, session: 2);
        sc.Tick();
        Lauf(sys, sc, TimeSpan.FromMinutes(30));
        Check("Waechter: nach 30 eigenen Minuten ohne andere Geraete (Rest 90 Min) noch keine Warnung ("
            + anzeige.Liste.Count + ")", anzeige.Liste.Count == 0);
        var jetzt = sys.WallNow;
        // This is the step the test is built around. Our own use has not changed, yet the other
        // devices' 75 minutes turn the rest from 90 into 15 minutes. The 15-minute warning must
        // therefore come on this very tick, and it must not wait for own use to cross a threshold.
        chan.Andere = AndereMin(75, null, 2);
        sc.Tick();
        // The rest sits just below 900 s because the heartbeat ticked once after the start.
        // AndereSekunden must equal 75 × 60 = 4500, the same figure the engine was given as
        // eigeneUebernommenSeconds.
        Check("Waechter: andere Geraete melden 75 Min (Limit 120, eigene 30) -> 15-Minuten-Warnung JETZT, " +
            "fuer das Spiel, Rest knapp unter 15 Min (" + anzeige.Erste(UsageWarning.FifteenMinutes)?.RestSekunden + " s)",
            anzeige.Folge(UsageWarning.FifteenMinutes)
            && anzeige.Erste(UsageWarning.FifteenMinutes)?.App == Spiel
            && anzeige.Erste(UsageWarning.FifteenMinutes)!.Value.RestSekunden is > 885 and <= 900
            && anzeige.Erste(UsageWarning.FifteenMinutes)!.Value.Uhr >= jetzt
            && anzeige.Erste(UsageWarning.FifteenMinutes)!.Value.Uhr <= jetzt + Waechter.Takt
            && sc.Uebersicht() is { RestSekunden: > 885 and <= 900 } u && u.AndereSekunden == 4500);
        // After the 15-minute warning, 15 more minutes bring own use to 45 minutes and the total
        // to 120. The extra 10 s make sure the tick that reaches the budget has run. By then each
        // of the 5- and 1-minute warnings must have fired exactly once, followed by one budget
        // block.
        Lauf(sys, sc, TimeSpan.FromMinutes(15) + TimeSpan.FromSeconds(10));
        Check("Waechter: danach 5er und 1er je einmal, dann Sperre Tageslimit nach insgesamt 45 eigenen Minuten (" + string.Join(",", anzeige.Liste.Select(x => x.Warnung)) + ")",
            anzeige.Folge(UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute) && anzeige.Sperren.Count == 1
            && anzeige.Sperren[0].Grund == BlockReason.Budget);

        // Reihenfolge am selben Geraet: die Meldung anderer Geraete (75 Min.) liegt vor,
        // BEVOR das Spiel beginnt - im Lauf erscheint die 15-Minuten-Warnung genau einmal.
        var (sys2, chan2, anz2, sc2) = W15Neu(Regel(1, 120), "2026-11-04 15:00");
        // Here the other devices' minutes are known before the program starts. The 15-minute
        // warning may then appear only when own use reaches 30 minutes, at 15:30, and never at the
        // start.
        chan2.Andere = AndereMin(75, null, 1);
        sys2.Starte(Spiel, pid: 100, session: 2);
        sc2.Tick();
        // We run 31 minutes, so there is one minute past 15:30 to show that the warning fires once
        // and does not repeat. The allowed window of 15:30:00 to 15:30:05 covers the tick spacing.
        Lauf(sys2, sc2, TimeSpan.FromMinutes(31));   // Rest 15 nach 30 eigenen Minuten
        Check("Waechter: andere 75 Min von Anfang an -> 15er genau einmal um 15:30 (Rest 15 Min), nicht frueher ("
            + anz2.Erste(UsageWarning.FifteenMinutes)?.Uhr.ToString("HH:mm:ss") + ")",
            anz2.Zahl(UsageWarning.FifteenMinutes) == 1
            && anz2.Erste(UsageWarning.FifteenMinutes) is { } f15a
            && Zwischen(f15a.Uhr, "2026-11-04 15:30:00", "2026-11-04 15:30:05"));
    }

    // Zustimmung wirkt nur bei genehmigter Anfrage und noch wirksamer Freigabe; sie endet,
    // sowie die Freigabe verbraucht, abgelaufen oder aufgehoben ist.
    private static async Task ZustimmungWirkung()
    {
        // A daily budget of 1 second is spent at once, so the program is blocked from the very
        // first tick. This test starts from that state on purpose.
        var (sys, chan, _, sc) = Neu(budget: 1, testmodus: true);
        sys.Starte(Spiel, pid: 100, session: 2);
        sc.Tick();                                           // Budget verbraucht -> Sperren
        Lauf(sys, sc, TimeSpan.FromSeconds(70));
        Check("Zustimmung: vor jeder Bitte wirkt nichts (gesperrt durch das Budget, keine Anfrage)",
            sc.Uebersicht() is { Gesperrt: true, AnfrageStatus: null } u && !u.ZustimmungWirkt);
        var r1 = sc.MehrZeitBitten(Spiel, "noch kurz");
        Check("Zustimmung: offene Bitte (Pending) -> wirkt nicht, Anfrage offen",
            sc.Uebersicht() is { AnfrageStatus: RequestStatus.Pending, AnfrageOffen: true, ZustimmungWirkt: false } && !sc.Status(Spiel).ZustimmungWirkt);
        // The approval arrives over the channel with a 15-minute extra grant. It takes effect only
        // after the next heartbeat, which is why time is advanced by one tick before the check.
        chan.Entscheidungen.Add(new AnfrageEntscheidung(r1.Id, r1.ChildId, RequestStatus.Approved,
            sys.WallNow, "Eltern", ScreenTimeGrant.ExtraMinutes(sc.Zustand.Regel, sys.WallNow, 15, "Eltern")));
        sys.Vergehen(Waechter.Takt); sc.Tick();
        // The game starts again under a new pid because the budget block came before it.
        sys.Starte(Spiel, pid: 101, session: 2);
        var gra = sc.Uebersicht();
        var graProg = sc.Status(Spiel);
        Check($"Zustimmung: Eltern geben 15 Extra-Minuten -> Kind nicht mehr gesperrt, Status Genehmigt, Zustimmung WIRKT " +
            $"(Uebersicht {gra.ZustimmungWirkt}, Programm {graProg.ZustimmungWirkt})",
            gra is { Gesperrt: false, AnfrageStatus: RequestStatus.Approved, ZustimmungWirkt: true }
            && graProg is { Gesperrt: false, AnfrageStatus: RequestStatus.Approved, ZustimmungWirkt: true });
        Lauf(sys, sc, TimeSpan.FromMinutes(10));             // 10 Min. genutzt, Extra-Zeit (15) noch nicht aufgebraucht
        Check("Zustimmung: nach 10 Min. Nutzung (Extra-Minuten noch nicht aufgebraucht) wirkt sie weiter",
            sc.Uebersicht() is { Gesperrt: false, ZustimmungWirkt: true } && sc.Status(Spiel).ZustimmungWirkt);
        // With 10 + 6 = 16 minutes used, the 15 extra minutes are gone. The status stays Approved,
        // yet ZustimmungWirkt must be false, because an approval counts only while its grant is
        // still valid.
        Lauf(sys, sc, TimeSpan.FromMinutes(6));              // Extra-Zeit aufgebraucht -> wieder gesperrt
        var verb = sc.Uebersicht();
        var verbProg = sc.Status(Spiel);
        Check($"Zustimmung: Extra-Zeit verbraucht, Kind wieder gesperrt (Budget) -> Status bleibt Genehmigt, aber Zustimmung wirkt NICHT mehr " +
            $"(Uebersicht {verb.ZustimmungWirkt}, Programm {verbProg.ZustimmungWirkt})",
            verb is { Gesperrt: true, Grund: BlockReason.Budget, AnfrageStatus: RequestStatus.Approved, ZustimmungWirkt: false }
            && verbProg is { Gesperrt: true, AnfrageStatus: RequestStatus.Approved, ZustimmungWirkt: false });
        // "Um mehr Zeit bitten" bleibt nutzbar: keine offene Anfrage -> eine neue Bitte.
        // Die vorhandene Zustimmung zum vorigen Vorgang wirkt nicht weiter.
        Check("Zustimmung: 'Um mehr Zeit bitten' bleibt nutzbar - keine offene Anfrage; eine neue Bitte wird" +
            " angelegt (Pending) und die alte Zustimmung wirkt weiter nicht",
            !verb.AnfrageOffen
            && sc.MehrZeitBitten(Spiel, "nochmal") is { Status: RequestStatus.Pending }
            && sc.Uebersicht() is { AnfrageOffen: true, AnfrageStatus: RequestStatus.Pending, ZustimmungWirkt: false });

        // Sperrseite (seite.js) und Kinder-Startseite (kind.js) zeigen "Zugestimmt" nur, wenn
        // die Zustimmung wirkt - beide lesen das Feld zustimmungWirkt aus kind/status bzw.
        // status?app=. Hier die Feldweitergabe über HTTP und die ausgelieferten Skripte.
        var seite = await WaechterSperrseite.StartenAsync(sc);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // KindUrl ends in "kind"; cutting those four characters leaves the base URL that the
            // status routes and the two scripts are requested against.
            var basis = seite.KindUrl()[..^"kind".Length];
            // The page must carry the false over HTTP, because the old approval was used up and a
            // new request is open.
            using (var doc = JsonDocument.Parse(await http.GetStringAsync(basis + "kind/status")))
                Check("kind/status liefert zustimmungWirkt (false nach verbrauchter Zustimmung, mit neuer offener Bitte)",
                    doc.RootElement.TryGetProperty("zustimmungWirkt", out var alt) && alt.ValueKind == JsonValueKind.False);
            using (var doc = JsonDocument.Parse(await http.GetStringAsync(basis + "status?app=" + Uri.EscapeDataString(Spiel))))
                Check("status?app=... liefert zustimmungWirkt",
                    doc.RootElement.TryGetProperty("zustimmungWirkt", out var neu) && neu.ValueKind == JsonValueKind.False);
            var kindJs = await http.GetStringAsync(basis + "kind.js");
            var seiteJs = await http.GetStringAsync(basis + "seite.js");
            // The scripts are checked as delivered text. This pins the guard conditions so the
            // pages show "approved" only when zustimmungWirkt is true.
            Check("Kinder-Seite (kind.js): 'zugestimmt' steht nur, wenn die Zustimmung wirkt " +
                "(zustimmungWirkt === true); Abgelehnt/Offen/Abgelaufen unveraendert",
                kindJs.Contains("letzte.status !== 'Approved' || s.zustimmungWirkt === true")
                && kindJs.Contains("Approved: 'Deine Eltern haben zugestimmt.'")
                && kindJs.Contains("Denied: 'Deine Eltern haben abgelehnt.'"));
            Check("Sperrseite (seite.js): 'genehmigt' nur bei wirkender Zustimmung, der irrefuehrende Satz " +
                "'Es gelten weiterhin die aktuellen Sperren' ist weg, Abgelehnt/Abgelaufen unveraendert",
                seiteJs.Contains("Approved: s.zustimmungWirkt === true ? 'Deine Anfrage wurde genehmigt.' : ''")
                && !seiteJs.Contains("Es gelten weiterhin die aktuellen Sperren")
                && seiteJs.Contains("Denied: 'Deine Eltern haben die Anfrage abgelehnt.'"));
            Check("Seiten: kein innerHTML, kein Inline-Skript (unveraendert)",
                !kindJs.Contains("innerHTML") && !seiteJs.Contains("innerHTML"));

            // Schlafenszeit-Variante: um 21:30 gesperrt (Downtime); eine Freigabe über 15 Min.
            // hebt die Sperre auf, danach greift sie wieder. Die Zustimmung wirkt nur bei
            // genehmigter Anfrage und wirksamer Freigabe.
            var sys3 = new FakeSystem { WallNow = L("2026-11-04 21:30") };
            var chan3 = new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 600)) };
            var sc3 = new Waechter(sys3, chan3, new FakeAnzeige(), null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            sys3.Starte(Spiel, pid: 100, session: 2);
            sc3.Tick();
            Check("Zustimmung (Schlafenszeit): 21:30 gesperrt (Downtime), keine Zustimmung",
                sc3.Uebersicht() is { Gesperrt: true, Grund: BlockReason.Downtime, ZustimmungWirkt: false });
            // In this run the block comes from downtime and not from the budget. So the grant used
            // is an AllowFor time window instead of extra minutes, and its 15 minutes end at
            // 21:45.
            var r3 = sc3.MehrZeitBitten(Spiel, null);
            chan3.Entscheidungen.Add(new AnfrageEntscheidung(r3.Id, r3.ChildId, RequestStatus.Approved,
                sys3.WallNow, "Eltern", ScreenTimeGrant.AllowFor(sys3.WallNow, 15, "Eltern")));
            sys3.Vergehen(Waechter.Takt); sc3.Tick();
            Check("Zustimmung (Schlafenszeit): 15 Min. Freigabe erteilt -> frei, Zustimmung wirkt",
                sc3.Uebersicht() is { Gesperrt: false, AnfrageStatus: RequestStatus.Approved, ZustimmungWirkt: true }
                && sc3.Status(Spiel).ZustimmungWirkt);
            Lauf(sys3, sc3, TimeSpan.FromMinutes(14));
            Check("Zustimmung (Schlafenszeit): nach 14 Min. wirkt sie noch",
                sc3.Uebersicht() is { Gesperrt: false, ZustimmungWirkt: true });
            // Sixteen minutes after 21:30 the window has closed, and downtime applies again.
            Lauf(sys3, sc3, TimeSpan.FromMinutes(2));        // Freigabe um 21:45 abgelaufen -> wieder gesperrt
            Check("Zustimmung (Schlafenszeit): Freigabe abgelaufen (16 Min.), wieder gesperrt -> Zustimmung wirkt NICHT mehr, Status bleibt Genehmigt",
                sc3.Uebersicht() is { Gesperrt: true, Grund: BlockReason.Downtime, AnfrageStatus: RequestStatus.Approved, ZustimmungWirkt: false }
                && sc3.Status(Spiel) is { Gesperrt: true, ZustimmungWirkt: false });
            // Ohne Freigabe im Zustand wirkt die Zustimmung nicht mehr.
            sc3.Zustand.Freigaben.Clear();
            Check("Zustimmung: Freigabe nicht mehr vorhanden (genehmigt, aber ohne Freigabe im Zustand) -> wirkt nicht",
                !sc3.Uebersicht().ZustimmungWirkt);

            // Programm-Variante: das Programm ist von den Eltern freigegeben und frei -> die
            // Zustimmung wirkt; wird es danach wieder gesperrt, wirkt sie nicht mehr.
            var (sys4, chan4, _, sc4) = Neu(budget: 600, testmodus: false);
            sc4.Programme = new ProgrammSperren(RelayListe((@"c:/program files (x86)/steam/steam.exe", "block", null, "Valve Corp.")));
            sys4.Starte(Spiel, pid: 100, session: 2);
            sc4.Tick();
            var r4 = sc4.ProgrammBitten("steam.exe", null).Anfrage;
            chan4.Entscheidungen.Add(new AnfrageEntscheidung(r4.Id, r4.ChildId, RequestStatus.Approved, sys4.WallNow, "Eltern"));
            // Die Erlaubnis wird zugestellt (Regel steht auf erlaubt), die Entscheidung
            // übernimmt der Herzschlag.
            sc4.Programme = new ProgrammSperren(RelayListe((@"c:/program files (x86)/steam/steam.exe", "allow", null, "Valve Corp.")));
            sys4.Vergehen(Waechter.Takt); sc4.Tick();
            Check("Zustimmung (Programm): von den Eltern freigegeben, Programm frei -> wirkt",
                sc4.Zustand.Anfragen.Get(r4.Id).Status == RequestStatus.Approved
                && sc4.Status("steam.exe") is { Gesperrt: false, ZustimmungWirkt: true });
            // Blocking the program again takes effect without a tick. Status reads the current
            // program list, so the approval stops counting at once.
            sc4.Programme = new ProgrammSperren(RelayListe((@"c:/program files (x86)/steam/steam.exe", "block", null, "Valve Corp.")));
            Check("Zustimmung (Programm): Programm danach wieder gesperrt -> wirkt NICHT mehr",
                sc4.Status("steam.exe") is { Gesperrt: true, AnfrageStatus: RequestStatus.Approved, ZustimmungWirkt: false });

            // No rule has been received yet, so the approval must not count even though a budget
            // is configured.
            var (_, _, _, sc5) = Neu(budget: 10, testmodus: true);
            Check("Zustimmung ohne Regel (noch nichts empfangen): wirkt nicht",
                !sc5.Uebersicht().ZustimmungWirkt);
        }
        finally
        {
            // The local page server is shut down even when a check throws, so that the next test
            // does not inherit a running server.
            await seite.DisposeAsync();
        }
    }
}
