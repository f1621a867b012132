using System.Globalization;

namespace FenvaRix;

/// <summary>Ein Tag der 7-Tage-Sicht der Kind-Ansicht.</summary>
public sealed record KindPlanTag(
    string Datum,
    string Wochentag,
    string Kurz,
    bool Heute,
    string Tagestyp,
    int? LimitMinuten,
    bool Sonderplan,
    bool Zeitplan,
    IReadOnlyList<KindPlanFenster> Fenster,
    IReadOnlyList<KindPlanZeit> Schlafenszeit,
    bool Zeitumstellung,
    // Der Zeitstrahl des Tages.
    IReadOnlyList<KindPlanAbschnitt>? Leiste = null,
    // Ende des letzten anrechenbaren Abschnitts, wenn die anrechenbare Zeit das Limit übersteigt; sonst null.
    string? LimitVorEnde = null);

/// <summary>
/// Die Wochenliste der Kind-Ansicht: 7 Tage ab heute, je Tag Datum, Wochentag, Regel
/// und die gültigen Lern-Zeitfenster.
/// </summary>
public static class KinderWoche
{
    public const int Tage = 7;

    internal static readonly string[] Wochentage =
    ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];

    public static IReadOnlyList<KindPlanTag> Plan(ScreenTimePolicy p, DateTimeOffset now)
    {
        var heute = p.LocalDate(now);
        var zone = p.Zone();
        var tage = new List<KindPlanTag>(Tage);
        for (var i = 0; i < Tage; i++)
        {
            var datum = heute.AddDays(i);
            var regeln = p.RulesFor(datum);
            var fenster = p.ScheduleFor(datum);
            var leiste = Leiste(p, datum);
            // Die Fenster, wie das Kind sie erlebt: auf die Zeit außerhalb des Schlafs gekürzt.
            var wirksam = fenster
                .OrderBy(w => w.Start)
                .ThenBy(w => w.Name, StringComparer.Ordinal)
                .Select(w => Wirksam(new KindPlanFenster(
                    w.Name, Zeit(w.Start), Zeit(w.End), w.End < w.Start,
                    w.AllowedCategories.Order(StringComparer.Ordinal).ToList(),
                    w.AllowedCategories.Count > 0, ArtFuer(w.AllowedCategories)), leiste))
                .ToList();
            var schlaf = regeln.Downtime
                .OrderBy(w => w.Start)
                .Select(w => new KindPlanZeit(Zeit(w.Start), Zeit(w.End), w.CrossesMidnight))
                .ToList();
            // Comparing the offsets at this midnight and the next one flags a clock change that
            // happens anywhere during the day.
            var umstellung = zone.GetUtcOffset(datum.ToDateTime(TimeOnly.MinValue))
                != zone.GetUtcOffset(datum.AddDays(1).ToDateTime(TimeOnly.MinValue));
            var (anrechenbar, lueckenlosBis) = Anrechenbar(leiste);
            // The limit marker is set only on days that have windows and a positive budget; e.g.
            // 150 countable minutes against a 120-minute limit gives the end of the last countable
            // block.
            var limitVorEnde = fenster.Count > 0 && regeln.BudgetMinutes is > 0 and var limit && anrechenbar > limit
                ? lueckenlosBis
                : null;
            tage.Add(new KindPlanTag(
                datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Wochentage[(int)datum.DayOfWeek],
                datum.ToString("dd.MM.", CultureInfo.InvariantCulture),
                i == 0,
                p.KindOf(datum) == DayKind.Weekend ? "Wochenende" : "Schultag",
                regeln.BudgetMinutes,
                p.ScheduleOverrides.ContainsKey(datum),
                fenster.Count > 0,
                wirksam,
                schlaf,
                umstellung,
                leiste,
                limitVorEnde));
        }
        return tage;
    }

    /// <summary>Ob eine Kategorie als Lern-Kategorie zählt (Lern…, Bildung, Schule;
    /// Groß-/Kleinschreibung egal).</summary>
    public static bool IstLernArt(string kategorie) =>
        kategorie.StartsWith("Lern", StringComparison.OrdinalIgnoreCase)
        || kategorie.Equals("Bildung", StringComparison.OrdinalIgnoreCase)
        || kategorie.Equals("Schule", StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Art eines Fensters für die Kind-Oberfläche: ohne erlaubte Kategorie
    /// <c>"nein"</c>, nur Lern-Kategorien <c>"lernen"</c>, sonst <c>"frei"</c>.</summary>
    public static string ArtFuer(IReadOnlyCollection<string> erlaubt)
    {
        if (erlaubt.Count == 0)
            return "nein";
        return erlaubt.All(IstLernArt) ? "lernen" : "frei";
    }

    /// <summary>Der Zeitstrahl eines Tages: <see cref="ScreenTimeEngine.EvaluateUebersicht"/>
    /// gegen eine leere Abrechnung, je Abschnitt zwischen zwei Grenzen.</summary>
    public static IReadOnlyList<KindPlanAbschnitt> Leiste(ScreenTimePolicy p, DateOnly d)
    {
        // Grenzen: Tagesanfang/-ende plus jeder Anfang und jedes Ende von Fenster
        // (heute UND gestern — ein übernachtendes gestriges Ende schneidet den
        // Morgen) und von Schlaf. Zwischen zwei Grenzen ändert sich nichts.
        var gestern = d.AddDays(-1);
        // 0 and 1440 always bracket the day, so there is at least one segment even with no windows
        // or downtime; the set removes duplicate boundaries.
        var grenzen = new SortedSet<int> {0, 1440};
        void Dazu(TimeOnly u) => grenzen.Add(u.Hour * 60 + u.Minute);
        foreach (var w in p.ScheduleFor(d)) { Dazu(w.Start); Dazu(w.End); }
        // Only yesterday's overnight windows matter here: their start lies on the previous day,
        // but their end cuts into this morning, so it must split the timeline.
        foreach (var w in p.ScheduleFor(gestern).Where(w => w.End < w.Start)) Dazu(w.End);
        foreach (var w in p.RulesFor(d).Downtime) { Dazu(w.Start); Dazu(w.End); }
        // Same reason as for windows: a downtime that crossed midnight yesterday ends this
        // morning, so its end is a boundary today.
        foreach (var w in p.RulesFor(gestern).Downtime.Where(w => w.CrossesMidnight)) Dazu(w.End);
        var zone = p.Zone();
        var leer = new ScreenTimeLedger();
        var leiste = new List<KindPlanAbschnitt>();
        var sprung = grenzen.ToList();
        // Each segment is judged by its start minute only; this holds because nothing changes
        // between two adjacent boundaries.
        for (var i = 0; i + 1 < sprung.Count; i++)
        {
            var art = ArtUm(p, d, sprung[i], zone, leer);
            if (art is null)
                continue; // ungültige Ortszeit (Zeitumstellung) — übergangen
            var von = Text(sprung[i]);
            var bis = Text(sprung[i + 1]);
            // Merging needs both the same kind and a shared edge; a skipped invalid segment leaves
            // a gap, so the blocks on either side of it stay separate.
            if (leiste.Count > 0 && leiste[^1].Art == art && leiste[^1].Bis == von)
                leiste[^1] = leiste[^1] with {Bis = bis}; // gleiche Art, lückenlos — ein Block
            else
                leiste.Add(new KindPlanAbschnitt(von, bis, art));
        }
        return leiste;
    }

    private static string? ArtUm(
        ScreenTimePolicy p, DateOnly d, int minute, TimeZoneInfo zone, ScreenTimeLedger leer)
    {
        var local = d.ToDateTime(new TimeOnly(minute / 60, minute % 60));
        if (zone.IsInvalidTime(local))
            return null;
        // In the repeated hour after clocks go back, the larger offset picks the first occurrence,
        // e.g. +02:00 rather than +01:00.
        var vorne = zone.IsAmbiguousTime(local);
        var offset = vorne
            ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.GetUtcOffset(local);
        var um = new DateTimeOffset(local, offset);
        // An empty ledger and zero usage mean the result reflects only the schedule and downtime,
        // never a used-up budget.
        var entscheid = ScreenTimeEngine.EvaluateUebersicht(p, leer, [], um, 0);
        // Downtime is tested before Schedule, so a minute blocked for both reasons shows as sleep.
        if (entscheid is {State: UsageState.Blocked, Reason: BlockReason.Downtime})
            return "schlaf";
        if (entscheid is {State: UsageState.Blocked, Reason: BlockReason.Schedule})
            return "nein";
        // Sonst entscheiden die Fenster, die diese Minute enthalten; liegt keines
        // darüber, ist die Zeit "frei".
        var minuteVon = new TimeOnly(minute / 60, minute % 60);
        var treffendeFenster = p.ScheduleFor(d).Where(
                w => w.End < w.Start ? minuteVon >= w.Start : minuteVon >= w.Start && minuteVon < w.End)
            .Concat(p.ScheduleFor(d.AddDays(-1))
                .Where(w => w.End < w.Start && minuteVon < w.End))
            .ToList();
        if (treffendeFenster.Count == 0)
            return "frei";
        // Overlapping windows allow only the categories common to all of them; e.g. {Lernen,
        // Spiele} and {Lernen} give {Lernen}, which is "lernen". With no common category the
        // result is "nein".
        var erlaubt = treffendeFenster.Skip(1)
            .Aggregate(new HashSet<string>(treffendeFenster[0].AllowedCategories), (a, w) =>
            {
                a.IntersectWith(w.AllowedCategories);
                return a;
            });
        return ArtFuer(erlaubt);
    }

    /// <summary>Die anrechenbare Zeit: Summe der Minuten aller Abschnitte <c>lernen</c>
    /// und <c>frei</c>. Die zweite Zahl ist das Ende des letzten dieser Abschnitte.</summary>
    public static (int Anrechenbar, string? LueckenlosBis) Anrechenbar(
        IReadOnlyList<KindPlanAbschnitt> leiste)
    {
        var summe = 0;
        string? zuletzt = null;
        foreach (var a in leiste.Where(a => a.Art is "lernen" or "frei"))
        {
            // Minutes are counted from the "HH:mm" text; a block ending at 1440 is written as
            // "24:00", which parses back to 1440.
            summe += Minute(a.Bis) - Minute(a.Von);
            zuletzt = a.Bis;
        }
        return (summe, zuletzt);
    }

    /// <summary>Wie das Kind das Fenster erlebt: gekürzt auf den Teil, der nicht im
    /// Schlaf liegt. Liegt das Fenster ganz im Schlaf, entfällt es.</summary>
    private static KindPlanFenster Wirksam(
        KindPlanFenster f, IReadOnlyList<KindPlanAbschnitt> leiste)
    {
        var von = Minute(f.Von);
        // Windows running overnight or ending at "00:00" are capped at 1440, because the timeline
        // covers only this day.
        var bis = f.UeberMitternacht || f.Bis == "00:00" ? 1440 : Minute(f.Bis);
        int? wirkVon = null, wirkBis = null;
        foreach (var s in leiste.Where(s => s.Art != "schlaf"))
        {
            var a = Math.Max(von, Minute(s.Von));
            var e = Math.Min(bis, Minute(s.Bis));
            if (a >= e)
                continue;
            // The effective start is the first overlap with a non-sleep segment and the end is the
            // last one, so sleep falling between the two is not cut out.
            wirkVon ??= a;
            wirkBis = e;
        }
        if (wirkVon is null)
            return f with {Entfaellt = true};
        var wirkVonText = Text(wirkVon.Value);
        var wirkBisText = Text(wirkBis!.Value);
        return f with
        {
            WirkVon = wirkVonText,
            WirkBis = f.UeberMitternacht && wirkBis == 1440 ? f.Bis :
                wirkBisText == "24:00" && f.Bis == "00:00" ? "00:00" : wirkBisText,
        };
    }

    /// <summary>
    /// Expects exactly "HH:mm" with two-digit hours; "24:00" gives 1440.
    /// </summary>
    private static int Minute(string hhmm) =>
        int.Parse(hhmm[..2], CultureInfo.InvariantCulture) * 60
        + int.Parse(hhmm[3..], CultureInfo.InvariantCulture);

    private static string Text(int minute) =>
        (minute / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
        + (minute % 60).ToString("00", CultureInfo.InvariantCulture);

    private static string Zeit(TimeOnly t) => t.ToString("HH:mm", CultureInfo.InvariantCulture);
}
