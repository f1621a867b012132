using System.Security.Cryptography;

namespace FenvaRix;

/// <summary>
/// An immutable status record whose equality compares all six fields by value.
/// </summary>
public sealed record WebsiteAblaufHostStatus(
    string Zustand,
    long Durchlaeufe,
    DateTimeOffset? LetzterStichtag,
    string LetzterAuftragId,
    int? Fehlercode,
    bool AusgangUngewiss);
