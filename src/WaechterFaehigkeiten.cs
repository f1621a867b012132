/*
 * Reports a fixed set of capability names and the rule-format versions it can read, adding both as
 * arrays to whatever extra payload a heartbeat carries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>Welche Fähigkeiten der Wächter meldet.</summary>
public static class WaechterFaehigkeiten
{
    public static readonly IReadOnlyList<string> Liste =
    [
        "bestaetigung.teilweise", "extra-zeit", "extra-zeit-30", "faehigkeiten.v1",
        "freigabe-eigene-anfrage", "freigabe.sperrzeit-bleibt", "helferschutz",
        "immer-erlaubt", "kategorie-limit", "noch-eine-minute",
        "programm-liste", "programm-sperre", "regel.benoetigt", "regel.v1",
        "schlafenszeit", "schutzstatus.v1", "selbst-update.v1", "sperrseite",
        "tageslimit", "update.rueckfall", "update.zweitschluessel",
        "warnung-15", "warnung-5-1", "website-anfrage",
        "zeitfenster", "zeitplan-sondertag",
    ];

    /// <summary>
    /// Exact, case-sensitive match; null gives false.
    /// </summary>
    public static bool Hat(string? name) =>
        name != null && Liste.Contains(name, StringComparer.Ordinal);

    /// <summary>Formate der Regel‑Antwort, die der Aufrufer lesen kann.</summary>
    public static readonly IReadOnlyList<int> RegelFormate = [RelayRegelFormat.FormatVersion];

    /// <summary>Hängt die Fähigkeiten und Regelformate an den Zusatz des Herzschlags.</summary>
    public static object? ImHerzschlag(object? zusatz)
    {
        // Null starts an empty object; otherwise the payload is serialized so its own fields are
        // kept.
        JsonNode? node = zusatz == null
            ? new JsonObject()
            : JsonSerializer.SerializeToNode(zusatz, ScreenTimeJson.Options);
        // Payloads that serialize to an array or a scalar can't take properties, so they are
        // returned unchanged, without the capabilities.
        if (node is not JsonObject obj) return zusatz;
        // Assigning by key overwrites any same-named fields already in the payload.
        obj["faehigkeiten"] = new JsonArray(Liste.Select(n => JsonValue.Create(n)).ToArray());
        obj["regelFormate"] = new JsonArray(RegelFormate.Select(f => JsonValue.Create(f)).ToArray());
        return obj;
    }
}
