// Stand-in of the AdGuard DNS API (cloud) for FenvaRix: NOT the real service. A small local server
// with the endpoints that FenvaRix's clients call (AdGuardApi, DienstSperrenApi, AdGuardAuswertung,
// VorschauInhalte), written from those callers. It keeps its state (DNS servers with their settings,
// devices, web-service catalog, query log) in a JSON file and writes every settings change back.
//   AdGuardStandin [--port 5380] [--daten zustand.json] [--key KEY]   (or env ADGUARD_STANDIN_KEY)
// FenvaRix finds it through cockpit.json: "AdGuard": { "ApiBase": "http://127.0.0.1:5380", ... }.
using System.Text;
using System.Text.Json.Nodes;

string Arg(string name, string standard)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : standard;
}

var port = int.Parse(Arg("--port", "5380"));
var datei = Path.GetFullPath(Arg("--daten", Path.Combine(AppContext.BaseDirectory, "zustand.json")));
var key = Arg("--key", Environment.GetEnvironmentVariable("ADGUARD_STANDIN_KEY") ?? "");
if (key.Length < 20) { Console.Error.WriteLine("Schlüssel fehlt (--key oder ADGUARD_STANDIN_KEY, mindestens 20 Zeichen)."); return 2; }
var zustand = JsonNode.Parse(File.ReadAllText(datei))!.AsObject();
var sperre = new object();

var b = WebApplication.CreateSlimBuilder(args);
b.WebHost.UseUrls($"http://127.0.0.1:{port}");
b.Logging.ClearProviders();
var app = b.Build();

IResult Json(JsonNode? n, int status = 200) => Results.Content(n?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, status);
IResult Fehler(int status, string code, string text) => Json(new JsonObject { ["error_code"] = code, ["message"] = text }, status);
JsonArray Liste(string name) => zustand[name]!.AsArray();
List<string> Werte(HttpRequest r, string name) => r.Query[name].SelectMany(v => (v ?? "").Split(',')).Where(v => v.Length > 0).ToList();
int Limit(HttpRequest r, int standard) => int.TryParse(r.Query["limit"], out var l) && l is > 0 and <= 1000 ? l : standard;
JsonObject? Server(string id) => Liste("servers").OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == id);

// Cursor-Seiten wie bei AdGuard: der Cursor ist undurchsichtig (hier der Beginn der nächsten Seite).
(List<JsonNode> Seite, string? Weiter, int Beginn) Blaettern(HttpRequest r, List<JsonNode> alle, int limit)
{
    var beginn = r.Query["cursor"] is { Count: > 0 } c && c[0] is { } s && s.StartsWith('p') && int.TryParse(s[1..], out var n) ? n : 0;
    var seite = alle.Skip(beginn).Take(limit).Select(x => x.DeepClone()).ToList();
    return (seite, beginn + limit < alle.Count ? "p" + (beginn + limit) : null, beginn);
}

JsonObject Navigation(string? weiter) => weiter is null ? new JsonObject() : new JsonObject { ["next"] = new JsonObject { ["page_cursor"] = weiter } };

// Zeitraum aus timespan oder time_from_millis/time_to_millis.
(long Von, long Bis) Zeitraum(HttpRequest r)
{
    var jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var von = (string?)r.Query["timespan"] switch
    {
        "LAST_HOUR_24" => jetzt - 24 * 3600_000L,
        "LAST_DAYS_7" => jetzt - 7 * 24 * 3600_000L,
        "LAST_DAYS_30" => jetzt - 30 * 24 * 3600_000L,
        _ => long.TryParse(r.Query["time_from_millis"], out var v) ? v : 0,
    };
    return (von, r.Query["timespan"].Count == 0 && long.TryParse(r.Query["time_to_millis"], out var bis) ? bis : jetzt);
}

// Protokolleinträge nach Server, Gerät, Zeitraum und Status gefiltert, neueste zuerst.
List<JsonNode> Protokoll(HttpRequest r)
{
    var (von, bis) = Zeitraum(r);
    var server = Werte(r, "dns_servers");
    var geraete = Werte(r, "devices");
    var status = Werte(r, "statuses");
    return Liste("query_log").OfType<JsonObject>()
        .Where(e => (long?)e["time_millis"] is { } t && t >= von && t <= bis)
        .Where(e => server.Count == 0 || server.Contains((string?)e["dns_server_id"] ?? ""))
        .Where(e => geraete.Count == 0 || geraete.Contains((string?)e["device_id"] ?? ""))
        .Where(e => status.Count == 0 || status.Contains((string?)e["filtering_info"]?["filtering_status"] ?? ""))
        .OrderByDescending(e => (long)e["time_millis"]!).Cast<JsonNode>().ToList();
}

app.Use(async (ctx, next) =>
{
    if (ctx.Request.Headers.Authorization.ToString() != "ApiKey " + key)
    {
        await Fehler(401, "UNAUTHORIZED", "Invalid API key").ExecuteAsync(ctx);
        return;
    }
    await next();
});

app.MapGet("/oapi/v2/dns_servers", (HttpRequest r) =>
{
    lock (sperre)
    {
        var ids = Werte(r, "dns_servers");
        var alle = Liste("servers").OfType<JsonObject>().Where(s => ids.Count == 0 || ids.Contains((string)s["id"]!))
            .Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s["id"]!.DeepClone(), ["name"] = s["name"]!.DeepClone(),
                ["devices_count"] = Liste("devices").Count(d => (string?)d!["dns_server_id"] == (string?)s["id"]),
                ["settings"] = s["settings"]!.DeepClone(),
            }).ToList();
        var (seite, weiter, _) = Blaettern(r, alle, Limit(r, 100));
        return Json(new JsonObject { ["items"] = new JsonArray([.. seite]), ["navigation"] = Navigation(weiter) });
    }
});

app.MapGet("/oapi/v2/devices", (HttpRequest r) =>
{
    lock (sperre)
    {
        var ids = Werte(r, "dns_servers");
        var alle = Liste("devices").Where(d => ids.Count == 0 || ids.Contains((string?)d!["dns_server_id"] ?? "")).Select(d => d!).ToList();
        var (seite, weiter, _) = Blaettern(r, alle, Limit(r, 100));
        return Json(new JsonObject { ["items"] = new JsonArray([.. seite]), ["navigation"] = Navigation(weiter) });
    }
});

app.MapGet("/oapi/v1/query_log", (HttpRequest r) =>
{
    lock (sperre)
    {
        var limit = Limit(r, 100);
        var (seite, weiter, beginn) = Blaettern(r, Protokoll(r), limit);
        var nummer = beginn / limit + 1;
        var seiten = new JsonArray();
        if (nummer > 1) seiten.Add(new JsonObject { ["current"] = false, ["page_number"] = nummer - 1, ["page_cursor"] = "p" + (beginn - limit) });
        if (nummer > 1 || weiter is not null) seiten.Add(new JsonObject { ["current"] = true, ["page_number"] = nummer, ["page_cursor"] = "p" + beginn });
        if (weiter is not null) seiten.Add(new JsonObject { ["current"] = false, ["page_number"] = nummer + 1, ["page_cursor"] = weiter });
        return Json(new JsonObject { ["items"] = new JsonArray([.. seite]), ["pages"] = seiten });
    }
});

// Stündliche Summen aus dem Protokoll (ohne Statusfilter: blocked zählt die gesperrten Anfragen).
app.MapGet("/oapi/v1/stats/time", (HttpRequest r) =>
{
    lock (sperre)
    {
        var stats = Protokoll(r).GroupBy(e => (long)e["time_millis"]! / 3600_000L * 3600_000L).OrderBy(g => g.Key)
            .Select(g => (JsonNode)new JsonObject
            {
                ["time_millis"] = g.Key,
                ["value"] = new JsonObject
                {
                    ["queries"] = g.Count(),
                    ["blocked"] = g.Count(e => ((string?)e["filtering_info"]?["filtering_status"])?.EndsWith("_BLOCKED") == true),
                },
            }).ToList();
        return Json(new JsonObject { ["stats"] = new JsonArray([.. stats]) });
    }
});

app.MapGet("/oapi/v1/dns_servers/{id}/settings", (string id) =>
{
    lock (sperre)
        return Server(id) is { } s ? Json(s["settings"]!.DeepClone()) : Json(new JsonObject { ["message"] = "Not found", ["status"] = "404" }, 404);
});

// Teilweises Schreiben: Objekte der ersten Ebene werden Schlüssel für Schlüssel übernommen, alles
// andere ersetzt; rules_count zählt danach die Regeln ohne Kommentarzeilen.
app.MapPut("/oapi/v1/dns_servers/{id}/settings", async (string id, HttpRequest r) =>
{
    JsonObject? teil;
    try { teil = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject; }
    catch (System.Text.Json.JsonException) { teil = null; }
    if (teil is null) return Fehler(400, "BAD_REQUEST", "Body must be a JSON object");
    if (teil["user_rules_settings"]?["rules"] is JsonArray neu
        && neu.Any(x => x is not JsonValue v || !v.TryGetValue<string>(out var s) || s.Length > 1024 || s.Contains('\n') || s.Contains('\r')))
        return Fehler(400, "FIELD_REACHED_LIMIT", "Invalid rule");
    lock (sperre)
    {
        if (Server(id)?["settings"] is not JsonObject settings) return Json(new JsonObject { ["message"] = "Not found", ["status"] = "404" }, 404);
        foreach (var (k, v) in teil)
        {
            if (v is JsonObject o && settings[k] is JsonObject alt)
                foreach (var (k2, v2) in o) alt[k2] = v2?.DeepClone();
            else settings[k] = v?.DeepClone();
        }
        if (settings["user_rules_settings"]?["rules"] is JsonArray regeln)
            settings["user_rules_settings"]!["rules_count"] = regeln.Count(x => !((string?)x ?? "").StartsWith('!'));
        File.WriteAllText(datei, zustand.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
    return Results.Ok();
});

app.MapGet("/oapi/v1/web_services", () => { lock (sperre) return Json(Liste("web_services").DeepClone()); });

Console.WriteLine($"AdGuard-Stand-in auf http://127.0.0.1:{port} (Zustand: {datei})");
app.Run();
return 0;
