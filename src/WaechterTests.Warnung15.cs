/*
 * Tests the fifteen-, five- and one-minute usage warnings at four levels: the stateless evaluation
 * engine, a simulated guard run tick by tick, the service core that turns warnings into helper
 * actions, and the helper that turns actions into reminder texts. Each guard scenario builds fresh
 * fakes with W15Neu, starts the game, ticks once, then advances simulated time with Lauf. It then
 * asserts the recorded warnings by count, order, remaining seconds and wall time, plus the final
 * block reason. Policy changes and extra-time grants are pushed through the fake channel mid-run
 * to check that warnings re-arm or stay suppressed.
 */
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// Runs the warning scenarios in sequence, then the service-core and helper sub-tests, and
    /// finally checks that both warning capabilities are advertised.
    /// </summary>
    private static void Warnung15()
    {
        // The 600-minute budget is never the binding limit here, so remaining time comes from the
        // evening cutoff: at 20:45:00 the engine reports exactly 900 seconds left.
        ScreenTimePolicy regel = Regel(1, 600);
        var leer = new ScreenTimeLedger();
        // Only the clock varies between calls: the ledger is empty, there are no grants and the
        // last two arguments are fixed, so each call isolates the threshold logic.
        UsageWarning Bei(string zeit) =>
            ScreenTimeEngine.Evaluate(regel, leer, Array.Empty<ScreenTimeGrant>(), L(zeit), Spiel, false, 0L).Warning;
        // Boundaries traced: 20:44:59 leaves 901 s, so no warning; 20:45:00 leaves 900 s and
        // 20:54:59 leaves 301 s, both fifteen; 20:55:00 leaves 300 s and 20:58:59 leaves 61 s,
        // both five; 20:59:00 leaves 60 s, one. Each level is inclusive at its upper bound.
        Check("15er Stufe (Engine): 15:01 Rest -> keine Warnung, 15:00 und 5:01 -> 15 Minuten, 5:00 -> 5 Minuten, 1:00 -> 1 Minute",
              Bei("2026-11-04 20:44:59") == UsageWarning.None &&
              Bei("2026-11-04 20:45:00") == UsageWarning.FifteenMinutes &&
              Bei("2026-11-04 20:54:59") == UsageWarning.FifteenMinutes &&
              Bei("2026-11-04 20:55:00") == UsageWarning.FiveMinutes &&
              Bei("2026-11-04 20:58:59") == UsageWarning.FiveMinutes &&
              Bei("2026-11-04 20:59:00") == UsageWarning.OneMinute);

        // An unlimited-today grant lifts the budget but not the evening cutoff, so at 20:45 the
        // state is Unlimited and remaining time is still 900 s.
        UsageDecision ganzerTag = ScreenTimeEngine.Evaluate(regel, leer,
            new[] { ScreenTimeGrant.UnlimitedToday(regel, L("2026-11-04 10:00"), "Eltern") },
            L("2026-11-04 20:45"), Spiel, false, 0L);
        Check("15er Stufe (Engine): 'Ganzer Tag' warnt auch 15 Min. vor der Schlafenszeit",
              ganzerTag != null && ganzerTag.State == UsageState.Unlimited &&
              ganzerTag.RemainingSeconds == 900L && ganzerTag.Warning == UsageWarning.FifteenMinutes);

        // Tageslimit 20 Minuten: 15, 5 und 1 je einmal, danach Sperre
        var (system, _, anzeige, waechter) = W15Neu(Regel(1, 20), "2026-11-04 15:00");
        // The second argument is 100 here and becomes 101 for the relaunches after a kill further
        // down.
        system.Starte(Spiel, 100, 2, null);
        // One tick before any time passes, so the guard has seen the process before Lauf starts
        // advancing the clock.
        waechter.Tick();
        // Ten seconds past the budget make sure the kill after the one-minute warning actually
        // happens inside the run.
        Lauf(system, waechter, TimeSpan.FromMinutes(20) + TimeSpan.FromSeconds(10));
        Check("15/5/1: genau je einmal, in der Reihenfolge 15, 5, 1",
              anzeige.Zahl(UsageWarning.FifteenMinutes) == 1 &&
              anzeige.Zahl(UsageWarning.FiveMinutes) == 1 &&
              anzeige.Zahl(UsageWarning.OneMinute) == 1 &&
              anzeige.Folge(new[] { UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute }));
        // The window (885, 900] and 15:05:00 to 15:05:05 accept a warning on the exact threshold
        // or at most one tick late, but never early.
        Check("15/5/1: die 15er kommt um 15:05 (Rest 15:00, nicht frueher, hoechstens einen Takt spaeter), fuer das Spiel",
              anzeige.Erste(UsageWarning.FifteenMinutes) is { } erste15 &&
              erste15.Item3 > 885L && erste15.Item3 <= 900L &&
              Zwischen(erste15.Item4, "2026-11-04 15:05:00", "2026-11-04 15:05:05") &&
              erste15.Item2 == Spiel);
        // A single kill and a single Budget block show that the limit ends the session once and is
        // not reported again on later ticks.
        Check("15/5/1: 5er um 15:15 (Rest <= 5:00), 1er um 15:19 (Rest <= 1:00), danach Sperre Tageslimit",
              anzeige.Erste(UsageWarning.FiveMinutes) is { } erste5 &&
              erste5.Item3 > 295L && erste5.Item3 <= 300L &&
              anzeige.Erste(UsageWarning.OneMinute) is { } erste1 &&
              erste1.Item3 > 55L && erste1.Item3 <= 60L &&
              system.Kills.Count == 1 &&
              anzeige.Sperren.SequenceEqual(new[] { (Spiel, BlockReason.Budget) }));

        // Start mit nur 12 Minuten Rest
        var (system12, _, anzeige12, waechter12) = W15Neu(Regel(1, 12), "2026-11-04 15:00");
        system12.Starte(Spiel, 100, 2, null);
        waechter12.Tick();
        // With a 12-minute budget the run starts already below the fifteen-minute threshold.
        Lauf(system12, waechter12, TimeSpan.FromMinutes(12) + TimeSpan.FromSeconds(10));
        Check("Start mit 12 Min. Rest: keine 15er (auch nicht nachtraeglich), 5er und 1er je einmal",
              anzeige12.Zahl(UsageWarning.FifteenMinutes) == 0 &&
              anzeige12.Zahl(UsageWarning.FiveMinutes) == 1 &&
              anzeige12.Zahl(UsageWarning.OneMinute) == 1);
        // 12 minutes minus 5 puts the five-minute warning at 15:07; this fails if the engine fires
        // the highest level already crossed on the first tick.
        Check("Start mit 12 Min. Rest: die 5er kommt erst bei 5:00 Rest (15:07), nicht sofort beim Start",
              anzeige12.Erste(UsageWarning.FiveMinutes) is { } spaet5 &&
              spaet5.Item3 > 295L && spaet5.Item3 <= 300L &&
              Zwischen(spaet5.Item4, "2026-11-04 15:07:00", "2026-11-04 15:07:05"));

        // Start kurz vor der Schlafenszeit
        var (systemAbend, _, anzeigeAbend, waechterAbend) = W15Neu(Regel(1, 600), "2026-11-04 20:46");
        // Starting at 20:46 leaves 14 minutes to the evening cutoff, just under the fifteen-minute
        // threshold.
        systemAbend.Starte(Spiel, 100, 2, null);
        waechterAbend.Tick();
        // Two minutes bring remaining time from 14 to 12 minutes, still above five, so no warning
        // of any level is expected.
        Lauf(systemAbend, waechterAbend, TimeSpan.FromMinutes(2));
        Check("Start 14 Min. vor der Schlafenszeit (Rest knapp unter 15): keine 15er", anzeigeAbend.Liste.Count == 0);

        // Regelwechsel verkuerzt den Rest unter 15 Minuten
        var (systemKuerzer, kanalKuerzer, anzeigeKuerzer, waechterKuerzer) = W15Neu(Regel(1, 30), "2026-11-04 15:00");
        systemKuerzer.Starte(Spiel, 100, 2, null);
        waechterKuerzer.Tick();
        Lauf(systemKuerzer, waechterKuerzer, TimeSpan.FromMinutes(2));
        // After 2 minutes of use, the old 30-minute budget leaves 28 minutes; version 2 with 14
        // minutes cuts that to 12, skipping the fifteen level. The check on RegelVersion shows the
        // guard picked up the new envelope.
        kanalKuerzer.Regel = new PolicyEnvelope(2, Regel(2, 14));
        // 12 minutes 10 seconds exhaust the shortened budget, so both remaining levels must fire.
        Lauf(systemKuerzer, waechterKuerzer, TimeSpan.FromMinutes(12) + TimeSpan.FromSeconds(10));
        Check("Regelwechsel 28 -> 12 Min. Rest: keine 15er, 5er bei 5:00 Rest, 1er je einmal",
              waechterKuerzer.Zustand.RegelVersion == 2 &&
              anzeigeKuerzer.Zahl(UsageWarning.FifteenMinutes) == 0 &&
              anzeigeKuerzer.Erste(UsageWarning.FiveMinutes) is { } kuerzer5 &&
              kuerzer5.Item3 > 295L && kuerzer5.Item3 <= 300L &&
              anzeigeKuerzer.Zahl(UsageWarning.FiveMinutes) == 1 &&
              anzeigeKuerzer.Zahl(UsageWarning.OneMinute) == 1);

        // Regelwechsel verlaengert den Rest nach der 5er
        var (systemLaenger, kanalLaenger, anzeigeLaenger, waechterLaenger) = W15Neu(Regel(1, 10), "2026-11-04 15:00");
        systemLaenger.Starte(Spiel, 100, 2, null);
        waechterLaenger.Tick();
        // After 6 of 10 minutes, 4 remain, so the five-minute warning has already fired once.
        Lauf(systemLaenger, waechterLaenger, TimeSpan.FromMinutes(6));
        int fuenferVorher = anzeigeLaenger.Zahl(UsageWarning.FiveMinutes);
        // An 18-minute budget raises remaining time from 4 to 12 minutes. The five-minute level
        // must re-arm and fire again at 300 s, while the one-minute level, not yet reached, fires
        // only once overall.
        kanalLaenger.Regel = new PolicyEnvelope(2, Regel(2, 18));
        Lauf(systemLaenger, waechterLaenger, TimeSpan.FromMinutes(12) + TimeSpan.FromSeconds(10));
        Check("Regelwechsel 4 -> 12 Min. Rest: 5er fuer den neuen Ablauf erneut zur richtigen Zeit, keine 15er, 1er einmal",
              fuenferVorher == 1 &&
              anzeigeLaenger.Zahl(UsageWarning.FiveMinutes) == 2 &&
              anzeigeLaenger.Liste.Last(x => x.Item1 == UsageWarning.FiveMinutes).Item3 is > 295L and <= 300L &&
              anzeigeLaenger.Zahl(UsageWarning.FifteenMinutes) == 0 &&
              anzeigeLaenger.Zahl(UsageWarning.OneMinute) == 1);

        // Extra-Zeit +15 nach dem ersten Ablauf
        var (systemExtra, kanalExtra, anzeigeExtra, waechterExtra) = W15Neu(Regel(1, 16), "2026-11-04 15:00");
        systemExtra.Starte(Spiel, 100, 2, null);
        waechterExtra.Tick();
        // A 16-minute budget gives the full sequence: fifteen at 15:01, then five and one, then
        // the first kill.
        Lauf(systemExtra, waechterExtra, TimeSpan.FromMinutes(16) + TimeSpan.FromSeconds(10));
        bool ersterAblauf = anzeigeExtra.Folge(new[] { UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute }) &&
                            systemExtra.Kills.Count == 1;
        // The grant is stamped with the fake clock's current wall time and built from the policy
        // currently held by the channel.
        kanalExtra.Freigaben.Add(ScreenTimeGrant.ExtraMinutes(kanalExtra.Regel.Policy, systemExtra.WallNow, 15, "Eltern"));
        // Relaunch after the kill so the guard has a running process to which the extra time can
        // apply.
        systemExtra.Starte(Spiel, 101, 2, null);
        waechterExtra.Tick();
        Lauf(systemExtra, waechterExtra, TimeSpan.FromMinutes(15) + TimeSpan.FromSeconds(10));
        // The grant brings remaining time to exactly 15 minutes, so the fourth warning must be a
        // fifteen carrying exactly 900 s, fired at once rather than skipped.
        Check("Extra-Zeit +15: erster Ablauf 15/5/1, nach der Freigabe 15/5/1 noch einmal (je Ablauf genau einmal), dann wieder gesperrt",
              ersterAblauf &&
              anzeigeExtra.Folge(new[]
              {
                  UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute,
                  UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute,
              }) &&
              anzeigeExtra.Liste[3].Item3 == 900L &&
              systemExtra.Kills.Count == 2);

        // Extra-Zeit +60 nach einem Ablauf ohne 15er
        var (systemStunde, kanalStunde, anzeigeStunde, waechterStunde) = W15Neu(Regel(1, 10), "2026-11-04 15:00");
        systemStunde.Starte(Spiel, 100, 2, null);
        waechterStunde.Tick();
        // Ten minutes start below fifteen, so the first expiry yields only five and one, then a
        // kill.
        Lauf(systemStunde, waechterStunde, TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(10));
        // Sixty extra minutes put remaining time far above the fifteen level, which must fire 45
        // minutes into the extra hour.
        kanalStunde.Freigaben.Add(ScreenTimeGrant.ExtraMinutes(kanalStunde.Regel.Policy, systemStunde.WallNow, 60, "Eltern"));
        systemStunde.Starte(Spiel, 101, 2, null);
        waechterStunde.Tick();
        Lauf(systemStunde, waechterStunde, TimeSpan.FromMinutes(60) + TimeSpan.FromSeconds(10));
        // Liste[2] is the first warning after the grant; its window (885, 900] checks the new
        // fifteen is neither early nor skipped.
        Check("Extra-Zeit +60 nach einem Ablauf ohne 15er (Start 10 Min.): neue 15er genau bei 15:00 Rest, dann 5 und 1",
              anzeigeStunde.Folge(new[]
              {
                  UsageWarning.FiveMinutes, UsageWarning.OneMinute,
                  UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute,
              }) &&
              anzeigeStunde.Liste[2].Item3 > 885L && anzeigeStunde.Liste[2].Item3 <= 900L);

        // Zeitfenster endet vor dem Tageslimit
        ScreenTimePolicy fensterRegel = Regel(1, 60);
        // Mapping the game into the category named by the schedule window makes the 15:00 to 15:30
        // window apply to it.
        fensterRegel.AppCategories[Spiel] = "Spiele";
        fensterRegel.School.Schedule = new List<ScheduleWindow>
        {
            new ScheduleWindow("Nachmittag", new TimeOnly(15, 0), new TimeOnly(15, 30), new HashSet<string> { "Spiele" }),
        };
        // The window closes after 30 minutes while the budget is 60, so the window end is the
        // binding limit.
        var (systemFenster, _, anzeigeFenster, waechterFenster) = W15Neu(fensterRegel, "2026-11-04 15:00");
        systemFenster.Starte(Spiel, 100, 2, null);
        waechterFenster.Tick();
        Lauf(systemFenster, waechterFenster, TimeSpan.FromMinutes(30) + TimeSpan.FromSeconds(10));
        // Times are counted back from 15:30, and the block reason must be Schedule, not Budget.
        Check("Zeitfenster-Ende (15:30) vor Tageslimit (60 Min.): 15er um 15:15, 5er um 15:25, 1er um 15:29, je einmal, Sperre Zeitplan",
              anzeigeFenster.Folge(new[] { UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute }) &&
              Zwischen(anzeigeFenster.Liste[0].Item4, "2026-11-04 15:15:00", "2026-11-04 15:15:05") &&
              Zwischen(anzeigeFenster.Liste[1].Item4, "2026-11-04 15:25:00", "2026-11-04 15:25:05") &&
              Zwischen(anzeigeFenster.Liste[2].Item4, "2026-11-04 15:29:00", "2026-11-04 15:29:05") &&
              anzeigeFenster.Sperren.SequenceEqual(new[] { (Spiel, BlockReason.Schedule) }));

        // Tageslimit endet vor dem Zeitfenster
        ScreenTimePolicy limitRegel = Regel(1, 20);
        limitRegel.AppCategories[Spiel] = "Spiele";
        limitRegel.School.Schedule = new List<ScheduleWindow>
        {
            new ScheduleWindow("Nachmittag", new TimeOnly(15, 0), new TimeOnly(17, 0), new HashSet<string> { "Spiele" }),
        };
        // Here the window runs to 17:00 but the budget is 20 minutes, so the budget binds and
        // times are counted back from 15:20.
        var (systemLimit, _, anzeigeLimit, waechterLimit) = W15Neu(limitRegel, "2026-11-04 15:00");
        systemLimit.Starte(Spiel, 100, 2, null);
        waechterLimit.Tick();
        Lauf(systemLimit, waechterLimit, TimeSpan.FromMinutes(20) + TimeSpan.FromSeconds(10));
        Check("Tageslimit (20 Min.) vor Zeitfenster-Ende (17:00): 15er um 15:05, 5er um 15:15, 1er um 15:19, je einmal, Sperre Tageslimit",
              anzeigeLimit.Folge(new[] { UsageWarning.FifteenMinutes, UsageWarning.FiveMinutes, UsageWarning.OneMinute }) &&
              Zwischen(anzeigeLimit.Liste[0].Item4, "2026-11-04 15:05:00", "2026-11-04 15:05:05") &&
              Zwischen(anzeigeLimit.Liste[1].Item4, "2026-11-04 15:15:00", "2026-11-04 15:15:05") &&
              anzeigeLimit.Sperren.SequenceEqual(new[] { (Spiel, BlockReason.Budget) }));

        Warnung15Dienst();
        Warnung15Helfer();

        // The heartbeat is serialized with the shared JSON options, so the property name checked
        // is the one actually emitted.
        JsonElement herzschlag = JsonSerializer.SerializeToElement<object>(WaechterFaehigkeiten.ImHerzschlag(null), ScreenTimeJson.Options);
        // The count of 2 shows each capability appears exactly once in the heartbeat array.
        Check("Faehigkeit 'warnung-15' gemeldet (Liste und Herzschlag), 'warnung-5-1' unveraendert weiter gemeldet",
              WaechterFaehigkeiten.Hat("warnung-15") &&
              WaechterFaehigkeiten.Hat("warnung-5-1") &&
              herzschlag.GetProperty("faehigkeiten").EnumerateArray()
                  .Select(x => x.GetString())
                  .Where(x => x == "warnung-15" || x == "warnung-5-1")
                  .Count() == 2);
    }

    /// <summary>
    /// Drives the service core directly, with hand-stepped wall and monotonic clocks and a fixed
    /// helper report, and no guard or helper involved.
    /// </summary>
    private static void Warnung15Dienst()
    {
        // The core reads wall and mono through the lambdas below, so advancing these locals in the
        // loop moves its clocks.
        DateTimeOffset wall = L("2026-11-04 15:00");
        TimeSpan mono = TimeSpan.FromHours(5);
        // School and weekend days both get 20 minutes, so which kind of day the test date falls on
        // does not matter.
        var kanal = new FakeChannel
        {
            Regel = new PolicyEnvelope(1, new ScreenTimePolicy
            {
                Version = 1,
                TimeZoneId = "Europe/Madrid",
                School = new DayRules { BudgetMinutes = 20 },
                Weekend = new DayRules { BudgetMinutes = 20 },
            }),
        };
        var kern = new DienstKern(
            new WaechterKonfig(1, "Jonas", "S-1-5-21-1111111111-2222222222-3333333333-1001"),
            new W15Sitzungen(), kanal, new W15Melder(), null,
            () => wall, () => mono,
            new W15Prozesse(), null, null, null);

        // The same report is sent on every tick: foreground process 100 is the game, and the
        // process list also includes the reporting process 50.
        var meldung = new HelferMeldung(50, new WaechterProzess(100, EchtesSpiel, 3, null), 0L,
            new List<WaechterProzess>
            {
                new WaechterProzess(100, EchtesSpiel, 3, null),
                new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", 3, null),
            },
            null);

        var aktionen = new List<HelferAktion>();
        // An initial tick before any report, matching the order used in the loop.
        kern.Takt();
        // Each step advances both clocks by one guard tick, delivers the report and collects the
        // actions it returns, then runs the core tick.
        for (int takt = 0; takt < 242; takt++)
        {
            wall += Waechter.Takt;
            mono += Waechter.Takt;
            aktionen.AddRange(kern.Meldung(3, meldung).Aktionen);
            kern.Takt();
        }
        // A final report collects any actions queued by the last tick of the loop.
        aktionen.AddRange(kern.Meldung(3, meldung).Aktionen);

        List<HelferAktion> warnungen15 = aktionen.Where(x => x.Art == "warnung15").ToList();
        // Exactly one warnung15 shows the core does not repeat the level on later reports.
        Check("Dienst: 15er-Stufe wird genau ein Auftrag 'warnung15' fuer das Programm, Rest ~15 Min.",
              warnungen15.Count == 1 && warnungen15[0].App == EchtesSpiel &&
              warnungen15[0].RestSekunden > 885L && warnungen15[0].RestSekunden <= 900L);
        Check("Dienst: daneben genau je ein 'warnung5' und 'warnung1', Reihenfolge 15, 5, 1",
              aktionen.Where(x => x.Art.StartsWith("warnung", StringComparison.Ordinal))
                      .Select(x => x.Art)
                      .SequenceEqual(new[] { "warnung15", "warnung5", "warnung1" }));
    }

    /// <summary>
    /// Checks the reminder wording for each level, and checks that the helper shows a warnung15
    /// action, skips an unknown level and still runs the actions that follow it.
    /// </summary>
    private static void Warnung15Helfer()
    {
        string text15 = HelferKern.ErinnerungsText("warnung15", Spiel);
        // The fifteen-minute text must not contain the program name, either raw or with its .exe
        // suffix.
        Check("Helfer-Text 15er: 'Noch 15 Minuten', Hinweis aufs Speichern, ohne Programmnamen (gilt fuer die Zeit insgesamt)",
              text15.StartsWith("Noch 15 Minuten.", StringComparison.Ordinal) &&
              text15.Contains("Speichern", StringComparison.Ordinal) &&
              !text15.Contains("vv-testspiel", StringComparison.Ordinal) &&
              !text15.Contains(".exe", StringComparison.Ordinal));
        // Exact strings pin the five- and one-minute wording, including the display name derived
        // from the program file.
        Check("Helfer-Texte 5er und 1er unveraendert",
              HelferKern.ErinnerungsText("warnung5", EchtesSpiel) == "Noch 5 Minuten fuer minecraft. Danach ist die Zeit vorbei. Speichere rechtzeitig." &&
              HelferKern.ErinnerungsText("warnung1", EchtesSpiel) == "Noch 1 Minute. Danach wird minecraft geschlossen. Bitte jetzt speichern.");

        var system = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        system.Starte(Spiel, 100, 2, null);
        var dienst = new W15Dienst();
        var erinnerung = new W15Erinnerung();
        // The helper's service and reminder are fakes, so each Takt processes exactly the actions
        // set in dienst.Antwort.
        var helfer = new HelferKern(system, dienst, erinnerung, null, null);

        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
        {
            new HelferAktion("warnung15", Spiel, 900L, null, 0, null, null),
        });
        // Erledigt lists the action kinds the helper handled in this tick.
        HelferTaktErgebnis erstes = helfer.Takt();
        Check("Helfer: Auftrag 'warnung15' zeigt genau eine Erinnerung mit dem 15er-Text",
              erstes.Erledigt.SequenceEqual(new[] { "warnung15" }) &&
              erinnerung.Texte.SequenceEqual(new[] { text15 }));

        // An unknown level comes before a beenden for process 100, so the test can check that
        // handling continues past it.
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
        {
            new HelferAktion("warnung30", Spiel, 1800L, null, 0, null, null),
            new HelferAktion("beenden", Spiel, 0L, null, 100, null, null),
        });
        // Anything except out-of-memory is caught and stored, so an exception shows up as a failed
        // check instead of ending the test run.
        Exception fehler = null;
        HelferTaktErgebnis zweites = null;
        try
        {
            zweites = helfer.Takt();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            fehler = ex;
        }
        // The reminder count stays at 1 from the first tick, and the kill list must contain only
        // the game.
        Check("Helfer: unbekannte Stufe 'warnung30' -> kein Absturz, nichts angezeigt, folgendes Beenden laeuft trotzdem",
              fehler == null && zweites != null && zweites.DienstErreichbar &&
              erinnerung.Texte.Count == 1 &&
              !zweites.Erledigt.Any(x => x.Contains("warnung30", StringComparison.Ordinal)) &&
              zweites.Erledigt.Contains("beendet:vv-testspiel-ab12.exe") &&
              system.Kills.SequenceEqual(new[] { Spiel }));
    }
}
