/*
 * Describes where the program, its data and its shortcuts live, and the validated local child
 * configuration. WaechterPfade derives every path from four roots; the start menu and desktop
 * roots fall back to test folders under the data root when null, and Standard fills all four from
 * machine-wide special folders. WaechterKonfig turns konfig.json into a record: Lesen handles size
 * limits and I/O errors, and Parse handles JSON errors and field rules. Both return null for the
 * cases they check instead of throwing. WaechterStartregel builds the initial policy with budgets,
 * downtime windows and always-allowed programs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>Installer- und Wächterzustand: die Pfade von Programm, Daten und Verknüpfungen.</summary>
public sealed record WaechterPfade(
    string ProgrammOrdner,      // %ProgramFiles%\VISINVISION
    string DatenWurzel,         // %ProgramData%\VISINVISION
    string? StartmenueWurzel = null, // normalerweise %ProgramData%\Microsoft\Windows\Start Menu\Programs
    string? DesktopWurzel = null)    // optionaler Desktop; ohne Angabe ein Testordner unter den Daten
{
    /// <summary>
    /// The shortcut sits inside StartmenueOrdner, so it inherits the test fallback when no start
    /// menu root is given.
    /// </summary>
    public string KindVerknuepfung => Path.Combine(StartmenueOrdner, "FamilyGuard.lnk");
    public string DesktopOrdner => DesktopWurzel ?? Path.Combine(DatenWurzel, "desktop-test");
    public string KindDesktopVerknuepfung => Path.Combine(DesktopOrdner, "FamilyGuard.lnk");
    private string StartmenueBasis => StartmenueWurzel ?? Path.Combine(DatenWurzel, "startmenue-test");
    public string StartmenueOrdner => Path.Combine(StartmenueBasis, "Taltavo KI Solution");
    /// <summary>
    /// The old folder lies beside the current one under the same base.
    /// </summary>
    public string AlterStartmenueOrdner => Path.Combine(StartmenueBasis, WaechterDienstNamen.AlterStartmenueOrdner);
    public string WebsiteVerknuepfung => Path.Combine(StartmenueOrdner, "Website anfragen.lnk");
    public string ElternIcon => Path.Combine(ProgrammOrdner, "FamilyGuard-Eltern.ico");
    public string Exe => Path.Combine(ProgrammOrdner, WaechterDienstNamen.Exe);
    /// <summary>
    /// Kanal, Zustand, Konfig and Update all hang under this folder, while Logs sits directly under
    /// DatenWurzel.
    /// </summary>
    public string Daten => Path.Combine(DatenWurzel, "waechter");
    public string Kanal => Path.Combine(Daten, "kanal");
    public string Zustand => Path.Combine(Daten, "zustand");
    public string Konfig => Path.Combine(Daten, "konfig.json");
    public string Update => Path.Combine(Daten, "update");
    public string UpdateQuelle => Path.Combine(Daten, "update-quelle.txt");
    public string Logs => Path.Combine(DatenWurzel, "logs");

    /// <summary>
    /// All four roots are passed, so the test fallbacks never apply to paths built here.
    /// </summary>
    public static WaechterPfade Standard() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VELVERIO"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELVERIO"),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
}

/// <summary>Inhalt des lokalen Kind-Vertrags (konfig.json). Genau diese Felder; der Regel-Kanal bleibt aussen vor.</summary>
public sealed record WaechterKonfig(int Version, string KindKonto, string KindSid)
{
    /// <summary>
    /// Allows 1 to 64 letters, digits, spaces, dots, underscores or hyphens.
    /// </summary>
    private static readonly Regex KontoMuster = new(@"^[\p{L}\p{N} ._-]{1,64}$");
    /// <summary>
    /// Requires exactly four dash-separated groups of 1 to 10 digits after the prefix. IgnoreCase
    /// also accepts a lowercase "s".
    /// </summary>
    private static readonly Regex BenutzerSid = new(@"^S-1-5-21(-\d{1,10}){4}$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Invariant lowercasing makes "Anna" and "ANNA" yield the same id.
    /// </summary>
    public string KindId => KindKonto.ToLowerInvariant();

    /// <summary>
    /// The pattern alone would accept " max" and "a..b". The Trim comparison rejects the first, and
    /// the double-dot check rejects the second.
    /// </summary>
    public static bool KontoNameGueltig(string? name) =>
        name is not null && KontoMuster.IsMatch(name) && name.Trim() == name && !name.Contains("..");

    public string Json() => JsonSerializer.Serialize(this, ScreenTimeJson.Options);

    public static WaechterKonfig? Parse(string json)
    {
        try
        {
            var k = JsonSerializer.Deserialize<WaechterKonfig>(json, ScreenTimeJson.Options);
            // Only Version 1 is accepted; any other number rejects the whole file.
            if (k is null || k.Version != 1 || !KontoNameGueltig(k.KindKonto)) return null;
            // KindSid can still be null when the JSON omits it, so it is checked before matching.
            return k.KindSid is not null && BenutzerSid.IsMatch(k.KindSid) ? k : null;
        }
        catch (JsonException) { return null; }
    }

    public static WaechterKonfig? Lesen(string datei)
    {
        try
        {
            // Files of 64 KiB (65536 bytes) or more are rejected without being read.
            return File.Exists(datei) && new FileInfo(datei).Length < 64 * 1024 ? Parse(File.ReadAllText(datei)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>Start-Regelwerk für ein Kind.</summary>
public static class WaechterStartregel
{
    /// <summary>
    /// Budgets and category caps are in minutes, and each category cap stays below its day budget
    /// (60 of 120 on school days). Saturday and Sunday use the Weekend rules. Each downtime window
    /// starts later on the clock than it ends, for example 21:30 to 7:00. AppCategories comes from
    /// the default catalog's mappings.
    /// </summary>
    public static ScreenTimePolicy Bratatra() => new()
    {
        Version = 1,
        TimeZoneId = "Europe/Madrid",
        WeekendDays = [DayOfWeek.Saturday, DayOfWeek.Sunday],
        School = new DayRules
        {
            BudgetMinutes = 120,
            CategoryMinutes = new() { ["Spiele"] = 60, ["Soziale Netzwerke"] = 30, ["Unterhaltung"] = 60 },
            Downtime = [new TimeWindow(new(21, 30), new(7, 0))],
        },
        Weekend = new DayRules
        {
            BudgetMinutes = 180,
            CategoryMinutes = new() { ["Spiele"] = 90, ["Soziale Netzwerke"] = 45, ["Unterhaltung"] = 90 },
            Downtime = [new TimeWindow(new(22, 30), new(8, 0))],
        },
        AlwaysAllowed = ["winword.exe", "excel.exe", "powerpnt.exe", "onenote.exe", "ms-teams.exe", "teams.exe", "calculatorapp.exe", "calc.exe", "notepad.exe"],
        AppCategories = AppCategoryCatalog.LoadDefault().CreateMappings(),
    };
}
