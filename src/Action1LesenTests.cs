/*
 * Runs a console self-test of the read-only Action1 integration and returns 0 when every check
 * passes, otherwise 1. Five phases run in a fixed order: the HTTP adapter against an in-memory
 * handler, the pure evaluation that turns a raw snapshot into device views, the update
 * traffic-light rules, the caching service, and finally a real web host with login. Every outgoing
 * request goes to MockAction1, which records it, so checks can count requests and verify that only
 * GET and the token POST were sent. The Uhr clock moves only when a test calls Vor, which makes
 * cache, freshness and throttle windows deterministic.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace FenvaRix;

/// <summary>
/// Selbsttest für den Action1-Lesezugriff (nur lesend) mit Mock-HTTP.
/// Geprüft wird: Antworten des Adapters (Inventar mit fields=*, missing-updates,
/// vulnerabilities je endpoint_id, Paging, Drossel, 429), Zuordnung per Seriennummer, Dubletten- und
/// Altlast-Hinweise, Kriterium grau/rot/gelb/grün, Dienst (Cache, Ausfall -> veraltet, Zeitlimit, 429,
/// Rennbedingung, parallele Aufrufe), Teilseite und API über einen echten HTTP-Lauf (401/200, keine
/// Geheimnisse in der Antwort, kein Schreibweg).
/// </summary>
public static class Action1LesenTests
{
    /// <summary>
    /// Fixed reference instant that the sample data is built around. For example, last_seen
    /// 2026-11-06_13-48-56 is 11 min 4 s before it, and a release date of 2026-10-22 is 15 days
    /// before it.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = new(2026, 11, 6, 14, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Running tallies written by Check and by phase aborts. Ausfuehren resets them, so two test
    /// runs must not overlap.
    /// </summary>
    private static int count, failed;
    /// <summary>
    /// Client secret handed to every adapter built by Api. Later checks assert that this exact text
    /// never appears in serialized inventories, overviews or HTTP response bodies.
    /// </summary>
    private const string Geheim = "fake-secret-W2C-9f8e7d";
    /// <summary>
    /// Must equal the access_token the mock token endpoint returns, so the leak checks look for the
    /// token the adapter really received.
    /// </summary>
    private const string TokenWert = "fake.access.token.W2C";

    /// <summary>
    /// Runs one named assertion and prints OK or FEHL. Any exception except OutOfMemoryException is
    /// printed with its type and message and counted as a failure, so one throwing check does not
    /// stop the rest of its phase.
    /// </summary>
    private static async Task Check(string name, Func<Task<bool>> f)
    {
        // Assigned on both paths below: by the awaited result or by the catch block.
        bool ok;
        try { ok = await f(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Console.WriteLine("     " + e.GetType().Name + ": " + e.Message); ok = false; }
        // Counted whether the check passed or failed, so count - failed is the number of passes.
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Synchronous variant; it wraps the boolean in a completed task so both kinds share the same
    /// counting and exception handling.
    /// </summary>
    private static Task Check(string name, Func<bool> f)
        => Check(name, () => Task.FromResult(f()));

    /// <summary>
    /// Entry point of the self-test; the return value suits a process exit code (0 = all passed).
    /// </summary>
    public static async Task<int> Ausfuehren()
    {
        // Reset first, so a second call in the same process does not add to earlier totals.
        count = failed = 0;
        // Jede Phase einzeln abgesichert: ein Abbruch zählt als Fehler, die bisherigen Ergebnisse bleiben.
        foreach (var (name, phase) in new (string Name, Func<Task> F)[]
        {
            ("Adapter", Adapter), ("Auswertung", Auswertung), ("Kriterium", Kriterium),
            ("Dienst", Dienst), ("Http", Http),
        })
        {
            // A phase that throws outside a Check counts as exactly one extra failure. Checks it
            // already recorded stay counted, and the checks after the throw point are skipped.
            try { await phase(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                count++;
                failed++;
                Console.WriteLine("FEHL Phase " + name + " abgebrochen: " + e.GetType().Name);
            }
        }
        // Example: 60 checks with 2 failures prints 58/60.
        Console.WriteLine($"Action1-Lesen-Selbsttest: {count - failed}/{count} bestanden");
        // A failure anywhere, including an aborted phase, yields 1.
        return failed == 0 ? 0 : 1;
    }

    // --------------------------------------------------------------- Mock-Action1

    /// <summary>Antwortet mit Muster-Geräten, Paging und je einer Aktualisierungsseite je Gerät.</summary>
    internal sealed class MockAction1 : HttpMessageHandler
    {
        /// <summary>
        /// A request is recorded before the delay and before any special answer. Requests answered
        /// with 503 or 429, and requests cancelled during the delay, still show up here; only a
        /// token cancelled before the call is not recorded.
        /// </summary>
        public List<Gesendet> Anfragen { get; } = [];
        /// <summary>
        /// Mutable fixtures; tests replace them or single entries before the adapter reads them.
        /// Only device 1b09343e has vulnerabilities; the vulnerability lookup gives every other id
        /// an empty list.
        /// </summary>
        public JsonArray Endpunkte = Standard();
        public Dictionary<string, JsonArray> Updates = StandardUpdates();
        public Dictionary<string, JsonArray> Vulns = new() { ["1b09343e"] = StandardVulns() };
        /// <summary>Erlaubt je Anfrage eine Sonderantwort (null = Standardantwort).</summary>
        public Func<HttpRequestMessage, HttpResponseMessage?>? Sonder;
        /// <summary>
        /// When set, every response waits this long using the request's cancellation token, so a
        /// client-side time limit cancels the wait instead of completing it.
        /// </summary>
        public TimeSpan? Verzoegerung;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Throws before recording, so a request cancelled before it reaches the mock does not
            // appear in Anfragen.
            ct.ThrowIfCancellationRequested();
            Anfragen.Add(new Gesendet(r.Method.Method, r.RequestUri!.AbsolutePath, r.RequestUri.Query,
                r.Headers.Authorization?.ToString()));
            // The delay comes before the special answer, so a time limit also hits requests that
            // Sonder would have answered.
            if (Verzoegerung is { } v) await Task.Delay(v, ct);
            // Sonder takes precedence over every built-in route, including the token endpoint.
            // Returning null falls through to the standard answers.
            var sonder = Sonder?.Invoke(r);
            if (sonder != null) return sonder;
            var p = r.RequestUri.AbsolutePath;
            // Only POST is accepted here; the token answer has a one-hour lifetime, so one adapter
            // fetches the token once across all later calls in a test.
            if (r.Method == HttpMethod.Post && p == "/api/3.0/oauth2/token")
                return Json("""{"access_token":"fake.access.token.W2C","token_type":"Bearer","expires_in":3600,"refresh_token":"fake-refresh"}""");
            // Any other non-GET method gets 405. The read-only checks rely on the recorded method,
            // not on this status.
            if (r.Method != HttpMethod.Get) return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
            // Returns a single organization, org-1, with an empty next_page, so the adapter needs
            // exactly one request to find it.
            if (p == "/api/3.0/organizations")
                return Json("""{"type":"ResultPage","items":[{"id":"org-1","name":"Taltavo"}],"total_items":"1","next_page":""}""");
            // Exact match only; the missing-updates paths below share this prefix but are handled
            // by the next branch.
            if (p == "/api/3.0/endpoints/managed/org-1") return Seite(Endpunkte);
            if (p.StartsWith("/api/3.0/endpoints/managed/org-1/") && p.EndsWith("/missing-updates"))
            {
                // Example: /api/3.0/endpoints/managed/org-1/1b09343e/missing-updates splits into
                // "", api, 3.0, endpoints, managed, org-1, 1b09343e, missing-updates, so index 6
                // is the endpoint id.
                var parts = p.Split('/');
                var id = parts[6];
                // An unknown id gets an empty page instead of 404, so every inventory device has a
                // readable list.
                return Seite(Updates.TryGetValue(id, out var u) ? u : []);
            }
            if (p == "/api/3.0/vulnerabilities/org-1")
            {
                // Only endpoint_id is read. from and limit are ignored, and the whole list comes
                // back at offset 0 with total_items equal to its length, so one request per device
                // completes paging.
                var q = System.Web.HttpUtility.ParseQueryString(r.RequestUri.Query);
                var id = q["endpoint_id"] ?? "";
                // A missing endpoint_id becomes "", which has no entry and therefore gives an
                // empty list.
                var items = Vulns.TryGetValue(id, out var l) ? l : [];
                // The list is cloned because a JsonNode can belong to only one parent; adding the
                // shared fixture array directly would fail on the second request.
                return Json(new JsonObject
                {
                    ["from"] = "0", ["limit"] = "100", ["total_items"] = items.Count.ToString(),
                    ["items"] = items.DeepClone(),
                }.ToJsonString());
            }
            // Any other path, such as a write or action endpoint, gets 404.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Wraps items in the ResultPage shape with an empty next_page, so paging ends after this
        /// one page. DeepClone is needed for the same single-parent reason as above.
        /// </summary>
        private static HttpResponseMessage Seite(JsonArray items)
            => Json(new JsonObject
            {
                ["type"] = "ResultPage", ["items"] = items.DeepClone(),
                ["total_items"] = items.Count.ToString(), ["next_page"] = "", ["prev_page"] = "",
            }.ToJsonString());
    }

    /// <summary>
    /// One recorded request. Query keeps the leading "?" as Uri.Query returns it, which the exact
    /// match "?limit=100&amp;from=1&amp;fields=*" depends on; Auth holds the Authorization header
    /// text, if any.
    /// </summary>
    internal sealed record Gesendet(string Methode, string Pfad, string Query, string? Auth);

    /// <summary>
    /// Builds a UTF-8 application/json response with the given status, which defaults to 200.
    /// </summary>
    internal static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>Geräteantwort im Naming-Schema von /endpoints/managed (status, online_status, OS).</summary>
    internal static JsonObject Ep(string id, string name, string serial, string status,
        string lastSeen, int muKrit = 0, int muOther = 0, int vuKrit = 0, int vuOther = 0,
        string os = "Windows 11 (26H2)")
        => new()
        {
            ["id"] = id, ["type"] = "Endpoint", ["name"] = name, ["device_name"] = name,
            ["organization_id"] = "org-1", ["serial"] = serial,
            ["OS"] = os, ["platform"] = "Windows", ["architecture"] = "x64",
            ["manufacturer"] = "Dell Inc.", ["CPU_name"] = "Intel Core i5", ["CPU_model"] = "",
            ["CPU_size"] = "4 cores", ["RAM"] = "16 GB", ["disk"] = "512 GB", ["video"] = "Intel UHD",
            ["NIC"] = "nic-geheim", ["WiFi"] = "wifi-geheim", ["MAC"] = "AA-BB-CC-DD-EE-FF",
            ["address"] = "192.0.2.55", ["user"] = "JONAS-PC\\jonas",
            ["last_seen"] = lastSeen, ["last_boot_time"] = "2026-11-05_22-12-19",
            ["agent_version"] = "5.268", ["status"] = status, ["online_status"] = "SUCCESS",
            ["reboot_required"] = "No",
            ["update_status"] = muKrit > 0 ? "ERROR" : (muOther > 0 ? "WARNING" : "SUCCESS"),
            ["vulnerability_status"] = vuKrit + vuOther > 0 ? "WARNING" : "SUCCESS",
            ["missing_updates"] = new JsonObject { ["critical"] = muKrit, ["other"] = muOther },
            ["vulnerabilities"] = new JsonObject { ["critical"] = vuKrit, ["other"] = vuOther },
        };

    /// <summary>Fünf Beispielgeräte: erstes Kind (verbunden), Eltern-Altlast (getrennt), Dublette des
    /// ersten Kindes (getrennt), zweites Kind (verbunden, 0/0), Eltern-PC (verbunden).</summary>
    internal static JsonArray Standard() => new()
    {
        Ep("1b09343e", "JONAS-PC", "DSAD032548", "Connected", "2026-11-06_13-48-56", 0, 1, 0, 4, "Windows 11 (25H2)"),
        Ep("feacea39", "LORREVIO-PC", "DSDG010754", "Disconnected", "2026-11-04_13-20-27", 0, 5, 0, 0, "Windows 11 (26H2)"),
        Ep("7f362610", "JONAS-PC", "DSAD032548", "Disconnected", "2026-11-04_08-31-29", 0, 3, 0, 0, "Windows 11 (26H2)"),
        Ep("c05190c2", "LENA-PC", "DSAK025944", "Connected", "2026-11-06_13-18-39"),
        Ep("e30c3c1a", "LORREVIO-PC", "DSBR004791", "Connected", "2026-11-06_13-45-59", 0, 1),
    };

    /// <summary>
    /// Builds one missing-update package with a single version. security_CVE is set only for
    /// severity Critical, so the evaluation can copy a CVE only for critical entries.
    /// </summary>
    internal static JsonObject Upd(string name, string severity, string release, string kb = "KB5000001")
        => new()
        {
            ["id"] = "pkg-" + name, ["name"] = name, ["kb_number"] = kb, ["vendor"] = "Microsoft",
            ["type"] = "SoftwareRepositoryPackage", ["update_type"] = "App",
            ["versions"] = new JsonArray
            {
                new JsonObject
                {
                    // Only this version-level security_severity carries a severity; the package
                    // itself has none.
                    ["version"] = "Latest", ["security_severity"] = severity,
                    ["release_date"] = release, ["approval_status"] = "New",
                    ["security_CVE"] = severity == "Critical" ? "CVE-2026-0001" : null,
                    ["update_sla_deadline"] = null,
                },
            },
        };

    /// <summary>
    /// Builds n updates named Update 1..n with the given severity (Unspecified by default), all
    /// released 2026-10-28, nine days before Jetzt. They are never critical, so they never turn
    /// anything red by age.
    /// </summary>
    private static JsonArray N(int n, string sev = "Unspecified")
        => new([.. Enumerable.Range(1, n)
                       .Select(i => (JsonNode?)Upd("Update " + i, sev, "2026-10-28"))]);

    /// <summary>
    /// List lengths match the "other" counters given to Ep in Standard (1, 5, 3, 0, 1). That keeps
    /// summary and detail list in agreement, so no deviation hint appears unless a test changes one
    /// of them.
    /// </summary>
    internal static Dictionary<string, JsonArray> StandardUpdates() => new()
    {
        ["1b09343e"] = N(1),                       // gelb (1 nicht kritisch)
        ["feacea39"] = N(5),                       // Altlast
        ["7f362610"] = N(3),                       // Dublette
        ["c05190c2"] = [],                         // grün
        ["e30c3c1a"] = N(1),                       // gelb
    };

    /// <summary>
    /// Four entries for device 1b09343e. Exactly two count as critical: CVSS 9.8 as text (at least
    /// 9), and a numeric 5.5 marked cisa_kev Yes. The other two have CVSS below 9 and no KEV "Yes",
    /// and they leave out various optional fields.
    /// </summary>
    internal static JsonArray StandardVulns() => new()
    {
        new JsonObject
        {
            // CVSS is given as a string here and as a number in the next entry, so the adapter has
            // to accept both forms.
            ["cve_id"] = "CVE-2026-1111", ["cvss_score"] = "9.8", ["cisa_kev"] = "No",
            ["published_date"] = "2026-10-01", ["remediation_status"] = "Not remediated",
            ["software"] = new JsonArray { new JsonObject { ["product_name"] = "7-Zip" } },
        },
        new JsonObject
        {
            ["cve_id"] = "CVE-2026-2222", ["cvss_score"] = 5.5, ["cisa_kev"] = "Yes",
            ["software"] = new JsonArray(),
        },
        new JsonObject { ["cve_id"] = "CVE-2026-3333", ["cvss_score"] = "4.3", ["cisa_kev"] = "No" },
        new JsonObject { ["cve_id"] = "CVE-2026-4444", ["cvss_score"] = "6.1" },
    };

    /// <summary>
    /// Family configuration for assignment tests. The second child's serial is lower case with a
    /// trailing space, so a match proves normalization. The parent's serial matches only the newer
    /// parent device, not the older one with the same name.
    /// </summary>
    internal static Konfig Familie()
        => new()
        {
            AdGuard = new AdGuardKonfig { KinderServerId = "0a0b0c0d", ApiBase = "https://example.invalid" },
            Kinder =
            [
                new KindKonfig { Name = "Jonas", AdGuardGeraet = "Jonas", Action1Seriennummer = "DSAD032548" },
                new KindKonfig { Name = "Lena", AdGuardGeraet = "Lena", Action1Seriennummer = "dsak025944 " },
            ],
            Eltern =
            [
                new ElternKonfig { Name = "Lorrevio", AdGuardGeraet = "Lorrevio", ServerId = "1a1b1c1d",
                                   ServerName = "Spanien", Action1Seriennummer = "DSBR004791" },
            ],
        };

    /// <summary>
    /// Builds the adapter on the mock handler and the given clock. The throttle and the time limit
    /// are passed through unchanged, so a test can share one throttle with the service or leave
    /// both unset.
    /// </summary>
    private static Action1ReadOnlyApi Api(MockAction1 m, Uhr u, Action1Drossel? d = null, TimeSpan? zeitlimit = null)
        => new(Action1Region.Europe, null, "fake-client", Geheim, m, u,
               gueltigkeitsbeginnErlauben: true, drossel: d, zeitlimit: zeitlimit,
               umleitungErlauben: true);

    /// <summary>
    /// Standard mock in which device 1b09343e misses one critical and one Unspecified update, so
    /// exactly one critical update is counted for it.
    /// </summary>
    internal static MockAction1 KritischMock()
    {
        // Every other device keeps its standard list, so only 1b09343e contributes a critical
        // update.
        var m = new MockAction1();
        m.Updates["1b09343e"] = new JsonArray
        {
            Upd("Sicherheitsupdate", "Critical", "2026-11-01"),
            Upd("Edge", "Unspecified", "2026-10-01", "KB2"),
        };
        return m;
    }

    /// <summary>
    /// When no throttle is given, it builds one for 20 requests per minute. The same instance goes
    /// to the adapter and to the service, so the service's diagnostics report the requests the
    /// adapter really sent.
    /// </summary>
    internal static Action1Dienst Dienst(MockAction1 m, Uhr u, Konfig? k = null, Action1Drossel? d = null, TimeSpan? zeitlimit = null)
    {
        d ??= new Action1Drossel(20, u);
        // The service reads through Action1ReadCache over the adapter, and uses the family from
        // Familie unless another is given.
        return new Action1Dienst(new Action1ReadCache(Api(m, u, d, zeitlimit), u), k ?? Familie(), u, null, d, null, null);
    }

    /// <summary>
    /// Adapter phase: checks the HTTP layer against the mock directly, without the cache or the
    /// service.
    /// </summary>
    private static async Task Adapter()
    {
        var u = new Uhr(Jetzt);
        var m = new MockAction1();
        using var api = Api(m, u);
        // First call needs three requests: token POST, organizations, and the inventory page.
        var inv = await api.Inventar();
        var v = inv.First(x => x.Id == "1b09343e");
        // Uses device 1b09343e, whose counters are 0 critical and 1 other missing update, and 0
        // and 4 vulnerabilities. The query must contain fields=*, because the inventory fields are
        // only present in the answer when all fields are requested.
        await Check("Adapter: Inventar mit fields=* (Seriennummer, OS, status, Zaehler)", () =>
            inv.Count == 5 && v.Serial == "DSAD032548" && v.Os == "Windows 11 (25H2)"
            && v.Status == "Connected" && v.OnlineStatus == "SUCCESS" && v.Ram == "16 GB"
            && v.MissingUpdates == new Action1Zaehler(0, 1) && v.Vulnerabilities == new Action1Zaehler(0, 4)
            && v.CpuName == "Intel Core i5" && m.Anfragen.Any(a =>
                a.Pfad == "/api/3.0/endpoints/managed/org-1" && a.Query.Contains("fields=*")));
        // The mock sends MAC, address, NIC, WiFi and user values. The serialized inventory must
        // contain none of them, which shows the adapter's model drops those fields.
        await Check("Adapter: MAC, IP-Adresse, NIC/WiFi und Benutzer werden nicht abgebildet", () =>
            !JsonSerializer.Serialize(inv).Contains("AA-BB-CC")
            && !JsonSerializer.Serialize(inv).Contains("192.0.2.55")
            && !JsonSerializer.Serialize(inv).Contains("geheim")
            && !JsonSerializer.Serialize(inv).Contains("jonas\\\\"));
        // Second inventory call on the same adapter; the check below requires the organization to
        // be cached, not fetched again.
        await api.Inventar();
        await Check("Adapter: Organisation einmal ermittelt und festgehalten (spart Anfragen)", () =>
            m.Anfragen.Count(a => a.Pfad == "/api/3.0/organizations") == 1);

        // Aktualisierungsliste: Schweregrad = höchster auflösbarer versions[].security_severity
        m.Updates["1b09343e"] = new JsonArray
        {
            new JsonObject { ["id"] = "p1", ["name"] = "Cumulative", ["kb_number"] = "KB5060001",
                ["versions"] = new JsonArray
                {
                    new JsonObject { ["security_severity"] = "Moderate", ["release_date"] = "2026-10-01" },
                    new JsonObject { ["security_severity"] = "Critical", ["release_date"] = "2026-10-01",
                                     ["security_CVE"] = "CVE-2026-7777", ["approval_status"] = "Approved" },
                },
            },
        };
        // Replaces the list with a package that has two versions, Moderate and Critical. The
        // adapter must pick the highest severity and take release date, CVE and approval status
        // from that version.
        var mu = await api.MissingUpdates("1b09343e");
        await Check("Adapter: Schweregrad = hoechster versions[].security_severity, Datum/CVE/Freigabe uebernommen", () =>
            mu.Count == 1 && mu.Items[0].Severity == "Critical" && mu.Items[0].ReleaseDate == "2026-10-01"
            && mu.Items[0].SecurityCve == "CVE-2026-7777" && mu.Items[0].ApprovalStatus == "Approved");

        // Schwachstellen je Gerät über endpoint_id
        var vu = await api.Schwachstellen("1b09343e");
        // Relies on StandardVulns order. Entry 0 has the software list, entry 1 has the numeric
        // CVSS 5.5, which must come back as the text "5.5", plus KEV Yes. The request must carry
        // endpoint_id as a query parameter.
        await Check("Adapter: Schwachstellen je Geraet (endpoint_id), CVSS als Zahl oder Text, Software-Namen", () =>
            vu.Count == 4 && vu[0].CveId == "CVE-2026-1111"
            && vu[0].Software.SequenceEqual(["7-Zip"]) && vu[1].CvssScore == "5.5" && vu[1].CisaKev == "Yes"
            && m.Anfragen.Any(a => a.Pfad == "/api/3.0/vulnerabilities/org-1" && a.Query.Contains("endpoint_id=1b09343e")));

        // Paging: zwei Seiten hintereinander
        var mp = new MockAction1
        {
            Sonder = r =>
            {
                // Returning null for other paths keeps the standard token, organization and
                // inventory answers.
                if (r.RequestUri!.AbsolutePath != "/api/3.0/vulnerabilities/org-1") return null;
                // Two pages of one item each with total_items 2. The request for from=0 gets page
                // one; any later request gets page two at offset 1, after which the collected
                // count reaches the total.
                return r.RequestUri.Query.Contains("from=0")
                    ? Json("""{"from":"0","limit":"100","total_items":"2","items":[{"cve_id":"CVE-1"}]}""")
                    : Json("""{"from":"1","limit":"100","total_items":"2","items":[{"cve_id":"CVE-2"}]}""");
            },
        };
        // A fresh adapter and clock per scenario keeps request counts and cached organization
        // state separate from the other scenarios.
        using (var apiP = Api(mp, new Uhr(Jetzt)))
        {
            // Any endpoint id works, because the special answer ignores it.
            var zwei = await apiP.Schwachstellen("x1");
            // Exactly two vulnerability requests prove paging stopped when the collected count
            // reached total_items and did not request a third page.
            await Check("Adapter: Schwachstellen-Paging ueber from/total_items vollstaendig", () =>
                zwei.Select(x => x.CveId).SequenceEqual(["CVE-1", "CVE-2"])
                && mp.Anfragen.Count(a => a.Pfad.StartsWith("/api/3.0/vulnerabilities")) == 2);
        }

        // Falscher Offset einer Folgeseite: abgelehnt, nie als Teilliste veröffentlicht
        var mo = new MockAction1
        {
            Sonder = r => r.RequestUri!.AbsolutePath == "/api/3.0/vulnerabilities/org-1"
                ? Json("""{"from":"5","limit":"100","total_items":"2","items":[{"cve_id":"CVE-1"}]}""")
                : null,
        };
        // Every page claims from 5 while the adapter expects offset 0. The call has to fail with
        // JsonException and return no list at all.
        using (var apiF = Api(mo, new Uhr(Jetzt)))
            await Check("Adapter: falscher Seiten-Offset -> ungueltig, nie Teilliste", async () =>
            {
                // Reaching return false means the wrong offset was accepted; only a JsonException
                // counts as a pass.
                try { await apiF.Schwachstellen("x1"); return false; }
                catch (JsonException) { return true; }
            });

        // Inventar-Paging mit next_page + fields=*; fremder/unzulässiger Parameter in next_page
        var mn = new MockAction1
        {
            Sonder = r =>
            {
                // Inventory page one names a full next_page link with fields=%2A, which decodes to
                // fields=*; page two ends paging with an empty next_page.
                if (r.RequestUri!.AbsolutePath != "/api/3.0/endpoints/managed/org-1") return null;
                // Page one is chosen by "from=0" in the query; any other inventory request gets
                // page two.
                return r.RequestUri.Query.Contains("from=0")
                    ? Json("""{"type":"ResultPage","items":[{"id":"a1","name":"A","organization_id":"org-1"}],"total_items":"2","next_page":"https://app.eu.action1.com/api/3.0/endpoints/managed/org-1?from=1&limit=100&fields=%2A"}""")
                    : Json("""{"type":"ResultPage","items":[{"id":"a2","name":"B","organization_id":"org-1"}],"total_items":"2","next_page":""}""");
            },
        };
        using (var apiN = Api(mn, new Uhr(Jetzt)))
        {
            var zwei = await apiN.Inventar();
            // The second request's query must be rebuilt in the adapter's own order with an
            // unencoded asterisk, not copied from the next_page link.
            await Check("Adapter: Inventar-Folgeseite mit fields=* akzeptiert, Abfrage neu aufgebaut", () =>
                zwei.Count == 2 && mn.Anfragen.Last().Query == "?limit=100&from=1&fields=*");
        }
        // next_page carries reset_cache=Yes, a parameter outside the accepted set, so the adapter
        // must reject the page.
        var mx = new MockAction1
        {
            Sonder = r => r.RequestUri!.AbsolutePath != "/api/3.0/endpoints/managed/org-1" ? null
                : Json("""{"type":"ResultPage","items":[{"id":"a1","name":"A"}],"total_items":"2","next_page":"https://app.eu.action1.com/api/3.0/endpoints/managed/org-1?from=1&limit=100&reset_cache=Yes"}""")
        };
        using (var apiX = Api(mx, new Uhr(Jetzt)))
            await Check("Adapter: fremder Parameter in next_page (reset_cache) -> ungueltig", async () =>
            {
                // Pass only with a JsonException and exactly one inventory request, which shows
                // the rejected link was never followed. No other path used here ends in org-1.
                try { await apiX.Inventar(); return false; }
                catch (JsonException) { return mx.Anfragen.Count(a => a.Pfad.EndsWith("org-1")) == 1; }
            });

        // Throttle scenario with its own clock, so advancing time here cannot shift other
        // scenarios.
        var u2 = new Uhr(Jetzt);
        var md = new MockAction1();
        var drossel = new Action1Drossel(20, u2);
        using (var apiD = Api(md, u2, drossel))
        {
            // Token, organization and inventory use 3 of the 20 slots in the current minute.
            await apiD.Inventar();
            var ok = 0; Action1RateLimitException? lokal = null;
            // Loops until the throttle refuses. 17 list calls fill the remaining slots (3 + 17 =
            // 20), and the 18th call is refused locally without reaching the mock.
            for (var i = 0; i < 25 && lokal == null; i++)
                try { await apiD.MissingUpdates("c05190c2"); ok++; }
                catch (Action1RateLimitException e) { lokal = e; }
            // RetryAfter must be positive and at most one minute, which is the length of the
            // window; Lokal marks a refusal by the throttle instead of a 429 from the service.
            await Check("Drossel: hoechstens 20 Anfragen pro Minute gesendet, die 21. wird lokal abgewiesen", () =>
                md.Anfragen.Count == 20 && ok == 17 && lokal != null && lokal.Lokal && lokal.RetryAfter > TimeSpan.Zero
                && lokal.RetryAfter <= TimeSpan.FromMinutes(1) && drossel.AnfragenLetzteMinute == 20);
            // Advancing 61 s moves all 20 earlier sends out of the one-minute window.
            u2.Vor(TimeSpan.FromSeconds(61));
            // Only the list request goes out; the token from the first call is still valid, so the
            // mock count rises by exactly one.
            await apiD.MissingUpdates("c05190c2");
            await Check("Drossel: nach Ablauf des Fensters wieder frei", () => md.Anfragen.Count == 21);
        }

        // 429 mit retry_after: keine automatische Wiederholung, Anbieterangabe übernommen
        var u3 = new Uhr(Jetzt);
        // Every inventory call answers 429 with retry_after 45 in the details object.
        var m4 = new MockAction1
        {
            Sonder = r => r.RequestUri!.AbsolutePath.StartsWith("/api/3.0/endpoints")
                ? Json("""{"type":"Error","status":"429","details":{"retry_after":45},"user_message":"provider text"}""", HttpStatusCode.TooManyRequests)
                : null,
        };
        var d4 = new Action1Drossel(20, u3);
        using (var apiE = Api(m4, u3, d4))
        {
            Action1RateLimitException? e429 = null;
            // Token and organization succeed; the inventory request gets the 429 and is turned
            // into Action1RateLimitException.
            try { await apiE.Inventar(); } catch (Action1RateLimitException e) { e429 = e; }
            // Baseline for the second call: it must send nothing, because the throttle remembers
            // the 45-second retry_after from the clock that has not moved.
            var vorher = m4.Anfragen.Count;
            try { await apiE.Inventar(); } catch (Action1RateLimitException) { }
            // The throttle's timestamp of the 429 must equal Jetzt, the clock value at the time of
            // the answer, which shows it reads time from the injected clock.
            await Check("429: retry_after 45 s uebernommen, keine automatische Wiederholung, Drossel merkt 429", () =>
                e429 != null && !e429.Lokal && e429.RetryAfter == TimeSpan.FromSeconds(45)
                && m4.Anfragen.Count == vorher && d4.Letzte429Utc == Jetzt
                && d4.Letztes429RetryAfter == TimeSpan.FromSeconds(45));
        }

        // Nur-lesend-Grenze: keine Schreib-/Aktionsmethode, nur GET (+ oauth2/token)
        var oeffentlich = typeof(Action1ReadOnlyApi).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Select(x => x.Name).ToList();
        // Reflection over public instance methods declared on the adapter. Count > 0 makes sure
        // the scan found methods at all, and no name may contain one of the action words, ignoring
        // case.
        await Check("Nur lesend: Adapter hat keine Aktions-/Schreibmethode (Reboot, Deploy, Approve, Run, Post, Put, Delete)", () =>
            oeffentlich.Count > 0 && !oeffentlich.Any(n =>
                new[] { "Reboot", "Neustart", "Deploy", "Approve", "Freigeben", "Run", "Automation",
                        "Install", "Post", "Put", "Delete", "Patch", "Script" }
                    .Any(u => n.Contains(u, StringComparison.OrdinalIgnoreCase))));
        // Covers the requests of the main, throttle and 429 mocks: only GET, or POST to the token
        // path.
        await Check("Nur lesend: alle gesendeten Anfragen sind GET ausser POST oauth2/token", () =>
            m.Anfragen.Concat(md.Anfragen).Concat(m4.Anfragen)
                .All(a => a.Methode == "GET" || (a.Methode == "POST" && a.Pfad == "/api/3.0/oauth2/token")));
    }

    // --------------------------------------------------------------- Rohstand aus dem Mock

    private static Action1Rohstand Roh(JsonArray? eps = null, Dictionary<string, JsonArray>? upd = null,
        Action1Freshness frische = Action1Freshness.Live, DateTimeOffset? stand = null)
    {
        // Builds a raw snapshot as the service would, with real adapter parsing but no cache or
        // throttle. The lists are read one after another by blocking on each task.
        var m = new MockAction1();
        if (eps != null) m.Endpunkte = eps;
        if (upd != null) m.Updates = upd;
        // Each call uses a new adapter, so it fetches token and organization again; these calls do
        // not use a throttle and do not count against any budget.
        using var api = Api(m, new Uhr(Jetzt));
        var inv = api.Inventar().GetAwaiter().GetResult();
        // All observations share the timestamp stand (or Jetzt) and the given freshness, so rule
        // tests can produce stale or old data in one place.
        var zeit = stand ?? Jetzt;
        // One readable missing-updates list per inventory device, keyed by device id, with no
        // error text.
        var updates = inv.ToDictionary(e => e.Id, e => new Action1Lesung<Action1MissingUpdates>(
            new Action1Observation<Action1MissingUpdates>(api.MissingUpdates(e.Id).GetAwaiter().GetResult(), zeit, frische), null));
        // Vulnerabilities are built the same way, so every device in this snapshot has a readable
        // vulnerability list.
        var vulns = inv.ToDictionary(e => e.Id, e => new Action1Lesung<IReadOnlyList<Action1Schwachstelle>>(
            new Action1Observation<IReadOnlyList<Action1Schwachstelle>>(api.Schwachstellen(e.Id).GetAwaiter().GetResult(), zeit, frische), null));
        // The remaining constructor arguments are null, which the checks here treat as an ordinary
        // live reading.
        return new Action1Rohstand(new Action1Observation<IReadOnlyList<Action1Inventar>>(inv, zeit, frische),
            updates, vulns, null, null, null, null);
    }

    // --------------------------------------------------------------- Auswertung (reine Funktion)

    private static async Task Auswertung()
    {
        // Shared overview of the five standard devices for most checks in this phase; Bauen gets
        // its time as an argument instead of reading a clock.
        var u = Action1Auswertung.Bauen(Roh(), Familie(), Jetzt);

        // online_status is SUCCESS for every sample device, so online or offline can only come
        // from status: Connected gives online, Disconnected gives offline. The raw value is kept
        // as well.
        await Check("Status online/offline kommt aus status (Connected/Disconnected), nicht aus online_status (alle SUCCESS)", () =>
            u.Geraete.Single(x => x.Id == "1b09343e").Status == "online"
            && u.Geraete.Single(x => x.Id == "feacea39").Status == "offline"
            && u.Geraete.Single(x => x.Id == "7f362610").Status == "offline"
            && u.Geraete.Single(x => x.Id == "7f362610").StatusRoh == "Disconnected");
        // Pending Uninstall has its own value; null and values outside the status vocabulary, such
        // as SUCCESS, give unknown.
        await Check("Status: Pending Uninstall und Unbekanntes", () =>
            Action1Auswertung.Status("Pending Uninstall") == "deinstallation-ausstehend"
            && Action1Auswertung.Status(null) == "unbekannt" && Action1Auswertung.Status("SUCCESS") == "unbekannt");
        // Example: "Windows 11 (26H2)" splits into name "Windows 11" and version "26H2". With no
        // build number in the text, the build becomes the literal "nicht geliefert" (not
        // supplied), also for null input.
        await Check("OS: 'Windows 11 (26H2)' -> Name, Version, Build 'nicht geliefert'", () =>
        {
            var (n, ver, b) = Action1Auswertung.Os("Windows 11 (26H2)");
            if (n != "Windows 11" || ver != "26H2" || b != "nicht geliefert") return false;
            (n, ver, b) = Action1Auswertung.Os(null);
            return n == null && ver == null && b == "nicht geliefert";
        });
        // A trailing number after the parenthesised version is taken as the build.
        await Check("OS: Buildnummer nur wenn im Text vorhanden", () =>
            Action1Auswertung.Os("Windows 11 (24H2) 26100.4652").Build == "26100.4652");
        // Example: 2026-11-06_13-48-56 parses as 13:48:56 on 6 Nov 2026 in UTC; any other format
        // or null gives null, not an exception.
        await Check("Zeit: last_seen YYYY-MM-DD_HH-mm-ss als UTC, Unlesbares -> null", () =>
            Action1Auswertung.Zeit("2026-11-06_13-48-56") == new DateTimeOffset(2026, 11, 6, 13, 48, 56, TimeSpan.Zero)
            && Action1Auswertung.Zeit("06.11.2026") == null && Action1Auswertung.Zeit(null) == null
            && u.Geraete.Single(x => x.Id == "1b09343e").LetzterKontaktUtc == new DateTimeOffset(2026, 11, 6, 13, 48, 56, TimeSpan.Zero));
        // The second child's device is compared field by field: the serial comes back upper case,
        // and the hardware record comes from manufacturer, CPU, size, RAM, disk, video and
        // architecture in that order.
        await Check("Inventar: Name, Seriennummer, Version, Build, Hardware je Geraet", () =>
        {
            var o = u.Geraete.Single(x => x.Id == "c05190c2");
            return o is { Name: "LENA-PC", Seriennummer: "DSAK025944", OsVersion: "26H2", Build: "nicht geliefert" }
                   && o.Hardware == new Action1Hardware("Dell Inc.", "Intel Core i5", "4 cores", "16 GB", "512 GB", "Intel UHD", "x64")
                   && u.Geraete.Single(x => x.Id == "1b09343e").OsVersion == "25H2";
        });

        // Zuordnung strikt über die normalisierte Seriennummer
        await Check("Zuordnung per Seriennummer: LORREVIO-PC=Eltern Lorrevio (Cockpit-Geraet), LENA-PC=Lena (SN-Gross/Klein/Leerzeichen egal), JONAS-PC=Jonas", () =>
            u.Geraete.Single(x => x.Id == "e30c3c1a").Zuordnung == new Action1Zuordnung("eltern", "Lorrevio", true)
            && u.Geraete.Single(x => x.Id == "c05190c2").Zuordnung == new Action1Zuordnung("kind", "Lena", false)
            && u.Geraete.Single(x => x.Id == "1b09343e").Zuordnung == new Action1Zuordnung("kind", "Jonas", false));
        // Dublette: gleiche Seriennummer, getrennt und älter
        await Check("Dublette: zweiter Jonas-Eintrag (gleiche SN, aelter) -> Hinweis, nicht zugeordnet", () =>
            u.Geraete.Single(x => x.Id == "7f362610").Zuordnung == null
            && u.Geraete.Single(x => x.Id == "7f362610").Hinweise.Any(h =>
                h.Art == "dublette-seriennummer" && h.Text.Contains("DSAD032548"))
            && !u.Geraete.Single(x => x.Id == "1b09343e").Hinweise.Any(h => h.Art == "dublette-seriennummer"));
        // alter Lorrevio-PC: lange getrennt + gleicher Name ohne SN-Treffer
        await Check("Altlast: alter Lorrevio-PC DSDG010754 -> 'lange getrennt' + 'gleicher Name', keinem Familienmitglied zugeordnet", () =>
            u.Geraete.Single(x => x.Id == "feacea39").Zuordnung == null
            && u.Geraete.Single(x => x.Id == "feacea39").Hinweise.Any(h => h.Art == "lange-getrennt")
            && u.Geraete.Single(x => x.Id == "feacea39").Hinweise.Any(h => h.Art == "gleicher-name" && h.Text.Contains("DSBR004791")));
        // Each duplicate and long-disconnected hint must say in its text that no automatic action
        // follows.
        await Check("Dubletten-Hinweise loesen keine Aktion aus (Text sagt 'keine automatische Aktion')", () =>
            u.Geraete.SelectMany(g => g.Hinweise)
                .Where(h => h.Art is "dublette-seriennummer" or "lange-getrennt")
                .All(h => h.Text.Contains("keine automatische Aktion")));
        // Zuordnung nie über den Namen
        await Check("Kein Zuordnen ueber den Namen: LENA-PC mit fremder SN bleibt unzugeordnet", () =>
        {
            // Adds a sixth device with the second child's device name and an unknown serial. A
            // name match alone must give only a hint, never an assignment.
            var eps = Standard();
            eps.Add(Ep("aaaa0001", "LENA-PC", "XYZ999", "Connected", "2026-11-06_13-40-00"));
            var g = Action1Auswertung.Bauen(Roh(eps), Familie(), Jetzt).Geraete.Single(x => x.Id == "aaaa0001");
            return g.Zuordnung == null && g.Hinweise.Any(h => h.Art == "gleicher-name");
        });

        // Platzhalter-Seriennummern sind nie Dublette
        await Check("Platzhalter-Seriennummer ('To be filled by O.E.M.') gilt nicht als Dublette", () =>
        {
            // Two devices with the same vendor placeholder serial must not be reported as
            // duplicates of each other.
            var mit2 = new JsonArray
            {
                Ep("p1", "PC-A", "To be filled by O.E.M.", "Connected", "2026-11-06_13-40-00"),
                Ep("p2", "PC-B", "To be filled by O.E.M.", "Connected", "2026-11-06_13-41-00"),
            };
            // Passing an empty update map gives every device an empty missing-updates list, so
            // only the serial logic is tested.
            return Action1Auswertung.Bauen(Roh(mit2, new Dictionary<string, JsonArray>()), Familie(), Jetzt).Geraete
                .All(g => !g.Hinweise.Any(h => h.Art == "dublette-seriennummer"));
        });

        // Aktualisierungen: kritische zuerst, kritisch hervorgehoben
        await Check("Updates: kritische zuerst und hervorgehoben, Schweregrad Unspecified ehrlich angezeigt", () =>
        {
            // Puts the critical update second in the source list, so the check proves sorting:
            // critical first, carrying KB and CVE, and Unspecified kept as it was given.
            var upds = StandardUpdates();
            upds["1b09343e"] = new JsonArray
            {
                Upd("Edge", "Unspecified", "2026-10-30", "KB5000001"),
                Upd("Win-Sicherheit", "Critical", "2026-10-01", "KB5070001"),
            };
            var v = Action1Auswertung.Bauen(Roh(null, upds), Familie(), Jetzt).Geraete.Single(x => x.Id == "1b09343e");
            return v.Updates.Stand == "ok"
                   && v.Updates.Eintraege[0] is { Kritisch: true, Schweregrad: "Critical", Kb: "KB5070001", Cve: "CVE-2026-0001" }
                   && v.Updates.Eintraege[1] is { Kritisch: false, Schweregrad: "Unspecified" };
        });

        // Schwachstellen je Gerät: kritisch = CVSS >= 9 oder CISA KEV
        await Check("Schwachstellen je Geraet: CVSS >= 9 oder CISA KEV = kritisch, kritische zuerst", () =>
        {
            // Uses StandardVulns: two critical entries (CVSS 9.8 and KEV Yes) must come first, and
            // the device with no vulnerabilities gets an empty but readable list.
            var s = u.Geraete.Single(x => x.Id == "1b09343e").Schwachstellen;
            return s != null && s.Stand == "ok" && s.Eintraege.Count == 4
                   && s.Eintraege.Take(2).All(x => x.Kritisch)
                   && s.Eintraege.Skip(2).All(x => !x.Kritisch)
                   && s.Eintraege[0].Software.Contains("7-Zip")
                   && u.Geraete.Single(x => x.Id == "c05190c2").Schwachstellen!.Eintraege.Count == 0;
        });

        // Zusammenfassung aus missing_updates/vulnerabilities, Abweichung -> Hinweis
        await Check("Zusammenfassung je Geraet aus Action1 (missing_updates/vulnerabilities)", () =>
            u.Geraete.Single(x => x.Id == "1b09343e").Zusammenfassung == new Action1Zusammenfassung(0, 1, 0, 4, "WARNING", "WARNING"));
        // Empties the parent device's detail list while its summary still reports one missing
        // update; this mismatch must produce a deviation hint.
        await Check("Abweichung Zusammenfassung vs. Detailliste -> Hinweis", () =>
        {
            var upds2 = StandardUpdates();
            upds2["e30c3c1a"] = [];
            return Action1Auswertung.Bauen(Roh(null, upds2), Familie(), Jetzt).Geraete
                .Single(x => x.Id == "e30c3c1a").Hinweise.Any(h => h.Art == "abweichung");
        });

        // Aktionen je Gerät bleiben blockiert
        await Check("Aktionen: Neustart, Patches installieren, Updates freigeben je Geraet 'blockiert' mit Grund", () =>
            u.Geraete.All(g => g.Aktionen.Select(a => a.Id).SequenceEqual(["neustart", "patches-installieren", "updates-freigeben"])
                && g.Aktionen.All(a => a.Status == "blockiert" && a.Grund.Length > 20 && a.Voraussetzung.Length > 10))
            && u.Geraete[0].Aktionen[0].Grund.Contains("run_automations")
            && u.Geraete[0].Aktionen[1].Grund.Contains("verifiziert")
            && u.Geraete[0].Aktionen[2].Grund.Contains("approve_updates"));

        // Sortierung: Familiengeraete zuerst
        await Check("Sortierung: Familiengeraete zuerst (Eltern, Kinder), dann Rest", () =>
            u.Geraete.Take(3).All(g => g.Zuordnung != null) && u.Geraete.Skip(3).All(g => g.Zuordnung == null)
            && u.Geraete[0].Zuordnung.Art == "eltern");

        // Darstellung: Geheim/Token nicht im JSON, Status-Feld, Stand
        await Check("Uebersicht: Status live, Stand und keine Geheimnisse/Token im JSON", () =>
            u.Status == "live" && u.LetzterErfolgUtc == Jetzt
            && !JsonSerializer.Serialize(u).Contains(Geheim)
            && !JsonSerializer.Serialize(u).Contains(TokenWert));

        // nicht eingerichtet / nicht erreichbar
        await Check("Nicht eingerichtet: eigener Status, keine Geraete", () =>
        {
            // No inventory and an error text in the sixth argument gives status nicht-eingerichtet
            // (not set up), an empty device list, and that text as the hint.
            var leer = new Action1Rohstand(null, new Dictionary<string, Action1Lesung<Action1MissingUpdates>>(),
                new Dictionary<string, Action1Lesung<IReadOnlyList<Action1Schwachstelle>>>(), null, null, "Kein Action1-Lesezugang", null);
            var e = Action1Auswertung.Bauen(leer, Familie(), Jetzt);
            return e.Status == "nicht-eingerichtet" && e.Geraete is [] && e.Hinweis.Contains("Lesezugang");
        });
        await Check("Nicht erreichbar ohne Daten: Status 'nicht-erreichbar', Hinweis 'Action1 nicht erreichbar seit ...'", () =>
        {
            // No inventory, a failure time 7 min before Jetzt, and an error text gives status
            // nicht-erreichbar (not reachable). The hint and the field carry the failure time, and
            // the hint includes the error text.
            var roh2 = new Action1Rohstand(null, new Dictionary<string, Action1Lesung<Action1MissingUpdates>>(),
                new Dictionary<string, Action1Lesung<IReadOnlyList<Action1Schwachstelle>>>(), Jetzt.AddMinutes(-7), "Zeitlimit", null, null);
            var e = Action1Auswertung.Bauen(roh2, Familie(), Jetzt);
            return e.Status == "nicht-erreichbar" && e.Hinweis.Contains("Action1 nicht erreichbar seit") && e.Hinweis.Contains("Zeitlimit")
                   && e.NichtErreichbarSeitUtc == Jetzt.AddMinutes(-7);
        });
    }

    // --------------------------------------------------------------- Kriterium

    private static async Task Kriterium()
    {
        // Live inventory of the standard devices, read at Jetzt; the rule tests reuse it as the
        // base observation.
        var inv = Roh().Inventar;

        // Copies the first inventory device (1b09343e) with a chosen last_seen and chosen
        // counters, so each rule can be tested on its own.
        Action1Inventar Geraet(string lastSeen, int krit = 0, int other = 0)
            => inv.Value[0] with { LastSeen = lastSeen, MissingUpdates = new Action1Zaehler(krit, other) };

        // harte Regeln 1-7, jede Grenze einzeln
        Pruefung Pruef(Action1Inventar? g, Action1Lesung<Action1MissingUpdates>? l,
            Action1Observation<IReadOnlyList<Action1Inventar>>? i = null, int n = 14, DateTimeOffset? seit = null)
            => Action1Auswertung.UpdatesKriterium(g, i ?? inv, l, seit, Jetzt, n);

        // Rule 1: without an assigned device the result is grey and optional (not mandatory), with
        // the same fixed title as every other check here.
        await Check("Regel 1: kein zugeordnetes Geraet -> GRAU", () =>
        {
            var p = Pruef(null, Lesung());
            return p != null && p.Ampel == Ampel.Grau && !p.Pflicht && p.Titel == "Updates (Action1)";
        });
        // Rule 2: the inventory is marked stale with a last success 20 min ago, and a failure 15
        // min ago is passed as seit. The device data itself is fresh, so only the staleness can
        // cause grey.
        await Check("Regel 2: Daten veraltet (spaetere Abfrage fehlgeschlagen) -> GRAU mit 'nicht erreichbar seit'", () =>
        {
            var p = Pruef(Geraet("2026-11-06_13-48-56"), Lesung(),
                inv with { Freshness = Action1Freshness.Stale, LastSuccessUtc = Jetzt.AddMinutes(-20) },
                seit: Jetzt.AddMinutes(-15));
            return p != null && p.Ampel == Ampel.Grau && p.Text.Contains("nicht erreichbar seit");
        });
        // Boundary of the 60-minute limit: a last success 61 min before Jetzt gives grey, 59 min
        // gives green with everything else fresh and empty.
        await Check("Regel 2: letzte erfolgreiche Abfrage aelter als 60 min -> GRAU", () =>
            Pruef(Geraet("2026-11-06_13-48-56"), Lesung(), inv with { LastSuccessUtc = Jetzt.AddMinutes(-61) }).Ampel == Ampel.Grau
            && Pruef(Geraet("2026-11-06_13-48-56"), Lesung(), inv with { LastSuccessUtc = Jetzt.AddMinutes(-59) }).Ampel == Ampel.Gruen);
        // Rule 2 also applies to the list: an empty missing-updates list marked stale, 30 min old,
        // gives grey even though it reports nothing missing.
        await Check("Regel 2: veraltete Update-Liste -> GRAU", () =>
            Pruef(Geraet("2026-11-06_13-48-56"), new Action1Lesung<Action1MissingUpdates>(new Action1Observation<Action1MissingUpdates>(
                new Action1MissingUpdates("org-1", "x", Array.Empty<Action1MissingUpdate>()), Jetzt.AddMinutes(-30), Action1Freshness.Stale), null)).Ampel == Ampel.Grau);
        // last_seen 2026-11-05_13-59-59 is 24 h and 1 s before Jetzt, so the device counts as
        // silent. The text must still give the last known counts (1 critical).
        await Check("Regel 3: Geraet > 24 h nicht gemeldet -> GRAU, nennt zuletzt bekannte Zahl", () =>
        {
            var p = Pruef(Geraet("2026-11-05_13-59-59", 1, 2), Lesung(KritischesUpdate("2026-09-01")));
            return p != null && p.Ampel == Ampel.Grau && p.Text.Contains("24") && p.Text.Contains("1 kritisch");
        });
        // Exactly 24 h (2026-11-05_14-00-00) is still fresh and gives green; an unreadable
        // last_seen counts as silent and gives grey.
        await Check("Regel 3: genau 24 h ist noch frisch, last_seen unlesbar -> GRAU", () =>
            Pruef(Geraet("2026-11-05_14-00-00"), Lesung()).Ampel == Ampel.Gruen
            && Pruef(Geraet("06.11.2026"), Lesung()).Ampel == Ampel.Grau);
        await Check("Regel 4: Liste fehlender Updates nicht lesbar -> GRAU", () =>
        {
            // A reading with no observation, only the error "HTTP 503", gives grey and shows the
            // error; a null reading gives grey as well.
            var p = Pruef(Geraet("2026-11-06_13-48-56"), new Action1Lesung<Action1MissingUpdates>(null, "HTTP 503"));
            return p != null && p.Ampel == Ampel.Grau && p.Text.Contains("HTTP 503")
                   && Pruef(Geraet("2026-11-06_13-48-56"), null).Ampel == Ampel.Grau;
        });
        // Release 2026-10-22 is 15 days before Jetzt, more than N = 14, so one critical missing
        // update gives red.
        await Check("Regel 5: kritisches Update aelter als 14 Tage -> ROT", () =>
        {
            var p = Pruef(Geraet("2026-11-06_13-48-56", 1, 0), Lesung(KritischesUpdate("2026-10-22")));
            return p != null && p.Ampel == Ampel.Rot && p.Text.Contains("kritisch");
        });
        // Release 2026-10-23 is exactly 14 days old; red needs more than N days, so this stays
        // yellow.
        await Check("Regel 5/6 Grenze: kritisch genau 14 Tage -> GELB (erst > N rot)", () =>
            Pruef(Geraet("2026-11-06_13-48-56", 1, 0), Lesung(KritischesUpdate("2026-10-23"))).Ampel == Ampel.Gelb);
        // A critical update without a readable release date cannot be aged, so it gives yellow,
        // not red, both for null and for non-date text.
        await Check("Regel 6: kritisch ohne lesbares Datum -> GELB", () =>
            Pruef(Geraet("2026-11-06_13-48-56", 1, 0), Lesung(KritischesUpdate(null))).Ampel == Ampel.Gelb
            && Pruef(Geraet("2026-11-06_13-48-56", 1, 0), Lesung(KritischesUpdate("bald"))).Ampel == Ampel.Gelb);
        // One missing Unspecified update gives yellow, and the text gives the missing count.
        await Check("Regel 6: fehlendes Update mit Schweregrad Unspecified -> GELB", () =>
        {
            var p = Pruef(Geraet("2026-11-06_13-48-56", 0, 1), Lesung(NichtKritischesUpdate()));
            return p != null && p.Ampel == Ampel.Gelb && p.Text.Contains("1 fehlend");
        });
        // Summary says 2 other updates are missing but the detail list is empty. The mismatch
        // gives yellow, not green.
        await Check("Regel 6: Zusammenfassung meldet fehlende Updates, Detailliste leer -> GELB (Abweichung)", () =>
            Pruef(Geraet("2026-11-06_13-48-56", 0, 2), Lesung()).Ampel == Ampel.Gelb);
        // Fresh data, zero counters and an empty list: the only path to green.
        await Check("Regel 7: frische Daten, 0 fehlende Updates -> GRUEN", () =>
            Pruef(Geraet("2026-11-06_13-48-56"), Lesung()).Ampel == Ampel.Gruen);
        // N konfigurierbar
        await Check("N konfigurierbar: N=30 -> kritisch 15 Tage alt nur GELB", () =>
            Pruef(Geraet("2026-11-06_13-48-56", 1, 0), Lesung(KritischesUpdate("2026-10-22")), n: 30).Ampel == Ampel.Gelb);

        // Gesamt-Kopplung: das optionale Updates-Kriterium fließt in die Gesamtampel ein
        await Check("AmpelRegel: optionales Updates-Kriterium GELB macht Gesamt GELB", () =>
            AmpelRegel.Gesamt([Pflichtpruefung(Ampel.Gruen), new Pruefung("Updates (Action1)", Ampel.Gelb, "", false, null)]) == Ampel.Gelb);
        // A red optional check gives red overall.
        await Check("AmpelRegel: ROT macht Gesamt ROT", () =>
            AmpelRegel.Gesamt([Pflichtpruefung(Ampel.Gruen), new Pruefung("Updates (Action1)", Ampel.Rot, "", false, null)]) == Ampel.Rot);
        // An optional green cannot lift a grey mandatory check, and an optional grey does not make
        // the overall result grey.
        await Check("AmpelRegel: GRUEN allein macht nie gruen, GRAU erzwingt nie grau", () =>
            AmpelRegel.Gesamt([Pflichtpruefung(Ampel.Grau), new Pruefung("Updates (Action1)", Ampel.Gruen, "", false, null)]) == Ampel.Grau
            && AmpelRegel.Gesamt([Pflichtpruefung(Ampel.Gruen), new Pruefung("Updates (Action1)", Ampel.Grau, "", false, null)]) == Ampel.Gruen);

        // Spiegel des Live-Stands: erstes Kind gelb, zweites Kind grün, Eltern gelb, Altlasten grau
        var u = Action1Auswertung.Bauen(Roh(), Familie(), Jetzt);
        // With the standard data: the first child has 1 missing update (yellow), the second child
        // none (green), the parent device 1 (yellow). The duplicate is unassigned, so rule 1 makes
        // it grey.
        await Check("Live-Spiegel: Jonas GELB (1 Update), Lena GRUEN, Lorrevio GELB, Altlasten GRAU", () =>
            u.Geraete.Single(g => g.Id == "1b09343e").UpdatesAmpel.Ampel == "gelb"
            && u.Geraete.Single(g => g.Id == "c05190c2").UpdatesAmpel.Ampel == "gruen"
            && u.Geraete.Single(g => g.Id == "e30c3c1a").UpdatesAmpel.Ampel == "gelb"
            && u.Geraete.Single(g => g.Id == "7f362610").UpdatesAmpel.Ampel == "grau");
    }

    // --------------------------------------------------------------- Dienst

    private static async Task Dienst()
    {
        // Service phase: each scenario has its own clock and mock, so request counts start from
        // zero.
        var u = new Uhr(Jetzt);
        var m = new MockAction1();
        var dienst = Dienst(m, u);
        // A full read costs 13 requests: token, organization, inventory, 5 update lists and 5
        // vulnerability lists. The diagnostics report the throttle limit of 20 and those 13 sends.
        var erster = await dienst.Lesen();
        await Check("Dienst: voller Abruf (Token, Org, Inventar, 5x Updates, 5x Schwachstellen) <= 20 Anfragen", () =>
            erster.Status == "live" && erster.Geraete.Count == 5 && m.Anfragen.Count == 13
            && erster.Diagnose is { MaxProMinute: 20, AnfragenLetzteMinute: 13 });
        // 30 s later the cached snapshot is still within its 60-second inventory lifetime.
        u.Vor(TimeSpan.FromSeconds(30));
        var zweiter = await dienst.Lesen();
        await Check("Dienst: zweiter Abruf binnen 60 s kommt aus dem Cache (0 Anfragen)", () =>
            zweiter.Status == "cache" && m.Anfragen.Count == 13);
        // Now 61 s after the first read the inventory has expired, but token, organization and the
        // 10-minute lists have not, so exactly one request is added (13 -> 14).
        u.Vor(TimeSpan.FromSeconds(31)); // 61 s nach letztem Abfrageversuch
        await dienst.Lesen();
        await Check("Dienst: nach 60 s nur das Inventar neu (Updates/Schwachstellen 10 min)", () =>
            m.Anfragen.Count == 14);

        // Listenabruf fehlgeschlagen (503) direkt nach erfolgreichen Anfragen
        m.Sonder = _ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        u.Vor(TimeSpan.FromSeconds(61));
        var dritter = await dienst.Lesen();
        // After the failure the previous devices stay visible with status veraltet (outdated), the
        // failure time is this read's clock value, and every traffic light becomes grey because
        // the data is stale.
        await Check("Dienst: Ausfall nach Erfolg -> 'veraltet', Hinweis 'nicht erreichbar seit', Geraete bleiben, Ampel GRAU", () =>
            dritter.Status == "veraltet" && dritter.Hinweis.Contains("Action1 nicht erreichbar seit")
            && dritter.NichtErreichbarSeitUtc == u.GetUtcNow() && dritter.Geraete.Count == 5
            && dritter.Geraete.All(g => g.UpdatesAmpel.Ampel == "grau"));
        // Failure start to compare against after a later failed read.
        var seit = u.GetUtcNow();
        // A second failed read 2 min later must keep the first failure time, not move it forward.
        u.Vor(TimeSpan.FromMinutes(2));
        var nochAusgefallen = await dienst.Lesen();
        await Check("Dienst: 'nicht erreichbar seit' bleibt der erste Fehlzeitpunkt", () =>
            nochAusgefallen.NichtErreichbarSeitUtc == seit);
        // Clearing Sonder restores normal answers; 11 more minutes also expire the 10-minute list
        // cache, so the read fetches everything again.
        m.Sonder = null;
        u.Vor(TimeSpan.FromMinutes(11));
        var vierter = await dienst.Lesen();
        // A successful read clears both the failure time and the hint.
        await Check("Dienst: wieder erreichbar -> live, Zeitpunkt geloescht", () =>
            vierter.Status == "live" && vierter.NichtErreichbarSeitUtc == null && vierter.Hinweis == null);

        // Zeitlimit: keine unbegrenzten Abrufe
        var uz = new Uhr(Jetzt);
        // Every response waits 5 s while the time limit is 300 ms, so the very first request runs
        // out of time. Task.Delay waits in real time, because only GetUtcNow is replaced by Uhr.
        var mz = new MockAction1 { Verzoegerung = TimeSpan.FromSeconds(5) };
        var dz = Dienst(mz, uz, zeitlimit: TimeSpan.FromMilliseconds(300));
        // No earlier data exists, so the result is not-reachable with no devices and the time
        // limit named in the hint.
        var a = await dz.Lesen();
        await Check("Zeitlimit: Status 'nicht-erreichbar', grau, Hinweis 'Action1 nicht erreichbar seit ... (Zeitlimit)'", () =>
            a.Status == "nicht-erreichbar" && a.Hinweis.Contains("Action1 nicht erreichbar seit")
            && a.Hinweis.Contains("Zeitlimit") && a.Geraete is []);

        // 429 mit retry_after: Hinweis nennt die Wartezeit, kein automatischer Neuversuch
        var u2 = new Uhr(Jetzt);
        // Only the inventory path answers 429 with retry_after 90; token and organization succeed
        // before it.
        var m429 = new MockAction1
        {
            Sonder = r => r.RequestUri!.AbsolutePath == "/api/3.0/endpoints/managed/org-1"
                ? Json("""{"details":{"retry_after":90}}""", HttpStatusCode.TooManyRequests)
                : null,
        };
        var d429 = Dienst(m429, u2);
        // The first read records the 429 in the throttle at Jetzt.
        var b = await d429.Lesen();
        // Request count after the first read; the second read must add nothing, because the clock
        // has not moved and the 90 s wait is still running.
        var mSoll = m429.Anfragen.Count;
        await d429.Lesen(); // 429 hält bis 90 s
        // The hint must name 429 and 90 s, and the diagnostics must show the 429 time and the wait
        // in seconds.
        await Check("429: Hinweis nennt Bremse und Wartezeit, kein automatischer Neuversuch", () =>
            b.Status == "nicht-erreichbar" && b.Hinweis.Contains("429") && b.Hinweis.Contains("90 s")
            && m429.Anfragen.Count == mSoll && b.Diagnose.Letzte429Utc == Jetzt
            && b.Diagnose.RetryAfterSekunden == 90);

        // Drosselbudget erschöpft während des Dienstzugriffs -> Listen 'nicht-geladen', kein Überschreiten
        var u3 = new Uhr(Jetzt);
        var md = new MockAction1();
        // A budget of 6 per minute: token, organization and inventory use 3, so only 3 of the 10
        // list requests can go out in this read.
        var dd = Dienst(md, u3, d: new Action1Drossel(6, u3));
        var c = await dd.Lesen();
        await Check("Drossel im Dienst: Budget erschoepft -> restliche Listen 'nicht-geladen' mit Hinweis, Ampel grau, max. Budget gesendet", () =>
        {
            // Exactly the budget is sent, never more.
            if (md.Anfragen.Count != 6) return false;
            // Adds up readable update and vulnerability lists across devices; it must equal the 3
            // remaining slots.
            var geladen = c.Geraete.Count(g => g.Updates.Stand == "ok") + c.Geraete.Count(g => g.Schwachstellen?.Stand == "ok");
            // Lists that did not fit are marked nicht-geladen (not loaded) with a hint that names
            // the throttle, and devices without a readable update list get grey.
            return geladen == 3
                && c.Geraete.Any(g => g.Updates.Stand == "nicht-geladen" && g.Updates.Hinweis.Contains("Drossel"))
                && c.Geraete.Where(g => g.Updates.Stand != "ok").All(g => g.UpdatesAmpel.Ampel == "grau");
        });

        // nicht eingerichtet: kein Lesezugang, Kriterium grau
        var dn = new Action1Dienst(null, Familie(), new Uhr(Jetzt), mangel: "Kein Action1-Lesezugang im Windows-Tresor.");
        await Check("Nicht eingerichtet: Status und Kriterium grau, kein Angebunden", async () =>
        {
            var e = await dn.Lesen();
            // Angebunden is false without a cache, and the update check for a child is grey.
            return e.Status == "nicht-eingerichtet" && !dn.Angebunden
                   && dn.UpdatesPruefung(Familie().Kinder[0]).Ampel == Ampel.Grau;
        });

        // Dienstkriterium: erst grau, nach der Aktualisierung aus Action1
        var u4 = new Uhr(Jetzt);
        var m4 = new MockAction1();
        // A fresh service with no snapshot yet, to observe the first check starting a background
        // refresh.
        var dienst4 = Dienst(m4, u4);
        // No data yet: the result is grey with a text saying data is being read, and the call
        // starts Aktualisierung.
        var vorher = dienst4.UpdatesPruefung(Familie().Kinder[0]);
        // Waiting for the started refresh, so the next call sees the loaded snapshot.
        if (dienst4.Aktualisierung is { } t4) await t4;
        var nachher = dienst4.UpdatesPruefung(Familie().Kinder[0]);
        // After the refresh the first child's device is yellow (1 missing update), with the fixed
        // title, and the check stays optional.
        await Check("UpdatesPruefung: zuerst GRAU (wird gelesen), danach Jonas GELB aus Action1, nicht Pflicht", () =>
            vorher.Ampel == Ampel.Grau && vorher.Text.Contains("gelesen")
            && nachher != null && nachher.Ampel == Ampel.Gelb && !nachher.Pflicht && nachher.Titel == "Updates (Action1)");

        // parallele Aufrufe starten genau einen Abruf
        var einzelM = new MockAction1();
        // Reference run: one call starts one refresh, and its request count is the target for the
        // parallel and race tests.
        var einzel = Dienst(einzelM, new Uhr(Jetzt));
        _ = einzel.UpdatesPruefung(Familie().Kinder[0]);
        if (einzel.Aktualisierung is { } tEinzel) await tEinzel;
        var parM = new MockAction1();
        var par = Dienst(parM, new Uhr(Jetzt));
        // All eight tasks block on the event, and Set releases them together, so the calls enter
        // UpdatesPruefung at nearly the same time.
        using (var los = new ManualResetEventSlim())
        {
            var aufrufe = Enumerable.Range(0, 8)
                .Select(i => Task.Run(() =>
                {
                    los.Wait();
                    // Alternates between the two children; whichever child is asked, only one
                    // refresh may start.
                    return par.UpdatesPruefung(Familie().Kinder[i % 2]);
                }))
                .ToArray();
            los.Set();
            await Task.WhenAll(aufrufe);
        }
        // Waits for the refresh, then waits a little longer, so a second refresh started late
        // would have time to send its requests and change the count.
        if (par.Aktualisierung is { } tPar) await tPar;
        await Task.Delay(200);
        // Pass only if eight concurrent calls caused exactly as many requests as the single
        // reference call.
        await Check("UpdatesPruefung parallel (8 gleichzeitige Aufrufe): genau so viele Action1-Anfragen wie EIN Abruf", () =>
            einzelM.Anfragen.Count > 0 && parM.Anfragen.Count == einzelM.Anfragen.Count);

        // erzwungenes Rennen: zweiter Aufruf, während der erste seinen Hintergrundstart ausführt
        var starts = 0;
        using var zweiterStart = new ManualResetEventSlim();
        var rennM = new MockAction1();
        var ur = new Uhr(Jetzt);
        // The last constructor argument replaces how background work is started. The first start
        // blocks for up to 2 s, waiting for a second start to signal. If a second start happens,
        // the count reaches 2 and the check fails; with one start, the first waits out the 2 s and
        // then runs.
        var renn = new Action1Dienst(new Action1ReadCache(Api(rennM, ur, new Action1Drossel(20, ur)), ur), Familie(), ur, null,
            new Action1Drossel(20, ur), null, arbeit =>
            {
                if (Interlocked.Increment(ref starts) == 1) zweiterStart.Wait(TimeSpan.FromSeconds(2));
                else zweiterStart.Set();
                return Task.Run(arbeit);
            });
        // The first call runs on the pool; the loop below polls until its start delegate has
        // begun, so the second call is made while the first is still inside the start.
        var ersterAufruf = Task.Run(() => renn.UpdatesPruefung(Familie().Kinder[0]));
        while (Volatile.Read(ref starts) == 0) await Task.Delay(5);
        // Called inside the blocked window; the service must see the refresh already underway and
        // not start another.
        var zweiterAufruf = Task.Run(() => renn.UpdatesPruefung(Familie().Kinder[1]));
        await Task.WhenAll(ersterAufruf, zweiterAufruf);
        if (renn.Aktualisierung is { } tRenn) await tRenn;
        // Passes only if there was one start and the request count equals the single reference
        // run.
        await Check($"UpdatesPruefung: zweiter Aufruf waehrend der erste zwischen Pruefung und Zuweisung steht -> genau EIN Hintergrundstart (erzwungenes Rennen, Starts={Volatile.Read(ref starts)})", () =>
            Volatile.Read(ref starts) == 1 && rennM.Anfragen.Count == einzelM.Anfragen.Count);
        // Uses the snapshot from dienst4: the second child's device has no missing updates, giving
        // green. A child with no serial configured has no device and gets grey.
        await Check("UpdatesPruefung: Lena GRUEN; unbekanntes Kind GRAU", () =>
            dienst4.UpdatesPruefung(Familie().Kinder[1]).Ampel == Ampel.Gruen
            && dienst4.UpdatesPruefung(new KindKonfig { Name = "Gast" }).Ampel == Ampel.Grau);

        // Telegram-Quelle liest nur den Dienststand, nie selbst
        var u5 = new Uhr(Jetzt);
        // The critical mock gives device 1b09343e one critical update. In addition, the second
        // child's list answers 503, so that child has no readable list.
        var mq = KritischMock();
        mq.Sonder = r => r.RequestUri!.AbsolutePath.Contains("/c05190c2/missing-updates", StringComparison.Ordinal)
            ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null;
        var dq = Dienst(mq, u5);
        // The notification source is built on the service and must only read what the service
        // already holds.
        var quelle = new Action1KritischQuelle(dq);
        // Before any service read there is no snapshot: the result is empty and no request is
        // sent.
        var q0 = await quelle.Lesen();
        await Check("Telegram-Quelle Action1: ohne letzten Stand leer (weder Ereignis noch Erholung), kein eigener Abruf", () =>
            q0.Count == 0 && mq.Anfragen.Count == 0);
        // letzten Stand über ein normales Lesen sammeln
        await dq.Lesen();
        // Request count after loading; reading the source must not change it.
        var nMelden = mq.Anfragen.Count;
        var q1 = await quelle.Lesen();
        // Only family devices with a readable list appear: the first child's device with 1
        // critical and the parent device with 0. The second child (list 503) and the unassigned
        // devices are left out.
        await Check("Telegram-Quelle Action1: nur Familiengeraete mit lesbarer Liste; JONAS-PC 1 kritisch, LORREVIO-PC 0, Lena (Liste 503) und Altlasten fehlen", () =>
            q1.Count == 2 && q1.Single(x => x.Geraet == "JONAS-PC von Jonas").Anzahl == 1
            && q1.Single(x => x.Geraet == "LORREVIO-PC von Lorrevio").Anzahl == 0
            && mq.Anfragen.Count == nMelden); // reine Spiegelabfrage: 0 Anfragen nach dem Lesen
        // Moves the clock past 60 minutes without a new read, so the stored snapshot is too old to
        // report.
        u5.Vor(TimeSpan.FromMinutes(61));
        await Check("Telegram-Quelle Action1: letzter Stand aelter als 60 min -> leer", async () =>
        {
            var q2 = await quelle.Lesen();
            return q2.Count == 0 && mq.Anfragen.Count == nMelden;
        });
        // nicht eingerichtet
        var dqn = new Action1Dienst(null, Familie(), new Uhr(Jetzt), mangel: "nicht eingerichtet");
        // A service without a cache gives the source nothing to report.
        await Check("Telegram-Quelle Action1: nicht eingerichtet -> leer", async () =>
            (await new Action1KritischQuelle(dqn).Lesen()).Count == 0);

        // StatusDienst (Web): Kriterium optional, Bewertung übernommen
        var k = Familie();
        // Builds the web status with mocked AdGuard and DNS lookups and hooks dienst4's update
        // check in as a delegate, so the child's results include it.
        var status = await new StatusDienst(k, new AdGuardMock(k.AdGuard.KinderServerId),
            (_, n, _) => Task.FromResult(Selbsttest.MockDoh(k, n)), true,
            updates: dienst4.UpdatesPruefung).Ermitteln();
        // The first child's status must list the Updates check as optional and yellow, taken over
        // unchanged from the service.
        await Check("StatusDienst: Kriterium 'Updates (Action1)' erscheint beim Kind (optional)", () =>
            status.Kinder.First(x => x.Name == "Jonas").Pruefungen.Any(p => p.Titel == "Updates (Action1)" && !p.Pflicht && p.Ampel == Ampel.Gelb));
    }

    // --------------------------------------------------------------- HTTP über echtem Host

    private static async Task Http()
    {
        // Route/Begrenzung über Routentabelle
        await Check("Routentabelle: /action1, /action1.js, /api/action1/geraete = Admin, keine schreibende Action1-Route", () =>
            CockpitRouten.Tabelle["GET /action1"] == RoutenRolle.Admin
            && CockpitRouten.Tabelle["GET /action1.js"] == RoutenRolle.Admin
            && CockpitRouten.Tabelle["GET /api/action1/geraete"] == RoutenRolle.Admin
            && !CockpitRouten.Tabelle.Keys.Any(x => !x.StartsWith("GET ") && x.Contains("action1", StringComparison.OrdinalIgnoreCase)));

        // Teilseite: nur textContent, kein innerHTML/outerHTML/insertAdjacentHTML/document.write/eval, kein Inline-Skript
        var js = Action1Http.Ressource("action1.js");
        // Reads the embedded page and script; the checks search their source text, not the
        // behaviour in a browser.
        var html = Action1Http.Ressource("action1.html");
        // The script must use textContent and must not contain any of the listed HTML or eval
        // sinks, a fetch method option, or POST.
        await Check("Teilseite: kein innerHTML/outerHTML/insertAdjacentHTML/document.write/eval, nur textContent", () =>
            !new[] { "innerHTML", "outerHTML", "insertAdjacentHTML", "document.write", "eval(", "new Function" }.Any(js.Contains)
            && js.Contains("textContent") && !js.Contains("method:") && !js.Contains("POST"));
        // Exactly two script tags, both external, and no inline handler or restart button in the
        // markup.
        await Check("Teilseite: kein Inline-Skript, nur /sitzung.js und /action1.js", () =>
            Regex.Matches(html, "<script").Count == 2
            && html.Contains("<script src=\"/sitzung.js\"></script>")
            && html.Contains("<script src=\"/action1.js\"></script>")
            && !html.Contains("onclick") && !html.Contains("<button type=\"button\" id=\"neustart\""));

        // API über echten Host: 401 ohne Anmeldung, 200 mit Admin
        var wurzel = CockpitAuthTests.NeuerOrdner("a1http");
        // This phase uses real time, because the host handles login sessions itself.
        var u = new Uhr(DateTimeOffset.UtcNow);
        var m = new MockAction1();
        // verbundene Geräte gelten als kürzlich gemeldet
        foreach (var ep in m.Endpunkte.OfType<JsonObject>().Where(e => (string?)e["status"] == "Connected"))
            ep["last_seen"] = DateTimeOffset.UtcNow.AddMinutes(-5).ToString("yyyy-MM-dd_HH-mm-ss");
        var ag = new Action1Dienst(new Action1ReadCache(Api(m, u, new Action1Drossel(20, u)), u), Familie(), u, null,
            new Action1Drossel(20, u), null, null);
        // The low iteration count keeps password hashing quick during the test.
        var auth = new CockpitAuth(Path.Combine(wurzel, "konten"), TimeProvider.System, iterationen: 1000);
        // Port 0 lets the host pick a free port; the service is passed in so the host serves data
        // from the mock.
        var cockpit = new CockpitStart(0, true, CockpitAuthTests.TestKonfig(), auth, Path.Combine(wurzel, "daten"),
            null, null, ag, null);
        await using var app = CockpitHost.Erstellen(cockpit);
        await app.StartAsync();
        // Picks the loopback HTTP address the host actually bound.
        var basis = app.Urls.First(x => x.StartsWith("http://127.0.0.1:"));
        using var anon = new CockpitAuthTests.Klient(basis);

        // Anonymous access: the API answers 401 and the page redirects with 302 to /login.
        await Check("HTTP: ohne Anmeldung API 401, Seite -> /login", async () =>
        {
            var (s1, _, _) = await anon.Send("GET", "/api/action1/geraete");
            if (s1 != 401) return false;
            var (s2, _, seite) = await anon.Send("GET", "/action1");
            return s2 == 302 && seite.Headers.Location?.ToString() == "/login";
        });

        // Sets up the first account with the one-time setup code the auth component wrote to disk,
        // then logs in as that admin.
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Heinz", "Super-Test-Passwort-1");
        using var admin = new CockpitAuthTests.Klient(basis);
        await admin.Anmelden("Heinz", "Super-Test-Passwort-1");
        var (s, txt, api) = await admin.Send("GET", "/api/action1/geraete");
        var json = JsonNode.Parse(txt)!;
        // Logged in: 200 with camelCase properties, five devices each online or offline, every
        // action blocked, and a no-store caching header.
        await Check("HTTP: angemeldet 200, camelCase, 5 Geraete, Status online/offline, Aktionen blockiert", () =>
            s == 200 && (string?)json["status"] == "live" && json["geraete"]!.AsArray().Count == 5
            && json["geraete"]!.AsArray().All(x => (string?)x!["status"] is "online" or "offline")
            && json["geraete"]!.AsArray().All(x => x!["aktionen"]!.AsArray().All(a => (string?)a!["status"] == "blockiert"))
            && api.Headers.CacheControl?.NoStore == true);
        // The raw response text must contain neither the secret, the token, the sample MAC nor the
        // sample IP address.
        await Check("HTTP: Antwort ohne Geheimnis, Token, MAC, IP", () =>
            !txt.Contains(Geheim) && !txt.Contains(TokenWert)
            && !txt.Contains("AA-BB-CC") && !txt.Contains("192.0.2.55"));
        var (sSeite, _, seite2) = await admin.Send("GET", "/action1");
        // The page must have a CSP that allows scripts only from the own origin, without
        // unsafe-inline for scripts.
        await Check("HTTP: Teilseite mit CSP script-src 'self' (ohne unsafe-inline fuer Skripte)", () =>
        {
            if (sSeite != 200 || !seite2.Headers.TryGetValues("Content-Security-Policy", out var kopfe)) return false;
            return kopfe.Single().Contains("script-src 'self'") && !kopfe.Single().Contains("script-src 'self' 'unsafe-inline'");
        });
        // kein Schreibweg: POST auf Action1-Pfade wird abgewiesen
        await Check("HTTP: kein Schreibweg - POST auf Action1-Pfade wird abgewiesen, Mock sah nur GET/Token", async () =>
        {
            // Tries POST on the data route and on two action-looking paths; any 2xx answer fails
            // the check.
            foreach (var p in new[] { "/api/action1/geraete", "/api/action1/neustart/1b09343e", "/api/action1/aktion/1b09343e/neustart" })
            {
                var (st, _, _) = await admin.Send("POST", p);
                if (st is >= 200 and < 300) return false;
            }
            // The mock must still have seen only GET requests and the token request.
            return m.Anfragen.All(a => a.Methode == "GET" || a.Pfad == "/api/3.0/oauth2/token");
        });
        // The host is stopped before the folder is deleted, so its files are no longer in use;
        // delete errors are ignored because leftover files do not affect the result.
        await app.StopAsync();
        try { Directory.Delete(wurzel, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // --------------------------------------------------------------- Hilfsbau / Uhr

    internal sealed class Uhr : TimeProvider
    {
        /// <summary>
        /// Current instant, changed only by Vor; nothing advances it on its own.
        /// </summary>
        private DateTimeOffset now;
        public Uhr(DateTimeOffset start) => now = start;
        /// <summary>
        /// Only GetUtcNow is replaced; every component that reads the time through this provider
        /// sees the manual value.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => now;
        /// <summary>
        /// Moves the clock forward; example: Vor(61 s) at 14:00:00 gives 14:01:01.
        /// </summary>
        public void Vor(TimeSpan t) => now += t;
    }

    /// <summary>
    /// Wraps the given updates in a live reading at Jetzt with no error. Called with no arguments
    /// it gives an empty but readable list, the input for the green case.
    /// </summary>
    internal static Action1Lesung<Action1MissingUpdates> Lesung(params Action1MissingUpdate[] items)
        => new(new Action1Observation<Action1MissingUpdates>(new Action1MissingUpdates("org-1", "x", items), Jetzt, Action1Freshness.Live), null);

    /// <summary>
    /// A missing update with severity Critical and the given release date; null or non-date text
    /// tests the "no readable date" branch.
    /// </summary>
    internal static Action1MissingUpdate KritischesUpdate(string? release)
        => new("k", "Sicherheitsupdate", "KB1", "Microsoft", null, "Critical", release, null, null, null);

    /// <summary>
    /// A non-critical update with severity Unspecified, released 2026-10-01.
    /// </summary>
    internal static Action1MissingUpdate NichtKritischesUpdate()
        => new("u", "Edge", null, "Microsoft", null, "Unspecified", "2026-10-01", null, null, null);

    /// <summary>
    /// A mandatory check with the given light, used to test how the optional Updates check combines
    /// with it in AmpelRegel.Gesamt.
    /// </summary>
    internal static Pruefung Pflichtpruefung(Ampel a)
        => new("x", a, "x", true, null);
}
