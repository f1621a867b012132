using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace FenvaRix;

// Test-Fakes AUF DER Anbieter-Grenze: IAdGuardSicht und IDnsAnbieter bleiben
// unverändert produktiv, geprüft wird der ECHTE HTTP-Stack von der Verdrahtung
// bis zur Netzgrenze (IHttpClientFactory/Handler-Pipeline, AdGuardHttpService,
// AdGuardApiClient, AdGuardTriggerAnbieter, AdGuardDnsAnbieter) gegen einen
// zustandsbehafteten AdGuard-Nachbau statt Mocks. Die vorab verifizierte
// API-Erkenntnis ist hardcodiert; der Handler spiegelt die Schema-Allowlist des
// Triggers (nur v1/v2-undocumented-Pfade, nur die Kinder-Anbieter-ID ist
// schreibbar).
public sealed class TestAdGuardAnbieter : HttpMessageHandler
{
    public const string Basis = "https://adguard-test.invalid";

    // Verifizierte Service-IDs (live geprüft), Wahrheitsquelle: KinderAnbieterNamen.cs.
    private static readonly string[] Dienste =
        ["tiktok:TikTok", "youtube:YouTube", "snapchat:Snapchat",
         "instagram:Instagram", "roblox:Roblox", "discord:Discord"];

    private readonly string kinderServer;
    private readonly List<(string Geraet, string AdGuardGeraet, string Server)> geraete;
    private readonly Lock sync = new();
    private JsonNode settings = JsonNode.Parse("""
        {"protection_enabled":true,"parental_control_settings":{"enabled":true,
         "block_adult_websites_enabled":true,"engines_safe_search_enabled":true,
         "youtube_safe_search_enabled":true,
         "blocked_services":[{"id":"tiktok","enabled":true}]}}
        """)!;

    public int Schreibzugriffe { get; private set; }

    public TestAdGuardAnbieter(Konfig k)
    {
        kinderServer = k.AdGuard.KinderServerId;
        // Children get IDs k0, k1, … and all use the children's server; parents get e0, e1, … with
        // their own server ID.
        geraete =
        [
            .. k.Kinder.Select((x, i) => ("k" + i, x.AdGuardGeraet, kinderServer)),
            .. k.Eltern.Select((x, i) => ("e" + i, x.AdGuardGeraet, x.ServerId)),
        ];
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // The body is read before the lock is taken, so no awaited read runs inside the lock
        // scope.
        var body = r.Content == null ? "" : await r.Content.ReadAsStringAsync(ct);
        var pfad = r.RequestUri!.AbsolutePath;

        // Jeder externe API-Zugriff serialisiert
        using var _ = sync.EnterScope();

        if (r.Method == HttpMethod.Get && pfad == "/oapi/v1/web_services")
            return Json(new JsonArray(Dienste.Select(d => (JsonNode)new JsonObject
            {
                // Each entry is "id:name", so index 0 is the service ID and index 1 the display
                // name, e.g. "tiktok:TikTok".
                ["id"] = d.Split(':')[0],
                ["name"] = d.Split(':')[1],
            }).ToArray()));
        if (r.Method == HttpMethod.Get && pfad == "/oapi/v2/devices")
            return Json(new JsonObject
            {
                ["items"] = new JsonArray(geraete.Select(g => (JsonNode)new JsonObject
                {
                    ["id"] = g.Geraet,
                    ["name"] = g.AdGuardGeraet,
                    ["dns_server_id"] = g.Server,
                }).ToArray()),
                ["navigation"] = new JsonObject(),
            });
        // nur die Kinder-Anbieter-ID ist les- und schreibbar: ist sie
        // fehlkonfiguriert, liefert der Handler 404 statt Erfolg
        if (pfad == "/oapi/v1/dns_servers/"
            + Uri.EscapeDataString(kinderServer) + "/settings")
        {
            if (r.Method == HttpMethod.Get)
                return Json(settings.DeepClone());
            if (r.Method == HttpMethod.Put)
            {
                // Only a JSON array at parental_control_settings.blocked_services is applied; a
                // body without it, or with another type there, falls through to 404 and leaves the
                // settings and the write counter unchanged.
                var blocked = JsonNode.Parse(body)?["parental_control_settings"]?["blocked_services"] as JsonArray;
                if (blocked != null)
                {
                    // Only blocked_services is replaced; protection and safe-search flags keep
                    // their initial values no matter what the PUT body carries. DeepClone detaches
                    // the node, which still belongs to the parsed request document.
                    settings["parental_control_settings"]!["blocked_services"] = blocked.DeepClone();
                    // Counts only accepted PUTs, so tests can assert how many writes reached the
                    // service.
                    Schreibzugriffe++;
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
            }
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private static HttpResponseMessage Json(JsonNode n) => new(HttpStatusCode.OK)
    {
        Content = new StringContent(n.ToJsonString(), Encoding.UTF8, "application/json")
    };
}
