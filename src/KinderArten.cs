using System.Text.Json;

namespace FenvaRix;

// Ein Kind sieht je Art dasselbe, was jedes Programm dieser Art haette: ein Programm zu der Art
// einrichten und dieselbe Rechnung wie bei der Durchsetzung laufen lassen (Zuordnung, Restzeit,
// Schule, Limit). Erlaubnisse, Pausen und Sonderfreigaben der Eltern wirken somit wie auf den
// Programmen. KindArt liefert nur den Fakt, die Anzeigeschicht entscheidet ueber die Darstellung.
public sealed record KindArt(string Name, string Zustand, long? RestSekunden = null, WiederFrei? WiederFrei = null);

// Reine Lese-Funktion: Regel und Nutzung bleiben unveraendert.
public static class KinderArten
{
    public const string Erlaubt = "erlaubt";
    public const string ErlaubtLimit = "erlaubt-limit";
    public const string Aufgebraucht = "aufgebraucht";
    public const string NichtErlaubt = "nicht-erlaubt";
    public const string Gesperrt = "gesperrt";

    // Das gedachte Programm, das eine Art in der Rechnung vertritt.
    internal const string Probe = "familyguard-art-probe.exe";

    // Die Arten, fuer die es an diesem Tag eine Regel gibt: Art-Limits, Zeitplanfenster des Tages
    // und Fenster vom Vorabend, die ueber Mitternacht reichen (hoechstens 32, sortiert).
    public static IReadOnlyList<string> Eingerichtet(ScreenTimePolicy p, DateOnly tag)
    {
        // Starts from the art limits of the day; ordinal sorting keeps the order independent of
        // culture, so the test can compare "Lernen,Spiele" exactly.
        SortedSet<string> arten = new(p.RulesFor(tag).CategoryMinutes.Keys, StringComparer.Ordinal);
        foreach (ScheduleWindow fenster in p.ScheduleFor(tag))
            arten.UnionWith(fenster.AllowedCategories);
        // A window whose end lies before its start runs past midnight, so its categories still
        // apply on the following morning.
        foreach (ScheduleWindow vorabend in p.ScheduleFor(tag.AddDays(-1)).Where(w => w.End < w.Start))
            arten.UnionWith(vorabend.AllowedCategories);
        // Blank names are dropped before the cap, so up to 32 real categories survive.
        return arten.Where(a => !string.IsNullOrWhiteSpace(a)).Take(32).ToList();
    }

    // Je eingerichteter Art der Zustand jetzt. Sperrt schon die Tagesuebersicht (Grant, Schlaf,
    // Zeitplan, Tageslimit), ist jede Art gesperrt; sonst wird ein Probeprogramm der Art auf einer
    // Kopie der Regel ausgewertet.
    public static IReadOnlyList<KindArt> Lage(ScreenTimePolicy p, ScreenTimeLedger ledger,
        IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now, long andereSekunden = 0)
    {
        DateOnly tag = p.LocalDate(now);
        IReadOnlyList<string> arten = Eingerichtet(p, tag);
        // With no rule for the day the child sees no rows at all, not an empty "allowed" list.
        if (arten.Count == 0) return [];

        UsageDecision gesamt = ScreenTimeEngine.EvaluateUebersicht(p, ledger, grants, now, andereSekunden);
        // A JSON round trip gives a separate copy, so changing the categories and the
        // always-allowed set never touches the caller's policy.
        ScreenTimePolicy probe = JsonSerializer.Deserialize<ScreenTimePolicy>(
            JsonSerializer.Serialize(p, ScreenTimeJson.Options), ScreenTimeJson.Options)!;
        // Clears the always-allowed set so the probe program cannot be let through by that list
        // instead of by its category.
        probe.AlwaysAllowed = new HashSet<string>();
        Dictionary<string, int> limits = p.RulesFor(tag).CategoryMinutes;

        List<KindArt> lage = new(arten.Count);
        foreach (string art in arten)
        {
            // When the day overview already blocks, every row is "gesperrt" and no per-category
            // reason is shown.
            if (gesamt.State == UsageState.Blocked)
            {
                lage.Add(new KindArt(art, Gesperrt));
                continue;
            }

            // Each pass maps only the probe program to the current category, so earlier categories
            // do not carry over.
            probe.AppCategories = new Dictionary<string, string> { [Probe] = art };
            UsageDecision d = ScreenTimeEngine.Evaluate(probe, ledger, grants, now, Probe, false, andereSekunden);
            if (d.State == UsageState.Blocked)
            {
                lage.Add(d.Reason switch
                {
                    BlockReason.Category => new KindArt(art, Aufgebraucht),
                    BlockReason.Schedule => new KindArt(art, NichtErlaubt, null,
                        ZeitAusblick.WiederFreiFuer(probe, ledger, grants, now, Probe, andereSekunden)),
                    _ => new KindArt(art, Gesperrt),
                });
            }
            else
            {
                // Allowed without its own category limit (for example only the daily budget) shows
                // as plain "erlaubt", so the remaining time belongs to the category limit alone.
                lage.Add(d.State == UsageState.Allowed && limits.ContainsKey(art)
                    ? new KindArt(art, ErlaubtLimit, d.RemainingSeconds)
                    : new KindArt(art, Erlaubt));
            }
        }
        return lage;
    }
}
