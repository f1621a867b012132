/*
 * Validates a configuration's assignment of AdGuard devices and Action1 serial numbers to children
 * and parents, returning German error messages. Fehler checks the children's server ID first, then
 * compares each person against two fixed, read-only lookup tables, then looks for duplicates.
 */
namespace FenvaRix;

// Familienzuordnung — prüft, ob AdGuard-Geräte und Action1-Seriennummern
// den richtigen Personen (Kinder und Eltern) zugeordnet sind.
//
// Der Eltern-Server (Spanien) darf nie als Kinder-Server eingetragen sein;
// Kinder, AdGuard-Geräte und Seriennummern dürfen nicht doppelt vorkommen.

public static class FamilienZuordnung
{
    /// Eltern-Server (Spanien) – in der Kinderzuordnung verboten.
    public const string SpanienServerId = "elternserver-id";

    /// <summary>
    /// Keys ignore case and cover both device IDs and names, so a device given either way resolves
    /// to its owner; values not listed here are never checked.
    /// </summary>
    static readonly Dictionary<string, string> Geraete = new(StringComparer.OrdinalIgnoreCase)
    {
        ["geraet-id-2"] = "Lea", ["Lea"] = "Lea",
        ["geraet-id-1"] = "Jonas", ["Jonas"] = "Jonas",
    };
    static readonly Dictionary<string, string> Seriennummern = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SN-KIND-2"] = "Lea",
        ["SN-KIND-1"] = "Jonas",
        ["SN-ELTERN-1"] = "Lorrevio",
    };

    /// Leere Liste ⇔ alle Zuordnungen passen zusammen.
    public static List<string> Fehler(Konfig k)
    {
        var fehler = new List<string>();
        if (string.Equals(k.AdGuard.KinderServerId, SpanienServerId,
            StringComparison.OrdinalIgnoreCase))
            fehler.Add("KinderServerId " + SpanienServerId + " ist der Spanien-Server (Eltern) – " +
                "nie Ziel von Kinderaktionen.");

        // Children and parents are merged and materialised once, so the swap and duplicate checks
        // span both groups and the list can be enumerated several times.
        var personen = k.Kinder.Select(c => (Name: c.Name, Ger: c.AdGuardGeraet, Sn: c.Action1Seriennummer))
            .Concat(k.Eltern.Select(e => (Name: e.Name, Ger: e.AdGuardGeraet, Sn: e.Action1Seriennummer)))
            .ToList();
        foreach (var p in personen)
        {
            // Example: Lea configured with geraet-id-1 finds Jonas in the table and is reported as
            // swapped.
            if (Geraete.TryGetValue(p.Ger ?? "", out var b) &&
                !string.Equals(b, p.Name, StringComparison.OrdinalIgnoreCase))
                fehler.Add($"AdGuard-Gerät „{p.Ger}“ gehört {b}, ist aber {p.Name} zugeordnet (vertauscht).");
            if (Seriennummern.TryGetValue(p.Sn ?? "", out var s) &&
                !string.Equals(s, p.Name, StringComparison.OrdinalIgnoreCase))
                fehler.Add($"Action1-Seriennummer {p.Sn} gehört {s}, ist aber {p.Name} zugeordnet (vertauscht).");
        }

        // Names are trimmed and compared without case, so "Lea" and " lea" count as one duplicated
        // child; parents are not checked here.
        foreach (var g in k.Kinder.GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                                   .Where(x => x.Count() > 1))
            fehler.Add("Kind „" + g.Key + "“ ist doppelt eingetragen.");
        // Blank entries are skipped so people without a device are not grouped together; the
        // message names everyone sharing the value.
        foreach (var g in personen.Where(p => !string.IsNullOrWhiteSpace(p.Ger))
                                  .GroupBy(p => p.Ger!.Trim(), StringComparer.OrdinalIgnoreCase)
                                  .Where(x => x.Count() > 1))
            fehler.Add($"AdGuard-Gerät „{g.Key}“ ist doppelt zugeordnet ({string.Join(", ", g.Select(x => x.Name))}).");
        foreach (var g in personen.Where(p => !string.IsNullOrWhiteSpace(p.Sn))
                                  .GroupBy(p => p.Sn!.Trim(), StringComparer.OrdinalIgnoreCase)
                                  .Where(x => x.Count() > 1))
            fehler.Add($"Action1-Seriennummer {g.Key} ist doppelt zugeordnet ({string.Join(", ", g.Select(x => x.Name))}).");
        return fehler;
    }
}
