using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace FenvaRix;

/// <summary>
/// Begrenzte Ehrlichkeit beim Einlesen eines (fremden) Policy-Dokuments: Sie zeigt, was
/// dieser PC <em>nicht als Regel verstehen würde</em>. Ein unbekanntes Feld oder eine
/// fehlende Fähigkeit heißt "das würde ich übergehen", nie "alles in Ordnung". Fremde Namen
/// werden vor der Ausgabe bereinigt und gekappt.
/// </summary>
public static class RegelBestaetigung
{
    /// <summary>Maximale Länge einer gemeldeten Zeilen-Schilderung (Rest als "weitere").</summary>
    public const int MaxDetail = 500;

    /// <summary>Kopf des Meldungsteils für Felder, die dieser PC nicht versteht.</summary>
    public const string TeilweiseKopf = "teilweise: unbekannt ";

    /// <summary>
    /// Head of the message part for required capabilities this PC lacks.
    /// </summary>
    public const string FehltKopf = "kann dieser PC noch nicht: ";

    /// <summary>Feldname für die Fähigkeiten, die die Regel von diesem PC verlangt
    /// (optional).</summary>
    public const string BenoetigtFeld = "benoetigt";

    /// <summary>Meldung, wenn <see cref="BenoetigtFeld"/> vorhanden, aber keine Liste von
    /// Fähigkeitsnamen ist.</summary>
    public const string BenoetigtUngueltig =
        "Regel ungültig: benoetigt ist keine Liste von Fähigkeitsnamen";

    /// <summary>Länge, bei der ein fremder Name gekappt wird.</summary>
    private const int MaxName = 40;

    private static readonly JsonSerializerOptions Modell = ModellOptionen();

    private static JsonSerializerOptions ModellOptionen()
    {
        JsonSerializerOptions o = new(ScreenTimeJson.Options);
        // A copied option set may have no resolver. GetTypeInfo needs one, and making the options
        // read-only lets GetTypeInfo be called on them.
        o.TypeInfoResolver ??= new DefaultJsonTypeInfoResolver();
        o.MakeReadOnly();
        return o;
    }

    /// <summary>
    /// Names are matched the same way the deserializer matches them, so "Benoetigt" is treated as
    /// known exactly when the model ignores case.
    /// </summary>
    private static StringComparison Namensvergleich =>
        Modell.PropertyNameCaseInsensitive
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Eigenschaftsnamen im Dokument, die das Modell nicht kennt – an Ort und Stelle
    /// ("policy.foo", "policy.children[].bar", "policy.schoolhours.*.x"), ordinal sortiert.
    /// Rekursiv nach JSON-Typinformation.
    /// </summary>
    public static IReadOnlyList<string> UnbekannteFelder(JsonElement policy)
    {
        // The sorted set removes duplicate paths. An unknown field that appears in every array
        // item is reported once as "policy.children[].bar".
        SortedSet<string> pfade = new(StringComparer.Ordinal);
        Sammeln(policy, Modell.GetTypeInfo(typeof(ScreenTimePolicy)), "policy", pfade,
            wurzel: true);
        return [.. pfade];
    }

    /// <summary>JsonTypeInfo.ElementType ist bei Enumerable und Dictionary gesetzt.</summary>
    private static void Sammeln(JsonElement e, JsonTypeInfo typ, string pfad,
        SortedSet<string> pfade, bool wurzel)
    {
        switch (typ.Kind)
        {
            // Descent happens only when the JSON kind matches the model kind. A value of the wrong
            // shape, such as an array where an object is expected, reports nothing below it.
            case JsonTypeInfoKind.Object when e.ValueKind == JsonValueKind.Object:
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    JsonPropertyInfo? eig = Eigenschaft(typ, p.Name);
                    if (eig is not null)
                        Sammeln(p.Value, Modell.GetTypeInfo(eig.PropertyType),
                            pfad + "." + eig.Name, pfade, wurzel: false);
                    else if (!(wurzel && IstBenoetigt(p.Name)))
                        pfade.Add(pfad + "." + Anzeige(p.Name, mitPunkt: false));
                }
                break;

            case JsonTypeInfoKind.Enumerable when e.ValueKind == JsonValueKind.Array
                && typ.ElementType is { } el:
                JsonTypeInfo el2 = Modell.GetTypeInfo(el);
                foreach (JsonElement i in e.EnumerateArray())
                    Sammeln(i, el2, pfad + "[]", pfade, wurzel: false);
                break;

            case JsonTypeInfoKind.Dictionary when e.ValueKind == JsonValueKind.Object
                && typ.ElementType is { } de:
                JsonTypeInfo de2 = Modell.GetTypeInfo(de);
                foreach (JsonProperty p in e.EnumerateObject())
                    Sammeln(p.Value, de2, pfad + ".*", pfade, wurzel: false);
                break;
        }
    }

    /// <summary>Beschreibbare (oder per Konstruktor gesetzte) Eigenschaft mit diesem Namen
    /// (Namensvergleich wie der Deserializer: OrdinalIgnoreCase genau, wenn das Modell
    /// PropertyNameCaseInsensitive ist).</summary>
    private static JsonPropertyInfo? Eigenschaft(JsonTypeInfo typ, string name)
    {
        foreach (JsonPropertyInfo eig in typ.Properties)
            if ((eig.Set is not null || eig.AssociatedParameter is not null)
                && string.Equals(eig.Name, name, Namensvergleich))
                return eig;
        return null;
    }

    /// <summary>Wurzel-Feld "benoetigt": die Fähigkeitsliste hat eine eigene Meldung
    /// (<see cref="FehlendeFaehigkeiten"/>) und zählt nicht zu den unbekannten Feldern.</summary>
    private static bool IstBenoetigt(string name) =>
        string.Equals(name, BenoetigtFeld, Namensvergleich);

    /// <summary>
    /// Fähigkeiten, die die Regel von diesem PC verlangt (Wurzel-Feld "benoetigt") und die
    /// dieser PC nicht hat: ordinal sortiert, je Name gedeckelt und sicher ausgegeben.
    /// </summary>
    /// <returns>
    /// Leer für jede Regel ohne <see cref="BenoetigtFeld"/> (andere Felder erkennt
    /// <see cref="UnbekannteFelder"/>). <c>null</c>, wenn <see cref="BenoetigtFeld"/> keine
    /// Liste von Fähigkeitsnamen ist.
    /// </returns>
    public static IReadOnlyList<string>? FehlendeFaehigkeiten(JsonElement policy)
    {
        SortedSet<string> fehlend = new(StringComparer.Ordinal);
        // A policy that is not an object cannot hold "benoetigt", so the result is empty, not
        // invalid.
        if (policy.ValueKind != JsonValueKind.Object) return Array.Empty<string>();

        // If "benoetigt" appears more than once, every occurrence is checked.
        foreach (JsonProperty p in policy.EnumerateObject())
        {
            if (!IstBenoetigt(p.Name)) continue;
            // ValueKind == Null: gilt als abwesend.
            if (p.Value.ValueKind is JsonValueKind.Null) continue;
            // Any non-array value that is not null makes the whole list invalid. A list with one
            // non-string element is also invalid.
            if (p.Value.ValueKind != JsonValueKind.Array) return null; // ungültig
            foreach (JsonElement eintrag in p.Value.EnumerateArray())
            {
                if (eintrag.ValueKind != JsonValueKind.String) return null;
                string name = eintrag.GetString() ?? "";
                // The capability check uses the raw name, and only the result goes through
                // Anzeige. Names that look the same after cleaning are merged into one entry.
                if (!WaechterFaehigkeiten.Hat(name)) fehlend.Add(Anzeige(name, mitPunkt: true));
            }
        }
        return [.. fehlend];
    }

    /// <summary>
    /// Eine fremde Bezeichnung sicher zur Anzeige: ASCII-Buchstaben, Ziffern, "-" und "_"
    /// (mit <paramref name="mitPunkt"/> auch ".") bleiben, alles andere wird "?"; nach
    /// <see cref="MaxName"/> Zeichen wird gekappt und "..." angehängt.
    /// </summary>
    private static string Anzeige(string name, bool mitPunkt)
    {
        // An empty name is shown as "?" so that it still appears in the list.
        if (name.Length == 0) return "?";
        StringBuilder sb = new(MaxName + 3);
        // The name is cut before cleaning. A 45-character name becomes 40 cleaned characters plus
        // "...", which is 43, the capacity of the builder.
        string roh = name.Length > MaxName ? name[..MaxName] : name;
        foreach (char c in roh)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' || mitPunkt && c == '.'
                ? c : '?');
        if (name.Length > MaxName) sb.Append("...");
        return sb.ToString();
    }

    /// <summary>
    /// Kopf plus kommagetrennte Einträge, höchstens <paramref name="max"/> Zeichen lang;
    /// was nicht mehr passt, wird als "(+n weitere)" gezählt.
    /// </summary>
    public static string Liste(string kopf, IReadOnlyList<string> eintraege,
        int max = MaxDetail)
    {
        string vollstaendig = kopf + string.Join(", ", eintraege);
        if (vollstaendig.Length <= max) return vollstaendig;
        StringBuilder sb = new(kopf);
        int i = 0;
        for (; i < eintraege.Count; i++)
        {
            string stueck = (i == 0 ? "" : ", ") + eintraege[i];
            // Before an entry is added, room is kept for the suffix that would count the entries
            // after it. This way the count always fits, unless the head alone is already too long.
            if (sb.Length + stueck.Length + Weitere(eintraege.Count - i - 1, false).Length > max)
                break;
            sb.Append(stueck);
        }
        // If i is 0, no entry was added, so the suffix gets no leading space. Example: head "x: "
        // with 3 entries and none fitting gives "x: (+3 weitere)".
        sb.Append(Weitere(eintraege.Count - i, i == 0));
        // Even the head plus the count suffix can be longer than max. In that case the text is
        // hard-cut to max characters, so the "(+n weitere)" suffix may be cut off or missing.
        return sb.Length > max ? sb.ToString(0, max) : sb.ToString();
    }

    private static string Weitere(int anzahl, bool allein) =>
        anzahl == 0 ? "" : (allein ? "" : " ") + $"(+{anzahl.ToString(CultureInfo.InvariantCulture)} weitere)";
}
