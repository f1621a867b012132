/*
 * Holds a status snapshot with a state string, a counter, the last cutoff and job ID, an optional
 * error code and an uncertain-outcome flag, plus fixed state string constants.
 */
using System.Security.Cryptography;

namespace FenvaRix;

public sealed record WebsiteAblaufHostStatus(
    string Zustand,
    long Durchlaeufe,
    DateTimeOffset? LetzterStichtag,
    string LetzterAuftragId,
    int? Fehlercode,
    bool AusgangUngewiss);

/// <summary>Die Zustände, die <see cref="BrowseAblaufHost"/> meldet.</summary>
public static class WebsiteAblaufHostZustand
{
    public const string NichtGestartet = "NichtGestartet";
    public const string Laeuft = "Laeuft";
    public const string Wartet = "Wartet";
    public const string Gesperrt = "Gesperrt";
    public const string Gestoppt = "Gestoppt";
}
