/*
 * Runs a two-step parent approval for temporarily unblocking one website. Vorbereiten checks the
 * parent session, validates the domain and duration, and reads the current settings. It then
 * stores a pending proposal keyed by a hash of a fresh confirmation token. Bestaetigen must follow
 * within two minutes from the same session with the unchanged proposal, which consumes the entry
 * and passes it to BrowseAuftraege.Freigeben. All pending state lives in one dictionary guarded by
 * a single lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Record value equality is what Bestaetigen compares, so a change to any field, including Bis,
/// Revision or ZielHash, makes the confirmation fail.
/// </summary>
internal sealed record WebsiteVorschlag(
    string BestaetigungsToken,
    string Domain,
    int Minuten,
    DateTimeOffset Bis,
    string Revision,
    string ZielHash);

internal sealed class BrowseElternFreigabe
{
    private static readonly TimeSpan Lebensdauer = TimeSpan.FromMinutes(2);
    private readonly KontenSessions sessions;
    private readonly Guid familie;
    private readonly DienstSperrenApi api;
    private readonly BrowseAuftraege auftraege;
    private readonly TimeProvider clock;
    private readonly object gate = new();
    /// <summary>
    /// Keys are the hex SHA-256 of the confirmation token, so the raw token is not stored as a key.
    /// </summary>
    private readonly Dictionary<string, Pending> pending = new(StringComparer.Ordinal);

    internal BrowseElternFreigabe(KontenSessions sessions, Guid familie, DienstSperrenApi api, string audit, string journal, TimeProvider clock)
    {
        // The parent check compares each session's FamilyId against this value, so an empty GUID
        // is refused.
        if (familie == Guid.Empty)
            throw new ArgumentException("Vertrauenswürdige Familienbindung erforderlich.", nameof(familie));
        this.sessions = sessions;
        this.familie = familie;
        this.api = api;
        this.clock = clock;
        auftraege = new BrowseAuftraege(api, audit, journal, null);
    }

    /// <summary>
    /// Passes only for role "Eltern" in the bound family with an ordinally equal CSRF token,
    /// otherwise it throws a 403.
    /// </summary>
    private T AlsEltern<T>(string token, string csrf, Func<T> action) => sessions.WithCurrent(token, s =>
    {
        if (s.Account.Role != "Eltern" || s.Account.FamilyId != familie || !string.Equals(csrf, s.CsrfToken, StringComparison.Ordinal))
            throw new KontenFehler(403, "Eigene Elternsitzung und Sicherheitsbestätigung erforderlich.");
        return action();
    });

    internal async Task<WebsiteVorschlag> Vorbereiten(string token, string csrf, string domain, int minuten, CancellationToken ct = default)
    {
        // The session is checked before the settings request and again after it, because the
        // session may end during the await.
        _ = AlsEltern(token, csrf, () => true);
        // The input must already equal its normalized form, must not be a public suffix, and
        // minutes must be exactly 15 or 60.
        if (!BrowseDomain.TryNormalize(domain, out var canonical, out _) || !string.Equals(domain, canonical, StringComparison.Ordinal) || BrowseDomain.IsPublicSuffix(canonical) || minuten is not (15 or 60))
            throw new DienstFehler(400, "Exakte gültige Domain und 15 oder 60 Minuten erforderlich.");
        ct.ThrowIfCancellationRequested();
        var settings = await api.Einstellungen(ct);
        _ = BrowseAdGuard.BenutzerRegeln(settings, true);
        ct.ThrowIfCancellationRequested();
        return AlsEltern(token, csrf, () =>
        {
            lock (gate)
            {
                var now = clock.GetUtcNow(); var timestamp = clock.GetTimestamp();
                // Expired entries are purged first, so the 128 cap counts only live proposals.
                foreach (var stale in pending.Where(p => Abgelaufen(p.Value, now, timestamp)).Select(p => p.Key).ToArray()) pending.Remove(stale);
                if (pending.Count >= 128)
                    throw new DienstFehler(503, "Zu viele offene Bestätigungen. Später neu laden.");
                var vorschlag = new WebsiteVorschlag(DienstSperrenHttp.NeuerToken(), domain, minuten,
                    DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds()).AddMinutes(minuten), DienstSperren.Revision(settings), api.ZielHash);
                // Both GUIDs are fixed here, so a confirmation always uses the order and release
                // IDs generated at preparation.
                pending.Add(Hash(vorschlag.BestaetigungsToken), new Pending(vorschlag, Hash(token), now, timestamp, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N")));
                return vorschlag;
            }
        });
    }

    internal Task<WebsiteErgebnis> Bestaetigen(string token, string csrf, WebsiteVorschlag? vorschlag, bool bestaetigt, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var freigabe = AlsEltern(token, csrf, () =>
        {
            lock (gate)
            {
                if (vorschlag is null || vorschlag.BestaetigungsToken is not { Length: 64 } u || !pending.TryGetValue(Hash(u), out var p) || p.SessionHash != Hash(token))
                    throw new DienstFehler(409, "Bestätigung unbekannt oder nicht für diese Sitzung. Neu laden; nicht wiederholen.");
                // The entry is removed before the remaining checks, so a refused or expired
                // attempt still uses up the single try.
                pending.Remove(Hash(u));
                if (!bestaetigt || p.Vorschlag != vorschlag || Abgelaufen(p, clock.GetUtcNow(), clock.GetTimestamp()))
                    throw new DienstFehler(409, "Bestätigung fehlt, ist verändert oder abgelaufen. Neu laden.");
                return p;
            }
        });
        // Freigeben runs outside the lock and the session callback, with the revision captured at
        // preparation.
        return auftraege.Freigeben(freigabe.AuftragId, new WebsiteFreigabe(freigabe.FreigabeId, freigabe.Vorschlag.Domain, freigabe.Vorschlag.Bis), freigabe.Vorschlag.Revision, true, clock.GetUtcNow(), ct);
    }

    /// <summary>
    /// Expiry holds if the clock went backwards, if the wall-clock age reaches two minutes, or if
    /// the monotonic elapsed time does. For example, an entry created at 10:00:00 is expired at
    /// 10:02:00.
    /// </summary>
    private bool Abgelaufen(Pending p, DateTimeOffset now, long timestamp) => now < p.Erstellt || now - p.Erstellt >= Lebensdauer || clock.GetElapsedTime(p.Timestamp, timestamp) >= Lebensdauer;
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private sealed record Pending(WebsiteVorschlag Vorschlag, string SessionHash, DateTimeOffset Erstellt, long Timestamp, string AuftragId, string FreigabeId);
}
