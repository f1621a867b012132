/*
 * Raw Action1 data: update and vulnerability readings are string-keyed dictionaries whose entries
 * carry their own error text, while inventory has no error slot; the trailing status fields
 * default to null.
 */
namespace FenvaRix;

/// <summary>
/// Generic pairing of an observation of T with a nullable error text.
/// </summary>
public sealed record Action1Lesung<T>(
    Action1Observation<T> Wert,
    string? Fehler);

/// <summary>
/// Rohdaten der Action1-Datenquelle für das Cockpit (nur Rohschicht).
/// Keine Gesamtwertung.
/// </summary>
public sealed record Action1Rohstand(
    Action1Observation<IReadOnlyList<Action1Inventar>> Inventar,
    IReadOnlyDictionary<string, Action1Lesung<Action1MissingUpdates>> Updates,
    IReadOnlyDictionary<string, Action1Lesung<IReadOnlyList<Action1Schwachstelle>>> Schwachstellen,
    DateTimeOffset? NichtErreichbarSeit = null,
    string? Fehlergrund = null,
    string? NichtEingerichtet = null,
    Action1Diagnose? Diagnose = null);
