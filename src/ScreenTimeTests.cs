/*
 * Checks the screen-time rules without a test framework and reports the result as an exit code.
 * Each group builds its own policies, ledgers, grants, clocks or preview simulations and runs them
 * through ScreenTimeEngine, ScreenTimeLedger, TrustedClock, ScreenTimeRequests, the preview host
 * or the background guard. Every expectation goes through Check, which updates two static counters
 * that all groups share. Ausfuehren resets those counters, runs the groups in a fixed order,
 * passes Check to two further suites and returns 0 only if nothing failed. L turns wall-clock
 * strings into offsets of the rule zone, so expected remaining seconds are real durations even
 * across clock changes.
 */
using System.Globalization;
using System.Text.Json;

namespace FenvaRix;

// Eingebauter Selbsttest ohne Testframework. Gibt Punktestand und Exit-Code 0/1 aus.
public static class ScreenTimeTests
{
    /// <summary>
    /// Running totals shared by every group and by the two suites that receive Check. Ausfuehren
    /// zeroes them first, so a second run in the same process starts again from 0/0.
    /// </summary>
    private static int count, failed;
    /// <summary>
    /// Records one expectation. Every call adds to count, and only a false result adds to failed.
    /// The result line is printed either way, with an OK or FEHL marker padded to the same width so
    /// the names line up.
    /// </summary>
    private static void Check(string name, bool ok)
    {
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Resolved once, when the class is first used. If the zone id is unknown,
    /// FindSystemTimeZoneById throws at that point, before any check runs.
    /// </summary>
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
    /// <summary>
    /// Parses a wall-clock string and attaches the offset the rule zone has at that wall time, e.g.
    /// a November afternoon gets +01:00 and a July time +02:00. For a wall time the zone repeats or
    /// skips, GetUtcOffset gives the standard offset. Checks that need the first pass of a repeated
    /// hour therefore build the offset themselves.
    /// </summary>
    private static DateTimeOffset L(string local) { var d = DateTime.Parse(local); return new DateTimeOffset(d, Madrid.GetUtcOffset(d)); }
    /// <summary>
    /// Builds a fresh policy on each call, so groups can change it freely. School days allow 120
    /// minutes with a 21:00-07:00 downtime and a 60-minute limit for the games category; weekends
    /// allow 180 minutes with 22:30-08:00. Two processes are always allowed and two are mapped to
    /// categories. Passing null for a budget leaves that day kind without a daily budget.
    /// </summary>
    private static ScreenTimePolicy Policy(int? school = 120, int? weekend = 180) => new()
    {
        Version = 1, TimeZoneId = "Europe/Madrid",
        School = new DayRules { BudgetMinutes = school, Downtime = new List<TimeWindow> { new(new TimeOnly(21, 0), new TimeOnly(7, 0)) }, CategoryMinutes = new() { ["Spiele"] = 60 } },
        Weekend = new DayRules { BudgetMinutes = weekend, Downtime = new List<TimeWindow> { new(new TimeOnly(22, 30), new TimeOnly(8, 0)) } },
        AlwaysAllowed = new HashSet<string> { "calc.exe", "lernapp.exe" },
        AppCategories = new Dictionary<string, string> { ["minecraft.exe"] = "Spiele", ["chrome.exe"] = "Web" }
    };

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise. The order of the groups only matters for
    /// the shared counters, since each group builds its own policies and simulations.
    /// </summary>
    public static int Ausfuehren()
    {
        // The chained assignment resets both counters to zero in one statement.
        count = failed = 0;
        PreviewAppAssignments();
        PreviewCategories();
        PreviewSchedules();
        PreviewScheduleDates();
        CategoryCatalog();
        Rules();
        Schedules();
        SpecialSchedules();
        OvernightSchedules();
        ScheduleDst();
        ScheduleValidation();
        Accounting();
        UnlimitedAccounting();
        PreviewAccounting();
        Clock();
        Grants();
        Requests();
        Persistence();
        SperrzeitBleibt();
        SperrzeitSommerzeit();
        SperrzeitWaechter();
        // The two further suites report through the same Check method group, so their results land
        // in the same totals and exit code.
        GemeinsameZeitTests.Ausfuehren(Check);
        NaechsteZeitTests.Ausfuehren(Check);
        // Prints passed over total, e.g. 140/142 when two checks failed.
        Console.WriteLine($"Bildschirmzeit-Selbsttest: {count - failed}/{count} bestanden");
        return failed == 0 ? 0 : 1;
    }

    // App-Zuordnungen in der lokalen Vorschau: Wirkung im Snapshot, Ablehnung ungültiger Namen
    // und atomare Fehler.
    private static void PreviewAppAssignments()
    {
        // A fixed afternoon on a school day, well before the 21:00 downtime, so only category and
        // schedule rules decide the outcomes below.
        var now = L("2026-11-04 16:00"); var sim = new VorschauHost.FamilySim(() => now);
        // Gives the child a custom category with a 0-minute limit, so any process mapped into it
        // is blocked at once.
        sim.SetRule("olivia", new("schule", 120, null, "21:00", "07:00", false, new() { ["Eigene Kategorie"] = 0 }));
        // SetAppCategory returns null on success and a non-null result when it rejects the change.
        // The mixed-case name ends up under its lower-case key, and the 0-minute category turns
        // the status reason to Category.
        Check("App-Zuordnung: eigene Kategorie wird durch vorhandenes Limit wirksam",
            sim.SetAppCategory("olivia", new("Chrome.exe", "Eigene Kategorie")) is null &&
            Kind("olivia").GetProperty("grund").GetString() == "Category" &&
            Kind("olivia").GetProperty("appKategorien").GetProperty("chrome.exe").GetString() == "Eigene Kategorie");
        // Mappings are kept per child: the other preview child still has its browser under Web and
        // stays allowed.
        Check("App-Zuordnung: anderes Kind bleibt unverändert",
            Kind("vinzent").GetProperty("appKategorien").GetProperty("chrome.exe").GetString() == "Web" &&
            Kind("vinzent").GetProperty("status").GetString() == "Allowed");
        // A null category removes the mapping. The browser then falls under no category limit, and
        // the full 120-minute budget shows as 7200 remaining seconds.
        Check("App-Zuordnung: Entfernen lässt Tageslimit bestehen",
            sim.SetAppCategory("olivia", new("chrome.exe", null)) is null &&
            !Kind("olivia").GetProperty("appKategorien").TryGetProperty("chrome.exe", out _) &&
            Kind("olivia").GetProperty("restSek").GetInt64() == 7200);

        // Baseline for the atomicity checks: each rejected call must leave the whole serialized
        // snapshot unchanged, not just the target child's mapping.
        var before = JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options);
        // The rejected names cover null, empty, relative and absolute paths, a missing or
        // space-padded .exe suffix, a bare suffix, a wildcard, a control character and a
        // 125-character name.
        foreach (var invalid in new string?[] { null, "", "../chrome.exe", @"C:\Apps\chrome.exe",
            "chrome", "chrome.exe ", ".exe", "x*.exe", "x\n.exe", new string('x', 121) + ".exe" })
            Check("App-Zuordnung: ungültiger Prozessname atomar abgelehnt: " + JsonSerializer.Serialize(invalid),
                sim.SetAppCategory("olivia", new(invalid, "Spiele")) is not null &&
                JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options) == before);
        // Category names are rejected when empty, blank, padded with spaces, ending in a newline
        // or 81 characters long.
        foreach (var invalid in new[] { "", " ", " Web", "Web ", "Web\n", new string('x', 81) })
            Check("App-Zuordnung: ungültige Kategorie atomar abgelehnt: " + JsonSerializer.Serialize(invalid),
                sim.SetAppCategory("olivia", new("chrome.exe", invalid)) is not null &&
                JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options) == before);
        // An unknown child id is refused instead of creating a new child.
        Check("App-Zuordnung: unbekanntes Kind abgelehnt",
            sim.SetAppCategory("fremd", new("chrome.exe", "Web")) is not null);

        // Records 30 minutes of web use while the browser is mapped to Web, then moves the browser
        // to the custom category. The daily total must stay at 30.
        sim.SetAppCategory("olivia", new("chrome.exe", "Web")); sim.Action("olivia", "web30");
        sim.SetAppCategory("olivia", new("chrome.exe", "Eigene Kategorie"));
        Check("App-Zuordnung: Umkategorisierung löscht weder Tagesverbrauch noch frühere Kategoriezeit",
            Kind("olivia").GetProperty("genutztMin").GetInt64() == 30);
        // Web now gets a 30-minute limit and the browser goes back to Web. The 30 minutes booked
        // under Web earlier still count there, so Web is used up and the reason becomes Category.
        // This rule lists only Web, so the custom category no longer has a limit.
        sim.SetRule("olivia", new("schule", 120, null, "21:00", "07:00", false, new() { ["Web"] = 30 }));
        sim.SetAppCategory("olivia", new("chrome.exe", "Web"));
        Check("App-Zuordnung: zurück zur alten Kategorie gilt deren erhaltener Verbrauch",
            Kind("olivia").GetProperty("grund").GetString() == "Category");
        // Removes the browser's mapping again before the schedule checks.
        sim.SetAppCategory("olivia", new("chrome.exe", null));

        // A 14:00-20:00 window admits only the custom category. At 16:00 the unmapped browser
        // belongs to no admitted category and is blocked with reason Schedule, so removing a
        // mapping does not get past a schedule.
        sim.SetSchedule("olivia", new("schule", new() { new("Eigene Zeit", new TimeOnly(14, 0), new TimeOnly(20, 0), new HashSet<string> { "Eigene Kategorie" }) }, false));
        Check("App-Zuordnung: Entfernen umgeht Zeitplan nicht", Kind("olivia").GetProperty("grund").GetString() == "Schedule");
        // Mapping the browser into the custom category lets the window admit it. Since that
        // category lost its limit with the Web-only rule, the status is Allowed.
        Check("App-Zuordnung: eigene Kategorie ist im Zeitplan verwendbar",
            sim.SetAppCategory("olivia", new("chrome.exe", "Eigene Kategorie")) is null && Kind("olivia").GetProperty("status").GetString() == "Allowed");

        // Die Zuordnungsliste ist auf 200 Apps begrenzt und bleibt atomar.
        while (Kind("olivia").GetProperty("appKategorien").EnumerateObject().Count() < 200)
            sim.SetAppCategory("olivia", new($"zusatz{Kind("olivia").GetProperty("appKategorien").EnumerateObject().Count()}.exe", "Spiele"));
        // The loop above names each filler process after the current map size, so every name is
        // new and each call adds one entry until the map holds 200. This snapshot is the baseline
        // for the 201st attempt.
        before = JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options);
        Check("App-Zuordnung: 201. App wird ohne Teiländerung abgelehnt",
            sim.SetAppCategory("olivia", new("zuviel.exe", "Web")) is not null &&
            JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options) == before);
        // Changing the category of an app that is already mapped does not grow the map, so it
        // still passes at the 200 cap.
        Check("App-Zuordnung: vorhandene App an Kapazitätsgrenze noch änderbar",
            sim.SetAppCategory("olivia", new("chrome.exe", "Web")) is null);
        // Removing one entry frees a slot for a new name, and the count returns to 200.
        Check("App-Zuordnung: Entfernen gibt Platz frei",
            sim.SetAppCategory("olivia", new("chrome.exe", null)) is null &&
            sim.SetAppCategory("olivia", new("neu.exe", "Web")) is null &&
            Kind("olivia").GetProperty("appKategorien").EnumerateObject().Count() == 200);

        // Serializes a fresh snapshot on every call, so each property read sees the state after
        // the latest action. Single throws if the id is missing or appears twice.
        JsonElement Kind(string id = "olivia") =>
            JsonSerializer.SerializeToElement(sim.Snapshot(), ScreenTimeJson.Options).GetProperty("kinder")
                .EnumerateArray().Single(k => k.GetProperty("id").GetString() == id);
    }

    // Die Vorschau validiert die Kindregel atomar und füllt für die Anzeige aus ihrer Kategorieliste
    // Spiele/Web zurück.
    private static void PreviewCategories()
    {
        // A fixed school-day afternoon; the simulation reads it through the lambda below.
        var now = L("2026-11-04 16:00");
        var sim = new VorschauHost.FamilySim(() => now);
        // Five category limits, including a 0-minute games limit and a 10-minute Web limit. They
        // replace the legacy games value of 60 that RegelMitKategorien always sends.
        var kategorien = new Dictionary<string, int> { ["Spiele"] = 0, ["Unterhaltung"] = 15, ["Soziale Netzwerke"] = 30, ["Eigene Kategorie"] = 45, ["Web"] = 10 };
        // Games are blocked by their 0-minute limit. The browser is mapped to Web and has 600
        // seconds left, because 10 Web minutes are less than the 120-minute budget.
        Check("Kategorie-Editor: alle Kategorien ersetzen Spiele-Altwert und begrenzen Web/Spiele",
            sim.SetRule("olivia", RegelMitKategorien(kategorien)) is null &&
            Kind().GetProperty("spieleGrund").GetString() == "Category" && Kind().GetProperty("restSek").GetInt64() == 600);
        // The snapshot lists each category limit on its own, and this edit adds no Web entry to
        // the other child's rule.
        Check("Kategorie-Editor: vollständige unabhängige Limits im Snapshot",
            Kind().GetProperty("regeln")[0].TryGetProperty("kategorien", out var ev) &&
            ev.GetProperty("Eigene Kategorie").GetInt32() == 45 && ev.GetProperty("Unterhaltung").GetInt32() == 15 &&
            !Kind("vinzent").GetProperty("regeln")[0].GetProperty("kategorien").TryGetProperty("Web", out _));

        // Baseline for the rejections below: each invalid map must leave the serialized snapshot
        // identical.
        var original = JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options);
        // Each invalid map is rejected as a whole: a negative limit, 1441 minutes (one past 24
        // hours), an empty, 81-character or space-padded name, and 33 categories.
        foreach (var (name, value) in new[] {
            ("negatives Limit", new Dictionary<string, int> { ["Web"] = -1 }),
            ("mehr als 24 Stunden", new Dictionary<string, int> { ["Web"] = 1441 }),
            ("leerer Name", new Dictionary<string, int> { [""] = 10 }),
            ("zu langer Name", new Dictionary<string, int> { [new string('x', 81)] = 10 }),
            ("unsichtbare Randzeichen", new Dictionary<string, int> { [" Web "] = 10 }),
            ("zu viele Kategorien", Enumerable.Range(0, 33).ToDictionary(i => "Kategorie " + i, _ => 10)) })
            Check("Kategorie-Editor: " + name + " atomar abgelehnt",
                sim.SetRule("olivia", RegelMitKategorien(value)) is not null && JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options) == original);

        // Die bereits gemessene Web-Zeit wird sofort unter dem neuen Web-Limit ausgewertet.
        sim.Action("olivia", "web30");
        // The 30 Web minutes just recorded are already over the 10-minute Web limit, so the
        // browser is blocked at once without saving the rule again.
        Check("Kategorie-Editor: Limit wirkt auf bereits gemessene Kategoriezeit", Kind().GetProperty("grund").GetString() == "Category");
        // An empty map removes all category limits but keeps the day's usage: 30 of 120 minutes
        // used leaves 90 minutes, i.e. 5400 seconds.
        Check("Kategorie-Editor: leere Liste entfernt Kategorie-Limits, nicht Tagesverbrauch",
            sim.SetRule("olivia", RegelMitKategorien(new Dictionary<string, int>())) is null &&
            Kind().GetProperty("status").GetString() == "Allowed" && Kind().GetProperty("genutztMin").GetInt64() == 30 && Kind().GetProperty("restSek").GetInt64() == 5400);
        // With no games entry, the legacy games limit is reported as JSON null. A 0 would read as
        // a blocking limit, as the 0-minute games case above shows.
        Check("Kategorie-Editor: fehlendes Spiele-Limit wird nicht als null Minuten ausgegeben",
            Kind().GetProperty("spieleLimitMin").ValueKind == JsonValueKind.Null);

        // Saves a 0-minute Web limit for weekend days only. The school-day rule, which now has no
        // limits, keeps the browser allowed.
        sim.SetRule("olivia", RegelMitKategorien(new Dictionary<string, int> { ["Web"] = 0 }, "wochenende"));
        Check("Kategorie-Editor: Wochenende getrennt, Schultag bleibt frei", Kind().GetProperty("status").GetString() == "Allowed");
        // Switches the simulation to its Saturday preset, where the weekend Web limit applies.
        sim.SetClock("samstag");
        Check("Kategorie-Editor: Wochenendlimit wird am Samstag wirksam", Kind().GetProperty("grund").GetString() == "Category");
        // Returns to the afternoon preset for the remaining checks.
        sim.SetClock("nachmittag");

        // The rule is saved from this map, and the caller changes the map right afterwards.
        var quelle = new Dictionary<string, int> { ["Web"] = 7 };
        sim.SetRule("olivia", new("schule", 120, null, "21:00", "07:00", false, quelle));
        quelle["Web"] = 0; // Die Simulation darf nicht an der übergebenen Aufrufliste hängen.
        // 420 seconds are the 7 minutes passed in. Had the simulation kept a reference to the
        // caller's map, the later change to 0 would show 0 remaining.
        Check("Kategorie-Editor: keine veränderbare Referenz zur übergebenen Kontingentliste", Kind().GetProperty("restSek").GetInt64() == 420);

        // Eine hohe Kategorie umgeht keinen strengeren Zeitplan; der alte Spiele-Wert bleibt kompatibel.
        sim.SetSchedule("olivia", new("schule", new() { new("Spielezeit", new TimeOnly(14, 0), new TimeOnly(20, 0), new HashSet<string> { "Spiele" }) }, false));
        // A 120-minute Web limit is generous, but the 14:00-20:00 window admits only games, so the
        // browser stays blocked with reason Schedule.
        sim.SetRule("olivia", RegelMitKategorien(new Dictionary<string, int> { ["Web"] = 120 }));
        Check("Kategorie-Editor: hohes Kontingent umgeht Zeitplan nicht", Kind().GetProperty("grund").GetString() == "Schedule");
        // An empty window list clears the school schedule before the legacy check.
        sim.SetSchedule("olivia", new("schule", new(), false));
        // The old contract sends a games limit of 0 and no category map. It must still be accepted
        // and block games with reason Category.
        Check("Kategorie-Editor: alter Spiele-Vertrag bleibt kompatibel",
            sim.SetRule("olivia", new("schule", 120, 0, "21:00", "07:00", false, null)) is null && Kind().GetProperty("spieleGrund").GetString() == "Category");

        JsonElement Kind(string id = "olivia") =>
            JsonSerializer.SerializeToElement(sim.Snapshot(), ScreenTimeJson.Options).GetProperty("kinder")
                .EnumerateArray().Single(k => k.GetProperty("id").GetString() == id);
    }

    // Der Editor schickt den Zeitplan je Tagesart atomar; ein Sondertag gilt nur für ein Kind und ein Datum.
    private static void PreviewSchedules()
    {
        // The time lambda captures this local variable, so reassigning now later moves the
        // simulated clock without creating a new simulation.
        var now = L("2026-11-04 16:00");
        var sim = new VorschauHost.FamilySim(() => now);
        // A single 14:00-20:00 school window that admits only games. The list is reused at the end
        // to check that the simulation copied it.
        var schul = new List<ScheduleWindow> {
            new("Nach der Schule", new TimeOnly(14,0), new TimeOnly(20,0),
                new HashSet<string> { "Spiele" }) };
        // At 16:00 the browser is outside every admitted category and blocked by the schedule,
        // games are allowed, and the other child is not affected.
        Check("Vorschau-Zeitplan: Schultag speichern sperrt Web, erlaubt Spiele",
            sim.SetSchedule("olivia", new("schule", schul, false)) is null &&
            Kind("olivia").GetProperty("grund").GetString() == "Schedule" &&
            Kind("olivia").GetProperty("spieleStatus").GetString() == "Allowed" &&
            Kind("vinzent").GetProperty("status").GetString() == "Allowed");
        // The snapshot has three plan entries. The first carries the saved window by name, and the
        // third, today's entry, reports no special plan.
        Check("Vorschau-Zeitplan: Fenster und heutiger Plan im Snapshot",
            Kind("olivia").TryGetProperty("zeitplaene", out var plan) && plan.GetArrayLength() == 3 &&
            plan[0].GetProperty("fenster")[0].GetProperty("name").GetString() == "Nach der Schule" &&
            !plan[2].GetProperty("sonderplan").GetBoolean());

        // Spiele werden verwendet; der Sonderplan ändert den Verbrauch nicht.
        sim.Action("olivia", "spiel30");
        // A today-only plan for the simulation's current local date admits only Web. The browser
        // becomes allowed and games switch to Schedule, while the 30 game minutes already used and
        // the 120-minute budget stay as they were.
        Check("Vorschau-Zeitplan: Heute-Sonderplan ändert nur Zeitplan, nicht Verbrauch oder Budget",
            sim.SetSchedule("olivia", new("heute", new() { new("Heute frei", new TimeOnly(14,0), new TimeOnly(20,0),
                new HashSet<string> { "Web" }) }, false, "2026-11-04")) is null &&
            Kind("olivia").GetProperty("status").GetString() == "Allowed" &&
            Kind("olivia").GetProperty("spieleGrund").GetString() == "Schedule" &&
            Kind("olivia").GetProperty("genutztMin").GetInt64() == 30 && Kind("olivia").GetProperty("budgetMin").GetInt32() == 120);
        // Restoring the weekly plan for today deletes the special plan, so the school window
        // blocks the browser again.
        Check("Vorschau-Zeitplan: Wochenplan wiederherstellen entfernt heutigen Sonderplan",
            sim.SetSchedule("olivia", new("heute", null, true, "2026-11-04")) is null &&
            Kind("olivia").GetProperty("grund").GetString() == "Schedule");
        // An empty window list for today is a valid special plan meaning no schedule restriction
        // today, unlike a null list.
        Check("Vorschau-Zeitplan: Leerer Sonderplan schaltet nur den heutigen Zeitplan aus",
            sim.SetSchedule("olivia", new("heute", new(), false, "2026-11-04")) is null &&
            Kind("olivia").GetProperty("status").GetString() == "Allowed");
        // Moving the captured time one day ahead reaches a date the special plan does not cover,
        // so the weekly school window applies again.
        now = now.AddDays(1);
        Check("Vorschau-Zeitplan: Sondertag endet am lokalen Datum",
            Kind("olivia").GetProperty("grund").GetString() == "Schedule");

        // Wochenende bleibt davon unabhängig und überlappende Fenster werden atomar abgelehnt.
        Check("Vorschau-Zeitplan: Wochenende getrennt änderbar",
            sim.SetSchedule("olivia", new("wochenende", new() { new("Samstag", new TimeOnly(14,0), new TimeOnly(20,0),
                new HashSet<string> { "Web" }) }, false)) is null);
        // The Saturday preset selects the weekend plan, where Web is admitted and games are not.
        sim.SetClock("samstag");
        Check("Vorschau-Zeitplan: Samstag verwendet Wochenendplan",
            Kind("olivia").GetProperty("status").GetString() == "Allowed" &&
            Kind("olivia").GetProperty("spieleGrund").GetString() == "Schedule");
        // The child's raw text before the invalid saves; every rejection below must leave it
        // identical.
        var vorher = Kind("olivia").GetRawText();
        // The windows 08:00-18:00 and 17:00-20:00 share an hour, so the whole list is refused.
        Check("Vorschau-Zeitplan: Überlappungen atomar abgelehnt",
            sim.SetSchedule("olivia", new("wochenende", new() {
                new("A", new TimeOnly(8,0), new TimeOnly(18,0), new HashSet<string> { "Web" }),
                new("B", new TimeOnly(17,0), new TimeOnly(20,0), new HashSet<string> { "Spiele" })}, false)) is not null &&
            Kind("olivia").GetRawText() == vorher);
        // Four refusals: null windows without a restore request, an unknown day kind, an unknown
        // child, and a restore request for a weekly day kind. The && chain stops at the first call
        // that is wrongly accepted, and the final comparison catches any partial change.
        Check("Vorschau-Zeitplan: Fehlende Fenster und ungültige Ziele ändern nichts",
            sim.SetSchedule("olivia", new("wochenende", null, false)) is not null &&
            sim.SetSchedule("olivia", new("morgen", new(), false)) is not null &&
            sim.SetSchedule("fremd", new("schule", new(), false)) is not null &&
            sim.SetSchedule("olivia", new("schule", new(), true)) is not null &&
            Kind("olivia").GetRawText() == vorher);

        // Die Simulation darf keine Referenz auf die übergebene Fensterliste behalten.
        sim.SetClock("nachmittag");
        // Saves the same window list again; the caller then adds Web to its own category set.
        sim.SetSchedule("olivia", new("schule", schul, false));
        schul[0].AllowedCategories.Add("Web");
        // The browser still gets Schedule, which shows the simulation keeps its own copy of the
        // category set rather than the caller's.
        Check("Vorschau-Zeitplan: Keine veränderbare Referenz zum Aufrufer",
            Kind("olivia").GetProperty("grund").GetString() == "Schedule");

        JsonElement Kind(string id = "olivia") =>
            JsonSerializer.SerializeToElement(sim.Snapshot(), ScreenTimeJson.Options).GetProperty("kinder")
                .EnumerateArray().Single(k => k.GetProperty("id").GetString() == id);
    }

    // Der Heute-Editor sendet das Datum, für das er geöffnet wurde. Die Simulation nimmt nur das aktuelle
    // Datum in der Regelzeitzone an und lehnt fehlende, veraltete oder fremd formatierte Daten ab.
    private static void PreviewScheduleDates()
    {
        // 23:30 UTC is 00:30 local time at +01:00, so the local date is one day after the UTC
        // date. Only the local date counts as today for the editor.
        var now = DateTimeOffset.Parse("2026-11-04T23:30:00Z"); // 00:30 in der Vorschauzeitzone.
        var sim = new VorschauHost.FamilySim(() => now);
        // The date of the rule zone is accepted.
        Check("Heute-Editor: Datum in Regelzeitzone wird angenommen",
            sim.SetSchedule("olivia", HeuteAenderung("2026-11-05")) is null);
        var original = Json();
        // The UTC date is one day earlier, so it counts as stale and is refused without replacing
        // today's plan.
        Check("Heute-Editor: UTC-Vorabend darf heutigen Sonderplan nicht ersetzen",
            sim.SetSchedule("olivia", HeuteAenderung("2026-11-04")) is not null && Json() == original);
        // A null date is refused.
        Check("Heute-Editor: Fehlendes Datum wird ohne Aenderung abgelehnt",
            sim.SetSchedule("olivia", HeuteAenderung(null)) is not null && Json() == original);
        // A day-month-year string is refused as well; only the ISO form passes.
        Check("Heute-Editor: Unbekanntes Datumsformat wird ohne Aenderung abgelehnt",
            sim.SetSchedule("olivia", HeuteAenderung("05.11.2026")) is not null && Json() == original);

        // One more day later the local date moves on, so that new date can get its own plan.
        now = now.AddDays(1); // Vorschauortszeit Freitag 00:30.
        Check("Heute-Editor: Neuer Tag kann eigenen Sonderplan erhalten",
            sim.SetSchedule("olivia", HeuteAenderung("2026-11-06")) is null);
        original = Json();
        // A draft for the previous local date is refused and leaves the new plan in place.
        Check("Heute-Editor: Alter Entwurf darf am Folgetag nicht speichern",
            sim.SetSchedule("olivia", HeuteAenderung("2026-11-05")) is not null && Json() == original);
        // A restore for the previous date is refused too, so an old editor cannot delete the new
        // day's plan.
        Check("Heute-Editor: Alte Wiederherstellung darf neuen Sonderplan nicht loeschen",
            sim.SetSchedule("olivia", HeuteAenderung("2026-11-05", restore: true)) is not null && Json() == original);
        // A restore is refused without a date, even though a restore needs no windows.
        Check("Heute-Editor: Wiederherstellung ohne Datum wird abgelehnt",
            sim.SetSchedule("olivia", HeuteAenderung(null, restore: true)) is not null && Json() == original);
        // A restore for the current local date still succeeds.
        Check("Heute-Editor: Aktuelle Wiederherstellung weiterhin moeglich",
            sim.SetSchedule("olivia", HeuteAenderung("2026-11-06", restore: true)) is null);

        // Compares whole snapshots, so a refused call cannot have changed any child.
        string Json() => JsonSerializer.Serialize(sim.Snapshot(), ScreenTimeJson.Options);
    }

    /// <summary>
    /// Checks the built-in app catalog: which processes it maps, that each mapping copy is
    /// independent, and that it applies in accounting, after a JSON round trip and in the preview.
    /// </summary>
    private static void CategoryCatalog()
    {
        // Loads the built-in catalog; each CreateMappings call returns a dictionary from process
        // name to category.
        var catalog = AppCategoryCatalog.LoadDefault();
        var apps = catalog.CreateMappings();
        // Common game launchers must map to games, and the messengers listed next to social
        // networks.
        var games = new[] { "minecraft.exe", "minecraft.windows.exe", "robloxplayerbeta.exe",
            "steam.exe", "epicgameslauncher.exe" };
        var social = new[] { "whatsapp.exe", "discord.exe", "telegram.exe" };
        Check("Kategorie-Datei: gängige Spiele und soziale Apps sind zugeordnet",
            games.All(a => apps.GetValueOrDefault(a) == "Spiele") &&
            social.All(a => apps.GetValueOrDefault(a) == "Soziale Netzwerke"));
        // Browsers map to Web, while the Java launcher and an unknown process get no entry at all.
        Check("Browser bleiben Web, Java und unbekannte Programme werden nicht geraten",
            new[] { "chrome.exe", "msedge.exe", "brave.exe", "firefox.exe" }.All(a => apps.GetValueOrDefault(a) == "Web") &&
            !apps.ContainsKey("javaw.exe") && !apps.ContainsKey("unbekannt.exe"));
        // A second call returns its own dictionary. Editing the first copy leaves this one
        // unchanged, so each rule can own its mappings.
        var mappings = catalog.CreateMappings();
        apps["discord.exe"] = "Eigene Kategorie";
        Check("Kategorie-Vorschläge sind pro Regel unabhängig änderbar",
            mappings["discord.exe"] == "Soziale Netzwerke");

        // Das Kategorie-Mapping greift in Abrechnung und Limit und bleibt nach einem JSON-Neustart wirksam.
        var policy = Policy(); policy.AppCategories = mappings;
        // A 1-minute social limit on school days, so one minute of use reaches it.
        policy.School.CategoryMinutes["Soziale Netzwerke"] = 1;
        var now = L("2026-11-04 16:00"); var ledger = new ScreenTimeLedger();
        // Books 60 seconds for a mixed-case process name. The CategorySeconds check shows the
        // ledger still files them under the social category.
        ledger.Add(policy, now.AddMinutes(-1), now, "Discord.EXE");
        // Round-trips the policy through JSON to check that the mappings still work after a
        // restart.
        var restored = JsonSerializer.Deserialize<ScreenTimePolicy>(JsonSerializer.Serialize(
            policy, ScreenTimeJson.Options), ScreenTimeJson.Options)!;
        // The restored policy blocks the messenger with reason Category (60 of 60 seconds). An
        // unmapped media player stays allowed, since Policy() sets no school schedule.
        Check("Kategorie-Datei wirkt nach Regel-JSON-Neustart auf Abrechnung und Limit",
            ScreenTimeEngine.Evaluate(restored, ledger, Array.Empty<ScreenTimeGrant>(), now, "discord.exe")
                .Reason == BlockReason.Category &&
            ledger.CategorySeconds(policy.LocalDate(now), "Soziale Netzwerke") == 60 &&
            ScreenTimeEngine.Evaluate(restored, ledger, Array.Empty<ScreenTimeGrant>(), now, "vlc.exe").State == UsageState.Allowed);
        // A fresh simulation serialized with default options; the first child's mappings must come
        // from the catalog.
        var preview = JsonSerializer.SerializeToElement(new VorschauHost.FamilySim(() => now).Snapshot());
        Check("Vorschau verwendet Kategorie-Datei statt zweier hartcodierter Apps",
            preview.GetProperty("kinder")[0].TryGetProperty("appKategorien", out var kategorien) &&
            kategorien.TryGetProperty("discord.exe", out var discord) && discord.GetString() == "Soziale Netzwerke");
        // The catalog hints shown in the preview must contain both phrases.
        Check("Vorschau erklärt Browser-Grenze und eigene Vorschläge aus der Datei",
            preview.TryGetProperty("kategorieKatalog", out var katalog) &&
            katalog.TryGetProperty("hinweise", out var hinweise) &&
            hinweise.ToString().Contains("Browser-Video") && hinweise.ToString().Contains("Eigene Startzuordnung"));
    }

    /// <summary>
    /// Basic rule evaluation on empty ledgers: day kinds, budget, category limit, downtime bounds
    /// and warnings, always-allowed apps and rule validation.
    /// </summary>
    private static void Rules()
    {
        var p = Policy();
        var leer = new ScreenTimeLedger();
        var keineFreigaben = new List<ScreenTimeGrant>();
        // The first date is a Wednesday and the second the following Saturday. KindOf picks the
        // day kind, which selects between the School and Weekend rules.
        Check("Mittwoch ist Schultag, Samstag Wochenende", p.KindOf(new DateOnly(2026, 11, 4)) == DayKind.School && p.KindOf(new DateOnly(2026, 11, 7)) == DayKind.Weekend);

        // At 15:00 with nothing used, the remaining time is the smaller of the 120-minute budget
        // and the six hours to the 21:00 downtime, so 7200 seconds.
        var d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-04 15:00"), "chrome.exe");
        Check("Frisch: erlaubt, 120 Min. übrig", d.State == UsageState.Allowed && d.RemainingSeconds == 7200);

        // For a game the 60-minute category limit is below the budget, which gives 3600 seconds.
        var m = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-04 15:00"), "minecraft.exe");
        Check("Kategorie Spiele: Limit 60 Min. greift zuerst", m.RemainingSeconds == 3600);

        // At 20:50 the downtime is ten minutes away, which is less than the budget, so 600 seconds
        // remain.
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-04 20:50"), "chrome.exe");
        Check("Auszeit naht: Restzeit bis 21:00 = 10 Min.", d.State == UsageState.Allowed && d.RemainingSeconds == 600);
        // Three minutes before the downtime the warning is FiveMinutes; at 30 seconds before it,
        // OneMinute.
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-04 20:57"), "chrome.exe");
        Check("Warnung 5 Min. vor Auszeit", d.Warning == UsageWarning.FiveMinutes);
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-04 20:59:30"), "chrome.exe");
        Check("Warnung 1 Min. vor Auszeit", d.Warning == UsageWarning.OneMinute);
        // The 21:00-07:00 window crosses midnight, so both 23:00 that evening and 06:59 the next
        // morning lie inside it.
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-04 23:00"), "chrome.exe");
        Check("Auszeit über Mitternacht: 23:00 gesperrt", d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-05 06:59"), "chrome.exe");
        Check("Auszeit über Mitternacht: 06:59 gesperrt", d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);
        // The window end is exclusive, so 07:00 is free again.
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-05 07:00"), "chrome.exe");
        Check("07:00 wieder frei", d.State == UsageState.Allowed);

        // The always-allowed match ignores case and overrides the downtime.
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-04 23:00"), "Calc.EXE");
        Check("Immer erlaubt gilt auch in der Auszeit (Groß/Klein egal)", d.State == UsageState.AlwaysAllowed);

        // On Saturday the weekend downtime starts at 22:30, so 22:00 leaves 1800 seconds, well
        // below the 180-minute weekend budget.
        d = ScreenTimeEngine.Evaluate(p, leer, keineFreigaben, L("2026-11-07 22:00"), "chrome.exe");
        Check("Samstag 22:00: Wochenend-Auszeit erst ab 22:30", d.State == UsageState.Allowed && d.RemainingSeconds == 1800);

        // Without a budget only the downtime limits use: 15:00 to 21:00 is 21600 seconds.
        var pNoBudget = Policy(school: null);
        d = ScreenTimeEngine.Evaluate(pNoBudget, leer, keineFreigaben, L("2026-11-04 15:00"), "chrome.exe");
        Check("Kein Budget gesetzt: nur Auszeit begrenzt", d.State == UsageState.Allowed && d.RemainingSeconds == 21600);
        // A budget of 0 blocks at once with reason Budget.
        d = ScreenTimeEngine.Evaluate(Policy(school: 0), leer, keineFreigaben, L("2026-11-04 15:00"), "chrome.exe");
        Check("Budget 0: sofort gesperrt", d.State == UsageState.Blocked && d.Reason == BlockReason.Budget);

        // 1500 minutes is more than the 1440 minutes in a day, so Validate returns false.
        Check("Ungültige Regel (Budget > 24 h) abgelehnt", !Policy(school: 1500).Validate(out _));
        Check("Gültige Regel akzeptiert", Policy().Validate(out _));
    }

    /// <summary>
    /// Weekly school schedules: category admission per window, window bounds, gaps, and which
    /// grants override a window.
    /// </summary>
    private static void Schedules()
    {
        var p = Policy();
        // The deserialized day replaces the whole school rule: budget 120, no downtime, no
        // category limits, and two adjacent windows. 08:00-14:00 admits only learning, 14:00-20:00
        // admits games and Web.
        p.School = JsonSerializer.Deserialize<DayRules>("""
            {"budgetMinutes":120,"schedule":[
              {"name":"Schule","start":"08:00:00","end":"14:00:00","allowedCategories":["Lernen"]},
              {"name":"Nach der Schule","start":"14:00:00","end":"20:00:00","allowedCategories":["Spiele","Web"]}]}
            """, ScreenTimeJson.Options)!;
        var empty = new ScreenTimeLedger();
        var none = Array.Empty<ScreenTimeGrant>();

        // At 10:00 only learning is admitted, so a game is blocked by the schedule even though the
        // budget is untouched.
        var game = ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-04 10:00"), "minecraft.exe");
        Check("Zeitplan Schule: Spiele trotz freiem Budget gesperrt",
            game.State == UsageState.Blocked && game.Reason == BlockReason.Schedule);
        // At 19:59:30 the window ends in 30 seconds. With no games limit here that is the nearest
        // bound, so 30 seconds remain and the warning is OneMinute.
        game = ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-04 19:59:30"), "minecraft.exe");
        Check("Zeitplan-Ende begrenzt Restzeit und löst 1-Minuten-Warnung aus",
            game.State == UsageState.Allowed && game.RemainingSeconds == 30 && game.Warning == UsageWarning.OneMinute);
        // 14:00 falls into the second window because starts are inclusive, while 20:00 is already
        // past the exclusive end.
        Check("Fensterbeginn einschließlich, Ende ausschließlich",
            ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-04 14:00"), "minecraft.exe").State == UsageState.Allowed &&
            ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-04 20:00"), "minecraft.exe").Reason == BlockReason.Schedule);
        // 07:00 is before the first window, so even Web is blocked. An unmapped process inside a
        // window that admits categories belongs to none of them and is blocked too.
        Check("Zeitplan-Lücke und unbekannte App sind gesperrt",
            ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-04 07:00"), "chrome.exe").Reason == BlockReason.Schedule &&
            ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-04 15:00"), "unbekannt.exe").Reason == BlockReason.Schedule);
        // The weekend rule from Policy() has no schedule, so a game at 10:00 on Saturday, after
        // the 08:00 downtime end, is allowed.
        Check("Wochenende hat eigenen Plan, alte leere Liste bleibt unbegrenzt durch Zeitplan",
            ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-07 10:00"), "minecraft.exe").State == UsageState.Allowed);
        // At 10:00 each of these overrides the learning-only window: an always-allowed process, an
        // all-day unlimited grant issued at 09:00, and a 15-minute grant starting at 10:00.
        Check("Immer erlaubt, Unbegrenzt und befristete Freigabe übersteuern Zeitplan",
            ScreenTimeEngine.Evaluate(p, empty, none, L("2026-11-04 10:00"), "calc.exe").State == UsageState.AlwaysAllowed &&
            ScreenTimeEngine.Evaluate(p, empty, new[] { ScreenTimeGrant.UnlimitedToday(p, L("2026-11-04 09:00"), "Lorrevio") },
                L("2026-11-04 10:00"), "minecraft.exe").State == UsageState.Unlimited &&
            ScreenTimeEngine.Evaluate(p, empty, new[] { ScreenTimeGrant.AllowFor(L("2026-11-04 10:00"), 15, "Lorrevio") },
                L("2026-11-04 10:00"), "minecraft.exe").State == UsageState.Allowed);
    }

    /// <summary>
    /// A dated override replaces the weekly plan for one day only and survives a JSON round trip.
    /// </summary>
    private static void SpecialSchedules()
    {
        // School days get a 60-minute budget and an 08:00-20:00 window that admits nothing. The
        // override for the Wednesday replaces that plan with a window admitting games. The weekend
        // object is empty.
        var p = JsonSerializer.Deserialize<ScreenTimePolicy>("""
            {"version":1,"timeZoneId":"Europe/Madrid","appCategories":{"minecraft.exe":"Spiele"},
             "school":{"budgetMinutes":60,"schedule":[{"name":"Schule","start":"08:00:00","end":"20:00:00","allowedCategories":[]}]},"weekend":{},
             "scheduleOverrides":{"2026-11-04":[{"name":"Ferientag","start":"08:00:00","end":"20:00:00","allowedCategories":["Spiele"]}]}}
            """, ScreenTimeJson.Options)!;
        // The override admits the game while the 60-minute budget stays in force, so 3600 seconds
        // remain.
        Check("Heute anderer Plan: Sondertag erlaubt Spiel ohne Tagesbudget zu verändern",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-04 10:00"), "minecraft.exe") is { State: UsageState.Allowed, RemainingSeconds: 3600 });
        // The next day uses the weekly plan again, which admits nothing.
        Check("Sondertag gilt nicht am nächsten Tag",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-05 10:00"), "minecraft.exe").Reason == BlockReason.Schedule);
        // After a JSON round trip the named override still validates and still admits the game.
        var restored = JsonSerializer.Deserialize<ScreenTimePolicy>(JsonSerializer.Serialize(p, ScreenTimeJson.Options), ScreenTimeJson.Options)!;
        Check("Benannter Sonderplan übersteht JSON-Neustart",
            restored.Validate(out _) && ScreenTimeEngine.Evaluate(restored, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-04 10:00"), "minecraft.exe").State == UsageState.Allowed);
    }

    // Der Kindzähler gehört zum lokalen Tagesdatum, der Kindplan verwendet aber wie die Schlafenszeit die
    // echte Uhrzeit: ein konfiguriertes Endezeitfenster kann in den nachfolgenden Kalendertag hineinragen.
    // Die Grenze darf auch nicht kurz vor dem Fensterbeginn beginnen, sonst würden morgens Freizeitfenster
    // auf den Vorabend erweitert.
    private static void OvernightSchedules()
    {
        // No budgets, no downtimes and no category limits, so only the schedules decide.
        var p = Policy(null, null);
        p.School.Downtime.Clear(); p.Weekend.Downtime.Clear(); p.School.CategoryMinutes.Clear();
        // The school window runs 20:00-02:00 and crosses midnight; the weekend window below runs
        // 10:00-18:00.
        p.School.Schedule = new() { new("Abend", new(20, 0), new(2, 0),
            new HashSet<string> { "Web" }) };
        p.Weekend.Schedule = new() { new("Wochenende", new(10, 0), new(18, 0),
            new HashSet<string> { "Spiele" }) };

        // On a Friday the window opens at 20:00: 19:59, one minute before the start, is blocked.
        Check("Übernachtfenster beginnt erst am Abend, nicht schon morgens",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-06 20:00"), "chrome.exe").State == UsageState.Allowed &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-06 19:59"), "chrome.exe").Reason == BlockReason.Schedule);
        // 01:59:30 on Saturday lies in the tail of Friday's window, which ends 30 real seconds
        // later. Saturday's own plan does not cover that hour.
        var friday = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-07 01:59:30"), "chrome.exe");
        Check("Freitagsfenster läuft in Samstag hinein, Restzeit 30 echte Sekunden",
            friday.State == UsageState.Allowed && friday.RemainingSeconds == 30);
        // At 02:00 the tail is over. Later on Saturday the weekend plan admits a game.
        Check("Vorabendfenster endet genau um 02:00, Samstag später eigener Plan",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-07 02:00"), "chrome.exe").Reason == BlockReason.Schedule &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-07 10:00"), "minecraft.exe").State == UsageState.Allowed);

        // Fenster werden nie über den lokalen Tageswechsel vereinigt: der Sonderplan 00:00-03:00
        // erweitert das Vorabendfenster nicht.
        p.ScheduleOverrides[new(2026, 11, 7)] = new() { new("Heute früh", new(0, 0), new(3, 0),
            new HashSet<string> { "Spiele" }) };
        // At 01:00 two windows cover the moment: Friday's tail, which admits only Web, and the
        // Saturday override, which admits only games. Each app is admitted by just one of them and
        // both are blocked, so the two windows are not merged into a wider allowance.
        Check("Widersprechende Fenster am Tageswechsel werden nicht zu großzügiger Freigabe vereinigt",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-07 01:00"), "minecraft.exe").Reason == BlockReason.Schedule &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-07 01:00"), "chrome.exe").Reason == BlockReason.Schedule);
    }

    // Zeitumstellung: Die Fensterenden richten sich nach der Uhr. Die Restdauer bleibt absolut
    // (echte Stunden/Sekunden).
    private static void ScheduleDst()
    {
        // Fenster 00:00-04:00 am Sonntag der Zeitumstellung: die Restzeit ist die echte Dauer bis 04:00 Ortszeit.
        var p = Policy(null, null);
        // Leaves only the weekend schedule in effect.
        p.School.Downtime.Clear(); p.Weekend.Downtime.Clear(); p.School.CategoryMinutes.Clear();
        // A weekend window from midnight to 04:00 that admits Web.
        p.Weekend.Schedule = new() { new("Nacht", new(0, 0), new(4, 0),
            new HashSet<string> { "Web" }) };
        // On the spring-forward Sunday, 01:30 is +01:00 (00:30 UTC) and 04:00 is +02:00 (02:00
        // UTC). So 90 real minutes, 5400 seconds, remain, although the wall clock shows 150.
        Check("Zeitplan bei Sommerzeitbeginn: bis 04:00 sind 90 echte Minuten",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(),
                L("2026-03-29 01:30"), "chrome.exe").RemainingSeconds == 5400);
        // On the fall-back Sunday, 01:30 is still summer time (+02:00, 23:30 UTC the day before)
        // and 04:00 is winter time (03:00 UTC). So 210 real minutes, 12600 seconds, remain.
        Check("Zeitplan bei Winterzeitbeginn: bis 04:00 sind 210 echte Minuten",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(),
                L("2026-10-25 01:30"), "chrome.exe").RemainingSeconds == 12600);

        // Ende 02:30 fällt zum Sommerzeitbeginn in die übersprungene Stunde: gesperrt wird ab 03:00 Sommerzeit.
        p.Weekend.Schedule = new() { new("Nacht", new(0, 0), new(2, 30),
            new HashSet<string> { "Web" }) };
        // The end 02:30 does not exist that night. At 01:59:30 the clock jumps from 02:00 to 03:00
        // thirty seconds later, so 30 seconds remain, and 03:00 summer time is already blocked.
        Check("Ende in übersprungener Stunde: Sperre ab 03:00, Rest 30 echte Sekunden",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(),
                L("2026-03-29 01:59:30"), "chrome.exe").RemainingSeconds == 30 &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(),
                L("2026-03-29 03:00"), "chrome.exe").Reason == BlockReason.Schedule);

        // Rücksprung: nach 02:59:59 Sommerzeit folgt 02:00 Winterzeit außerhalb des Fensters 02:30-04:00;
        // ab der zweiten 02:30 gilt es wieder.
        p.Weekend.Schedule = new() { new("Frühmorgen", new(2, 30), new(4, 0),
            new HashSet<string> { "Web" }) };
        // Built with an explicit +02:00 offset, because L would give the standard offset for this
        // repeated wall time. 02:59:30 summer time is inside the 02:30-04:00 window; 30 seconds
        // later the clock reads 02:00 winter time, which is outside it.
        var back = DateTimeOffset.Parse("2026-10-25T02:59:30+02:00");
        Check("Rücksprung in gesperrten Fensterteil: nächste Sperre nach 30 Sekunden",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), back, "chrome.exe").RemainingSeconds == 30 &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), back.AddSeconds(30), "chrome.exe").Reason == BlockReason.Schedule);
        // The second 02:30, at +01:00, lies inside the window by local wall time, so Web is
        // allowed again.
        Check("Zweite 02:30 schaltet gemäß lokaler Zeit wieder frei",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(),
                DateTimeOffset.Parse("2026-10-25T02:30:00+01:00"), "chrome.exe").State == UsageState.Allowed);
    }

    /// <summary>
    /// Rejection of malformed schedules and null collections by Validate, plus the window count cap
    /// and valid edge cases.
    /// </summary>
    private static void ScheduleValidation()
    {
        // Each entry is invalid for one reason: a null list or window, a blank name, zero length,
        // a null or blank category, overlapping windows, an overnight window whose 07:00 tail
        // overlaps a 06:00 start, and names that differ only in case.
        foreach (var (name, json) in new[] {
            ("Null-Liste", "null"), ("Null-Fenster", "[null]"),
            ("leerer Name", """[{"name":" ","start":"08:00:00","end":"10:00:00","allowedCategories":[]}]"""),
            ("Start gleich Ende", """[{"name":"Schule","start":"08:00:00","end":"08:00:00","allowedCategories":[]}]"""),
            ("Null-Kategorien", """[{"name":"Schule","start":"08:00:00","end":"10:00:00","allowedCategories":null}]"""),
            ("leere Kategorie", """[{"name":"Schule","start":"08:00:00","end":"10:00:00","allowedCategories":[" "]}]"""),
            ("überlappende Fenster", """[{"name":"A","start":"08:00:00","end":"10:00:00","allowedCategories":[]},{"name":"B","start":"09:00:00","end":"11:00:00","allowedCategories":[]}]"""),
            ("überlappender Nachlauf", """[{"name":"A","start":"20:00:00","end":"07:00:00","allowedCategories":[]},{"name":"B","start":"06:00:00","end":"08:00:00","allowedCategories":[]}]"""),
            ("doppelter Name", """[{"name":"Schule","start":"08:00:00","end":"10:00:00","allowedCategories":[]},{"name":"schule","start":"10:00:00","end":"11:00:00","allowedCategories":[]}]""")}) {
            // A fresh policy for each case, so a rejection cannot carry over into the next.
            var p = Policy();
            // The school day is replaced by one that holds only the schedule under test.
            p.School = JsonSerializer.Deserialize<DayRules>("{\"schedule\":" + json + "}", ScreenTimeJson.Options)!;
            // Validate must return false and also supply an error message.
            Check("Ungültiger Zeitplan abgelehnt: " + name, !p.Validate(out var error) && error is not null);
        }
        // An override date mapped to a null list is invalid.
        var invalidOverride = JsonSerializer.Deserialize<ScreenTimePolicy>("""{"scheduleOverrides":{"2026-11-04":null}}""", ScreenTimeJson.Options)!;
        Check("Ungültiger Sonderplan abgelehnt", !invalidOverride.Validate(out _));

        // System.Text.Json setzt vorhandene Verzeichnisse für JSON-`null` auf null; Validate muss solche
        // Regeln ablehnen statt abzustürzen.
        foreach (var json in new[] { """{"alwaysAllowed":null}""", """{"appCategories":null}""", """{"weekendDays":null}""",
            """{"school":{"downtime":null}}""", """{"weekend":{"categoryMinutes":null}}""", """{"school":{"downtime":[null]}}""",
            """{"timeZoneId":null}""", """{"appCategories":{"game.exe":null}}""" })
        {
            bool abgelehnt;
            // Any exception while deserializing or validating counts as a failed check. Each null
            // collection or null entry must therefore be rejected by Validate returning false, not
            // by a throw.
            try { abgelehnt = !JsonSerializer.Deserialize<ScreenTimePolicy>(json, ScreenTimeJson.Options)!.Validate(out _); }
            catch (Exception) { abgelehnt = false; }
            Check("Null-Feld in Regel wird ohne Absturz abgelehnt: " + json, abgelehnt);
        }
        // A null override map is rejected too.
        var directOverride = JsonSerializer.Deserialize<ScreenTimePolicy>("""{"scheduleOverrides":null}""", ScreenTimeJson.Options)!;
        Check("Null-Sonderplanverzeichnis abgelehnt", !directOverride.Validate(out _));

        var edge = Policy();
        // Windows that meet at 14:00 do not overlap, because the end is exclusive, and an empty
        // admitted set is valid.
        edge.School.Schedule = new() { new("Schule", new(8,0), new(14,0), new HashSet<string>()),
                                      new("Nachmittag", new(14,0), new(20,0), new HashSet<string> { "Spiele" }) };
        Check("Angrenzende Fenster und ausdrücklich leere Freigabeliste sind gültig", edge.Validate(out _));
        // Builds 33 windows with distinct names; Validate must return false for this list.
        edge.School.Schedule = Enumerable.Range(0, 33).Select(i => new ScheduleWindow("Fenster" + i, new(8,0), new(9,0), new HashSet<string>())).ToList();
        Check("Zeitplan ist auf höchstens 32 Fenster begrenzt", !edge.Validate(out _));
    }

    /// <summary>
    /// Ledger bookings: budget and category totals, excluded always-allowed time, splitting at
    /// midnight, dropped intervals, clock changes and pruning.
    /// </summary>
    private static void Accounting()
    {
        var p = Policy();
        var l = new ScreenTimeLedger();
        var none = Array.Empty<ScreenTimeGrant>();

        // 14:00-15:30 books 90 minutes.
        l.Add(p, L("2026-11-04 14:00"), L("2026-11-04 15:30"), "chrome.exe");
        // 90 of 120 minutes used leaves 30, i.e. 1800 seconds.
        var d = ScreenTimeEngine.Evaluate(p, l, none, L("2026-11-04 15:30"), "chrome.exe");
        Check("90 Min. genutzt: 30 Min. übrig", d.RemainingSeconds == 1800);

        l.Add(p, L("2026-11-04 15:30"), L("2026-11-04 15:40"), "calc.exe");
        // Always-allowed use adds nothing, so the total stays at 5400 seconds.
        Check("Immer erlaubte App zählt nicht", l.UsedSeconds(new DateOnly(2026, 11, 4)) == 5400);

        // Spiele-Kategorie: 60 Min. erreicht – Spiel gesperrt, Gesamtbudget überschritten
        l.Add(p, L("2026-11-04 15:40"), L("2026-11-04 16:40"), "minecraft.exe");
        // After 60 game minutes the 60-minute games limit is met. The game is blocked with reason
        // Category even though the budget, now 150 of 120, is also exceeded.
        d = ScreenTimeEngine.Evaluate(p, l, none, L("2026-11-04 16:40"), "minecraft.exe");
        Check("Spiele 60/60 Min.: Spiel gesperrt (Kategorie)", d.State == UsageState.Blocked && d.Reason == BlockReason.Category);
        // The browser has no category limit, so the exceeded budget blocks it with reason Budget.
        d = ScreenTimeEngine.Evaluate(p, l, none, L("2026-11-04 16:40"), "chrome.exe");
        Check("Gesamtbudget 150/120: auch Web gesperrt", d.State == UsageState.Blocked && d.Reason == BlockReason.Budget);

        // Mitternachts-Sitzung wird aufgeteilt
        var l2 = new ScreenTimeLedger();
        // 23:50-00:20 is split at local midnight: 10 minutes on Friday and 20 on Saturday.
        l2.Add(Policy(), L("2026-11-06 23:50"), L("2026-11-07 00:20"), "chrome.exe");
        Check("Sitzung über Mitternacht wird auf beide Tage aufgeteilt", l2.UsedSeconds(new DateOnly(2026, 11, 6)) == 600 && l2.UsedSeconds(new DateOnly(2026, 11, 7)) == 1200);

        // Rückwärts-/Riesenintervall zählt NICHTS (Zeitmanipulation)
        var l3 = new ScreenTimeLedger();
        // An end before the start, and a 30-hour span on the next line, are each dropped entirely,
        // so nothing is booked.
        l3.Add(p, L("2026-11-04 15:00"), L("2026-11-04 14:00"), "chrome.exe");
        l3.Add(p, L("2026-11-04 15:00"), L("2026-11-04 15:00").AddHours(30), "chrome.exe");
        Check("Rückwärts- oder Riesenintervalle (> 12 h) zählen nicht", l3.UsedSeconds(new DateOnly(2026, 11, 4)) == 0);

        // Zeitumstellung: gezählt wird die echte Dauer, nicht die Differenz der Wanduhr.
        var l4 = new ScreenTimeLedger();
        // From 01:30 summer time, two real hours end at 02:30 winter time. The wall clock shows
        // only one hour, but 7200 seconds are booked.
        var oct25 = L("2026-10-25 01:30");
        l4.Add(Policy(), oct25, oct25.AddHours(2), "chrome.exe");
        Check("Zeitumstellung: 2 echte Stunden zählen 2 Stunden (Wanduhr zeigt nur +1 h)", l4.UsedSeconds(new DateOnly(2026, 10, 25)) == 7200);

        // Pruning relative to the same day with 0 as the second argument must keep that day's
        // entry.
        l.Prune(new DateOnly(2026, 11, 4), 0); // alles vor heute weg
        Check("Alte Tage werden aufgeräumt, heute bleibt", l.UsedSeconds(new DateOnly(2026, 11, 4)) > 0);
    }

    // Unbegrenzt (nicht Immer erlaubt) und Pausen: in dieser Zeit wird kein Kontingent verbraucht.
    private static void UnlimitedAccounting()
    {
        var p = Policy();
        // The local date of 15:00 is the key for the ledger lookups below.
        var base1 = L("2026-11-04 15:00"); var day = p.LocalDate(base1);
        // An all-day unlimited grant issued at 15:00.
        var unlimitedGrant = new[] { ScreenTimeGrant.UnlimitedToday(p, base1, "Lorrevio") };

        // Unbegrenzt: 30 Minuten Minecraft ohne jeden Zähler.
        var l1 = new ScreenTimeLedger();
        // 30 minutes under the unlimited grant book nothing, and no day entry is created.
        l1.Add(p, base1, base1.AddMinutes(30), "minecraft.exe", unlimitedGrant);
        Check("Unbegrenzt: weder Tages- noch Kategorie-Kontingent verbraucht",
            l1.UsedSeconds(day) == 0 && l1.CategorySeconds(day, "Spiele") == 0 && l1.Days.Count == 0);

        // Pause: Minecraft läuft 30 Minuten, davon 10 Minuten pausiert → nur 20 Minuten zählen.
        var l2 = new ScreenTimeLedger();
        // Paused from 15:10 to 15:20 within 15:00-15:30, so 20 minutes count, in the daily and the
        // category total alike.
        var pause = new[] { ScreenTimeGrant.PauseUntil(base1.AddMinutes(10), base1.AddMinutes(20), "Lorrevio") };
        l2.Add(p, base1, base1.AddMinutes(30), "minecraft.exe", pause);
        Check("Pause im Intervall: nur 20 von 30 Minuten zählen, auch je Kategorie",
            l2.UsedSeconds(day) == 20 * 60 && l2.CategorySeconds(day, "Spiele") == 20 * 60);

        // Unbegrenzt gilt ab Erteilung, nicht für die 10 Minuten vorher.
        var l3 = new ScreenTimeLedger();
        // The interval starts 10 minutes before the grant was issued; those 10 minutes, 600
        // seconds, count.
        l3.Add(p, base1.AddMinutes(-10), base1.AddMinutes(10), "minecraft.exe", unlimitedGrant);
        Check("Unbegrenzt wirkt nicht rückwirkend: vor der Freigabe zählen 10 Minuten",
            l3.UsedSeconds(day) == 600 && l3.CategorySeconds(day, "Spiele") == 600);
        // With a zero budget, one second before the grant was issued the game is still blocked.
        Check("Zukünftiges Unbegrenzt schaltet die App noch nicht frei",
            ScreenTimeEngine.Evaluate(Policy(school: 0), new ScreenTimeLedger(), unlimitedGrant, base1.AddSeconds(-1), "minecraft.exe").State == UsageState.Blocked);

        // Mitternacht endet die Tagesfreigabe: nach 00:00 zählt der neue Tag ganz normal.
        var l4 = new ScreenTimeLedger();
        // The grant issued at 23:50 on Friday ends at midnight. Friday books 0, and the 20 minutes
        // after midnight count for Saturday.
        var lateNight = L("2026-11-06 23:50");
        l4.Add(p, lateNight, lateNight.AddMinutes(30), "minecraft.exe", new[] { ScreenTimeGrant.UnlimitedToday(p, lateNight, "Lorrevio") });
        Check("Unbegrenzt endet an lokaler Mitternacht: nächster Tag zählt normal",
            l4.UsedSeconds(new DateOnly(2026, 11, 6)) == 0 &&
            l4.UsedSeconds(new DateOnly(2026, 11, 7)) == 20 * 60 &&
            l4.CategorySeconds(new DateOnly(2026, 11, 7), "Spiele") == 20 * 60);

        // Überlappende Pausen werden nur einmal abgezogen; außerhalb zählt die App weiter.
        var l5 = new ScreenTimeLedger();
        // The pauses 15:05-15:20 and 15:10-15:30 merge into 15:05-15:30, i.e. 25 minutes. So 40 -
        // 25 = 15 minutes count, not 40 - 15 - 20.
        l5.Add(p, base1, base1.AddMinutes(40), "minecraft.exe", new[]
        { ScreenTimeGrant.PauseUntil(base1.AddMinutes(5), base1.AddMinutes(20), "Lorrevio"),
          ScreenTimeGrant.PauseUntil(base1.AddMinutes(10), base1.AddMinutes(30), "Lorrevio") });
        Check("Überlappende Pausen nur einmal abgezogen; außerhalb zählt es weiter",
            l5.UsedSeconds(day) == 15 * 60 && l5.CategorySeconds(day, "Spiele") == 15 * 60);
        var l6 = new ScreenTimeLedger();
        // 23:50-00:20 with a pause from 23:55 to 00:10: 5 minutes count on Friday and 10 on
        // Saturday.
        l6.Add(p, lateNight, lateNight.AddMinutes(30), "chrome.exe", new[] { ScreenTimeGrant.PauseUntil(lateNight.AddMinutes(5), lateNight.AddMinutes(20), "Lorrevio") });
        Check("Pause über Mitternacht: vorher 5, nach Ablauf 10 Minuten gezählt",
            l6.UsedSeconds(new DateOnly(2026, 11, 6)) == 300 && l6.UsedSeconds(new DateOnly(2026, 11, 7)) == 600);

        // Normale Zusatzzeit bleibt kontingentpflichtig (umgekehrt zu Unbegrenzt).
        var l7 = new ScreenTimeLedger();
        // Extra minutes and a timed allowance lift blocks but do not exempt use from counting, so
        // all 10 minutes count.
        l7.Add(p, base1, base1.AddMinutes(10), "minecraft.exe", new[]
        { ScreenTimeGrant.ExtraMinutes(p, base1, 15, "Lorrevio"), ScreenTimeGrant.AllowFor(base1, 15, "Lorrevio") });
        Check("Normale Zusatzzeit/Freigabe bleibt kontingentpflichtig",
            l7.UsedSeconds(day) == 10 * 60 && l7.CategorySeconds(day, "Spiele") == 10 * 60);

        // Zeitumstellung: Nutzung und Pause werden als echte Dauer gerechnet, nicht nach Wanduhr.
        var l8 = new ScreenTimeLedger();
        // On the fall-back day: two real hours with a pause from the 30th to the 90th real minute
        // book 3600 seconds, measured in UTC rather than wall time.
        var u = L("2026-10-25 01:30");
        l8.Add(p, u, u.AddHours(2), "minecraft.exe", new[] { ScreenTimeGrant.PauseUntil(u.AddMinutes(30), u.AddMinutes(90), "Lorrevio") });
        Check("Pause während Zeitumstellung: UTC-Dauer statt doppelter Wandstunde", l8.UsedSeconds(p.LocalDate(u)) == 3600);
        var l9 = new ScreenTimeLedger();
        // On the spring-forward day the same layout also books 3600 seconds, even though the wall
        // clock skips an hour.
        var s = L("2026-03-29 01:30");
        l9.Add(p, s, s.AddHours(2), "minecraft.exe", new[] { ScreenTimeGrant.PauseUntil(s.AddMinutes(30), s.AddMinutes(90), "Lorrevio") });
        Check("Pause während Sommerzeitbeginn: echte Restdauer bleibt 1 Stunde", l9.UsedSeconds(p.LocalDate(s)) == 3600);

        // A JSON round trip keeps the 600 seconds booked in the case where use started before the
        // grant.
        var restored = JsonSerializer.Deserialize<ScreenTimeLedger>(JsonSerializer.Serialize(l3, ScreenTimeJson.Options), ScreenTimeJson.Options)!;
        Check("Bereinigtes Kontingent bleibt nach JSON-Neustart erhalten", restored.UsedSeconds(day) == 600 && restored.CategorySeconds(day, "Spiele") == 600);
    }

    /// <summary>
    /// The preview simulation's actions must follow the same unlimited and pause accounting as the
    /// ledger.
    /// </summary>
    private static void PreviewAccounting()
    {
        var now = L("2026-11-04 16:00"); var sim = new VorschauHost.FamilySim(() => now);
        // 30 Web minutes count. After the unlimited action, further Web and game minutes do not
        // count, so the totals stay at 30 and 0.
        sim.Action("olivia", "web30"); sim.Action("olivia", "unbegrenzt"); sim.Action("olivia", "web30"); sim.Action("olivia", "spiel30");
        Check("Vorschau Unbegrenzt: 30 Min. vorher bleiben, danach kein Tages-/Kategorieverbrauch",
            ErstesKind().GetProperty("genutztMin").GetInt64() == 30 && ErstesKind().GetProperty("spieleMin").GetInt64() == 0);
        // After a reset, pausing first means neither of the two simulated uses counts.
        sim.Action("olivia", "zuruecksetzen"); sim.Action("olivia", "pause"); sim.Action("olivia", "web30"); sim.Action("olivia", "spiel30");
        Check("Vorschau Pause: simulierte Nutzung zählt nicht", ErstesKind().GetProperty("genutztMin").GetInt64() == 0 && ErstesKind().GetProperty("spieleMin").GetInt64() == 0);
        // Ending the pause lets the next 30 game minutes count in both totals.
        sim.Action("olivia", "pause-ende"); sim.Action("olivia", "spiel30");
        Check("Vorschau Pause beenden: neue Nutzung zählt wieder", ErstesKind().GetProperty("genutztMin").GetInt64() == 30 && ErstesKind().GetProperty("spieleMin").GetInt64() == 30);

        // Reads the first child of a snapshot serialized with default options. It relies on the
        // child the actions target being listed first.
        JsonElement ErstesKind() => JsonSerializer.SerializeToElement(sim.Snapshot()).GetProperty("kinder")[0];
    }

    // Zeitmanipulation: die Uhr erkennt, ob die Wanduhr vor- oder zurückgestellt wurde.
    private static void Clock()
    {
        // The first observation at monotonic zero sets the baseline for each clock below.
        var start = DateTimeOffset.Parse("2026-11-04T14:00:00Z");
        var frozen = new TrustedClock();
        frozen.Observe(start, TimeSpan.Zero);
        TrustedTime r = default;
        // The wall clock stays at start while monotonic time advances in 5-second steps to 300.
        for (int s = 5; s <= 300; s += 5)                                      // Wanduhr steht still
            r = frozen.Observe(start, TimeSpan.FromSeconds(s));
        // The trusted time follows monotonic time to start + 5 minutes, and the reading is flagged
        // as tampered.
        Check("Eingefrorene Wanduhr kann monotone Zeit nicht anhalten", r.Time == start.AddMinutes(5) && r.Tampered);
        var stepped = new TrustedClock();
        stepped.Observe(start, TimeSpan.Zero);
        // Here the wall clock gains 5 extra seconds per step. Each step is small on its own, but
        // after 300 monotonic seconds the wall clock is 300 seconds ahead.
        for (int s = 5; s <= 300; s += 5)                                      // Wanduhr läuft doppelt so schnell
            r = stepped.Observe(start.AddSeconds(s * 2), TimeSpan.FromSeconds(s));
        // That 300-second lead is flagged, and the trusted time stays at start + 5 minutes.
        Check("Schrittweises Vorstellen unter Toleranz kumuliert nicht", r.Time == start.AddMinutes(5) && r.Tampered);
        var ntp = new TrustedClock();
        ntp.Observe(start, TimeSpan.Zero);
        // A 20-second step back after 5 monotonic seconds is tolerated. The trusted time is start
        // + 5 seconds, never behind the previous value.
        r = ntp.Observe(start.AddSeconds(-20), TimeSpan.FromSeconds(5));
        Check("Kleine NTP-Korrektur toleriert, Abrechnung geht nicht zurueck", !r.Tampered && r.Time == start.AddSeconds(5));
        // Created with a last trusted time, as after a restart. A wall clock 30 seconds earlier is
        // tolerated but clamped to that time.
        var restart = new TrustedClock(start);
        r = restart.Observe(start.AddSeconds(-30), TimeSpan.Zero);
        Check("Neustart geht auch innerhalb Toleranz nicht vor LastTrusted zurueck", !r.Tampered && r.Time == start);

        var c = new TrustedClock();
        // The first observation adopts the wall clock, whatever the monotonic value.
        r = c.Observe(start, TimeSpan.FromSeconds(100));                       // Start
        Check("Erste Beobachtung übernimmt Wanduhr", r.Time == start && !r.Tampered);
        // Wall and monotonic time both advance 10 minutes, so there is no alarm.
        r = c.Observe(start.AddMinutes(10), TimeSpan.FromSeconds(700));        // normaler Lauf
        Check("Normaler Lauf: kein Alarm", r.Time == start.AddMinutes(10) && !r.Tampered);
        // The wall clock jumps a day while only 60 monotonic seconds pass, so the trusted time
        // advances by those 60 seconds to start + 11 minutes.
        r = c.Observe(start.AddDays(1), TimeSpan.FromSeconds(760));            // Uhr weit vorgestellt
        Check("Uhr vorgestellt (morgen = neues Budget?): erkannt, echte Zeit bleibt", r.Tampered && r.Time == start.AddMinutes(11));
        // The wall clock goes back five hours over another 60 seconds; the trusted time moves on
        // to start + 12 minutes.
        r = c.Observe(start.AddHours(-5), TimeSpan.FromSeconds(820));          // Uhr zurückgestellt
        Check("Uhr zurückgestellt: erkannt", r.Tampered && r.Time == start.AddMinutes(12));
        // The expected time is start + 13 minutes and the wall clock is 30 seconds ahead, which
        // counts as a small correction.
        r = c.Observe(start.AddMinutes(13).AddSeconds(30), TimeSpan.FromSeconds(880)); // kleine Abweichung (NTP-Korrektur)
        Check("Kleine Abweichung (NTP-Korrektur) wird toleriert", !r.Tampered);
        // Neustart: der letzte vertrauenswürdige Stand wird fortgeführt.
        var c2 = new TrustedClock(start.AddMinutes(13));
        // After a restart the last trusted time is the only reference. A wall clock two hours
        // earlier is rejected and the trusted time stays put.
        r = c2.Observe(start.AddHours(-2), TimeSpan.FromSeconds(5));
        Check("Nach Neustart: Uhr vor letzter bekannter Zeit wird abgelehnt", r.Tampered && r.Time == start.AddMinutes(13));
        var c3 = new TrustedClock(start.AddMinutes(13));
        // A later wall clock after a restart is accepted, since the device may have been switched
        // off in between.
        r = c3.Observe(start.AddHours(9), TimeSpan.FromSeconds(5));
        Check("Nach Neustart: spätere Zeit ist normal (Nacht ausgeschaltet)", !r.Tampered && r.Time == start.AddHours(9));
        // Eine bestätigte Serverzeit hat Vorrang vor der Wanduhr.
        r = c3.Observe(start.AddHours(9).AddMinutes(5), TimeSpan.FromSeconds(305), start.AddHours(9).AddMinutes(5));
        // A server time equal to the wall clock counts as confirmed and is not flagged.
        Check("Serverzeit bestätigt: vertrauenswürdig", !r.Tampered && r.ServerConfirmed);
        // The wall clock is 24 hours ahead of the server time, so the server time wins and the
        // reading is flagged.
        r = c3.Observe(start.AddHours(33), TimeSpan.FromSeconds(365), start.AddHours(9).AddMinutes(6));
        Check("Serverzeit schlägt manipulierte Wanduhr", r.Tampered && r.Time == start.AddHours(9).AddMinutes(6));
    }

    /// <summary>
    /// Grants against a used-up budget and during downtime: extra minutes, unlimited today, pause,
    /// timed allowance, one more minute, and argument limits.
    /// </summary>
    private static void Grants()
    {
        var p = Policy();
        var l = new ScreenTimeLedger();
        var now = L("2026-11-04 15:00");
        // Two hours of browser use exhaust the 120-minute budget.
        l.Add(p, L("2026-11-04 13:00"), L("2026-11-04 15:00"), "chrome.exe");
        var g = new List<ScreenTimeGrant>();

        Check("Budget aufgebraucht: gesperrt", ScreenTimeEngine.Evaluate(p, l, g, now, "chrome.exe").Reason == BlockReason.Budget);
        // 15 extra minutes reopen the browser with exactly 900 seconds.
        g.Add(ScreenTimeGrant.ExtraMinutes(p, now, 15, "Lorrevio"));
        var d = ScreenTimeEngine.Evaluate(p, l, g, now, "chrome.exe");
        Check("+15 Min.: wieder erlaubt, 15 Min. übrig", d.State == UsageState.Allowed && d.RemainingSeconds == 900);
        // The next day has no usage and the extra minutes no longer apply, so the full 7200
        // seconds are back.
        Check("+15 Min. gilt morgen nicht mehr", ScreenTimeEngine.Evaluate(p, l, g, L("2026-11-05 15:00"), "chrome.exe").RemainingSeconds == 7200);

        // Unlimited today does not lift the 21:00 downtime at 23:30.
        g.Clear(); g.Add(ScreenTimeGrant.UnlimitedToday(p, now, "Lorrevio"));
        d = ScreenTimeEngine.Evaluate(p, l, g, L("2026-11-04 23:30"), "minecraft.exe");
        Check("Heute unbegrenzt: Schlafenszeit/Auszeit bleibt gesperrt (Waechter 0.5 freigabe.sperrzeit-bleibt)",
            d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);
        // At 00:10 the next day the grant no longer applies, and the overnight downtime still
        // blocks.
        d = ScreenTimeEngine.Evaluate(p, l, g, L("2026-11-05 00:10"), "chrome.exe");
        Check("Heute unbegrenzt endet um Mitternacht", d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);

        // A pause from 10:00 to 10:30 blocks at 10:10 with reason Paused, even though the ledger
        // is empty.
        g.Clear(); g.Add(ScreenTimeGrant.PauseUntil(L("2026-11-04 10:00"), L("2026-11-04 10:30"), "Lorrevio"));
        var l0 = new ScreenTimeLedger();
        d = ScreenTimeEngine.Evaluate(p, l0, g, L("2026-11-04 10:10"), "chrome.exe");
        Check("Jetzt pausieren: gesperrt, obwohl Zeit übrig", d.State == UsageState.Blocked && d.Reason == BlockReason.Paused);
        // Always-allowed processes stay usable during a pause.
        Check("Pause: Immer erlaubt bleibt nutzbar", ScreenTimeEngine.Evaluate(p, l0, g, L("2026-11-04 10:10"), "lernapp.exe").State == UsageState.AlwaysAllowed);
        // The pause end is exclusive, so at 10:30 the browser is allowed.
        Check("Pause endet automatisch", ScreenTimeEngine.Evaluate(p, l0, g, L("2026-11-04 10:30"), "chrome.exe").State == UsageState.Allowed);

        // Pause hat Vorrang gegenüber Unbegrenzt
        g.Clear();
        // The unlimited grant and the pause overlap here.
        g.Add(ScreenTimeGrant.UnlimitedToday(p, L("2026-11-04 10:00"), "Lorrevio"));
        g.Add(ScreenTimeGrant.PauseUntil(L("2026-11-04 10:00"), L("2026-11-04 11:00"), "Lorrevio"));
        // The pause wins.
        Check("Pause hat Vorrang vor Heute unbegrenzt", ScreenTimeEngine.Evaluate(p, l, g, L("2026-11-04 10:30"), "chrome.exe").Reason == BlockReason.Paused);

        // Freigabe innerhalb der laufenden Auszeit: erlaubt, bis die Freigabe abläuft – danach greift
        // die Auszeit wieder.
        g.Clear();
        // A 15-minute grant issued at 21:30, inside the downtime, lifts it until 21:45, so 600
        // seconds remain at 21:35.
        var t = L("2026-11-04 21:30");
        g.Add(ScreenTimeGrant.AllowFor(t, 15, "Lorrevio"));
        d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g, t.AddMinutes(5), "chrome.exe");
        Check("Freigabe 15 Min. in der Auszeit: erlaubt, Restzeit 10 Min.", d.State == UsageState.Allowed && d.RemainingSeconds == 600);
        // At 21:45 the grant has expired and the downtime blocks again.
        Check("Freigabe 15 Min. läuft ab", ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g, t.AddMinutes(15), "chrome.exe").State == UsageState.Blocked);

        // „Noch eine Minute“ – genau einmal pro Tag
        g.Clear();
        // With the budget used up, one more minute is offered and allows use 30 seconds later.
        var one = ScreenTimeEngine.TryOneMoreMinute(p, l, g, now, "chrome.exe");
        Check("Noch eine Minute: einmal erlaubt", one is not null && ScreenTimeEngine.Evaluate(p, l, g.Concat(new[] { one! }).ToList(), now.AddSeconds(30), "chrome.exe").State == UsageState.Allowed);
        g.Add(one!);
        // Once that grant is in the list, a second request on the same day returns null.
        Check("Noch eine Minute: kein zweites Mal am selben Tag", ScreenTimeEngine.TryOneMoreMinute(p, l, g, now.AddMinutes(5), "chrome.exe") is null);
        // When nothing is blocked, no grant is offered.
        Check("Noch eine Minute: nicht wenn gar nicht gesperrt", ScreenTimeEngine.TryOneMoreMinute(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), now, "chrome.exe") is null);

        // 0 minutes and 721 minutes (one past 12 hours) must throw one of the exception types that
        // Throws catches.
        Check("Ungültige Freigaben abgelehnt (0 oder > 12 h)", Throws(() => { ScreenTimeGrant.AllowFor(now, 0, "x"); }) && Throws(() => { ScreenTimeGrant.ExtraMinutes(p, now, 721, "x"); }));
    }

    /// <summary>
    /// The request store's life cycle: creation, dedup, note length, approvals mapped to grant
    /// kinds, denial, expiry at local midnight, and unknown ids.
    /// </summary>
    private static void Requests()
    {
        var p = Policy();
        var now = L("2026-11-04 17:00");
        var store = new ScreenTimeRequests();
        // A new request starts as pending and is listed for its child.
        var r1 = store.Create("kind-olivia", BlockReason.Budget, "chrome.exe", "Hausaufgabe fertig machen", now);
        Check("Anfrage angelegt, wartet", r1.Status == RequestStatus.Pending && store.Pending("kind-olivia").Count == 1);

        // A second request for the same child, reason and app while the first is still pending
        // returns that same request instead of adding one.
        var r1b = store.Create("kind-olivia", BlockReason.Budget, "chrome.exe", "nochmal", now.AddSeconds(20));
        Check("Zweite Anfrage ersetzt nicht, sondern bleibt dieselbe offene", r1b.Id == r1.Id && store.Pending("kind-olivia").Count == 1);
        // A 500-character note is cut to 200 characters.
        Check("Begründung wird auf 200 Zeichen begrenzt",
            store.Create("kind-vinzent", BlockReason.Downtime, null, new string('x', 500), now).Note.Length == 200);

        // „15 Min.“ bei Budget ergibt Zusatzminuten
        var g = store.Approve(r1.Id, ApprovalOption.Minutes15, "Lorrevio", p, now.AddMinutes(1));
        // Approving 15 minutes for a budget block yields a 15-minute extra grant and marks the
        // request approved.
        Check("Genehmigt 15 Min. bei Budget: +15 Min. Budget", g.Kind == GrantKind.ExtraMinutes && g.Minutes == 15 && store.Get(r1.Id)!.Status == RequestStatus.Approved);
        // A request can be decided only once.
        Check("Doppelte Genehmigung abgelehnt", Throws(() => { store.Approve(r1.Id, ApprovalOption.Hour1, "Lorrevio", p, now); }));

        // „1 Std.“ bei Auszeit gilt bis 22:30
        var r3 = store.Pending("kind-vinzent")[0];
        // The other child's pending request is the downtime one created above. One hour from 21:30
        // becomes an allowance until 22:30.
        var g2 = store.Approve(r3.Id, ApprovalOption.Hour1, "Lorrevio", p, L("2026-11-04 21:30"));
        Check("Genehmigt 1 Std. in Auszeit: Freigabe bis 22:30", g2.Kind == GrantKind.AllowUntil && g2.Until == L("2026-11-04 22:30"));

        // „Rest des Tages“ bei Kategorie → heute unbegrenzt
        var r4 = store.Create("kind-olivia", BlockReason.Category, "minecraft.exe", null, now.AddMinutes(2));
        // Rest of the day for a category block becomes an unlimited-today grant.
        var g3 = store.Approve(r4.Id, ApprovalOption.RestOfDay, "Lorrevio", p, now.AddMinutes(3));
        Check("Rest des Tages: unbegrenzt heute", g3.Kind == GrantKind.UnlimitedToday);

        // Ablehnen und Verfall
        var r5 = store.Create("kind-olivia", BlockReason.Budget, null, null, now.AddMinutes(4));
        // A denial records the decision without returning a grant.
        store.Deny(r5.Id, "Lorrevio", now.AddMinutes(5));
        Check("Abgelehnt: Status sichtbar, keine Freigabe", store.Get(r5.Id)!.Status == RequestStatus.Denied);
        // A request from 23:00 that is still open gets expired by ExpireStale one minute after
        // local midnight.
        var r6 = store.Create("kind-olivia", BlockReason.Budget, null, null, L("2026-11-04 23:00"));
        store.ExpireStale(p, L("2026-11-05 00:01"));
        Check("Offene Anfrage verfällt um Mitternacht", store.Get(r6.Id)!.Status == RequestStatus.Expired);

        // An unknown id makes Approve throw.
        Check("Unbekannte Anfrage-ID abgelehnt", Throws(() => { store.Approve("gibt-es-nicht", ApprovalOption.Minutes15, "Lorrevio", p, now); }));
    }

    /// <summary>
    /// Ledger and policy must both survive a JSON round trip.
    /// </summary>
    private static void Persistence()
    {
        var p = Policy();
        var l = new ScreenTimeLedger();
        // Four game minutes, i.e. 240 seconds, in both the daily and the category total.
        l.Add(p, L("2026-11-04 14:00"), L("2026-11-04 14:04"), "minecraft.exe");
        var json = JsonSerializer.Serialize(l, ScreenTimeJson.Options);
        var l2 = JsonSerializer.Deserialize<ScreenTimeLedger>(json, ScreenTimeJson.Options)!;
        Check("Nutzung übersteht Neustart (JSON)", l2.UsedSeconds(new DateOnly(2026, 11, 4)) == 240
            && l2.CategorySeconds(new DateOnly(2026, 11, 4), "Spiele") == 240);

        // Downtime times and the always-allowed set must come back unchanged, and the restored
        // policy must still validate.
        var pj = JsonSerializer.Serialize(p, ScreenTimeJson.Options);
        var p2 = JsonSerializer.Deserialize<ScreenTimePolicy>(pj, ScreenTimeJson.Options)!;
        Check("Regel übersteht Neustart (JSON)", p2.Validate(out _) && p2.School.Downtime[0].Start == new TimeOnly(21, 0) && p2.AlwaysAllowed.Contains("calc.exe"));
    }

    // Schultag mit Schlafenszeit 21:30-07:00 und optional weiteren Auszeitfenstern.
    // 2026-11-04 ist ein Mittwoch (Schultag).
    private static ScreenTimePolicy Schlafenszeit(params TimeWindow[] weitere)
    {
        // Builds on Policy(): the school downtime is replaced by the 21:30-07:00 bedtime plus any
        // extra windows, and the weekend rules stay as Policy() makes them.
        var p = Policy();
        p.School.Downtime = new List<TimeWindow> { new(new TimeOnly(21, 30), new TimeOnly(7, 0)) }.Concat(weitere).ToList();
        return p;
    }

    // Freigaben heben eine Schlafenszeit nur auf, wenn sie in der laufenden Schlafenszeit erteilt wurden;
    // Ganzer Tag (heute unbegrenzt) hebt sie nie auf. Kurz vor der Grenze wird gewarnt.
    private static void SperrzeitBleibt()
    {
        // All cases below use the 21:30 bedtime unless they build their own policy.
        var p = Schlafenszeit();

        // Ganzer Tag, vor der Schlafenszeit erteilt.
        var g1 = new List<ScreenTimeGrant> { ScreenTimeGrant.UnlimitedToday(p, L("2026-11-04 10:00"), "Eltern") };
        // The all-day grant from 10:00 does not lift the 21:30 bedtime at 22:00.
        var d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g1, L("2026-11-04 22:00"), "minecraft.exe");
        Check("Sperrzeit: Ganzer Tag + Schlafenszeit ist gesperrt (Downtime)", d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);

        // Ganzer Tag, waehrend der Schlafenszeit erteilt, hebt sie ebenfalls nicht auf.
        d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), new List<ScreenTimeGrant> { ScreenTimeGrant.UnlimitedToday(p, L("2026-11-04 21:45"), "Eltern") }, L("2026-11-04 21:50"), "minecraft.exe");
        // Even when issued at 21:45, inside the bedtime, the all-day grant does not lift it,
        // unlike the timed grants further down.
        Check("Sperrzeit: Ganzer Tag, in der Schlafenszeit erteilt, hebt sie nicht auf", d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);

        // Tages- und Spiele-Limit sind aufgebraucht (12:00-14:10): ausserhalb der Schlafenszeit ist
        // Ganzer Tag unbegrenzt, die Restzeit endet an der Schlafenszeit.
        var l0 = new ScreenTimeLedger();
        // 130 game minutes, 12:00 to 14:10, exceed both the 60-minute games limit and the
        // 120-minute budget.
        l0.Add(p, L("2026-11-04 12:00"), L("2026-11-04 14:10"), "minecraft.exe");
        // At 15:00 the all-day grant ignores both used-up limits. The remaining time runs to the
        // 21:30 bedtime, 21:30 - 15:00 = 6.5 hours = 23400 seconds, too far off for a warning.
        d = ScreenTimeEngine.Evaluate(p, l0, g1, L("2026-11-04 15:00"), "minecraft.exe");
        Check("Sperrzeit: Ganzer Tag ausserhalb der Schlafenszeit ist unbegrenzt (Tages- und Spiele-Limit aufgebraucht), Restzeit endet 21:30",
            d.State == UsageState.Unlimited && d.RemainingSeconds == (21 * 60 + 30 - 15 * 60) * 60L && d.Warning == UsageWarning.None);
        // At 21:26 four minutes (240 seconds) remain and the warning is FiveMinutes.
        d = ScreenTimeEngine.Evaluate(p, l0, g1, L("2026-11-04 21:26"), "minecraft.exe");
        Check("Sperrzeit: Ganzer Tag warnt 5 Min. vor der Schlafenszeit", d.State == UsageState.Unlimited && d.RemainingSeconds == 240 && d.Warning == UsageWarning.FiveMinutes);
        // At 21:29:30, 30 seconds remain and the warning is OneMinute.
        d = ScreenTimeEngine.Evaluate(p, l0, g1, L("2026-11-04 21:29:30"), "minecraft.exe");
        Check("Sperrzeit: Ganzer Tag warnt 1 Min. vor der Schlafenszeit", d.State == UsageState.Unlimited && d.RemainingSeconds == 30 && d.Warning == UsageWarning.OneMinute);

        // Eine Sperrzeit ab Mitternacht (Samstag 00:00) wird am Freitagabend angekuendigt.
        var pFrei = Schlafenszeit();
        // School downtime is removed, and weekend downtime starts at Saturday 00:00.
        pFrei.School.Downtime.Clear();
        pFrei.Weekend.Downtime = new List<TimeWindow> { new(new TimeOnly(0, 0), new TimeOnly(6, 0)) };
        // At 23:56 on Friday the unlimited grant ends at midnight, exactly where the downtime
        // begins, so 240 seconds remain with a FiveMinutes warning.
        Check("Sperrzeit: Ganzer Tag kuendigt eine Sperrzeit ab Mitternacht an (Freitag 23:56, Samstag ab 00:00)",
            (d = ScreenTimeEngine.Evaluate(pFrei, new ScreenTimeLedger(), new List<ScreenTimeGrant> { ScreenTimeGrant.UnlimitedToday(pFrei, L("2026-11-06 10:00"), "Eltern") }, L("2026-11-06 23:56"), "minecraft.exe")) is { State: UsageState.Unlimited, RemainingSeconds: 240, Warning: UsageWarning.FiveMinutes });

        // Ohne Sperrbeginn bis Mitternacht endet Ganzer Tag an Mitternacht, ohne Warnung.
        var pFrei2 = Schlafenszeit();
        pFrei2.School.Downtime.Clear();
        // The next downtime starts Saturday 04:00, not at midnight.
        pFrei2.Weekend.Downtime = new List<TimeWindow> { new(new TimeOnly(4, 0), new TimeOnly(6, 0)) };
        // The grant still ends at midnight, 3600 seconds after 23:00, but there is no warning,
        // because no block begins then.
        Check("Sperrzeit: Ganzer Tag ohne Sperrbeginn bis Mitternacht (Freitag 23:00, naechste Sperrzeit Samstag 04:00): Restzeit bis Mitternacht, keine Warnung",
            ((d = ScreenTimeEngine.Evaluate(pFrei2, new ScreenTimeLedger(), new List<ScreenTimeGrant> { ScreenTimeGrant.UnlimitedToday(pFrei2, L("2026-11-06 10:00"), "Eltern") }, L("2026-11-06 23:00"), "minecraft.exe")) is { State: UsageState.Unlimited, RemainingSeconds: 3600, Warning: UsageWarning.None }));

        // Ganzer Tag vom Vortag gilt am Donnerstag nicht mehr.
        var gesternBudget = new ScreenTimeLedger();
        // Thursday's own usage exhausts the limits on that day.
        gesternBudget.Add(p, L("2026-11-05 12:00"), L("2026-11-05 14:10"), "minecraft.exe");
        d = ScreenTimeEngine.Evaluate(p, gesternBudget, g1, L("2026-11-05 15:00"), "minecraft.exe");
        // The Wednesday all-day grant does not apply on Thursday, so the game is blocked; either
        // reason is accepted, and the actual state and reason appear in the check name.
        Check("Sperrzeit: Ganzer Tag von gestern gilt heute nicht (Donnerstag 15:00, Limit aufgebraucht): gesperrt (" + $"{d.State}/{d.Reason}" + ")",
            d.State == UsageState.Blocked && (d.Reason == BlockReason.Budget || d.Reason == BlockReason.Category));

        // 1 Std. um 21:45 in der laufenden Schlafenszeit erteilt: erlaubt bis 22:45.
        var g2 = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 21:45"), 60, "Eltern") };
        // A one-hour grant issued at 21:45, inside the bedtime, lifts it until 22:45: 2700 seconds
        // remain at 22:00.
        d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g2, L("2026-11-04 22:00"), "chrome.exe");
        Check("Sperrzeit: 1 Std. um 21:45 in der laufenden Schlafenszeit erteilt: erlaubt, Restzeit bis 22:45", d.State == UsageState.Allowed && d.RemainingSeconds == 2700);
        // 22:44:59 is still allowed; 22:45 is blocked again by the bedtime.
        Check("Sperrzeit: 1 Std. aus der Schlafenszeit endet um 22:45", ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g2, L("2026-11-04 22:44:59"), "chrome.exe").State == UsageState.Allowed
            && ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g2, L("2026-11-04 22:45"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });

        // 1 Std. um 21:00 vor der Schlafenszeit: endet an der Schlafenszeit, mit Warnung vorher.
        var h = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 21:00"), 60, "Eltern") };
        // A one-hour grant from 21:00 was issued before the bedtime, so it ends there: 1200
        // seconds at 21:10.
        d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), h, L("2026-11-04 21:10"), "chrome.exe");
        Check("Sperrzeit: 1 Std. um 21:00 vor der Schlafenszeit: Restzeit endet 21:30", d.State == UsageState.Allowed && d.RemainingSeconds == 1200);
        // At 21:25, 300 seconds remain and the FiveMinutes warning shows.
        d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), h, L("2026-11-04 21:25"), "chrome.exe");
        Check("Sperrzeit: 1 Std. um 21:00: Warnung 5 Min. vor der Schlafenszeit", d.State == UsageState.Allowed && d.RemainingSeconds == 300 && d.Warning == UsageWarning.FiveMinutes);
        // From 21:30 through 21:59 the bedtime blocks, even though the grant runs until 22:00.
        Check("Sperrzeit: 1 Std. um 21:00: ab 21:30 gesperrt, obwohl die Freigabe bis 22:00 laeuft",
            (d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), h, L("2026-11-04 21:30"), "chrome.exe")) is
                { State: UsageState.Blocked, Reason: BlockReason.Downtime } &&
            (d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), h, L("2026-11-04 21:59"), "chrome.exe")) is
                { State: UsageState.Blocked, Reason: BlockReason.Downtime });

        // Auszeit 15:05-16:05, Freigabe von 14:30 bis 15:30: die Auszeit beginnt nach der Freigabe und sperrt.
        var kurz = Schlafenszeit(new TimeWindow(new TimeOnly(15, 5), new TimeOnly(16, 5)));
        // With an extra 15:05-16:05 downtime, a grant issued at 14:30 ends at 15:05.
        var j = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 14:30"), 60, "Eltern") };
        d = ScreenTimeEngine.Evaluate(kurz, new ScreenTimeLedger(), j, L("2026-11-04 15:00"), "chrome.exe");
        // At 15:00 that leaves 300 seconds, with a warning.
        Check("Sperrzeit: Auszeit jetzt (15:05) nach einer Freigabe von 14:30: Restzeit endet 15:05 mit Warnung", d.State == UsageState.Allowed && d.RemainingSeconds == 300 && d.Warning == UsageWarning.FiveMinutes);
        // At 15:10 the downtime that began after the grant blocks.
        Check("Sperrzeit: Auszeit jetzt nach der Freigabe sperrt trotz laufender Freigabe", ScreenTimeEngine.Evaluate(kurz, new ScreenTimeLedger(), j, L("2026-11-04 15:10"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });

        // Zwei ueberlappende Sperrfenster: eine Freigabe hebt nur die Fenster auf, die bei Erteilung schon liefen.
        var doppelt = Schlafenszeit(new TimeWindow(new TimeOnly(21, 0), new TimeOnly(22, 0)));
        // Two windows, 21:00-22:00 and 21:30-07:00. A grant issued at 21:15 lifts only the first
        // one, which was already running.
        var k = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 21:15"), 60, "Eltern") };
        d = ScreenTimeEngine.Evaluate(doppelt, new ScreenTimeLedger(), k, L("2026-11-04 21:20"), "chrome.exe");
        // At 21:20 the remaining time ends at 21:30, when the second window starts: 600 seconds.
        Check("Sperrzeit: Freigabe in der Auszeit 21:00-22:00 hebt sie auf, Restzeit endet an der spaeteren Schlafenszeit 21:30", d.State == UsageState.Allowed && d.RemainingSeconds == 600);
        // At 21:35 the bedtime, which started after the grant, blocks.
        Check("Sperrzeit: ueberlappende Schlafenszeit, die nach der Freigabe beginnt, gewinnt", ScreenTimeEngine.Evaluate(doppelt, new ScreenTimeLedger(), k, L("2026-11-04 21:35"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });
        // A 15-minute grant issued at 21:40, after both windows began, lifts both.
        d = ScreenTimeEngine.Evaluate(doppelt, new ScreenTimeLedger(), new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 21:40"), 15, "Eltern") }, L("2026-11-04 21:45"), "chrome.exe");
        // At 21:45, 600 seconds remain, up to the grant's 21:55 end.
        Check("Sperrzeit: Freigabe nach Beginn beider Fenster hebt beide auf", d.State == UsageState.Allowed && d.RemainingSeconds == 600);

        // Noch eine Minute um 21:30:05 in der Schlafenszeit gilt genau 60 Sekunden.
        var one = ScreenTimeEngine.TryOneMoreMinute(p, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L("2026-11-04 21:30:05"), "chrome.exe");
        // The minute offered at 21:30:05 runs until 21:31:05: 35 seconds remain at 21:30:30, and
        // 21:31:05 is blocked.
        Check("Sperrzeit: Noch eine Minute direkt nach Beginn der Schlafenszeit gilt genau 1 Minute",
            one is not null &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), new List<ScreenTimeGrant> { one }, L("2026-11-04 21:30:30"), "chrome.exe") is { State: UsageState.Allowed, RemainingSeconds: 35 } &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), new List<ScreenTimeGrant> { one }, L("2026-11-04 21:31:05"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });

        // Auch zusammen mit Ganzer Tag gilt Noch eine Minute genau 60 Sekunden.
        var oneGesperrt = ScreenTimeEngine.TryOneMoreMinute(p, new ScreenTimeLedger(), g1, L("2026-11-04 21:30:05"), "chrome.exe");
        // The all-day grant neither stops the offer nor extends it: the same 35 seconds and the
        // same end.
        Check("Sperrzeit: Ganzer Tag + Schlafenszeit bietet Noch eine Minute, sie gilt 1 Minute",
            oneGesperrt is not null &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g1.Concat(new[] { oneGesperrt }).ToList(), L("2026-11-04 21:30:30"), "chrome.exe") is { State: UsageState.Allowed, RemainingSeconds: 35 } &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g1.Concat(new[] { oneGesperrt }).ToList(), L("2026-11-04 21:31:05"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });

        // Freigabe um 06:30 in der Schlafenszeit seit dem Vorabend: erlaubt bis 07:30.
        var g3 = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 06:30"), 60, "Eltern") };
        // The bedtime began at 21:30 the evening before. A grant at 06:30 lifts it and runs to
        // 07:30, past the bedtime end: 2700 seconds at 06:45 and 900 at 07:15.
        Check("Sperrzeit: Fenster ueber Mitternacht (seit 21:30 am Vorabend), Freigabe 06:30: erlaubt bis 07:30",
            (d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g3, L("2026-11-04 06:45"), "chrome.exe")) is { State: UsageState.Allowed, RemainingSeconds: 2700 } &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g3, L("2026-11-04 07:15"), "chrome.exe") is { State: UsageState.Allowed, RemainingSeconds: 900 });

        // Freigabe am Vorabend um 21:00 fuer 12 Stunden: gesperrt in der Schlafenszeit, danach wieder bis 09:00.
        var g4 = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-03 21:00"), 720, "Eltern") };
        // A 12-hour grant issued at 21:00 the evening before, also a school day, ends at that
        // evening's 21:30 bedtime: 1200 seconds at 21:10.
        Check("Sperrzeit: Freigabe am Vorabend vor der Schlafenszeit: Restzeit endet 21:30", ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g4, L("2026-11-03 21:10"), "chrome.exe") is { State: UsageState.Allowed, RemainingSeconds: 1200 });
        // At 23:00 and after midnight the bedtime still blocks.
        Check("Sperrzeit: Freigabe am Vorabend hebt die Schlafenszeit auch nach Mitternacht nicht auf", ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g4, L("2026-11-03 23:00"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime } && ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g4, L("2026-11-04 00:30"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });
        // At 07:30 the bedtime is over and the grant runs until 09:00: 5400 seconds, below the
        // 7200-second budget.
        Check("Sperrzeit: nach Ende der Schlafenszeit gilt die Freigabe vom Vorabend wieder bis 09:00", ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g4, L("2026-11-04 07:30"), "chrome.exe") is { State: UsageState.Allowed, RemainingSeconds: 5400 });

        // Alte Daten ohne Erteilzeitpunkt (From == null) heben die Schlafenszeit nicht auf.
        var g2alt = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 21:45"), 60, "Eltern") with { From = null },
                                                ScreenTimeGrant.OneMore(p, L("2026-11-04 21:45")) with { From = null } };
        // Timed and one-more grants without an issue time cannot show they were issued inside the
        // bedtime, so the bedtime keeps blocking.
        Check("Sperrzeit: Freigabe ohne Erteilzeitpunkt (alte Daten) hebt die Schlafenszeit nicht auf (fail-closed)",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g2alt, L("2026-11-04 21:50"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });

        // Grenzfall: Erteilung genau am Fensterbeginn zaehlt als in der Schlafenszeit erteilt,
        // eine Sekunde davor nicht.
        var g8 = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 21:30"), 15, "Eltern") };
        // A grant issued exactly at 21:30 counts as issued inside the bedtime, so all 900 seconds
        // of its 15 minutes remain.
        d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g8, L("2026-11-04 21:30"), "chrome.exe");
        Check("Sperrzeit-Grenze: Erteilzeit genau am Fensterbeginn (21:30:00) hebt die Schlafenszeit auf", d.State == UsageState.Allowed && d.RemainingSeconds == 900);
        // Issued at 21:29:59, the grant predates the bedtime: one second remains with a OneMinute
        // warning, then 21:30 blocks.
        var g8b = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(L("2026-11-04 21:29:59"), 15, "Eltern") };
        Check("Sperrzeit-Grenze: Erteilzeit 1 s vor Fensterbeginn: Restzeit 1 s mit 1-Minuten-Warnung, dann gesperrt",
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g8b, L("2026-11-04 21:29:59"), "chrome.exe") is { State: UsageState.Allowed, RemainingSeconds: 1, Warning: UsageWarning.OneMinute } &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g8b, L("2026-11-04 21:30"), "chrome.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });

        // Pause hat Vorrang, Immer erlaubt bleibt in der Schlafenszeit erlaubt.
        Check("Sperrzeit: Pause hat weiter Vorrang vor einer Freigabe in der Schlafenszeit", ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), new[] { g2[0], ScreenTimeGrant.PauseUntil(L("2026-11-04 21:50"), L("2026-11-04 22:20"), "Eltern") }, L("2026-11-04 22:00"), "chrome.exe").Reason == BlockReason.Paused);
        // Always-allowed processes run during the bedtime, with or without the all-day grant.
        Check("Sperrzeit: Immer erlaubt bleibt in der Schlafenszeit trotz Ganzer Tag erlaubt", ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), g1, L("2026-11-04 22:00"), "calc.exe").State == UsageState.AlwaysAllowed);

        // Ganzer Tag und 1 Std. aus der Schlafenszeit zusammen: die 1 Std. hebt die Schlafenszeit bis 22:45 auf.
        var beide = new List<ScreenTimeGrant> { g1[0], g2[0] };
        // With both the all-day grant and the 21:45 one-hour grant, the one-hour grant lifts the
        // bedtime until 22:45, and the all-day grant adds nothing.
        d = ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), beide, L("2026-11-04 22:00"), "minecraft.exe");
        Check("Sperrzeit: Ganzer Tag + 1 Std. aus der Schlafenszeit: die 1 Std. hebt die laufende Schlafenszeit auf (bis 22:45)",
            d.State == UsageState.Allowed && d.RemainingSeconds == 2700 &&
            ScreenTimeEngine.Evaluate(p, new ScreenTimeLedger(), beide, L("2026-11-04 22:45"), "minecraft.exe") is { State: UsageState.Blocked, Reason: BlockReason.Downtime });
    }

    // Zeitumstellungen in Europe/Vienna: Restzeit und Sperrgrenzen werden als echte Dauer bis zur
    // lokalen Grenze gerechnet.
    private static DateTimeOffset Zeit(string iso) => DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture);

    /// <summary>
    /// Vienna has the same offsets and switch nights as the preview zone. Zeit parses ISO strings
    /// with an explicit offset, which fixes which pass of a repeated hour is meant.
    /// </summary>
    private static void SperrzeitSommerzeit()
    {
        // Sommerzeitbeginn (29.03.): Wochenend-Auszeit 04:00-06:00, Freigabe ab 01:30 Winterzeit.
        var pDown = Policy();
        // Weekend downtime 04:00-06:00 in the Vienna zone.
        pDown.TimeZoneId = "Europe/Vienna";
        pDown.Weekend.Downtime = new List<TimeWindow> { new(new TimeOnly(4, 0), new TimeOnly(6, 0)) };
        // A 180-minute grant from 01:30 +01:00 (00:30 UTC) runs until 03:30 UTC.
        var gDown = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(Zeit("2026-03-29T01:30:00+01:00"), 180, "Eltern") };
        UsageDecision d = ScreenTimeEngine.Evaluate(pDown, new ScreenTimeLedger(), gDown, Zeit("2026-03-29T01:30:00+01:00"), "chrome.exe");
        // The downtime at 04:00 +02:00 (02:00 UTC) comes before the grant's end, which leaves 90
        // real minutes.
        Check("Sperrzeit Sommerzeitbeginn (Wien, 29.03.): Restzeit bis zur Auszeit 04:00 sind 90 echte Minuten",
            d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 90 * 60);
        // 04:00 summer time is blocked, even though the grant runs until 05:30.
        d = ScreenTimeEngine.Evaluate(pDown, new ScreenTimeLedger(), gDown, Zeit("2026-03-29T04:00:00+02:00"), "chrome.exe");
        Check("Sperrzeit Sommerzeitbeginn: ab 04:00 Sommerzeit gesperrt, obwohl die Freigabe bis 05:30 laeuft",
            d != null && d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);

        // Winterzeitbeginn (24./25.10.) mit der normalen Wochenend-Auszeit.
        var pWinter = Policy();
        // Keeps the normal weekend downtime of 22:30-08:00.
        pWinter.TimeZoneId = "Europe/Vienna";
        // A 720-minute grant from Saturday 22:00 +02:00 (20:00 UTC) ends at 08:00 UTC, i.e. 09:00
        // winter time.
        var gWinter = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(Zeit("2026-10-24T22:00:00+02:00"), 720, "Eltern") };
        // At 22:00 the downtime is 30 minutes away: 1800 seconds.
        d = ScreenTimeEngine.Evaluate(pWinter, new ScreenTimeLedger(), gWinter, Zeit("2026-10-24T22:00:00+02:00"), "chrome.exe");
        Check("Sperrzeit Winterzeitbeginn (Wien, 24./25.10.): Freigabe Samstag 22:00, Restzeit endet 22:30",
            d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 1800);
        // 02:30 winter time is still inside the downtime.
        d = ScreenTimeEngine.Evaluate(pWinter, new ScreenTimeLedger(), gWinter, Zeit("2026-10-25T02:30:00+01:00"), "chrome.exe");
        Check("Sperrzeit Winterzeitbeginn: Schlafenszeit gilt nach der Umstellung weiter (02:30 Winterzeit gesperrt)",
            d != null && d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);
        // At 08:30 +01:00 the downtime is over and 30 minutes of the grant remain.
        d = ScreenTimeEngine.Evaluate(pWinter, new ScreenTimeLedger(), gWinter, Zeit("2026-10-25T08:30:00+01:00"), "chrome.exe");
        Check("Sperrzeit Winterzeitbeginn: nach 08:00 gilt die Freigabe bis 09:00 Winterzeit (12 echte Stunden)",
            d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 1800);

        // 1 Std. um 02:30 Sommerzeit in der Schlafenszeit: 60 echte Minuten bis 02:30 Winterzeit.
        var gZweite = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(Zeit("2026-10-25T02:30:00+02:00"), 60, "Eltern") };
        // A one-hour grant issued at 02:30 +02:00 (00:30 UTC), inside the downtime, ends at 01:30
        // UTC, which is 02:30 +01:00. At 02:10 +01:00 (01:10 UTC), 20 minutes remain.
        d = ScreenTimeEngine.Evaluate(pWinter, new ScreenTimeLedger(), gZweite, Zeit("2026-10-25T02:10:00+01:00"), "chrome.exe");
        var zweiteErlaubt = d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 1200;
        // The second evaluation runs only if the first one passed; otherwise d keeps the failing
        // result and the check fails.
        d = zweiteErlaubt ? ScreenTimeEngine.Evaluate(pWinter, new ScreenTimeLedger(), gZweite, Zeit("2026-10-25T02:30:00+01:00"), "chrome.exe") : d;
        Check("Sperrzeit Winterzeitbeginn: 1 Std. um 02:30 Sommerzeit in der Schlafenszeit gilt 60 echte Minuten (bis 02:30 Winterzeit)",
            zweiteErlaubt && d != null && d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);

        // Doppelte Stunde: Auszeit 02:30-04:00; eine Freigabe in der ersten 02:30-Phase endet an der zweiten 02:30.
        var pDoppelt = Policy();
        // Downtime 02:30-04:00, a span the fall-back night passes through twice.
        pDoppelt.TimeZoneId = "Europe/Vienna";
        pDoppelt.Weekend.Downtime = new List<TimeWindow> { new(new TimeOnly(2, 30), new TimeOnly(4, 0)) };
        // The grant issued at 02:45 summer time lifts the first pass of the downtime.
        var gDoppelt = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(Zeit("2026-10-25T02:45:00+02:00"), 60, "Eltern") };
        // At 02:50 +02:00 (00:50 UTC) the second 02:30 comes at 01:30 UTC and is a new downtime
        // start after the grant. So 40 minutes remain, although the grant runs until 01:45 UTC.
        d = ScreenTimeEngine.Evaluate(pDoppelt, new ScreenTimeLedger(), gDoppelt, Zeit("2026-10-25T02:50:00+02:00"), "chrome.exe");
        Check("Sperrzeit doppelte Stunde (25.10.): Freigabe in der ersten 02:30-Auszeit endet an der zweiten 02:30 (40 echte Minuten)",
            d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 2400);
        // 02:35 winter time lies in the second pass and is blocked.
        d = ScreenTimeEngine.Evaluate(pDoppelt, new ScreenTimeLedger(), gDoppelt, Zeit("2026-10-25T02:35:00+01:00"), "chrome.exe");
        Check("Sperrzeit doppelte Stunde: die zweite 02:30 beginnt nach der Freigabe und sperrt",
            d != null && d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);
        // The second pass blocks from its very first second.
        d = ScreenTimeEngine.Evaluate(pDoppelt, new ScreenTimeLedger(), gDoppelt, Zeit("2026-10-25T02:30:00+01:00"), "chrome.exe");
        Check("Sperrzeit doppelte Stunde: genau um die zweite 02:30 (Winterzeit) ist schon gesperrt",
            d != null && d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);

        // Ruecksprung: Auszeit 23:00-02:30; nach dem Ruecksprung liegt 02:05 Winterzeit wieder in der Auszeit.
        var pRueck = Policy();
        // Downtime 23:00-02:30, whose end the fall-back night reaches twice.
        pRueck.TimeZoneId = "Europe/Vienna";
        pRueck.Weekend.Downtime = new List<TimeWindow> { new(new TimeOnly(23, 0), new TimeOnly(2, 30)) };
        // At 02:40 summer time the downtime has ended, so this grant lifts nothing.
        var gRueck = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(Zeit("2026-10-25T02:40:00+02:00"), 60, "Eltern") };
        // At 02:45 +02:00 (00:45 UTC) the clock falls back 15 minutes later to 02:00 +01:00, which
        // is inside the downtime again: 900 seconds.
        d = ScreenTimeEngine.Evaluate(pRueck, new ScreenTimeLedger(), gRueck, Zeit("2026-10-25T02:45:00+02:00"), "chrome.exe");
        Check("Sperrzeit Ruecksprung (25.10.): Freigabe 02:40 Sommerzeit aus der Luecke, Restzeit endet am Ruecksprung (15 echte Minuten)",
            d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 900);
        // 02:05 winter time is blocked, although the grant runs until 01:40 UTC.
        d = ScreenTimeEngine.Evaluate(pRueck, new ScreenTimeLedger(), gRueck, Zeit("2026-10-25T02:05:00+01:00"), "chrome.exe");
        Check("Sperrzeit Ruecksprung: 02:05 Winterzeit liegt wieder in der Schlafenszeit und sperrt trotz Freigabe",
            d != null && d.State == UsageState.Blocked && d.Reason == BlockReason.Downtime);

        // Sommerzeitbeginn: ein Fenster 02:15-02:45 liegt ganz in der uebersprungenen Stunde und kuerzt nichts.
        var pLuecke = Policy();
        // Downtime 02:15-02:45, all of which the spring-forward night skips.
        pLuecke.TimeZoneId = "Europe/Vienna";
        pLuecke.Weekend.Downtime = new List<TimeWindow> { new(new TimeOnly(2, 15), new TimeOnly(2, 45)) };
        // A one-hour grant from 01:30 +01:00 runs until 03:30 +02:00, and no downtime starts in
        // between.
        var gLuecke = new List<ScreenTimeGrant> { ScreenTimeGrant.AllowFor(Zeit("2026-03-29T01:30:00+01:00"), 60, "Eltern") };
        // So the full 3600 seconds remain.
        d = ScreenTimeEngine.Evaluate(pLuecke, new ScreenTimeLedger(), gLuecke, Zeit("2026-03-29T01:30:00+01:00"), "chrome.exe");
        var lueckeErlaubt = d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 60 * 60;
        // At 03:10 summer time, 1200 seconds remain; the skipped window shortened nothing.
        d = lueckeErlaubt ? ScreenTimeEngine.Evaluate(pLuecke, new ScreenTimeLedger(), gLuecke, Zeit("2026-03-29T03:10:00+02:00"), "chrome.exe") : d;
        Check("Sperrzeit Sommerzeitbeginn: Fenster 02:15-02:45 in der uebersprungenen Stunde kuerzt die Restzeit nicht (60 echte Minuten)",
            lueckeErlaubt && d != null && d.State == UsageState.Allowed && d.RemainingSeconds == 1200);
    }

    // Hintergrundwaechter mit simulierter Uhr, simulierten Prozessen und Sperrseiten-Anzeige.
    private sealed class SperrzeitSystem : IWaechterSystem
    {
        /// <summary>
        /// Fake guard system. Its wall and monotonic clocks only advance together through Vergehen,
        /// so no clock manipulation ever appears.
        /// </summary>
        public DateTimeOffset WallNow { get; private set; }
        public TimeSpan Monotonic { get; private set; }
        /// <summary>
        /// Own session and process id are fixed at 1; the test processes are created in session 1
        /// as well.
        /// </summary>
        public int OwnSessionId => 1;
        public int OwnPid => 1;
        /// <summary>
        /// Running processes, editable by the checks, and the names of killed processes, in kill
        /// order.
        /// </summary>
        public List<WaechterProzess> Laufend { get; } = new();
        public List<string> Beendet { get; } = new();

        public SperrzeitSystem(DateTimeOffset start) => WallNow = start;

        /// <summary>
        /// The first running process counts as the foreground app.
        /// </summary>
        public WaechterProzess? Foreground() => Laufend.FirstOrDefault();
        /// <summary>
        /// Reports an active user: zero idle time and an unlocked session.
        /// </summary>
        public TimeSpan Idle() => TimeSpan.Zero;
        public bool SessionLocked() => false;
        /// <summary>
        /// Returns a copy, so a Kill during a loop over the result does not modify the collection
        /// being enumerated.
        /// </summary>
        public IReadOnlyList<WaechterProzess> Processes() => Laufend.ToArray();

        /// <summary>
        /// Kills only when both pid and name match. A mismatch returns false and records nothing; a
        /// success appends the name for the later SequenceEqual checks.
        /// </summary>
        public bool Kill(int pid, string expectedName)
        {
            if (Laufend.RemoveAll(x => x.Pid == pid && x.Name == expectedName) == 0)
                return false;
            Beendet.Add(expectedName);
            return true;
        }

        /// <summary>
        /// Advances wall and monotonic time by the same amount.
        /// </summary>
        public void Vergehen(TimeSpan dauer)
        {
            WallNow += dauer;
            Monotonic += dauer;
        }
    }

    /// <summary>
    /// Fake policy channel that serves a settable policy and one fixed grant. Replacing Regel with
    /// a higher Version models a new rule arriving between ticks; reports and acknowledgements are
    /// dropped.
    /// </summary>
    private sealed class SperrzeitKanal : IPolicyChannel
    {
        public ScreenTimePolicy Regel { get; set; }
        private ScreenTimeGrant freigabe;
        public SperrzeitKanal(ScreenTimePolicy regel, ScreenTimeGrant freigabe) { this.freigabe = freigabe; Regel = regel; }
        /// <summary>
        /// Wraps the current policy together with its own version number.
        /// </summary>
        public PolicyEnvelope HoleRegel() => new(Regel.Version, Regel);
        public IReadOnlyList<ScreenTimeGrant> HoleFreigaben() => new[] { freigabe };
        public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen() => Array.Empty<AnfrageEntscheidung>();
        public void BestaetigeRegel(int version) { }
        public void MeldeNutzung(DateOnly tag, long sekunden) { }
        public void MeldeAnfrage(ScreenTimeRequest anfrage) { }
    }

    /// <summary>
    /// Fake display that records every warning and block page in order, for the sequence checks.
    /// </summary>
    private sealed class SperrzeitAnzeige : IWaechterAnzeige
    {
        public List<UsageWarning> Warnungen { get; } = new();
        public List<BlockReason> Sperren { get; } = new();

        public void Warnung(UsageWarning warnung, string app, long restSekunden) => Warnungen.Add(warnung);
        public void Sperrseite(string app, BlockReason grund) => Sperren.Add(grund);
    }

    private static void SperrzeitWaechter()
    {
        // Schultag mit Schlafenszeit 21:30-07:00 und Ganzer Tag seit 10:00.
        var p = Schlafenszeit();

        // The guard starts ten minutes before the 21:30 bedtime on a Wednesday.
        var sys = new SperrzeitSystem(L("2026-11-04 21:20"));
        var anzeige = new SperrzeitAnzeige();
        // The channel serves the bedtime policy together with an all-day grant issued at 10:00.
        var waechter = new Waechter(sys, new SperrzeitKanal(p, ScreenTimeGrant.UnlimitedToday(p, L("2026-11-04 10:00"), "Eltern")), anzeige, null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        // A game process with pid 100, in the same session as the system's own.
        sys.Laufend.Add(new WaechterProzess(100, "vv-testspiel-sperrzeit.exe", 1));

        // Bis kurz vor 21:30: Vorwarnungen bei 5 und 1 Min., das Spiel laeuft weiter.
        waechter.Tick();
        // Ticks once per Waechter.Takt until 21:29:55, just before the bedtime.
        while (sys.WallNow < L("2026-11-04 21:29:55")) { sys.Vergehen(Waechter.Takt); waechter.Tick(); }
        // Exactly one FiveMinutes warning followed by one OneMinute warning was shown, none
        // repeated across the ticks, and nothing was killed.
        Check("Sperrzeit-Waechter: Ganzer Tag warnt vor der Schlafenszeit 5 und 1 Min. vorher, je einmal, und laesst das Spiel bis dahin laufen",
            anzeige.Warnungen.SequenceEqual(new[] { UsageWarning.FiveMinutes, UsageWarning.OneMinute }) && sys.Beendet.Count == 0);

        // Ab 21:30: Spiel beendet, Sperrseite mit Grund Schlafenszeit.
        sys.Vergehen(Waechter.Takt);
        // This tick reaches the bedtime.
        waechter.Tick();
        // The game is killed once, one block page with Downtime is shown, and Status reports
        // Downtime.
        Check("Sperrzeit-Waechter: um 21:30 beendet er das Spiel trotz Ganzer Tag, Sperrseite mit Grund Schlafenszeit",
            sys.Beendet.SequenceEqual(new[] { "vv-testspiel-sperrzeit.exe" }) && anzeige.Sperren.SequenceEqual(new[] { BlockReason.Downtime })
            && waechter.Status("vv-testspiel-sperrzeit.exe").Grund == BlockReason.Downtime);

        // One more minute is granted inside the bedtime.
        var weiter = waechter.NochEineMinute("vv-testspiel-sperrzeit.exe");
        Check("Sperrzeit-Waechter: Noch eine Minute ist in der Schlafenszeit einmal moeglich", weiter);

        // Das neu gestartete Spiel laeuft die Minute durch, ohne erneute Sperre.
        sys.Laufend.Add(new WaechterProzess(101, "vv-testspiel-sperrzeit.exe", 1));
        // The game was restarted with a new pid. Eleven ticks stay within the granted minute:
        // still one kill, and the new process is still running.
        for (int i = 0; i < 11; i++) { sys.Vergehen(Waechter.Takt); waechter.Tick(); }
        Check("Sperrzeit-Waechter: Noch eine Minute laesst das Spiel 1 Minute laufen", sys.Beendet.Count == 1 && sys.Laufend.Count == 1);

        // Nach der Minute greift die Schlafenszeit wieder.
        sys.Vergehen(Waechter.Takt);
        // The twelfth tick reaches the end of the minute.
        waechter.Tick();
        // The bedtime applies again and kills the restarted game.
        Check("Sperrzeit-Waechter: nach der Minute greift die Schlafenszeit wieder", sys.Beendet.Count == 2 && sys.Laufend.Count == 0);

        // Eine laufende Freigabe 14:30-15:30 laesst das Spiel um 15:01 weiterlaufen.
        var sys2 = new SperrzeitSystem(L("2026-11-04 15:00"));
        // A one-hour grant from 14:30. No downtime of this policy falls in the ticks from 15:00
        // on.
        var kanal2 = new SperrzeitKanal(p, ScreenTimeGrant.AllowFor(L("2026-11-04 14:30"), 60, "Eltern"));
        var anzeige2 = new SperrzeitAnzeige();
        var waechter2 = new Waechter(sys2, kanal2, anzeige2, null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        sys2.Laufend.Add(new WaechterProzess(200, "vv-testspiel-auszeit.exe", 1));
        waechter2.Tick();
        // Twelve ticks after the first pass without any kill or block page.
        for (int i = 0; i < 12; i++) { sys2.Vergehen(Waechter.Takt); waechter2.Tick(); }
        Check("Sperrzeit-Waechter: laufende Freigabe 14:30-15:30 laesst das Spiel um 15:01 laufen", sys2.Beendet.Count == 0 && anzeige2.Sperren.Count == 0);

        // Eine neue Regel (Version 2) mit Auszeit ab 15:01 beendet das Spiel sofort, trotz laufender Freigabe.
        var pKurz = Schlafenszeit(new TimeWindow(new TimeOnly(15, 1), new TimeOnly(16, 1)));
        // A policy with an extra 15:01-16:01 downtime and version 2 replaces the one being served.
        pKurz.Version = 2;
        kanal2.Regel = pKurz;
        // One more step reaches the new downtime's start.
        sys2.Vergehen(Waechter.Takt);
        // On this tick the guard adopts version 2 and kills the game at once, because the downtime
        // began after the grant was issued.
        waechter2.Tick();
        Check("Sperrzeit-Waechter: neue Regel mit Auszeit ab jetzt beendet das Spiel sofort trotz laufender Freigabe",
            waechter2.Zustand.RegelVersion == 2 && sys2.Beendet.SequenceEqual(new[] { "vv-testspiel-auszeit.exe" })
            && anzeige2.Sperren.SequenceEqual(new[] { BlockReason.Downtime }));
    }

    /// <summary>
    /// Builds the rule change by serializing an anonymous object and reading it back with the
    /// shared options, so any category map, including invalid ones, reaches the simulation the way
    /// JSON input would. Budget 120, legacy games limit 60 and downtime 21:00-07:00 are fixed; tag
    /// selects the day kind.
    /// </summary>
    private static RegelAenderung RegelMitKategorien(object categories, string tag = "schule") =>
        JsonSerializer.Deserialize<RegelAenderung>(JsonSerializer.Serialize(
            new { tag, budget = 120, spiele = 60, auszeitVon = "21:00", auszeitBis = "07:00", auszeitAus = false, kategorien = categories }), ScreenTimeJson.Options)!;

    /// <summary>
    /// Builds a today edit with an empty window list and the given date, or a restore request when
    /// restore is true. A null date is serialized as null.
    /// </summary>
    private static ZeitplanAenderung HeuteAenderung(string? date, bool restore = false) =>
        JsonSerializer.Deserialize<ZeitplanAenderung>(JsonSerializer.Serialize(
            new { tag = "heute", datum = date, fenster = Array.Empty<ScheduleWindow>(), wochenplan = restore }), ScreenTimeJson.Options)!;

    /// <summary>
    /// Returns true only for ArgumentException or InvalidOperationException, including derived
    /// types. Any other exception escapes and ends the whole run.
    /// </summary>
    private static bool Throws(Action a) { try { a(); return false; } catch (ArgumentException) { return true; } catch (InvalidOperationException) { return true; } }
}
