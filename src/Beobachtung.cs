using System.Collections.Generic;

namespace FenvaRix;

/// <summary>
/// Momentzustand für einen Auswertungsdurchlauf der Benachrichtigungen:
/// Schutzampeln je Kind, Geräte, offene Anfragen, befristete Freigaben und
/// offene kritische Updates.
/// </summary>
public sealed record Beobachtung(
    IReadOnlyList<KindStatus>? Ampeln = null,
    IReadOnlyList<RelayGeraet>? Geraete = null,
    IReadOnlyList<RelayAnfrage>? OffeneAnfragen = null,
    IReadOnlyList<WebsiteFreigabe>? Befristete = null,
    IReadOnlyList<Action1Kritisch>? Action1 = null);
