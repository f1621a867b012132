/*
 * Applies one parent edit directly to a loaded ScreenTimePolicy and returns an error text, or null
 * on success. Regel snapshots the day's budget, downtime and category minutes and puts them back
 * if validation fails. Zeitplan validates on a serialized copy first and changes the real policy
 * only afterwards. AppKategorie checks its inputs before it changes anything.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Die reinen Regeländerungen auf einer geladenen Richtlinie. Rückgabe ist
/// die Fehlermeldung oder <c>null</c>.
/// </summary>
public static partial class RegelOps
{
    /// <summary>
    /// The whole string must be one name: a letter or digit first, then letters, digits, dots,
    /// underscores, spaces or hyphens, ending in ".exe" in any case. So "minecraft.exe" passes and
    /// a path containing a backslash does not.
    /// </summary>
    [GeneratedRegex(@"\A[\p{L}\p{N}][\p{L}\p{N}._ -]*\.exe\z", RegexOptions.IgnoreCase)]
    private static partial Regex ProzessMuster();

    public static string? Regel(ScreenTimePolicy p, RegelAenderung r)
    {
        DayRules? regeln = r.Tag switch
        {
            "schule" => p.School,
            "wochenende" => p.Weekend,
            _ => null,
        };
        if (regeln == null) return "Unbekannter Tag";
        // Both times must parse even when downtime is switched off.
        if (!TimeOnly.TryParse(r.AuszeitVon ?? "", out var von)
            || !TimeOnly.TryParse(r.AuszeitBis ?? "", out var bis))
            return "Uhrzeit ungültig";
        // The list and dictionary are copied because the category minutes below may be changed in
        // place.
        var vorher = (regeln.BudgetMinutes, regeln.Downtime.ToList(),
            new Dictionary<string, int>(regeln.CategoryMinutes));
        regeln.BudgetMinutes = r.Budget;
        var weitere = regeln.Downtime.Skip(1).ToList();
        // Only the first window is replaced or dropped: windows [A, B] with new C become [C, B],
        // or [B] when downtime is switched off.
        regeln.Downtime = r.AuszeitAus ? weitere : [new TimeWindow(von, bis), .. weitere];
        // A full category map wins; otherwise "Spiele" is set, or removed when no value is given.
        if (r.Kategorien != null)
            regeln.CategoryMinutes = new Dictionary<string, int>(r.Kategorien);
        else if (r.Spiele is int spiele)
            regeln.CategoryMinutes["Spiele"] = spiele;
        else
            regeln.CategoryMinutes.Remove("Spiele");
        if (!p.Validate(out var fehler))
        {
            (regeln.BudgetMinutes, regeln.Downtime, regeln.CategoryMinutes) = vorher;
            return fehler;
        }
        return null;
    }

    public static string? AppKategorie(ScreenTimePolicy p, AppKategorieAenderung r)
    {
        // The 124-character limit is checked along with the name pattern.
        if (r.App == null || r.App.Length > 124 || !ProzessMuster().IsMatch(r.App))
            return "Prozessname ungültig: nur einen Namen wie minecraft.exe angeben (höchstens 124 Zeichen).";
        // A null category means "remove the mapping" and needs no checks.
        if (r.Kategorie is { } kategorie
            && (string.IsNullOrWhiteSpace(kategorie) || kategorie.Length > 80
                || kategorie != kategorie.Trim() || kategorie.Any(char.IsControl)))
            return "Kategorie ungültig (1–80 Zeichen, ohne Rand-/Steuerzeichen).";
        // Keys are stored in lower case, so "Minecraft.EXE" and "minecraft.exe" refer to the same
        // entry.
        string app = r.App.ToLowerInvariant();
        if (r.Kategorie == null)
        {
            p.AppCategories.Remove(app);
        }
        else
        {
            // The 200-entry cap applies only to new apps; changing an existing mapping still works
            // at the cap.
            if (!p.AppCategories.ContainsKey(app) && p.AppCategories.Count >= 200)
                return "Höchstens 200 App-Zuordnungen.";
            p.AppCategories[app] = r.Kategorie;
        }
        return null;
    }

    public static string? Zeitplan(ScreenTimePolicy p, ZeitplanAenderung r, DateOnly heute)
    {
        if (r.Tag is not ("schule" or "wochenende" or "heute"))
            return "Unbekannter Tag";
        if (r.Wochenplan && r.Tag != "heute")
            return "Wochenplan nur für heute wiederherstellbar";
        // A draft made on an earlier day no longer matches today's local date and is refused.
        if (r.Tag == "heute" && r.Datum != heute.ToString("yyyy-MM-dd"))
            return "Das Datum passt nicht mehr zu heute. Entwurf verwerfen und heutigen Plan neu laden.";
        if (r.Wochenplan)
        {
            // Removing today's override returns the day to its weekly plan; this does nothing if
            // there was none.
            p.ScheduleOverrides.Remove(heute);
            return null;
        }
        if (r.Fenster == null) return "Zeitfenster fehlen";

        // A JSON round-trip yields a separate probe, so a failed validation leaves p untouched.
        var probe = JsonSerializer.Deserialize<ScreenTimePolicy>(
            JsonSerializer.Serialize(p, ScreenTimeJson.Options), ScreenTimeJson.Options)!;
        if (r.Tag == "schule") probe.School.Schedule = r.Fenster;
        else if (r.Tag == "wochenende") probe.Weekend.Schedule = r.Fenster;
        else probe.ScheduleOverrides[heute] = r.Fenster;
        if (!probe.Validate(out var fehler)) return fehler;

        // Each window gets its own AllowedCategories set, so the policy shares no set with the
        // request.
        var fenster = r.Fenster
            .Select(w => w with { AllowedCategories = new HashSet<string>(w.AllowedCategories) })
            .ToList();
        if (r.Tag == "schule") p.School.Schedule = fenster;
        else if (r.Tag == "wochenende") p.Weekend.Schedule = fenster;
        else p.ScheduleOverrides[heute] = fenster;
        return null;
    }
}
