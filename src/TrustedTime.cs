namespace FenvaRix;

/// <summary>
/// Uhrzeit, von der Screenzeit-Grenzen abhängen, und ob die Wanduhr verstellt wirkt
/// bzw. ob ein Server die Zeit bestätigt hat.
/// </summary>
public readonly record struct TrustedTime(DateTimeOffset Time, bool Tampered, bool ServerConfirmed);

/// <summary>
/// Zeit, die Kinder durch Verstellen der Uhr nicht verschieben können.
///
/// • Nach dem ersten Messpunkt läuft die vertrauenswürdige Zeit mit dem monotonen Zähler
///   weiter. Weicht die Wanduhr um mehr als die Toleranz davon ab, gilt sie als verstellt.
/// • Eine Zeit vor der zuletzt gespeicherten wird beim Start auf diese angehoben.
///
/// Liefert ein Server eine Zeit, hat sie immer Vorrang und setzt den Bezugspunkt neu.
/// </summary>
public sealed class TrustedClock
{
    /// <summary>
    /// The allowed gap between the wall clock and the trusted time. With a 3-minute gap the time
    /// counts as tampered; with a 90-second gap it does not.
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Used only until the first rebase, so a stored time can raise only the first reading after
    /// start.
    /// </summary>
    readonly DateTimeOffset? startPersisted;
    DateTimeOffset? baseTrusted;
    TimeSpan baseMono;

    public TrustedClock(DateTimeOffset? persistedLast = null)
    {
        startPersisted = persistedLast;
        LastTrusted = persistedLast;
    }

    public DateTimeOffset? LastTrusted { get; private set; }

    /// <summary>
    /// Vertrauenswürdige Uhrzeit aus Wanduhr, monotonem Zähler und allenfalls serverbestätigter Zeit.
    /// </summary>
    public TrustedTime Observe(DateTimeOffset wall, TimeSpan monotonic, DateTimeOffset? serverTime = null)
    {
        // Server time wins even after a rebase. The wall clock is still compared with it so the
        // caller sees tampering.
        if (serverTime is { } server)
            return Remember(server, monotonic, (wall - server).Duration() > Tolerance, confirmed: true, rebase: true);

        if (baseTrusted is not { } trusted)
        {
            // A wall clock behind the stored time is lifted to the stored time, so moving the
            // clock back across a restart cannot undo used time. It counts as tampered only beyond
            // the tolerance.
            if (startPersisted is { } persisted && wall < persisted)
                return Remember(persisted, monotonic, persisted - wall > Tolerance, confirmed: false, rebase: true);
            return Remember(wall, monotonic, tampered: false, confirmed: false, rebase: true);
        }

        // Example: base 08:00 at monotonic 1000 s. At monotonic 1600 s the trusted time is 08:10,
        // whatever the wall clock says.
        var zuletzt = baseTrusted.Value + (monotonic - baseMono);
        // The base is kept here, so later wall-clock changes never shift the trusted time.
        return Remember(zuletzt, monotonic, (wall - zuletzt).Duration() > Tolerance, confirmed: false, rebase: false);
    }

    TrustedTime Remember(DateTimeOffset t, TimeSpan mono, bool tampered, bool confirmed, bool rebase)
    {
        // Only the first reading and server readings set a new base. This keeps drift from piling
        // up through repeated rebasing.
        if (rebase)
        {
            baseTrusted = t;
            baseMono = mono;
        }
        // Set on every reading, so a caller can store it and pass it back as the starting point
        // next time.
        LastTrusted = t;
        return new TrustedTime(t, tampered, confirmed);
    }
}
