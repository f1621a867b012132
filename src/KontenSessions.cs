/*
 * Keeps an in-memory table of login sessions, keyed by the SHA-256 hex digest of a random bearer
 * token, so the raw token leaves only in the ticket returned at issue time. Issue and Login create
 * entries once the store has authenticated the account. Resolve and the token-based operations
 * look entries up, expire them by idle and absolute age, and drop them when the store's credential
 * version no longer matches. All table access runs under one lock, and the wrapped operations
 * re-enter it through Resolve, which C# lock permits.
 */
namespace FenvaRix;

public sealed class KontenSessions
{
    private readonly KontenStore store;
    private readonly TimeProvider clock;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// A session ends after 30 minutes without a successful Resolve, or 8 hours after creation,
    /// whichever comes first.
    /// </summary>
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan Absolute = TimeSpan.FromHours(8);

    public KontenSessions(KontenStore store, TimeProvider clock)
    {
        this.store = store;
        this.clock = clock;
    }

    public KontoTicket Issue(Guid accountId)
    {
        lock (gate)
        {
            var authenticated = store.FindAuthentication(accountId) ??
                throw new KontenFehler(401, "Anmeldung erforderlich.");
            return Issue(authenticated);
        }
    }

    internal KontoTicket? Login(string login, string password)
    {
        lock (gate)
        {
            var authenticated = store.Authenticate(login, password);
            return authenticated is null ? null : Issue(authenticated);
        }
    }

    private KontoTicket Issue(KontoAuthentisierung authenticated)
    {
        var account = authenticated.Account;
        var now = clock.GetUtcNow();
        // Wall-clock and monotonic readings are both stored, so Prune can expire an entry by
        // either one.
        var timestamp = clock.GetTimestamp();
        // Pruning first keeps expired entries from counting toward the 1,000 cap. At 1,000 live
        // entries, new logins fail with 503 until entries expire or are revoked.
        Prune(now, timestamp);
        if (entries.Count >= 1_000)
            throw new KontenFehler(503, "Sitzungsgrenze erreicht. Später erneut anmelden.");
        var token = DienstSperrenHttp.NeuerToken();
        // The CSRF value is a second, independent token. The credential version is captured so
        // that a later credential change invalidates this entry.
        var entry = new Entry(account.AccountId, authenticated.Version, DienstSperrenHttp.NeuerToken(),
            now, now, timestamp, timestamp);
        entries.Add(Digest(token), entry);
        // The expiry reported is the absolute deadline, not the sliding idle deadline.
        return new KontoTicket(token, new KontoSitzung(account, entry.Csrf, now + Absolute));
    }

    public KontoSitzung? Resolve(string token)
    {
        // Malformed tokens are rejected before taking the lock or hashing.
        if (!Valid(token)) return null;
        lock (gate)
        {
            var now = clock.GetUtcNow();
            var timestamp = clock.GetTimestamp();
            Prune(now, timestamp);
            var digest = Digest(token);
            if (!entries.TryGetValue(digest, out var entry)) return null;
            var authenticated = store.FindAuthentication(entry.AccountId);
            // A deleted account or a changed credential version removes the entry, so older
            // sessions stop working even if nothing removed them explicitly.
            if (authenticated is null || authenticated.Version != entry.CredentialVersion)
            {
                entries.Remove(digest);
                return null;
            }
            // The record copy replaces the stored entry, which slides the idle window forward.
            entries[digest] = entry with { LastUsed = now, LastUsedTimestamp = timestamp };
            return new KontoSitzung(authenticated.Account, entry.Csrf, entry.Created + Absolute);
        }
    }

    internal T WithCurrent<T>(string token, Func<KontoSitzung, T> action)
    {
        lock (gate)
        {
            var session = Resolve(token) ??
                throw new KontenFehler(401, "Anmeldung erforderlich.");
            // Resolve just succeeded under the same lock, so the entry is present. It supplies the
            // credential version, which the returned session does not carry.
            var entry = entries[Digest(token)];
            return store.WithAuthentication(entry.AccountId, entry.CredentialVersion,
                account => action(session with { Account = account }));
        }
    }

    internal void ChangePassword(string token, string currentPassword, string newPassword)
    {
        lock (gate)
        {
            var session = Resolve(token) ?? throw new KontenFehler(401, "Anmeldung erforderlich.");
            var entry = entries[Digest(token)];
            store.ChangePassword(session.Account.AccountId, entry.CredentialVersion,
                currentPassword, newPassword);
            // Keys are copied with ToArray first, because removing from a dictionary while
            // enumerating it throws. This also ends the caller's own session.
            foreach (var key in entries.Where(p => p.Value.AccountId == session.Account.AccountId)
                     .Select(p => p.Key).ToArray())
                entries.Remove(key);
        }
    }

    internal KontoKontext[] ListAccounts(string token)
    {
        lock (gate)
        {
            _ = Resolve(token) ?? throw new KontenFehler(401, "Anmeldung erforderlich.");
            var entry = entries[Digest(token)];
            return store.ListAccounts(entry.AccountId, entry.CredentialVersion);
        }
    }

    internal KontoKontext AddChild(string token, string login, string password,
        string currentPassword, bool confirmed)
    {
        lock (gate)
        {
            _ = Resolve(token) ?? throw new KontenFehler(401, "Anmeldung erforderlich.");
            var entry = entries[Digest(token)];
            return store.AddChild(entry.AccountId, entry.CredentialVersion, login, password,
                currentPassword, confirmed);
        }
    }

    internal void ResetChildPassword(string token, Guid accountId, string currentPassword,
        string newPassword, bool confirmed)
    {
        lock (gate)
        {
            _ = Resolve(token) ?? throw new KontenFehler(401, "Anmeldung erforderlich.");
            var entry = entries[Digest(token)];
            store.ResetChildPassword(entry.AccountId, entry.CredentialVersion, accountId,
                currentPassword, newPassword, confirmed);
            // Only the sessions of the account whose password was reset are removed, not the
            // caller's.
            foreach (var key in entries.Where(p => p.Value.AccountId == accountId)
                     .Select(p => p.Key).ToArray())
                entries.Remove(key);
        }
    }

    public void Revoke(string token)
    {
        if (!Valid(token)) return;
        // Revoking an unknown or already expired token does nothing.
        lock (gate) entries.Remove(Digest(token));
    }

    private void Prune(DateTimeOffset now, long timestamp)
    {
        // Example: created 09:00, last used 09:10; at 09:40 the idle gap is 30 minutes, so the
        // entry goes. The monotonic checks catch the same case if the wall clock is changed, and a
        // LastUsed in the future also removes the entry.
        foreach (var pair in entries.Where(p => now < p.Value.LastUsed ||
                     now - p.Value.LastUsed >= Idle || now - p.Value.Created >= Absolute ||
                     clock.GetElapsedTime(p.Value.LastUsedTimestamp, timestamp) >= Idle ||
                     clock.GetElapsedTime(p.Value.CreatedTimestamp, timestamp) >= Absolute).ToArray())
            entries.Remove(pair.Key);
    }

    /// <summary>
    /// Exactly 64 uppercase hex characters are accepted; lowercase is rejected.
    /// </summary>
    private static bool Valid(string? token) =>
        token is { Length: 64 } && token.All(c => char.IsAsciiHexDigitUpper(c));

    private static string Digest(string token) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(token)));

    private sealed record Entry(Guid AccountId, string CredentialVersion, string Csrf,
        DateTimeOffset Created, DateTimeOffset LastUsed, long CreatedTimestamp,
        long LastUsedTimestamp);
}

public sealed record KontoKontext(Guid AccountId, Guid FamilyId, string LoginName, string Role);
/// <summary>
/// Version is the value compared against each entry's CredentialVersion.
/// </summary>
internal sealed record KontoAuthentisierung(KontoKontext Account, string Version);
internal sealed record KontoDatensatz(Guid AccountId, Guid FamilyId, string LoginName, string Role, string PasswordHash);
