using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>
/// Reine Prüfung der Screenzeit-Grenzen: Dauerfreigaben, Pause, Ruhezeit, Freigaben der Eltern,
/// Zeitplan, Kategorie- und Tagesbudget.
/// </summary>
public static class ScreenTimeEngine
{
    /// <summary>Was für heute gilt, unabhängig davon, was die App gerade braucht – für die Übersicht.</summary>
    public static UsageDecision EvaluateUebersicht(ScreenTimePolicy p, ScreenTimeLedger ledger,
        IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now, long andereSekunden = 0)
        => Evaluate(p, ledger, grants, now, null, uebersicht: true, andereSekunden);

    public static UsageDecision Evaluate(ScreenTimePolicy p, ScreenTimeLedger ledger,
        IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now, string? app, bool uebersicht = false,
        // Anderswo erfasste Nutzung, die zusätzlich auf das Tagesbudget zählt.
        long andereSekunden = 0)
    {
        // This comes before the pause check, so always-allowed apps keep working even during a
        // pause.
        if (p.IsAlwaysAllowed(app)) return new UsageDecision(UsageState.AlwaysAllowed, BlockReason.None, 0);

        if (grants.Any(g => g.Kind == GrantKind.PauseUntil && g.ActiveAt(now))) return Blocked(BlockReason.Paused);

        // All day and time checks use the policy's zone, not the machine's.
        var local = p.ToLocal(now);
        var date = DateOnly.FromDateTime(local.DateTime);
        var time = TimeOnly.FromDateTime(local.DateTime);
        // AllowUntil and OneMoreMinute grants count only while they are active at now.
        var overrides = grants.Where(g => g.Kind is GrantKind.AllowUntil or GrantKind.OneMoreMinute && g.ActiveAt(now)).ToList();

        var begin = DowntimeBegin(p, date, now);
        if (begin is not null)
        {
            // Only grants issued at or after the start of the current downtime lift it. Grants
            // from before it do not carry into it. With no such grant, Max returns default and the
            // child is blocked.
            var freischluss = overrides.Where(g => g.From >= begin.Value).Select(g => g.Until!.Value).DefaultIfEmpty().Max();
            return freischluss != default ? Allowed(UntilDowntime(p, date, now, freischluss)) : Blocked(BlockReason.Downtime);
        }

        // This check comes after downtime, so an unlimited day never overrides a running downtime.
        if (grants.Any(g => g.Kind == GrantKind.UnlimitedToday && g.Day == date && g.From <= now))
        {
            // Auch unbegrenzte Zeit endet mit dem nächsten Ruhefenster vor Mitternacht.
            var tomorrow = date.AddDays(1);
            // Min picks the earlier instant when local midnight is ambiguous.
            var midnightToday = LocalInstants(tomorrow.ToDateTime(TimeOnly.MinValue), p.Zone()).Min();
            var next = NextDowntimeBegin(p, date, now);
            if (next is { } n && n <= midnightToday)
            {
                var secs = SecondsUntil(n, now);
                return new UsageDecision(UsageState.Unlimited, BlockReason.None, secs, WarningFor(secs));
            }
            return new UsageDecision(UsageState.Unlimited, BlockReason.None, SecondsUntilMidnight(local));
        }
        // Outside downtime, the latest end among the active grants decides. The time left is still
        // capped at the next downtime.
        var nachSchluss = overrides.Select(g => g.Until!.Value).DefaultIfEmpty().Max();
        if (nachSchluss != default) return Allowed(UntilDowntime(p, date, now, nachSchluss));

        var rules = p.RulesFor(date);
        var extra = grants.Where(g => g.Kind == GrantKind.ExtraMinutes && g.Day == date).Sum(g => g.Minutes) * 60L;
        // This is computed from wall-clock times in the day's rules. The schedule, category and
        // budget limits below can only lower it.
        var remaining = SecondsUntilDowntime(rules, time) ?? SecondsUntilMidnight(local);

        var category = p.CategoryOf(app);
        // Overview mode asks whether any category is allowed, so a null app still passes.
        if (!ScheduleAllows(p, date, time, category, uebersicht)) return Blocked(BlockReason.Schedule);
        if (SecondsUntilScheduleBlock(p, now, category, uebersicht) is { } scheduleSecs)
            remaining = Math.Min(remaining, scheduleSecs);

        if (category is not null && rules.CategoryMinutes.TryGetValue(category, out var limit))
        {
            // Example: a 30-minute limit plus 10 extra minutes, with 1500 s used, leaves 2400 -
            // 1500 = 900 s.
            var left = limit * 60L + extra - ledger.CategorySeconds(date, category);
            if (left <= 0) return Blocked(BlockReason.Category);
            remaining = Math.Min(remaining, left);
        }

        if (rules.BudgetMinutes is { } budget)
        {
            // Negative usage reported from elsewhere counts as zero and can never add to the
            // budget.
            var left = budget * 60L + extra - ledger.UsedSeconds(date) - Math.Max(0, andereSekunden);
            if (left <= 0) return Blocked(BlockReason.Budget);
            remaining = Math.Min(remaining, left);
        }

        return Allowed(remaining);
    }

    /// <summary>
    /// Schenkt dem Kind eine kostenlose Minute. Hat es schon eine, gibt es keine zweite —
    /// die kommt nächsten Tag wieder.
    /// </summary>
    public static ScreenTimeGrant? TryOneMoreMinute(ScreenTimePolicy p, ScreenTimeLedger ledger, IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now, string? app,
        long andereSekunden = 0)
    {
        var d = Evaluate(p, ledger, grants, now, app, uebersicht: false, andereSekunden);
        // Only a block grants the extra minute, and a pause never does.
        if (d.State != UsageState.Blocked || d.Reason == BlockReason.Paused) return null;

        var date = p.LocalDate(now);
        // This allows at most one such grant per local day.
        return grants.Any(g => g.Kind == GrantKind.OneMoreMinute && g.Day == date)
            ? null
            : ScreenTimeGrant.OneMore(p, now);
    }

    // ---- Zeitplan -------------------------------------------------------

    /// <summary>
    /// Ob gerade Ruhezeit ist oder der Zeitplan keine Nutzung erlaubt – unabhängig von Freigaben.
    /// </summary>
    internal static bool SperreAktiv(ScreenTimePolicy p, DateTimeOffset now)
    {
        var local = p.ToLocal(now);
        var date = DateOnly.FromDateTime(local.DateTime);
        return DowntimeBegin(p, date, now) is not null
            || !ScheduleAllows(p, date, TimeOnly.FromDateTime(local.DateTime), null, irgendeine: true);
    }

    /// <summary>
    /// Ob der Zeitplan die Kategorie jetzt erlaubt. Hat der Tag keine Fenster, ist alles erlaubt;
    /// hat er welche, aber keines läuft gerade, nichts.
    /// </summary>
    static bool ScheduleAllows(ScreenTimePolicy p, DateOnly date, TimeOnly time, string? category, bool irgendeine = false)
    {
        var schedule = p.ScheduleFor(date);

        // A window whose end is earlier than its start crosses midnight. Today it runs from its
        // start onward, and yesterday's such window still runs before its end today.
        var active = schedule.Where(w => w.End < w.Start ? time >= w.Start : time >= w.Start && time < w.End)
                             .Concat(p.ScheduleFor(date.AddDays(-1)).Where(w => w.End < w.Start && time < w.End))
                             .ToList();

        // If no window is running, use is allowed only on a day with no windows at all.
        if (active.Count == 0) return schedule.Count == 0;

        // Für die Übersicht genügt eine Kategorie, die in allen laufenden Fenstern erlaubt ist.
        return irgendeine
            ? active.Skip(1).Aggregate(new HashSet<string>(active[0].AllowedCategories), (a, w) => { a.IntersectWith(w.AllowedCategories); return a; }).Count > 0
            : category is not null && active.All(w => w.AllowedCategories.Contains(category));
    }

    static long? SecondsUntilScheduleBlock(ScreenTimePolicy p, DateTimeOffset now, string? category,
        bool irgendeine = false)
    {
        var local = p.ToLocal(now);
        var date = DateOnly.FromDateTime(local.DateTime);
        var today = p.ScheduleFor(date);
        var yesterday = p.ScheduleFor(date.AddDays(-1));

        // Without windows today or a window carried over from yesterday, the schedule sets no
        // limit.
        if (today.Count == 0 && !yesterday.Any(w => w.End < w.Start)) return null;

        var zone = p.Zone();
        // Crossing windows add only their start here. Their end falls tomorrow and is covered by
        // dayEnd.
        var times = today.SelectMany(w => w.End < w.Start ? new[] { w.Start } : new[] { w.Start, w.End })
                         .Concat(yesterday.Where(w => w.End < w.Start).Select(w => w.End));
        var dayEnd = LocalInstants(date.AddDays(1).ToDateTime(TimeOnly.MinValue), zone).Min();
        var candidates = times.SelectMany(t => LocalInstants(date.ToDateTime(t), zone))
                              .Concat(OffsetTransitions(now, dayEnd, zone))
                              .Append(dayEnd);

        // The first boundary after now where the schedule stops allowing use gives the rounded-up
        // seconds left. If no boundary today blocks, the result is null.
        foreach (var t in candidates.Where(t => t > now).Distinct().Order())
        {
            var l = p.ToLocal(t);
            if (!ScheduleAllows(p, DateOnly.FromDateTime(l.DateTime), TimeOnly.FromDateTime(l.DateTime), category, irgendeine))
                return (long)Math.Ceiling((t - now).TotalSeconds);
        }
        return null;
    }

    // ---- Zeitzonensprünge -----------------------------------------------
    // Die Zone kann springen; darum kommen Grenzen relativ (Sekunden ab jetzt)
    // und Zeitpunkte als Instant zurück.

    /// <summary>Die UTC-Instants, an denen die Ortszeit die behauptete Lokalzeit zeigt.</summary>
    static IEnumerable<DateTimeOffset> LocalInstants(DateTime local, TimeZoneInfo zone)
    {
        if (zone.IsInvalidTime(local))
        {
            // A local time in a forward jump does not exist. Seconds are dropped, then the time
            // moves forward minute by minute to the first valid time.
            local = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0);
            while (zone.IsInvalidTime(local)) local = local.AddMinutes(1);
        }
        // An ambiguous local time in a backward jump gives two instants, one for each offset.
        var offsets = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local) : [zone.GetUtcOffset(local)];
        return offsets.Select(offset => new DateTimeOffset(local, offset));
    }

    /// <summary>Uhrzeitsprünge der Zone zwischen zwei Zeitpunkten, stündlich geprüft und auf den Tick genau.</summary>
    static IEnumerable<DateTimeOffset> OffsetTransitions(DateTimeOffset from, DateTimeOffset to, TimeZoneInfo zone)
    {
        // Hourly steps. The last step is cut short at the end point, so no check goes past it.
        for (var a = from; a < to; a = a.AddHours(1) < to ? a.AddHours(1) : to)
        {
            var b = a.AddHours(1) < to ? a.AddHours(1) : to;
            var offset = zone.GetUtcOffset(a);
            if (offset == zone.GetUtcOffset(b))
                continue;
            // Per Binärsuche auf Tickebene eingrenzen, bis die Sprungstelle feststeht
            var lo = a.UtcTicks;
            var hi = b.UtcTicks;
            while (hi - lo > 1)
            {
                var mid = lo + (hi - lo) / 2;
                // lo keeps the old offset and hi reaches the first tick with the new offset. hi is
                // the instant of the change.
                if (zone.GetUtcOffset(new DateTimeOffset(mid, TimeSpan.Zero)) == offset) lo = mid;
                else hi = mid;
            }
            yield return new DateTimeOffset(hi, TimeSpan.Zero);
        }
    }

    static UsageDecision Blocked(BlockReason r) => new(UsageState.Blocked, r, 0);

    static UsageDecision Allowed(long remaining) => new(UsageState.Allowed, BlockReason.None, remaining, WarningFor(remaining));

    /// <summary>Warnstufe für die verbleibenden Sekunden.</summary>
    static UsageWarning WarningFor(long remaining) => remaining switch
    {
        <= 60 => UsageWarning.OneMinute,
        <= 300 => UsageWarning.FiveMinutes,
        <= 900 => UsageWarning.FifteenMinutes,
        _ => UsageWarning.None,
    };

    /// <summary>
    /// Rounds up, so a partial second still counts as one.
    /// </summary>
    static long SecondsUntil(DateTimeOffset t, DateTimeOffset now) => (long)Math.Ceiling((t - now).TotalSeconds);

    /// <summary>
    /// Sekunden bis zum Ende der Freigabe, höchstens bis zum nächsten Beginn einer Ruhezeit.
    /// </summary>
    static long UntilDowntime(ScreenTimePolicy p, DateOnly date, DateTimeOffset now, DateTimeOffset grantEnd)
    {
        var next = NextDowntimeBegin(p, date, now);
        // A grant never reaches past the next downtime start.
        return next is not null && next.Value < grantEnd
            ? SecondsUntil(next.Value, now)
            : SecondsUntil(grantEnd, now);
    }


    /// <summary>Ob das Ruhefenster an diesem Tag an eben diesem Zeitpunkt gerade läuft.</summary>
    static bool OccurrenceActive(ScreenTimePolicy p, TimeWindow w, DateOnly day, DateTimeOffset t)
    {
        var l = p.ToLocal(t);
        var date = DateOnly.FromDateTime(l.DateTime);
        var time = TimeOnly.FromDateTime(l.DateTime);
        // On the next day a crossing window still runs before its end. A non-crossing window runs
        // only on its own day.
        return date == day
            ? (w.CrossesMidnight ? time >= w.Start : time >= w.Start && time < w.End)
            : w.CrossesMidnight && date == day.AddDays(1) && time < w.End;
    }

    /// <summary>
    /// Ob <paramref name="w"/> an diesem Tag genau zu diesem Zeitpunkt beginnt: es läuft jetzt,
    /// einen Tick davor aber noch nicht.
    /// </summary>
    static bool Begins(ScreenTimePolicy p, TimeWindow w, DateOnly day, DateTimeOffset t) =>
        OccurrenceActive(p, w, day, t) && !OccurrenceActive(p, w, day, t.AddTicks(-1));

    /// <summary>
    /// Die Zeitpunkte, an denen <paramref name="w"/> an diesem Tag beginnen könnte: die Startzeit
    /// in Ortszeit und jeder Zonensprung, der einen übersprungenen Beginn verschiebt.
    /// </summary>
    static IEnumerable<DateTimeOffset> BeginCandidates(TimeWindow w, DateOnly day,
        TimeZoneInfo zone, IEnumerable<DateTimeOffset> jumps)
        => LocalInstants(day.ToDateTime(w.Start), zone).Concat(jumps);

    /// <summary>
    /// Wann das gerade laufende Ruhefenster begonnen hat; null, wenn keines läuft.
    /// Laufen mehrere, zählt der späteste Beginn.
    /// </summary>
    static DateTimeOffset? DowntimeBegin(ScreenTimePolicy p, DateOnly date, DateTimeOffset now)
    {
        var zone = p.Zone();
        List<DateTimeOffset>? jumps = null;
        DateTimeOffset? best = null;
        // Yesterday is included because a crossing window started yesterday may still be running.
        foreach (var day in new[] { date.AddDays(-1), date })
            foreach (var w in p.RulesFor(day).Downtime)
                if (OccurrenceActive(p, w, day, now))
                {
                    // Zonensprünge nur einmal und nur bei Bedarf ermitteln.
                    jumps ??= OffsetTransitions(LocalInstants(date.AddDays(-1).ToDateTime(TimeOnly.MinValue), zone).Min(), now, zone).ToList();
                    // A start can be shifted by a jump. If no candidate shows a real start, now is
                    // taken as the start.
                    var b = BeginCandidates(w, day, zone, jumps).Where(c => c <= now && Begins(p, w, day, c))
                        .DefaultIfEmpty(now).Max();
                    // The latest start is kept, so grants issued during an earlier overlapping
                    // window do not lift a later one.
                    if (best is null || b > best.Value) best = b;
                }
        return best;
    }

    /// <summary>
    /// Wann nach jetzt das nächste Ruhefenster beginnt – betrachtet vom Vortag bis zum Folgetag.
    /// </summary>
    static DateTimeOffset? NextDowntimeBegin(ScreenTimePolicy p, DateOnly date, DateTimeOffset now)
    {
        var zone = p.Zone();
        // Jumps are collected up to the start of the day after tomorrow, covering every window
        // start checked below.
        var jumps = OffsetTransitions(now, LocalInstants(date.AddDays(2).ToDateTime(TimeOnly.MinValue), zone).Min(), zone).ToList();
        DateTimeOffset? best = null;
        // Candidates before now are skipped. Yesterday matters only for starts pushed later by a
        // jump.
        foreach (var day in new[] { date.AddDays(-1), date, date.AddDays(1) })
            foreach (var w in p.RulesFor(day).Downtime)
                foreach (var c in BeginCandidates(w, day, zone, jumps))
                    if (c > now && (best is null || c < best.Value) && Begins(p, w, day, c)) best = c;
        return best;
    }

    static long? SecondsUntilDowntime(DayRules rules, TimeOnly t)
    {
        long? best = null;
        foreach (var w in rules.Downtime)
            if (w.Start > t)
            {
                // Seconds are truncated, and only windows still starting later today count.
                var secs = (long)(w.Start - t).TotalSeconds;
                best = best is null ? secs : Math.Min(best.Value, secs);
            }
        return best;
    }

    /// <summary>
    /// Wall-clock difference without zone jumps. Example: 23:30:00 gives 1800.
    /// </summary>
    static long SecondsUntilMidnight(DateTimeOffset local) => (long)(local.Date.AddDays(1) - local.DateTime).TotalSeconds;
}
