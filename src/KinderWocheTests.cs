/*
 * Exercises KinderWoche.Plan against a policy built by P and reports each named expectation
 * through the check callback. Most cases start from Wednesday noon Madrid time. They inspect the
 * seven returned days for dates, weekday names, day type, limits, sorted windows, downtime and
 * clock-change markers. One block cross-checks the plan against ScreenTimeEngine.Evaluate so that
 * the displayed windows match enforcement. Later cases vary the policy or the start instant, and
 * the last one confirms that Plan leaves the policy's serialized JSON unchanged.
 */
using System.Text.Json;

namespace FenvaRix;

public static class KinderWocheTests
{
    /// <summary>
    /// Resolved once for all helpers; FindSystemTimeZoneById throws if the host has no zone with
    /// this id.
    /// </summary>
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
    /// <summary>
    /// Gives a local wall-clock string Madrid's offset for that date, e.g. "2026-11-04 12:00" gets
    /// +01:00, which is 11:00 UTC.
    /// </summary>
    private static DateTimeOffset L(string local)
    {
        var d = DateTime.Parse(local); return new DateTimeOffset(d, Madrid.GetUtcOffset(d));
    }
    /// <summary>
    /// Builds a named window from start and end hour/minute and the allowed categories; passing no
    /// categories yields a window with an empty set.
    /// </summary>
    private static ScheduleWindow F(string name, int vonH, int vonM, int bisH, int bisM, params string[] kat) =>
        new(name, new TimeOnly(vonH, vonM), new TimeOnly(bisH, bisM), new HashSet<string>(kat));
    /// <summary>
    /// Returns a fresh policy on each call, so cases that mutate it do not affect each other. The
    /// school schedule lists Freizeit before Lernzeit so the sorting by time is actually tested.
    /// zeitplan false leaves both schedules empty but keeps budgets and downtime.
    /// </summary>
    private static ScreenTimePolicy P(bool zeitplan = true) => new()
    {
        Version = 1,
        TimeZoneId = "Europe/Madrid",
        School = new DayRules
        {
            BudgetMinutes = 120,
            Downtime = [new TimeWindow(new TimeOnly(21, 0), new TimeOnly(7, 0))],
            Schedule = zeitplan ? [ F("Freizeit", 16, 0, 20, 0, "Spiele", "Lernen"), F("Lernzeit", 15, 0, 16, 0, "Lernen") ] : []
        },
        Weekend = new DayRules
        {
            BudgetMinutes = 180,
            Downtime = [new TimeWindow(new TimeOnly(22, 30), new TimeOnly(8, 0))],
            Schedule = zeitplan ? [ F("Wochenende", 10, 0, 18, 0, "Spiele") ] : []
        },
        AppCategories = new Dictionary<string, string> { ["minecraft.exe"] = "Spiele", ["lernapp.exe"] = "Lernen" }
    };

    public static void Ausfuehren(Action<string, bool> check)
    {
        // The same p feeds the plan, the enforcement cross-check and the read-only check, so the
        // Friday override added below applies to all three.
        var p = P();
        // Freitag 06.11.2026 ist Sondertag: anderer Plan (Ausflug 10-12, Spiele erlaubt)
        p.ScheduleOverrides[new DateOnly(2026, 11, 6)] = [F("Ausflug", 10, 0, 12, 0, "Spiele")];

        // ----- Plan ueber den Einstellungen (Mittwoch 04.11.2026 12:00 local = 11:00 UTC) -----
        var woche = KinderWoche.Plan(p, L("2026-11-04 12:00"));
        check($"Wochenplan: 7 Tage ab heute ({woche.Count})", woche.Count == 7);
        // Later checks index woche[0] to woche[3] and would throw on a shorter list.
        if (woche.Count != 7) { return; }
        check("Wochenplan: Tage lueckenlos 04.11. bis 10.11., nur der erste ist heute",
            string.Join(",", woche.Select(t => t.Datum)) == "2026-11-04,2026-11-05,2026-11-06,2026-11-07,2026-11-08,2026-11-09,2026-11-10"
            && woche[0].Heute && woche.Skip(1).All(t => !t.Heute));
        check("Wochenplan: Wochentag und Datum (Mittwoch 04.11. ... Dienstag 10.11.)",
            string.Join(",", woche.Select(t => $"{t.Wochentag} {t.Kurz}"))
            == "Mittwoch 04.11.,Donnerstag 05.11.,Freitag 06.11.,Samstag 07.11.,Sonntag 08.11.,Montag 09.11.,Dienstag 10.11.");
        // Starting Wednesday 04.11., indexes 3 and 4 are Saturday and Sunday (180). Every other
        // day is a school day (120).
        check("Wochenplan: Schultag/Wochenende gemischt, Tageslimit je Tagestyp (120 / 180)",
            string.Join(",", woche.Select(t => $"{t.Tagestyp}:{t.LimitMinuten}")) == "Schultag:120,Schultag:120,Schultag:120,Wochenende:180,Wochenende:180,Schultag:120,Schultag:120");

        // Mittwoch: sortierte Fenster, Name dabei, Arten je Fenster; Lernzeit enger als Freizeit erlaubt (wahlweise)
        check("Wochenplan Mittwoch: Fenster nach Uhrzeit sortiert mit Namen und erlaubten Arten (Lernzeit 15-16 Lernen, Freizeit 16-20 Lernen+Spiele)",
            woche[0].Zeitplan && woche[0].Fenster.Count == 2
            && woche[0].Fenster[0] is { Name: "Lernzeit", Von: "15:00", Bis: "16:00", UeberMitternacht: false, Erlaubt: true } && woche[0].Fenster[0].Arten.SequenceEqual(new[] { "Lernen" })
            && woche[0].Fenster[1] is { Name: "Freizeit", Von: "16:00", Bis: "20:00", Erlaubt: true } && woche[0].Fenster[1].Arten.SequenceEqual(new[] { "Lernen", "Spiele" }));
        // Freitag Sondertag: eigener Plan (Ausflug 10-12), Budget bleibt das des Schultags
        check("Wochenplan Freitag: Sonderplan gekennzeichnet und statt des Schultag-Plans (Ausflug 10-12), Budget bleibt das des Schultags",
            woche[2] is { Sonderplan: true, Zeitplan: true, LimitMinuten: 120 }
            && woche[2].Fenster.Count == 1 && woche[2].Fenster[0] is { Name: "Ausflug", Von: "10:00", Bis: "12:00" }
            && woche.Where((t, i) => i != 2).All(t => !t.Sonderplan));
        // Samstag: Wochenend-Plan, Budget 180
        check("Wochenplan Samstag: Wochenend-Plan (Wochenende 10-18)",
            woche[3].Fenster.Count == 1 && woche[3].Fenster[0] is { Name: "Wochenende", Von: "10:00", Bis: "18:00" });
        // Mittwoch: Schlafenszeit 21:00 bis 07:00 ueber Mitternacht; Samstag: 22:30 bis 08:00
        check("Wochenplan: Schlafenszeit ueber Mitternacht (Schultag 21:00-07:00, Wochenende 22:30-08:00)",
            woche[0].Schlafenszeit.Count == 1 && woche[0].Schlafenszeit[0] is { Von: "21:00", Bis: "07:00", UeberMitternacht: true }
            && woche[3].Schlafenszeit.Count == 1 && woche[3].Schlafenszeit[0] is { Von: "22:30", Bis: "08:00", UeberMitternacht: true });
        // ganz ohne Zeitumstellung: keiner der 7 Tage wird markiert (der Sonntag ist der 08.11.)
        check("Wochenplan: Tage ohne Zeitumstellung sind nicht markiert",
            woche.All(t => !t.Zeitumstellung));

        // ----- Wochenplan = Durchsetzung: das Spiel ist an jedem der 7 Tage genau in den genannten Fenstern erlaubt -----
        var uebereinstimmungen = new List<bool>();
        // Probes each of the 7 days at half past 9, 11, 15, 17 and 19, giving 35 comparisons in
        // total.
        foreach (var tag in woche)
        {
            foreach (var h in new[] { 9, 11, 15, 17, 19 })
            {
                var jetzt = L($"{tag.Datum} {h:00}:30");
                // Expected permission comes only from the plan: a window that lists Spiele with
                // Von <= time < Bis. Ordinal comparison works because times are zero-padded HH:mm,
                // and it assumes Von < Bis, which holds for every window in p. Wednesday 15:30
                // falls in Lernzeit (Lernen only), so the expectation is blocked, while 17:30 in
                // Freizeit is allowed. On Friday 11:30 in Ausflug is allowed and 17:30 is blocked,
                // because the override replaces Freizeit.
                var imFenster = tag.Fenster.Any(f => f.Arten.Contains("Spiele") && string.CompareOrdinal(f.Von, $"{h:00}:30") <= 0 && string.CompareOrdinal($"{h:00}:30", f.Bis) < 0);
                // Any state other than Blocked counts as allowed; a fresh ledger and an empty list
                // mean no earlier usage is recorded.
                uebereinstimmungen.Add(imFenster == (ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), [], jetzt, "minecraft.exe").State != UsageState.Blocked));
            }
        }
        // The title reports passes over total, e.g. 35/35.
        check($"Wochenplan = Durchsetzung: an allen 7 Tagen ist ein Spiel genau in den genannten Fenstern erlaubt, sonst gesperrt ({uebereinstimmungen.Count(x => x)}/{uebereinstimmungen.Count})", uebereinstimmungen.All(x => x));

        // ----- ohne Zeitplan: nur Tageslimits, keine Fenster -----
        var ohneZeitplan = KinderWoche.Plan(P(zeitplan: false), L("2026-11-04 12:00"));
        // Each day's limit must still be one of the two budgets even without windows.
        check("Wochenplan ohne Zeitplan: kein Tag hat Zeitplan oder Fenster, Tageslimit bleibt",
            ohneZeitplan.Count == 7 && ohneZeitplan.All(t => !t.Zeitplan && t.Fenster.Count == 0 && (t.LimitMinuten is 120 or 180)));

        // ----- ein leerer Sonderplan schaltet den Zeitplan fuer diesen Tag aus -----
        var leererSonderplan = P();
        // An empty list, unlike a missing entry, marks the day as special and turns its schedule
        // off.
        leererSonderplan.ScheduleOverrides[new DateOnly(2026, 11, 5)] = [];   // Donnerstag "Zeitplan aus"
        var donnerstag = KinderWoche.Plan(leererSonderplan, L("2026-11-04 12:00"));
        check("Wochenplan: Sonderplan 'Zeitplan aus' (leer) = Sonderplan ja, Zeitplan nein, keine Fenster",
            donnerstag.Count == 7 && donnerstag[1] is { Sonderplan: true, Zeitplan: false } && donnerstag[1].Fenster.Count == 0);

        // ----- Nacht-Fenster ueber Mitternacht und ein Fenster ohne erlaubte Art (= gesperrt) -----
        var nacht = P();
        // Entered Nacht first; the plan must sort Ruhe (20:00) before Nacht (22:00). Ruhe has no
        // categories, so it must appear as not allowed.
        nacht.School.Schedule = [F("Nacht", 22, 0, 2, 0, "Spiele"), F("Ruhe", 20, 0, 20, 30)];
        var mitNacht = KinderWoche.Plan(nacht, L("2026-11-04 12:00"));
        check("Wochenplan: Fenster ueber Mitternacht (Nacht 22-02) gekennzeichnet, Fenster ohne erlaubte Art = gesperrt (Ruhe 20-20:30)",
            mitNacht.Count == 7 && mitNacht[0].Fenster.Count == 2
            && mitNacht[0].Fenster[0] is { Name: "Ruhe", Erlaubt: false } && mitNacht[0].Fenster[0].Arten.Count == 0
            && mitNacht[0].Fenster[1] is { Name: "Nacht", Von: "22:00", Bis: "02:00", UeberMitternacht: true } && mitNacht[0].Fenster[1].Erlaubt);

        // ----- Wochenende ohne Tageslimit: LimitMinuten ist null (unbegrenzt), der Schultag bleibt begrenzt -----
        var ohneLimit = P();
        // Index 3 is Saturday, so it must show null while Wednesday keeps 120.
        ohneLimit.Weekend.BudgetMinutes = null;
        check("Wochenplan: Wochenende ohne Tageslimit -> LimitMinuten null",
            KinderWoche.Plan(ohneLimit, L("2026-11-04 12:00")) is { Count: 7 } wocheOhneLimit
            && wocheOhneLimit[3].LimitMinuten is null && wocheOhneLimit[0].LimitMinuten == 120);

        // ----- Zeitumstellung: Herbst (Sonntag 25.10.2026, Europa/Madrid lokal) / Fruehling (Sonntag 29.03.2026) -----
        var herbst = KinderWoche.Plan(P(), L("2026-10-22 23:30"));
        // From Thursday 22.10. the days run 22.10. to 28.10. Sunday 25.10. is the autumn switch,
        // and herbst[^1] shows the 25-hour day still counts as one calendar day.
        check("Wochenplan Herbst: Sonntag 25.10. als Tag der Zeitumstellung markiert, nur dieser",
            herbst.Count == 7 && herbst.Single(t => t.Zeitumstellung).Datum == "2026-10-25" && herbst[^1].Datum == "2026-10-28");
        // From Friday 27.03.: index 2 is Sunday 29.03. (23-hour day) and index 3 must be Monday
        // 30.03.
        var fruehling = KinderWoche.Plan(P(), L("2026-03-27 08:00"));
        check("Wochenplan Fruehling: Sonntag 29.03. markiert, danach weiter Kalendertage (30.03. Montag Schultag)",
            fruehling.Count == 7 && fruehling.Single(t => t.Zeitumstellung).Datum == "2026-03-29"
            && fruehling[3] is { Datum: "2026-03-30", Wochentag: "Montag", Tagestyp: "Schultag" });

        // ----- Zeitzone und lokaler Jahreswechsel -----
        // 23:30 UTC = 00:30 am 05.11. in Madrid (UTC+1): die Woche startet am 05.11.
        var nachtSchicht = KinderWoche.Plan(P(), new DateTimeOffset(2026, 11, 4, 23, 30, 0, TimeSpan.Zero));
        // Passes a UTC instant directly instead of using L, so Plan itself must convert to the
        // policy's zone.
        check("Wochenplan: Tage nach der Zeitzone der Regel (23:30 UTC = Donnerstag 00:30 Madrid -> heute ist Donnerstag)",
            nachtSchicht.Count == 7 && nachtSchicht[0] is { Datum: "2026-11-05", Wochentag: "Donnerstag", Heute: true });

        // ----- reine Lese-Funktion: die Regel bleibt unveraendert -----
        var vorher = JsonSerializer.Serialize(p, ScreenTimeJson.Options);
        KinderWoche.Plan(p, L("2026-11-04 12:00"));
        check("Wochenplan ist reine Lese-Funktion: Regel unveraendert",
            JsonSerializer.Serialize(p, ScreenTimeJson.Options) == vorher);
    }
}
