/*
 * Reads a child DNS server, its devices and its query log from the AdGuard cloud API using GET
 * requests only, and builds a status summary for a parent's device. Every request goes through
 * Get, which checks the path against a prefix whitelist, sends the key as an ApiKey authorization
 * header, turns non-success responses into AdGuardHttpFehler and parses a size-limited body. Liste
 * follows v2 navigation cursors across pages, while Protokoll walks the v1 query log's own pages
 * array. Results are filtered by server id again on the client side. A mock with fixed data serves
 * the same child-facing interface offline.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>AdGuard-Cloud-OAPI, nur lesender Zugriff.</summary>
public sealed class AdGuardApi : IAdGuardLesen, IAdGuardElternLesen
{
    private readonly HttpClient _http;
    private readonly string _serverId, _key;

    /// <summary>
    /// HttpClient rejects a BaseAddress change once it has sent a request, so the client passed in
    /// must still be unused. Relative paths built by the methods below resolve against apiBase.
    /// </summary>
    public AdGuardApi(HttpClient http, string apiBase, string kinderServerId, string apiKey)
    { _http = http; _http.BaseAddress = new Uri(apiBase); _serverId = kinderServerId; _key = apiKey; }

    /// <summary>Whitelist aller erlaubten Pfade (nur lesende GET-Aufrufe).</summary>
    public static bool IstErlaubterPfad(string p) =>
        p.StartsWith("/oapi/v2/dns_servers?") || p.StartsWith("/oapi/v2/devices?") ||
        p.StartsWith("/oapi/v1/query_log?");

    private async Task<JsonNode?> Get(string pathAndQuery, CancellationToken ct)
    {
        // The whitelist is checked on the complete path and query before anything is sent. Each
        // prefix ends in '?', so a path without a query string is refused with
        // InvalidOperationException.
        if (!IstErlaubterPfad(pathAndQuery))
            throw new InvalidOperationException("Nicht erlaubter API-Pfad: " + pathAndQuery);
        using var req = new HttpRequestMessage(HttpMethod.Get, pathAndQuery);
        req.Headers.Authorization = new AuthenticationHeaderValue("ApiKey", _key);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The response is disposed at the end of Get, after its body has been fully read into a
        // string.
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            // Lesen reads at most 8 KiB of the error body and keeps only its shape and a validated
            // code, never the text itself.
            throw await AdGuardHttpFehler.Lesen(res, ct);
        }
        // TextBegrenzt caps the body at 16 MiB. Malformed JSON surfaces as a JsonException from
        // Parse.
        return JsonNode.Parse(await AdGuardAntwort.TextBegrenzt(res.Content, ct));
    }

    public async Task<Server?> KinderServer(CancellationToken ct)
    {
        // The server list is filtered by this id but still paged through completely, because the
        // match may sit on a later page.
        var liste = await Liste("/oapi/v2/dns_servers?"
                                + "dns_servers=" + Uri.EscapeDataString(_serverId) + "&limit=10", ct);
        // SingleOrDefault throws if two entries carry this id; no match returns null rather than
        // an error.
        var s = liste.SingleOrDefault(x => (string?)x["id"] == _serverId);
        return s == null ? null : MapServer(s);
    }

    /// <summary>Durchläuft die Listenseiten über navigation.next.page_cursor; fehlt next, ist die Liste vollständig.
    /// Seiten- und Wiederholungsgrenze verhindern eine Endlosschleife.</summary>
    private async Task<List<JsonNode>> Liste(string query, CancellationToken ct)
    {
        // gesehen holds every cursor already followed, so a server that hands back an earlier
        // cursor is detected instead of looping.
        var result = new List<JsonNode>(); var gesehen = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null; int seiten = 0;
        do
        {
            // On the 101st iteration this throws rather than returning the 100 pages read so far
            // as if they were the whole list.
            if (++seiten > 100) throw new InvalidOperationException("AdGuard-Listen-Seitenlimit erreicht – Liste unvollständig.");
            var j = await Get(query + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), ct);
            // A missing items array or navigation object counts as a malformed reply, not as an
            // empty list.
            if (j?["items"] is not JsonArray items || j["navigation"] is not JsonObject navigation)
                throw new JsonException("AdGuard-Listenantwort enthält keine items/navigation.");
            // A single null or non-object entry aborts the whole list.
            foreach (var i in items) result.Add(i as JsonObject ?? throw new JsonException("AdGuard-Listeneintrag ist kein Objekt."));
            var next = navigation["next"];
            // The indexer returns null both when next is absent and when it is JSON null; either
            // case marks the last page.
            if (next is null) return result;
            var cursorValue = next is JsonObject o && o["page_cursor"] is JsonValue value ? value : null;
            // A next object without a non-blank string page_cursor is an error, so the list cannot
            // stop early without notice.
            if (cursorValue is null || !cursorValue.TryGetValue<string>(out cursor) || string.IsNullOrWhiteSpace(cursor))
                throw new JsonException("AdGuard-Folgeseite enthält keinen gültigen Cursor.");
        }
        while (gesehen.Add(cursor));
        // Reached only when gesehen.Add returned false. Example: page 1 gives cursor "a", page 2
        // gives "a" again, so this throws after two requests.
        throw new InvalidOperationException("Wiederholter AdGuard-Listen-Cursor – Liste unvollständig.");
    }

    public static Server MapServer(JsonNode s)
    {
        var ps = s["settings"]?["parental_control_settings"];
        // Counts blocked services whose enabled flag is true or missing. Example:
        // [{enabled:true},{enabled:false},{}] gives 2. A missing list gives 0.
        int aktiv = ps?["blocked_services"]?.AsArray().Count(x => x?["enabled"]?.GetValue<bool>() ?? true) ?? 0;
        // Missing name becomes "?", missing count 0, and each missing flag false, so absent
        // settings read as protection off.
        return new Server((string)s["id"]!, (string?)s["name"] ?? "?", (int?)s["devices_count"] ?? 0,
            (bool?)ps?["enabled"] ?? false,
            (bool?)ps?["block_adult_websites_enabled"] ?? false,
            (bool?)ps?["engines_safe_search_enabled"] ?? false,
            (bool?)ps?["youtube_safe_search_enabled"] ?? false,
            aktiv,
            (bool?)s["settings"]?["protection_enabled"] ?? false);
    }

    public async Task<List<Geraet>> Geraete(CancellationToken ct = default)
    {
        // Up to 100 devices per page, filtered by the child server id on the API side.
        var liste = await Liste("/oapi/v2/devices?" + "dns_servers=" + Uri.EscapeDataString(_serverId)
                                + "&limit=100", ct);
        return liste
            .Select(d => new Geraet((string)d["id"]!, (string?)d["name"] ?? "?",
                (string?)d["device_type"] ?? "?", (string?)d["dns_server_id"] ?? ""))
            .Where(g => g.ServerId == _serverId)
            .ToList();
    }

    /// <summary>query_log: immer nach Gerät und zusätzlich auf unseren Server filtern
    /// (Grenze nicht nur auf der App-Seite ziehen).
    /// items enthält nur die aktuelle Seite; pages enthält die Navigation.</summary>
    public async Task<List<LogEintrag>> Protokoll(string geraetId, DateTimeOffset von, DateTimeOffset bis,
                                                  bool nurGesperrt, CancellationToken ct = default)
    {
        // The time window is sent as Unix milliseconds; both ids are URL-escaped.
        string q = $"/oapi/v1/query_log?time_from_millis={von.ToUnixTimeMilliseconds()}"
                 + $"&time_to_millis={bis.ToUnixTimeMilliseconds()}&dns_servers={Uri.EscapeDataString(_serverId)}"
                 + $"&devices={Uri.EscapeDataString(geraetId)}&limit=1000";
        // The statuses parameter is repeated once for each blocked kind.
        if (nurGesperrt) q += "&statuses=REQUEST_BLOCKED&statuses=RESPONSE_BLOCKED";
        var ergebnis = new List<LogEintrag>();
        // eintraege keys entries by DienstSperren.Revision so an entry repeated on two pages is
        // added only once; gesehen guards against cursor loops.
        var eintraege = new HashSet<string>(StringComparer.Ordinal);
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null; int seitenzahl = 0;
        do
        {
            if (++seitenzahl > 100) throw new InvalidOperationException("Protokoll-Seitenlimit erreicht – Anzahl unbekannt.");
            var d = await Get(q + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), ct);
            if (d?["items"] is not JsonArray) throw new JsonException("Protokollantwort enthält keine items-Liste.");
            // Without nurGesperrt only the first page is read: at most 1000 entries (limit), with
            // no paging and no de-duplication.
            if (!nurGesperrt)
            {
                ergebnis.AddRange(MapLog(d));
                return ergebnis;
            }
            foreach (var i in d["items"]!.AsArray())
                if (i is not null && eintraege.Add(DienstSperren.Revision(i))) ergebnis.Add(MapEintrag(i));
            var seiten = d["pages"]!.AsArray();
            // An empty pages array means there is nothing further to follow.
            if (seiten.Count == 0) return ergebnis;
            // Exactly one page must be flagged current. The next page is the lowest page_number
            // above it. Example: pages 1 (current), 3, 2 gives page 2's cursor.
            var aktuelle = seiten.Single(p => (bool)p!["current"]!);
            var nummer = (int)aktuelle!["page_number"]!;
            var naechste = seiten.Where(p => (int)p!["page_number"]! > nummer).OrderBy(p => (int)p!["page_number"]!).FirstOrDefault();
            cursor = (string?)naechste?["page_cursor"];
            // A higher page without a cursor is an error rather than a silent end of the log.
            if (naechste is not null && string.IsNullOrWhiteSpace(cursor))
                throw new JsonException("Protokoll-Folgeseite enthält keinen Cursor.");
            if (cursor is not null && !gesehen.Add(cursor)) throw new InvalidOperationException("Wiederholter Protokoll-Cursor – Anzahl unbekannt.");
        }
        while (cursor is not null);
        return ergebnis;
    }

    /// <summary>
    /// Describes the parent's own server and device, separate from the child server. Any exception
    /// in the try block, cancellation included, ends in the grey fallback card.
    /// </summary>
    public async Task<KindStatus> ElternGeraet(ElternKonfig eltern, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(eltern.ServerId)) throw new InvalidOperationException("Elternserver nicht konfiguriert.");
            string sid = Uri.EscapeDataString(eltern.ServerId);
            var servers = await Liste("/oapi/v2/dns_servers?dns_servers=" + sid + "&limit=10", ct);
            var zielServer = servers.SingleOrDefault(x => (string?)x["id"] == eltern.ServerId)
                ?? throw new InvalidOperationException("Elternserver nicht gefunden.");
            var server = MapServer(zielServer);
            var devices = await Liste("/oapi/v2/devices?dns_servers=" + sid + "&limit=100", ct);
            // The device must match both server id and name (name compared case-insensitively)
            // exactly once; zero or several matches throw.
            var geraet = devices.SingleOrDefault(x => (string?)x["dns_server_id"] == eltern.ServerId
                && string.Equals((string?)x["name"], eltern.AdGuardGeraet, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Elterngerät am vorgesehenen Server nicht eindeutig gefunden.");
            string gid = Uri.EscapeDataString((string)geraet["id"]!);
            // Letzte DNS-Anfrage der vergangenen 24 Stunden.
            var bis = DateTimeOffset.Now;
            // limit=1 asks only for one entry within the last 24 hours.
            var protokoll = await Get("/oapi/v1/query_log?dns_servers=" + sid + "&devices=" + gid
                + "&time_from_millis=" + bis.AddHours(-24).ToUnixTimeMilliseconds()
                + "&time_to_millis=" + bis.ToUnixTimeMilliseconds() + "&limit=1", ct);
            // DefaultIfEmpty yields default(DateTimeOffset) when the log is empty, and this value
            // serves as the marker for "no data" below.
            var zuletzt = MapLog(protokoll!)
                .Select(x => x.Zeit)
                .DefaultIfEmpty()
                .Max();
            string? zuletztText = zuletzt == default ? null : zuletzt.ToLocalTime().ToString("dd.MM. HH:mm");
            // The log check is green only when the latest query is at most 30 minutes old: 25
            // minutes gives Gruen, 40 gives Gelb. The two Windows checks are always Grau.
            var pruefungen = new List<Pruefung> {
                new("AdGuard-Server", Ampel.Gruen, $"{server.Name} – separate Elternansicht, kein Kinderprofil.", false),
                new("DNS-Schutz (Konfiguration)", server.Schutz ? Ampel.Gruen : Ampel.Gelb,
                    server.Schutz ? "Am Server eingeschaltet; Wirkung auf diesem Notebook nicht lokal geprüft."
                                  : "Am Server ausgeschaltet; keine Kinderregeln automatisch übernommen.", false),
                new("DNS-Protokoll (Cloud)", zuletzt != default && (bis - zuletzt).TotalMinutes <= 30 ? Ampel.Gruen : Ampel.Gelb,
                    zuletzt == default ? "Keine Daten in den letzten 24 Stunden; kein Nachweis für offline."
                      : $"Letzte protokollierte DNS-Anfrage: {zuletztText} Uhr. Kein Windows-Online-Nachweis.", false),
                new("Geräte-Erreichbarkeit (Windows)", Ampel.Grau, "Nicht über einen Geräte-Agenten verifiziert.", false),
                new("Windows-Schutz", Ampel.Grau, "Defender, Firewall und Updates sind in dieser Anzeige noch nicht geprüft.", false)
            };
            // The overall light stays Gelb even when every cloud check is green, because the
            // Windows side is unverified.
            return new KindStatus(eltern.Name, Ampel.Gelb,
                "Eltern-Gerät auf „" + server.Name + "“ – Windows-Status noch ungeprüft",
                pruefungen, null, zuletztText);
        }
        catch (Exception)
        {
            // Reports only the configured server name and states that nothing was changed.
            return new KindStatus(eltern.Name, Ampel.Grau, "Eltern-Gerät – AdGuard-Daten derzeit nicht bestätigt",
                new List<Pruefung> { new("AdGuard-Server", Ampel.Grau,
                    $"Vorgesehen: {eltern.ServerName}. Daten nicht zuverlässig lesbar; keine Schutzänderung vorgenommen.", false) }, null, null);
        }
    }

    /// <summary>
    /// A missing items array gives an empty list.
    /// </summary>
    public static List<LogEintrag> MapLog(JsonNode j)
        => (j["items"]?.AsArray() ?? new JsonArray()).Select(i => MapEintrag(i!)).ToList();

    /// <summary>
    /// A missing time_millis maps to the Unix epoch, and a missing status to "UNKNOWN".
    /// </summary>
    private static LogEintrag MapEintrag(JsonNode i)
        => new(DateTimeOffset.FromUnixTimeMilliseconds((long?)i["time_millis"] ?? 0),
               (string?)i["domain"] ?? "",
               (string?)i["filtering_info"]?["filtering_status"] ?? "UNKNOWN",
               (string?)i["filtering_info"]?["filtering_category_id"]);
}

/// <summary>Test-Doppel mit festen Daten, offline testbar, ohne Netzwerkzugriff.</summary>
public sealed class AdGuardMock : IAdGuardLesen
{
    private string _s;
    public AdGuardMock(string kinderServerId) { _s = kinderServerId; }
    public Task<Server?> KinderServer(CancellationToken ct)
        => Task.FromResult<Server?>(new Server(_s, "Kinderserver", 1, true, true, true, true, 0, true));
    public Task<List<Geraet>> Geraete(CancellationToken ct)
        => Task.FromResult(new List<Geraet> { new("mock-jonas", "Jonas", "WINDOWS", _s), new("mock-bratatra", "Bratatra", "WINDOWS", _s) });
    public Task<List<LogEintrag>> Protokoll(string geraetId, DateTimeOffset von, DateTimeOffset bis,
                                            bool nurGesperrt, CancellationToken ct)
    {
        var jetzt = DateTimeOffset.Now;
        var alle = new List<LogEintrag> {
            new(jetzt.AddMinutes(-3), "www.wikipedia.org", "NONE", null),
            new(von > jetzt.AddMinutes(-20) && von <= jetzt ? von : jetzt.AddMinutes(-20), "ads.example", "REQUEST_BLOCKED", "ads"),
            new(jetzt.AddHours(-2), "adult.example", "REQUEST_BLOCKED", "adult")
        };
        // Both window bounds are inclusive. nurGesperrt keeps statuses ending in "BLOCKED".
        return Task.FromResult(alle.Where(x => x.Zeit >= von && x.Zeit <= bis
            && (!nurGesperrt || x.Status.EndsWith("BLOCKED"))).ToList());
    }
}
