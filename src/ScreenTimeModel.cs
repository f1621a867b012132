/*
 * Models a screen-time policy as plain data. Each day kind, school or weekend, has a budget,
 * downtime windows, per-category minute limits and a named schedule, and the policy adds per-date
 * schedule overrides, always-allowed apps and an app-to-category map. The day kind comes from
 * WeekendDays, and a date override takes precedence over the day's schedule. App names are
 * compared after normalizing to a lowercase file name. The lookups dereference School, Weekend and
 * the collections without null checks, so they rely on a policy that passed Validate.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix;

// Bildschirmzeit-Modelle: reine Policy-Abbildung, ohne Datei- oder UI-Abhängigkeit.

public sealed record TimeWindow(TimeOnly Start, TimeOnly End)
{
    /// <summary>
    /// The derived flag stays out of the JSON. For example, 22:00–06:00 gives true, while equal
    /// start and end gives false.
    /// </summary>
    [JsonIgnore]
    public bool CrossesMidnight { get { return End < Start; } }
}

public sealed record ScheduleWindow(string Name, TimeOnly Start, TimeOnly End, HashSet<string> AllowedCategories);

public sealed class DayRules
{
    public int? BudgetMinutes { get; set; }
    public List<TimeWindow> Downtime { get; set; } = new List<TimeWindow>();
    public Dictionary<string, int> CategoryMinutes { get; set; } = new Dictionary<string, int>();
    public List<ScheduleWindow> Schedule { get; set; } = new List<ScheduleWindow>();
}

public sealed class ScreenTimePolicy
{
    public int Version { get; set; }
    public string TimeZoneId { get; set; }
    public DayRules School { get; set; }
    public DayRules Weekend { get; set; }
    public List<DayOfWeek> WeekendDays { get; set; } = new List<DayOfWeek> { DayOfWeek.Saturday, DayOfWeek.Sunday };
    public Dictionary<DateOnly, List<ScheduleWindow>> ScheduleOverrides { get; set; } = new Dictionary<DateOnly, List<ScheduleWindow>>();
    public IReadOnlyList<ScheduleWindow> ScheduleFor(DateOnly d)
    {
        List<ScheduleWindow> schedule;
        // An override for the date replaces the day's schedule entirely, even when its list is
        // empty.
        if (ScheduleOverrides.TryGetValue(d, out schedule)) return schedule;
        return RulesFor(d).Schedule;
    }
    public HashSet<string> AlwaysAllowed { get; set; } = new HashSet<string>();
    public Dictionary<string, string> AppCategories { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Only the weekday of the given date matters, so callers must pass the local date, for example
    /// from LocalDate.
    /// </summary>
    public DayKind KindOf(DateOnly d) { return WeekendDays.Contains(d.DayOfWeek) ? DayKind.Weekend : DayKind.School; }
    public DayRules RulesFor(DateOnly d) { return KindOf(d) == DayKind.School ? School : Weekend; }

    public TimeZoneInfo Zone() { return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId); }
    public DateTimeOffset ToLocal(DateTimeOffset t) { return TimeZoneInfo.ConvertTime(t, Zone()); }
    /// <summary>
    /// Converts to the policy zone before taking the date, so 23:30 UTC already falls on the next
    /// date in a zone at UTC+2.
    /// </summary>
    public DateOnly LocalDate(DateTimeOffset t) { return DateOnly.FromDateTime(ToLocal(t).DateTime); }

    public static string NormalizeApp(string app)
    {
        // For example, " C:\Apps\Game.EXE " becomes "game.exe", and null or whitespace becomes an
        // empty string.
        return string.IsNullOrWhiteSpace(app) ? "" : Path.GetFileName(app.Trim()).ToLowerInvariant();
    }

    public bool IsAlwaysAllowed(string app)
    {
        string a = NormalizeApp(app);
        if (a.Length == 0) return false;
        // Stored entries are normalized on every call, so the list may hold paths or mixed case,
        // and an empty app name never matches.
        return AlwaysAllowed.Any(x => NormalizeApp(x) == a);
    }

    public string CategoryOf(string app)
    {
        string a = NormalizeApp(app);
        // A linear scan in dictionary order; if two keys normalize to the same name, the first one
        // enumerated wins, and an unmapped app yields null.
        foreach (KeyValuePair<string, string> kv in AppCategories)
            if (NormalizeApp(kv.Key) == a) return kv.Value;
        return null;
    }

    public bool Validate(out string error)
    {
        error = null;
        // Checks run in a fixed order, and the first failure sets its message and returns false;
        // on success error stays null.
        if (Version < 1) { error = "Version fehlt"; return false; }
        if (string.IsNullOrWhiteSpace(TimeZoneId) || !TimeZoneOk()) { error = "Zeitzone unbekannt"; return false; }
        if (WeekendDays == null || WeekendDays.Any(d => !Enum.IsDefined(d))) { error = "Wochentage ungueltig"; return false; }
        if (AppCategories == null || AppCategories.Any(a => string.IsNullOrWhiteSpace(a.Key) || string.IsNullOrWhiteSpace(a.Value)))
        { error = "App-Kategorien ungueltig"; return false; }
        if (School == null || Weekend == null
            || !ValidSchedule(School.Schedule) || !ValidSchedule(Weekend.Schedule)
            || ScheduleOverrides == null || ScheduleOverrides.Count > 366
            || ScheduleOverrides.Values.Any(s => !ValidSchedule(s)))
        { error = "Zeitplan ungültig"; return false; }
        if (AlwaysAllowed == null || AlwaysAllowed.Count > 200
            || AlwaysAllowed.Any(string.IsNullOrWhiteSpace))
        { error = "Liste Immer erlaubt ungültig"; return false; }
        foreach (DayRules d in new[] { School, Weekend })
        {
            // A null budget fails both comparisons and passes, meaning no daily budget is set.
            if (d.BudgetMinutes is < 0 or > 1440)
            { error = "Tagesbudget muss zwischen 0 und 24 Stunden liegen"; return false; }
            if (d.CategoryMinutes == null || d.CategoryMinutes.Count > 32
                || d.CategoryMinutes.Any(c => string.IsNullOrWhiteSpace(c.Key) || c.Key.Length > 80
                    || c.Key != c.Key.Trim() || c.Value is < 0 or > 1440))
            { error = "Kategorielimit ungültig (höchstens 32 Kategorien, Namen bis 80 Zeichen, 0–1440 Minuten)"; return false; }
            // Downtime windows may cross midnight but must not be zero-length, and overlaps
            // between them are not checked.
            if (d.Downtime == null || d.Downtime.Count > 10 || d.Downtime.Any(w => w == null || w.Start == w.End))
            { error = "Auszeit ungültig"; return false; }
        }
        return true;
    }

    private static bool ValidSchedule(List<ScheduleWindow> schedule)
    {
        // Höchstens 32 Fenster, Namen eindeutig und ohne Überschneidung.
        if (schedule == null || schedule.Count > 32) return false;
        HashSet<string> namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<(long From, long To)> zeitfenster = new List<(long, long)>();
        foreach (ScheduleWindow w in schedule)
        {
            // Names are compared trimmed and case-insensitively, so "Schule" and " schule" count
            // as duplicates.
            if (w == null || string.IsNullOrWhiteSpace(w.Name) || w.Name.Length > 80 || !namen.Add(w.Name.Trim())
                || w.Start == w.End || w.AllowedCategories == null || w.AllowedCategories.Count > 32
                || w.AllowedCategories.Any(c => string.IsNullOrWhiteSpace(c) || c.Length > 80)) return false;
            // Das Fenster liegt als Block auf der Zeitachse; über Mitternacht reicht es bis zum Tagesende
            // und am Tagesanfang bis zu seinem Ende.
            if (w.End > w.Start) zeitfenster.Add((w.Start.Ticks, w.End.Ticks));
            else
            {
                // The first piece ends at 24 h, e.g. 22:00–02:00 becomes 22:00–24:00 plus
                // 00:00–02:00.
                zeitfenster.Add((w.Start.Ticks, TimeSpan.TicksPerDay));
                // A window ending exactly at 00:00 adds only the first piece, because a 0–0 piece
                // would be empty.
                if (w.End.Ticks > 0) zeitfenster.Add((0, w.End.Ticks));
            }
        }
        List<(long From, long To)> sortiert = zeitfenster.OrderBy(r => r.From).ToList();
        // Because the pieces are sorted by start, comparing each with its predecessor finds any
        // overlap, while touching windows such as 08:00–12:00 and 12:00–14:00 pass.
        for (int i = 1; i < sortiert.Count; i++) if (sortiert[i].From < sortiert[i - 1].To) return false;
        return true;
    }

    private bool TimeZoneOk()
    {
        // Only the two lookup failures map to false; any other exception propagates out of
        // Validate.
        try { Zone(); return true; }
        catch (TimeZoneNotFoundException) { return false; }
        catch (InvalidTimeZoneException) { return false; }
    }
}
