/*
 * Checks that each DienstSperrenApi adapter stays bound to the origin and key it was constructed
 * with, even when several adapters share one HttpClient whose BaseAddress is later changed or
 * cleared. Ausfuehren runs a single-request check first and then AllePfade and
 * JournalUndSchreiber, and passes every outcome to the caller's check callback as a description
 * and a bool. All scenarios run against ZieleProvider, an in-memory handler that logs each
 * request's absolute URL, Authorization header and method, and that serves two separate settings
 * documents chosen by host name. The later checks drive a journaled website release, a service
 * toggle and a cross-target journal read through those adapters. They then assert which settings
 * document changed and which requests were sent.
 */
using System.Net;
using System.Text.Json.Nodes;
using FenvaRix;

namespace FenvaRix;

internal static class AdGuardZielBindungTests
{
    internal static async Task Ausfuehren(Action<string, bool> check)
    {
        // A fresh handler per scenario keeps the request log and both settings documents apart
        // from the other scenarios.
        using var provider = new ZieleProvider();
        using var http = new HttpClient(provider);
        var a = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-a");
        // The second adapter is built on the same client and then discarded. Single() below
        // demands exactly one logged request, so its construction may neither send anything nor
        // redirect the first adapter.
        _ = new DienstSperrenApi(http, "https://other.invalid", "kind", "fake-b");
        await a.Einstellungen();
        check("Zielbindung: zweiter Adapter am selben HttpClient verschiebt ersten Request und Schlüssel nicht",
            provider.Requests.Single() == (
                "https://example.invalid/oapi/v1/dns_servers/kind/settings",
                "ApiKey fake-a",
                "GET"));
        await AllePfade(check);
        await JournalUndSchreiber(check);
    }

    private static async Task AllePfade(Action<string, bool> check)
    {
        // Each mode runs the full path set once: with BaseAddress left alone, replaced by an
        // unrelated host after construction, or set to null. The expected URLs can then only match
        // if the adapters build absolute URIs themselves.
        foreach (var mode in new[] { "gemeinsam", "base-geaendert", "base-entfernt" })
        {
            using var provider = new ZieleProvider();
            using var http = new HttpClient(provider);
            var baseUri = new Uri("https://shared.invalid/unabhaengig/");
            http.BaseAddress = baseUri;
            var a = new DienstSperrenApi(http, "https://EXAMPLE.INVALID:443/alter/basispfad",
                "kind", "fake-a");
            var b = new DienstSperrenApi(http, "https://other.invalid/anderer/basispfad",
                "kind", "fake-b");
            check($"Zielbindung {mode}: Konstruktor verändert fremde HttpClient-Konfiguration nicht",
                http.BaseAddress == baseUri);
            if (mode == "base-geaendert")
                http.BaseAddress = new Uri("https://falsch.invalid/");
            if (mode == "base-entfernt")
                http.BaseAddress = null;
            // Each adapter is exercised in turn; origin and key are the values its URLs and
            // Authorization header must carry.
            foreach (var (api, origin, key) in new[] {
                (a, "https://example.invalid", "fake-a"),
                (b, "https://other.invalid", "fake-b") })
            {
                // Remembering the log length lets the comparison look only at the four requests
                // this adapter is about to send.
                var start = provider.Requests.Count;
                await api.Einstellungen();
                await api.Katalog();
                await api.Geraete();
                // The written body carries only user rules, which the handler copies into the
                // matching host's settings document.
                await api.Schreiben(new JsonObject
                {
                    ["user_rules_settings"] = new JsonObject
                    {
                        ["rules"] = new JsonArray(JsonNode.Parse("\"! geprüft\""))
                    }
                });
                // SequenceEqual also fixes order and count: settings GET, catalogue GET, devices
                // GET with the server id and a limit of 1000, then the settings PUT.
                check($"Zielbindung {mode} {origin}: sämtliche GET/PUT-Pfade absolut am eigenen Origin und Schlüssel",
                    provider.Requests.Skip(start).SequenceEqual(new[] {
                        ($"{origin}/oapi/v1/dns_servers/kind/settings",
                         $"ApiKey {key}", "GET"),
                        ($"{origin}/oapi/v1/web_services", $"ApiKey {key}", "GET"),
                        ($"{origin}/oapi/v2/devices?dns_servers=kind&limit=1000",
                         $"ApiKey {key}", "GET"),
                        ($"{origin}/oapi/v1/dns_servers/kind/settings",
                         $"ApiKey {key}", "PUT")
                    }));
            }
            // This adapter has the same origin as a but a different key. The check expects
            // ZielHash and the write-lock object to match a's, and expects b, with another origin,
            // to have a different hash and its own lock.
            var same = new DienstSperrenApi(http, "https://example.invalid",
                "kind", "fake-c");
            // The request lets the last log entry show that the new adapter uses its own key,
            // fake-c.
            await same.Einstellungen();
            check($"Zielbindung {mode}: neuer Adapter nach erster Anfrage, gleicher ZielHash und Lock unabhängig von Client-Basis/Schlüssel",
                same.ZielHash == a.ZielHash
                && ReferenceEquals(same.SchreibSperre, a.SchreibSperre)
                && b.ZielHash != a.ZielHash
                && !ReferenceEquals(b.SchreibSperre, a.SchreibSperre)
                && provider.Requests[^1] == ("https://example.invalid/oapi/v1/dns_servers/kind/settings",
                    "ApiKey fake-c", "GET"));
        }
    }

    /// <summary>
    /// Drives the higher-level writers through adapters a and b on one client. It checks that each
    /// change lands only in its own host's settings and that a journal created for a cannot be read
    /// through b.
    /// </summary>
    private static async Task JournalUndSchreiber(Action<string, bool> check)
    {
        using var provider = new ZieleProvider();
        using var http = new HttpClient(provider);
        var a = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-a");
        var b = new DienstSperrenApi(http, "https://other.invalid", "kind", "fake-b");
        // Pointing the shared client at a third host after construction means any relative request
        // would reach the handler with an unknown host and throw.
        http.BaseAddress = new("https://falsch.invalid");
        var now = DateTimeOffset.Parse("2026-11-05T08:00:00Z");
        // A unique directory under the temp path gives each run empty audit and journal folders.
        var root = Path.Combine(Path.GetTempPath(), "adguard-ziel-tests", Guid.NewGuid().ToString("N"));
        var journal = new BrowseAuftraege(
            a, Path.Combine(root, "audit"), Path.Combine(root, "journal"));
        // The revision is built from A's current settings document, so the release is made against
        // the state the handler holds for A.
        var result = await journal.Freigeben(
            Guid.NewGuid().ToString("N"),
            new("11111111111111111111111111111111", "example.org", now.AddMinutes(15)),
            DienstSperren.Revision(provider.SettingsA),
            true,
            now);
        // Expected results: A's rule list grows from zero to two entries and B's stays empty.
        // Exactly three requests were sent, all to A with key fake-a, and the journal holds one
        // entry in state Verifiziert.
        check("Zielbindung: journalisierte Website-Freigabe ändert nur A, obwohl B denselben Client verwendet",
            result.Verifiziert
            && provider.SettingsA["user_rules_settings"]!["rules"]!.AsArray().Count == 2
            && provider.SettingsB["user_rules_settings"]!["rules"]!.AsArray().Count == 0
            && provider.Requests.Count == 3
            && provider.Requests.All(x => x.Absolut.StartsWith(
                   "https://example.invalid/", StringComparison.Ordinal)
                   && x.Autorisierung == "ApiKey fake-a")
            && journal.Lesen().Single().Zustand == "Verifiziert");

        // Only requests after this point are checked for the service change.
        var start = provider.Requests.Count;
        // The token argument differs from b's key, yet the check below requires every request to
        // carry ApiKey fake-b, so the Authorization header must come from the adapter.
        var services = new DienstSperren(
            b, "kind", "synthetisch", "fake-token",
            Path.Combine(root, "dienste-audit"));
        var serviceResult = await services.Aendern(
            new("tiktok", true, DienstSperren.Revision(provider.SettingsB), true));
        // Both settings documents start with their single blocked-service entry disabled;
        // afterwards only B's may be enabled.
        check("Zielbindung: Dienständerung über denselben Client bleibt ausschließlich B zugeordnet",
            serviceResult.Verifiziert
            && provider.SettingsB["parental_control_settings"]!["blocked_services"]![0]!["enabled"]?.GetValue<bool>() is true
            && provider.SettingsA["parental_control_settings"]!["blocked_services"]![0]!["enabled"]?.GetValue<bool>() is false
            && provider.Requests.Skip(start).All(x => x.Absolut.StartsWith(
                   "https://other.invalid/", StringComparison.Ordinal)
                   && x.Autorisierung == "ApiKey fake-b"));

        // Starting at 200 makes the check fail if no DienstFehler is thrown.
        var status = 200;
        start = provider.Requests.Count;
        try
        {
            // This is a reader for b over a's audit and journal folders. The check expects it to
            // refuse with status 503 before any HTTP request, because the log length must not
            // change.
            _ = new BrowseAuftraege(
                b, Path.Combine(root, "audit"), Path.Combine(root, "journal")).Lesen();
        }
        catch (DienstFehler exception)
        {
            status = exception.StatusCode;
        }
        check("Zielbindung: A-Journal bleibt für B gesperrt, ohne HTTP-Zugriff",
            status == 503 && provider.Requests.Count == start);
    }

    /// <summary>
    /// Fake HTTP endpoint for two hosts. It keeps one mutable settings document per host, so a
    /// write through one adapter shows up on later reads for that host and never in the other
    /// document. Unknown hosts or paths throw InvalidOperationException, which reaches the calling
    /// test.
    /// </summary>
    private sealed class ZieleProvider : HttpMessageHandler
    {
        internal readonly List<(string Absolut, string? Autorisierung, string Verb)> Requests = [];
        internal readonly JsonNode SettingsA = Einstellungen();
        internal readonly JsonNode SettingsB = Einstellungen();
        /// <summary>
        /// The document is parsed anew on each call, so A and B never share a node and start from
        /// identical state: protection on, one blocked service disabled, no user rules.
        /// </summary>
        private static JsonNode Einstellungen() => JsonNode.Parse("""
            {
              "protection_enabled": true,
              "parental_control_settings": {
                "enabled": true,
                "blocked_services": [ { "id": "tiktok", "enabled": false } ]
              },
              "user_rules_settings": {
                "enabled": true,
                "rules": [],
                "rules_count": 0
              }
            }
            """)!;
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            // The request is logged before routing, so requests that then throw still appear in
            // Requests.
            Requests.Add((uri.AbsoluteUri, request.Headers.Authorization?.ToString(), request.Method.Method));
            // Uri.Host is already lowercase, so an uppercase host in an adapter's base address
            // still routes here.
            JsonNode settings = uri.Host switch
            {
                "example.invalid" => SettingsA,
                "other.invalid" => SettingsB,
                _ => throw new InvalidOperationException("Falsches Fake-Ziel")
            };
            JsonNode result;
            switch (uri.AbsolutePath)
            {
                // Settings are served for any method on this path; only a PUT changes the document
                // before it is echoed back.
                case "/oapi/v1/dns_servers/kind/settings":
                    if (request.Method == HttpMethod.Put)
                    {
                        var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!;
                        var rules = body["user_rules_settings"];
                        if (rules is not null)
                        {
                            // DeepClone is needed because a JsonNode can have only one parent, and
                            // assigning the node still attached to the parsed body would throw.
                            // rules_count is kept in step with the new list length.
                            settings["user_rules_settings"]!["rules"] = rules["rules"]!.DeepClone();
                            settings["user_rules_settings"]!["rules_count"] =
                                rules["rules"]!.AsArray().Count;
                        }
                        var parental = body["parental_control_settings"];
                        if (parental is not null)
                        {
                            settings["parental_control_settings"]!["blocked_services"] =
                                parental["blocked_services"]!.DeepClone();
                        }
                    }
                    result = settings;
                    break;
                // The when guards limit these paths to GET; any other method falls to default and
                // throws.
                case "/oapi/v1/web_services" when request.Method == HttpMethod.Get:
                    result = JsonNode.Parse(
                        """[{ "id": "tiktok", "name": "TikTok" }]""")!;
                    break;
                case "/oapi/v2/devices" when request.Method == HttpMethod.Get:
                    result = JsonNode.Parse("""{ "items": [], "navigation": {} }""")!;
                    break;
                default:
                    throw new InvalidOperationException("Falscher Fake-Pfad");
            }
            // The live settings document is serialized, so the response reflects any PUT just
            // applied.
            return new(HttpStatusCode.OK)
            {
                Content = new StringContent(result.ToJsonString())
            };
        }
    }
}
