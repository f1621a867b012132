/*
 * Builds a school-day policy in the Europe/Madrid zone, a few usage ledgers and parent grants, and
 * runs a table of cases through KinderArten.Lage. Each case is checked twice: the joined
 * name:state text against an expected string, and every row against Soll, which asks the engine
 * directly about a real program of that category under the unchanged policy. Further checks cover
 * the remaining seconds, the "free again" time, which categories are listed, a window that crosses
 * midnight, and that Lage leaves policy and ledger unchanged. Every result goes out through the
 * check callback as a message and a pass flag.
 */
using System.Text.Json;

namespace FenvaRix;

// Probenfassung KinderArten (Art-Zeilen, Identitaet mit dem Programm, Regeln des
// Abends, Zuordnung, Limit, Restzeit, Schulzeit, leerer Tag, Unveraendert).
public static class KinderArtenTests
{
    /// <summary>
    /// L uses this zone to turn local wall-clock text into an offset that matches the policy's
    /// TimeZoneId.
    /// </summary>
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
    /// <summary>
    /// Each category maps to a program that P assigns to it. Soll asks the engine about that
    /// program. The loop's second check also requires every listed row to have an entry here.
    /// </summary>
    private static readonly Dictionary<string, string> Programme = new()
    {
        ["Spiele"] = "minecraft.exe",
        ["Lernen"] = "lernapp.exe",
    };

    private static DateTimeOffset L(string local)
    {
        DateTime zeit = DateTime.Parse(local);
        // GetUtcOffset reads the unspecified DateTime as Madrid local time. For example,
        // 2026-11-04 17:00 falls after the end of summer time, so the offset is +01:00.
        return new DateTimeOffset(zeit, Madrid.GetUtcOffset(zeit));
    }

    /// <summary>
    /// Duplicate category names collapse in the set. An end time before the start time marks a
    /// window that runs past midnight.
    /// </summary>
    private static ScheduleWindow F(string name, int vonH, int vonM, int bisH, int bisM, params string[] kat)
    {
        HashSet<string> arten = new();
        foreach (string k in kat)
            arten.Add(k);
        return new ScheduleWindow(name, new TimeOnly(vonH, vonM), new TimeOnly(bisH, bisM), arten);
    }

    // Schultag: 120 Min am Tag, Schlafenszeit 21-07, Spiele 60 Min, Lernzeit 15-16 (Lernen) und
    // Freizeit 16-20 (Spiele, Lernen); Wochenende 180 Min ohne Art-Regel.
    private static ScreenTimePolicy P(bool zeitplan = true, bool schlaf = true)
        => new()
        {
            Version = 1,
            TimeZoneId = "Europe/Madrid",
            School = new DayRules
            {
                BudgetMinutes = 120,
                Downtime = schlaf ? [new TimeWindow(new TimeOnly(21, 0), new TimeOnly(7, 0))] : [],
                CategoryMinutes = new Dictionary<string, int> { ["Spiele"] = 60 },
                Schedule = zeitplan
                    ? [F("Lernzeit", 15, 0, 16, 0, "Lernen"), F("Freizeit", 16, 0, 20, 0, "Spiele", "Lernen")]
                    : [],
            },
            Weekend = new DayRules { BudgetMinutes = 180 },
            AppCategories = new Dictionary<string, string>
            {
                ["minecraft.exe"] = "Spiele",
                ["lernapp.exe"] = "Lernen",
                ["chat.exe"] = "Soziale Medien",
            },
            AlwaysAllowed = new HashSet<string> { "calc.exe" },
        };

    /// <summary>
    /// Every entry is booked against a fresh default P(), whatever policy a case later evaluates it
    /// with.
    /// </summary>
    private static ScreenTimeLedger Buch(params (string Programm, string Start, string Ende)[] e)
    {
        ScreenTimeLedger buch = new();
        foreach ((string programm, string start, string ende) in e)
            buch.Add(P(), L(start), L(ende), programm, null);
        return buch;
    }

    // Das Programm, das die Art repraesentiert, gefragt zur gleichen Zeit: sperrt die
    // Tagesuebersicht (Grant, Schlaf, Zeitplan, Tageslimit), ist alles gesperrt, sonst der
    // zweite Schritt. Erlaubt mit Restzeit -> erlaubt-limit@<Sekunden>, ohne Limit ->
    // erlaubt, Zeitplan -> nicht-erlaubt@<wann wieder>, Kategorie -> aufgebraucht, sonst gesperrt.
    private static string Soll(ScreenTimePolicy p, ScreenTimeLedger b, IReadOnlyList<ScreenTimeGrant> g,
        DateTimeOffset t, string art, long andere)
    {
        // Soll uses the original policy and the real program, AlwaysAllowed included. Lage uses a
        // copy with AlwaysAllowed emptied and a synthetic probe program, so when the two agree the
        // probe behaves like the real program.
        UsageDecision first = ScreenTimeEngine.EvaluateUebersicht(p, b, g, t, andere);
        UsageDecision second = ScreenTimeEngine.Evaluate(p, b, g, t, Programme[art], false, andere);
        if (first.State == UsageState.Blocked) return "gesperrt";
        if (second.State == UsageState.Blocked)
            return second.Reason switch
            {
                BlockReason.Category => "aufgebraucht",
                BlockReason.Schedule => "nicht-erlaubt@" + ZeitAusblick.WiederFreiFuer(
                    p, b, g, t, Programme[art], andere)?.Text,
                _ => "gesperrt",
            };
        // Remaining time counts only when today's rules set a limit for the category. Lernen,
        // which has windows but no limit, therefore comes out as plain "erlaubt".
        if (second.State == UsageState.Allowed
            && p.RulesFor(p.LocalDate(t)).CategoryMinutes.ContainsKey(art))
            return "erlaubt-limit@" + second.RemainingSeconds;
        return "erlaubt";
    }

    // Eine Art-Zeile in Sollform wie hier erwartet (<zustand>, bei Limit @<Restsekunden>, bei
    // "nicht erlaubt" @<wann wieder>).
    private static string Ist(KindArt a) => a.Zustand switch
    {
        "erlaubt-limit" => a.Zustand + "@" + a.RestSekunden,
        "nicht-erlaubt" => a.Zustand + "@" + a.WiederFrei?.Text,
        _ => a.Zustand,
    };

    public static void Ausfuehren(Action<string, bool> check)
    {
        ScreenTimeLedger leer = new();
        // 16:00 to 17:00 books 60 minutes, which uses up the 60-minute Spiele limit.
        ScreenTimeLedger spieleAufgebraucht = Buch(("minecraft.exe", "2026-11-04 16:00", "2026-11-04 17:00"));
        // 35 of 60 minutes are used, which leaves 25 minutes (1500 s); the check at the Restzeit
        // case tests this value.
        ScreenTimeLedger spiele35 = Buch(("minecraft.exe", "2026-11-04 16:00", "2026-11-04 16:35"));
        // 09:00 to 11:00 books 120 minutes, the whole school-day budget, so at 17:00 the overview
        // blocks every category. The booking lies outside any schedule window.
        ScreenTimeLedger tagLimit = Buch(("lernapp.exe", "2026-11-04 09:00", "2026-11-04 11:00"));

        // The pause runs from 16:50 to 17:30 and so covers the 17:00 case.
        ScreenTimeGrant pause = ScreenTimeGrant.PauseUntil(L("2026-11-04 16:50"), L("2026-11-04 17:30"), "Eltern");
        // With this grant the case expects Spiele as plain "erlaubt" with no remaining time, even
        // though its 60 minutes are used up.
        ScreenTimeGrant tag = ScreenTimeGrant.UnlimitedToday(P(), L("2026-11-04 16:55"), "Eltern");

        // Lernen-Limit 0 Minuten (moeglich im Datenmodell).
        ScreenTimePolicy lern0 = P();
        // A zero limit puts Lernen into CategoryMinutes, which keeps it listed. At 17:00 the
        // category rule blocks it, so it shows as "aufgebraucht".
        lern0.School.CategoryMinutes["Lernen"] = 0;

        (string label, ScreenTimePolicy p, ScreenTimeLedger b, ScreenTimeGrant[] g, string zeit, long andere,
            string soll)[] faelle =
        {
            ("Freizeit 17:00, nichts genutzt: Spiele mit Limit, Lernen frei", P(), leer, [], "2026-11-04 17:00", 0,
                "Lernen:erlaubt,Spiele:erlaubt-limit"),
            ("Freizeit 17:00, Spiele 35 von 60 Min genutzt", P(), spiele35, [], "2026-11-04 17:00", 0,
                "Lernen:erlaubt,Spiele:erlaubt-limit"),
            ("Freizeit 17:00, Spiele-Limit aufgebraucht", P(), spieleAufgebraucht, [], "2026-11-04 17:00", 0,
                "Lernen:erlaubt,Spiele:aufgebraucht"),
            ("Lernzeit 15:30: Spiele gerade nicht erlaubt (wieder ab 16:00)", P(), leer, [], "2026-11-04 15:30", 0,
                "Lernen:erlaubt,Spiele:nicht-erlaubt"),
            ("Zwischen den Fenstern 12:00: alles gesperrt (Zeitplan)", P(), leer, [], "2026-11-04 12:00", 0,
                "Lernen:gesperrt,Spiele:gesperrt"),
            ("Schlafenszeit 22:00: alles gesperrt", P(), leer, [], "2026-11-04 22:00", 0,
                "Lernen:gesperrt,Spiele:gesperrt"),
            ("Tageslimit aufgebraucht 17:00: alles gesperrt", P(), tagLimit, [], "2026-11-04 17:00", 0,
                "Lernen:gesperrt,Spiele:gesperrt"),
            ("Tageslimit durch andere Geraete aufgebraucht", P(), leer, [], "2026-11-04 17:00", 7200,
                "Lernen:gesperrt,Spiele:gesperrt"),
            ("Pause der Eltern 17:00: alles gesperrt", P(), leer, [pause], "2026-11-04 17:00", 0,
                "Lernen:gesperrt,Spiele:gesperrt"),
            ("Ganzer Tag frei, Spiele-Limit eigentlich aufgebraucht: Spiele erlaubt (ohne Restzeit)", P(), spieleAufgebraucht,
                [tag], "2026-11-04 17:00", 0, "Lernen:erlaubt,Spiele:erlaubt"),
            ("Art-Limit 0 Min (Lernen): sofort aufgebraucht", lern0, leer, [], "2026-11-04 17:00", 0,
                "Lernen:aufgebraucht,Spiele:erlaubt-limit"),
            // Kein Zeitplan, nur Spiele-Limit: die Arten aus dem Plan fallen weg.
            ("Kein Zeitplan, nur Spiele-Limit: nur Spiele steht da (Lernen legt die Regel nicht fest)",
                P(zeitplan: false), leer, [], "2026-11-04 12:00", 0, "Spiele:erlaubt-limit"),
            // Wochenende ohne Art-Regel: keine Zeile.
            ("Wochenende ohne Art-Regel: keine Zeile", P(), leer, [], "2026-11-07 12:00", 0, ""),
        };

        foreach (var f in faelle)
        {
            DateTimeOffset t = L(f.zeit);
            IReadOnlyList<KindArt> lage = KinderArten.Lage(f.p, f.b, f.g, t, f.andere);
            // Rows arrive in Eingerichtet's ordinal order, so Lernen comes before Spiele. An empty
            // list joins to "", which is what the weekend case expects.
            string ist = string.Join(",", lage.Select(a => a.Name + ":" + a.Zustand));
            check($"Was darf ich gerade (Arten): {f.label} -> {f.soll} (ist {ist})", ist == f.soll);
            // All on an empty list is true, so the weekend case passes this check without
            // comparing anything.
            check($"Was darf ich gerade (Arten) = Durchsetzung: {f.label} - je Art gleich Evaluate fuer ein "
                  + "Programm dieser Art",
                lage.All(a => Programme.ContainsKey(a.Name)
                              && Ist(a) == Soll(f.p, f.b, f.g, t, a.Name, f.andere)));
        }

        // Restzeit und "wieder um".
        check("Arten: 'nicht erlaubt' nennt die Zeit, ab der die Art wieder geht (Lernzeit 15:30 -> Spiele 16:00)",
            KinderArten.Lage(P(), leer, [], L("2026-11-04 15:30"))
                .FirstOrDefault(a => a.Name == "Spiele")?.WiederFrei is { Bekannt: true } w
            && w.Text == "16:00");
        // The remaining time is 60 - 35 = 25 minutes, and 25 × 60 = 1500 seconds.
        check("Arten: Restzeit Spiele bei 35 von 60 Min = 25 Min (1500 s)",
            KinderArten.Lage(P(), spiele35, [], L("2026-11-04 17:00"))
                .FirstOrDefault(a => a.Name == "Spiele") is { Zustand: "erlaubt-limit", RestSekunden: 1500 });
        // 2026-11-04 is a Wednesday, a school day. Soziale Medien appears only in AppCategories,
        // with no limit and no window, so Eingerichtet leaves it out.
        check("Arten: eine nur zugeordnete Art ohne Regel (Soziale Medien) wird nicht aufgelistet",
            KinderArten.Eingerichtet(P(), new DateOnly(2026, 11, 4)).SequenceEqual(["Lernen", "Spiele"]));

        // Ueber Mitternacht: eine Schulzeit 22-02 mit Spiele gilt morgens um 01:00
        // noch - das Fenster vom Vorabend zaehlt.
        ScreenTimePolicy nacht = P(schlaf: false);
        // End 02:00 comes before start 22:00, so at 01:00 on 2026-11-05 Eingerichtet picks the
        // window up from the previous day. Without sleep time, the 21-07 downtime cannot block it.
        nacht.School.Schedule = [F("Nacht", 22, 0, 2, 0, "Spiele")];
        // With no category limits, Spiele is listed only through the window and shows as plain
        // "erlaubt". Lernen drops out entirely.
        nacht.School.CategoryMinutes = [];
        check("Arten: nach Mitternacht zaehlt das Fenster vom Vorabend (Nacht 22-02 -> Spiele um 01:00 erlaubt)",
            KinderArten.Lage(nacht, leer, [], L("2026-11-05 01:00"))
                is [{ Name: "Spiele", Zustand: "erlaubt" }]);

        // Lese-Funktion: Regel und Nutzung bleiben unveraendert.
        ScreenTimePolicy pU = P();
        ScreenTimeLedger bU = Buch(("minecraft.exe", "2026-11-04 16:00", "2026-11-04 16:35"));
        // Policy and ledger are serialized together into one snapshot, so a change to any
        // serialized part of either one shows up in the comparison.
        string ulVor = JsonSerializer.Serialize(new { p = pU, b = bU }, ScreenTimeJson.Options);
        // The result is discarded; only the side effects on pU and bU matter here. Lage's own
        // changes go to its deserialized copy.
        KinderArten.Lage(pU, bU, [], L("2026-11-04 15:30"));
        check("Arten: reine Lese-Funktion (Regel und Nutzung unveraendert)",
            JsonSerializer.Serialize(new { p = pU, b = bU }, ScreenTimeJson.Options) == ulVor);
    }
}
