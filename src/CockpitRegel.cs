using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Das Eltern-Cockpit. Statt auf laufende Daten hört es auf das, was
/// selbst in der Richtlinie steht.
/// </summary>
public static partial class CockpitRegel
{
    private static readonly AppCategoryCatalog Kategorien = AppCategoryCatalog.LoadDefault();

    public sealed record Ergebnis(
        JsonObject? Payload,
        long NeueVersion,
        string? Fehler);

    /// <summary>
    /// Heutiger Verbrauch und aktuelle Fensterlage.
    /// </summary>
    public sealed record HeuteStand(
        string Datum,
        string Tag,
        int? GenutztMinuten,
        int? LimitMinuten,
        bool RegelBekannt,
        string? JetztGesperrt = null);

    public static ScreenTimePolicy Vorlage()
    {
        // Default rules: school days 120 minutes with 60 for games and downtime 21:00–07:00;
        // weekends 180 minutes with 90 for games and downtime 22:30–08:00. Both downtime windows
        // cross midnight.
        var vorlage = new ScreenTimePolicy
        {
            Version = 1,
            TimeZoneId = "Europe/Madrid",
            School = new DayRules
            {
                BudgetMinutes = 120,
                Downtime = new List<TimeWindow>
                {
                    new(new TimeOnly(21, 0), new TimeOnly(7, 0)),
                },
                CategoryMinutes = new Dictionary<string, int> { ["Spiele"] = 60 },
            },
        };
        vorlage.Weekend = new DayRules
        {
            BudgetMinutes = 180,
            Downtime = new List<TimeWindow>
            {
                new(new TimeOnly(22, 30), new TimeOnly(8, 0)),
            },
            CategoryMinutes = new Dictionary<string, int> { ["Spiele"] = 90 },
        };
        vorlage.AlwaysAllowed = new HashSet<string>
        {
            "calc.exe",
            "notepad.exe",
        };
        // The app-to-category mappings come from the default catalog, which is loaded once per
        // process.
        vorlage.AppCategories = Kategorien.CreateMappings();
        return vorlage;
    }

    /// <summary>
    /// A failed result holds no payload and version 0.
    /// </summary>
    private static Ergebnis Fehler(string f) => new(null, 0, f);

    // ------------------------------------------------------------------
    // Regeländerung
    // ------------------------------------------------------------------

    public static Ergebnis Regel(
        JsonElement? payload, long version, RegelAenderung r)
    {
        // Maps the German day key used in requests to the English JSON field name used by the
        // policy.
        string? tag = r.Tag switch
        {
            "schule" => "school",
            "wochenende" => "weekend",
            _ => null,
        };
        if (tag != null)
            return Bearbeiten(
                payload, version, p => RegelOps.Regel(p, r),
                _ => new[]
                {
                    new[] { tag, "budgetMinutes" },
                    new[] { tag, "downtime" },
                    new[] { tag, "categoryMinutes" },
                });
        return Fehler("Unbekannter Tag");
    }

    // ------------------------------------------------------------------
    // Zeitplan
    // ------------------------------------------------------------------

    public static Ergebnis Zeitplan(
        JsonElement? payload, long version, ZeitplanAenderung r,
        DateTimeOffset jetzt)
    {
        return Bearbeiten(
            payload, version,
            p => RegelOps.Zeitplan(p, r, p.LocalDate(jetzt)),
            _ => r.Tag switch
            {
                "schule" => new[] { new[] { "school", "schedule" } },
                "wochenende" => new[] { new[] { "weekend", "schedule" } },
                _ => new[] { new[] { "scheduleOverrides" } },
            });
    }

    // ------------------------------------------------------------------
    // App-Zuordnung
    // ------------------------------------------------------------------

    public static Ergebnis AppKategorie(
        JsonElement? payload, long version, AppKategorieAenderung r)
    {
        return Bearbeiten(
            payload, version, p => RegelOps.AppKategorie(p, r),
            _ => new[]
            {
                new[] { "appCategories" },
            });
    }

    private static JsonNode? Holen(JsonObject o, string[] pfad)
    {
        JsonNode? aktuell = o;
        foreach (var name in pfad)
            aktuell = aktuell is JsonObject j ? Feld(j, name).Value : null;
        return aktuell;
    }

    private static KeyValuePair<string, JsonNode?> Feld(
        JsonObject o, string name)
        => o.FirstOrDefault(x => string.Equals(x.Key, name,
            StringComparison.OrdinalIgnoreCase));

    private static void Setzen(
        JsonObject o, string[] pfad, JsonNode? wert)
    {
        for (int i = 0; i < pfad.Length - 1; i++)
        {
            var feld = Feld(o, pfad[i]);
            // An intermediate node that is not an object is removed and replaced by an empty
            // object, so the path can always be written.
            if (feld.Value is JsonObject j) { o = j; continue; }
            if (feld.Key != null) o.Remove(feld.Key);
            var neu = new JsonObject();
            o[pfad[i]] = neu;
            o = neu;
        }
        // Every key that differs only in case is removed first, so the payload never holds two
        // spellings of the same field.
        foreach (var alt in o.Where(x => string.Equals(x.Key, pfad[^1],
            StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).ToList())
            o.Remove(alt);
        o[pfad[^1]] = wert;
    }

    /// <summary>
    /// Die Darstellung aus dem Leitfeature: Profil, je Tag Budget und
    /// Zeitfenster, Kategorienminuten, gelistete und für heute aktive
    /// Plandaten.
    /// </summary>
    public static object Ansicht(
        ScreenTimePolicy p, DateTimeOffset jetzt)
    {
        var heute = p.LocalDate(jetzt);
        return new
        {
            profilTitel = p.KindOf(heute) == DayKind.Weekend
                ? "Wochenende"
                : "Schultag",
            zeitzone = p.TimeZoneId,
            tage = new[]
                {
                    ("schule", p.School),
                    ("wochenende", p.Weekend),
                }.Select(x => new
                {
                    schluessel = x.Item1,
                    budget = x.Item2.BudgetMinutes,
                    spiele = x.Item2.CategoryMinutes.TryGetValue("Spiele", out var m)
                        ? m : (int?)null,
                    kategorien = new Dictionary<string, int>(x.Item2.CategoryMinutes),
                    von = x.Item2.Downtime.FirstOrDefault()?.Start.ToString("HH:mm"),
                    bis = x.Item2.Downtime.FirstOrDefault()?.End.ToString("HH:mm"),
                    verschiebungen = Math.Max(0, x.Item2.Downtime.Count - 1),
                })
                .ToList(),
            zeitplaene = new[] { "schule", "wochenende", "heute" }.Select(tag => new
            {
                tag,
                datum = tag == "heute" ? heute.ToString("yyyy-MM-dd") : null,
                aktivheute = tag == "heute" && p.ScheduleOverrides.ContainsKey(heute),
                fenster = tag == "schule" ? p.School.Schedule
                    : tag == "wochenende" ? p.Weekend.Schedule
                    : p.ScheduleFor(heute),
            }).ToList(),
            apps = new Dictionary<string, string>(p.AppCategories),
            eigeneErlaubt = p.AlwaysAllowed.Order().ToList(),
        };
    }
}
