/*
 * Evaluates one configured child device against the AdGuard API: the device name is resolved to an
 * id from the paged device list, totals come from stats/time, and blocked entries are read page by
 * page from query_log, deduplicated and counted per domain. Every HTTP call goes through Get,
 * which allows only three path prefixes, runs one request at a time behind a one-slot semaphore,
 * keeps a minimum gap between requests and caps each response at 16 MiB. Auswerten needs the
 * device id before it can query stats or the log, and it keeps successful results in memory per
 * device and period.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Die Antwort auf eine Aus­wer­tung eines einzelnen Geräts über einen Zeit­raum.
/// </summary>
public sealed record GeraeteAuswertung(
    string Geraet,
    string Zeitraum,
    long Anfragen,
    long Blockiert,
    List<TopDomain> TopBlockiert,
    int ProtokollEintraege,
    int DuplikateEntfernt,
    int Seiten,
    bool Vollstaendig,
    DateTimeOffset Stand,
    bool AusZwischenspeicher,
    string Hinweis);

/// <summary>
/// Wertet <b>ein</b> Gerät am AdGuard-Kind­erserver aus.
///
/// <para>Alle Anfragen laufen über die eine Drossel – niemals parallel.</para>
/// </summary>
public sealed class AdGuardAuswertung
{
    /// <summary>
    /// When MaxSeiten pages of Limit entries have been read and another page still exists, the
    /// result is marked incomplete, so at most 10 × 1000 log entries are read per evaluation.
    /// </summary>
    public const int MaxSeiten = 10;
    public const int Limit = 1000;

    private readonly HttpClient http;
    private readonly Uri basis;
    private readonly string serverId;
    private readonly string key;
    private readonly IReadOnlyList<string> kinderGeraete;
    private readonly System.TimeProvider zeit;
    private readonly TimeSpan mindestAbstand;
    private readonly TimeSpan zwischenspeicher;

    /// <summary>
    /// The single slot serializes every call to Get, and letzte is read and written only while this
    /// slot is held.
    /// </summary>
    private readonly SemaphoreSlim drossel = new(1, 1);
    /// <summary>
    /// MinValue makes the first wait calculation negative, so the first request starts at once.
    /// </summary>
    private DateTimeOffset letzte = DateTimeOffset.MinValue;

    /// <summary>
    /// The key uses the period label as passed in ("24h" or "7d"), and the value pairs the
    /// evaluation time with the result; entries are overwritten but never removed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<
        (string Geraet, string Label), (DateTimeOffset, GeraeteAuswertung)> cache = new();

    public AdGuardAuswertung(
        HttpClient http, string apiBase, string serverId, string key,
        IReadOnlyList<string> kinderGeraete, System.TimeProvider zeit,
        TimeSpan mindestAbstand, TimeSpan zwischenspeicher)
    {
        this.http = http;
        this.basis = new Uri(apiBase);
        this.serverId = serverId;
        this.key = key;
        this.kinderGeraete = kinderGeraete;
        this.zeit = zeit;
        this.mindestAbstand = mindestAbstand;
        this.zwischenspeicher = zwischenspeicher;
    }

    /// <summary>
    /// Die einzigen API-Pfade, die diese Auswertung abrufen darf.
    /// </summary>
    public static bool IstErlaubterPfad(string p) =>
        p.StartsWith("/oapi/v2/devices?", StringComparison.Ordinal) ||
        p.StartsWith("/oapi/v1/stats/time?", StringComparison.Ordinal) ||
        p.StartsWith("/oapi/v1/query_log?", StringComparison.Ordinal);

    private async Task<JsonNode> Get(string pfad, CancellationToken ct)
    {
        // The path is checked before the slot is taken, so rejected paths never wait or send
        // anything.
        if (!IstErlaubterPfad(pfad))
            throw new InvalidOperationException("Nicht erlaubter API-Pfad.");
        await drossel.WaitAsync(ct);
        try
        {
            // Example: with mindestAbstand of 1 s and the last response headers at 10:00:00.4, a
            // call at 10:00:00.9 waits 0.5 s.
            var warten = letzte + mindestAbstand - zeit.GetUtcNow();
            if (warten > TimeSpan.Zero)
                await Task.Delay(warten, zeit, ct);

            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(basis, pfad));
            req.Headers.Authorization = new AuthenticationHeaderValue("ApiKey", key);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // The timestamp is set before the status check, so failed responses also count toward
            // the spacing.
            letzte = zeit.GetUtcNow();
            if (!res.IsSuccessStatusCode)
                throw await AdGuardHttpFehler.Lesen(res, ct);

            await using var s = await res.Content.ReadAsStreamAsync(ct);
            using var puffer = new MemoryStream();
            var block = new byte[81920];
            int n;
            // The size check runs after each block, so the buffer can pass MaxAntwort by less than
            // one 81920-byte block before the exception.
            while ((n = await s.ReadAsync(block, ct)) > 0)
            {
                puffer.Write(block, 0, n);
                if (puffer.Length > MaxAntwort)
                    throw new InvalidDataException("Antwort zu groß.");
            }
            // A body that is the JSON literal null parses to null and is turned into a
            // JsonException.
            return JsonNode.Parse(puffer.ToArray())
                ?? throw new JsonException("leer");
        }
        finally
        {
            // The release in finally keeps a cancelled or failing request from blocking every
            // later call.
            drossel.Release();
        }
    }

    /// <summary>
    /// Wertet ein Kindergerät über „24h“ oder „7d“ aus: Summen aus stats/time, gesperrte Anfragen
    /// aus query_log (höchstens <see cref="MaxSeiten"/> Seiten, Überlappungen entfernt).
    /// Ergebnisse bleiben kurz im Speicher, nie auf der Platte.
    /// </summary>
    public async Task<GeraeteAuswertung> Auswerten(string geraet, string zeitraum, CancellationToken ct = default)
    {
        var spanne = zeitraum switch
        {
            "24h" => "LAST_HOUR_24",
            "7d" => "LAST_DAYS_7",
            _ => throw new DienstFehler(400, "Zeitraum muss 24h oder 7d sein."),
        };
        // The device must be in the configured list, compared ordinally, before any cache lookup
        // or network call.
        if (!kinderGeraete.Contains(geraet, StringComparer.Ordinal))
            throw new DienstFehler(400, "„" + geraet + "“ ist kein Kindergerät aus der Konfiguration.");
        // A hit counts as fresh only while its age is below zwischenspeicher; the copy gets
        // AusZwischenspeicher set, while the stored record and its Stand stay unchanged.
        if (cache.TryGetValue((geraet, zeitraum), out var alt) && zeit.GetUtcNow() - alt.Item1 < zwischenspeicher)
            return alt.Item2 with { AusZwischenspeicher = true };

        var id = await GeraetId(geraet, ct);
        var filter = "devices=" + Uri.EscapeDataString(id) + "&timespan=" + spanne;
        var stats = await Get("/oapi/v1/stats/time?" + filter, ct);
        long anfragen = 0, blockiert = 0;
        // A missing stats array aborts the evaluation, but a missing queries or blocked value in
        // an entry adds 0.
        foreach (var st in stats["stats"]?.AsArray() ?? throw new InvalidDataException("stats fehlt"))
        {
            anfragen += (long?)st?["value"]?["queries"] ?? 0;
            blockiert += (long?)st?["value"]?["blocked"] ?? 0;
        }

        // Whole entries are compared by their serialized JSON, so an entry repeated on overlapping
        // pages is counted once as a duplicate, while entries that differ in any field both count.
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        // The reason stored for a domain comes from its first counted entry, and later entries
        // only raise the count; entries without a domain are counted under the empty string.
        var zaehler = new Dictionary<string, (int Anzahl, string Grund)>(StringComparer.Ordinal);
        int eintraege = 0, duplikate = 0, seiten = 0;
        string? cursor = null;
        var vollstaendig = false;
        while (seiten < MaxSeiten)
        {
            var log = await Get("/oapi/v1/query_log?devices=" + Uri.EscapeDataString(id) + "&dns_servers=" + Uri.EscapeDataString(serverId)
                + "&limit=" + Limit + "&statuses=REQUEST_BLOCKED&statuses=RESPONSE_BLOCKED&timespan=" + spanne
                + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), ct);
            seiten++;
            foreach (var it in log["items"]?.AsArray() ?? throw new InvalidDataException("items fehlt"))
            {
                // Einträge eines anderen Geräts oder Servers dürfen nie mitgezählt werden.
                if ((string?)it?["device_id"] != id || (string?)it["dns_server_id"] != serverId)
                    throw new DienstFehler(502, "AdGuard lieferte Protokolleinträge eines anderen Geräts – Auswertung abgebrochen.");
                if (!gesehen.Add(it.ToJsonString())) { duplikate++; continue; }
                eintraege++;
                var domain = (string?)it["domain"] ?? "";
                zaehler[domain] = zaehler.TryGetValue(domain, out var z)
                    ? (z.Anzahl + 1, z.Grund)
                    : (1, (string?)it["filtering_info"]?["filtering_type"] ?? "");
            }
            // With no pages list the log counts as complete; otherwise exactly one page must be
            // current, and the next page is the one numbered current + 1, e.g. current 2 among 1,
            // 2, 3 leads to page 3 and its cursor.
            var seitenListe = log["pages"]?.AsArray().Select(x => x!).ToList() ?? [];
            var aktuell = seitenListe.Where(x => (bool?)x["current"] == true).ToList();
            if (seitenListe.Count > 0 && aktuell.Count != 1)
                throw new DienstFehler(502, "AdGuard lieferte keine eindeutige Protokollseite.");
            var weiter = aktuell.Count == 0 ? null
                : seitenListe.FirstOrDefault(x => (int?)x["page_number"] == (int?)aktuell[0]["page_number"] + 1);
            if (weiter is null) { vollstaendig = true; break; }
            cursor = (string?)weiter["page_cursor"];
            // A blank or already used cursor would repeat pages or loop, so the evaluation stops
            // with 502 instead.
            if (string.IsNullOrWhiteSpace(cursor) || !cursors.Add(cursor))
                throw new DienstFehler(502, "AdGuard lieferte eine Protokollseite doppelt – Auswertung abgebrochen.");
        }

        // Every counted domain is kept, ordered by count from highest to lowest, and the list is
        // not shortened.
        var top = zaehler.OrderByDescending(x => x.Value.Anzahl)
            .Select(x => new TopDomain(x.Key, x.Value.Anzahl, x.Value.Grund)).ToList();
        var ergebnis = new GeraeteAuswertung(geraet, zeitraum, anfragen, blockiert, top, eintraege, duplikate, seiten,
            vollstaendig, zeit.GetUtcNow(), false,
            vollstaendig ? "" : $"Protokoll unvollständig: nach {MaxSeiten} Seiten abgebrochen, die Top-Liste zeigt nur diesen Teil.");
        // Only an evaluation that finishes without an exception reaches the cache, and its entry
        // is keyed by its own Stand.
        cache[(geraet, zeitraum)] = (ergebnis.Stand, ergebnis);
        return ergebnis;
    }

    /// <summary>Obergrenze für die Größe einer Antwort (16 MiB).</summary>
    private const int MaxAntwort = 16 * 1024 * 1024;

    /// <summary>
    /// Den Anzeige­namen eines Geräts am Kinder­server auf seine Kennung abbilden.
    /// Der Name muss genau einmal vorkommen.
    /// </summary>
    private async Task<string> GeraetId(string name, CancellationToken ct)
    {
        // Pages through the server's device list at 100 per page and collects the ids of every
        // device whose name and server id match exactly; no match gives 404, more than one gives
        // 409.
        var treffer = new List<string>();
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        for (var seite = 0; ; seite++)
        {
            // The limit is checked before each request, so at most 20 pages (2000 devices) are
            // fetched.
            if (seite >= 20)
                throw new InvalidDataException("Geräteliste zu lang");
            var antwort = await Get(
                "/oapi/v2/devices?dns_servers=" + Uri.EscapeDataString(serverId) + "&limit=100"
                + (cursor is null
                    ? ""
                    : "&cursor=" + Uri.EscapeDataString(cursor)), ct);
            foreach (var it in antwort["items"]!.AsArray())
            {
                if ((string?)it!["dns_server_id"] == serverId && (string?)it["name"] == name)
                    treffer.Add((string)it["id"]!);
            }
            // A missing navigation object aborts the lookup, while a missing next entry marks the
            // last page.
            var weiter = (antwort["navigation"] ?? throw new InvalidDataException("navigation fehlt"))["next"];
            if (weiter is null)
                break;
            cursor = (string?)weiter["page_cursor"];
            if (string.IsNullOrWhiteSpace(cursor) || !cursors.Add(cursor))
                throw new InvalidDataException("Geräte-Cursor ungültig");
        }
        if (treffer.Count == 0)
            throw new DienstFehler(404, "Das Gerät „" + name +
                "“ ist am Kinderserver nicht (mehr) vorhanden.");
        if (treffer.Count > 1)
            throw new DienstFehler(409, "Am Kinderserver gibt es mehrere Geräte namens „" + name +
                "“ – die Auswertung wäre nicht eindeutig.");
        var id = treffer[0];
        // The id must be 1 to 64 ASCII letters or digits before it is returned for use in later
        // query strings.
        if (id.Length > 64 || id.Length == 0 || !id.All(char.IsAsciiLetterOrDigit))
            throw new InvalidDataException("Geräte-ID ungewöhnlich");
        return id;
    }
}
