/*
 * Wiring and storage for putting approved website requests into effect. RelayElternWebsite passes
 * relay calls through to the parent client. WebsiteUmsetzungStore keeps the history of entries as
 * one private JSON file, trimmed to about Max entries and replaced through a temporary file.
 * BrowseDauerhaft stores permanent releases in the user rules as pairs of a marker line followed
 * by its allow rule. It makes every change under the API's shared write semaphore, only against
 * the expected settings revision, with before and result audit files, and it re-reads the settings
 * to confirm the change.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

public sealed class RelayElternWebsite : IWebsiteRelay
{
    private readonly RelayElternClient client;

    public RelayElternWebsite(RelayElternClient c)
    {
        client = c;
    }
    public Task<IReadOnlyList<RelayAnfrage>> Genehmigte(CancellationToken ct)
    {
        // Only requests in the "approved" state are fetched.
        return client.Anfragen("approved", ct);
    }

    public Task<IReadOnlyList<RelayGeraet>> Geraete(CancellationToken ct)
    {
        return client.Geraete(ct);
    }

    public Task Melden(string requestId, string result, string detail, CancellationToken ct)
    {
        return client.Umsetzung(requestId, result, detail, ct);
    }
}

/// <summary>
/// The store's trimming uses Zustand "Begonnen" and Gemeldet to decide which entries may be
/// dropped.
/// </summary>
public sealed record UmsetzungEintrag(string RequestId, string FreigabeId, string Domain, string Dauer, DateTimeOffset? Bis, string Zustand, string Detail, string AuftragId, bool Gemeldet, DateTimeOffset Zeit);

/// <summary>Durchlaufzusammenfassung für den Anwender.</summary>
public sealed record WebsiteUmsetzungDurchlauf(int Offen, int Umgesetzt, int Fehlgeschlagen, int Gemeldet);

/// <summary>Atomare, private Ringliste.</summary>
public sealed class WebsiteUmsetzungStore
{
    private readonly string dir, file;
    /// <summary>
    /// A trimming target, not a hard limit: when too few entries can be removed, more are saved.
    /// </summary>
    public const int Max = 500;
    public WebsiteUmsetzungStore(string ordner)
    { dir = Path.GetFullPath(ordner); PrivateStoreFiles.PrepareDirectory(dir); file = Path.Combine(dir, "umsetzung.json"); }

    public List<UmsetzungEintrag> Laden()
    {
        // A missing file means no history yet, so the result is an empty list.
        if (!File.Exists(file)) return [];
        PrivateStoreFiles.CheckPrivate(file);
        // Größe wird vor der Deserialisierung begrenzt.
        using FileStream f = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files above this byte count are rejected before they are parsed.
        if (f.Length > 4194304L) throw new InvalidDataException();
        // A file holding JSON null deserializes to null and is treated as an error.
        return JsonSerializer.Deserialize<List<UmsetzungEintrag>>(f, ScreenTimeJson.Options) ?? throw new JsonException("leer");
    }

    public void Speichern(IReadOnlyList<UmsetzungEintrag> eintraege)
    {
        // Works on a copy, so the caller's list is not changed.
        List<UmsetzungEintrag> k = eintraege.ToList();
        // Gemeldete, nicht begonnene Einträge werden zuerst weggelassen; Begonnen-Marker und ungemeldete nie.
        while (k.Count > Max)
        {
            // Each round removes the earliest removable entry; with 502 entries, the first two
            // reported entries that are not "Begonnen" are dropped, and the loop stops early when
            // none is left.
            int i = k.FindIndex(x => x.Zustand != "Begonnen" && x.Gemeldet);
            if (i < 0) break; k.RemoveAt(i);
        }
        // The temporary file lives in the same directory as the target, and its unique name keeps
        // concurrent saves apart.
        string tmp = Path.Combine(dir, "umsetzung." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails if the name already exists, and Flush(true) forces the data to disk
            // before the replace.
            using (FileStream f = PrivateStoreFiles.OpenPrivate(tmp, FileMode.CreateNew))
            { JsonSerializer.Serialize(f, k, ScreenTimeJson.Options); f.Flush(true); }
            // Nach dem Ersetzen muss auch die Zieldatei privat sein.
            PrivateStoreFiles.ReplaceByMove(tmp, file);
            PrivateStoreFiles.CheckPrivate(file);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}

/// <summary>Aktuell vorhandene eigene ganze Hostdomain; Domain kommt aus der gekoppelten Allow-Regel.</summary>
public sealed record DauerhafteFreigabe(string Id, string Domain);

/// <summary>Dauerhafte Website-Freigaben als markierte Allow-Regeln in den Benutzerregeln.</summary>
public sealed class BrowseDauerhaft
{
    /// <summary>
    /// The trailing space separates the marker from the ID; a marker line has the form Marker + id
    /// + " " + domain.
    /// </summary>
    public const string Marker = "! VELVERIO-BROWSE-DAUERHAFT v1 ";
    private DienstSperrenApi api;
    private string auditPfad;
    /// <summary>
    /// The semaphore comes from the API, so these changes are serialized with every other user of
    /// SchreibSperre.
    /// </summary>
    private readonly SemaphoreSlim serial;

    public BrowseDauerhaft(DienstSperrenApi api, string auditPfad)
    {
        this.api = api; this.auditPfad = auditPfad; serial = api.SchreibSperre;
    }

    /// <summary>
    /// Example: "example.org" becomes "@@||example.org^$important".
    /// </summary>
    private static string Regel(string domain) => "@@||" + domain + "^$important";

    /// <summary>
    /// Accepts only a domain that is already in normalized form; input whose normalization differs
    /// is rejected, not rewritten.
    /// </summary>
    private static bool Kanonisch(string d) => d is not null && BrowseDomain.TryNormalize(d, out string norm, out _) && norm == d;

    /// <summary>Revision im SHA-256-Hexformat.</summary>
    private static bool RevisionOk(string r) => r is not null && r.Length == 64 && r.All(Uri.IsHexDigit);

    /// <summary>Fügt Markierung und Allow-Regel für eine kanonische, nicht öffentliche Domain hinzu; eine gleiche Freigabe bleibt unverändert.</summary>
    public Task<WebsiteErgebnis> Freigeben(string id, string domain, string revision, bool bestaetigung, CancellationToken ct = default)
    {
        // Only granting rejects public suffixes; Sperren has no such check, so an existing pair
        // for any canonical domain can still be removed.
        if (!bestaetigung || !WebsiteVertrag.IstFreigabeId(id) || !Kanonisch(domain) || BrowseDomain.IsPublicSuffix(domain) || !RevisionOk(revision))
            throw new DienstFehler(400, "Gültige Domain, Freigabe-ID, Revision und ausdrückliche Bestätigung erforderlich.");
        return Aendern(revision, rules =>
        {
            // The same ID with the same domain changes nothing, so Aendern finds no difference and
            // skips the write.
            if (Eigene(rules).FirstOrDefault(x => x.v.Id == id) is { v: not null } existiert)
            {
                if (existiert.v.Domain != domain) throw new DienstFehler(409, "Freigabe-ID bereits mit anderer Domain vorhanden.");
                return;
            }
            // The marker must come directly before its rule, because Eigene checks the line that
            // follows each marker.
            rules.Add(Marker + id + " " + domain); rules.Add(Regel(domain));
        }, true, ct);
    }

    /// <summary>Entfernt das geschützte Paar; weitere Nutzerregeln bleiben unangetastet.</summary>
    public Task<WebsiteErgebnis> Sperren(string id, string domain, string revision, bool bestaetigung, CancellationToken ct = default)
    {
        if (!bestaetigung || !WebsiteVertrag.IstFreigabeId(id) || !Kanonisch(domain) || !RevisionOk(revision))
            throw new DienstFehler(400, "Gültige Freigabe, Domain, Revision und ausdrückliche Bestätigung erforderlich.");
        return Aendern(revision, rules =>
        {
            // An unknown ID is a no-op that succeeds with changed false.
            if (Eigene(rules).FirstOrDefault(x => x.v.Id == id) is not { v: not null } alt) return;
            if (alt.v.Domain != domain) throw new DienstFehler(409, "Freigabe gehört zu einer anderen Domain. Neu laden.");
            // The rule at i + 1 is removed first, so index i still points at the marker.
            rules.RemoveAt(alt.i + 1); rules.RemoveAt(alt.i);
        }, false, ct);
    }

    /// <summary>Geordnete eigene Regeln; unvollständige Markierung lässt keine angrenzende Arbeitsregel verändern.</summary>
    public static IReadOnlyList<DauerhafteFreigabe> Liste(JsonNode settings) =>
        Eigene(BrowseAdGuard.BenutzerRegeln(settings, false)).Select(x => x.v).ToList();

    /// <summary>
    /// Any malformed marker, repeated ID, non-canonical domain, marker on the last line, or
    /// mismatched next line fails the whole list, so no change is based on a broken pair.
    /// </summary>
    private static List<(int i, DauerhafteFreigabe v)> Eigene(JsonArray rules)
    {
        List<(int, DauerhafteFreigabe)> r = []; HashSet<string> ids = new(StringComparer.Ordinal);
        for (int i = 0; i < rules.Count; i++)
        {
            string line = (string)rules[i]!;
            if (!line.StartsWith(Marker, StringComparison.Ordinal)) continue;
            string[] p = line[Marker.Length..].Split(' ');
            if (p.Length != 2 || !WebsiteVertrag.IstFreigabeId(p[0]) || !ids.Add(p[0]) || !Kanonisch(p[1]) || i + 1 >= rules.Count || (string)rules[i + 1]! != Regel(p[1])) throw new InvalidDataException("Markiertes dauerhaftes Regelpaket beschädigt; keine Regel wird verändert.");
            // The extra i++ skips the allow rule paired with this marker.
            r.Add((i, new DauerhafteFreigabe(p[0], p[1]))); i++;
        }
        return r;
    }

    /// <summary>Serialisierte, revisionsgeprüfte Änderung mit Audit und anschließender Nachprüfung.</summary>
    private async Task<WebsiteErgebnis> Aendern(string revision, Action<JsonArray> change, bool requireEnabled, CancellationToken ct)
    {
        // The wait happens before the try, so a cancelled wait never reaches the Release in
        // finally.
        await serial.WaitAsync(ct);
        string? audit = null;
        try
        {
            JsonNode vorher = await api.Einstellungen(ct);
            // A stale revision gives 409 before anything is copied or written.
            if (DienstSperren.Revision(vorher) != revision) throw new DienstFehler(409, "Einstellungen inzwischen geändert. Neu laden und erneut bestätigen.");
            BrowseAdGuard.BenutzerRegeln(vorher, requireEnabled); // Fremdseitiges Regelformat wird vor jeder Kopie verifiziert.

            // The deep copy keeps vorher intact for the audit file and for the comparison.
            JsonNode nachher = vorher.DeepClone();
            JsonArray regeln = nachher["user_rules_settings"]!["rules"]!.AsArray();
            change(regeln);
            nachher["user_rules_settings"]!["rules_count"] = regeln.Count;
            // With no effective change, the audit and the write are skipped, but the re-read check
            // below still runs.
            bool changed = DienstSperren.VergleichsRevision(vorher) != DienstSperren.VergleichsRevision(nachher);
            if (changed)
            {
                PrivateStoreFiles.PrepareDirectory(auditPfad);
                audit = Path.Combine(auditPfad, "dauerhaft-" + Guid.NewGuid().ToString("N"));
                // The before state and a result marked unverified are written before the write, so
                // an interrupted change leaves a record marked unverified.
                await Audit(audit + "-vorher.json", new JsonObject { ["vorher"] = OhneGeheimnisse(vorher), ["zeit"] = DateTimeOffset.UtcNow.ToString("O") });
                await Abschluss(audit, false);
                // Nur das Benutzerregel-Objekt wird geschrieben.
                await api.Schreiben(new JsonObject
                {
                    ["user_rules_settings"] = new JsonObject { ["rules"] = regeln.DeepClone() }
                }, ct);
            }

            // Re-reads the settings; a mismatch with the intended state throws and ends in the 502
            // path.
            JsonNode nachherTatsaechlich = await api.Einstellungen(ct);
            if (DienstSperren.VergleichsRevision(nachherTatsaechlich) != DienstSperren.VergleichsRevision(nachher)) throw new InvalidDataException();
            // Overwrites the result file with verified true.
            if (audit is not null) await Abschluss(audit, true);
            return new WebsiteErgebnis(true, changed, DienstSperren.Revision(nachherTatsaechlich));
        }
        catch (DienstFehler) { throw; }
        catch (Exception)
        {
            // Marks the result unverified again and ignores any error from doing so, so the 502
            // below is still thrown.
            if (audit is not null) try { await Abschluss(audit, false); } catch { }
            throw new DienstFehler(502, "Dauerhafte Website-Änderung nicht vollständig verifiziert. Zustand ungewiss; neu laden. Keine automatische Wiederholung oder Rücknahme.");
        }
        finally { serial.Release(); }
    }

    private static async Task Audit(string path, JsonNode obj)
    {
        // FileMode.Create overwrites an existing file, which lets Abschluss replace an earlier
        // result.
        await using FileStream file = PrivateStoreFiles.OpenPrivate(path, FileMode.Create);
        await file.WriteAsync(Encoding.UTF8.GetBytes(obj.ToJsonString()));
        file.Flush(true);
    }

    /// <summary>
    /// The result file is named after the audit base path, for example
    /// dauerhaft-&lt;guid&gt;-ergebnis.json next to dauerhaft-&lt;guid&gt;-vorher.json.
    /// </summary>
    private static Task Abschluss(string path, bool verified) => Audit(path + "-ergebnis.json", new JsonObject { ["verifiziert"] = verified, ["zeit"] = DateTimeOffset.UtcNow.ToString("O") });

    private static JsonNode OhneGeheimnisse(JsonNode n) => AuditSchnappschuss.Filtern(n);
}
