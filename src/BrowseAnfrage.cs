/*
 * Request records: a browse address with an optional note, an app category change whose Kategorie
 * must be present in the JSON, and a rule change.
 */
using System.Text.Json.Serialization;

namespace FenvaRix;

public sealed record BrowseAnfrage(string Adresse, string? Notiz = null);

public sealed record AppKategorieAenderung(string App, [property: JsonRequired] string Kategorie);

public sealed record RegelAenderung(
    string Tag, int? Budget, int? Spiele, string? AuszeitVon, string? AuszeitBis,
    bool AuszeitAus, Dictionary<string, int>? Kategorien = null);
