using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Gemeinsame Bildschirmzeit ueber mehrere Geraete eines Kindes.
/// Die Zeit anderer Geraete steht im Herzschlag-Antwortobjekt (Feld »andereGeraete«).
/// Fehlt das Feld, bleiben es 0 Sekunden und es zaehlt nur das eigene Geraet.
/// Zusammenfuehren/Lesen/Kind-Kennung/Sekunden ist die reine Logik fuer die Testklasse.
/// </summary>
public static class GemeinsameZeit
{
    /// <summary>Feldname im Herzschlag-Antwortobjekt.</summary>
    public const string Feld = "andereGeraete";

    /// <summary>Groesste plausible Angabe: ein ganzer Tag in Sekunden.</summary>
    public const long MaxSekunden = 86400;

    /// <summary>Groesste plausible Geraetezahl bei anderen.</summary>
    public const int MaxGeraete = 1000;

    /// <summary>Groesste Laenge der Kind-Kennung.</summary>
    public const int MaxKindKennung = 40;

    /// <summary>Liest die Angabe anderer Geraete aus der Herzschlag-Antwort.</summary>
    /// <param name="antwort">Dekodiertes Antwort-JSON, oder <c>null</c> bei 204/kaputtem Objekt.</param>
    /// <param name="fehler">Gesetzt, wenn ein Feld da ist, aber nicht verstanden wird.</param>
    /// <returns>Angabe, oder <c>null</c> wenn nichts (mehr) angegeben wird.</returns>
    public static AndereGeraete? Lesen(JsonElement? antwort, out string? fehler)
    {
        // Clearing the error first means every early return that doesn't set it reports "nothing
        // given" rather than a failure, so a missing field and a bad one stay distinguishable to
        // the caller.
        fehler = null;
        // A missing response (204), a non-object root, an absent field and an explicit null all
        // yield null with no error, so older relays without the field count as 0 seconds.
        if (antwort is not { ValueKind: JsonValueKind.Object } a
            || !a.TryGetProperty(Feld, out var w)
            || w.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // From here on the field is present but unusable, so each rejection sets a reason; the
        // caller still counts 0 but can log why.
        if (w.ValueKind != JsonValueKind.Object)
        {
            fehler = "kein Objekt";
            return null;
        }
        // The exact "yyyy-MM-dd" format with invariant culture rejects "2026-11-4", "04.11.2026"
        // and timestamps like "2026-11-04T00:00:00Z".
        if (!w.TryGetProperty("tag", out var tag)
            || tag.ValueKind != JsonValueKind.String
            || !DateOnly.TryParseExact(tag.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var tagDatum))
        {
            fehler = "tag ist kein Datum yyyy-MM-dd";
            return null;
        }
        long sekunden = 0;
        // TryGetInt64 fails for fractional numbers such as 12.5, and the range check caps a value
        // at one full day; property names are matched case-sensitively, so "Sekunden" counts as
        // missing.
        if (!w.TryGetProperty("sekunden", out var s)
            || s.ValueKind != JsonValueKind.Number
            || !s.TryGetInt64(out sekunden)
            || sekunden is < 0 or > MaxSekunden)
        {
            fehler = $"sekunden nicht 0-{MaxSekunden}";
            return null;
        }
        var geraete = 0;
        // Unlike "sekunden", "geraete" may be absent or null and then stays 0; only a present
        // non-null value must be a number from 0 to 1000.
        if (w.TryGetProperty("geraete", out var g) && g.ValueKind != JsonValueKind.Null
            && (g.ValueKind != JsonValueKind.Number || !g.TryGetInt32(out geraete)
                || geraete is < 0 or > MaxGeraete))
        {
            fehler = $"geraete nicht 0-{MaxGeraete}";
            return null;
        }
        return new AndereGeraete(tagDatum, sekunden, geraete);
    }

    /// <summary>Fuehrt gespeicherte Angabe und neue Antwort zusammen.
    /// Nur der gleiche Nutzungstag zaehlt; innerhalb des Tages gilt das Maximum
    /// (eine einzelne Herzschlag-Antwort duerfte kleiner sein als der Tagesstand).</summary>
    public static AndereGeraete? Zusammenfuehren(AndereGeraete? gespeichert, AndereGeraete? neu, DateOnly heute)
    {
        // Stored or new values for any other day are dropped before comparing, so yesterday's
        // larger value never outlives a day change.
        var alt = gespeichert is { Tag: var s } && s == heute ? gespeichert : null;
        var frisch = neu is { Tag: var n } && n == heute ? neu : null;
        if (frisch is null)
        {
            return alt;
        }
        // Within the same day the larger seconds win, and the whole record is kept with them,
        // including its device count; on a tie the new value replaces the stored one.
        return alt is not null && alt.Sekunden > frisch.Sekunden ? alt : frisch;
    }

    /// <summary>Leitet die Kind-Kennung aus dem Windows-Konto des Cockpit-Nutzers ab:
    /// ohne Domaenennamen (»DOMAENE\max« -> »max«), klein, nur a-z/0-9/Bindestrich
    /// (andere Zeichen -> Bindestrich, Bindestrich-Folgen verdichtet), 1-40 Zeichen,
    /// Format [a-z0-9][a-z0-9-]*. <c>null</c>, wenn aus dem Konto nichts Brauchbares wird.</summary>
    public static string? KindKennung(string? konto)
    {
        if (konto is null)
        {
            return null;
        }
        // LastIndexOf returns -1 when there is no backslash, so the slice starts at 0 and keeps
        // the whole name; with several backslashes only the part after the last one remains.
        int schraegstrich = konto.LastIndexOf('\\');
        var ohneDomaene = konto[(schraegstrich + 1)..].ToLowerInvariant();
        var sb = new StringBuilder(ohneDomaene.Length);
        foreach (var c in ohneDomaene)
        {
            // The test runs after lowercasing and allows only ASCII, so umlauts and other
            // non-ASCII letters also become '-'; for example "Jürgen" gives "j-rgen".
            char kandidat = c is (>= 'a' and <= 'z') or (>= '0' and <= '9') ? c : '-';
            // Bindestrich-Folgen zu einem zusammenziehen; ein fuehrender Bindestrich entsteht so gar nicht.
            if (kandidat != '-' || (sb.Length > 0 && sb[^1] != '-'))
            {
                sb.Append(kandidat);
            }
        }
        var kennung = sb.ToString();
        // The name is cut to 40 characters before the trailing trim, so a cut that ends on '-'
        // still gets trimmed, and the result can end up shorter than 40.
        if (kennung.Length > MaxKindKennung)
        {
            kennung = kennung[..MaxKindKennung];
        }
        kennung = kennung.TrimEnd('-');
        // Null rather than an empty string, so callers see that no usable identifier could be
        // derived.
        return kennung.Length == 0 ? null : kennung;
    }

    /// <summary>Sekunden des eigenen Nutzungstages, 0 wenn nichts gemeldet ist.</summary>
    public static long Sekunden(AndereGeraete? a, DateOnly heute)
        => a is { Tag: var t } && t == heute ? a.Sekunden : 0;
}
