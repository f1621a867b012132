/*
 * Reads a child's website request and a parent's decision from JSON payloads, then checks that the
 * decision matches the request and the outcome the relay reported. Text and Zeit read every field.
 * A missing key or JSON null gives null, and a wrong type, an overlong string or one with control
 * characters fails the read. AnfrageLesen and EntscheidungLesen return null on any mismatch, and
 * EntscheidungLesen also puts a German reason in fehler. Pruefen takes the two records those
 * readers produce, so both readers must succeed before it can run.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Website-Anfrage, Entscheidung und Browser-Freigabe. Domains werden
/// ausschliesslich mit <see cref="BrowseDomain"/> normalisiert und verglichen — dieser
/// Typ normalisiert selbst nichts, er weist nur nicht kanonische Eingaben ab.
/// </summary>
public static class WebsiteVertrag
{
    public const string Typ = "website";
    public const string Format = "visinvision.website.decision";
    public const int FormatVersion = 1;

    /// <summary>
    /// Dauer values are matched exactly and case-sensitively, so "Dauerhaft" counts as an unknown
    /// duration.
    /// </summary>
    public const string Dauerhaft = "dauerhaft";
    public const string EinTag = "1tag";
    public const int MaxVon = 200;

    /// <summary>Optionaler String; null, wenn der Schlüssel fehlt. Steuerzeichen → ablehnen.</summary>
    private static bool Text(JsonElement p, string name, int max, out string? wert)
    {
        wert = null;
        foreach (var f in p.EnumerateObject())
        {
            // Keys match without regard to case, and the first matching key decides, so a later
            // duplicate key is never looked at.
            if (!string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            if (f.Value.ValueKind == JsonValueKind.Null) return true;
            if (f.Value.ValueKind != JsonValueKind.String) return false;
            var s = f.Value.GetString()!;
            // Length is counted in UTF-16 chars, and char.IsControl also rejects tabs and line
            // breaks.
            if (s.Length > max || s.Any(char.IsControl)) return false;
            wert = s;
            return true;
        }
        // A missing key is not an error here; callers that need the field check for null
        // themselves.
        return true;
    }

    private static bool Zeit(JsonElement p, string name, out DateTimeOffset? wert)
    {
        wert = null;
        if (!Text(p, name, 64, out var s)) return false;
        if (s == null) return true;
        // Any format that DateTimeOffset.TryParse accepts under the invariant culture is allowed,
        // not just one fixed layout.
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var z))
            return false;
        wert = z;
        return true;
    }

    /// <summary>Domain ist genau dann gültig, wenn sie ohne Änderung normalisiert.</summary>
    private static bool Kanonisch(string? d)
        => d != null && BrowseDomain.TryNormalize(d, out var kan, out _) && kan == d;

    /// <summary>Freigabe-IDs sind 32 kleingeschriebene Hex-Zeichen; andere Schreibweisen werden abgewiesen.</summary>
    public static bool IstFreigabeId(string? id)
        => id != null && id.Length == 32
           && Guid.TryParseExact(id, "N", out var g)
           && g.ToString("N") == id;

    /// <summary>Liest die Nutzlast einer Anfrage; <c>null</c> bei allem, was nicht exakt passt.</summary>
    public static WebsiteAnfrageInhalt? AnfrageLesen(JsonElement? payload)
    {
        // A missing payload or any JSON value other than an object gives null before any field is
        // read.
        if (payload is not { ValueKind: JsonValueKind.Object } p) return null;
        if (!Text(p, "localId", 64, out var localId) ||
            !Text(p, "kindId", 64, out var kindId) ||
            !Text(p, "domain", 253, out var domain) ||
            !Text(p, "note", 500, out var note) ||
            !Zeit(p, "createdAt", out var anlage))
            return null;
        // Whitespace-only IDs are rejected, and a whitespace-only note becomes null in the record.
        if (string.IsNullOrWhiteSpace(localId) || string.IsNullOrWhiteSpace(kindId)
            || !Kanonisch(domain) || anlage == null)
            return null;
        return new WebsiteAnfrageInhalt(localId!, kindId!, domain!,
            string.IsNullOrWhiteSpace(note) ? null : note, anlage.Value);
    }

    /// <summary>
    /// Liest und prüft die festgelegte Entscheidungsnutzlast. Feldcontract
    /// <c>visinvision.website.decision</c>, FormatVersion 1.
    /// </summary>
    public static WebsiteEntscheidungInhalt? EntscheidungLesen(JsonElement? payload, out string? fehler)
    {
        // This is the reason for any failure that no later branch overwrites, such as a bad field
        // type or a missing ID.
        fehler = "Entscheidung unlesbar";
        if (payload is not { ValueKind: JsonValueKind.Object } p) return null;
        if (!Text(p, "format", 64, out var format) || format != Format)
        { fehler = "Unbekanntes Entscheidungsformat"; return null; }
        // formatVersion must be a JSON number that fits in Int32, so the string "1" is rejected.
        if (!p.TryGetProperty("formatVersion", out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var fv) || fv != FormatVersion)
        { fehler = "Nicht unterstützte Formatversion"; return null; }

        if (!Text(p, "anfrageId", 64, out var anfrageId) ||
            !Text(p, "kindId", 64, out var kindId) ||
            !Text(p, "domain", 253, out var domain) ||
            !Text(p, "status", 16, out var statusT) ||
            !Text(p, "dauer", 16, out var dauer) ||
            !Zeit(p, "bis", out var ablauf) ||
            !Zeit(p, "entschiedenAm", out var zeit) ||
            !Text(p, "von", MaxVon, out var von) ||
            !Text(p, "freigabeId", 64, out var freigabeId) ||
            !Text(p, "umsetzung", 32, out var umsetzung))
            return null;

        if (string.IsNullOrWhiteSpace(anfrageId) || string.IsNullOrWhiteSpace(kindId)
            || zeit == null || string.IsNullOrWhiteSpace(von))
            return null;

        // Status is compared case-sensitively, unlike the keys. A denial needs no domain and
        // stores an empty string in its place.
        if (statusT == "Denied")
        {
            if (dauer != null || ablauf != null || freigabeId != null || umsetzung != null)
            { fehler = "Ablehnung mit Freigabedaten"; return null; }
            fehler = null;
            return new WebsiteEntscheidungInhalt(anfrageId!, kindId!, domain ?? "", RequestStatus.Denied,
                null, null, zeit.Value, von, null, null);
        }

        if (statusT != "Approved")
        { fehler = "Unbekannter Status"; return null; }
        if (!Kanonisch(domain))
        { fehler = "Ungültige Domain in der Entscheidung"; return null; }
        // Uppercase hex or braces in freigabeId fail IstFreigabeId, because the parsed Guid's "N"
        // form must equal the input exactly.
        if (!IstFreigabeId(freigabeId) || umsetzung != "eltern-pc")
        { fehler = "Freigabe-ID oder Umsetzung fehlt"; return null; }
        if (dauer == Dauerhaft)
        {
            if (ablauf != null) { fehler = "Dauerhafte Freigabe mit Ablauf"; return null; }
        }
        else if (dauer == EinTag)
        {
            // Take a decision at 10:15:30 on one day. Bis must then be 10:15:30 on the next day;
            // the equality compares instants, so a different offset is still accepted. A decision
            // at 10:15:30.5 fails because of its fractional second.
            if (ablauf == null || zeit.Value.Ticks % TimeSpan.TicksPerSecond != 0
                || ablauf.Value != zeit.Value.AddHours(24))
            { fehler = "1-Tag-Freigabe: Ablauf passt nicht (24 Std. ab Entscheidung)"; return null; }
        }
        else
        { fehler = "Unbekannte Dauer"; return null; }

        // Clearing fehler marks success, so callers can tell a valid result from a failure.
        fehler = null;
        return new WebsiteEntscheidungInhalt(anfrageId!, kindId!, domain!, RequestStatus.Approved,
            dauer, ablauf, zeit.Value, von, freigabeId, umsetzung);
    }

    /// <summary>Würde die Entscheidung den von der Kindseite gemeldeten Ausgang bestätigen?</summary>
    public static string? Pruefen(WebsiteAnfrageInhalt anfrage, WebsiteEntscheidungInhalt e, string relayResult)
    {
        // Returns null when everything matches; otherwise it returns the first mismatch as a
        // German message.
        if (e.AnfrageId != anfrage.LocalId) return "Entscheidung gehört zu einer anderen Anfrage";
        if (e.KindId != anfrage.KindId) return "Entscheidung nennt ein anderes Kind";
        // relayResult must be exactly lowercase "approved" or "denied". Any other value, such as
        // "Approved", counts as a contradiction.
        var erwartet = relayResult == "approved" || relayResult == "denied";
        if (!erwartet || (relayResult == "approved") != (e.Status == RequestStatus.Approved))
            return "Entscheidung widersprüchlich";
        // Domains are compared as plain strings, which works because both sides were already
        // required to be canonical. Denials skip this check.
        if (e.Status == RequestStatus.Approved && e.Domain != anfrage.Domain)
            return "Domain der Entscheidung passt nicht zur Anfrage";
        // An approval whose domain BrowseDomain reports as a public suffix is refused, even though
        // it is canonical.
        if (e.Status == RequestStatus.Approved && BrowseDomain.IsPublicSuffix(e.Domain!))
            return "Domain-Endung statt einzelner Website";
        return null;
    }
}
