/*
 * Issues a one-time owner token and accepts it once to create the first owner. Only the token's
 * SHA-256 hash is kept. Issue resets the state, and Complete checks age with both wall clock and
 * monotonic timestamp. The hash is cleared on every outcome except a wrong guess below the fifth.
 */
using System.Security.Cryptography;
using System.Text;

namespace FenvaRix;

/// <summary>
/// Einmalige Besitzer-Erstanmeldung. Der lokale Freigabecode verfaellt spaetestens nach zehn Minuten,
/// nach Erfolg und nach fuenf Fehlversuchen.
/// </summary>
public sealed class KontenBootstrap
{
    private readonly KontenStore store;
    private readonly TimeProvider clock;
    private readonly object gate = new();
    private byte[]? digest;
    private DateTimeOffset issued;
    private long timestamp;
    private int failures;

    public KontenBootstrap(KontenStore store, TimeProvider clock)
    {
        this.store = store;
        this.clock = clock;
    }

    public string Issue()
    {
        lock (gate)
        {
            // Clearing first invalidates an earlier token even when the store refuses a new one.
            digest = null;
            if (!store.FirstOwnerAvailable()) throw new KontenFehler(409, "Besitzer bereits eingerichtet. Keine erneute Erstaktivierung.");
            // 32 random bytes give 64 hex characters, matching the Length check in Complete.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            digest = Hash(token); issued = clock.GetUtcNow(); timestamp = clock.GetTimestamp(); failures = 0;
            return token;
        }
    }

    public KontoKontext Complete(string? token, string login, string password)
    {
        lock (gate)
        {
            var now = clock.GetUtcNow();
            // Either clock reaching ten minutes expires the token, as does a wall clock that moved
            // before issued.
            if (digest is null || now < issued || now - issued >= TimeSpan.FromMinutes(10) || clock.GetElapsedTime(timestamp) >= TimeSpan.FromMinutes(10))
            {
                digest = null; throw Denied();
            }
            if (token is not { Length: 64 } || !CryptographicOperations.FixedTimeEquals(digest, Hash(token)))
            {
                // The fifth wrong token clears the hash, so later calls fail in the expiry branch.
                if (++failures >= 5) digest = null;
                throw Denied();
            }
            // Cleared before CreateFirstOwner, so the token cannot be reused even if creation
            // throws.
            digest = null;
            return store.CreateFirstOwner(login, password);
        }
    }

    private static byte[] Hash(string token) => SHA256.HashData(Encoding.UTF8.GetBytes(token));
    private static KontenFehler Denied() => new(403, "Besitzerfreigabe ungültig oder abgelaufen. Neue lokale Freigabe erforderlich.");
}
