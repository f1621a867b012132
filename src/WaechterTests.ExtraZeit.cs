namespace FenvaRix;

public static partial class WaechterTests
{
    private static void ExtraZeitWirkung()
    {
        // This sets a 45-minute daily budget with requests enabled and the default clock.
        var (system, channel, anzeige, waechter) = Neu(45, true, null, null);

        // Budget 45 Min, Spiel laeuft die ganze Zeit - erst beenden,
        // dann persistent sperren.
        system.Starte(Spiel, pid: 100, session: 2);
        waechter.Tick();
        // 45 minutes plus 10 seconds is 2710 seconds. That is past the 2700-second budget, so the
        // check expects at least 2700 used seconds and one kill.
        Lauf(system, waechter, TimeSpan.FromMinutes(45) + TimeSpan.FromSeconds(10));
        Check("Extra-Zeit: Budget 45 Min verbraucht -> Spiel beendet, Sperrseite Budget",
            system.Kills.Count == 1
            && anzeige.Sperren.Any(x => x.Grund == BlockReason.Budget)
            && waechter.Zustand.Ledger.UsedSeconds(Tag) >= 2700);

        // Wunsch ueber die Channel (=Tray): Grant-Record mit Trayer-call-ID.
        channel.Freigaben.Add(ScreenTimeGrant.ExtraMinutes(
            channel.Regel.Policy, system.WallNow, minutes: 15,
            by: "w_0123456789abcdef0123ab01"));

        // Spiel startet WIEDER AB NULL (neue PID, neue Session), 15 Minuten frei.
        system.Starte(Spiel, pid: 101, session: 2);
        waechter.Tick();
        Lauf(system, waechter, TimeSpan.FromMinutes(14));          // freier Zeitraum dauert an
        Check("Extra-Zeit: Wunsch 15 Min -> Spiel laeuft wieder (14 Min lang kein weiteres Beenden)",
            system.Kills.Count == 1 && system.Liste.Count == 1
            && waechter.Zustand.Freigaben.Count(g => g.By == "w_0123456789abcdef0123ab01") == 1);

        // 14 minutes plus 90 seconds passes the 15-minute grant by 30 seconds. So exactly one more
        // kill must have happened, not two.
        Lauf(system, waechter, TimeSpan.FromSeconds(90));          // insgesamt 15,5 Minuten
        Check("Extra-Zeit: nach 15 Minuten wieder gesperrt (Budget)",
            system.Kills.Count == 2
            && anzeige.Sperren.Count(x => x.Grund == BlockReason.Budget) >= 2);

        // Derselbe Wunsch wird NOCHMAL erhoben (z.B. Trayer-Retry/Doppelklick):
        // dieselbe call-ID, also derselbe Grant-Record - KEIN verlaengertes
        // Fenster, das Spiel wird sofort wieder beendet.
        system.Starte(Spiel, pid: 102, session: 2);
        // Reusing the same call ID must not add a second grant record. The restart is over budget
        // again, and 20 seconds is enough for the next kill.
        waechter.Tick();
        Lauf(system, waechter, TimeSpan.FromSeconds(20));
        Check("Extra-Zeit: derselbe Grant in mehreren Zyklen -> weiterhin nur 15 Minuten, sofort wieder beendet, Grant genau einmal im Zustand",
            system.Kills.Count == 3
            && waechter.Zustand.Freigaben.Count(g => g.By == "w_0123456789abcdef0123ab01") == 1);

        // Der naechste Tag nutzt einen NEUEN Tagesstand - das 15-Minuten-
        // Fenster vom Vortag zaehlt nirgends mehr.
        system.Vergehen(L("2026-11-05 10:00") - system.WallNow);
        // This tick must run before the game starts so the day rollover is applied. Yesterday's
        // used seconds and grant then no longer count toward the new day.
        waechter.Tick();                                            // Tages-Reset
        system.Starte(Spiel, pid: 103, session: 2);
        waechter.Tick();
        Lauf(system, waechter, TimeSpan.FromMinutes(44));           // naechster Tag hat 45 Minuten
        Check("Extra-Zeit: naechster Tag, 44 Minuten frei (Tagesbudget)",
            system.Kills.Count == 3 && system.Liste.Count == 1);
        Lauf(system, waechter, TimeSpan.FromMinutes(2));            // jetzt ueber 45 Minuten
        // 44 plus 2 minutes is 2760 seconds, above the 2700-second budget of 45 minutes.
        Check("Extra-Zeit: naechster Tag nach 45 Minuten gesperrt - der Grant von gestern zaehlt nicht mehr",
            system.Kills.Count == 4 && waechter.Zustand.Ledger.UsedSeconds(new DateOnly(2026, 11, 5)) >= 2700);
    }

    private static void ExtraZeitSperrzeit()
    {
        // Sperrzeit-Fenster, Wunsch ON. 22:00 - PC zu, Spiel bleibt dicht.
        var (system, channel, anzeige, waechter) = Neu(45, true, null, new FakeSystem
        { WallNow = L("2026-11-04 22:00") });
        system.Starte(Spiel, pid: 100, session: 2);
        waechter.Tick();
        Lauf(system, waechter, TimeSpan.FromSeconds(10));
        Check("Extra-Zeit: 22:00 Sperrzeit -> Spiel beendet, Sperrseite Downtime",
            system.Kills.Count == 1
            && anzeige.Sperren.Any(x => x.Grund == BlockReason.Downtime));

        // Wunsch ON: der PC ist fuer den Zeitraum frei, das Spiel darf wieder
        // starten.
        channel.Freigaben.Add(ScreenTimeGrant.AllowFor(system.WallNow, minutes: 15,
            by: "w_0123456789abcdef0123ab20"));
        system.Starte(Spiel, pid: 101, session: 2);
        waechter.Tick();
        Lauf(system, waechter, TimeSpan.FromMinutes(14));           // freier Zeitraum dauert an
        Check("Extra-Zeit: Wunsch 15 Min in der Sperrzeit -> PC frei (14 Min kein Beenden)",
            system.Kills.Count == 1 && system.Liste.Count == 1);

        Lauf(system, waechter, TimeSpan.FromSeconds(90));           // insgesamt 15,5 Minuten
        Check("Extra-Zeit: nach 15 Min wieder gesperrt (Downtime)",
            system.Kills.Count == 2
            && anzeige.Sperren.Count(x => x.Grund == BlockReason.Downtime) >= 2);

        // Grant am 4.11. 22:00 / 120 Min: frei bis kurz vor Mitternacht,
        // danach wieder gesperrt (Sperrzeit bis 07:00).
        var (system2, channel2, anzeige2, waechter2) = Neu(45, true, null, new FakeSystem
        { WallNow = L("2026-11-04 22:00") });
        channel2.Freigaben.Add(ScreenTimeGrant.AllowFor(system2.WallNow, minutes: 120,
            by: "w_0123456789abcdef0123ab21"));
        system2.Starte(Spiel, pid: 100, session: 2);
        waechter2.Tick();
        // 22:00 plus 119 minutes is 23:59, still inside the 120-minute grant.
        Lauf(system2, waechter2, TimeSpan.FromMinutes(119));        // bis 23:59
        Check("Extra-Zeit: Rest des Tages in der Sperrzeit -> frei bis kurz vor Mitternacht",
            system2.Kills.Count == 0 && system2.Liste.Count == 1);
        // Two more minutes cross midnight into 4.11. to 5.11. The grant reaches 00:00, yet the
        // check expects a downtime kill. The grant window therefore does not carry over into the
        // new day's downtime.
        Lauf(system2, waechter2, TimeSpan.FromMinutes(2));          // Uebergang 4.11. -> 5.11. um 00:00
        Check("Extra-Zeit: ab Mitternacht wieder gesperrt (Sperrzeit laeuft bis 07:00), nicht in den naechsten Tag",
            system2.Kills.Count == 1
            && anzeige2.Sperren.Any(x => x.Grund == BlockReason.Downtime));

        // Gegenprobe: Budget fast verbraucht (1 Min Tageslimit).
        var (system3, channel3, anzeige3, waechter3) = Neu(1, true, null,
            new FakeSystem { WallNow = L("2026-11-04 15:00") });
        system3.Starte(Spiel, pid: 100, session: 2);
        waechter3.Tick();
        // 70 seconds is past the one-minute budget, so the block reason must be Budget, not
        // Downtime.
        Lauf(system3, waechter3, TimeSpan.FromSeconds(70));          // Budget (1 Min) verbraucht
        Check("Extra-Zeit: Budget 1 Min verbraucht um 15:01 -> gesperrt (Budget)",
            system3.Kills.Count == 1 && anzeige3.Sperren.Any(x => x.Grund == BlockReason.Budget));

        // Abend: Sperrzeit, danach ein neuer Grant.
        system3.Vergehen(L("2026-11-04 22:00") - system3.WallNow);
        waechter3.Tick();
        channel3.Freigaben.Add(ScreenTimeGrant.AllowFor(system3.WallNow, minutes: 15,
            by: "w_0123456789abcdef0123ab24"));
        system3.Starte(Spiel, pid: 101, session: 2);
        waechter3.Tick();
        Lauf(system3, waechter3, TimeSpan.FromMinutes(14));
        // The expected result is that the game runs for the grant period even though the budget is
        // also used up.
        Check("Extra-Zeit: Budget verbraucht UND Sperrzeit, 15 Min -> PC fuer die Dauer frei (befristete Freigabe geht vor Budget)",
            system3.Kills.Count == 1 && system3.Liste.Count == 1);
        Lauf(system3, waechter3, TimeSpan.FromSeconds(90));
        Check("Extra-Zeit: danach wieder gesperrt", system3.Kills.Count == 2);
    }

    private static void KinderFensterFensterlos()
    {
        var system = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        var anzeige = new FakeAnzeige();
        var channel = new FakeChannel { Regel = new PolicyEnvelope(1,
            Regel(1, 1)) };
        // AllowInSchedule is false and the budget is a single second, so the very first run of
        // EchtesSpiel is already over budget.
        var waechter = new Waechter(system, channel, anzeige, null, new WaechterOptionen(Testmodus: false, NurProzess: null, KindId: "kind"));

        // Vorbedingung: Tageslimit sekundengenau um.
        system.Starte(EchtesSpiel, pid: 300, session: 2, fenster: true);
        Lauf(system, waechter, TimeSpan.FromSeconds(90));
        Check("Fensterlos Vorbedingung: Tageslimit um, Spiel beendet, Sperrseite einmal",
            system.Kills.Contains(EchtesSpiel) && anzeige.Sperren.Count == 1
            && anzeige.Sperren[0].App == EchtesSpiel);

        // Wandernder Helfer: alle 5 s frische PID, folge-PID auf die vorige.
        int pid = 500;
        // This count is taken after the precondition, so the later checks measure only the pages
        // added from here on.
        int sperrenVorher = anzeige.Sperren.Count;
        // Twenty-four starts five seconds apart span two minutes. Each start gets a fresh PID, so
        // the guard cannot recognise the helper by PID. It must be killed every time while only
        // the first kill may open a lock page.
        for (int i = 0; i < 24; i++)
        {
            system.Starte("acersyshardwareservice.exe", pid++, 2, fenster: false);
            system.Vergehen(TimeSpan.FromSeconds(5));
            waechter.Tick();
        }
        Check("Fensterlos: Helfer mit neuer PID alle 5 s ueber 2 Min - jedes Mal beendet (24x)",
            system.Kills.Count(k => k == "acersyshardwareservice.exe") == 24);
        Check("Fensterlos: ... aber genau EINE Sperrseite fuer den Helfer",
            anzeige.Sperren.Count == sperrenVorher + 1
            && anzeige.Sperren[^1].App == "acersyshardwareservice.exe");

        // Gegenprobe: Menge leer + neuer Start mit Fenster -> beenden +
        // Sperrseite neu.
        system.Vergehen(Waechter.AnzeigeAbstand);   // duerfen den Seitenabstand nicht unterschreiten
        system.Starte(EchtesSpiel, pid: 600, session: 2, fenster: true);
        waechter.Tick();
        Check("Fensterlos: Spiel mit Fenster neu gestartet - beendet und Sperrseite wieder",
            system.Kills.Count(k => k == EchtesSpiel) == 2
            && anzeige.Sperren.Count == sperrenVorher + 2
            && anzeige.Sperren[^1].App == EchtesSpiel);

        // Waiting one AnzeigeAbstand first keeps the page spacing from suppressing the next lock
        // page. Without it, the missing page would be due to spacing, not to the window rule under
        // test.
        system.Vergehen(Waechter.AnzeigeAbstand);
        // A null window flag must count as having a window. So this start gets a page just like an
        // explicit windowed start.
        system.Starte(EchtesSpiel, pid: 601, session: 2, fenster: null);
        waechter.Tick();
        Check("Fensterlos fail-safe: Spiel ohne Fensterangabe neu gestartet - Sperrseite wieder (wie bisher)",
            system.Kills.Count(k => k == EchtesSpiel) == 3
            && anzeige.Sperren.Count == sperrenVorher + 3);

        // Fenster-Wert unbekannt (null) zaehlt wie bisher, nicht wie Fensterlos:
        // Helfer ohne Fensterangabe -> Sperrseite greift.
        system.Vergehen(Waechter.AnzeigeAbstand);
        // The helper had been silent long past the wandering window. With an unknown window flag
        // it is treated as a windowed start again, so a second helper page is expected and its
        // kill count reaches 25.
        system.Starte("acersyshardwareservice.exe", pid: pid++, session: 2, fenster: null);
        waechter.Tick();
        Check("Fensterlos fail-safe: Helfer ohne Fensterangabe neu gestartet - beendet und Sperrseite wieder (wie bisher)",
            system.Kills.Count(k => k == "acersyshardwareservice.exe") == 25
            && anzeige.Sperren.Count == sperrenVorher + 4
            && anzeige.Sperren[^1].App == "acersyshardwareservice.exe");

        // Wandern: innerhalb von 15 s derselbe Helfer nochmal -> kein Dialog.
        system.Vergehen(TimeSpan.FromSeconds(5));
        // Five seconds after the last helper start falls inside the 15-second wandering window.
        // The kill still happens, but the page count must stay unchanged.
        system.Starte("acersyshardwareservice.exe", pid: pid++, session: 2, fenster: false);
        waechter.Tick();
        Check("Fensterlos: erneuter Helfer-Start 5 s spaeter - beendet, keine Sperrseite",
            system.Kills.Count(k => k == "acersyshardwareservice.exe") == 26
            && anzeige.Sperren.Count == sperrenVorher + 4);
    }

    /// <summary>
    /// Builds a tray state that is within day bounds, unlocked, has no reason and carries the given
    /// remaining seconds.
    /// </summary>
    static InfobereichStand Frei(long rest)
        => new(Regel: true, Gesperrt: false, Grund: BlockReason.None,
            RestSekunden: rest, OhneLimit: false, Bis: null);

    /// <summary>
    /// Builds a locked tray state with zero remaining seconds. The optional end time is passed
    /// through as given.
    /// </summary>
    static InfobereichStand Gesperrt(BlockReason grund, string? bis = null)
        => new(Regel: true, Gesperrt: true, Grund: grund,
            RestSekunden: 0, OhneLimit: false, Bis: bis);
}
