/*
 * Adds, revokes and expires time-limited website exclusions in the user rules of a settings
 * document read and written through DienstSperrenApi. Each exclusion is stored as two adjacent
 * rule lines: a marker comment holding ID, Unix expiry and domain, then an important allow rule
 * for that domain. The public operations validate input and hand a rule-editing delegate to
 * Aendern. Aendern holds the API's shared write semaphore, checks the caller's revision, edits a
 * clone, audits, writes only the rules and re-reads to verify. Strict readers reject the whole
 * list on any damaged or duplicate pair; tolerant readers count damaged pairs and skip them.
 */
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Bounded, removable and verified website-exclusion adapter for AdGuard Browser
/// Assistant. The domain is user-selected and is not hard-coded or universalized.
/// </summary>
public sealed class BrowseAdGuard(DienstSperrenApi api, string auditPfad)
{
    private DienstSperrenApi dienst = api;

    private string auditOrdner = auditPfad;
    /// <summary>
    /// Taken from the API rather than created here, so these edits are serialized with other
    /// writers that use the same semaphore.
    /// </summary>
    private readonly SemaphoreSlim serial = api.SchreibSperre;
    /// <summary>
    /// The marker ends in a space and contributes three space-separated parts, which is why Paar
    /// expects six parts in all.
    /// </summary>
    private const string Marker = "! VELVERIO-BROWSE v1 ";

    public async Task<WebsiteErgebnis> Freigeben(WebsiteFreigabe? freigabe, string revision, bool bestaetigung, DateTimeOffset jetzt, CancellationToken ct = default)
    {
        // The ID must round-trip as a 32-digit lowercase GUID, and the domain must already be in
        // normalized form. The expiry must fall within the next 26 hours and be whole seconds, so
        // the value read back from the marker line equals this one.
        if (freigabe is null || !bestaetigung || revision is null || revision.Length != 64 ||
            !revision.All(Uri.IsHexDigit) ||
            !Guid.TryParseExact(freigabe.Id, "N", out var parsedId) || parsedId.ToString("N") != freigabe.Id ||
            !BrowseDomain.TryNormalize(freigabe.Domain, out var domain, out _) || domain != freigabe.Domain ||
            BrowseDomain.IsPublicSuffix(domain) ||
            freigabe.Bis <= jetzt || freigabe.Bis > jetzt.AddHours(26) || freigabe.Bis.Ticks % TimeSpan.TicksPerSecond != 0)
            throw new DienstFehler(400, "Gültige Domain, Freigabe-ID, Befristung, Revision und ausdrückliche Bestätigung erforderlich.");

        return await Aendern(revision, rules =>
        {
            // Eigene has already rejected duplicate IDs, so SingleOrDefault cannot throw; when
            // nothing matches it returns a default tuple whose Freigabe is null.
            var vorhanden = Eigene(rules).SingleOrDefault(x => x.Freigabe.Id == freigabe.Id);
            if (vorhanden.Freigabe is not null)
            {
                // Record equality compares ID, domain and instant, so repeating an identical
                // request makes no change and a conflicting reuse of the ID is refused.
                if (vorhanden.Freigabe != freigabe)
                    throw new DienstFehler(409, "Freigabe-ID bereits mit anderem Inhalt vorhanden.");
                return;
            }
            // The marker line goes first because Paar only accepts the allow rule directly after
            // it.
            rules.Add(Marker + freigabe.Id + " " + freigabe.Bis.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) +
                      " " + domain);
            rules.Add("@@||" + domain + "^$important");
        }, requireEnabled: true, ct);
    }

    public Task<WebsiteErgebnis> Widerrufen(string id, string revision, bool bestaetigung, CancellationToken ct = default)
    {
        if (!bestaetigung || !Guid.TryParseExact(id, "N", out var parsedId) || parsedId.ToString("N") != id)
            throw new DienstFehler(400, "Gültige Freigabe-ID und ausdrückliche Bestätigung erforderlich.");
        return Aendern(revision, rules =>
        {
            var vorhanden = Eigene(rules).SingleOrDefault(x => x.Freigabe.Id == id);
            if (vorhanden.Freigabe is null)
                return;
            // The later line is removed first so that vorhanden.Index still points at the marker
            // line.
            rules.RemoveAt(vorhanden.Index + 1);
            rules.RemoveAt(vorhanden.Index);
        }, requireEnabled: false, ct);
    }

    public Task<WebsiteErgebnis> Ablauf(string revision, DateTimeOffset jetzt, CancellationToken ct = default) =>
        Aendern(revision, rules =>
        {
            // Pairs are removed from the highest index down, so earlier removals never shift the
            // indices still to be processed.
            foreach (var x in Eigene(rules).Where(x => x.Freigabe.Bis <= jetzt).OrderByDescending(x => x.Index))
            {
                rules.RemoveAt(x.Index + 1);
                rules.RemoveAt(x.Index);
            }
        }, requireEnabled: false, ct);

    internal static JsonArray BenutzerRegeln(JsonNode settings, bool requireEnabled)
    {
        // The section must have exactly three members: a boolean enabled, a rules array and an
        // integer rules_count. Every rule must be a string of at most 1024 characters with no CR
        // or LF. Any failure throws InvalidDataException.
        if (settings["user_rules_settings"]?.AsObject() is not { Count: 3 } section ||
            section["enabled"] is not JsonValue enabled || !enabled.TryGetValue<bool>(out var istEnabled) ||
            (requireEnabled && !istEnabled) ||
            section["rules"] is not JsonArray rules ||
            rules.Any(x => x is not JsonValue value || !value.TryGetValue<string>(out var entry) ||
                           entry.Length > 1024 || entry.Any(c => c is '\n' or '\r')) ||
            section["rules_count"] is not JsonValue count || !count.TryGetValue<int>(out var anzahl) ||
            anzahl != rules.Count && anzahl != rules.Count(x => !((string)x!).StartsWith('!')))
            throw new InvalidDataException();
        return rules;
    }

    internal static WebsiteFreigabe? Gefunden(JsonNode settings, string id) =>
        Eigene(BenutzerRegeln(settings, false)).FirstOrDefault(x => x.Freigabe.Id == id).Freigabe;

    internal static IReadOnlyList<WebsiteFreigabe> Befristete(JsonNode settings) =>
        Eigene(BenutzerRegeln(settings, false)).Select(x => x.Freigabe).ToList();

    /// <summary>Prüft, ob es fällige Paare gibt, ohne eine geprüfte Datei aufzubauen.</summary>
    internal static bool AblaufFaellig(JsonNode settings, DateTimeOffset stichtag) =>
        Eigene(BenutzerRegeln(settings, false)).Any(x => x.Freigabe.Bis <= stichtag);

    /// <summary>
    /// Entfernt nur fällige, unbeschädigte Paare innerhalb der serialisierten Change-Delegation selbst aus
    /// einer unveränderten Einstellungsdatei.
    /// </summary>
    internal Task<WebsiteErgebnis> AutomatischerAblauf(string revision, DateTimeOffset jetzt, CancellationToken ct) =>
        Aendern(revision, rules =>
        {
            // The tolerant scan leaves damaged fragments in place and removes only intact, expired
            // pairs, again from the highest index down.
            foreach (var x in EigeneTolerant(rules, out _).Where(x => x.Freigabe.Bis <= jetzt).OrderByDescending(x => x.Index))
            {
                rules.RemoveAt(x.Index + 1);
                rules.RemoveAt(x.Index);
            }
        }, requireEnabled: false, ct);

    /// <summary>Ausschließlich für Lang-/Anzeigepfade: beschädigte Paare sortieren nie ab.</summary>
    internal static bool AblaufPruefen(JsonNode settings, DateTimeOffset stichtag, out int beschaedigt) =>
        EigeneTolerant(BenutzerRegeln(settings, false), out beschaedigt).Any(x => x.Freigabe.Bis <= stichtag);

    /// <summary>
    /// Lists intact pairs for display and reports how many marker lines did not form a valid pair.
    /// </summary>
    internal static IReadOnlyList<WebsiteFreigabe> BefristeteAnzeige(JsonNode settings, out int beschaedigt) =>
        EigeneTolerant(BenutzerRegeln(settings, false), out beschaedigt).Select(x => x.Freigabe).ToList();

    /// <summary>
    /// Strict scan: any damaged marker pair or repeated ID throws, so callers never act on a
    /// partially understood list.
    /// </summary>
    private static List<(int Index, WebsiteFreigabe Freigabe)> Eigene(JsonArray rules)
    {
        var liste = new List<(int, WebsiteFreigabe)>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < rules.Count; i++)
            if (((string)rules[i]!).StartsWith(Marker, StringComparison.Ordinal))
            {
                var paar = Paar(rules, i);
                if (paar is null || !ids.Add(paar.Id))
                    throw new InvalidDataException("Markiertes Regelpaket beschädigt; keine Regel wird verändert.");
                liste.Add((i, paar));
                // Skips the allow rule that belongs to this marker so it is not scanned again.
                i++;
            }

        return liste;
    }

    /// <summary>
    /// Enumeriert alle markierten Paare fail-tolerant: unvollständige, gewöhnlich benutzerbearbeitbare
    /// Fragmente oder defekte Zeitstempel werden gezählt, aber nicht als Cockpit-Eigentum ausgegeben.
    /// </summary>
    private static List<(int Index, WebsiteFreigabe Freigabe)> EigeneTolerant(JsonArray rules, out int beschaedigt)
    {
        var liste = new List<(int, WebsiteFreigabe)>();
        beschaedigt = 0;
        for (var i = 0; i < rules.Count; i++)
        {
            if (!((string)rules[i]!).StartsWith(Marker, StringComparison.Ordinal))
                continue;
            var paar = Paar(rules, i);
            if (paar is null)
            {
                beschaedigt++;
                continue;
            }
            liste.Add((i, paar));
            i++;
        }

        return liste;
    }

    /// <summary>
    /// Returns null unless the next line is exactly the allow rule for the same domain. It also
    /// returns null unless the timestamp has no leading zeros or sign.
    /// </summary>
    private static WebsiteFreigabe? Paar(JsonArray rules, int i)
    {
        var teile = ((string)rules[i]!).Split(' ');
        // Six parts are expected, for example "! VELVERIO-BROWSE v1 <id> 1700000000 example.org".
        // The number must round-trip, so leading zeros or signs are rejected.
        if (teile.Length != 6 || !Guid.TryParseExact(teile[3], "N", out var id) || id.ToString("N") != teile[3] ||
            !long.TryParse(teile[4], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var unix) ||
            unix.ToString(System.Globalization.CultureInfo.InvariantCulture) != teile[4] ||
            !BrowseDomain.TryNormalize(teile[5], out var domain, out _) || domain != teile[5] ||
            i + 1 >= rules.Count || (string)rules[i + 1]! != "@@||" + domain + "^$important")
            return null;
        return new(teile[3], domain, DateTimeOffset.FromUnixTimeSeconds(unix));
    }

    private async Task<WebsiteErgebnis> Aendern(string revision, Action<JsonArray> change, bool requireEnabled, CancellationToken ct)
    {
        if (revision is null || revision.Length != 64 || !revision.All(Uri.IsHexDigit))
            throw new DienstFehler(400, "Gültige Revision erforderlich.");
        // Waited on before the try block, so the finally release only runs once the semaphore is
        // actually held.
        await serial.WaitAsync(ct);
        string? audit = null;
        try
        {
            var current = await dienst.Einstellungen(ct);
            // Optimistic concurrency: a caller working from an outdated read gets 409 and must
            // reload.
            if (DienstSperren.Revision(current) != revision)
                throw new DienstFehler(409, "Einstellungen inzwischen geändert. Neu laden und erneut bestätigen.");
            // Validates the current document's shape, and with requireEnabled refuses a disabled
            // rules section.
            BenutzerRegeln(current, requireEnabled);
            // The delegate edits a clone, so the expected state can be compared with the original
            // and later with what the service reports.
            var expected = current.DeepClone();
            var rules = expected["user_rules_settings"]!["rules"]!.AsArray();
            change(rules);
            expected["user_rules_settings"]!["rules_count"] = rules.Count;
            var changed = DienstSperren.VergleichsRevision(current) != DienstSperren.VergleichsRevision(expected);
            if (changed)
            {
                // The pre-change snapshot and a provisional unverified result are written before
                // the settings write. This leaves a record even if the process stops mid-change.
                PrivateStoreFiles.PrepareDirectory(auditOrdner, null);
                audit = Path.Combine(auditOrdner, Guid.NewGuid().ToString("N"));
                await Audit(audit + "-vorher.json", new JsonObject { ["vorher"] = OhneGeheimnisse(current), ["zeit"] = DateTimeOffset.UtcNow.ToString("O") });
                await Abschluss(audit, false);
                // Only the rules array is sent.
                await dienst.Schreiben(new JsonObject { ["user_rules_settings"] = new JsonObject { ["rules"] = rules.DeepClone() } }, ct);
            }

            // The settings are re-read even when nothing changed, so every successful call reports
            // a verified state and a fresh revision.
            var actual = await dienst.Einstellungen(ct);
            if (DienstSperren.VergleichsRevision(actual) != DienstSperren.VergleichsRevision(expected))
                throw new InvalidDataException();
            if (audit is not null)
                await Abschluss(audit, true);
            return new(true, changed, DienstSperren.Revision(actual));
        }
        catch (DienstFehler)
        {
            // Validation and conflict errors, including those thrown inside the delegate, pass
            // through with their own status.
            throw;
        }
        catch (Exception)
        {
            // Failures while writing the result file are swallowed so the 502 below is still
            // raised.
            if (audit is not null) { try { await Abschluss(audit, false); } catch { } }
            // Any other failure, including InvalidDataException from damaged rules or a failed
            // verification, becomes this 502.
            throw new DienstFehler(502, "Website-Änderung nicht vollständig verifiziert. Zustand ungewiss; neu laden. Keine automatische Wiederholung oder Rücknahme.");
        }
        finally { serial.Release(); }
    }

    private static async Task Audit(string path, JsonNode value)
    {
        // FileMode.Create replaces an existing file, which is how Abschluss turns a false result
        // into true.
        using var stream = PrivateStoreFiles.OpenPrivate(path, FileMode.Create);
        await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(value.ToJsonString()));
        stream.Flush(true);
    }

    private static Task Abschluss(string path, bool verified) => Audit(path + "-ergebnis.json", new JsonObject { ["verifiziert"] = verified, ["zeit"] = DateTimeOffset.UtcNow.ToString("O") });

    private static JsonNode OhneGeheimnisse(JsonNode n) => AuditSchnappschuss.Filtern(n);
}
