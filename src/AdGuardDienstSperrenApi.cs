/*
 * Wraps a DNS server's settings endpoint, a web-service catalog and a paged device list behind an
 * HttpClient authenticated by API key. Every call builds its message through Request, and reads go
 * through Get, which turns a failed status into the exception from AdGuardHttpFehler.Lesen and
 * parses the body text as JSON. Instances aimed at the same scheme, host and server id share one
 * single-slot semaphore, so callers can serialize settings writes; Schreiben does not take it
 * itself. The records below carry status, change requests and results.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.IO;

namespace FenvaRix;

/// <summary>OpenAPI-Client für DNS-Servereinstellungen, Dienstkatalog und Geräte.</summary>
public sealed class DienstSperrenApi
{
    /// <summary>
    /// Static, so separate instances for the same target get the same semaphore; GetOrAdd creates
    /// one on first use.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> SchreibSperren = new(StringComparer.Ordinal);
    private readonly HttpClient http;
    private readonly Uri basis;
    private readonly string serverId;
    private readonly string key;
    internal SemaphoreSlim SchreibSperre { get; }
    internal string ZielHash { get; }
    internal string ServerId => serverId;

    public DienstSperrenApi(HttpClient http, string apiBase, string serverId, string key)
    {
        this.http = http; basis = new Uri(apiBase); this.serverId = serverId; this.key = key;
        var seite = basis.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) + SettingsPfad;
        // Lower-case hex SHA-256 of that same key, always 64 characters.
        ZielHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(seite)));
        SchreibSperre = SchreibSperren.GetOrAdd(seite, _ => new SemaphoreSlim(1, 1));
    }

    private string SettingsPfad => "/oapi/v1/dns_servers/" + Uri.EscapeDataString(serverId) + "/settings";
    private async Task<JsonNode> Get(string path, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, path);
        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) throw await AdGuardHttpFehler.Lesen(res, ct);
        // A literal JSON null parses to null and is rejected.
        return JsonNode.Parse(await AdGuardAntwort.TextBegrenzt(res.Content, ct)) ?? throw new InvalidDataException();
    }
    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, new Uri(basis, path));
        req.Headers.Authorization = new AuthenticationHeaderValue("ApiKey", key);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return req;
    }
    public async Task Schreiben(JsonObject payload, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Put, SettingsPfad);
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) throw await AdGuardHttpFehler.Lesen(res, ct);
    }
    public Task<JsonNode> Einstellungen(CancellationToken ct = default) => Get(SettingsPfad, ct);
    public Task<JsonNode> Katalog(CancellationToken ct = default) => Get("/oapi/v1/web_services", ct);
    public async Task<List<string>> Geraete(CancellationToken ct = default)
    {
        var namen = new Dictionary<string, string>(StringComparer.Ordinal); var cursors = new HashSet<string>(StringComparer.Ordinal); string? cursor = null;
        // At most 100 pages of up to 1000 items; if a next cursor still follows, the loop ends and
        // throws.
        for (var page = 0; page < 100; page++)
        {
            var data = await Get($"/oapi/v2/devices?dns_servers={Uri.EscapeDataString(serverId)}&limit=1000" + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), ct);
            foreach (var item in data["items"]!.AsArray())
                if ((string?) item!["dns_server_id"] == serverId) namen[(string) item["id"]!] = (string) item["name"]!;
            var navigation = data["navigation"] ?? throw new InvalidDataException();
            // Names are sorted ordinally; two ids with the same name both appear.
            if (navigation["next"] is null) return namen.Values.Order(StringComparer.Ordinal).ToList();
            cursor = (string?) navigation["next"]!["page_cursor"];
            // A blank or repeated cursor would loop forever, so it is treated as bad data.
            if (string.IsNullOrWhiteSpace(cursor) || !cursors.Add(cursor)) throw new InvalidDataException();
        }
        throw new InvalidDataException();
    }
}
public sealed record DiensteStatus(
    string ServerName,
    string ServerId,
    string Revision,
    List<string> BetroffeneGeraete,
    List<DienstEintrag> Dienste,
    string CsrfToken);
public sealed record DienstAenderung(string DienstId, bool? Gesperrt, string Revision, bool Bestaetigung);
public sealed record DienstErgebnis(bool Verifiziert, string Nachricht, DiensteStatus Status);
/// <summary>
/// Exception carrying a numeric StatusCode fixed at construction.
/// </summary>
public sealed class DienstFehler(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
