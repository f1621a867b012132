/*
 * Turns raw Action1 readings (inventory, missing updates, vulnerabilities) into the cockpit's
 * fixed view records. Bauen is the entry point. It returns early when the service is not set up or
 * no inventory exists. Otherwise it maps configured serial numbers to parents and children, groups
 * devices by normalized serial and by name to find duplicates, and builds per-device hints, update
 * and vulnerability lists and a traffic-light verdict from UpdatesKriterium. Zeit, Datum, Sn, Rang
 * and Os normalize raw strings for these steps.
 */
namespace FenvaRix;

using System.Globalization;
using System.Text.RegularExpressions;

// Rohdaten zu Action1-Ansichten. Nur Aufbereitung: KEINE Aktion, keine Freigabe,
// kein Neustart, keine Installation.
public static partial class Action1Auswertung
{
    // Zeitstempel des inventory-collector (roh, KEINE Zeitzone) -> UTC.
    public static DateTimeOffset? Zeit(string? roh)
    {
        // The length check requires exactly the 19 characters of the pattern, so padded or
        // extended values fail before parsing.
        if (roh is null || roh.Length != 19
            || !DateTime.TryParseExact(roh, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var nativ))
            return null;
        // The wall-clock value is relabelled as UTC, not converted, so any local offset the
        // collector meant is treated as zero.
        return new DateTimeOffset(DateTime.SpecifyKind(nativ, DateTimeKind.Utc));
    }

    // Händische Pflege: YYYY-MM-DD bzw. ISO-8601, UTC.
    private static DateTimeOffset? Datum(string? roh)
    {
        // Null or blank input gives null.
        if (string.IsNullOrWhiteSpace(roh)) return null;
        // Only the text before the first comma counts, and only its first ten characters are
        // parsed. An ISO-8601 value with a time part therefore yields midnight of that day, and
        // shorter or malformed text yields null.
        var wert = roh.Split(',')[0].Trim();
        return wert.Length >= 10
               && DateTime.TryParseExact(wert[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var tag)
            ? new DateTimeOffset(DateTime.SpecifyKind(tag, DateTimeKind.Utc))
            : null;
    }

    // Bau-/Revisionsnummer („26200.8524“).
    [GeneratedRegex(@"\b(\d{5}\.\d{1,6})\b")]
    private static partial Regex BuildMuster();

    // „Windows 11 ... (H1 V. 24H2)“ -> konsolenübliche Bezeichnung.
    [GeneratedRegex(@"^(?<name>.*?)\s*\((?<ver>[^()]{1,40})\)\s*$")]
    private static partial Regex OsMuster();

    // Rohtext -> (konsolenübliche Bezeichnung, Feature-Stand, Bau-Nummer).
    public static (string? Name, string? FeatureUpdate, string Build) Os(string? os)
    {
        // A missing OS text still yields the build placeholder, so callers always get a non-null
        // build string.
        if (string.IsNullOrWhiteSpace(os)) return (null, null, "nicht geliefert");
        // The first match of five digits, a dot and 1–6 digits wins, e.g. "26200.8524". Otherwise
        // the placeholder is returned.
        var bau = BuildMuster().Match(os) is { Success: true } b ? b.Groups[1].Value : "nicht geliefert";
        // The name is the lazily matched text before one trailing parenthesized group of up to 40
        // characters with no nested parentheses. That whole group becomes the feature stand, e.g.
        // "H1 V. 24H2".
        if (OsMuster().Match(os) is { Success: true } m)
            return (m.Groups["name"].Value.Trim(), m.Groups["ver"].Value.Trim(), bau);
        // The fallback is used when there are no trailing parentheses: the full trimmed text is
        // the name, and a token like "23H2" anywhere in it is the feature stand.
        var stand = System.Text.RegularExpressions.Regex.Match(os, @"\b(\d{2}H\d)\b");
        return (os.Trim(), stand.Success ? stand.Groups[1].Value : null, bau);
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so other spellings or null map to
    /// "unbekannt".
    /// </summary>
    public static string Status(string? status) => status?.Trim() switch
    {
        "Connected" => "online",
        "Disconnected" => "offline",
        "Pending Uninstall" => "deinstallation-ausstehend",
        _ => "unbekannt",
    };

    // Seriennummer-Schlüssel; Platzhalter gelten als nicht vorhanden.
    private static readonly HashSet<string> Platzhalter = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "0", "none", "n/a", "na", "unknown", "default string",
        "to be filled by o.e.m.", "system serial number", "chassis serial number",
        "0123456789", "123456789",
    };

    /// <summary>
    /// Placeholder serials are compared case-insensitively. Any value made only of zeros (e.g.
    /// "0000") also counts as absent. Results are upper-cased so the ordinal dictionaries in Bauen
    /// match regardless of case.
    /// </summary>
    private static string? Sn(string? s)
    {
        var wert = (s ?? "").Trim();
        return Platzhalter.Contains(wert) || wert.Trim('0').Length == 0
            ? null : wert.ToUpperInvariant();
    }

    /// <summary>
    /// A lower rank means more severe. Null or unrecognized severities get 4, which
    /// UpdatesKriterium counts as "not given" and the update list sorts last.
    /// </summary>
    private static int Rang(string? sev) => (sev ?? "").ToLowerInvariant() switch
    {
        "critical" => 0, "important" => 1, "moderate" => 2, "low" => 3, _ => 4,
    };

    /// <summary>
    /// Critical means the CVSS score parses with invariant culture (so "9.8" needs a dot) to at
    /// least 9, or the KEV flag is yes/true/1 in any case.
    /// </summary>
    private static bool KritischeSchwachstelle(Action1Schwachstelle v)
        => (double.TryParse(v.CvssScore, NumberStyles.Float, CultureInfo.InvariantCulture, out var cvss) && cvss >= 9d)
           || v.CisaKev?.Trim().ToLowerInvariant() is "yes" or "true" or "1";

    /// <summary>
    /// Maximum age of the last successful read of the inventory or update list before the verdict
    /// turns grey.
    /// </summary>
    public static readonly TimeSpan DatenFrisch = TimeSpan.FromHours(1);
    /// <summary>
    /// Maximum age of a device's last contact before its update state counts as unknown.
    /// </summary>
    public static readonly TimeSpan GeraetFrisch = TimeSpan.FromHours(24);
    /// <summary>
    /// Used only for the hint on offline devices that have no family assignment.
    /// </summary>
    public static readonly TimeSpan LangeGetrennt = TimeSpan.FromHours(24);

    /// <summary>
    /// Converts to the local time zone of the running machine and formats it in German style.
    /// </summary>
    private static string Lokal(DateTimeOffset t) => t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"));

    private static string Lokal(DateTimeOffset? t) => t is { } x ? Lokal(x) : "unbekannt";

    public const string KriteriumTitel = "Updates (Action1)";

    private const string KeineAktion = "Nur Hinweis – keine automatische Aktion; bei Bedarf in der Action1-Konsole prüfen und entfernen.";

    /// <summary>
    /// The same list is attached to every device view. Each entry is only a description with status
    /// "blockiert", a reason and prerequisites, and nothing in this class executes it.
    /// </summary>
    public static IReadOnlyList<Action1Aktion> BlockierteAktionen { get; } =
    [
        new("neustart", "Neustart", "blockiert",
            "Recht run_automations für den Action1-Zugang nicht bestätigt (Rolle per API nicht lesbar: /users → 403); eingerichtet ist nur ein Lesezugang.",
            "Eigene Schreib-Rolle mit run_automations nur für die Familien-PCs (getrennt vom Lesezugang), Bestätigung je Aktion, Ergebnisprüfung über endpoint-results."),
        new("patches-installieren", "Patches installieren", "blockiert",
            "Recht run_automations nicht bestätigt und Action1-Konto nicht verifiziert (deploy_update ohne Verifizierung nicht dokumentiert).",
            "Konto-Verifizierung durch Action1, Schreib-Rolle mit run_automations, Bestätigung je Aktion, Ergebnisprüfung über endpoint-results."),
        new("updates-freigeben", "Updates freigeben", "blockiert",
            "Recht approve_updates nicht bestätigt (Rolle per API nicht lesbar); Freigaben sind nicht umgesetzt.",
            "Rolle mit approve_updates, ausdrückliche Freigabe durch Lorrevio, Zurücklesen des Freigabestands."),
    ];

    // Ampel des Kriteriums „Updates (Action1)“: veraltete oder fehlende Daten grau,
    // lange fehlende kritische Updates rot, übrige fehlende Updates gelb.
    public static Pruefung UpdatesKriterium(
        Action1Inventar? geraet, Action1Observation<IReadOnlyList<Action1Inventar>>? inventar,
        Action1Lesung<Action1MissingUpdates>? updates, DateTimeOffset? nichtErreichbarSeit,
        DateTimeOffset jetzt, int kritischNachTagen)
    {
        // Every result carries the same title and the same fixed values for its last two fields.
        Pruefung P(Ampel a, string t) => new(KriteriumTitel, a, t, false, null);
        // The threshold is clamped, so 0 becomes 1 and 1000 becomes 365.
        var n = Math.Clamp(kritischNachTagen, 1, 365);
        string NichtErreichbar() => nichtErreichbarSeit is { } seit ? " Action1 nicht erreichbar seit " + Lokal(seit) + "." : "";
        // Compares UTC calendar days and requires strictly more than n. With n = 14, a release 14
        // days back is not overdue but 15 days is. Items without a parseable release date never
        // count.
        bool AltUeberfaellig(Action1MissingUpdate i)
            => Datum(i.ReleaseDate) is { } d && (jetzt.UtcDateTime.Date - d.UtcDateTime.Date).Days > n;
        // The checks run in a fixed order. Every grey condition returns before the update contents
        // are read, so stale or incomplete data can never produce green, yellow or red.
        if (geraet is null)
            return P(Ampel.Grau, "Kein Action1-Gerät mit der Seriennummer aus cockpit.json gefunden – Update-Stand unbekannt.");
        // The summary counts from the inventory record are quoted in the grey messages even though
        // they are not evaluated.
        var zaehlung = geraet.MissingUpdates is { } z
            ? $"zuletzt bekannt: {z.Critical + z.Other} fehlend, davon {z.Critical} kritisch"
            : "zuletzt bekannt: keine Zählung";
        // The inventory counts as outdated when flagged stale or when its last success is more
        // than one hour before jetzt.
        if (inventar is null || inventar.Freshness == Action1Freshness.Stale || jetzt - inventar.LastSuccessUtc > DatenFrisch)
            return P(Ampel.Grau, $"Action1-Daten veraltet (Stand {Lokal(inventar?.LastSuccessUtc)}).{NichtErreichbar()} Update-Stand nicht bestätigt; {zaehlung}.");
        // Freshness is checked only when a value exists. A missing list falls through to the check
        // below.
        if (updates?.Wert is { } ul && (ul.Freshness == Action1Freshness.Stale || jetzt - ul.LastSuccessUtc > DatenFrisch))
            return P(Ampel.Grau, $"Liste fehlender Updates veraltet (Stand {Lokal(ul.LastSuccessUtc)}).{NichtErreichbar()} {zaehlung}.");
        // A missing or unparseable last-seen timestamp is treated the same as a contact older than
        // 24 hours.
        if (Zeit(geraet.LastSeen) is not { } stand || jetzt - stand > GeraetFrisch)
            return P(Ampel.Grau, $"Gerät hat sich seit mehr als 24 h nicht bei Action1 gemeldet (letzter Kontakt {Lokal(Zeit(geraet.LastSeen))}) – Update-Stand unbekannt; {zaehlung}.");
        // This also covers a null reading, i.e. an update list that was never loaded.
        if (updates?.Wert is not { } detail)
            return P(Ampel.Grau, $"Fehlende Updates nicht vollständig lesbar{(updates?.Fehler is { } f ? " (" + f + ")" : "")}; {zaehlung}.");
        var liste = detail.Value.Items;
        var kritische = liste.Where(i => Rang(i.Severity) == 0).ToList();
        // Only critical items can turn the verdict red.
        var alt = kritische.Where(AltUeberfaellig).ToList();
        // The message names the first overdue item as an example, falling back from name to KB
        // number.
        if (alt.Count > 0)
            return P(Ampel.Rot, $"{alt.Count} kritisches Sicherheitsupdate fehlt seit mehr als {n} Tagen (z. B. {alt[0].Name ?? alt[0].KbNumber ?? "ohne Namen"}, veröffentlicht {alt[0].ReleaseDate}).");
        if (liste.Count > 0)
        {
            // Counts items with no recognized severity (rank 4), not items of low or moderate
            // severity.
            var sonst = liste.Count(i => Rang(i.Severity) == 4);
            // For example, 3 items with 1 critical and n = 14 give "3 fehlende Updates, davon 1
            // kritisch (jünger als 14 Tage oder ohne Datum)", while 1 item gives "1 fehlendes
            // Update".
            return P(Ampel.Gelb,
                $"{liste.Count} fehlende{(liste.Count == 1 ? "s" : "")} Update{(liste.Count == 1 ? "" : "s")}, davon {kritische.Count} kritisch" +
                (kritische.Count > 0 ? $" (jünger als {n} Tage oder ohne Datum)" : "") +
                (sonst > 0 ? $"; {sonst}× Schweregrad von Action1 nicht angegeben" : "") + ".");
        }
        // An empty detail list with a non-zero summary gives yellow rather than green, so the
        // mismatch stays visible.
        if (geraet.MissingUpdates is { } zusammenfassung && zusammenfassung.Critical + zusammenfassung.Other > 0)
            return P(Ampel.Gelb,
                $"Action1-Zusammenfassung meldet {zusammenfassung.Critical + zusammenfassung.Other} fehlende Updates ({zusammenfassung.Critical} kritisch), die Detailliste ist leer – Abweichung, bitte in Action1 prüfen.");
        // Reached only with fresh data, recent contact and no missing items in either the list or
        // the summary.
        return P(Ampel.Gruen, $"Keine fehlenden Updates (Gerät zuletzt gemeldet {Lokal(stand)}).");
    }

    /// <summary>
    /// AmpelAus below is the inverse mapping. Any unknown string maps back to grey.
    /// </summary>
    private static Action1AmpelSicht Sicht(Pruefung p) => new(p.Ampel switch
    {
        Ampel.Gruen => "gruen",
        Ampel.Gelb => "gelb",
        Ampel.Rot => "rot",
        _ => "grau",
    }, p.Text);

    internal static Ampel AmpelAus(string? s) => s switch
    {
        "gruen" => Ampel.Gruen,
        "gelb" => Ampel.Gelb,
        "rot" => Ampel.Rot,
        _ => Ampel.Grau,
    };

    // Rohstand (Client) -> den festen Ansichtsdatensatz des Cockpits.
    public static Action1Uebersicht Bauen(Action1Rohstand roh, Konfig k, DateTimeOffset jetzt)
    {
        // The "not set up" state takes precedence over everything else and yields no devices.
        if (roh.NichtEingerichtet is { } nein)
            return new Action1Uebersicht("nicht-eingerichtet", nein, jetzt, null, null, [], roh.Diagnose);
        // Without an inventory, the unreachable time falls back to jetzt when no earlier time is
        // known.
        if (roh.Inventar is null)
            return new Action1Uebersicht("nicht-erreichbar",
                $"Action1 nicht erreichbar seit {Lokal(roh.NichtErreichbarSeit ?? jetzt)}" +
                (roh.Fehlergrund is { } g ? " (" + g + ")" : "") + ". Keine Daten – Status grau.",
                jetzt, null, roh.NichtErreichbarSeit ?? jetzt, [], roh.Diagnose);
        var inventar = roh.Inventar;

        // Seriennummer -> Namensverzeichnis der Konfig (maßgeblich ist die Seriennummer).
        var verzeichnis = new Dictionary<string, Action1Zuordnung>(StringComparer.Ordinal);
        // Parents are registered before children and TryAdd keeps the first entry. A serial
        // configured twice therefore stays with the first parent, or with the parent over a child.
        foreach (var eltern in k.Eltern)
            if (Sn(eltern.Action1Seriennummer) is { } s)
                verzeichnis.TryAdd(s, new("eltern", eltern.Name, true));
        foreach (var kind in k.Kinder)
            if (Sn(kind.Action1Seriennummer) is { } s)
                verzeichnis.TryAdd(s, new("kind", kind.Name, false));
        // Alle Geräte mit derselben Seriennummer, zuletzt gesehen (-> Dublette).
        var dubletten = inventar.Value.Where(e => Sn(e.Serial) is not null).GroupBy(e => Sn(e.Serial)!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(e => Zeit(e.LastSeen) ?? DateTimeOffset.MinValue).ThenBy(e => e.Id, StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
        // Gerätenamen-Dubletten: derselbe Name bei anderer Seriennummer.
        var gleicheNamen = inventar.Value.GroupBy(e => e.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Defaults to 14 days when the configuration has no Action1 section.
        var schwelle = k.Action1?.KritischNachTagen ?? 14;
        var geraete = new List<Action1GeraetSicht>();
        foreach (var e in inventar.Value)
        {
            var sn = Sn(e.Serial);
            // The indexer cannot miss, because every non-null normalized serial is a key of the
            // duplicate groups.
            var gruppe = sn is null ? null : dubletten[sn];
            // Each group is ordered newest last-seen first (missing timestamps last, ties broken
            // by Id). The first entry is the primary, and all others are duplicates that get no
            // family assignment.
            var dublette = gruppe is not null && gruppe.Count > 1 && !ReferenceEquals(gruppe[0], e);
            Action1Zuordnung? zu = sn is not null && !dublette && verzeichnis.TryGetValue(sn, out var z) ? z : null;
            var zuletzt = Zeit(e.LastSeen);
            var status = Status(e.Status);
            var hinweise = new List<Action1Hinweis>();
            if (gruppe is not null && gruppe.Count > 1 && dublette)
                hinweise.Add(new("dublette-seriennummer",
                    $"Dublette: gleiche Seriennummer {sn} wie „{gruppe[0].Name}“ (zuletzt gesehen {Lokal(Zeit(gruppe[0].LastSeen))}). Vermutlich alter Agent-Eintrag. {KeineAktion}"));
            // Names are grouped trimmed and case-insensitively. The hint appears only if another
            // entry with that name has a different normalized serial, since same-serial entries
            // are covered by the duplicate hint.
            if (gleicheNamen.TryGetValue(e.Name.Trim(), out var mitNamen)
                && mitNamen.Any(x => x.Id != e.Id && Sn(x.Serial) != sn))
            {
                var andere = mitNamen.Where(x => x.Id != e.Id && Sn(x.Serial) != sn)
                    .Select(x => x.Serial ?? "ohne SN");
                hinweise.Add(new("gleicher-name",
                    "Gleicher Name wie ein anderer Eintrag mit anderer Seriennummer (" + string.Join(", ", andere) + "). Zuordnung nur über die Seriennummer."));
            }
            // Applies only to offline, unassigned devices that have no timestamp or whose last
            // contact is more than 24 hours old.
            if (status == "offline" && zu is null && (zuletzt is null || jetzt - zuletzt > LangeGetrennt))
                hinweise.Add(new("lange-getrennt", "Lange getrennt (letzter Kontakt " + Lokal(zuletzt) + ") und keinem Familiengerät zugeordnet – mögliche Altlast. " + KeineAktion));

            // Missing entries leave null, which Liste reports as "nicht-geladen". A reading
            // without a value becomes "fehler", unless its error starts with "Drossel".
            roh.Updates.TryGetValue(e.Id, out var updates);
            roh.Schwachstellen.TryGetValue(e.Id, out var schwach);
            // Sorted by severity rank, then by name case-insensitively. The "nicht angegeben"
            // substitute also ranks 4.
            var updateListe = Liste(updates, u => u.Items.Select(i => new Action1UpdateSicht(
                    i.Name, i.KbNumber, i.Vendor,
                    i.Severity ?? "nicht angegeben",
                    Rang(i.Severity) == 0, i.ReleaseDate,
                    i.ApprovalStatus, i.SecurityCve, i.SlaDeadline))
                .OrderBy(x => Rang(x.Schweregrad)).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList());
            // Critical vulnerabilities come first, then the rest by CVE id in ordinal order.
            var schwachstellenListe = Liste(schwach, v => v.Select(w => new Action1SchwachstelleSicht(w.CveId, w.CvssScore,
                    w.CisaKev, KritischeSchwachstelle(w), w.PublishedDate, w.RemediationStatus,
                    w.RemediationDeadline, w.Software)).OrderByDescending(x => x.Kritisch).ThenBy(x => x.Cve, StringComparer.Ordinal).ToList());

            // Abweichung Zählung <-> Liste: ehrlich ausweisen, nicht ausgleichen.
            if (updates?.Wert is { } updatesWert
                && e.MissingUpdates is { } z2 && z2.Critical + z2.Other != updatesWert.Value.Count)
                hinweise.Add(new("abweichung",
                    $"Fehlende Updates: Zusammenfassung {z2.Critical + z2.Other}, Detailliste {updatesWert.Value.Count} (Action1-Zwischenstand)."));
            // As with updates, the mismatch is only reported, and neither count is adjusted.
            if (schwach?.Wert is { } schwachstellen
                && e.Vulnerabilities is { } z4 && z4.Critical + z4.Other != schwachstellen.Value.Count)
                hinweise.Add(new("abweichung",
                    $"Schwachstellen: Zusammenfassung {z4.Critical + z4.Other}, Detailliste {schwachstellen.Value.Count} (Action1-Zwischenstand)."));

            var (name, feature, bau) = Os(e.Os);
            // Each device is judged against the shared inventory observation, so a stale inventory
            // turns every device's verdict grey.
            var pruefung = UpdatesKriterium(e, inventar, updates, roh.NichtErreichbarSeit, jetzt, schwelle);
            geraete.Add(new Action1GeraetSicht(
                e.Id, e.Name, e.Serial, name, feature, bau,
                new(e.Manufacturer, e.CpuName, e.CpuSize, e.Ram, e.Disk, e.Video, e.Architecture),
                zuletzt, zuletzt is null ? "unbekannt" : Lokal(zuletzt), status, e.Status, e.RebootRequired, e.AgentVersion,
                zu,
                new(e.MissingUpdates?.Critical, e.MissingUpdates?.Other, e.Vulnerabilities?.Critical, e.Vulnerabilities?.Other, e.UpdateStatus, e.VulnerabilityStatus),
                updateListe, schwachstellenListe, hinweise, Sicht(pruefung), BlockierteAktionen));
        }
        // Eltern zuerst, danach Kinder, jeweils alphabetisch – keine Rangfolge.
        var sortiert = geraete.OrderBy(g => g.Zuordnung is null ? 2 : (g.Zuordnung.Art == "eltern" ? 0 : 1))
            .ThenBy(g => g.Zuordnung?.Name ?? g.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Id, StringComparer.Ordinal).ToList();
        // A stale inventory still renders all devices but adds a diagnosis text naming the last
        // good read.
        var (stand, diagnose) = inventar.Freshness switch
        {
            Action1Freshness.Live => ("live", (string?)null),
            Action1Freshness.Cached => ("cache", null),
            _ => ("veraltet", "Action1 nicht erreichbar seit " + Lokal(roh.NichtErreichbarSeit ?? jetzt) +
                  (roh.Fehlergrund is { } g ? " (" + g + ")" : "") + " – angezeigt wird der Stand von " + Lokal(inventar.LastSuccessUtc) + ". Ampel grau."),
        };
        // The unreachable time is set only when the inventory is stale, falling back to jetzt.
        return new Action1Uebersicht(stand, diagnose, jetzt, inventar.LastSuccessUtc,
            inventar.Freshness == Action1Freshness.Stale ? roh.NichtErreichbarSeit ?? jetzt : null,
            sortiert, roh.Diagnose);
    }

    // Liste aus einer unabhängigen Lesung.
    private static Action1Liste<TS> Liste<T, TS>(Action1Lesung<T>? l, Func<T, List<TS>> abbilden)
        => l is null ? new("nicht-geladen", "Nicht geladen.", null, [])
            : l.Wert is not { } w ? new(l.Fehler?.StartsWith("Drossel", StringComparison.Ordinal) == true ? "nicht-geladen" : "fehler", l.Fehler ?? "Nicht lesbar.", null, [])
            : new(w.Freshness == Action1Freshness.Stale ? "veraltet" : "ok",
                w.Freshness == Action1Freshness.Stale ? "Veraltet (Stand " + Lokal(w.LastSuccessUtc) + ")." : null,
                w.LastSuccessUtc, abbilden(w.Value));
}
