/*
 * Self-tests for the Waechter screen-time guard, run against a fake system, a fake channel and a
 * fake display instead of real processes and a real relay. Neu wires a fresh guard to these fakes
 * with the clock at 15:00 Madrid time on a school day and a version-1 policy waiting on the
 * channel. Lauf moves the fake clock forward one Takt at a time and ticks the guard after each
 * step. Each scenario drives the fakes and records its results through Check into two static
 * counters. Ausfuehren zeroes these counters, runs every scenario in a fixed order and turns the
 * totals into a process exit code.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// Shared by every scenario and by the external suites that get Check as a delegate. Ausfuehren
    /// zeroes them, so two runs that overlap would mix their totals.
    /// </summary>
    private static int count, failed;
    private static void Check(string name, bool ok)
    {
        // Every call is one check and failures also raise failed, so the summary line can print
        // count - failed as the number passed.
        count++; if (!ok) failed++;
        // "OK  " is padded to four characters so that passing and failing lines line up with
        // "FEHL".
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Spiel matches the "vv-testspiel-*.exe" pattern that Neu passes in test mode, so the guard
    /// may measure and end it. The two SIDs share a domain part and differ only in their final
    /// relative identifier.
    /// </summary>
    const string Spiel = "vv-testspiel-ab12.exe", KkKindSid = "S-1-5-21-1111111111-2222222222-3333333333-1001",
        KkElternSid = "S-1-5-21-1111111111-2222222222-3333333333-1002";
    private const string KkFensterUrl = "http://127.0.0.1:5999/s/0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef/kind";
    /// <summary>
    /// DeclaredOnly together with both visibility and both binding kinds picks every member a type
    /// declares itself, while inherited members are left out.
    /// </summary>
    private const System.Reflection.BindingFlags IlAlle = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance
        | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// EchtesSpiel does not match the test pattern, so only a guard without test mode may end it.
    /// FreiProg is listed under AlwaysAllowed in Regel, while LernProg matches the pattern but is
    /// not listed there. W15Sid is the same value as KkKindSid.
    /// </summary>
    private const string EchtesSpiel = "minecraft.exe", LernProg = "vv-testspiel-cd.exe", FreiProg = "vv-testspiel-lern.exe",
        W15Sid = "S-1-5-21-1111111111-2222222222-3333333333-1001";
    /// <summary>
    /// Reads a local Madrid wall-clock time and adds the offset in force on that date. For
    /// "2026-11-04 15:00", which falls after the autumn clock change, the offset is +01:00.
    /// </summary>
    static DateTimeOffset L(string local) { var f = DateTime.Parse(local); return new DateTimeOffset(f, Madrid.GetUtcOffset(f)); }

    /// <summary>
    /// Sets the same budget for school days and weekends. Only school days get the downtime window,
    /// which runs across midnight from 21:00 to 07:00. The version parameter is separate from the
    /// envelope number, so Kanal can build envelopes whose number does not match the policy inside.
    /// </summary>
    static ScreenTimePolicy Regel(int version = 1, int budget = 10) => new()
    {
        Version = version, TimeZoneId = "Europe/Madrid",
        School = new DayRules { BudgetMinutes = budget, Downtime = [new TimeWindow(new TimeOnly(21, 0), new TimeOnly(7, 0))] },
        Weekend = new DayRules { BudgetMinutes = budget },
        AlwaysAllowed = ["vv-testspiel-lern.exe", "calc.exe"],
    };

    /// <summary>
    /// Passing s lets a caller keep a preset system, and passing store lets a caller supply a
    /// store. Test mode also turns on the "vv-testspiel-*.exe" pattern. Without test mode the
    /// pattern is null, so the guard acts on every process that is not protected.
    /// </summary>
    private static (FakeSystem sys, FakeChannel da, FakeAnzeige oa, Waechter wa) Neu(int budget = 10, bool testmodus = true,
        WaechterStore? store = null, FakeSystem? s = null)
    {
        // The default clock is Wednesday 4 November 2026 at 15:00, a school day and outside the
        // 21:00–07:00 downtime. The clock is only set when no system is passed in.
        s ??= new FakeSystem { WallNow = L("2026-11-04 15:00") };
        var da = new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, budget)) };
        var oa = new FakeAnzeige();
        return (s, da, oa, new Waechter(s, da, oa, store,
            new WaechterOptionen(testmodus, testmodus ? "vv-testspiel-*.exe" : null, "kind")));
    }

    private static void Lauf(FakeSystem s, Waechter w, TimeSpan dauer)
    {
        // Because the loop runs while k < dauer, a duration that is not a whole number of Takt
        // steps rounds up to the next step. With the 5-second Takt that the usage check in
        // KanalBestaetigungNutzungAnfragen expects, 65 s runs 13 steps and 4 min 5 s runs 49 steps
        // (245 s).
        for (var k = TimeSpan.Zero; k < dauer; k += Waechter.Takt)
        { s.Vergehen(Waechter.Takt); w.Tick(); }
    }

    // ------------------------------------------------------------------ Ausführung

    public static async Task<int> Ausfuehren()
    {
        // Reset so that the exit code reflects only this run.
        count = failed = 0;
        // These first groups have no try block, so an exception in any of them leaves Ausfuehren
        // at once and skips the summary.
        Messung();
        Durchsetzung();
        Freigaben();
        Kanal();
        KanalBestaetigungNutzungAnfragen(); Regelwechsel(); FreigabeDatei(); KanalTeilfehler(); Neustart(); Zeitplaene();
        EntscheidungsKanal(); EntscheidungsGrenzen();
        // From here on, each group is guarded. An exception counts as one failed check named after
        // the group, and the remaining groups still run. The filter lets OutOfMemoryException pass
        // through.
        try { await Sperrseite(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Sperrseite ohne Ausnahme (" + e.GetType().Name + ")", false); }
        try { SanftesBeenden(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Sanftes Beenden ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { InfobereichSymbolTests(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Infobereich ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { InfobereichAusblick(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Infobereich Ausblick ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        // External suites get Check itself, so their results go into the same counters.
        try { await WaechterFaehigkeitenTests.Ausfuehren(Check); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Faehigkeiten/Bestaetigung ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await RelayAnfrageStauTests.Ausfuehren(Check); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Anfrage-Stau ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { ExtraZeitWirkung(); ExtraZeitSperrzeit(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Extra-Zeit Wirkung ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await ExtraZeitTests.Ausfuehren(Check); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Extra-Zeit ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { KinderFenster(); await KinderSeite(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Kinder-Fenster ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { KinderFensterFensterlos(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Fensterlose Helfer ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await ZustimmungWirkung(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Zustimmung ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { UebersichtZeitplan(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Uebersicht Zeitplan ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { Standby(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Standby ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { Warnung15(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("15-Minuten-Warnung ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { Warnung15Tageszeit(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("15-Minuten-Warnung mit Tageszeit ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { Loeschfrist(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Loeschfrist ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await RelayKanalRestTests.Ausfuehren(Check); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Kanal-Rest ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await ProgrammTests(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Programm-Sperren ohne Ausnahme (" + e.GetType().Name + ")", false); }
        try { Tageszeit(); await TageszeitKanal(); await TageszeitKanalAndereGeraeteAsync(); await TageszeitSeite(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Gemeinsame Tageszeit ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await TageszeitKindImHerzschlag(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Gemeinsame Tageszeit ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await Versionszeile(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Versionszeile ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await KinderansichtWeiter(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Kinderansicht ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await Sperrmeldung(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Sperrmeldung ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { Kinderkonto(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("Kinderkonto-Schranke ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        try { await DreissigMinuten(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Check("30-Minuten-Freigabe ohne Ausnahme (" + e.GetType().Name + ": " + e.Message + ")", false); }
        Console.WriteLine($"Wächter-Selbsttest: {count - failed}/{count} bestanden");
        // A run with zero checks also returns 1, so an empty run never counts as a success.
        return count > 0 && failed == 0 ? 0 : 1;
    }

    // ------------------------------------------------------------------ Zeitmessung / Praxis

    static void Messung()
    {
        var (s, da, oa, wa) = Neu();
        s.Starte(Spiel);
        // The first tick sees the started game before any time has passed, so the 24 steps of the
        // two-minute Lauf all count, which gives exactly 120 s.
        wa.Tick();
        Lauf(s, wa, TimeSpan.FromMinutes(2));
        Check("Aktive Vordergrund-App zählt (2 Min. = 120 s)", wa.Zustand!.Ledger.UsedSeconds(Tag) == 120);

        // Four minutes of idle time is above the three-minute threshold. The range up to 125
        // allows for one step counted before the idle time takes effect.
        s.IdleZeit = TimeSpan.FromMinutes(4);
        Lauf(s, wa, TimeSpan.FromMinutes(1));
        Check("Leerlauf > 3 Min. zählt nicht",
            wa.Zustand!.Ledger.UsedSeconds(Tag) is >= 120 and <= 125);
        s.IdleZeit = TimeSpan.FromMinutes(2);
        var v = wa.Zustand!.Ledger.UsedSeconds(Tag);
        Lauf(s, wa, TimeSpan.FromSeconds(30));
        // 30 s is six steps. The lower bound of 25 allows one step to be lost at the edge.
        Check("Leerlauf unter 3 Min. zählt weiter",
            wa.Zustand!.Ledger.UsedSeconds(Tag) - v is >= 25 and <= 30);
        s.IdleZeit = TimeSpan.Zero;

        s.Gesperrt = true;
        v = wa.Zustand!.Ledger.UsedSeconds(Tag);
        Lauf(s, wa, TimeSpan.FromMinutes(1));
        Check("Gesperrte Sitzung zählt nicht", wa.Zustand!.Ledger.UsedSeconds(Tag) - v <= 5);
        s.Gesperrt = false;

        // Session 1 is not the session that the game and the other fake processes use (2), so this
        // foreground window belongs to another user.
        s.Fg = new WaechterProzess(101, Spiel, 1);
        v = wa.Zustand!.Ledger.UsedSeconds(Tag);
        Lauf(s, wa, TimeSpan.FromMinutes(1));
        Check("Vordergrund aus fremder Sitzung zählt nicht", wa.Zustand!.Ledger.UsedSeconds(Tag) - v <= 5);
        s.Fg = new WaechterProzess(102, "chrome.exe", 2);
        v = wa.Zustand!.Ledger.UsedSeconds(Tag);
        // The result of this single tick is kept to check that chrome, which does not match the
        // test pattern, leaves the guard inactive.
        var t = wa.Tick();
        Lauf(s, wa, TimeSpan.FromMinutes(1));
        Check("Testmodus: fremde App (chrome) wird weder gemessen noch beachtet",
            t.Aktiv == false && wa.Zustand!.Ledger.UsedSeconds(Tag) - v <= 5);
        // Brings back the started game as the foreground app before the gap test.
        s.Fg = s.Liste[0];
        wa.Tick();
        v = wa.Zustand!.Ledger.UsedSeconds(Tag);
        // A two-hour jump between two ticks stands for sleep or hibernation. At most one capped
        // step of about 10 s may be counted for it.
        s.Vergehen(TimeSpan.FromHours(2));
        wa.Tick();
        Check("Lücke (Ruhezustand) zählt höchstens 10 s", wa.Zustand!.Ledger.UsedSeconds(Tag) - v <= 10);

        var (s0, _, _, w0) = Neu();
        s0.Starte(Spiel);
        w0.Tick();
        // Only the wall clock jumps a day ahead. The check expects the minute to be booked on Tag
        // and nothing on the following day.
        s0.WallNow += TimeSpan.FromDays(1); // Uhr falsch gestellt
        Lauf(s0, w0, TimeSpan.FromMinutes(1));
        Check("Uhr vorgestellt: Nutzung zählt weiter auf den echten Tag",
            w0.Zustand!.Ledger.UsedSeconds(Tag) == 60
            && w0.Zustand!.Ledger.UsedSeconds(Tag.AddDays(1)) == 0);

        // In test mode the constructor must throw both for a pattern wider than "vv-testspiel-"
        // and for no pattern at all.
        Check("Testmodus ohne vv-testspiel-Muster wird abgelehnt",
            Throws(() => new Waechter(new FakeSystem(), new FakeChannel(), new FakeAnzeige(), null,
                new WaechterOptionen(true, "*.exe", "kind")))
            && Throws(() => new Waechter(new FakeSystem(), new FakeChannel(), new FakeAnzeige(), null,
                new WaechterOptionen(true, null, "kind"))));
    }

    // ------------------------------------------------------------------ Durchsetzung / Regelbruch

    static void Durchsetzung()
    {
        var (s, da, oa, wa) = Neu();
        s.Starte(Spiel);
        wa.Tick();
        // After 300 s of a 600 s budget, 5 minutes are left and the five-minute warning fires. The
        // check also expects it to fire only once.
        Lauf(s, wa, TimeSpan.FromMinutes(5));
        Check("Warnung 5 Min. vorher genau einmal",
            oa.Warnungen.Count(x => x.Warnung == UsageWarning.FiveMinutes) == 1);
        // This brings the total to 545 s, so about 55 s are left: the one-minute warning fires and
        // nothing has been ended yet.
        Lauf(s, wa, TimeSpan.FromMinutes(4) + TimeSpan.FromSeconds(5)); // grob 1 Min. vorher
        Check("Warnung 1 Min. vorher genau einmal",
            oa.Warnungen.Count(x => x.Warnung == UsageWarning.OneMinute) == 1 && s.Kills.Count == 0);
        // Twelve more steps bring the total to about 605 s, past the 600 s budget.
        Lauf(s, wa, TimeSpan.FromMinutes(1)); // Limit erreicht
        Check("Limit erreicht: Testspiel beendet, Sperrseite gezeigt",
            s.Kills.Count == 1 && oa.Sperren is [var (name, reason)]
            && name == Spiel && reason == BlockReason.Budget);
        var v = wa.Zustand!.Ledger.UsedSeconds(Tag);
        // The budget is reached inside one step, so up to one step of 5 s may be counted beyond
        // 600.
        Check("Nach dem Limit zählt nichts mehr", v is >= 600 and <= 605);
        // Regelbruch: das gesperrte Spiel startet wieder.
        s.Starte(Spiel, 103);
        // The new instance (PID 103) is ended on the next tick, but no second block page appears
        // for the same block.
        wa.Tick();
        Check("Neustart des Testspiels wird sofort wieder beendet (Sperrseite nicht doppelt)",
            s.Kills.Count == 2 && oa.Sperren.Count == 1 && s.Liste.Count == 0);

        // Schutzliste, Immer erlaubt, fremde Sitzung und der eigene Prozess bleiben unangetastet.
        s.Liste.Add(new WaechterProzess(200, "explorer.exe", 2));
        s.Liste.Add(new WaechterProzess(201, "FenvaRix.exe", 2));
        s.Liste.Add(new WaechterProzess(202, "vv-testspiel-lern.exe", 2));
        s.Liste.Add(new WaechterProzess(203, Spiel, 1));
        s.Liste.Add(new WaechterProzess(4242, Spiel, 2));
        s.Liste.Add(new WaechterProzess(204, "chrome.exe", 2));
        // All six survive, including PID 203 and PID 4242, which carry the blocked game's name.
        wa.Tick();
        Check("Nie beendet: Schutzliste, Immer erlaubt, fremde Sitzung, eigener Prozess, Nicht-Testprozess",
            s.Kills.Count == 2
            && s.Liste.Count == 6); // explorer, FenvaRix, lern, fremde Sitzung, eigener PID, chrome

        // Ohne Testmodus: feste Schutzliste und „Immer erlaubt" tabu, gesperrtes Spiel wird beendet.
        var (s2, _, _, w2) = Neu(0, false);
        foreach (var p in new[] { "explorer.exe", "dwm.exe", "winlogon.exe", "csrss.exe", "lsass.exe", "svchost.exe",
            "sihost.exe", "ctfmon.exe", "Taskmgr.exe", "SystemSettings.exe", "FenvaRix.exe", "calc.exe" })
            s2.Liste.Add(new WaechterProzess(s2.Liste.Count + 300, p, 2));
        s2.Liste.Add(new WaechterProzess(999, EchtesSpiel, 2));
        w2.Tick();
        // Kills records process names. Only minecraft.exe may appear: the system processes,
        // FenvaRix.exe and the always-allowed calc.exe must not.
        Check("Ohne Testmodus: feste Schutzliste und Immer erlaubt bleiben, gesperrtes Spiel wird beendet",
            s2.Kills.SequenceEqual([EchtesSpiel]));
    }

    // ------------------------------------------------------------------ Freigaben

    static void Freigaben()
    {
        var (s, da, oa, wa) = Neu(1); // Budget 1 Min., Grenze Madrid 21:00–07:00
        s.Starte(Spiel);
        wa.Tick();
        // 65 s is 13 steps, and the one-minute budget runs out inside them.
        Lauf(s, wa, TimeSpan.FromSeconds(65)); // 1 Min. 5 s: gesperrt
        Check("Gesperrt nach 1 Min.", s.Kills.Count == 1);
        // The first extra-minute request for a blocked game is accepted.
        Check("Noch eine Minute: angenommen", wa.NochEineMinute(Spiel));
        s.Starte(Spiel, 104);
        Lauf(s, wa, TimeSpan.FromSeconds(55));
        Check("Während der Minute läuft das Spiel", s.Kills.Count == 1 && s.Liste.Count == 1);
        // The total of 65 s after the restart passes the end of the granted minute.
        Lauf(s, wa, TimeSpan.FromSeconds(10));
        Check("Nach Ablauf der Minute wieder beendet, Sperrseite erneut", s.Kills.Count == 2 && oa.Sperren.Count == 2);
        // The second request on the same day is refused, and a name outside the test pattern is
        // refused as well.
        Check("Noch eine Minute: kein zweites Mal am Tag", !wa.NochEineMinute(Spiel));
        Check("Noch eine Minute für Nicht-Testprozess abgelehnt", !wa.NochEineMinute("chrome.exe"));

        var erste = wa.MehrZeitBitten(Spiel, "Level fertig");
        var zweite = wa.MehrZeitBitten(Spiel, "bitte");
        // Asking twice gives back the same request. The channel receives both reports, but with
        // one Id, so only one request stays open.
        Check("Um mehr Zeit bitten: gemeldet, nur eine offene Anfrage",
            erste.Id == zweite.Id && da.Anfragen.Count == 2 && da.Anfragen.All(x => x.Id == erste.Id)
            && erste.Reason == BlockReason.Budget);
        // The extra time comes only from the channel and is dated at the current wall time. The
        // next tick must pick it up before the restarted game would be ended.
        da.Freigaben.Add(ScreenTimeGrant.ExtraMinutes(Regel(), s.WallNow, 15, "Lorrevio"));
        s.Starte(Spiel, 105);
        wa.Tick(); // sofort erkannt
        Lauf(s, wa, TimeSpan.FromMinutes(1));
        Check("Elternfreigabe +15 Min. über Kanal: Spiel läuft wieder",
            s.Kills.Count == 2 && s.Liste.Count == 1);

        // Heute unbegrenzt: läuft querbeet, zählt nicht.
        var (s2, da2, _, wa2) = Neu(5);
        da2.Freigaben.Add(ScreenTimeGrant.UnlimitedToday(Regel(), s2.WallNow, "Lorrevio"));
        s2.Starte(Spiel);
        wa2.Tick();
        Lauf(s2, wa2, TimeSpan.FromMinutes(10));
        // The game runs 10 minutes past its 5-minute budget without being ended, and the ledger
        // stays at 0.
        Check("Heute unbegrenzt: läuft und zählt nicht zum Kontingent",
            s2.Kills.Count == 0 && wa2.Zustand!.Ledger.UsedSeconds(Tag) == 0);

        // Rückwirkungsschutz: eine zwischen zwei Takten bekannte Freigabe zählt nur ab Erkennung.
        var (s3, da3, _, wa3) = Neu(10);
        s3.Starte(Spiel, 106);
        wa3.Tick();
        s3.Vergehen(TimeSpan.FromSeconds(2));
        // The grant arrives 2 s after the last tick. The next tick comes 3 s later, so the check
        // expects 2 s counted, not 0 (the grant applied back to the last tick) or 5 (the grant
        // ignored).
        da3.Freigaben.Add(ScreenTimeGrant.UnlimitedToday(Regel(), s3.WallNow, "Lorrevio"));
        s3.Vergehen(TimeSpan.FromSeconds(3)); // 5 Sekunden seit dem ersten Tick
        wa3.Tick();
        Check("Neue Freigabe zwischen Takten: nur die ersten 2 Sekunden zählen",
            wa3.Zustand!.Ledger.UsedSeconds(Tag) == 2);

        // Pause: zählt nicht, Spiel wird während der Pause beendet.
        var (s5, da5, _, wa5) = Neu(10);
        s5.Starte(Spiel, 107);
        wa5.Tick();
        s5.Vergehen(TimeSpan.FromSeconds(2));
        // The pause starts 2 s after the last tick and lasts one minute. The check expects the
        // same 2 s counted and the game ended because of the pause, even though its budget is not
        // used up.
        da5.Freigaben.Add(ScreenTimeGrant.PauseUntil(s5.WallNow, s5.WallNow.AddMinutes(1), "Lorrevio"));
        s5.Vergehen(TimeSpan.FromSeconds(3));
        wa5.Tick();
        Check("Neue Pause zwischen Takten: nur die ersten 2 Sekunden zählen, Spiel gesperrt",
            wa5.Zustand!.Ledger.UsedSeconds(Tag) == 2 && s5.Kills.Count == 1);
    }

    // ------------------------------------------------------------------ Gemeinsamer Kanal

    static void Kanal()
    {
        var (s, da, oa, wa) = Neu();
        wa.Tick();
        // On the first tick the guard takes over version 1 and acknowledges it exactly once.
        Check("Regel Version 1 übernommen und bestätigt",
            wa.Zustand!.RegelVersion == 1 && da.Bestaetigt.SequenceEqual([1]));
        wa.Tick();
        Check("Gleiche Version nicht erneut bestätigt", da.Bestaetigt.Count == 1);

        // Ungültige Regel (Budget 5000 Minuten) wird abgelehnt.
        var ungueltig = Regel(2, 5000);
        da.Regel = new PolicyEnvelope(2, ungueltig);
        wa.Tick();
        Check("Ungültige Regel nicht übernommen, nicht bestätigt",
            wa.Zustand!.RegelVersion == 1 && da.Bestaetigt.Count == 1);
        // Versionsnummer passt nicht zum Inhalt: abgelehnt.
        da.Regel = new PolicyEnvelope(3, Regel(2, 0));
        wa.Tick();
        Check("Versionsnummer passt nicht zum Inhalt: abgelehnt", wa.Zustand!.RegelVersion == 1);

        da.Regel = new PolicyEnvelope(3, Regel(3, 0)); // Budget 0: das Testspiel ist sofort gesperrt
        wa.Tick();
        Check("Neue Version 3 übernommen und bestätigt",
            wa.Zustand!.RegelVersion == 3 && da.Bestaetigt.SequenceEqual([1, 3]));
        // Version 2 is valid, but it is older than the version 3 already adopted.
        da.Regel = new PolicyEnvelope(2, Regel(2, 600));
        wa.Tick();
        Check("Ältere Version ignoriert", wa.Zustand!.RegelVersion == 3);

        // Offline: zuletzt bestätigte Regel wirkt weiter.
        da.Offline = true;
        s.Starte(Spiel);
        // Offline, the tick reports Offline and still ends the game under version 3, whose budget
        // is 0.
        var t = wa.Tick();
        Check("Offline: zuletzt bestätigte Regel wirkt weiter", t.Offline && s.Kills.Count == 1);

        // Ohne je bestätigte Regel wird nichts beendet.
        var (s2, da2, _, wa2) = Neu();
        // With no policy ever received, Zustand.Regel stays null and the guard does not act.
        da2.Regel = null;
        s2.Starte(Spiel);
        Lauf(s2, wa2, TimeSpan.FromMinutes(1));
        Check("Ohne je bestätigte Regel: nichts wird beendet", s2.Kills.Count == 0 && wa2.Zustand!.Regel == null);
    }

    // ------------------------------------------------------------------ Kanal: Bestätigung, Nutzung, Anfragen

    static void KanalBestaetigungNutzungAnfragen()
    {
        var (s, da, _, wa) = Neu();
        da.BestaetigungFehler = true;
        // A failed acknowledgement makes the tick report offline and records nothing.
        Check("Fehlgeschlagene Empfangsbestaetigung meldet offline", wa.Tick().Offline && da.Bestaetigt.Count == 0);
        da.BestaetigungFehler = false;
        wa.Tick();
        wa.Tick();
        // After the error clears, the acknowledgement of the same version is sent once, even over
        // two ticks.
        Check("Empfangsbestaetigung gleicher Regelversion wird nach Fehler nachgeholt", da.Bestaetigt.SequenceEqual([1]));

        // Nachträgliche Änderung am Umschlag ohne neue Version wirkt nicht.
        da.Regel!.Policy.School.BudgetMinutes = 0;
        s.Starte(Spiel);
        Check("Kanal kann angenommene Regel nicht nachtraeglich ohne neue Version veraendern",
            wa.Tick().Entscheidung?.State == UsageState.Allowed && wa.Zustand!.Regel!.School.BudgetMinutes == 10);

        var (s2, da2, _, wa2) = Neu();
        s2.Starte(Spiel, 201);
        wa2.Tick();
        s2.Vergehen(Waechter.Takt);
        wa2.Tick();
        var letzte = da2.Nutzung.LastOrDefault();
        // After the first tick and one Takt, the last usage report must be Tag with 5 s, the
        // running total for that day.
        Check("Kanal erhaelt kumulative Nutzung des aktuellen Tages", letzte.Item1 == Tag && letzte.Item2 == 5);

        // Offline gestellte Anfrage wird nach der Wiederverbindung genau einmal gemeldet.
        da2.Offline = true;
        var anfrage = wa2.MehrZeitBitten(Spiel, "Offline-Anfrage");
        wa2.Tick();
        da2.Offline = false;
        // Two ticks after reconnecting must still send the queued request only once.
        wa2.Tick();
        wa2.Tick();
        Check("Offline-Anfrage wird bei Wiederverbindung einmal nachgereicht",
            da2.Anfragen.Count(x => x.Id == anfrage.Id) == 1);
        // Moving forward a whole day crosses the local day change, so the open request must be
        // marked Expired and no pending request may remain for "kind".
        s2.Vergehen(TimeSpan.FromDays(1));
        wa2.Tick();
        Check("Offene Waechter-Anfrage verfaellt am lokalen Tageswechsel",
            anfrage.Status == RequestStatus.Expired && wa2.Zustand!.Anfragen.Pending("kind").Count == 0);
    }
}
