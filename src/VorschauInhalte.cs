/*
 * Serves a live status snapshot and token-guarded service-block changes for one AdGuard DNS
 * server. The constructor builds the API wrapper, the block manager and the statistics client only
 * when the configuration and the stored key are usable; otherwise it keeps a message and leaves
 * them null. Status merges the parental-control flags, the grouped block state and per-device
 * 24-hour query counts, and returns the token with them. Aendern needs that token, a small JSON
 * body and a service id from the fixed groups before it hands the change to the block manager.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace FenvaRix;

/// <summary>Verknüpft die statische Vorschau mit den echten AdGuard-Services.
/// Token-Kopplung: Status und Mutationsroute teilen ein zufälliges Geheimnis,
/// das nur zwischen Browser und lokalem HTTP-Server verwendet wird.</summary>
internal sealed class VorschauInhalte
{
    public const string Geltung = "beide-kinder";

    /// <summary>
    /// Drawn once per instance from 32 random bytes, giving a 64-character uppercase hex string
    /// that Status hands out and Aendern requires back.
    /// </summary>
    public string Token { get; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    private readonly DienstSperren? sperren;
    private readonly DienstSperrenApi? api;
    private readonly HttpClient? stats;
    private readonly string? serverId;
    private readonly string? fehler;

    public VorschauInhalte(Konfig konfig)
    {
        try
        {
            serverId = konfig.AdGuard.KinderServerId;
            string? name = konfig.AdGuard.KinderServerName;
            string? basis = konfig.AdGuard.ApiBase;
            string? key = Secrets.Read(@"FenvaRix/AdGuardApiKey");
            // A missing piece, or a base URL outside the AdGuard DNS API host, leaves every client
            // null, which keeps the key off other hosts.
            if (string.IsNullOrEmpty(serverId) || basis is null ||
                !basis.StartsWith("https://api.adguard-dns.io", StringComparison.Ordinal) || string.IsNullOrEmpty(key))
            {
                fehler = "AdGuard ist auf diesem PC nicht eingerichtet.";
                return;
            }
            // This client serves the API wrapper; the statistics calls use the separate keyed
            // client built below.
            HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            api = new DienstSperrenApi(http, basis, serverId, key);
            sperren = new DienstSperren(api, serverId, name, Token,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERIO-Family", "vorschau-audit"));
            stats = new HttpClient { BaseAddress = new Uri(basis), Timeout = TimeSpan.FromSeconds(20) };
            stats.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("ApiKey", key);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or NullReferenceException)
        {
            // Only these exception types are caught here; fehler then feeds the not-set-up replies
            // of Status and Aendern whenever sperren stayed null.
            fehler = "AdGuard-Konfiguration nicht lesbar.";
        }
    }

    public async Task<object> Status(CancellationToken ct)
    {
        if (sperren is null || api is null) return new { status = "nicht-eingerichtet", hinweis = fehler };
        try
        {
            JsonNode einst = await api.Einstellungen(ct);
            JsonNode pc = einst["parental_control_settings"]!;
            DiensteStatus zustand = await sperren.Lesen(ct);
            Dictionary<string, DienstEintrag> byId = zustand.Dienste.ToDictionary(d => d.Id, StringComparer.Ordinal);
            string token = Token, name = zustand.ServerName, version = zustand.Revision;
            List<string>? geraete = zustand.BetroffeneGeraete;
            // A flag counts as on only when it is literally true; missing or null values read as
            // false.
            bool kinderschutz = (bool?)pc["enabled"] == true, erwachsene = (bool?)pc["block_adult_websites_enabled"] == true;
            bool suche = (bool?)pc["engines_safe_search_enabled"] == true, ytSuche = (bool?)pc["youtube_safe_search_enabled"] == true;
            var schutz = new { kinderschutz, erwachsene, sichereSuche = suche, youtubeEingeschraenkt = ytSuche };
            // Each group lists only the ids the server knows, in the group's own order; if the
            // server lacked kick, Video & Streaming would show three apps.
            var gruppen = Gruppen.Select(g => new
            {
                name = g.Name,
                apps = g.Ids.Where(byId.ContainsKey).Select(id => new { id, name = byId[id].Name, gesperrt = byId[id].Gesperrt }).ToList()
            }).ToList();
            // Blocked services outside every group only add to this count.
            int weitereGesperrt = zustand.Dienste.Count(d => d.Gesperrt && !Gruppen.Any(g => g.Ids.Contains(d.Id)));
            List<object> aktivitaet = await Aktivitaet(ct);
            return new
            {
                status = "live", geltung = Geltung, token, server = name, revision = version,
                geraete, schutz, gruppen, weitereGesperrt, aktivitaet
            };
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or InvalidDataException
            or System.Text.Json.JsonException or NullReferenceException or InvalidOperationException)
        {
            // Any of the listed failures yields one fixed message instead of a partial snapshot.
            return new { status = "fehler", hinweis = "AdGuard gerade nicht lesbar. Es wurde nichts geändert." };
        }
    }

    private async Task<List<object>> Aktivitaet(CancellationToken ct)
    {
        List<object> result = [];
        // stats stays null when setup failed, so activity is then an empty list rather than an
        // error.
        if (stats is null) return result;
        // Only the first 100 devices are fetched, and each is filtered again by server id below.
        string geraete = await stats.GetStringAsync($"/oapi/v2/devices?dns_servers={Uri.EscapeDataString(serverId!)}&limit=100", ct);
        JsonArray items = JsonNode.Parse(geraete)!["items"]!.AsArray();
        // The window is the last 24 hours: 86,400,000 ms equals 24 × 3600 × 1000.
        long bis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), von = bis - 86_400_000L;
        foreach (JsonNode? d in items)
        {
            if ((string?)d!["dns_server_id"] != serverId) continue;
            string geraeteId = (string)d["id"]!;
            string zeit = await stats.GetStringAsync($"/oapi/v1/stats/time?time_from_millis={von}&time_to_millis={bis}&devices={Uri.EscapeDataString(geraeteId)}", ct);
            JsonArray werte = JsonNode.Parse(zeit)!["stats"]!.AsArray();
            // Buckets without a value or count add 0, so buckets with 5, none and 7 queries sum to
            // 12.
            long abfragen = werte.Sum(x => (long?)x!["value"]?["queries"] ?? 0);
            long blockiert = werte.Sum(x => (long?)x!["value"]?["blocked"] ?? 0);
            result.Add(new { name = (string)d["name"]!, anfragen = abfragen, blockiert });
        }
        return result;
    }

    public async Task<IResult> Aendern(HttpContext ctx, CancellationToken ct)
    {
        if (sperren is null) return Results.Json(new { fehler = fehler ?? "Nicht eingerichtet" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        // FixedTimeEquals returns false when the lengths differ, so a missing header, read as an
        // empty string, fails as well.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(ctx.Request.Headers["X-Token"].ToString()),
                System.Text.Encoding.UTF8.GetBytes(Token)))
            return Results.Json(new { fehler = "Seite neu laden." }, statusCode: StatusCodes.Status403Forbidden);
        // A missing Content-Length is null and fails is not <= 2048, so it is rejected just like a
        // body over 2048 bytes.
        if (ctx.Request.ContentLength is not <= 2048 || ctx.Request.ContentType?.StartsWith("application/json", StringComparison.Ordinal) != true)
            return Results.Json(new { fehler = "Ungültige Anfrage." }, statusCode: StatusCodes.Status400BadRequest);
        DienstAenderung? anfrage;
        try { anfrage = await System.Text.Json.JsonSerializer.DeserializeAsync(ctx.Request.Body, DienstSperrenJson.Default.DienstAenderung, ct); }
        catch (System.Text.Json.JsonException) { return Results.Json(new { fehler = "Ungültige Anfrage." }, statusCode: StatusCodes.Status400BadRequest); }
        // A JSON null body gives a null request; only ids from the fixed groups may be changed.
        if (anfrage?.DienstId is null || !Gruppen.Any(g => g.Ids.Contains(anfrage.DienstId)))
            return Results.Json(new { fehler = "Diese App ist hier nicht steuerbar." }, statusCode: StatusCodes.Status400BadRequest);
        try
        {
            DienstErgebnis ergebnis = await sperren.Aendern(anfrage, ct);
            return Results.Json(new { ergebnis.Verifiziert, ergebnis.Nachricht });
        }
        catch (DienstFehler ex) { return Results.Json(new { fehler = ex.Message }, statusCode: ex.StatusCode); }
    }

    /// <summary>
    /// Fixed allow-list for changes and the display order used by Status.
    /// </summary>
    private static readonly (string Name, string[] Ids)[] Gruppen =
    {
        ("Soziale Netzwerke & Chats", new[] { "tiktok", "snapchat", "instagram", "facebook", "twitter", "reddit", "pinterest", "discord", "whatsapp", "telegram", "tumblr" }),
        ("Video & Streaming", new[] { "youtube", "twitch", "netflix", "kick" }),
        ("Spiele", new[] { "roblox", "steam", "epic_games", "minecraft", "fortnite", "blizzard_entertainment" })
    };
}
