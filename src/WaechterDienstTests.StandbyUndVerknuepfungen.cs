/*
 * Exercises the helper core and the service core through fakes to check two behaviours. First, a
 * block-page notice turns into either a release request or a more-time request, and the service
 * accepts a more-time request only for a program the child session has blocked by time. Second,
 * standby time counts neither as usage nor as unmonitored time, also across midnight. Each
 * scenario builds its own core with ZaehlKern or StandbyKern, moves the fake clock with Laufen or
 * Schlafen, and asserts through Check, so scenarios share no state except the static profile and
 * path members. The real Windows wake-time source is probed separately, and small helpers at the
 * end build shortcut paths and run the setup against fake state.
 */
namespace FenvaRix;

// =============================================================================
// Selbsttest des Kind-Waechter-Dienstes, Teil Sperrmeldung und Standby:
// - Sperrmeldung: der Sperrseite-Grund entscheidet zwischen Freigabebitte
//   (freigabe:<exe>) und Bitte um mehr Zeit (mehr-zeit:<exe>); der Dienst legt
//   Zeit-Bitten nur fuer zeitlich gesperrte Programme der Kind-Sitzung an.
// - Standby: Schlafzeit zaehlt weder als Nutzung noch als unueberwacht, auch
//   ueber Mitternacht; dazu die echte Wach-Quelle von Windows.
// =============================================================================
public static partial class WaechterDienstTests
{
    /// <summary>
    /// Start-menu folder of the child profile; the shortcut paths below are derived from it and are
    /// recomputed on every access because they are expression-bodied.
    /// </summary>
    internal static string KOrdner => SymbolOrte.StartmenueOrdner(KindProfil);
    internal static string KDesk => System.IO.Path.Combine(SymbolOrte.Desktop(KindProfil), "FamilyGuard.lnk");
    internal static string KStart => System.IO.Path.Combine(KOrdner, "FamilyGuard.lnk");
    internal static string KWeb => System.IO.Path.Combine(KOrdner, "Website anfragen.lnk");

    /// <summary>
    /// Checks the helper side first (question text and the message sent after the answer), then the
    /// service side, where only a time-type block (Budget or Schedule) accepts a more-time request
    /// and a Program block accepts only a release request.
    /// </summary>
    private static void SperrmeldungNachbesserung()
    {
        FakeHelferSys sys = new();
        FakeDienst dienstFake = new();
        FrageErinnerung ask = new();
        // The URL is passed through unchanged; the first check also requires that the question
        // shown to the child contains no ".exe".
        const string blockUrl = "http://127.0.0.1:5999/s/abc/?app=minecraft.exe";
        HelferKern helfer = new(sys, dienstFake, ask, null, null);
        // One block-page action with reason "Program" and no message text; the reason alone must
        // select the release wording.
        dienstFake.Antwort = new(true, null, [new("sperrseite", "minecraft.exe", 0, blockUrl, 0, "Program")]);
        // The tick result must list "sperrseite-hinweis" as done, so the action is reported
        // handled and is not re-asked.
        HelferTaktErgebnis nachOhneMeldung = helfer.Takt();
        Check("Ohne Meldung (aelterer Dienst), Grund Program: das Ja/Nein-Fenster fragt nach der FREIGABE, nicht nach mehr Zeit [" + ask.GestellteFragen.LastOrDefault()?.Replace("\n", "|") + "]",
            ask.GestellteFragen.Count == 1 && ask.GestellteFragen[0].Contains("freizugeben", System.StringComparison.Ordinal)
                && !ask.GestellteFragen[0].Contains("mehr Zeit", System.StringComparison.Ordinal)
                && ask.GestellteFragen[0].Contains("Eltern haben dieses Programm", System.StringComparison.Ordinal)
                && !ask.GestellteFragen[0].Contains(".exe", System.StringComparison.Ordinal)
                && nachOhneMeldung.Erledigt.Contains("sperrseite-hinweis"));
        // The fake prompt records exactly one notice; the last message sent has no process list
        // and carries only the request "freigabe:" plus the program.
        Check("Ohne Meldung, Grund Program: die wirklich ausgefuehrte Ja-Antwort sendet 'freigabe:<Programm>' (nicht 'mehr-zeit:')",
            ask.Hinweise.Count == 1 && dienstFake.Gesendet.Last() is { Prozesse: null } antwortMeldung
            && antwortMeldung.Frage == "freigabe:minecraft.exe");
        // The action overload and the reason overload of SperrfrageText must yield the same text,
        // so both entry points share one wording rule.
        Check("Ohne Meldung, Grund Program: die Hilfs-Funktion SperrfrageText(Aktion/Grund) sagt dasselbe",
            HelferKern.SperrfrageText(new HelferAktion("sperrseite", Spiel, 0, blockUrl, 0, "Program"))
                == HelferKern.SperrfrageText("Program")
                && HelferKern.SperrfrageText("Program").EndsWith("Möchtest du deine Eltern bitten, das Programm freizugeben?", System.StringComparison.Ordinal)
                && !HelferKern.SperrfrageText("Program").Contains("mehr Zeit", System.StringComparison.Ordinal));
        // Every other reason, including a missing one, falls back to the more-time wording; the
        // same helper is reused, so counts are taken before each round and checked as deltas.
        foreach (string? grund in new[] { "Budget", "Category", "Schedule", "Downtime", "Paused", null })
        {
            int gesendetVor = dienstFake.Gesendet.Count;
            int fragenVor = ask.GestellteFragen.Count;
            dienstFake.Antwort = new(true, null, [new("sperrseite", "minecraft.exe", 0, blockUrl, 0, grund)]);
            helfer.Takt();
            // Each tick is expected to send exactly two messages, and the last one carries the
            // request "mehr-zeit:" plus the program.
            Check($"Ohne Meldung, Grund {grund ?? "(keiner)"}: weiter die Frage nach mehr Zeit und die Bitte 'mehr-zeit:<Programm>'",
                ask.GestellteFragen.Count == fragenVor + 1
                && ask.GestellteFragen.Last().EndsWith("Möchtest du deine Eltern um mehr Zeit bitten?", System.StringComparison.Ordinal)
                && dienstFake.Gesendet.Count == gesendetVor + 2
                && dienstFake.Gesendet.Last().Frage == "mehr-zeit:minecraft.exe");
        }
        // Dienstkern, 10-Minuten-Tageslimit.
        var (kern, uhr, kanal) = ZaehlKern(KurzRegel(10));
        // 15 s of use on a 10-minute daily limit, so the game is not yet blocked when the request
        // arrives.
        Laufen(kern, uhr, TimeSpan.FromSeconds(15), true, 3);
        // One more-time request from process 50, reused on several cores below.
        HelferMeldung zeitBitte = new(50, null, 0, null, "mehr-zeit:minecraft.exe");
        Check("Vorbedingung: Programm laut Waechter nicht gesperrt (Tageslimit 10 Min. nicht erreicht)",
            kern.Waechter.Status(Spiel) is { Gesperrt: false });
        // Nicht gesperrtes Programm + "mehr-zeit:" - abgelehnt (keine
        // Anfrage, kein Platz), auch der naechste Takt meldet nichts.
        DienstAntwort ohne = kern.Meldung(3, zeitBitte);
        // A refusal must leave no trace: no pending request, no open-request flag on the status
        // and nothing sent to the parents' channel.
        Check("Mehr-Zeit-Bitte fuer ein NICHT gesperrtes Programm: abgelehnt, keine Anfrage angelegt, kein Platz belegt [" + ohne.Fehler + "]",
            ohne is { Angenommen: false, Fehler: not null } && ohne.Aktionen.Count == 0
            && kern.Waechter.Zustand.Anfragen.Items.Count == 0 && kern.Waechter.Status(Spiel).AnfrageOffen == false
            && kanal.Anfragen.Count == 0);
        // A later tick must not deliver the refused request after the fact.
        kern.Takt();
        Check("Mehr-Zeit-Bitte fuer ein NICHT gesperrtes Programm: auch der naechste Takt meldet nichts an die Eltern",
            kanal.Anfragen.Count == 0);
        // Geltungsbereich: ein nicht betroffenes Programm
        // (Schutzliste, explorer.exe): abgelehnt, nichts angelegt.
        string textNichtBetroffen = "Mehr-Zeit-Bitte fuer ein nicht betroffenes Programm (Schutzliste, explorer.exe) abgelehnt, nichts angelegt";
        // A program outside the guarded scope is refused the same way.
        DienstAntwort nichtBetroffen = kern.Meldung(3, new HelferMeldung(50, null, 0, null, "mehr-zeit:explorer.exe"));
        Check(textNichtBetroffen, nichtBetroffen is { Angenommen: false } && kern.Waechter.Zustand.Anfragen.Items.Count == 0);
        // Bitte aus FREMDER Windows-Sitzung (Sitzung 4 gehoert nicht
        // zum Kinderkonto) - abgelehnt mit "Sitzung gehoert nicht zum Kinderkonto".
        string textFremdeSitzung = "Mehr-Zeit-Bitte fuer ein nicht gesperrtes Programm aus FREMDER Sitzung: weiter die Kind-Sitzungs-Pruefung zuerst (FehlerNichtKind), nichts angelegt";
        // Session 4 is not the child's session; the expected error is the session error even
        // though the program is also unblocked, so the session check runs first.
        DienstAntwort fremd = kern.Meldung(4, zeitBitte);
        Check(textFremdeSitzung, fremd is { Angenommen: false, Fehler: "Sitzung gehoert nicht zum Kinderkonto" } && kern.Waechter.Zustand.Anfragen.Items.Count == 0);
        // Nach echtem Sperren (Grund Budget = Zeit-Sperre) nimmt
        // derselbe Aufruf an und legt genau eine Zeit-Bitte an.
        Laufen(kern, uhr, TimeSpan.FromMinutes(11), true, 3);
        // Earlier 15 s plus 11 min gives 11 min 15 s, above the 10-minute limit, so the block
        // reason is Budget and the identical request is now accepted as exactly one pending Budget
        // request.
        DienstAntwort mit = kern.Meldung(3, zeitBitte);
        Check("Danach, Tageslimit erreicht (Zeit-Sperre): dieselbe Bitte wird angenommen und als Zeit-Bitte angelegt (genau eine, Grund Budget) ["
            + kern.Waechter.Status(Spiel).Grund + "]",
            kern.Waechter.Status(Spiel) is { Gesperrt: true, Grund: BlockReason.Budget }
            && mit is { Angenommen: true } && mit.Aktionen is [{ Art: "mehr-zeit", App: Spiel }]
            && kern.Waechter.Zustand.Anfragen.Items is [{ Status: RequestStatus.Pending, Reason: BlockReason.Budget, App: Spiel }]);
        // Programm-Sperre der Eltern: gesperrt mit Grund Program -
        // abgelehnt, nichts angelegt; die Freigabe-Bitte geht weiter.
        var (kernProg, uhrProg, kanalProg) = ZaehlKern(KurzRegel(10));
        Laufen(kernProg, uhrProg, TimeSpan.FromSeconds(15), true, 3);
        // Replaces the program list with a single entry for the game marked blocked, which makes
        // the block reason Program while the 10-minute budget is still unused.
        kernProg.Waechter.Programme = new ProgrammSperren(
            new ProgrammListe([new ProgrammEintrag("1", $"c:/spiele/{Spiel}", Spiel, ProgrammZustand.Gesperrt, null)], null, null));
        Check("Vorbedingung: Programm laut Waechter von den Eltern gesperrt (Grund Program)",
            kernProg.Waechter.Status(Spiel) is { Gesperrt: true, Grund: BlockReason.Program });
        // A Program block is not a time block, so a more-time request is refused and nothing is
        // created.
        DienstAntwort programmOhne = kernProg.Meldung(3, zeitBitte);
        Check("Mehr-Zeit-Bitte bei einer Programm-Sperre der Eltern: abgelehnt, keine Anfrage angelegt, kein Platz belegt [" + programmOhne.Fehler + "]",
            programmOhne is { Angenommen: false, Fehler: not null } && programmOhne.Aktionen.Count == 0
            && kernProg.Waechter.Zustand.Anfragen.Items.Count == 0
            && kanalProg.Anfragen.Count == 0);
        // The release request for the same program is still accepted and creates one pending
        // Program request.
        DienstAntwort freigabeWeiter = kernProg.Meldung(3, new HelferMeldung(50, null, 0, null, "freigabe:minecraft.exe"));
        Check("Die Freigabe-Bitte fuer dasselbe Programm geht danach weiter (Programm-Bitte, genau eine)",
            freigabeWeiter is { Angenommen: true }
            && kernProg.Waechter.Zustand.Anfragen.Items is [{ Status: RequestStatus.Pending, Reason: BlockReason.Program, App: Spiel }]);
        // Schedule-Grund: Zeitplan grenzt um 15:00 auf 16-20 Uhr
        // ein - gesperrt (Schedule), die Bitte wird angenommen und mit Grund
        // Schedule angelegt.
        ScreenTimePolicy zeitplanRegel = KurzRegel(600);
        // A 600-minute limit cannot trigger, so any block comes from the schedule; the only
        // window, 16:00–20:00 for category "Spiele", excludes the 15:00 start the check describes.
        zeitplanRegel.School.Schedule = [new ScheduleWindow("Freizeit", new TimeOnly(16, 0), new TimeOnly(20, 0), ["Spiele"])];
        // Weekend gets the same window list, so the result does not depend on the weekday of the
        // start date.
        zeitplanRegel.Weekend.Schedule = zeitplanRegel.School.Schedule;
        var (kernZeit, uhrZeit, kanalZeit) = ZaehlKern(zeitplanRegel);
        Laufen(kernZeit, uhrZeit, TimeSpan.FromSeconds(15), true, 3);
        Check("Zeitplan: um 15:00 liegt das Spiel ausserhalb des Fensters -> gesperrt (Zeitplan), die Bitte um mehr Zeit wird angenommen und als Zeitplan-Bitte angelegt",
            kernZeit.Waechter.Status(Spiel) is { Gesperrt: true, Grund: BlockReason.Schedule }
            && kernZeit.Meldung(3, zeitBitte) is { Angenommen: true } zpl
            && zpl is not null && kernZeit.Waechter.Zustand.Anfragen.Items is [{ Status: RequestStatus.Pending, Reason: BlockReason.Schedule, App: Spiel }]);
    }

    /// <summary>
    /// Builds a service core on a fake clock with one child session (3) and a 600-minute limit, so
    /// the budget never blocks during standby scenarios; the returned setter toggles whether the
    /// helper process is present.
    /// </summary>
    private static StandbyLauf StandbyKern(string start = "2026-11-04 15:00")
    {
        // The fake clock starts at the given local wall time and supplies the wall, monotonic and
        // wake times to the core below.
        Uhr uhr = new() { Wall = L(start) };
        FakeSitzungen sitzungen = new() { Liste = [new WtsSitzung(3, KindSid, true, false)] };
        FakeMelder melder = new();
        FakeKanal kanal = new() { Regel = new(1, KurzRegel(600)) };
        // Captured by the process lambda and the returned setter, so toggling it changes the next
        // process query without rebuilding the core.
        bool helferWach = true;
        // Reports from the helper with Pid 50 are dropped while helferWach is false, so the
        // setter passed to StandbyLauf simulates a helper that has ended without touching the
        // other processes.
        FakeDienstProzesse fakeProzesse = new()
        {
            Quelle = sz => [.. KindMeldung(sz).Prozesse.Where(p => p.SessionId == sz && (helferWach || p.Pid != 50))],
        };
        // Passing the wake-time function lets the core tell sleep apart from awake time; the wall
        // and monotonic functions alone would both advance during standby.
        DienstKern kern = new(KindKonfig, sitzungen, kanal, melder, null,
            () => uhr.Wall, () => uhr.Mono, fakeProzesse, null, null, () => uhr.Wach);
        // One fresh helper report and one tick, so every scenario starts with a current report and
        // an established state.
        kern.Meldung(3, KindMeldung(3));
        kern.Takt();
        return new(kern, uhr, melder, x => helferWach = x);
    }

    /// <summary>
    /// Reads the unmonitored seconds from the most recent status sent to the fake notifier; Last()
    /// throws if nothing has been reported yet.
    /// </summary>
    private static long Unueberwacht(StandbyLauf l) => l.Melder.Liste.Last().UnueberwachtSekundenHeute;

    /// <summary>
    /// Usage seconds booked for a day of November 2026, matching the start dates used by the
    /// scenarios.
    /// </summary>
    private static long GenutztAm(DienstKern k, int tag) => k.Waechter.Zustand.Ledger.UsedSeconds(new(2026, 11, tag));

    /// <summary>
    /// Lets the fake clock sleep, then runs a single tick and returns its status, so callers can
    /// inspect the state immediately after waking.
    /// </summary>
    private static DienstStatus Schlafen(StandbyLauf l, TimeSpan dauer)
    {
        l.Uhr.Schlafen(dauer);
        return l.Kern.Takt();
    }

    /// <summary>
    /// Each labelled scenario uses a fresh core; the 20 s report freshness window seen in (d)
    /// explains most of the expected numbers.
    /// </summary>
    private static void Standby()
    {
        // (a) ECHTER SYSTEMSTANDBY mit laufendem Helfer: die Schlafzeit zaehlt
        // weder als Nutzung noch als unueberwacht.
        StandbyLauf l = StandbyKern("2026-11-04 15:00");
        Laufen(l.Kern, l.Uhr, TimeSpan.FromSeconds(10), true);
        // Sleep follows 10 s of use with a current report, so the first tick after waking must
        // still see the helper as present.
        DienstStatus nachSchlaf = Schlafen(l, TimeSpan.FromSeconds(111));
        Check($"Standby (a): Takt direkt nach dem Aufwachen meldet 'ok', nicht 'helfer-fehlt' ({nachSchlaf.Zustand})",
            nachSchlaf.Zustand == "ok");
        // Usage of 10 s means none of the 111 s of sleep was booked.
        Check($"Standby (a): die Schlafzeit zaehlt weder als Nutzung ({Genutzt(l.Kern)} s, erwartet 10) noch als unueberwacht ({Unueberwacht(l)} s)",
            Genutzt(l.Kern) == 10 && Unueberwacht(l) == 0);
        Laufen(l.Kern, l.Uhr, TimeSpan.FromSeconds(10), true);
        // Trace: 10 s awake + 111 s asleep + 10 s awake gives 20 s of usage and 0 s unmonitored.
        Check($"Standby (a): 10 s + 111 s Schlaf + 10 s zaehlen 20 s Nutzung ({Genutzt(l.Kern)} s), 0 s unueberwacht ({Unueberwacht(l)} s), Status ok",
            Genutzt(l.Kern) == 20 && Unueberwacht(l) == 0 && l.Melder.Liste.Last().Zustand == "ok");
        // Standby ist keine Helferluecke: der Helferschutz meldet nichts.
        Check($"Standby (a): Helferschutz meldet keine Luecke und keinen Verzug ({l.Kern.HelferSchutz!.Zustand}, Luecken {l.Kern.HelferSchutz.Luecken}, {l.Kern.HelferSchutz.LueckeSekundenHeute} s)",
            l.Kern.HelferSchutz is { Zustand: "ok", Luecken: 0, LueckeSekundenHeute: 0 });
        // (b) HELFERLUECKE vor dem Schlaf: die Schlafzeit zaehlt weder als
        // unueberwacht noch als Nutzung noch als Luecke, die wachen Sekunden
        // danach zaehlen voll.
        StandbyLauf h = StandbyKern("2026-11-04 15:00");
        Laufen(h.Kern, h.Uhr, TimeSpan.FromSeconds(10), true);
        h.HelferSetzen(false);
        Laufen(h.Kern, h.Uhr, TimeSpan.FromSeconds(30), false); // 30 s ohne Helfer vor dem Schlaf
        // Snapshot before sleeping so the checks compare deltas rather than absolute totals.
        long vorUnueberwacht = Unueberwacht(h), vorGenutzt = Genutzt(h.Kern), vorLuecke = h.Kern.HelferSchutz!.LueckeSekundenHeute;
        DienstStatus nachSchlafB = Schlafen(h, TimeSpan.FromSeconds(111));
        Check($"Standby (b): ohne Helfer vor dem Schlaf bleibt es 'helfer-fehlt' ({nachSchlafB.Zustand}), die 111 s Schlaf zaehlen weder unueberwacht ({Unueberwacht(h) - vorUnueberwacht} s) noch als Nutzung ({Genutzt(h.Kern) - vorGenutzt} s) noch als Luecke ({h.Kern.HelferSchutz.LueckeSekundenHeute - vorLuecke} s)",
            nachSchlafB.Zustand == "helfer-fehlt" && Unueberwacht(h) == vorUnueberwacht && Genutzt(h.Kern) == vorGenutzt
            && h.Kern.HelferSchutz.LueckeSekundenHeute == vorLuecke);
        // The 30 s without the helper already used up the 20 s freshness window before sleep, so
        // the 10 awake seconds after waking count fully as unmonitored, usage and gap.
        Laufen(h.Kern, h.Uhr, TimeSpan.FromSeconds(10), false);
        Check($"Standby (b): danach zaehlen die wachen 10 s voll unueberwacht ({Unueberwacht(h) - vorUnueberwacht} s) und als Nutzung ({Genutzt(h.Kern) - vorGenutzt} s), keine Schonfrist nach dem Aufwachen",
            Unueberwacht(h) - vorUnueberwacht == 10 && Genutzt(h.Kern) - vorGenutzt == 10
            && h.Kern.HelferSchutz.LueckeSekundenHeute - vorLuecke == 10);
        // (c) SCHLAFZYKLEN: 20 Zyklen mit je 3 s Nutzung und 40 s Standby zaehlen
        // 60 s Nutzung; mit Helfer 0 s unueberwacht, ohne Helfer 60 s.
        StandbyLauf c = StandbyKern("2026-11-04 15:00");
        // Per cycle: 3 s awake with a report and a tick, then 40 s asleep; 20 × 3 s gives 60 s of
        // usage, and the 800 s of sleep add nothing.
        for (int z = 0; z < 20; z++)
        {
            c.Uhr.Weiter(TimeSpan.FromSeconds(3));
            c.Kern.Meldung(3, KindMeldung(3));
            c.Kern.Takt();
            c.Uhr.Schlafen(TimeSpan.FromSeconds(40));
        }
        // A final tick after the last sleep so the notifier holds a status that covers it.
        c.Kern.Takt();
        Check($"Standby (c): 20 Schlafzyklen mit je 3 s Nutzung zaehlen 60 s ({Genutzt(c.Kern)} s), 0 s unueberwacht ({Unueberwacht(c)} s)",
            Genutzt(c.Kern) == 60 && Unueberwacht(c) == 0);
        StandbyLauf ohneHelfer = StandbyKern("2026-11-04 15:00");
        // No reports are sent in this loop and the helper process is absent, so no freshness
        // window applies.
        ohneHelfer.HelferSetzen(false); // Kontrolle ohne Helfer
        for (int z = 0; z < 20; z++)
        {
            ohneHelfer.Uhr.Weiter(TimeSpan.FromSeconds(3));
            // Ticks on both sides of each sleep; 20 × 3 awake seconds give 60 s unmonitored and 60
            // s usage, so short sleep cycles cannot hide awake time.
            ohneHelfer.Kern.Takt();
            ohneHelfer.Uhr.Schlafen(TimeSpan.FromSeconds(40));
            ohneHelfer.Kern.Takt();
        }
        Check($"Standby (c): 20 Schlafzyklen ohne Helfer: 60 s wach = 60 s unueberwacht ({Unueberwacht(ohneHelfer)} s) und 60 s Nutzung ({Genutzt(ohneHelfer.Kern)} s) "
            + $"- kein Schlupfloch durch schnelles Ein-/Ausschlafen",
            Unueberwacht(ohneHelfer) == 60 && Genutzt(ohneHelfer.Kern) == 60);
        // (d) FRISCHE NACH DEM AUFWACHEN: die Meldung von vor dem Schlaf ist direkt
        // nach dem Aufwachen frisch, nach 20 s Wachzeit noch, nach 25 s nicht mehr;
        // weiterer Schlaf macht sie nicht wieder frisch.
        StandbyLauf n = StandbyKern("2026-11-04 15:00");
        // Sleeping right after the initial report: report age is measured in awake time, which is
        // still 0 s.
        DienstStatus nachSchlafD = Schlafen(n, TimeSpan.FromSeconds(111));
        Check("Standby (d): die Meldung von vor dem Schlaf ist beim Aufwachen noch frisch (Wachalter 0 s): " + nachSchlafD.Zustand,
            nachSchlafD.Zustand == "ok");
        List<string> zustaende = new();
        // Five 5 s steps put the report at 5, 10, 15, 20 and 25 awake seconds; only the last
        // exceeds 20 s.
        for (int z = 0; z < 5; z++)
        {
            n.Uhr.Weiter(TimeSpan.FromSeconds(5));
            zustaende.Add(n.Kern.Takt().Zustand);
        }
        Check($"Standby (d): nach 20 s Wachzeit noch frisch, nach 25 s nicht mehr - 'helfer-fehlt' ({string.Join(",", zustaende)})",
            zustaende.Take(4).All(z => z == "ok") && zustaende[4] == "helfer-fehlt");
        // 25 − 20 = 5 s unmonitored, counted from the end of the window.
        Check($"Standby (d): die alte Meldung macht den Helfer nicht dauerhaft frisch (unueberwacht {Unueberwacht(n)} s = 5 s nach Fristende)",
            Unueberwacht(n) == 5);
        // Another 5 s brings the total to 10 s; the hour of sleep that follows must keep it at 10
        // and leave the state stale.
        n.Uhr.Weiter(TimeSpan.FromSeconds(5));
        n.Kern.Takt();
        Schlafen(n, TimeSpan.FromHours(1));
        Check("Standby (d): weiterer Schlaf macht die abgelaufene Meldung nicht wieder frisch ("
            + n.Melder.Liste.Last().Zustand + ")", n.Melder.Liste.Last().Zustand == "helfer-fehlt" && Unueberwacht(n) == 10);
        // (e) Helfer im Wachzustand beendet: die wachen 60 s zaehlen voll
        // unueberwacht und als Nutzung.
        StandbyLauf aus = StandbyKern("2026-11-04 15:00");
        // The helper process disappears after 30 s of normal use, unlike the later case where only
        // the reports stop.
        Laufen(aus.Kern, aus.Uhr, TimeSpan.FromSeconds(30), true);
        long ausVor = Unueberwacht(aus), ausGenutztVor = Genutzt(aus.Kern);
        aus.HelferSetzen(false); // helferlos von nun an
        // With the process gone no grace applies: all 60 s count as unmonitored and as usage.
        Laufen(aus.Kern, aus.Uhr, TimeSpan.FromSeconds(60), false);
        Check($"Standby (e) Regression: Helfer im Wachzustand beendet - 60 s zaehlen voll unueberwacht "
            + $"({Unueberwacht(aus) - ausVor} s) und als Nutzung ({Genutzt(aus.Kern) - ausGenutztVor} s), Status {aus.Melder.Liste.Last().Zustand}",
            Unueberwacht(aus) - ausVor == 60 && Genutzt(aus.Kern) - ausGenutztVor == 60
            && aus.Melder.Liste.Last().Zustand == "helfer-fehlt");
        // Meldungen bleiben aus: nach 20 s Frist (Wachzeit) zaehlen die restlichen
        // 40 s als unueberwacht.
        StandbyLauf v = StandbyKern("2026-11-04 15:00");
        Laufen(v.Kern, v.Uhr, TimeSpan.FromSeconds(30), true);
        long vorUnu = Unueberwacht(v);
        // Here the process stays but reports stop, so the first 20 s are still covered and 60 − 20
        // = 40 s count as unmonitored.
        Laufen(v.Kern, v.Uhr, TimeSpan.FromSeconds(60), false);
        Check($"Standby (e) Regression: Meldungen bleiben aus (Frist 20 s Wachzeit) - danach unueberwacht "
            + $"({Unueberwacht(v) - vorUnu} s von 60 s, 20 s Frist)", Unueberwacht(v) - vorUnu == 40);
        // (f) STANDBY UEBER MITTERNACHT: der Schlaf bucht auf keinen Tag, der neue
        // Tag beginnt bei 0 Nutzung und 0 s unueberwacht.
        StandbyLauf nacht = StandbyKern("2026-11-04 23:59:00");
        // 15 s with the helper, then 10 s without it, ends at 23:59:25 with unmonitored time above
        // zero on day 4.
        Laufen(nacht.Kern, nacht.Uhr, TimeSpan.FromSeconds(15), true);
        nacht.HelferSetzen(false);
        Laufen(nacht.Kern, nacht.Uhr, TimeSpan.FromSeconds(10), false);
        nacht.HelferSetzen(true); // Helfer ab Mitternacht zurueck
        // Snapshot of day 4 taken before the 8-hour sleep that crosses into day 5.
        long altTag = GenutztAm(nacht.Kern, 4);
        long vorUnuNacht = Unueberwacht(nacht);
        // Waking at 07:59:25 on day 5 must start a new day at zero; the helper is present again
        // and the last report is about 10 awake seconds old, inside the 20 s window, so the state
        // is "ok".
        DienstStatus nachSchlafF = Schlafen(nacht, TimeSpan.FromHours(8));
        Check($"Standby (f): 8 Stunden Schlaf ueber Mitternacht - der alte Tag bleibt unveraendert ({altTag} s -> {GenutztAm(nacht.Kern, 4)} s), "
            + $"der neue beginnt bei {GenutztAm(nacht.Kern, 5)} s",
            GenutztAm(nacht.Kern, 4) == altTag && GenutztAm(nacht.Kern, 5) == 0);
        Check($"Standby (f): 'unueberwacht heute' beginnt am neuen Tag bei 0 (vorher {vorUnuNacht} s, jetzt {nachSchlafF.UnueberwachtSekundenHeute} s), "
            + $"Status {nachSchlafF.Zustand}",
            vorUnuNacht > 0 && nachSchlafF.UnueberwachtSekundenHeute == 0 && nachSchlafF.Zustand == "ok");
        // Only these 10 awake seconds are booked on day 5; day 4 keeps its value.
        Laufen(nacht.Kern, nacht.Uhr, TimeSpan.FromSeconds(10), true);
        Check($"Standby (f): danach zaehlen nur die wachen 10 s auf den neuen Tag ({GenutztAm(nacht.Kern, 5)} s), "
            + $"der alte Tag bleibt ({GenutztAm(nacht.Kern, 4)} s), unueberwacht {Unueberwacht(nacht)} s",
            GenutztAm(nacht.Kern, 5) == 10 && GenutztAm(nacht.Kern, 4) == altTag && Unueberwacht(nacht) == 0);
        // (g) Nach dem Standby folgt die vertrauenswuerdige Zeit der Windows-Uhr,
        // nicht der wachen Zeit.
        StandbyLauf sync = StandbyKern("2026-11-04 15:00");
        // Trace: 10 s awake, 2 h asleep, 10 s awake means 20 s of awake time against 2 h 20 s of
        // wall time; the trusted time must be within 1 s of the wall clock.
        Laufen(sync.Kern, sync.Uhr, TimeSpan.FromSeconds(10), true);
        Schlafen(sync, TimeSpan.FromHours(2));
        Laufen(sync.Kern, sync.Uhr, TimeSpan.FromSeconds(10), true);
        Check($"Standby: vertrauenswuerdige Uhr folgt der verstrichenen Zeit (Letzte vertrauenswuerdige Zeit = Windows-Uhr), "
            + $"nicht der wachen: {sync.Kern.Waechter.Zustand.LastTrusted:HH:mm:ss}",
            sync.Kern.Waechter.Zustand.LastTrusted is { } lt && (lt - sync.Uhr.Wall).Duration() <= TimeSpan.FromSeconds(1));
        // (h) Die echte Wach-Quelle von Windows pruefen; das Fake allein beweist sie nicht.
        WachQuelleEcht();
    }

    /// <summary>
    /// Uses the real Windows source instead of the fake clock, so it depends on the machine's
    /// actual uptime and scheduling.
    /// </summary>
    private static void WachQuelleEcht()
    {
        long? ersteProbe = WachQuelleWindows.Lesen();
        System.Threading.Thread.Sleep(50);
        long? nochmal = WachQuelleWindows.Lesen();
        TimeSpan verstrichenEcht = WachUhr.Verstrichen();
        Check($"Wach-Uhr Windows: echte Quelle liefert Werte ({ersteProbe} -> {nochmal})",
            ersteProbe is > 0 && nochmal is > 0);
        // Values are ticks of 100 ns: 40_0000 is 40 ms and 2000_0000 is 2 s, which gives room for
        // timer coarseness and a slow scheduler around the 50 ms sleep.
        Check($"Wach-Uhr Windows: steigt, nie rueckwaerts, und etwa 50 ms in 50 ms",
            ersteProbe is { } vorher && nochmal is { } nachher && (nachher - vorher) is >= 40_0000 and < 2000_0000);
        // Awake time can never exceed the elapsed time reported by WachUhr.Verstrichen; the extra
        // second covers the order of the two reads.
        Check($"Wach-Uhr Windows: wache Zeit ist nie groesser als die verstrichene ({TimeSpan.FromTicks(nochmal ?? 0).TotalMinutes:0.0} <= {verstrichenEcht.TotalMinutes:0.0} Min.)",
            nochmal is { } nach && TimeSpan.FromTicks(nach) <= verstrichenEcht + TimeSpan.FromSeconds(1));
        // Standard() muss die echte Quelle verwenden.
        List<string> standardFehler = [];
        // Standard takes an error callback; collecting its messages lets the check require that no
        // fallback or failure was reported.
        Func<TimeSpan> std = WachUhr.Standard(standardFehler.Add);
        TimeSpan einesVorher = std();
        System.Threading.Thread.Sleep(50);
        TimeSpan einesNachher = std();
        Check("Wach-Uhr Windows: Standard() liest die echte Quelle (steigt, keine Fehlermeldung)",
            einesNachher > einesVorher && einesNachher - einesVorher < TimeSpan.FromSeconds(2)
            && standardFehler.Count == 0);
    }

    /// <summary>
    /// Path under the all-users start-menu root in RP, inside the given subfolder.
    /// </summary>
    private static string AlleStart(string datei, string ordner = "Taltavo KI Solution") => System.IO.Path.Combine(RP.StartmenueWurzel, ordner, datei);
    private static string AlleDesktop(string datei) => System.IO.Path.Combine(RP.DesktopWurzel, datei);

    /// <summary>
    /// Runs the setup against the fake with a fixed clock, a no-op callback and a fixed job id, so
    /// both exit code and captured console output are repeatable.
    /// </summary>
    private static (int Code, string Ausgabe) SetupReal(FakeSetup f, params string[] args)
    {
        System.IO.StringWriter ausgabe = new();
        int code = new WaechterSetup(f, RP, ausgabe, () => SetupZeit, null, _ => { }, () => "auftrag0001").Ausfuehren(args);
        return (code, ausgabe.ToString());
    }

    /// <summary>
    /// The target defaults to the program executable in RP and is passed again as the last
    /// argument; the working directory is the program folder.
    /// </summary>
    private static SetupVerknuepfung Lnk(string pfad, string schalter, string? ziel = null)
        => new(pfad, ziel ?? RP.Exe, schalter, RP.ProgrammOrdner, "alt", ziel ?? RP.Exe);

    // Legt eine Verknuepfung samt Ordner und Datei im Fake-Setup ab.
    private static void LnkAblegen(FakeSetup f, string pfad, string schalter, string? ziel = null)
    {
        // Registers the parent folder as existing; the null-forgiving operator assumes the path is
        // not a root.
        f.Ordner.Add(System.IO.Path.GetDirectoryName(pfad)!);
        // The indexer replaces an earlier shortcut at the same path instead of adding a duplicate.
        f.Verknuepfungen[pfad] = Lnk(pfad, schalter, ziel);
        // Marks the file as present so existence checks in the setup see the shortcut.
        f.Dateien[pfad] = "LNK";
    }

    /// <summary>
    /// Chooses the desktop or start-menu folder of the given profile, which defaults to the child
    /// profile.
    /// </summary>
    private static string KindLnk(string datei, bool desktop, string profil = KindProfil)
        => System.IO.Path.Combine(desktop ? SymbolOrte.Desktop(profil) : SymbolOrte.StartmenueOrdner(profil), datei);
}
