using System;

namespace FenvaRix;

/// <summary>
/// One queued publishing job with its approval, revision, state and result.
/// </summary>
public sealed record WebsiteAuftrag(string Id, string Aktion, string FreigabeId, WebsiteFreigabe Freigabe, string Revision, DateTimeOffset Zeitpunkt, string Zustand, WebsiteErgebnis Ergebnis);
/// <summary>
/// Stored form of the queue, tagged with schema version and target hash.
/// </summary>
sealed record WebsiteAuftragsDaten(int Schema, string ZielHash, WebsiteAuftrag[] Auftraege);

/// <summary>Zustand eines Auftrags im Journal, wie <see cref="BrowseAuftraege"/> ihn schreibt.</summary>
public static class WebsiteAuftragZustand
{
    public const string Ungewiss = "Ungewiss";
}
