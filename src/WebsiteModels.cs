using System;
using FenvaRix;

namespace FenvaRix;

/// <summary>
/// Ergebnis der Site-Freigabe-Abgabe an den LorrevioServer.
/// AnfrageId/Domain sind nullable — der Server liefert sie ggf. nicht im Erfolgspfad.
/// </summary>
public sealed record WebsiteRueckmeldung(
    string?           AnfrageId,
    string?           Domain,
    RequestStatus     Status,
    string?           Dauer                = null,
    DateTimeOffset?   Bis                  = null,
    DateTimeOffset?   EntschiedenAm        = null,
    string?           Umsetzung            = null,
    string?           UmsetzungDetail      = null,
    DateTimeOffset?   UmsetzungAm          = null);

/// <summary>
/// Eine Zeile aus der Site-Liste des Servers.
/// </summary>
public sealed record WebsiteAnsicht(
    string          Id,
    string          Domain,
    string          Zustand,
    string          Text,
    string          Detail,
    DateTimeOffset  CreatedAt,
    string          Dauer,
    DateTimeOffset? Bis = null);
