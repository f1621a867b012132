namespace FenvaRix;

// Entscheidung ueber die Nutzung: Zustand, Grund, Restzeit und Warnung.
public sealed record UsageDecision(
    UsageState State,
    BlockReason Reason,
    long RemainingSeconds,
    UsageWarning Warning = UsageWarning.None);

// Eine manuelle Freigabe mit Art, Tag, Minuten und optionalem Zeitraum.
public sealed record ScreenTimeGrant(
    string Id,
    GrantKind Kind,
    DateOnly Day,                    // Kalendertag der Freigabe
    int Minutes,                     // ExtraMinutes / AllowUntil / OneMore: Anzahl
    DateTimeOffset? From,            // ab wann
    DateTimeOffset? Until,           // Pause / Allow / OneMore: bis wann
    string By)                       // wer die Freigabe erteilt hat - Audit
{
    private const int MaxMinutes = 720;

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static void CheckMinutes(int m)
    {
        // Both bounds are inclusive: 1 and 720 minutes pass, 0 and 721 throw.
        if (m is < 1 or > MaxMinutes) throw new ArgumentOutOfRangeException(nameof(m), "1 bis 720 Minuten");
    }

    public static ScreenTimeGrant ExtraMinutes(ScreenTimePolicy p, DateTimeOffset now, int minutes, string by)
    {
        CheckMinutes(minutes);
        return new(NewId(), GrantKind.ExtraMinutes, p.LocalDate(now), minutes, now, null, by);
    }

    public static ScreenTimeGrant UnlimitedToday(ScreenTimePolicy p, DateTimeOffset now, string by)
        => new(NewId(), GrantKind.UnlimitedToday, p.LocalDate(now), 0, now, null, by);

    public static ScreenTimeGrant PauseUntil(DateTimeOffset now, DateTimeOffset until, string by)
    {
        // A pause must end strictly after now and at most 24 hours later; exactly 24 hours passes.
        if (until <= now || until - now > TimeSpan.FromHours(24))
            throw new ArgumentOutOfRangeException(nameof(until), "Pause höchstens 24 Stunden");
        return new(NewId(), GrantKind.PauseUntil, DateOnly.FromDateTime(now.DateTime), 0, now, until, by);
    }

    public static ScreenTimeGrant AllowFor(DateTimeOffset now, int minutes, string by)
    {
        CheckMinutes(minutes);
        return new(NewId(), GrantKind.AllowUntil, DateOnly.FromDateTime(now.DateTime), minutes,
                   now, now.AddMinutes(minutes), by);
    }

    internal static ScreenTimeGrant OneMore(ScreenTimePolicy p, DateTimeOffset now)
        => new(NewId(), GrantKind.OneMoreMinute, p.LocalDate(now), 1, now, now.AddMinutes(1), "Kind");

    // Liegt t im Zeitraum [From, Until) dieser Freigabe?
    public bool ActiveAt(DateTimeOffset t)
        => From is { } f && Until is { } u && t >= f && t < u;
}

// Der Tagesverbrauch im Wortlaut: Sekunden nach Kategorie.
public sealed class DayUsage
{
    public long TotalSeconds { get; set; }

    public Dictionary<string, long> CategorySeconds { get; set; } = new();
}

public sealed class ScreenTimeLedger
{
    public Dictionary<string, DayUsage> Days { get; set; } = new();

    // Laengere Strecken gelten als Ausreisser (z.B. Standby) und zaehlen NICHT.
    public static readonly TimeSpan MaxInterval = TimeSpan.FromHours(12);

    private static string Key(DateOnly d) => d.ToString("yyyy-MM-dd");

    // Eine Strecke [from, to) dem Verbrauch zuschreiben. Sie wird am Tageswechsel
    // der Zeitzone der Policy sowie an Beginn und Ende von Pausen und Erlaubnissen
    // zerlegt; jedes Teilstueck zaehlt fuer seinen eigenen Tag.
    public void Add(ScreenTimePolicy p, DateTimeOffset from, DateTimeOffset to, string app,
                    IReadOnlyList<ScreenTimeGrant>? grants = null)
    {
        // Empty, reversed or over-12-hour spans and always-allowed apps are dropped whole, not
        // clipped, so a 13-hour span counts nothing.
        if (to <= from || to - from > MaxInterval || p.IsAlwaysAllowed(app)) return;
        var cat = p.CategoryOf(app);
        var zone = p.Zone();
        var cursor = from;
        while (cursor < to)
        {
            var local = TimeZoneInfo.ConvertTime(cursor, zone);
            var nextDay = local.Date.AddDays(1);
            // The chunk ends at the next local midnight, using the zone offset valid at that
            // midnight, so each piece lands on its own local day.
            var boundary = new DateTimeOffset(nextDay, zone.GetUtcOffset(nextDay));
            var chunkEnd = boundary < to ? boundary : to;
            foreach (var g in grants ?? Array.Empty<ScreenTimeGrant>())
            {
                // Cutting at every pause, allow or unlimited start and at every end keeps each chunk
                // wholly inside or outside a grant. A 10:00–11:00 span with a pause from 10:20 becomes 10:00–10:20
                // and 10:20–11:00.
                if (g.Kind is GrantKind.PauseUntil or GrantKind.AllowUntil or GrantKind.UnlimitedToday
                    && g.From is { } gf && gf > cursor && gf < chunkEnd) chunkEnd = gf;
                if (g.Kind is GrantKind.PauseUntil or GrantKind.AllowUntil
                    && g.Until is { } gu && gu > cursor && gu < chunkEnd) chunkEnd = gu;
            }
            // Rounding happens per chunk, so many sub-second pieces can add up to less than their
            // real sum.
            var seconds = (long)Math.Round((chunkEnd - cursor).TotalSeconds);
            // Heute unbegrenzt (ab Freigabe) oder aktive Pause: dieses Teilstueck zaehlt nicht.
            var dayKey = Key(DateOnly.FromDateTime(local.DateTime));
            // Checking only the chunk start is enough because chunks never cross a pause edge. An
            // unlimited day counts only from the moment it was granted. Allow grants split the
            // span but do not skip usage here.
            if (grants != null && grants.Any(g =>
                    (g.Kind == GrantKind.UnlimitedToday && g.Day == DateOnly.FromDateTime(local.DateTime) && g.From is { } f && f <= cursor)
                 || (g.Kind == GrantKind.PauseUntil && g.ActiveAt(cursor))))
            { cursor = chunkEnd; continue; }
            // A day entry is created only when something is booked, so skipped chunks leave no
            // entry.
            if (!Days.TryGetValue(dayKey, out var day)) Days[dayKey] = day = new DayUsage();
            day.TotalSeconds += seconds;
            // Apps without a category add to the total only.
            if (cat is not null)
                day.CategorySeconds[cat] = day.CategorySeconds.GetValueOrDefault(cat) + seconds;
            cursor = chunkEnd;
        }
    }

    /// <summary>
    /// A day with no entry reads as 0 seconds.
    /// </summary>
    public long UsedSeconds(DateOnly d) => Days.TryGetValue(Key(d), out var u) ? u.TotalSeconds : 0;

    public long CategorySeconds(DateOnly d, string c)
        => Days.TryGetValue(Key(d), out var u) ? u.CategorySeconds.GetValueOrDefault(c) : 0;

    // Tage vor (today - keepDays) entfernen.
    public void Prune(DateOnly today, int keepDays)
    {
        // A negative keepDays acts as 0. The cutoff day itself is kept, so keepDays 7 keeps today
        // and the seven days before it.
        var cutoff = today.AddDays(-Math.Max(0, keepDays));
        foreach (var key in Days.Keys.ToList())
            if (DateOnly.ParseExact(key, "yyyy-MM-dd") < cutoff) Days.Remove(key);
    }
}
