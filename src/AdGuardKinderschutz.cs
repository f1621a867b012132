/*
 * Turns the parental-control part of AdGuard settings JSON into a display state, and changes one
 * of three on/off switches for the whole server. Lesen fetches settings through the api and
 * converts them with Stand. Aendern first validates the request. It then gives the write core a
 * callback that receives the current settings and returns the full new settings plus a one-field
 * patch. The optional target store is updated only after the core returns. The pause schedule is
 * display-only, and an unreadable schedule is flagged rather than failing the read.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
namespace FenvaRix;

// Kein anderes Gerät, keine Gerätenamen: jede Änderung gilt serverweit
// für beide Kinder.
public sealed record SchalterErgebnis(bool Verifiziert, bool Geaendert,
    string Nachricht, KinderschutzStand Stand);

public sealed class AdGuardKinderschutz
{
    DienstSperrenApi api;
    AdGuardSchreibkern kern;
    string serverName;
    AdGuardSoll? soll;
    public AdGuardKinderschutz(DienstSperrenApi api, AdGuardSchreibkern kern,
        string serverName, AdGuardSoll? soll = null)
    { this.api = api; this.kern = kern; this.serverName = serverName; this.soll = soll; }

    public async Task<KinderschutzStand> Lesen(CancellationToken ct = default)
    {
        return Stand(await api.Einstellungen(ct), serverName);
    }

    /// <summary>
    /// Reihe fixes the order in which switches appear and is the only allow-list: Felder is derived
    /// from it, so a new tuple becomes both displayed and switchable.
    /// </summary>
    static readonly (string Feld, string Titel)[] Reihe = new[]
    {
        ("block_adult_websites_enabled", "Erwachsenenfilter"),
        ("engines_safe_search_enabled", "SafeSearch (Suchmaschinen)"),
        ("youtube_safe_search_enabled", "YouTube eingeschränkt")
    };
    public static readonly IReadOnlyDictionary<string, string> Felder =
        Reihe.ToDictionary(x => x.Feld, x => x.Titel, StringComparer.Ordinal);

    const string Zeitplanhinweis = "Nur Anzeige: Laut AdGuard-KB ist die Kindersicherung " +
        "in diesen Zeiten pausiert (Einschränkungen aufgehoben) – das sind keine Sperrzeiten. " +
        "Die Bildschirmzeit steuert der Wächter, nicht AdGuard. Gilt für beide Kinder.";

    /// <summary>
    /// Throws InvalidDataException if parental_control_settings is missing, or if enabled or any
    /// switch field is not a boolean. Categories are always marked unavailable, and the warning is
    /// appended only when enabled is false.
    /// </summary>
    internal static KinderschutzStand Stand(JsonNode settings, string serverName)
    {
        var pc = settings["parental_control_settings"] as JsonObject
            ?? throw new InvalidDataException("parental_control_settings fehlt");
        var an = BooleanGelesen(pc, "enabled");
        var schalter = Reihe.Select(x =>
            new SchutzSchalter(x.Feld, x.Titel, BooleanGelesen(pc, x.Feld))).ToList();
        return new KinderschutzStand(
            serverName,
            DienstSperren.Revision(settings),
            an,
            schalter,
            Zeitplan(pc),
            new KategorienInfo(false, "Kategorien kann die AdGuard-API nur " +
                "schreiben, aber nicht zurücklesen. Ohne Zurücklesen gibt es " +
                "keine bestätigte Änderung – deshalb hier nicht verfügbar."),
            "beide-kinder",
            true,
            "Diese Schalter gelten für beide Kinder (gemeinsamer Kinderserver). " +
                "Jede Änderung braucht eine ausdrückliche Bestätigung." +
                (an ? "" : " Achtung: Die Kindersicherung ist am Server ausgeschaltet " +
                         "– die Schalter wirken erst, wenn sie eingeschaltet ist."));
    }

    /// <summary>
    /// A missing screen_time_schedule counts as readable with no days. Structural problems, such as
    /// a missing daily_schedule, a non-array, or an out-of-range time, are caught and turn the
    /// whole schedule into "not readable".
    /// </summary>
    static ZeitplanAnzeige Zeitplan(JsonObject pc)
    {
        try
        {
            if (pc["screen_time_schedule"] == null)
                return new ZeitplanAnzeige(true, new List<ZeitplanTag>(),
                    "Kein Pausenzeitplan eingerichtet. " + Zeitplanhinweis);
            var tage = new List<ZeitplanTag>();
            foreach (var t in pc["screen_time_schedule"]!["daily_schedule"]!.AsArray())
            {
                // A missing or non-boolean enabled becomes null instead of throwing, so one odd
                // day does not discard the schedule.
                var an = t!["enabled"] is JsonValue av && av.TryGetValue<bool>(out var b) ? (bool?)b : null;
                var zeiten = (t["periods"]?.AsArray() ?? new JsonArray())
                    .Select(p => Uhr(p!["start"]) + "–" + Uhr(p["end"])).ToList();
                tage.Add(new ZeitplanTag((string?)t!["day_of_week"], an, zeiten));
            }
            var hinweis = tage.Count == 0
                ? "Kein Pausenzeitplan eingerichtet. "
                : "";
            // Only an explicit false triggers this hint; null does not.
            if (tage.Any(x => x.Aktiv == false))
                hinweis += "Bei deaktivierten Tagen zeigt die API gespeicherte Zeiten nicht an. ";
            return new ZeitplanAnzeige(true, tage, hinweis + Zeitplanhinweis);
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException
                                    or InvalidCastException or FormatException)
        {
            return new ZeitplanAnzeige(false, new List<ZeitplanTag>(),
                "Der Zeitplan ist nicht lesbar. " + Zeitplanhinweis);
        }
    }

    static string Uhr(JsonNode? n)
    {
        var h = (int)n!["hours"]!; var m = (int)n["minutes"]!;
        // For example, hours 7 and minutes 5 give "07:05", while hours 24 throws FormatException,
        // which Zeitplan catches.
        if (h is < 0 or > 23 || m is < 0 or > 59) throw new FormatException();
        return $"{h:00}:{m:00}";
    }

    /// <summary>
    /// The checks run in order (confirmation, allowed field, target value), and each fails with a
    /// 400 before anything is read or written.
    /// </summary>
    public async Task<SchalterErgebnis> Aendern(SchalterAenderung a, string akteur, CancellationToken ct)
    {
        if (a is null || a.Bestaetigung != true)
            throw new DienstFehler(400, "Bitte die Änderung ausdrücklich bestätigen " +
                "– sie gilt für beide Kinder.");
        if (a.Feld == null || !Felder.TryGetValue(a.Feld, out var titel))
            throw new DienstFehler(400, "Schaltbar sind nur Erwachsenenfilter, " +
                "SafeSearch und YouTube eingeschränkt.");
        if (a.Wert == null) throw new DienstFehler(400, "Zielzustand (an/aus) erforderlich.");
        var wert = a.Wert.Value;
        var feld = a.Feld;
        var (geaendert, settings) = await kern.Ausfuehren(a.Revision,
            new AdGuardAudit(akteur, "schalter", titel + " " + (wert ? "an" : "aus") +
                " (beide Kinder)"),
            before =>
            {
                // The current value is recomputed from the settings the core passes in, not from
                // an earlier read. If it already matches, the callback returns the settings
                // unchanged and no patch.
                var jetzt = Stand(before, serverName).Schalter.Single(x => x.Feld == feld).Ist;
                if (jetzt == wert)
                    return (before, null);
                // DeepClone keeps before untouched. nachher is the full expected state, while teil
                // carries only one field, for example
                // {"parental_control_settings":{"youtube_safe_search_enabled":true}}.
                var nachher = before.DeepClone();
                nachher["parental_control_settings"]![feld] = wert;
                var teil = new JsonObject
                {
                    ["parental_control_settings"] = new JsonObject { [feld] = wert }
                };
                return (nachher, teil);
            }, ct);
        // Runs whether or not anything changed, so the target records the requested value either
        // way.
        soll?.SchalterSetzen(feld, wert);
        return new SchalterErgebnis(true, geaendert,
            geaendert
                ? titel + " " + (wert ? "eingeschaltet" : "ausgeschaltet") + " – gilt für beide Kinder. Vollständig zurückgelesen."
                : titel + " war bereits " + (wert ? "an" : "aus") + " – gilt für beide Kinder; Zustand erneut geprüft.",
            Stand(settings, serverName));
    }

    /// <summary>
    /// A missing key or a non-boolean value throws rather than defaulting to false.
    /// </summary>
    internal static bool BooleanGelesen(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<bool>(out var b)
            ? b : throw new InvalidDataException(k + " ist kein Boolean");
}
