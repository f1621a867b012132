namespace FenvaRix;

public static partial class WaechterTests
{
    // Spiel-Ende muss dasselbe sagen wie die Kinderansicht: "Spielezeit
    // aufgebraucht" beendet NUR das Spiel - mit Regelbezug (Freizeitfenster,
    // morgen 16:00) und "Bitte um mehr Zeit"; alle anderen Programme laufen
    // weiter. Eine ALTE Anzeige (Schnittstelle ohne die neue Methode: Satz +
    // Wieder-Zeit) bekommt die Sperre ohne Meldung.
    private static async Task Sperrmeldung()
    {
        var (s, a, w) = SperrNeu("2026-11-04 17:00", SperrRegel(p => p.School.CategoryMinutes["Spiele"] = 1));
        s.Starte(LernProg, 101);
        s.Starte(FreiProg, 102);
        s.Starte(Spiel);
        // The first Tick starts counting. 90 s against a game limit of 1 min is enough to exceed
        // it even if counting started late.
        w.Tick(); Lauf(s, w, TimeSpan.FromSeconds(90));
        var sperren = a.Sperren.Where(x => x.App == Spiel).ToList();
        var status = w.Status(Spiel);
        // The block reported to the display and the status read by the lock page must carry the
        // same message. Exactly one block is expected, so a repeated block on a later tick fails.
        Check($"Spielezeit aufgebraucht: Sperre mit Grund Category; Sperrseite (Status) und Anzeige bekommen DIESELBE Meldung [{status.Meldung?.Satz} | {status.Meldung?.Wieder}]",
            status is { Gesperrt: true, Grund: BlockReason.Category } && sperren.Count == 1 && sperren[0].Grund == BlockReason.Category && sperren[0].Meldung != null && sperren[0].Meldung == status.Meldung);
        Check("Spielezeit aufgebraucht: 'Deine Spielezeit ist für heute vorbei.' + naechste Zeit morgen 16:00 (Freizeitfenster) + Bitte um mehr Zeit",
            status?.Meldung is { Titel: "Zeitlimit", Satz: "Deine Spielezeit ist für heute vorbei.", Wieder: "Morgen ab 16:00 Uhr darfst du wieder spielen.", Hinweis: null } m2
            && m2.Anfrage?.Art == "zeit");
        // Only the game may be killed. The learning and always-allowed programs must still be
        // running, which means no screen lock was used.
        Check("Spielezeit aufgebraucht: das Spiel wird beendet, das Lernprogramm und 'Immer erlaubt' laufen weiter (nur Programme, kein Windows-Sperrbildschirm)",
            s.Kills.Contains(Spiel) && !s.Kills.Contains(LernProg) && !s.Kills.Contains(FreiProg) &&
            s.Liste.Any(x => x.Name == LernProg) && s.Liste.Any(x => x.Name == FreiProg));
        Check("Spielezeit aufgebraucht: Lernprogramm und 'Immer erlaubt' sind laut Status nicht gesperrt und haben keine Meldung (kein Knopf)",
            w.Status(LernProg) is { Gesperrt: false, Meldung: null } && w.Status(FreiProg) is { Gesperrt: false, Meldung: null });
        Check("Spielezeit aufgebraucht: die Uebersicht (PC allgemein) bleibt frei, keine Meldung - Windows ist benutzbar", w.Uebersicht() is { Gesperrt: false, Meldung: null });

        // Alte Anzeige: ohne Meldung bei der Sperrung - sie bekommt die Sperre
        // weiter, wie bisher ueber Sperrseite(App, Grund).
        {
            // Neu builds a display without the newer message method, so this path proves the block
            // still arrives only as app plus reason.
            var (s2, ch, a2, w2) = Neu(budget: 1);
            Check("Schnittstelle: eine Anzeige OHNE die neue Methode (alte Fakes, Windows-Protokoll) bekommt die Sperre weiter ueber Sperrseite(app, grund)", AlteAnzeigeSperrt(s2, w2, a2));
        }

        // PC-Zeit aufgebraucht: Grund + morgen wieder, Kind sieht dasselbe.
        var (s3, a3, w3) = SperrNeu("2026-11-04 15:00", Regel(1, 1));
        s3.Starte(Spiel);
        w3.Tick(); Lauf(s3, w3, TimeSpan.FromSeconds(90));
        var m = w3.Status(Spiel).Meldung;
        Check($"Tageslimit aufgebraucht: Grund + morgen wieder (Schlafenszeit bis 07:00) [{m?.Satz} | {m?.Wieder}]",
            m is { Titel: "Zeitlimit", Satz: "Deine Bildschirmzeit für heute ist aufgebraucht.", Wieder: "Morgen ab 07:00 Uhr hast du wieder Bildschirmzeit." }
            && a3.Sperren.Count(x => x.Grund == BlockReason.Budget) == 1
            && a3.Sperren.First(x => x.Grund == BlockReason.Budget).Meldung == m);
        Check("Tageslimit aufgebraucht: Kinderansicht (Uebersicht) nennt dieselben Saetze",
            w3.Uebersicht() is { Gesperrt: true, Grund: BlockReason.Budget, Meldung: { Satz: "Deine Bildschirmzeit für heute ist aufgebraucht.", Wieder: "Morgen ab 07:00 Uhr hast du wieder Bildschirmzeit." } });

        // Zeitfenster (und Schlafenszeit) beendet: das aktuelle Programm laeuft
        // NICHT mehr automatisch (keine Gratiszeit) - Meldung + Bitte.
        var (s4, a4, w4) = SperrNeu("2026-11-04 20:30", SperrRegel());
        s4.Starte(Spiel); s4.Starte(LernProg, 101); s4.Starte(FreiProg, 102);
        w4.Tick();
        var f = w4.Status(Spiel).Meldung;
        // At 20:30 the game window is closed. The next allowed time is tomorrow 16:00, which is
        // later than the learning program's 15:00 because each program reports its own next
        // window.
        Check($"Zeitfenster beendet (20:30): Grund Zeitplan, 'zu Ende', Spiel ab morgen 16:00, Bitte um mehr Zeit [{f?.Satz} | {f?.Wieder}]",
            w4.Status(Spiel).Grund == BlockReason.Schedule && f is { Titel: "Keine Bildschirmzeit", Satz: "Deine Bildschirmzeit ist für jetzt zu Ende.", Wieder: "Morgen ab 16:00 Uhr darfst du wieder spielen.", Hinweis: null }
            && f.Anfrage?.Art == "zeit");
        Check("Zeitfenster beendet: das Fenster-Ende sperrt auch das Lernprogramm (die Regel erlaubt um 20:30 nichts), 'Immer erlaubt' laeuft weiter - und es gibt keinen 'Lernprogramme gehen weiter'-Hinweis",
            w4.Status(LernProg) is { Gesperrt: true, Meldung: { Hinweis: null, Wieder: "Morgen ab 15:00 Uhr darfst du wieder lernen." } }
            && w4.Status(Spiel).Meldung is { Hinweis: null }
            && w4.Status(FreiProg) is { Gesperrt: false, Meldung: null }
            && a4.Sperren.Any(x => x.App == LernProg && x.Meldung != null) && !s4.Liste.Any(x => x.Name is Spiel or LernProg) && s4.Liste.Any(x => x.Name == FreiProg));
        Check("Zeitfenster beendet: Uebersicht (Kinderansicht) und Programm sagen dasselbe ueber das Ende der Zeit",
            w4.Uebersicht() is { Gesperrt: true, Grund: BlockReason.Schedule, Meldung.Satz: "Deine Bildschirmzeit ist für jetzt zu Ende." });

        // Lernfenster 15:30 (vor 16:00): das Spiel ist nicht erlaubt ("links"
        // vom Plan), Lernprogramme dagegen nutzbar.
        var (s5, a5, w5) = SperrNeu("2026-11-04 15:30", SperrRegel());
        s5.Starte(Spiel); s5.Starte(LernProg, 101);
        w5.Tick();
        m = w5.Status(Spiel).Meldung;
        // Wann es wieder geht: fester Zeitpunkt (nicht mehr 'morgen', der Tag
        // ist noch nicht zu Ende) - zusammen in EINER Zeile.
        Check($"Lernfenster 15:30: 'Spiele sind jetzt nicht erlaubt.', ab 16:00 wieder, 'Lernprogramme kannst du weiter nutzen.' [{m?.Satz} | {m?.Wieder} | {m?.Hinweis}]",
            m is { Titel: "Gerade nicht erlaubt", Satz: "Spiele sind jetzt nicht erlaubt.", Wieder: "Ab 16:00 Uhr darfst du wieder spielen.", Hinweis: "Lernprogramme kannst du weiter nutzen." }
            && m.Anfrage is { Art: "zeit" }
            && a5.Sperren.Count(x => x.App == Spiel) == 1 && a5.Sperren.First(x => x.App == Spiel).Meldung == m);
        // Checks both that the learning program is still in the process list and that it was never
        // killed. A kill followed by a restart would fail the second part.
        Check("Lernfenster 15:30: das Lernprogramm laeuft tatsaechlich weiter (Waechter beendet es nicht), die Uebersicht ist frei",
            s5.Liste.Any(x => x.Name == LernProg) && !s5.Kills.Contains(LernProg) && w5.Uebersicht() is { Gesperrt: false, Meldung: null });

        // Lernfenster, aber das TAGESLIMIT IST SCHON WEG: die Regel erlaubt
        // dann nichts mehr - KEIN 'Lernprogramme gehen weiter' mehr.
        var (s6, _, w6) = SperrNeu("2026-11-04 15:30", SperrRegel(p => p.School.BudgetMinutes = 0));
        // There is no Tick and no started program here. With a budget of 0, the block and its
        // message must already come from the rule alone, and the learning hint must not appear.
        m = w6.Status(Spiel).Meldung;
        Check("Lernfenster, aber Tageslimit schon weg (0 Min.): KEIN 'Lernprogramme gehen weiter' (die Regel erlaubt dann nichts)",
            m is { Hinweis: null } && w6.Status(LernProg) is { Gesperrt: true });

        // Schnittstelle + grundsaetzlich + Programmliste: der Schalter
        // 'Programm gesperrt' (von den Eltern am PC gesperrt) - EIGENER Grund
        // (nicht 'jetzt nicht erlaubt'), die Eltern entscheiden, der Kind-
        // Button sendet den Antrag ueber dieselbe Anfrage-Bruecke.
        var s7 = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        var a7 = new MeldungAnzeige();
        // The limit of 600 min and the time 15:00 keep budget and schedule from causing the block,
        // so the only reason left is the parent's switch.
        var w7 = new Waechter(s7, new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 600)) }, a7, null, new WaechterOptionen(false, null, "kind"));
        // A single parent entry blocks the program by its full path, while the process is started
        // by file name only. The rule must match the two. The two null fields are left unset.
        w7.Programme = new ProgrammSperren(RelayListe(new[] { ("c:/spiele/steam.exe", "block", (string)null, (string)null) }));
        s7.Starte("steam.exe");
        w7.Tick();
        m = w7.Status("steam.exe").Meldung;
        Check($"Programm von den Eltern gesperrt: eigener Grund, die Eltern entscheiden, Bitte = Freigabe [{m?.Satz}]",
            m is { Titel: "Gesperrt", Satz: "Deine Eltern haben dieses Programm auf diesem PC gesperrt.", Wieder: "Ob du es wieder nutzen darfst, entscheiden deine Eltern." }
            && m.WiederAb == null && m.Anfrage is { Art: "programm" } && a7.Sperren.Count == 1 && a7.Sperren[0].Meldung == m);

        // Sperrseite (das Sperrfenster am Bildschirm) im HTTP.
        {
            // The page is started on the 20:30 guard so the HTTP answer can be compared with the
            // message f read directly earlier.
            var seite = await WaechterSperrseite.StartenAsync(w4);
            try
            {
                // The timeout keeps a page that hangs from stalling the whole self-test.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // Vom gemeldeten Kind-Link den Basisteil abschneiden: dieselbe
                // Adresse wie im Fenster bzw. im Browser des Kindes.
                var basis = seite.KindUrl()[..^"kind".Length];
                using (var statusDoc = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(basis + "status?app=" + Spiel)))
                {
                    var sm = statusDoc.RootElement.GetProperty("meldung");
                    Check("status?app= (Sperrseite/Sperrfenster): meldung mit titel, satz, wieder, anfrage.art/knopf",
                        sm.GetProperty("titel").GetString() == "Keine Bildschirmzeit" && sm.GetProperty("satz").GetString() == "Deine Bildschirmzeit ist für jetzt zu Ende."
                        && sm.GetProperty("wieder").GetString() == f.Wieder && sm.GetProperty("hinweis").ValueKind == System.Text.Json.JsonValueKind.Null
                        && sm.GetProperty("anfrage").GetProperty("art").GetString() == "zeit" && sm.GetProperty("anfrage").GetProperty("knopf").GetString() == "Um mehr Zeit bitten");
                }
                using (var kindDoc = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(basis + "kind/" + "status")))
                    Check("kind/status (Kinderansicht): meldung mit demselben Satz wie die Sperrseite",
                        kindDoc.RootElement.GetProperty("meldung").GetProperty("satz").GetString() == "Deine Bildschirmzeit ist für jetzt zu Ende.");
                // A second page on the 15:30 guard is needed because only there is the learning
                // program allowed. Its own try/finally releases it before the outer page.
                var seiteFrei = await WaechterSperrseite.StartenAsync(w5);
                try
                {
                    using var lernDoc = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(seiteFrei.KindUrl()[..^"kind".Length] + "status?app=" + LernProg));
                    Check("status?app= fuer ein erlaubtes Lernprogramm: gesperrt false, meldung null (kein Knopf, nichts zu sagen)",
                        lernDoc.RootElement.GetProperty("gesperrt").GetBoolean() == false && lernDoc.RootElement.GetProperty("meldung").ValueKind == System.Text.Json.JsonValueKind.Null);
                }
                finally { await seiteFrei.DisposeAsync(); }
            }
            finally { await seite.DisposeAsync(); }
        }
    }

    // Alte Anzeige: das Spiel laeuft ins Tageslimit, die Sperre kommt ueber
    // Sperrseite(app, grund) mit Grund Budget an
    private static bool AlteAnzeigeSperrt(FakeSystem s, Waechter w, FakeAnzeige a)
    {
        s.Starte(Spiel);
        w.Tick(); Lauf(s, w, TimeSpan.FromSeconds(90));
        return a.Sperren.Any(x => x.App == Spiel && x.Grund == BlockReason.Budget);
    }

    // Standby-Zeit darf nicht zaehlen
    private static void Standby()
    {
        // Each part builds a fresh guard with a 600 min limit, so the limit is never reached and
        // only the counted seconds differ.
        var (s, ch, a, w) = Neu(budget: 600);
        s.Starte(Spiel);
        w.Tick(); Lauf(s, w, TimeSpan.FromSeconds(10));        // angesprungen, 10 s Wachzeit
        // Standby: 111 s Schlaf, dann wacht der Takt auf:
        s.Schlafen(TimeSpan.FromSeconds(111));
        // This tick comes straight after 111 s of sleep. It must add nothing, so the total stays
        // at the 10 s counted while awake.
        w.Tick();                                              // der Aufwach-Takt zaehlt KEINE Schlafzeit
        Check($"Standby: der Takt direkt nach dem Aufwachen zaehlt die Schlafzeit nicht ({w.Zustand.Ledger.UsedSeconds(Tag)} s, erwartet 10)",
            w.Zustand.Ledger.UsedSeconds(Tag) == 10);
        Lauf(s, w, TimeSpan.FromSeconds(10));                  // weiter wach
        // Another 10 s awake after waking gives 10 + 10 = 20. The 111 s of sleep adds zero.
        Check($"Standby: 10 s + 111 s Schlaf + 10 s zaehlen 20 s ({w.Zustand.Ledger.UsedSeconds(Tag)} s)",
            w.Zustand.Ledger.UsedSeconds(Tag) == 20);
        // Viele Schlafzyklen mit wenig Wachzeit: nur die Wachzeit zaehlt.
        var (s2, ch2, a2, w2) = Neu(budget: 600);
        s2.Starte(Spiel);
        w2.Tick();
        // Each cycle ticks after 3 s awake and before the 40 s sleep. That gives 20 × 3 = 60 s,
        // and the 800 s of sleep must add neither free time nor a surcharge.
        for (var i = 0; i < 20; i++)                           // 20 Zyklen: 3 s wach, 40 s schlafen, mit Takt
        { s2.Vergehen(TimeSpan.FromSeconds(3)); w2.Tick(); s2.Schlafen(TimeSpan.FromSeconds(40)); }
        w2.Tick();
        Check($"Standby: 20 Schlafzyklen mit je 3 s wach zaehlen 60 s, keine Gratiszeit und kein Zuschlag ({w2.Zustand.Ledger.UsedSeconds(Tag)} s)",
            w2.Zustand.Ledger.UsedSeconds(Tag) == 60);
        // Langer Schlaf (PC ueber Nacht): 3 h Schlaf zaehlen 0 s.
        var (s3, ch3, a3, w3) = Neu(budget: 600);
        s3.Starte(Spiel);
        w3.Tick(); Lauf(s3, w3, TimeSpan.FromSeconds(10));
        s3.Schlafen(TimeSpan.FromHours(3));
        // The tick result is kept so the check can confirm that a 3 h gap caused by sleep is not
        // mistaken for a changed clock.
        var t3 = w3.Tick();
        Check($"Standby: 3 Stunden Schlaf zaehlen 0 s ({w3.Zustand.Ledger.UsedSeconds(Tag)} s), Uhr nicht als manipuliert erkannt",
            w3.Zustand.Ledger.UsedSeconds(Tag) == 10 && !t3.Manipuliert);
        // Gegenprobe: EINE Minute ohne Schlaf zaehlt voll 60 s (nichts unsichtbar).
        var (s4, ch4, a4, w4) = Neu(budget: 600);
        s4.Starte(Spiel);
        w4.Tick(); Lauf(s4, w4, TimeSpan.FromMinutes(1));
        // This control case shows that time awake is counted in full, so the zeros above are not
        // caused by counting nothing at all.
        Check("Standby Gegenprobe: eine Minute ohne Schlaf zaehlt 60 s", w4.Zustand.Ledger.UsedSeconds(Tag) == 60);
        // MaxLuecke (Haenger im Wachen): ein 60-s-Sprung OHNE Schlaf
        // zaehlt nur MaxLuecke.
        s4.Vergehen(TimeSpan.FromSeconds(60));
        w4.Tick();
        // A 60 s jump with no sleep is counted as a hang and capped at MaxLuecke. The expected
        // total is the earlier 60 s plus that cap, whatever MaxLuecke is set to.
        Check($"MaxLuecke: ein 60-s-Haenger im WACHEN Zustand zaehlt nur MaxLuecke ({w4.Zustand.Ledger.UsedSeconds(Tag) - 60} s von 60 s)",
            w4.Zustand.Ledger.UsedSeconds(Tag) == 60 + (long)Waechter.MaxLuecke.TotalSeconds);
        // Wach-Uhr und Leerlauf-Korrektur.
        WachUhrTests();
        LeerlaufKorrekturTests();
    }

    // Der Wach-Zaehler: Quelle steht = Schlafzeit zaehlt 0; laeuft er, gilt
    // sein Wert; faellt er aus, zaehlt die verstrichene Zeit weiter (streng,
    // kein Verschenken) und genau EINE verstaendliche Meldung geht durch den
    // Protokollweg - aber nie rueckwaerts.
    private static void WachUhrTests()
    {
        // Gesunde Quelle: nur der gemeldete Wert zaehlt, der Schlaf NICHT.
        var log = new List<string>();
        // The source reports ticks. It starts at 10 min to match elapsed time, so the first
        // reading begins from an ordinary non-zero state.
        long? roh = TimeSpan.FromMinutes(10).Ticks;
        var verstrichen = TimeSpan.FromMinutes(10);
        var uhr = new WachUhr(() => roh, () => verstrichen, log.Add);
        var erste = uhr.Jetzt();
        roh += TimeSpan.FromSeconds(5).Ticks;
        verstrichen += TimeSpan.FromSeconds(5);
        Check("Wach-Uhr: laeuft die Quelle, gilt ihr Wert (keine Meldung, nicht ausgefallen)",
            uhr.Jetzt() - erste == TimeSpan.FromSeconds(5) && log.Count == 0 && !uhr.Ausgefallen);
        // Only elapsed time moves here, not the source value. A sleeping PC looks exactly like
        // this, so the reading must stay at +5 s.
        verstrichen += TimeSpan.FromSeconds(111);               // 111 s Standby: Quelle steht
        Check("Wach-Uhr: Schlafzeit zaehlt nicht (Quelle steht, verstrichen +111 s)",
            uhr.Jetzt() - erste == TimeSpan.FromSeconds(5));
        // Quelle faellt aus: streng weiter, genau EINE Meldung, nie rueckwaerts.
        roh = null;                                             // die Quelle liefert nichts
        var ausgefallen = uhr.Jetzt();
        verstrichen += TimeSpan.FromSeconds(30);
        var imAusfall = uhr.Jetzt();
        // A second read with no elapsed change must return the same value, so the fallback never
        // moves on its own and never goes backwards.
        var stabil = uhr.Jetzt();
        Check($"Wach-Uhr: Ausfall der Quelle wird protokolliert (genau eine Meldung, {log.Count}), nicht still",
            uhr.Ausgefallen && log.Count == 1 && log[0].Contains("Wach-Uhr", StringComparison.Ordinal));
        Check("Wach-Uhr: im Ausfall zaehlt die verstrichene Zeit weiter (streng, kein Verschenken), ohne Sprung zurueck",
            imAusfall - ausgefallen == TimeSpan.FromSeconds(30) && stabil == imAusfall);
        // The source returns with a value 6 s past its last one, which does not match the 30 s
        // that passed during the outage.
        roh = TimeSpan.FromMinutes(10).Ticks + TimeSpan.FromSeconds(6).Ticks;
        // Quelle wieder da: stetig weiter, genau EINE weitere Meldung, und
        // KEIN Sprung ueber den Ausfall hinweg.
        var wieder = uhr.Jetzt();
        verstrichen += TimeSpan.FromSeconds(100);
        // After recovery, 100 s of elapsed time but only 2 s of source time pass. The expected +2
        // s shows that sleep is again excluded as soon as the source is back.
        roh += TimeSpan.FromSeconds(2).Ticks;
        Check($"Wach-Uhr: Quelle wieder da - stetig weiter ({(wieder - stabil).TotalSeconds:0.#} s Sprung), Meldung, danach wieder ohne Schlaf",
            wieder == stabil && !uhr.Ausgefallen && log.Count == 2
            && uhr.Jetzt() - wieder == TimeSpan.FromSeconds(2));
        // Quelle von Anfang an weg: protokolliert, zaehlt die verstrichene Zeit.
        var log2 = new List<string>();
        var verstrichen2 = TimeSpan.FromHours(1);
        // With the source missing from the first read, there is no earlier value to continue from.
        // The reading must still not be negative and must grow with elapsed time.
        var uhr2 = new WachUhr(() => null, () => verstrichen2, log2.Add);
        var a2 = uhr2.Jetzt();
        verstrichen2 += TimeSpan.FromSeconds(7);
        var b2 = uhr2.Jetzt();
        Check("Wach-Uhr: Ausfall schon beim ersten Lesen - protokolliert, nie rueckwaerts, zaehlt die verstrichene Zeit",
            log2.Count == 1 && b2 - a2 == TimeSpan.FromSeconds(7) && a2 >= TimeSpan.Zero);
        // Ein werfender Protokollweg bricht die Uhr nicht ab.
        var uhrMitWerfendemLog = new WachUhr(() => null, () => verstrichen2, _ => throw new InvalidOperationException("Log kaputt"));
        Exception geworfen = null;
        try { uhrMitWerfendemLog.Jetzt(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { geworfen = ex; }
        Check("Wach-Uhr: ein werfender Protokollweg bricht die Uhr nicht ab", geworfen == null);
        // Ohne Windows (Testlaeufe): Rueckfall auf die verstrichene Zeit, ohne Meldung.
        if (!OperatingSystem.IsWindows())
        {
            var logW = new List<string>();
            var rueck = WachUhr.Standard(logW.Add);
            Check("Wach-Uhr: ohne Windows gilt die verstrichene Zeit (Rueckfall fuer Testlaeufe), keine Fehlermeldung",
                rueck() >= TimeSpan.Zero && logW.Count == 0);
        }
    }
}
