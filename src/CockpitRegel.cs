/*
 * Edits and displays a screen-time policy that lives as JSON on a relay. The public edit methods
 * Regel, Zeitplan and AppKategorie each hand Bearbeiten a RegelOps change and the JSON paths that
 * change may touch. Bearbeiten unpacks the payload into a ScreenTimePolicy, or starts from Vorlage
 * when there is none, then applies and validates the change. It writes back only those paths plus
 * the version, into a copy of the original JSON under its "policy" object. Holen, Feld and Setzen
 * walk that JSON, matching keys without regard to case. Heute and Ansicht only read a policy and
 * build display data.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Das Eltern-Cockpit. Statt auf laufende Daten hört es auf das, was
/// selbst in der Richtlinie steht.
/// </summary>
public static partial class CockpitRegel
{
    /// <summary>
    /// Loaded once, when the class is first used; Vorlage takes its default app-to-category
    /// mappings from it.
    /// </summary>
    private static readonly AppCategoryCatalog Kategorien = AppCategoryCatalog.LoadDefault();

    /// <summary>
    /// On success Payload and NeueVersion are set and Fehler is null; on failure Payload is null,
    /// NeueVersion is 0 and Fehler holds the message, as built by Fehler below.
    /// </summary>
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

    /// <summary>
    /// Starting policy when the relay has no rule yet. The downtime windows run past midnight
    /// (21:00 to 07:00, 22:30 to 08:00). Version 1 is overwritten in Bearbeiten with 0 + 1, which
    /// is also 1.
    /// </summary>
    public static ScreenTimePolicy Vorlage()
    {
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
        vorlage.AppCategories = Kategorien.CreateMappings();
        return vorlage;
    }

    private static Ergebnis Fehler(string f) => new(null, 0, f);

    // ------------------------------------------------------------------
    // Regeländerung
    // ------------------------------------------------------------------

    public static Ergebnis Regel(
        JsonElement? payload, long version, RegelAenderung r)
    {
        // Only the two German day names map to JSON property names; anything else, "heute"
        // included, is rejected before the payload is unpacked.
        string? tag = r.Tag switch
        {
            "schule" => "school",
            "wochenende" => "weekend",
            _ => null,
        };
        // The three paths are exactly the fields RegelOps.Regel changes, so the day's schedule in
        // the stored JSON is left as it was.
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
        // The date passed to the change comes from the unpacked policy's own time zone. For
        // "heute" the whole scheduleOverrides object is copied back, so removing today's entry to
        // restore the weekly plan also reaches the JSON.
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
        // The whole map is replaced, so a removed mapping disappears from the JSON too.
        return Bearbeiten(
            payload, version, p => RegelOps.AppKategorie(p, r),
            _ => new[]
            {
                new[] { "appCategories" },
            });
    }

    /// <summary>
    /// Applies one change to the relay payload: unpack a copy (or start from the template when the
    /// relay has no rule yet), change and validate it, then copy only the changed paths into a clone
    /// of the original JSON, so unknown fields stay exactly as they were. The input is never
    /// changed; the new policy version is the relay version + 1.
    /// </summary>
    private static Ergebnis Bearbeiten(
        JsonElement? payload, long version,
        Func<ScreenTimePolicy, string?> aenderung,
        Func<ScreenTimePolicy, string[][]> pfade)
    {
        JsonObject basis;
        ScreenTimePolicy p;
        if (payload is null)
        {
            // A missing payload is only accepted while the relay reports version 0.
            if (version != 0) return Fehler("Regel des Geräts fehlt, obwohl das Relay eine Version meldet.");
            p = Vorlage();
            // The template is packed into the relay shape so the same "policy" lookup and path
            // copying below apply to it.
            basis = JsonSerializer.SerializeToNode(RelayRegelFormat.Verpacken(p), ScreenTimeJson.Options)!.AsObject();
        }
        else
        {
            // Parsing the raw text gives an independent JsonObject, so later writes never reach
            // the caller's JsonElement.
            if (payload.Value.ValueKind != JsonValueKind.Object
                || JsonNode.Parse(payload.Value.GetRawText()) is not JsonObject kopie)
                return Fehler("Regel des Geräts ist kein Objekt.");
            var entpackt = RelayRegelFormat.Entpacken(payload.Value, version, out var fehler);
            if (entpackt is null) return Fehler(fehler ?? "Regel des Geräts nicht lesbar.");
            p = entpackt;
            basis = kopie;
        }
        // The change returns an error text or null; on error the partly changed p is simply
        // dropped.
        if (aenderung(p) is { } f) return Fehler(f);
        // Set before validation so the checked policy carries its final version; relay version 4
        // gives policy version 5 and NeueVersion 5.
        p.Version = (int)(version + 1);
        if (!p.Validate(out var ungueltig)) return Fehler(ungueltig);
        var neu = JsonSerializer.SerializeToNode(p, ScreenTimeJson.Options)!.AsObject();
        // Feld matches "policy" ignoring case; a missing or non-object policy stops here without a
        // result.
        if (Feld(basis, "policy").Value is not JsonObject policy) return Fehler("Regel des Geräts ohne policy.");
        foreach (var pfad in pfade(p))
            Setzen(policy, pfad, Holen(neu, pfad)?.DeepClone());
        Setzen(policy, ["version"], p.Version);
        return new Ergebnis(basis, version + 1, null);
    }

    /// <summary>
    /// Today's state for the device card: the local date in the rule's zone (Madrid without a
    /// rule), today's reported use from the device status {verLoc, dia, usadoSeg} only when it is
    /// for that date, the day's limit and whether downtime or the schedule blocks right now.
    /// </summary>
    public static HeuteStand Heute(ScreenTimePolicy? p, JsonElement? status, DateTimeOffset jetzt)
    {
        // Without a policy the date is taken in Madrid time.
        var zone = p?.Zone() ?? TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
        var datum = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(jetzt, zone).DateTime);
        var text = datum.ToString("yyyy-MM-dd");
        // Use counts only when the status "dia" equals today's date text; seconds are floored, so
        // 359 becomes 5 minutes. Negative, non-integer or mismatched values give null.
        int? genutzt = status is { ValueKind: JsonValueKind.Object } s
            && s.TryGetProperty("dia", out var dia) && dia.ValueKind == JsonValueKind.String && dia.GetString() == text
            && s.TryGetProperty("usadoSeg", out var sek) && sek.ValueKind == JsonValueKind.Number
            && sek.TryGetInt64(out var sekunden) && sekunden >= 0
            ? (int)(sekunden / 60) : null;
        // Without a policy Saturday and Sunday count as weekend; otherwise the policy's KindOf
        // decides.
        var tag = p is null
            ? (datum.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? DayKind.Weekend : DayKind.School)
            : p.KindOf(datum);
        string? gesperrt = null;
        // Evaluated with a fresh ledger and an empty list; only a Downtime or Schedule block is
        // reported, and any other blocked reason leaves the value null.
        if (p is not null
            && ScreenTimeEngine.EvaluateUebersicht(p, new ScreenTimeLedger(), [], jetzt) is { State: UsageState.Blocked } d
            && d.Reason is BlockReason.Downtime or BlockReason.Schedule)
            gesperrt = d.Reason.ToString();
        return new HeuteStand(text, tag == DayKind.Weekend ? "Wochenende" : "Schultag", genutzt,
            p?.RulesFor(datum).BudgetMinutes, p is not null, gesperrt);
    }

    /// <summary>
    /// Any step that is not an object, or a missing key, yields null.
    /// </summary>
    private static JsonNode? Holen(JsonObject o, string[] pfad)
    {
        JsonNode? aktuell = o;
        foreach (var name in pfad)
            aktuell = aktuell is JsonObject j ? Feld(j, name).Value : null;
        return aktuell;
    }

    /// <summary>
    /// Returns the first key equal ignoring case, or the default pair whose Key is null when none
    /// matches.
    /// </summary>
    private static KeyValuePair<string, JsonNode?> Feld(
        JsonObject o, string name)
        => o.FirstOrDefault(x => string.Equals(x.Key, name,
            StringComparison.OrdinalIgnoreCase));

    private static void Setzen(
        JsonObject o, string[] pfad, JsonNode? wert)
    {
        // Intermediate steps are created as needed; a non-object value in the way is removed and
        // replaced by an empty object.
        for (int i = 0; i < pfad.Length - 1; i++)
        {
            var feld = Feld(o, pfad[i]);
            if (feld.Value is JsonObject j) { o = j; continue; }
            if (feld.Key != null) o.Remove(feld.Key);
            var neu = new JsonObject();
            o[pfad[i]] = neu;
            o = neu;
        }
        // Drops every case variant of the last key so "BudgetMinutes" and "budgetMinutes" cannot
        // coexist; ToList takes the keys first because removing while enumerating the object would
        // fail.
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
        // "Today" is the local date in the policy's own time zone.
        var heute = p.LocalDate(jetzt);
        // Only the first downtime window is shown as auszeitVon and auszeitBis, the rest as a
        // count: three windows give weitereAuszeiten 2, none give nulls and 0. This mirrors
        // RegelOps.Regel, which edits only the first window.
        return new
        {
            tag = p.KindOf(heute) == DayKind.Weekend
                ? "Wochenende"
                : "Schultag",
            zeitzone = p.TimeZoneId,
            regeln = new[]
                {
                    ("schule", p.School),
                    ("wochenende", p.Weekend),
                }.Select(x => new
                {
                    tag = x.Item1,
                    budget = x.Item2.BudgetMinutes,
                    spiele = x.Item2.CategoryMinutes.TryGetValue("Spiele", out var m)
                        ? m : (int?)null,
                    kategorien = new Dictionary<string, int>(x.Item2.CategoryMinutes),
                    auszeitVon = x.Item2.Downtime.FirstOrDefault()?.Start.ToString("HH:mm"),
                    auszeitBis = x.Item2.Downtime.FirstOrDefault()?.End.ToString("HH:mm"),
                    weitereAuszeiten = Math.Max(0, x.Item2.Downtime.Count - 1),
                })
                .ToList(),
            zeitplaene = new[] { "schule", "wochenende", "heute" }.Select(tag => new
            {
                tag,
                datum = tag == "heute" ? heute.ToString("yyyy-MM-dd") : null,
                sonderplan = tag == "heute" && p.ScheduleOverrides.ContainsKey(heute),
                fenster = tag == "schule" ? p.School.Schedule
                    : tag == "wochenende" ? p.Weekend.Schedule
                    : p.ScheduleFor(heute),
            }).ToList(),
            appKategorien = new Dictionary<string, string>(p.AppCategories),
            immerErlaubt = p.AlwaysAllowed.Order().ToList(),
        };
    }
}
