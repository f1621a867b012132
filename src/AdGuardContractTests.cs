/*
 * Self-test runner that checks the HTTP contract of AdGuardApi and the size limit of
 * DienstSperrenApi without a network. A private Handler records each request's method and URI and
 * returns a scripted response chosen by the 1-based call index. Each case runs through the local
 * Test function, which counts it, treats any exception as a failure and prints OK or FEHL.
 * Ausfuehren returns 0 only if at least one case ran and none failed, otherwise 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;

namespace FenvaRix;

public static class AdGuardContractTests
{
    public static async Task<int> Ausfuehren()
    {
        var n = 0; var fehler = 0;
        // n and fehler are captured by this local function, so the cases must be awaited one after
        // another.
        async Task Test(string name, Func<Task<bool>> test)
        {
            n++;
            bool ok;
            try { ok = await test(); }
            catch (Exception e) { Console.WriteLine("  " + e.GetType().Name + ": " + e.Message); ok = false; }
            if (!ok) fehler++;
            Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
        }
        await Test("v2-Geräte: alle Seiten, Serverfilter, GET und kodierter opaker Cursor", async () =>
        {
            // Page 1 holds a matching device and a foreign one and returns a cursor full of
            // URL-reserved characters; page 2 ends the list. The server id also contains reserved
            // characters.
            using var handler = new Handler((_, index) => Seite(index == 1
                ? "[{\"id\":\"eins\",\"name\":\"Kind\",\"dns_server_id\":\"server:+/=&\"},{\"id\":\"fremd\",\"dns_server_id\":\"fremd\"}]"
                : "[{\"id\":\"zwei\",\"name\":\"Kind2\",\"dns_server_id\":\"server:+/=&\"}]",
                index == 1 ? "https://other.invalid/?x=+/=&" : null));
            using var http = new HttpClient(handler);
            var api = new AdGuardApi(http, "https://example.invalid", "server:+/=&", "selftest-not-a-key");
            var geraete = await api.Geraete(CancellationToken.None);
            // Expects the foreign device dropped, exactly two GETs to the base host and path, the
            // server id percent-encoded, and the cursor escaped rather than followed as a URL.
            return geraete.Select(static x => x.Id).SequenceEqual(new[] { "eins", "zwei" }) && handler.Requests.Count == 2 &&
                handler.Requests.All(static x => x.Method == "GET" && x.Uri.Host == "example.invalid" && x.Uri.AbsolutePath == "/oapi/v2/devices" && x.Uri.Query.Contains("dns_servers=server%3A%2B%2F%3D%26")) &&
                handler.Requests[1].Uri.Query.Contains("cursor=https%3A%2F%2Fother.invalid%2F%3Fx%3D%2B%2F%3D%26");
        });
        await Test("v2-Server: gesuchter Server auch auf Folgeseite", async () =>
        {
            // The wanted server appears only on page 2, so KinderServer must page past page 1.
            using var handler = new Handler((_, index) => Seite(index == 1
                ? "[{\"id\":\"fremd\",\"name\":\"Fremd\"}]"
                : "[{\"id\":\"server\",\"name\":\"Eigen\"}]",
                index == 1 ? "next" : null));
            using var http = new HttpClient(handler);
            var server = await new AdGuardApi(http, "https://example.invalid", "server", "selftest-not-a-key").KinderServer(CancellationToken.None);
            return server?.Name == "Eigen" && handler.Requests.Count == 2 && handler.Requests.All(static x => x.Uri.AbsolutePath == "/oapi/v2/dns_servers");
        });
        // Each defect must end in an exception. The request count shows where paging stopped: 1
        // for structural defects, 2 for the cursor loop and the 503 on page 2, and 100 for the
        // page limit.
        foreach (var defekt in new[] { "navigation fehlt", "items fehlt", "next ohne Cursor", "leerer Cursor", "Cursor-Kreis", "HTTP Folgeseite", "Seitenlimit" })
            await Test("v2-Geräte " + defekt + ": Fehler statt unvollständiger Liste", async () =>
            {
                Func<HttpRequestMessage, int, HttpResponseMessage>? seite = (_, index) =>
                {
                    // Throws past 105 calls, so paging that never stops fails the test instead of
                    // running on.
                    if (index > 105) throw new IOException("Testabbruch: ungebremste Pagination");
                    if (defekt == "HTTP Folgeseite" && index == 2) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                    // The base page has empty items and the fixed cursor "next"; left unchanged,
                    // page 2 repeats that cursor, which is the Cursor-Kreis case.
                    var json = System.Text.Json.Nodes.JsonNode.Parse(Seite("[]", "next").Content.ReadAsStringAsync().GetAwaiter().GetResult())!;
                    if (defekt == "navigation fehlt") json.AsObject().Remove("navigation");
                    if (defekt == "items fehlt") json.AsObject().Remove("items");
                    if (defekt == "next ohne Cursor") json["navigation"]!["next"] = new System.Text.Json.Nodes.JsonObject();
                    if (defekt == "leerer Cursor") json["navigation"]!["next"]!["page_cursor"] = " ";
                    // A new cursor on each page avoids the loop check, so only the 100-page limit
                    // can stop paging.
                    if (defekt == "Seitenlimit") json["navigation"]!["next"]!["page_cursor"] = "next" + index;
                    return Antwort(json);
                };
                using var handler = new Handler(seite);
                using var http = new HttpClient(handler);
                try { await new AdGuardApi(http, "https://example.invalid", "server", "selftest-not-a-key").Geraete(CancellationToken.None); return false; }
                catch (Exception e) when (e is JsonException or InvalidOperationException or HttpRequestException) { return handler.Requests.Count == (defekt == "Cursor-Kreis" || defekt == "HTTP Folgeseite" ? 2 : defekt == "Seitenlimit" ? 100 : 1); }
            });
        // Only the v1 query_log prefix is allowed; v1 device and server listings must be refused.
        await Test("v1-Listen mit Query bleiben gesperrt; legitimes v1-Protokoll bleibt erlaubt", () => Task.FromResult(!AdGuardApi.IstErlaubterPfad("/oapi/v1/devices?dns_servers=x") && !AdGuardApi.IstErlaubterPfad("/oapi/v1/dns_servers?dns_servers=x") && AdGuardApi.IstErlaubterPfad("/oapi/v1/query_log?devices=x")));
        await Test("AdGuardApi: HTTP 429 TOO_MANY_REQUESTS -> AdGuardHttpFehler mit Drosselung", async () =>
        {
            using var handler = new Handler((_, _) => new HttpResponseMessage(HttpStatusCode.TooManyRequests)
            {
                Content = new StringContent("{\"error_code\":\"TOO_MANY_REQUESTS\",\"message\":\"slow down\"}")
            });
            using var http = new HttpClient(handler);
            try
            {
                await new AdGuardApi(http, "https://example.invalid", "server", "selftest-not-a-key").KinderServer(CancellationToken.None);
                return false;
            }
            catch (AdGuardHttpFehler e)
            {
                // The body's message text must not appear in the exception message; only status
                // and code are carried.
                return e.Drosselung && e.Status == 429 && !e.Message.Contains("slow down");
            }
        });

        await Test("AdGuardApi: Antwort > 16 MiB -> InvalidDataException (begrenzt gelesen)", async () =>
        {
            using var handler = new Handler((_, _) => GrosseAntwort());
            using var http = new HttpClient(handler);
            try
            {
                await new AdGuardApi(http, "https://example.invalid", "server", "selftest-not-a-key").KinderServer(CancellationToken.None);
                return false;
            }
            catch (InvalidDataException e)
            {
                return e.Message.Contains("zu groß");
            }
        });

        // The same oversized response must also be rejected by DienstSperrenApi.
        await Test("DienstSperrenApi: Antwort > 16 MiB -> InvalidDataException (begrenzt gelesen)", async () =>
        {
            using var handler = new Handler((_, _) => GrosseAntwort());
            using var http = new HttpClient(handler);
            try
            {
                await new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key").Geraete(CancellationToken.None);
                return false;
            }
            catch (InvalidDataException e)
            {
                return e.Message.Contains("zu groß");
            }
        });

        // Checks that the size limit does not reject an ordinary single-page reply.
        await Test("Gegenprobe: kleine gueltige Antwort bleibt lesbar (AdGuardApi)", async () =>
        {
            using var handler = new Handler((_, _) => Seite("[{\"id\":\"server\",\"name\":\"Eigen\"}]", null));
            using var http = new HttpClient(handler);
            var server = await new AdGuardApi(http, "https://example.invalid", "server", "selftest-not-a-key").KinderServer(CancellationToken.None);
            return server?.Name == "Eigen";
        });

        Console.WriteLine($"\nAdGuard-Vertrag: {n - fehler}/{n} bestanden");
        return fehler == 0 && n > 0 ? 0 : 1;
    }

    private static HttpResponseMessage Seite(string items, string? cursor) => Antwort(new JsonObject
    {
        ["items"] = JsonNode.Parse(items),
        ["navigation"] = new JsonObject { ["next"] = cursor is null ? null : new JsonObject { ["page_cursor"] = cursor } }
    });
    private static HttpResponseMessage Antwort(JsonNode value) => new(HttpStatusCode.OK) { Content = new StringContent(value.ToJsonString()) };
    /// <summary>
    /// The body exceeds MaxBytes by 1 MiB. StringContent knows its length, so TextBegrenzt can
    /// reject it from the header before reading.
    /// </summary>
    internal static HttpResponseMessage GrosseAntwort() => new(HttpStatusCode.OK) { Content = new StringContent("{\"x\":\"" + new string('a', AdGuardAntwort.MaxBytes + 1024 * 1024) + "\"}") };

    private sealed class Handler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, int, HttpResponseMessage> _antwort;
        public Handler(Func<HttpRequestMessage, int, HttpResponseMessage> antwort) { _antwort = antwort; Requests = new(); }
        public List<(string Method, Uri Uri)> Requests { get; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The request is recorded before the response is built, so the first call passes index
            // 1.
            Requests.Add((request.Method.Method, request.RequestUri!));
            return Task.FromResult(_antwort(request, Requests.Count));
        }
    }
}
