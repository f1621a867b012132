/*
 * Self-test for the AdGuard administration layer: Ausfuehren runs each section in a fixed order
 * through Teil, and every Check adds to the shared static counters count and failed, which are
 * reset at the start of each run. Most sections build an Umgebung, which wires AdGuardVerwaltung
 * to an in-process Fake HTTP handler, a test clock starting at Start and a private GUID subfolder
 * under one temporary root. Tests then drive the list, child-protection, evaluation and
 * reconciliation services, or the mapped HTTP routes, and inspect the Fake's recorded requests,
 * PUT count, last payload and live settings. The fake's Modus string injects one failure at a
 * time, such as throttling, a timeout, rejected or unapplied writes, or endless and cyclic log
 * pages. The run returns 1 if any check failed and 0 otherwise, and the root folder is deleted at
 * the end.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>
/// Selbsttest der AdGuard-Verwaltung: KB-Listen/Schalter/Kinderschutz-Läufe, Auswertung, Abgleich,
/// Eingaben, Rollen und Routen. Der Anbieter wird über eine gefälschte Antwort-Schicht und eine
/// Testuhr nachgestellt.
/// </summary>
public static class AdGuardVerwaltungTests
{
    /// <summary>
    /// Id of the child DNS server; the Fake serves the settings endpoint only under this id, and
    /// every PUT a test expects must target it.
    /// </summary>
    private const string KinderServer = "22556fdc";
    /// <summary>
    /// Id of the parents' server; the Fake answers any request whose path or query contains it with
    /// 403, and the HTTP section asserts that no request ever contained it.
    /// </summary>
    private const string Spanien = "dc163d4f";
    /// <summary>
    /// Device id of the first configured child; the Fake's query_log returns this child's entries
    /// only when the query contains devices= with this id, and otherwise answers for the second
    /// child.
    /// </summary>
    private const string Lena = "ebb61ca9";
    private const string Paul = "5b822dba";
    /// <summary>
    /// Passwords used only to set up the super user and the admin account in the HTTP and test-mode
    /// sections, and to log in with them.
    /// </summary>
    private const string PwSuper = "Super-Test-Passwort-1";
    private const string PwAdmin = "Admin-Test-Passwort-2";

    /// <summary>
    /// Running totals for the whole run; Check is the only writer, and Ausfuehren resets both and
    /// derives the summary and exit code from them.
    /// </summary>
    private static int count;
    private static int failed;

    /// <summary>
    /// Fixed start instant for every test clock, so expiry times can be compared exactly, for
    /// example Start + 60 min for a one-hour grant made before the clock moves.
    /// </summary>
    private static readonly DateTimeOffset Start = DateTimeOffset.Parse("2026-11-06T12:00:00Z");

    /// <summary>
    /// Records one result: counts it, counts it as failed when ok is false, and prints OK or FEHL
    /// before the name.
    /// </summary>
    private static void Check(string name, bool ok)
    {
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Runs the predicate and treats any exception other than OutOfMemoryException as a failed
    /// check, after printing the exception type and message indented under the result.
    /// </summary>
    private static void Check(string name, Func<bool> f)
    {
        bool ok;
        try { ok = f(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.WriteLine("     " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }
        Check(name, ok);
    }

    /// <summary>
    /// Guards a whole section: an exception that escapes it is turned into one failed check named
    /// after the section plus the exception, so the following sections still run.
    /// </summary>
    private static async Task Teil(string name, Func<Task> f)
    {
        try { await f(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { Check(name + ": " + ex.GetType().Name + " " + ex.Message, false); }
    }

    /// <summary>
    /// Entry point of the self-test; returns 1 when at least one check failed, otherwise 0, for use
    /// as a process exit code.
    /// </summary>
    public static async Task<int> Ausfuehren()
    {
        // Resets the shared counters so that a second run in the same process does not add to the
        // totals of the first.
        count = failed = 0;
        // Common temporary root; each Umgebung and each auth store creates its own subfolder below
        // it, and the finally block deletes the whole tree.
        var wurzel = CockpitAuthTests.NeuerOrdner("adguard-w2");
        try
        {
            await Teil("Fehlerformen", Fehlerformen);
            // Eingaben is synchronous, so it is wrapped in an async lambda to fit Teil's
            // Func<Task> signature.
            await Teil("Eingaben", async () => { Eingaben(); await Task.CompletedTask; });
            await Teil("Listen", () => Listen(wurzel));
            await Teil("Pro Kind", () => ProKind(wurzel));
            await Teil("Ablauf", () => Ablauf(wurzel));
            await Teil("Ablauf soll.json gesperrt", () => AblaufSollGesperrt(wurzel));
            await Teil("Ablauf mit beschaedigtem Marker", () => AblaufBeschaedigt(wurzel));
            await Teil("Parallel", () => ParallelAblaufUndSchalter(wurzel));
            await Teil("Kinderschutz", () => Kinderschutz(wurzel));
            await Teil("Auswertung", () => Auswertung(wurzel));
            await Teil("Abgleich", () => Abgleich(wurzel));
            await Teil("HTTP", () => Http(wurzel));
            await Teil("Testmodus-Host", () => Testmodus(wurzel));
        }
        finally { try { Directory.Delete(wurzel, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        // Summary line: passed equals count minus failed, for example 120/123 when three checks
        // failed.
        Console.WriteLine($"AdGuard-Verwaltung-Selbsttest: {count - failed}/{count} bestanden");
        return failed != 0 ? 1 : 0;
    }

    // --- Konfiguration/Umgebung ---

    internal static Konfig K(bool beta = false) => new()
    {
        Port = 0,
        AdGuard = new AdGuardKonfig
        {
            KinderServerId = KinderServer, KinderServerName = "Kinderserver", ApiBase = "https://example.invalid",
            ProKindBeta = beta,
        },
        Kinder = [new KindKonfig { Name = "Lena", AdGuardGeraet = "Lena" },
                  new KindKonfig { Name = "Paul", AdGuardGeraet = "Paul" }],
        Eltern = [new ElternKonfig { Name = "Lorrevio", AdGuardGeraet = "Lorrevio", ServerId = Spanien, ServerName = "Spanien" }],
    };

    /// <summary>
    /// One isolated test setup: a fresh Fake, a test clock at Start, a unique data folder and an
    /// AdGuardVerwaltung created against them with expiry switched on.
    /// </summary>
    private sealed class Umgebung : IDisposable
    {
        /// <summary>
        /// Writes go through Schreib (wrapped in DienstSperrenApi) and reads through Lesen, but
        /// both use the same Fake, so P.Anfragen records all traffic of the environment.
        /// </summary>
        public readonly HttpClient Schreib, Lesen;
        public readonly Fake P = new();
        public readonly AdGuardVerwaltung W;
        public readonly CockpitAuthTests.TestUhr Uhr = new(Start);
        public readonly string Ordner;
        public readonly DienstSperrenApi Api;

        public Umgebung(string wurzel, bool beta = false, Action<string>? warnung = null)
        {
            Schreib = new HttpClient(P);
            Lesen = new HttpClient(P);
            // A new GUID folder per environment keeps the target (soll) files and audit files of
            // different environments apart, even though they share the root.
            Ordner = Path.Combine(wurzel, Guid.NewGuid().ToString("N"));
            Api = new DienstSperrenApi(Schreib, "https://example.invalid", KinderServer, "fake-key");
            // The optional warning callback is passed through so AblaufBeschaedigt can collect the
            // warnings that the expiry handling emits.
            W = AdGuardVerwaltung.Erstellen(Api, Lesen, K(beta), "fake-key", Ordner, Uhr, TimeSpan.Zero, null, warnung);
            // Expiry is switched on by default so timed entries are accepted; Ablauf builds a
            // second environment with it switched off to test the refusal.
            W.Listen.AblaufAktiv = true;
        }

        /// <summary>
        /// Computes the revision locally from the Fake's current settings without any request, so a
        /// test can supply an up-to-date revision after changing the fake's state directly.
        /// </summary>
        public string Rev() => DienstSperren.Revision(P.Settings);
        /// <summary>
        /// Returns the Fake's live rules array, not a copy: adding or removing items simulates
        /// changes made directly in the cloud.
        /// </summary>
        public JsonArray Regeln() => P.Settings["user_rules_settings"]!["rules"]!.AsArray();
        public void Dispose() { Schreib.Dispose(); Lesen.Dispose(); }
    }

    /// <summary>
    /// Gefälschter Anbieter: dns_servers/…/settings (GET liefert die aktuellen Einstellungen, PUT übernimmt
    /// Regeln und Kindersicherungsfelder), v2/devices, v1/stats/time, v1/query_log.
    /// </summary>
    internal sealed class Fake : HttpMessageHandler
    {
        /// <summary>
        /// Starting state: protection on, three child-protection switches on, two blocked-service
        /// entries, an empty schedule, and five user rule lines from other sources (a comment, two
        /// block rules, and a browse marker with its allow rule). rules_count is 3 because only the
        /// lines not starting with '!' are counted.
        /// </summary>
        public JsonNode Settings = JsonNode.Parse(
            "{\"protection_enabled\":true,\n" +
            " \"parental_control_settings\":{\"enabled\":true,\"block_adult_websites_enabled\":true,\"engines_safe_search_enabled\":true,\"youtube_safe_search_enabled\":true,\n" +
            "   \"blocked_services\":[{\"id\":\"tiktok\",\"enabled\":true},{\"id\":\"youtube\",\"enabled\":false}],\"screen_time_schedule\":{\"daily_schedule\":[]}},\n" +
            " \"user_rules_settings\":{\"enabled\":true,\"rules\":[\"! Bernds Kommentar\",\"||fremd.example^\",\"||example.org^\",\"! VELVERIO-BROWSE v1 11111111111111111111111111111111 1900000000 wiki.example\",\"@@||wiki.example^$important\"],\"rules_count\":3}}")!;
        /// <summary>
        /// Selects one scripted failure for the following requests; any value not checked below
        /// leaves the fake behaving normally.
        /// </summary>
        public string Modus = "";
        /// <summary>
        /// Counts every PUT that reaches the settings endpoint, including rejected or failed ones;
        /// the readback modes use it to fail only after the first write.
        /// </summary>
        public int Puts;
        /// <summary>
        /// The parsed body of the most recent PUT, kept so tests can assert the exact fields that
        /// were sent.
        /// </summary>
        public JsonNode? Payload;
        /// <summary>
        /// When set, the first child's device on the child server is reported under a different
        /// name, so lookups by configured device name no longer find it there.
        /// </summary>
        public bool Umbenannt;
        /// <summary>
        /// Page counter for log-endlos, advanced with Interlocked because parallel callers may
        /// share the handler.
        /// </summary>
        private int endlos;
        /// <summary>
        /// Every request is logged as method plus path and query, under the sync lock, because
        /// parallel tests call the handler from several tasks.
        /// </summary>
        public readonly List<(string Methode, string Pfad)> Anfragen = [];
        private readonly object sync = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Forces asynchronous completion so that concurrently started calls really interleave
            // instead of running to completion one after another.
            await Task.Yield();
            var pfadQuery = r.RequestUri!.PathAndQuery;
            var pfad = r.RequestUri.AbsolutePath;
            var query = r.RequestUri.Query;
            // Logging happens before any check, so requests that are rejected below still show up
            // in Anfragen.
            lock (sync) Anfragen.Add((r.Method.Method, pfadQuery));
            // Any other host or a missing or different API key throws, so a misrouted or
            // unauthenticated request makes the calling test fail.
            if (r.RequestUri.Host != "example.invalid" || r.Headers.Authorization?.ToString() != "ApiKey fake-key")
                throw new InvalidOperationException("Falsches Ziel/Schluessel");
            // Every request that mentions the parents' server gets 403, before any routing,
            // whatever its method or path.
            if (pfadQuery.Contains(Spanien)) return new HttpResponseMessage(HttpStatusCode.Forbidden);

            // Settings of the child server: GET returns the current state, PUT applies rules and
            // child-protection fields, and all other methods get 405.
            if (pfad == "/oapi/v1/dns_servers/22556fdc/settings")
            {
                if (r.Method == HttpMethod.Get)
                {
                    // GET failure modes: 404 with a {message,status} body, 429 with no body, and a
                    // timeout raised as TaskCanceledException.
                    if (Modus == "get-404") return Json(404, "{\"message\":\"Not found\",\"status\":\"404\"}");
                    if (Modus == "get-429") return new HttpResponseMessage(HttpStatusCode.TooManyRequests);
                    if (Modus == "get-timeout") throw new TaskCanceledException("Zeitueberschreitung (Fake)");
                    // Nach dem ersten Schreibversuch: Rücklesen scheitert / Nebenschreiber ändert zusätzlich etwas.
                    if (Modus == "readback-503" && Puts > 0) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                    if (Modus == "extra-change" && Puts > 0) Settings["protection_enabled"] = false;
                    return Json(200, Settings.ToJsonString());
                }
                // PUT is the only write this endpoint accepts.
                if (r.Method != HttpMethod.Put) return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
                // The count and payload are recorded before any failure mode, so put-400 and
                // put-netz still count as exactly one PUT.
                Puts++;
                Payload = JsonNode.Parse(await r.Content!.ReadAsStringAsync(ct));
                // Rejects the write with an error-response body whose error_code is
                // FIELD_REACHED_LIMIT, and nothing is applied.
                if (Modus == "put-400")
                    return Json(400, "{\"error_code\":\"FIELD_REACHED_LIMIT\",\"fields\":[{\"field\":\"rules\",\"error_code\":\"FIELD_REACHED_LIMIT\"}],\"message\":\"limit\"}");
                // Reports success but applies nothing, so the following readback still shows the
                // old rules and the write cannot be verified.
                if (Modus == "no-apply") return new HttpResponseMessage(HttpStatusCode.OK);
                // The rules list is replaced as a whole and rules_count recomputed from the
                // non-comment lines; for example, five initial lines plus a marker and a block
                // rule give seven lines, of which four are counted.
                var neu = Payload?["user_rules_settings"]?["rules"] as JsonArray;
                if (neu != null)
                {
                    Settings["user_rules_settings"]!["rules"] = neu.DeepClone();
                    Settings["user_rules_settings"]!["rules_count"] = neu.Count(x => !((string)x!).StartsWith('!'));
                }
                // Kindersicherungsfelder mergen statt ersetzen.
                if (Payload?["parental_control_settings"] is JsonObject pc)
                    foreach (var (k, v) in pc) Settings["parental_control_settings"]![k] = v?.DeepClone();
                // Applies the change first and then throws, simulating a connection lost after the
                // server accepted the write; the message contains the key so tests can check it
                // never reaches user-facing text.
                if (Modus == "put-netz") throw new HttpRequestException("Verbindung nach dem Senden verloren (Fake) fake-key");
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            // Every endpoint other than the settings endpoint is read-only in this fake.
            if (r.Method != HttpMethod.Get) return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
            if (pfad == "/oapi/v2/devices")
                return Json(200, $$"""{"navigation":{},"items":[{"id":"{{Lena}}","name":"{{(Umbenannt ? "Lena-alt" : "Lena")}}","dns_server_id":"{{KinderServer}}","device_type":"WINDOWS"},{"id":"{{Paul}}","name":"Paul","dns_server_id":"{{KinderServer}}","device_type":"WINDOWS"},{"id":"e1e2e300","name":"Lena","dns_server_id":"{{Spanien}}","device_type":"WINDOWS"}]}""");
            if (pfad == "/oapi/v1/stats/time")
            {
                if (Modus == "stats-429") return new HttpResponseMessage(HttpStatusCode.TooManyRequests);
                // Two time buckets: queries 60 + 40 = 100 and blocked 25 + 15 = 40, the totals
                // expected by Auswertung.
                return Json(200, """{"stats":[{"time_millis":1,"value":{"queries":60,"blocked":25,"companies":3}},{"time_millis":2,"value":{"queries":40,"blocked":15,"companies":2}}]}""");
            }
            if (pfad == "/oapi/v1/query_log")
            {
                // The device filter in the query decides which child the returned entries belong
                // to.
                var dev = query.Contains("devices=ebb61ca9") ? Lena : Paul;

                // Builds one blocked query-log entry; fremdDev overrides the device id so an entry
                // can belong to a device other than the requested one.
                string He(long t, string d, string typ = "FILTERS", string? fremdDev = null)
                    => new JsonObject { ["time_millis"] = t, ["time_iso"] = "x", ["domain"] = d, ["device_id"] = fremdDev ?? dev,
                        ["dns_server_id"] = KinderServer, ["category_type"] = "OTHERS", ["company_id"] = "x", ["dnssec"] = false,
                        ["dns_request_type"] = "A", ["filtering_info"] = new JsonObject { ["filtering_status"] = "REQUEST_BLOCKED", ["filtering_type"] = typ } }.ToJsonString();

                // Builds the pages array: the previous page if the current page is above 1, the
                // current page with cursor c{n}, and a next page if weiter is given. Hin(2, null),
                // for example, gives page 1 "zurueck" and page 2 "c2" with no next page.
                static string Hin(int aktuell, string? weiter) => "[" + (aktuell > 1 ? $$"""{"current":false,"page_number":{{aktuell - 1}},"page_cursor":"zurueck"},""" : "") +
                    $$"""{"current":true,"page_number":{{aktuell}},"page_cursor":"c{{aktuell}}"}""" + (weiter == null ? "" : $$""",{"current":false,"page_number":{{aktuell + 1}},"page_cursor":"{{weiter}}"}""") + "]";

                // Every call returns a new entry and a new next cursor, so paging never ends and
                // the reader has to stop at its own page limit.
                if (Modus == "log-endlos")
                {
                    var i = Interlocked.Increment(ref endlos);
                    return Json(200, $$"""{"items":[{{He(1000 - i, "e" + i + ".example")}}],"pages":{{Hin(i, "n" + i)}}}""");
                }
                // The next cursor is always "gleich", so the second request is handed the same
                // cursor it just used, which is a cycle.
                if (Modus == "log-zyklus") return Json(200, $$"""{"items":[{{He(5, "z.example")}}],"pages":{{Hin(query.Contains("cursor=") ? 2 : 1, "gleich")}}}""");
                // Returns an entry attributed to the first child whatever device was requested, to
                // test that foreign entries are rejected instead of mixed in.
                if (Modus == "log-fremd")
                    return Json(200, $$"""{"items":[{{He(5, "z.example", fremdDev: Lena)}}],"pages":{{Hin(1, null)}}}""");
                // Normal paging: page 1 has ads at 900 and 800 and tracker at 700; page 2 repeats
                // tracker at 700 (the overlap) and adds tracker at 600 and adult at 500 with
                // PARENTAL_ADULT. That is six entries, one duplicate, five unique: ads 2, tracker
                // 2, adult 1.
                if (!query.Contains("cursor="))
                    return Json(200, $$"""{"items":[{{He(900, "ads.example")}},{{He(800, "ads.example")}},{{He(700, "tracker.example")}}],"pages":{{Hin(1, "seite2")}}}""");
                return Json(200, $$"""{"items":[{{He(700, "tracker.example")}},{{He(600, "tracker.example")}},{{He(500, "adult.example", typ: "PARENTAL_ADULT")}}],"pages":{{Hin(2, null)}}}""");
            }
            // Any other path is answered with 404.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Wraps a status code and a JSON body in a response with an application/json content type.
        /// </summary>
        private static HttpResponseMessage Json(int code, string body) => new((HttpStatusCode)code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    // --- Fehlerformen ---

    private static async Task Fehlerformen()
    {
        // The three error-body shapes AdGuardHttpFehler.Aus recognizes: {message,status},
        // {success,error} and an error-response with error_code, which is the only one that yields
        // a Code.
        var muster = AdGuardHttpFehler.Aus(400, """{"message":"Validation failure","status":"400"}""");
        Check("Fehlerform {message,status} erkannt", muster.Form == "message-status" && muster.Status == 400 && muster.Code == null && muster is not null);
        var nef = AdGuardHttpFehler.Aus(400, """{"success":false,"error":"Missing request parameter: time_from_millis"}""");
        Check("Fehlerform {success,error} erkannt", nef.Form == "success-error" && nef.Code == null);
        var er = AdGuardHttpFehler.Aus(400, """{"error_code":"FIELD_REACHED_LIMIT","fields":[{"field":"rules","error_code":"FIELD_REACHED_LIMIT","message":"x"}],"message":"Validation failed"}""");
        Check("Fehlerform ErrorResponse mit error_code erkannt", er.Form == "error-response" && er.Code == "FIELD_REACHED_LIMIT");
        // A 404 with a {message,status} body is classified as nicht-gefunden by
        // AdGuardFehlerText.Fuer.
        Check("404 {message,status} -> nicht gefunden", AdGuardFehlerText.Fuer(AdGuardHttpFehler.Aus(404, """{"message":"Not found","status":"404"}"""), false).Art == "nicht-gefunden");
        // A 429 without a body becomes a 503 whose text names 429, says the data is not current
        // and says nothing is retried automatically.
        var dross = AdGuardFehlerText.Fuer(AdGuardHttpFehler.Aus(429, ""), false);
        Check("429 ohne Koerper -> Drosselung, ehrlich 'nicht aktuell', kein Retry",
            dross.Art == "drosselung" && dross.HttpStatus == 503 && dross.Text.Contains("429") && dross.Text.Contains("nicht aktuell") && dross.Text.Contains("nichts automatisch"));
        // A 400 carrying the TOO_MANY_REQUESTS error_code is also treated as throttling.
        Check("400 TOO_MANY_REQUESTS -> Drosselung", AdGuardHttpFehler.Aus(400, """{"error_code":"TOO_MANY_REQUESTS","fields":[]}""").Drosselung);
        // An HTML body containing the key: the form is unknown and neither the exception message
        // nor the user text may contain any of the body.
        var html = AdGuardHttpFehler.Aus(502, "<html>fake-key secret proxy page</html>");
        Check("Nicht-JSON-Koerper -> Form unbekannt, Anbietertext nie in Meldung",
            html.Form == "unbekannt" && !html.Message.Contains("fake-key") && !AdGuardFehlerText.Fuer(html, false).Text.Contains("secret"));
        // An error_code containing markup characters is dropped rather than taken over into Code.
        Check("Unsicherer error_code wird nicht uebernommen", AdGuardHttpFehler.Aus(400, """{"error_code":"<script>","fields":[]}""").Code == null);
        // A TaskCanceledException maps to 504 zeitueberschreitung only when the second argument is
        // false; with true it counts as a browser abort.
        Check("Zeitueberschreitung -> 504 ehrlich", AdGuardFehlerText.Fuer(new TaskCanceledException(), false) is { HttpStatus: 504, Art: "zeitueberschreitung" });
        Check("Abbruch durch Browser ist keine Zeitueberschreitung", AdGuardFehlerText.Fuer(new TaskCanceledException(), true).Art != "zeitueberschreitung");

        // DienstSperrenApi wirft beim Lesen das strukturierte AdGuardHttpFehler mit gelesener Form.
        using var p = new Fake { Modus = "get-404" };
        // A direct DienstSperrenApi read against the get-404 fake checks that the structured
        // exception carries status 404 and the parsed form.
        using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", KinderServer, "fake-key");
        AdGuardHttpFehler? f = null;
        // Only AdGuardHttpFehler is caught here; any other exception escapes to Teil and fails the
        // section.
        try { await api.Einstellungen(); } catch (AdGuardHttpFehler e) { f = e; }
        Check("DienstSperrenApi wirft AdGuardHttpFehler (bleibt HttpRequestException) mit gelesener Form",
            f != null && f.Status == 404 && f.Form == "message-status");
    }

    // --- Eingaben (Domain, Regel, $client) ---

    private static void Eingaben()
    {
        Check("Domain: Gross/Klein und www normalisiert", () =>
            AdGuardListen.DomainEingabe("Www.Example.ORG", out var d, out _) && d == "example.org");
        Check("Domain: URL mit Pfad/Query -> Host", () =>
            AdGuardListen.DomainEingabe("https://www.example.org/a/b?c=1", out var d, out _) && d == "example.org");
        // International names are converted to their ASCII punycode form before any rule is built.
        Check("Domain: IDN -> Punycode", () =>
            AdGuardListen.DomainEingabe("bücher.example", out var d, out _) && d == "xn--bcher-kva.example");
        // Inputs that must be refused: rule syntax ($, ^, ||, @@, commas, quotes, pipes,
        // backslashes, tildes), line breaks, spaces, wildcards, comments, bare endings such as com
        // or co.uk, IP addresses, empty or blank text, an over-long label, an e-mail address and
        // localhost.
        string[] ablehnen = ["example.org$important", "example.org\n@@||com^", "example.org\r\n", "||example.org^", "example.org^",
            "@@||example.org^", "example.org,client", "a'b.example", "a\"b.example", "exa mple.org", "*.example.org", "example.org|x",
            "x\\y.example", "! kommentar", "com", "co.uk", "com.au", "192.168.0.1", "[::1]", "", "   ", new string('a', 1025) + ".example",
            "user@example.org", "localhost", "example.org~x"];
        // Each refusal must return false and also give a non-empty message.
        foreach (var boes in ablehnen)
            Check("Domain abgelehnt: " + Sichtbar(boes), () => !AdGuardListen.DomainEingabe(boes, out _, out var f) && f is { Length: > 0 });
        // Öffentliche Domain-Endungen (Public Suffix List) sind als Ganzes nicht wählbar
        foreach (var endung in new[] { "me.uk", "co.jp", "com.br", "nhs.uk", "pvt.k12.ma.us", "foo.kawasaki.jp", "irgendwas.ck", "Https://Co.JP/pfad" })
            Check("Domain-Endung (PSL) abgelehnt: " + endung,
                () => !AdGuardListen.DomainEingabe(endung, out _, out var f) && f.Contains("Domain-Endung"));
        // Gegenprobe: einzelne Websites unter einer eingetragenen Endung bleiben wählbar,
        // auch die Ausnahme auf einer Wildcard-Regel (kawasaki.jp)
        foreach (var (ein, erwartet) in new (string Ein, string Erwartet)[] { ("bbc.co.uk", "bbc.co.uk"), ("example.co.jp", "example.co.jp"), ("beispiel.de", "beispiel.de"), ("city.kawasaki.jp", "city.kawasaki.jp"), ("www.ck", "www.ck"), ("schule.nhs.uk", "schule.nhs.uk") })
            Check("Einzelne Website unter einer Endung erlaubt: " + ein, () => AdGuardListen.DomainEingabe(ein, out var d, out _) && d == erwartet);
        // Checks that the embedded public suffix text has the expected SHA-256 hash and 7382
        // lines, so any edit to the embedded list makes this check fail.
        Check("PSL eingebettet: Debian publicsuffix 20230209, ICANN-Teil, Regeln unveraendert (SHA256 + Anzahl wie bei der Erzeugung)",
            () => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(PublicSuffix.Text))) is "c27222b5f747fe1d355bff7a5556d3af70254d96bfa82ed0f114a29950a4fa6b"
                  && PublicSuffix.Text.Split('\n').Length == 7382 && "94ec5df7273926560d91e77c002000ba1a53fec4".Length == 40);
        // OhneGeheimnisse keeps only known fields: the unknown top-level object x with its nested
        // values is dropped, while protection_enabled and the rules survive.
        Check("Audit-Snapshot (Allowlist): unbekannte Felder ohne Wert, bekannte bleiben", () =>
        {
            var rein = JsonNode.Parse("""{"protection_enabled":true,"user_rules_settings":{"enabled":true,"rules":["||a.example^"]},"x":{"key":"nie-1","pw":["nie-2"],"auth":{"v":"nie-3"}}}""");
            var raus = AdGuardSchreibkern.OhneGeheimnisse(rein).ToJsonString();
            return !raus.Contains("nie-") && raus.Contains("||a.example^") && raus.Contains("protection_enabled");
        });
        // The four rule forms: block "||d^", allow "@@||d^$important", and the same two with a
        // $client value when the entry is limited to one child.
        Check("Regel Sperre beide Kinder", () => AdGuardListen.Regel(new ListenEintrag("i", ListenArt.Sperre, "example.org")) == "||example.org^");
        Check("Regel Freigabe beide Kinder mit $important", () => AdGuardListen.Regel(new ListenEintrag("i", ListenArt.Freigabe, "example.org")) == "@@||example.org^$important");
        Check("Regel Sperre pro Kind ($client)", () => AdGuardListen.Regel(new ListenEintrag("i", ListenArt.Sperre, "example.org", "Lena")) == "||example.org^$client='Lena'");
        Check("Regel Freigabe pro Kind ($client,important)", () => AdGuardListen.Regel(new ListenEintrag("i", ListenArt.Freigabe, "example.org", "Paul")) == "@@||example.org^$client='Paul',important");
        // ClientWert wraps the name in single quotes and puts a backslash before each quote, comma
        // and pipe.
        Check("$client-Wert: Anfuehrungszeichen, Komma, Pipe escaped (KB)", () => AdGuardListen.ClientWert("O'Neil, A|B \"X\"") == "'O\\'Neil\\, A\\|B \\\"X\\\"'");
        // Names with a backslash, $, a line break or ^, an empty name and a 65-character name make
        // ClientWert throw ArgumentException.
        foreach (var name in new[] { "a\\b", "a$b", "a\nb", "", new string('x', 65), "a^b" })
            Check("$client-Wert abgelehnt: " + Sichtbar(name), () => { try { AdGuardListen.ClientWert(name); return false; } catch (ArgumentException) { return true; } });
    }

    /// <summary>
    /// Makes a test name readable: strings longer than 30 characters are cut to 30 plus an
    /// ellipsis; shorter ones get their line breaks shown as \n and \r.
    /// </summary>
    private static string Sichtbar(string s) => s.Length > 30 ? s[..30] + "…" : s.Replace("\n", "\\n").Replace("\r", "\\r");

    // --- Listen ---

    private static async Task Listen(string wurzel)
    {
        // The default environment: the beta for single-child entries is off and expiry is on.
        using var u = new Umgebung(wurzel);
        // Deep copy of the original rules, used later to prove that foreign lines keep their
        // content and their order.
        var fremdVorher = u.Regeln().DeepClone();
        // Lesen: Live-Form (rules_count ohne Kommentare) ist akzeptiert und wird nicht schreibend "gefixt"
        var stand = await u.W.Listen.Lesen();
        // All five initial lines count as foreign rules and the block list is empty, because none
        // of them carries this cockpit's list marker; the stored rules_count without comments is
        // accepted as it is.
        Check("Lesen: Live-Form (rules_count ohne Kommentare) akzeptiert, Fremdregeln gezaehlt, Geltung beide Kinder",
            stand.Revision == u.Rev() && stand.RegelnAktiv && stand.FremdeRegeln == 5 && stand.Sperrliste.Count == 0
            && stand.Geltung == "beide-kinder" && stand.Hinweis.Contains("beide Kinder")
            && !stand.ProKind.Eingeschaltet && stand.ProKind.Hinweis.Contains("Beta") && stand.ProKind.Hinweis.Contains("ungeprüft"));

        // Sperre hinzufuegen: einmal PUT, verifiziert; exakte Payload nur rules (kein protection-/parental-Feld)
        var g = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "https://www.Example.org/x", Revision: stand.Revision, Bestaetigt: true), "Lorrevio", default);
        // Rules read back from the fake after the first write.
        var regeln = u.Regeln();
        // Exactly one PUT, and its body holds only user_rules_settings.rules, so no protection or
        // child-protection field is ever written by a list change.
        Check("Sperre: ein PUT, verifiziert, Payload nur user_rules_settings.rules",
            g.Verifiziert && g.Geaendert && u.P.Puts == 1 && u.P.Payload!.AsObject().Count == 1
            && u.P.Payload["user_rules_settings"]!.AsObject().Count == 1 && u.P.Payload["user_rules_settings"]!["rules"] is JsonArray);
        // Foreign lines are unchanged and in their place, and exactly two lines are added at the
        // end: the list marker, then the block rule, 5 + 2 = 7 lines.
        Check("Sperre: Fremdzeilen exakt erhalten, eigener Marker + ||domain^ angehaengt",
            regeln.Count == fremdVorher.AsArray().Count + 2 && fremdVorher.AsArray().Select((x, i) => (string)x! == (string)regeln[i]!).All(x => x)
            && ((string)regeln[^2]!).StartsWith("! VELVERIO-LISTE v1 sperre ", StringComparison.Ordinal) && (string)regeln[^1]! == "||example.org^");
        // The entry has no end time and no child, so it applies to both children, and the message
        // says so.
        Check("Sperre: Stand zeigt Eintrag ohne Ablauf, gilt fuer beide Kinder",
            g.Stand.Sperrliste.Count == 1 && g.Stand.Sperrliste[0] is { Domain: "example.org", Geltung: "beide-kinder", Bis: null, Kind: null }
            && g.Nachricht.Contains("beide Kinder"));

        // Audit: Zeit, Akteur, Ziel, Ergebnis — ohne Schluessel
        var auditOrdner = Path.Combine(u.Ordner, "audit");
        // All audit files are joined into one string so the checks can search for the actor, the
        // server, the result and the absence of the key.
        var auditText = AuditText(auditOrdner);
        Check("Audit: Zeit, Akteur aus Sitzung, Ziel Kinderserver, Ergebnis verifiziert; kein Schluessel",
            auditText.Contains("\"akteur\":\"Lorrevio\"") && auditText.Contains(KinderServer) && auditText.Contains("\"ergebnis\":\"verifiziert\"")
            && auditText.Contains("\"zeit\"") && !auditText.Contains("fake-key"));

        // Freigabe befristet: Marker trägt Ablauf, Ablaufzeit = jetzt + 60 min
        var f = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "schule.example", null, null, 60, g.Stand.Revision, true), "Lorrevio", default);
        // A 60-minute grant made before the clock moves ends exactly at Start + 60 min, and it is
        // the second PUT.
        Check("Freigabe befristet: @@||domain^$important, Ablauf = jetzt + 60 min (Sekunden)",
            f.Verifiziert && u.Regeln() is var fr && (string)fr[^1]! == "@@||schule.example^$important"
            && f.Stand.Freigabeliste.Single().Bis == Start.AddMinutes(60) && u.P.Puts == 2);

        // Doppelte Sperre: No-op, nichts wird gesendet
        var d = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "example.org", Revision: f.Stand.Revision, Bestaetigt: true), "Lorrevio", default);
        // Adding an existing entry is a no-op: no PUT, still reported as verified, with a message
        // saying it is already there.
        Check("Doppelte Sperre: kein PUT, verifiziert, Hinweis 'bereits'", d.Verifiziert && !d.Geaendert && u.P.Puts == 2 && d.Nachricht.Contains("bereits"));

        // Widerspruch: Freigabe derselben Domain mit gleicher Geltung
        var wi = await Code(() => u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "example.org", Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default));
        // An allow for a domain that is already blocked with the same scope is refused with 409
        // before anything is sent.
        Check("Widerspruch Sperre/Freigabe gleiche Domain und Geltung -> 409 ohne PUT", wi == 409 && u.P.Puts == 2);

        // Validierung: jede ungültige Änderung wird ohne PUT abgewiesen
        foreach (var (name, aenderung, code) in new (string Name, ListenAenderung A, int Code)[]
        {
            ("ohne Bestaetigung", new ListenAenderung("hinzufuegen", "sperre", "neu.example", Revision: u.Rev()), 400),
            ("veraltete Revision", new ListenAenderung("hinzufuegen", "sperre", "neu.example", Revision: new string('0', 64), Bestaetigt: true), 409),
            ("kaputte Revision", new ListenAenderung("hinzufuegen", "sperre", "neu.example", Revision: "x", Bestaetigt: true), 400),
            ("unbekannte Aktion", new ListenAenderung("loeschen-alles", "sperre", "neu.example", Revision: u.Rev(), Bestaetigt: true), 400),
            ("unbekannte Art", new ListenAenderung("hinzufuegen", "erlauben", "neu.example", Revision: u.Rev(), Bestaetigt: true), 400),
            ("Regel-Injection", new ListenAenderung("hinzufuegen", "sperre", "neu.example$important", Revision: u.Rev(), Bestaetigt: true), 400),
            ("Befristung zu kurz", new ListenAenderung("hinzufuegen", "sperre", "neu.example", Dauer: 1, Revision: u.Rev(), Bestaetigt: true), 400),
            ("Befristung zu lang", new ListenAenderung("hinzufuegen", "sperre", "neu.example", Dauer: 60 * 24 * 30 + 1, Revision: u.Rev(), Bestaetigt: true), 400),
            ("pro Kind obwohl Beta aus", new ListenAenderung("hinzufuegen", "sperre", "neu.example", Kind: "Lena", Revision: u.Rev(), Bestaetigt: true), 409),
            ("Entfernen fremde/unbekannte ID", new ListenAenderung("entfernen", "sperre", "example.org", Id: "ffffffffffffffffffffffffffffffff", Revision: u.Rev(), Bestaetigt: true), 404),
        })
            Check($"Abgewiesen ({name}) -> {code}, kein PUT", await Code(() => u.W.Listen.Aendern(aenderung, "Lorrevio", default)) == code && u.P.Puts == 2);

        // Entfernen: falsche Domain zur ID, dann korrektes Entfernen des eigenen Paars
        var eigen = (await u.W.Listen.Lesen()).Sperrliste.Single();
        // Removal needs both the marker id and the domain; an id paired with a different domain is
        // refused with 409.
        var falscheDomain = await Code(() => u.W.Listen.Aendern(new ListenAenderung("entfernen", "sperre", "anders.example", Id: eigen.Id, Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default));
        Check("Entfernen mit falscher Domain zur ID -> 409", falscheDomain == 409 && u.P.Puts == 2);
        // Removing by the marker id deletes only the cockpit's own pair; the identical foreign
        // rule ||example.org^ from the initial rules stays, and so do all foreign lines.
        var entfernt = await u.W.Listen.Aendern(new ListenAenderung("entfernen", "sperre", "example.org", Id: eigen.Id, Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default);
        Check("Entfernen: nur das eigene Paar; fremde identische Regel ||example.org^ bleibt",
            entfernt.Verifiziert && u.P.Puts == 3 && entfernt.Stand.Sperrliste.Count == 0
            && u.Regeln().Count(x => (string)x! == "||example.org^") == 1
            && u.Regeln().Take(fremdVorher.AsArray().Count).Select(x => (string)x!).SequenceEqual(fremdVorher.AsArray().Select(x => (string)x!)));

        // Schreibfehler: HTTP-Code, keine Erfolgsmeldung, bei unsicherem Ergebnis genau ein PUT, kein Retry
        foreach (var modus in new[] { "put-400", "put-netz", "no-apply", "extra-change", "readback-503", "get-429", "get-timeout", "marker-kaputt", "rules-aus" })
        {
            // Each failure mode gets a fresh environment, so the PUT count starts at zero and the
            // audit folder is empty.
            using var e = new Umgebung(wurzel);
            if (modus == "marker-kaputt") // Marker ohne lesbares Paar
            {
                // The marker is followed by a rule for a different domain; editing must be refused
                // without any PUT.
                e.Regeln().Add("! VELVERIO-LISTE v1 sperre 0123456789abcdef0123456789abcdef 0 alle kaputt.example");
                e.Regeln().Add("||anders.example^");
            }
            // With user rules switched off on the server, adding is refused with 409 before any
            // PUT.
            if (modus == "rules-aus") e.P.Settings["user_rules_settings"]!["enabled"] = false;
            // The revision comes from the fake's state without a request, so setting Modus
            // afterwards cannot affect it.
            var rev = e.Rev();
            e.P.Modus = modus;
            var (code, text) = await CodeText(() => e.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "neu.example", Revision: rev, Bestaetigt: true), "Lorrevio", default));
            var puts = e.P.Puts;
            var audit = AuditText(Path.Combine(e.Ordner, "audit"));
            // Modes that fail before a PUT: throttled read, read timeout, damaged marker and rules
            // switched off.
            var ohnePut = modus is "get-429" or "get-timeout" or "marker-kaputt" or "rules-aus";
            // Expected status: 503 for throttling, 504 for a timeout, 409 for switched-off rules,
            // and 502 for everything else (rejected write, connection loss, unapplied write, extra
            // change, failed readback, damaged marker).
            var erwartet = modus switch { "get-429" => 503, "get-timeout" => 504, "rules-aus" => 409, _ => 502 };
            // The text never claims the change was saved and never contains the key; failures
            // before a PUT report that nothing changed, failures after it report the change as not
            // verified, and no case retries the PUT.
            Check($"Schreibfehler {modus}: HTTP {erwartet}, keine Erfolgsmeldung, {(ohnePut ? "kein PUT" : "genau ein PUT, kein Retry")}",
                code == erwartet && puts == (ohnePut ? 0 : 1)
                && !text.Contains("gespeichert") && !text.Contains("fake-key")
                && (ohnePut ? text.Contains("nichts geändert") || modus is "rules-aus" or "marker-kaputt" : text.Contains("nicht") && text.Contains("verifiziert")));
            // When a PUT was sent, the audit must show the prepared entry written before it and
            // the not-verified result, and never a verified one.
            if (!ohnePut)
                Check($"Schreibfehler {modus}: Audit vorher vorhanden, Ergebnis nicht-verifiziert", audit.Contains("\"ergebnis\":\"vorbereitet\"") && audit.Contains("\"ergebnis\":\"nicht-verifiziert\"") && !audit.Contains("\"ergebnis\":\"verifiziert\""));
            // Throttling before the write is reported honestly: the text names 429 and says the
            // data is not current.
            if (modus is "get-429") Check("Drosselung vor PUT: ehrlicher Text", text.Contains("429") && text.Contains("nicht aktuell"));
        }
        // Benutzerregeln am Server aus: Entfernen bleibt erlaubt
        using (var rm = new Umgebung(wurzel))
        {
            // First a normal block is added, so there is an own pair to remove.
            var vor = await rm.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "x.example", Revision: rm.Rev(), Bestaetigt: true), "Lorrevio", default);
            // User rules are then switched off directly in the fake's state.
            rm.P.Settings["user_rules_settings"]!["enabled"] = false;
            var entf = await rm.W.Listen.Aendern(new ListenAenderung("entfernen", "sperre", "x.example", Id: vor.Stand.Sperrliste[0].Id, Revision: rm.Rev(), Bestaetigt: true), "Lorrevio", default);
            // Removing is still allowed and verified; the state shows the rules as inactive.
            Check("Benutzerregeln am Server aus: Hinzufuegen verweigert, Entfernen erlaubt", entf.Verifiziert && entf.Stand is { RegelnAktiv: false });
        }
        // Gleichzeitigkeit: zwei Listen-Schreiber gleiche Revision -> genau ein PUT
        using (var par = new Umgebung(wurzel))
        {
            // Both writers use the same revision, taken before either starts.
            var rev = par.Rev();
            // A list change and a browse grant are started concurrently; the browse store gets its
            // own subfolder.
            var aufgaben = new[] { Code(() => par.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "a.example", Revision: rev, Bestaetigt: true), "Lorrevio", default)),
                Code(() => new BrowseDauerhaft(par.Api, Path.Combine(par.Ordner, "b")).Freigeben("22222222222222222222222222222222", "b.example", rev, true, default)) };
            var ergebnisse = await Task.WhenAll(aufgaben);
            // Order() sorts the two status codes, so the check holds whichever writer wins: one
            // 200, one 409, and a single PUT.
            Check("Gleiche Revision, zwei Schreiber (Listen + Browse): genau ein PUT, der andere 409", ergebnisse.Order().SequenceEqual([200, 409]) && par.P.Puts == 1);
        }
    }

    // --- Pro Kind (Beta) ---

    private static async Task ProKind(string wurzel)
    {
        // Environment with the beta for single-child entries switched on.
        using var u = new Umgebung(wurzel, beta: true);
        var stand = await u.W.Listen.Lesen();
        // The children offered are those in the configuration, in configuration order.
        Check("Beta an: ehrlicher Hinweis bleibt (live ungeprueft), Kinder aus Konfig",
            stand.ProKind.Eingeschaltet && stand.ProKind.Hinweis.Contains("ungeprüft")
            && stand.ProKind.Kinder.SequenceEqual(["Lena", "Paul"]));
        // Sperre nur für ein Kind: $client='Lena'
        var so = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "spiel.example", Kind: "Lena", Revision: stand.Revision, Bestaetigt: true), "Lorrevio", default);
        // The rule carries the child's quoted device name as $client, and the entry's scope is one
        // child.
        Check("Beta: Sperre nur Lena -> ||domain^$client='Lena', Geltung kind", so.Verifiziert && u.Regeln() is var r0 && (string)r0[^1]! == "||spiel.example^$client='Lena'"
            && so.Stand.Sperrliste.Single() is { Geltung: "kind", Kind: "Lena" });
        // A 30-minute grant for the second child, using the revision returned by the previous
        // change.
        var sv = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "lern.example", Kind: "Paul", Dauer: 30, Revision: so.Stand.Revision, Bestaetigt: true), "Lorrevio", default);
        Check("Beta: Freigabe nur Paul -> $client='Paul',important", sv.Verifiziert && u.Regeln() is var r1 && (string)r1[^1]! == "@@||lern.example^$client='Paul',important");
        // Auftrag wird nicht angelegt: Kind nicht in Konfig (Lorrevio), live nicht (mehr) verknuepfter Name (Lena -> Lena-alt)
        var kindNichtKonfig = await Code(() => u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "x.example", Kind: "Lorrevio", Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default));
        // A name that is not a configured child (here the parent account) is refused with 400
        // before any PUT.
        Check("Beta: Kind nicht in Konfig (Lorrevio) -> 400, kein PUT", kindNichtKonfig == 400 && u.P.Puts == 2);
        // From now on the first child's device is reported under another name on the child server,
        // while the parents' server still has a device with the old name.
        u.P.Umbenannt = true;
        var kindName = await Code(() => u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "y.example", Kind: "Lena", Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default));
        // Because the device name is no longer found on the child server, the change is refused
        // with 409 rather than matched against the parents' device.
        Check("Beta: Geraetename live nicht (mehr) am Kinderserver -> 409, kein PUT", kindName == 409 && u.P.Puts == 2);
        // Geraeteabfragen sind ausschliesslich am Kinderserver ausgegangen
        Check("Beta: Geraeteabfragen nur Kinderserver, nie Spanien", u.P.Anfragen.Where(x => x.Pfad.StartsWith("/oapi/v2/devices")).All(x => x.Pfad.Contains("dns_servers=22556fdc")));
    }

    // --- Befristung ---

    // Ablauf-Worker und Eltern-Schreiber entfernen dieselbe befristete Freigabe mit derselben Revision,
    // gleichzeitig und in beiden Reihenfolgen — genau ein PUT.
    private static async Task ParallelAblaufUndSchalter(string wurzel)
    {
        // Three rounds: 0 runs worker and parent concurrently, 1 runs the worker first, 2 runs the
        // parent first.
        for (var runde = 0; runde < 3; runde++)
        {
            // Each round gets a fresh environment with its own PUT count.
            using var u = new Umgebung(wurzel);
            // A 15-minute grant is created, which becomes due once the clock is moved forward.
            var angelegt = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "kurz.example", Dauer: 15, Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default);
            var id = angelegt.Stand.Freigabeliste.Single().Id;
            // 16 minutes is past the 15-minute end, so the grant is due.
            u.Uhr.Vor(TimeSpan.FromMinutes(16)); // Ablauf ist fällig
            // The worker gets its own audit and journal folders but shares the list service, and
            // through it the expiry state.
            var worker = new BrowseAblaufWorker(u.Api, Path.Combine(u.Ordner, "w-audit"), Path.Combine(u.Ordner, "w-journal"), u.Uhr, u.W.Listen);
            // Revision and PUT count are taken before both actors run, so both use the same
            // revision and the check can count exactly one new PUT.
            var rev = u.Rev();
            var puts = u.P.Puts;

            // Code turns each outcome into 200 or the DienstFehler status, and any other exception
            // into -1.
            async Task<int> Lauf() => await Code(() => worker.Durchlauf());
            async Task<int> Eltern() => await Code(() => u.W.Listen.Aendern(new ListenAenderung("entfernen", "freigabe", "kurz.example", Id: id, Revision: rev, Bestaetigt: true), "Lorrevio", default));
            // In round 0 both tasks start before either is awaited; in rounds 1 and 2 they run one
            // after the other.
            var codes = runde switch
            {
                0 => await Task.WhenAll([Lauf(), Eltern()]),
                1 => [await Lauf(), await Eltern()],
                _ => [await Eltern(), await Lauf()],
            };
            // Final state is read back after both actors have finished.
            var stand = await u.W.Listen.Lesen();
            // Each status must be 200, 404 or 409, at least one must be 200, exactly one PUT is
            // added, the grant is gone and the foreign rule is still there.
            Check($"Ablauf-Worker und Eltern entfernen denselben befristeten Eintrag (Runde {runde}): genau ein PUT, Eintrag weg, keine unerwartete Ausnahme ({string.Join("/", codes)})",
                codes.All(c => c is 200 or 404 or 409) && codes.Contains(200) && u.P.Puts == puts + 1 && stand.Freigabeliste.Count == 0
                && !u.Regeln().Any(x => (string)x! == "@@||kurz.example^$important") && u.Regeln().Any(x => (string)x! == "||fremd.example^"));
            // The loser's refusal must not halt expiry, and a further worker run must succeed
            // without another PUT.
            Check($"Danach (Runde {runde}): Listen-Ablauf nicht angehalten, naechster Worker-Lauf ohne PUT",
                !u.W.Listen.AblaufZustand.Contains("angehalten") && await Code(() => worker.Durchlauf()) == 200 && u.P.Puts == puts + 1);
        }
        // Parallele Cockpit-Aenderungen am Kinderschutz, gleiche Revision (kein verlorenes Update)
        using (var u = new Umgebung(wurzel))
        {
            // Both switch changes use this same revision.
            var rev = u.Rev();
            // Two sessions change different switches concurrently with the same revision.
            var schalter = await Task.WhenAll(
                Code(() => u.W.Kinderschutz.Aendern(new SchalterAenderung("youtube_safe_search_enabled", false, rev, true), "Lorrevio", default)),
                Code(() => u.W.Kinderschutz.Aendern(new SchalterAenderung("engines_safe_search_enabled", false, rev, true), "Lena", default)));
            var nach = await u.W.Kinderschutz.Lesen();
            // One call succeeds and the other gets 409, with one PUT; exactly one switch is off
            // afterwards, so the losing change was neither applied nor mixed into the winner's
            // write.
            Check("Zwei Sitzungen aendern Kinderschutz-Schalter gleichzeitig (gleiche Revision): genau ein PUT, der andere 409, kein verlorenes Update",
                schalter.Order().SequenceEqual([200, 409]) && u.P.Puts == 1 && nach.Schalter.Count(x => !x.Ist) == 1);
        }
    }

    // Nicht schreibbare soll.json: Worker läuft ohne Ausnahme weiter, Entfernung erfolgt trotzdem,
    // der Zustand nennt soll.json
    private static async Task AblaufSollGesperrt(string wurzel)
    {
        // Fresh environment with expiry switched on.
        using var u = new Umgebung(wurzel);
        // A 15-minute grant, which makes the list service write its soll.json.
        await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "kurz.example", Dauer: 15, Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default);
        u.Uhr.Vor(TimeSpan.FromMinutes(16));
        // Single() requires exactly one soll.json anywhere below the environment folder.
        var soll = Directory.GetFiles(u.Ordner, "soll.json", SearchOption.AllDirectories).Single();
        // Worker with its own audit and journal folders, sharing the list service.
        var worker = new BrowseAblaufWorker(u.Api, Path.Combine(u.Ordner, "w-audit"), Path.Combine(u.Ordner, "w-journal"), u.Uhr, u.W.Listen);
        Exception? raus;
        // soll.json is kept open with FileShare.Read for as long as the worker runs.
        using (new FileStream(soll, FileMode.Open, FileAccess.Read, FileShare.Read))
            try { await worker.Durchlauf(); raus = null; } catch (Exception e) when (e is not OutOfMemoryException) { raus = e; }
        // The worker run must not throw to its caller.
        Check("Ablauf mit nicht schreibbarer soll.json: keine Ausnahme an Worker/Host (" + (raus?.GetType().Name ?? "keine") + ")", raus == null);
        // The due grant is still removed from AdGuard even though the local target file could not
        // be updated.
        Check("Ablauf mit nicht schreibbarer soll.json: faellige Freigabe in AdGuard trotzdem entfernt", !u.Regeln().Any(x => (string)x! == "@@||kurz.example^$important"));
        // The expiry state reported by the list service must name soll.json.
        Check("Ablauf mit nicht schreibbarer soll.json: Zustand nennt soll.json", u.W.Listen.AblaufZustand.Contains("soll.json"));
    }

    // Beschädigte Markerzeilen stoppen den Ablauf der intakten befristeten Freigaben nicht;
    // eine laute Meldung, aber kein Spam je Durchlauf
    private static async Task AblaufBeschaedigt(string wurzel)
    {
        // Collects the warnings passed to the notification callback.
        var warnungen = new List<string>();
        // Environment with the default beta setting (off) and the warning callback.
        using var u = new Umgebung(wurzel, false, warnungen.Add);
        // A 15-minute grant, which becomes due later in this test.
        await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "kurz.example", Dauer: 15, Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default);
        // Two damaged marker lines: one with a full-looking header followed by an unrelated allow
        // rule, one that stops right after the marker prefix.
        var kaputt1 = "! VELVERIO-LISTE v1 freigabe " + new string('c', 32) + " 0 alle kaputt.example";
        var kaputt2 = "! VELVERIO-LISTE v1 kaputt";
        var regeln = u.Regeln();
        regeln.Add(kaputt1);
        regeln.Add("@@||anders.example^$important");
        regeln.Add(kaputt2);
        // rules_count is raised by one because only the allow rule among the three added lines is
        // not a comment; if the field is missing, nothing is changed.
        if (u.P.Settings["user_rules_settings"]!["rules_count"] is JsonNode s0) u.P.Settings["user_rules_settings"]!["rules_count"] = (int)s0 + 1;
        // 16 minutes is past the 15-minute end, so the grant is due.
        u.Uhr.Vor(TimeSpan.FromMinutes(16));
        var worker = new BrowseAblaufWorker(u.Api, Path.Combine(u.Ordner, "w-audit"), Path.Combine(u.Ordner, "w-journal"), u.Uhr, u.W.Listen);
        Exception? raus;
        WebsiteAblaufDurchlauf? d;
        // Durchlauf's result is captured along with any exception, so the checks below can tell a
        // thrown error from a returned failure.
        try { d = await worker.Durchlauf(); raus = null; } catch (Exception e) when (e is not OutOfMemoryException) { raus = e; d = null; }
        Check("Beschaedigter Marker: keine Ausnahme an Worker/Host (" + (raus?.GetType().Name ?? "keine") + ")", raus == null);
        // The intact due grant is removed and verified despite the damaged lines.
        Check("Beschaedigter Marker: intakte faellige Freigabe trotzdem verifiziert entfernt", d?.Ergebnis is { Verifiziert: true } && !u.Regeln().Any(x => (string)x! == "@@||kurz.example^$important"));
        // All three added lines are still present unchanged: nothing is guessed from them and
        // nothing is removed.
        Check("Beschaedigte Zeilen bleiben unveraendert (kein Raten, nichts entfernt)", u.Regeln().Count(x => (string)x! == kaputt1 || (string)x! == "@@||anders.example^$important" || (string)x! == kaputt2) == 3);
        Check("Zustand der Listenseite nennt die beschaedigten Marker", u.W.Listen.AblaufZustand.Contains("beschädigt"));
        // Exactly one warning, starting with "Ablauf gestört", goes to the notification callback.
        Check("Laute Meldung: genau eine Warnung 'Ablauf gestört' an den Benachrichtigungsweg", warnungen.Count == 1 && warnungen[0].StartsWith("Ablauf gestört", StringComparison.Ordinal));
        // Same damaged state on the next run: no second warning.
        await worker.Durchlauf(); // gleiches Bild nächste Minute: kein zweiter Warnungs-Spam
        Check("Gleiche Beschaedigung beim naechsten Durchlauf: keine zweite Warnung (kein Spam je Minute)", warnungen.Count == 1);
        // The serialized rules are kept to prove that the refused change below alters nothing.
        var vorher = u.Regeln().ToJsonString();
        // While damaged markers exist, list edits are refused with a non-200 status.
        var kontrolle = await Code(() => u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "neu.example", Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default));
        Check("Kontrolle: Bearbeiten der Listen bleibt bei beschaedigten Markern gesperrt (nichts geaendert)", kontrolle != 200 && u.Regeln().ToJsonString() == vorher);
        // Gegenprobe ohne Beschädigung: nichts zu warnen
        var ohne = new List<string>();
        using var intakt = new Umgebung(wurzel, false, ohne.Add);
        await intakt.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "kurz.example", Dauer: 15, Revision: intakt.Rev(), Bestaetigt: true), "Lorrevio", default);
        intakt.Uhr.Vor(TimeSpan.FromMinutes(16));
        await new BrowseAblaufWorker(intakt.Api, Path.Combine(intakt.Ordner, "w-audit"), Path.Combine(intakt.Ordner, "w-journal"), intakt.Uhr, intakt.W.Listen).Durchlauf();
        Check("Kontrolle: ohne Beschaedigung keine Warnung", ohne.Count == 0);
    }

    // --- Ablauf ---

    private static async Task Ablauf(string wurzel)
    {
        // Fresh environment with expiry switched on.
        using var u = new Umgebung(wurzel);
        // A 15-minute grant.
        var angelegt = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "kurz.example", Dauer: 15, Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default);
        // A 120-minute block, created with the revision returned by the grant.
        var lang = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "lang.example", Dauer: 120, Revision: angelegt.Stand.Revision, Bestaetigt: true), "Lorrevio", default);
        // At 14 minutes nothing is due, at 15 minutes the grant is due, so the end instant itself
        // counts as due; the 120-minute block plays no part yet.
        Check("Ablauf: vor Faelligkeit nichts faellig", !AdGuardListen.AblaufFaellig(u.P.Settings, Start.AddMinutes(14)) && AdGuardListen.AblaufFaellig(u.P.Settings, Start.AddMinutes(15)));
        // The clock moves to 16 minutes, after the grant's end.
        u.Uhr.Vor(TimeSpan.FromMinutes(16));

        // Worker with its own audit and journal folders, sharing the list service.
        var worker = new BrowseAblaufWorker(u.Api, Path.Combine(u.Ordner, "w-audit"), Path.Combine(u.Ordner, "w-journal"), u.Uhr, u.W.Listen);
        var d = await worker.Durchlauf();
        var nach = await u.W.Listen.Lesen();
        // The worker returns a job id and a verified result; three PUTs (two adds, one removal),
        // the grant gone and the block left.
        Check("Worker entfernt die faellige eigene Freigabe verifiziert (Host-Vertrag: AuftragId + verifiziert)",
            d is { AuftragId: not null, Ergebnis: { Verifiziert: true } } && u.P.Puts == 3 && nach.Freigabeliste.Count == 0
            && nach.Sperrliste.Single().Domain == "lang.example" && !u.Regeln().Any(x => (string)x! == "@@||kurz.example^$important"));
        // The browse grant and the foreign block rule from the initial rules are not touched by
        // expiry.
        Check("Worker laesst Browse-Freigabe und Fremdregeln unberuehrt",
            u.Regeln().Any(x => (string)x! == "@@||wiki.example^$important") && u.Regeln().Any(x => (string)x! == "||fremd.example^"));
        var zweit = await worker.Durchlauf();
        // With nothing due, the result has neither a job id nor an outcome, and no PUT is sent.
        Check("Worker: nichts faellig -> kein PUT", zweit.AuftragId == null && zweit.Ergebnis == null && u.P.Puts == 3);
        // Removals made by expiry are audited with the actor Ablauf.
        Check("Ablauf-Audit mit Akteur Ablauf", AuditText(Path.Combine(u.Ordner, "audit")).Contains("\"akteur\":\"Ablauf\""));
        // The clock moves to 136 minutes, after the 120-minute block's end.
        u.Uhr.Vor(TimeSpan.FromHours(2));
        // The next write is rejected with 400.
        u.P.Modus = "put-400";
        var abgelehnt = await worker.Durchlauf();
        // A rejected expiry write reports nothing to the host, halts expiry for the lists, and
        // counts as the fourth PUT.
        Check("Ablauf-PUT abgelehnt -> keine Erfolgsmeldung an den Host, Ablauf der Listen angehalten",
            abgelehnt.AuftragId == null && abgelehnt.Ergebnis == null && u.W.Listen.AblaufZustand.Contains("angehalten") && u.P.Puts == 4);
        // The fake works normally again, but expiry stays halted.
        u.P.Modus = "";
        // While halted, the worker sends nothing, even though the block is still due.
        await worker.Durchlauf(); // angehalten: kein neuer Versuch
        Check("Nach ungewissem Ablauf: kein automatischer Neuversuch", u.P.Puts == 4);
        // While expiry is halted, new timed entries are refused with 409.
        var befristet = await Code(() => u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "z.example", Dauer: 30, Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default));
        Check("Befristen ohne aktiven Ablauf -> 409", befristet == 409);

        // Befristen ohne aktiven Ablauf wird verweigert; unbefristet bleibt erlaubt
        using var aus = new Umgebung(wurzel);
        // Second environment where expiry was never switched on.
        aus.W.Listen.AblaufAktiv = false;
        // A timed block is refused with 409; only then is an untimed one tried.
        var unbefristetOk = await Code(() => aus.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "z.example", Dauer: 30, Revision: aus.Rev(), Bestaetigt: true), "Lorrevio", default)) == 409;
        // unbefristetOk holds the combined result: the timed add refused and the untimed add
        // accepted with 200.
        if (unbefristetOk)
            unbefristetOk = await Code(() => aus.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "z.example", Revision: aus.Rev(), Bestaetigt: true), "Lorrevio", default)) == 200;
        Check("Ablauf-Worker nicht eingerichtet: Befristung verweigert, unbefristet erlaubt", unbefristetOk);
    }

    private static async Task Kinderschutz(string wurzel)
    {
        // Fresh environment with three child-protection switches on.
        using var u = new Umgebung(wurzel);
        // The schedule has Monday enabled with one period from 8:00 to 12:30, and Sunday disabled
        // with no periods.
        u.P.Settings["parental_control_settings"]!["screen_time_schedule"] = JsonNode.Parse("""{"daily_schedule":[{"day_of_week":"MONDAY","enabled":true,"periods":[{"start":{"hours":8,"minutes":0},"end":{"hours":12,"minutes":30}}]},{"day_of_week":"SUNDAY","enabled":false,"periods":[]}]}""");
        var s = await u.W.Kinderschutz.Lesen();
        // Three switches in a fixed order, all on, plus the main switch; they apply to both
        // children and need confirmation.
        Check("Lesen: drei Schalter + Hauptschalter, gilt fuer beide Kinder, Bestaetigung Pflicht",
            s.Hauptschalter && s.Schalter.Select(x => x.Feld).SequenceEqual(["block_adult_websites_enabled", "engines_safe_search_enabled", "youtube_safe_search_enabled"])
            && s.Schalter.All(x => x.Ist) && s.Geltung == "beide-kinder" && s.BestaetigungNoetig && s.Hinweis.Contains("beide Kinder"));
        // The schedule is read-only and shown as pauses: Monday's period is formatted as
        // "08:00–12:30", and Sunday is reported as inactive.
        Check("Zeitplan nur lesend mit KB-Semantik (Pause), deaktivierter Tag ehrlich",
            s.Zeitplan is { Lesbar: true } p && p.Hinweis.Contains("pausiert") && p.Hinweis.Contains("Wächter")
            && p.Tage.Single(t => t.Tag == "MONDAY").Pausen.SequenceEqual(["08:00–12:30"]) && p.Tage.Single(t => t.Tag == "SUNDAY").Aktiv == false);
        // Categories are reported as unavailable, because they can be written but not read back.
        Check("Kategorien als nicht verfuegbar gekennzeichnet (nur schreibbar, nicht zuruecklesbar)",
            !s.Kategorien.Verfuegbar && s.Kategorien.Hinweis.Contains("nicht zurücklesen"));
        // Ungueltige Eingaben, kein PUT
        foreach (var (name, aend, code) in new (string Name, SchalterAenderung A, int Code)[]
        {
            ("ohne Bestaetigung", new SchalterAenderung("youtube_safe_search_enabled", false, s.Revision), 400), ("Hauptschalter nicht freigegeben", new SchalterAenderung("enabled", false, s.Revision, true), 400),
            ("Kategorien nicht schreibbar", new SchalterAenderung("blocked_filtering_categories", false, s.Revision, true), 400), ("Zeitplan nicht schreibbar", new SchalterAenderung("screen_time_schedule", false, s.Revision, true), 400),
            ("ohne Wert", new SchalterAenderung("youtube_safe_search_enabled", null, s.Revision, true), 400), ("veraltete Revision", new SchalterAenderung("youtube_safe_search_enabled", false, new string('A', 64), true), 409)
        })
            Check($"Schalter abgewiesen ({name}) -> {code}, kein PUT", await Code(() => u.W.Kinderschutz.Aendern(aend, "Lorrevio", default)) == code && u.P.Puts == 0);
        // YouTube-Schalter aendern: genau ein Feld im Payload, Zeitplan bleibt unberuehrt (nicht gesendet)
        var vorher = u.P.Settings.DeepClone();
        // The first real change comes after the invalid attempts, which must all have left the PUT
        // count at zero.
        var ok = await u.W.Kinderschutz.Aendern(new SchalterAenderung("youtube_safe_search_enabled", false, s.Revision, true), "Lorrevio", default);
        // The expected state is the pre-change copy with only this one field changed, so
        // DeepEquals proves the write changed nothing else, including the schedule.
        vorher["parental_control_settings"]!["youtube_safe_search_enabled"] = false;
        // The payload holds exactly one field inside parental_control_settings.
        Check("YouTube aus: Payload genau {parental_control_settings:{youtube_safe_search_enabled:false}}",
            u.P.Puts == 1 && u.P.Payload!.ToJsonString() == "{\"parental_control_settings\":{\"youtube_safe_search_enabled\":false}}");
        // Verified and changed; the returned state shows the switch off and the message names both
        // children.
        Check("YouTube aus: verifiziert, alles andere unveraendert (Zeitplan nicht gesendet)",
            ok.Verifiziert && ok.Geaendert && JsonNode.DeepEquals(vorher, u.P.Settings)
            && !ok.Stand.Schalter.Single(x => x.Feld == "youtube_safe_search_enabled").Ist && ok.Nachricht.Contains("beide Kinder"));
        // Schon so: kein PUT (No-op), verifiziert
        var schon = await u.W.Kinderschutz.Aendern(new SchalterAenderung("youtube_safe_search_enabled", false, ok.Stand.Revision, true), "Lorrevio", default);
        // Setting the switch to its current value sends nothing and still reports it as verified.
        Check("Schalter schon so: kein PUT, verifiziert", schon.Verifiziert && !schon.Geaendert && u.P.Puts == 1);
        // Fehlerpfade bei einem anderen Schalter
        foreach (var modus in new[] { "no-apply", "extra-change", "put-400" })
        {
            // A fresh environment for each failure mode, using a different switch.
            using var e = new Umgebung(wurzel);
            var rev = e.Rev();
            e.P.Modus = modus;
            // CodeText returns the status and message of the DienstFehler.
            var (code, text) = await CodeText(() => e.W.Kinderschutz.Aendern(new SchalterAenderung("engines_safe_search_enabled", false, rev, true), "Lorrevio", default));
            // Unapplied, extra-changed or rejected writes all give 502 after exactly one PUT, with
            // a text about verification and no claim that the change was saved.
            Check($"Schalter {modus}: 502, keine Erfolgsmeldung", code == 502 && e.P.Puts == 1 && text.Contains("verifiziert") && !text.Contains("gespeichert"));
        }
        // Nicht schreibbarer Schalterwert (String statt Boolean)
        using var kaputt = new Umgebung(wurzel);
        // The switch holds a string instead of a boolean in the fake.
        kaputt.P.Settings["parental_control_settings"]!["youtube_safe_search_enabled"] = "ja";
        var nichtSchreibbar = await Code(() => kaputt.W.Kinderschutz.Aendern(new SchalterAenderung("youtube_safe_search_enabled", false, kaputt.Rev(), true), "Lorrevio", default));
        // A non-boolean value makes the switch not writable: 502 and no PUT.
        Check("Schalterwert kein Boolean -> nicht schreibbar, kein PUT", nichtSchreibbar == 502 && kaputt.P.Puts == 0);
    }

    // --- Auswertung ---

    private static async Task Auswertung(string wurzel)
    {
        // Fresh environment; evaluation only reads.
        using var u = new Umgebung(wurzel);
        var a24 = await u.W.Auswertung.Auswerten("Paul", "24h");
        // The totals come from the stats buckets: 60 + 40 = 100 queries and 25 + 15 = 40 blocked.
        Check("24h: Anfragen/blockiert aus stats/time summiert", a24.Anfragen == 100 && a24.Blockiert == 40 && a24.Zeitraum == "24h" && a24.Geraet == "Paul");
        // Two pages, one overlap entry removed, five entries counted and the result complete; the
        // top list is ads 2, tracker 2, adult 1, and ads carries the reason FILTERS.
        Check("24h: query_log ueber 2 Seiten, Ueberlappung entfernt, Top-Liste sortiert mit Grund",
            a24.Seiten == 2 && a24.DuplikateEntfernt == 1 && a24.ProtokollEintraege == 5 && a24.Vollstaendig
            && a24.TopBlockiert.Select(x => (x.Domain, x.Anzahl)).SequenceEqual([("ads.example", 2), ("tracker.example", 2), ("adult.example", 1)])
            && a24.TopBlockiert[0].Grund == "FILTERS");
        // Abfrage-Form: nur GET, nur Zielgeraet mit limit=1000, beide Sperrstatus, timespan LAST_HOUR_24
        var logs = u.P.Anfragen.Where(x => x.Pfad.StartsWith("/oapi/v1/query_log")).ToList();
        // All requests are GET; exactly two query_log requests, one per page, each filtered by the
        // second child's device, the child server, limit=1000, both blocked statuses and the
        // 24-hour span, plus one stats/time request with the same device and span.
        Check("Abfragen nur GET, Geraet 5b822dba am Kinderserver, limit=1000, beide Sperrstatus, timespan",
            u.P.Anfragen.All(x => x.Methode == "GET") && logs.Count == 2 && logs.All(x => x.Pfad.Contains("devices=5b822dba") && x.Pfad.Contains("dns_servers=22556fdc")
                && x.Pfad.Contains("limit=1000") && x.Pfad.Contains("statuses=REQUEST_BLOCKED") && x.Pfad.Contains("statuses=RESPONSE_BLOCKED") && x.Pfad.Contains("timespan=LAST_HOUR_24"))
            && u.P.Anfragen.Any(x => x.Pfad.StartsWith("/oapi/v1/stats/time") && x.Pfad.Contains("devices=5b822dba") && x.Pfad.Contains("timespan=LAST_HOUR_24")));
        // Keine Auswertungsdateien im Datenordner
        Check("Nicht dauerhaft gespeichert: keine Datei im Datenordner ausser Soll/Audit",
            !Directory.Exists(u.Ordner) || Directory.GetFiles(u.Ordner, "*", SearchOption.AllDirectories).All(x => !x.Contains("auswertung", StringComparison.OrdinalIgnoreCase)));
        // Kurzzeit-Zwischenspeicher: zweiter Aufruf ohne neue Anfragen
        var n = u.P.Anfragen.Count;
        // Second identical evaluation.
        var erneut = await u.W.Auswertung.Auswerten("Paul", "24h");
        // It is served from memory: the flag is set and no new request is recorded.
        Check("Kurzzeit-Zwischenspeicher im Speicher: zweiter Aufruf ohne neue Anfrage", erneut.AusZwischenspeicher && u.P.Anfragen.Count == n);
        var a7 = await u.W.Auswertung.Auswerten("Lena", "7d");
        // The 7-day span is sent as LAST_DAYS_7, here for the first child's device.
        Check("7d: timespan LAST_DAYS_7 fuer Lena ebb61ca9", a7.Zeitraum == "7d" && u.P.Anfragen.Any(x => x.Pfad.Contains("devices=ebb61ca9") && x.Pfad.Contains("timespan=LAST_DAYS_7")));
        // Ungueltig: unbekanntes Geraet (Lorrevio) und ungueltiger Zeitraum; keine Anfrage
        n = u.P.Anfragen.Count;
        // A name that is not a configured child (the parent account) is refused.
        var namensunbekannt = await Code(() => u.W.Auswertung.Auswerten("Lorrevio", "24h"));
        // 400, and no query_log request after the count taken before.
        Check("Unbekanntes Geraet (Lorrevio) -> 400 ohne Protokollabfrage", namensunbekannt == 400 && !u.P.Anfragen.Skip(n).Any(x => x.Pfad.Contains("query_log")));
        var zeitraum = await Code(() => u.W.Auswertung.Auswerten("Paul", "90d"));
        // Spans other than the supported ones, such as 90d, give 400.
        Check("Ungueltiger Zeitraum -> 400", zeitraum == 400);
        // Geraet live nicht (mehr) am Kinderserver
        u.P.Umbenannt = true;
        // With the first child's device renamed on the child server, it is not found there.
        var weg = await Code(() => u.W.Auswertung.Auswerten("Lena", "24h"));
        // 404, even though a device with that name exists on the parents' server.
        Check("Geraet live nicht am Kinderserver -> 404-Meldung ohne Protokollabfrage", weg == 404);
        // Endlose Seiten/Zyklus/429/fremdes Geraet in der Protokollmenge: klar unvollstaendig bzw. Fehler, nie geraten
        using (var endlos = new Umgebung(wurzel))
        {
            // Paging that never ends.
            endlos.P.Modus = "log-endlos";
            var je = await endlos.W.Auswertung.Auswerten("Paul", "24h");
            // Paging stops after 10 pages and the result is marked incomplete with a hint saying
            // so.
            Check("Endlose Seiten -> Abbruch nach MaxSeiten, ehrlich unvollstaendig", je.Seiten == 10 && !je.Vollstaendig && je.Hinweis.Contains("unvollständig"));
        }
        using (var zyk = new Umgebung(wurzel))
        {
            zyk.P.Modus = "log-zyklus";
            // A repeated cursor fails with 502 instead of returning partial counts.
            Check("Wiederholter Cursor -> Fehler statt Teilzahl", await Code(() => zyk.W.Auswertung.Auswerten("Paul", "24h")) == 502);
        }
        using (var dr = new Umgebung(wurzel))
        {
            // The stats request is throttled with 429.
            dr.P.Modus = "stats-429";
            Exception? ex = null;
            // Any exception is captured so it can be classified below.
            try { await dr.W.Auswertung.Auswerten("Paul", "24h"); } catch (Exception e) { ex = e; }
            // The exception is classified as throttling by AdGuardFehlerText.Fuer.
            Check("429 bei stats -> Drosselungs-Meldung", ex != null && AdGuardFehlerText.Fuer(ex, false).Art == "drosselung");
        }
        using (var fr = new Umgebung(wurzel))
        {
            fr.P.Modus = "log-fremd";
            // An entry belonging to another device fails the evaluation with 502 instead of being
            // counted.
            Check("Protokolleintrag eines fremden Geraets/Servers -> Fehler statt Vermischung", await Code(() => fr.W.Auswertung.Auswerten("Paul", "24h")) == 502);
        }
        // Only devices, stats/time and query_log are allowed, and only with a query string; the
        // settings path, a path without a query and a per-device path are refused.
        Check("GET-Allowlist: nur devices, stats/time, query_log", AdGuardAuswertung.IstErlaubterPfad("/oapi/v1/query_log?x=1") && AdGuardAuswertung.IstErlaubterPfad("/oapi/v1/stats/time?x=1")
            && AdGuardAuswertung.IstErlaubterPfad("/oapi/v2/devices?x=1") && !AdGuardAuswertung.IstErlaubterPfad("/oapi/v1/dns_servers/22556fdc/settings")
            && !AdGuardAuswertung.IstErlaubterPfad("/oapi/v1/query_log") && !AdGuardAuswertung.IstErlaubterPfad("/oapi/v1/devices/ebb61ca9"));
    }

    // --- Abgleich ---

    private static async Task Abgleich(string wurzel)
    {
        // Beta on, so the reconciliation also covers a single-child entry.
        using var u = new Umgebung(wurzel, beta: true);
        // First reconciliation, before any cockpit write.
        var soll = await u.W.Abgleich.Ermitteln();
        // With no stored target, every row is kein-soll and the result is not reported as equal.
        Check("Ohne Soll: ehrlich 'kein Soll', nicht 'gleich'", !soll.SollVorhanden && !soll.Gleich && soll.Zeilen.All(z => z.Status == "kein-soll"));
        // Cockpit-Schreibvorgaenge erzeugen das Soll; danach stimmen Soll und Ist ueberein
        var a = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "sperre", "a.example", Revision: u.Rev(), Bestaetigt: true), "Lorrevio", default);
        // A single-child grant for the first child, using the revision from the previous add.
        var b = await u.W.Listen.Aendern(new ListenAenderung("hinzufuegen", "freigabe", "b.example", Kind: "Lena", Revision: a.Stand.Revision, Bestaetigt: true), "Lorrevio", default);
        // Setting a switch through the cockpit also enters it into the stored target.
        await u.W.Kinderschutz.Aendern(new SchalterAenderung("engines_safe_search_enabled", true, b.Stand.Revision, true), "Lorrevio", default);
        var gleich = await u.W.Abgleich.Ermitteln();
        // Target and actual state match, with exactly two list rows, both gleich.
        Check("Nach Cockpit-Schreibvorgaengen: Soll = Ist", gleich.SollVorhanden && gleich.Gleich && gleich.Zeilen.Where(z => z.Bereich == "liste").All(z => z.Status == "gleich") && gleich.Zeilen.Count(z => z.Bereich == "liste") == 2);
        // Cloud-Aenderung ohne Cockpit-Teilnahme: Paar entfernen, fremde Regel anhaengen, Schalter drehen
        var rules = u.Regeln();
        // Index of the own rule; its marker sits directly before it because marker and rule are
        // added as a pair.
        var idx = rules.Select((x, n) => (x, n)).First(t => (string)t.x! == "||a.example^").n;
        // Removing the rule first keeps idx - 1 pointing at its marker.
        rules.RemoveAt(idx);              // die eigene Regel weg...
        rules.RemoveAt(idx - 1);          // ...mit ihrer Markerzeile
        // A pair in marker format that the cockpit never stored, which must be reported as
        // nur-in-cloud.
        rules.Add("! VELVERIO-LISTE v1 sperre abcdefabcdefabcdefabcdefabcdefab 0 alle c.example");
        rules.Add("||c.example^");
        // The switch is turned off in the cloud, so the target (on) and the actual value (off)
        // differ.
        u.P.Settings["parental_control_settings"]!["engines_safe_search_enabled"] = false;
        u.P.Umbenannt = true; // b.example: $client-Geraet Lena heisst am Kinderserver jetzt Lena-alt
        // Reconciliation after the cloud-side changes.
        var diff = await u.W.Abgleich.Ermitteln();
        // The removed pair is fehlt-in-cloud, the unknown pair nur-in-cloud, and the switch row is
        // abweichend with target an and actual aus.
        Check("Diff: entferntes Paar 'fehlt-in-cloud', unbekanntes Paar 'nur-in-cloud', Schalter 'abweichend'",
            !diff.Gleich && diff.Zeilen.Any(z => z.Status == "fehlt-in-cloud" && z.Titel.Contains("a.example"))
            && diff.Zeilen.Any(z => z.Status == "nur-in-cloud" && z.Titel.Contains("c.example"))
            && diff.Zeilen.Any(z => z.Bereich == "schalter" && z.Schluessel == "engines_safe_search_enabled" && z.Status == "abweichend" && z.Soll == "an" && z.Ist == "aus"));
        // A hint reports that the first child's $client device is no longer on the child server.
        Check("Diff-Hinweis: $client-Geraet 'Lena' nicht mehr am Kinderserver", diff.Hinweise.Any(h => h.Contains("Lena") && h.Contains("nicht")));
        // Ist uebernehmen: bestaetigt, ohne AdGuard-Schreiben, danach gleich
        var puts = u.P.Puts;
        // Without confirmation, taking over the actual state is refused with 400.
        var ohneBestaetigung = await Code(() => u.W.Abgleich.IstUebernehmen(new AbgleichAenderung("ist-uebernehmen", diff.Revision), "Lorrevio", default));
        Check("Ist uebernehmen ohne Bestaetigung -> 400", ohneBestaetigung == 400);
        // With a stale revision it is refused with 409.
        var alteRevision = await Code(() => u.W.Abgleich.IstUebernehmen(new AbgleichAenderung("ist-uebernehmen", new string('0', 64), true), "Lorrevio", default));
        Check("Ist uebernehmen mit veralteter Revision -> 409", alteRevision == 409);
        // Confirmed and with the current revision, the actual state is taken over.
        var uebernommen = await u.W.Abgleich.IstUebernehmen(new AbgleichAenderung("ist-uebernehmen", diff.Revision, true), "Lorrevio", default);
        // Taking over changes only the local target: no PUT, equal afterwards, and an audit entry
        // soll-uebernehmen.
        Check("Ist uebernehmen: nur lokal (kein PUT), danach gleich, auditiert",
            uebernommen.Gleich && u.P.Puts == puts && AuditText(Path.Combine(u.Ordner, "audit")).Contains("soll-uebernehmen"));
        // Soll-Datei liegt privat im Datenordner und enthaelt keinen Schluessel
        var datei = u.W.Soll.Datei;
        // The target file exists, contains neither the key nor foreign domains, and passes
        // PrivateStoreFiles.CheckPrivate without throwing.
        Check("Soll-Datei privat und ohne Schluessel/Domains anderer Quellen", File.Exists(datei) && !File.ReadAllText(datei).Contains("fake-key")
            && !File.ReadAllText(datei).Contains("fremd.example") && Ok(() => PrivateStoreFiles.CheckPrivate(datei)));
    }

    /// <summary>
    /// Reports whether the action ran without throwing; any exception counts as false.
    /// </summary>
    private static bool Ok(Action a) { try { a(); return true; } catch { return false; } }

    // --- HTTP (Rollen, CSRF, Content-Type, Größe, Host-Verdrahtung) ---

    private static async Task Http(string wurzel)
    {
        // Every AdGuard page, script and API route is listed in the route table with the Admin
        // role.
        Check("Routen: alle AdGuard-Routen Admin in CockpitRouten", () => new[] { "GET /adguard", "GET /adguard.js", "GET /api/adguard/regeln", "POST /api/adguard/regeln",
            "GET /api/adguard/kinderschutz", "POST /api/adguard/kinderschutz", "GET /api/adguard/auswertung", "GET /api/adguard/abgleich", "POST /api/adguard/abgleich" }
            .All(k => CockpitRouten.Tabelle.TryGetValue(k, out var x) && x == RoutenRolle.Admin));
        // Fresh environment, served through real HTTP routes below.
        using var u = new Umgebung(wurzel);
        // Auth store in its own folder, sharing the environment's test clock.
        var auth = new CockpitAuth(Path.Combine(wurzel, "auth-" + Guid.NewGuid().ToString("N")), u.Uhr, null, null, null, 1000);
        // Setup reads the one-time setup code from its file and creates the super user; an admin
        // account is created next.
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Walter", PwSuper);
        auth.Anlegen("Lorrevio", "admin", PwAdmin);
        // Builds and starts a minimal web host with the protection, auth and AdGuard routes.
        var (app, host) = await CockpitAuthTests.Starten(() =>
        {
            var b = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
            // Port 0 lets the operating system choose a free port on the loopback address.
            b.WebHost.UseUrls("http://127.0.0.1:0");
            // Logging providers are removed so test output holds only check results.
            b.Logging.ClearProviders();
            var a = b.Build();
            // Protection and auth enforcement are registered before the AdGuard routes, so every
            // AdGuard request passes both.
            VorschauHost.Schutz(a, 0, true);
            auth.Erzwingen(a); auth.Map(a);
            AdGuardVerwaltungHttp.Map(a, u.W, "aus");
            return a;
        });
        try
        {
            // Client without a session.
            using var gast = new CockpitAuthTests.Klient(host);
            var (seiteOhneStatus, _, seiteOhneAntwort) = await gast.Send("GET", "/adguard");
            // Without login the page redirects with 302 to /login.
            Check("Ohne Login: GET /adguard -> 302 /login", seiteOhneStatus == 302 && seiteOhneAntwort.Headers.Location?.OriginalString == "/login");
            // Without login, each API and script GET is answered with 401.
            foreach (var pfad in new[] { "/adguard.js", "/api/adguard/regeln", "/api/adguard/kinderschutz", "/api/adguard/auswertung?geraet=Paul&zeitraum=24h", "/api/adguard/abgleich" })
                Check("Ohne Login: GET " + pfad + " -> 401", await gast.Send("GET", pfad) is (401, _, _));
            // Without login, POSTs get 401 and reach no PUT.
            foreach (var pfad in new[] { "/api/adguard/regeln", "/api/adguard/kinderschutz", "/api/adguard/abgleich" })
                Check("Ohne Login: POST " + pfad + " -> 401, kein PUT", await gast.Send("POST", pfad, new { }) is (401, _, _) && u.P.Puts == 0);

            // Client that logs in as the admin account.
            using var lorrevio = new CockpitAuthTests.Klient(host);
            await lorrevio.Anmelden("Lorrevio", PwAdmin);
            var (seiteStatus, seite, seiteAntwort) = await lorrevio.Send("GET", "/adguard");
            // All Content-Security-Policy values are joined so the policy can be searched as one
            // string.
            var csp = seiteAntwort.Headers.TryGetValues("Content-Security-Policy", out var cspWerte) ? string.Join(";", cspWerte) : "";
            // The page loads its scripts from its own origin, the policy allows script-src 'self',
            // and the HTML contains no inline <script> tag.
            Check("Teilseite /adguard: eigene Seite, strenge CSP (script-src 'self', kein Inline-Skript)", seiteStatus == 200 &&
                seite.Contains("/adguard.js") && seite.Contains("/sitzung.js") && csp.Contains("script-src 'self'") && !csp.Contains("unsafe-inline'; style") && !Regex.IsMatch(seite, "<script>"));
            // The script builds its DOM with textContent and uses none of the listed HTML-writing
            // or eval calls.
            Check("adguard.js: DOM/textContent, kein innerHTML/outerHTML/insertAdjacentHTML/document.write/eval",
                await lorrevio.Send("GET", "/adguard.js") is (200, var js, _) && js.Contains("textContent") &&
                !new[] { "innerHTML", "outerHTML", "insertAdjacentHTML", "document.write", "eval(" }.Any(js.Contains));
            // Admin: GET + POST mit CSRF, Content-Type, Laenge
            var (regelnStatus, regelnJson, _) = await lorrevio.Send("GET", "/api/adguard/regeln");
            // The revision read from the rules endpoint is needed for the POSTs below.
            var revision = (string?)JsonNode.Parse(regelnJson)?["revision"];
            // 200 with a 64-character revision and no key in the body.
            Check("Admin: GET regeln -> 200 mit Revision, ohne Schluessel", regelnStatus == 200 && revision?.Length == 64 && !regelnJson.Contains("fake-key"));
            // Serialized as the JSON body of the POSTs below.
            var auftrag = new { aktion = "hinzufuegen", art = "sperre", domain = "http.example", revision, bestaetigung = true };
            // With the fourth argument false, Send omits the CSRF token, and the request is
            // refused with 403.
            Check("Admin: POST ohne CSRF -> 403, kein PUT", await lorrevio.Send("POST", "/api/adguard/regeln", auftrag, false) is (403, _, _) && u.P.Puts == 0);
            // A foreign Origin header is refused with 403 even with a session.
            Check("Admin: POST fremder Origin -> 403", await lorrevio.Send("POST", "/api/adguard/regeln", auftrag, true, new Dictionary<string, string> { ["Origin"] = "http://evil.example" }) is (403, _, _) && u.P.Puts == 0);
            // RohPost controls the Content-Type directly; text/plain is refused with 400.
            Check("Admin: POST text/plain -> 400", (await RohPost(lorrevio, "/api/adguard/regeln", JsonSerializer.Serialize(auftrag), "text/plain")) == 400 && u.P.Puts == 0);
            // The serialized body's closing brace is replaced to append a field the endpoint does
            // not know.
            Check("Admin: POST unbekanntes Feld (serverId) -> 400", (await RohPost(lorrevio, "/api/adguard/regeln", JsonSerializer.Serialize(auftrag)[..^1] + ",\"serverId\":\"dc163d4f\"}", "application/json")) == 400 && u.P.Puts == 0);
            // The same trick repeats the domain key, which is refused with 400.
            Check("Admin: POST doppeltes Feld -> 400", (await RohPost(lorrevio, "/api/adguard/regeln", JsonSerializer.Serialize(auftrag)[..^1] + ",\"domain\":\"x.example\"}")) == 400);
            // A body with a 5000-character domain exceeds the size limit and is refused with 400.
            Check("Admin: POST zu gross -> 400", (await RohPost(lorrevio, "/api/adguard/regeln", "{\"domain\":\"" + new string('a', 5000) + "\"}")) == 400);
            // A body that is not valid JSON is refused with 400.
            Check("Admin: POST kaputtes JSON -> 400", (await RohPost(lorrevio, "/api/adguard/regeln", "{")) == 400);
            // A valid POST with CSRF, session and current revision gives 200 verified and the
            // first PUT.
            Check("Admin: POST mit CSRF -> 200 verifiziert", await lorrevio.Send("POST", "/api/adguard/regeln", auftrag) is (200, var aj, _) && (bool?)JsonNode.Parse(aj)?["verifiziert"] == true && u.P.Puts == 1);
            // The audit actor comes from the logged-in session.
            Check("Audit: Akteur aus der Sitzung (Lorrevio)", AuditText(Path.Combine(u.Ordner, "audit")).Contains("\"akteur\":\"Lorrevio\""));
            // Sending the same body again reuses a revision that is now stale: 409 with a fehler
            // field.
            Check("POST mit alter Revision -> 409 mit Text", await lorrevio.Send("POST", "/api/adguard/regeln", auftrag) is (409, var cj, _) && JsonNode.Parse(cj)?["fehler"] != null);
            // Kinderschutz-, Auswertungs- und Abgleich-Routen
            var (_, ksJson, _) = await lorrevio.Send("GET", "/api/adguard/kinderschutz");
            // The child-protection state supplies the revision for the switch POST.
            var ksNode = JsonNode.Parse(ksJson)!;
            // The JSON uses camelCase names such as geltung and bestaetigungNoetig.
            Check("GET kinderschutz: geltung beide-kinder, bestaetigungNoetig",
                (string?)ksNode["geltung"] == "beide-kinder" && (bool?)ksNode["bestaetigungNoetig"] == true);
            // A confirmed switch change with CSRF gives 200 verified and the second PUT.
            Check("POST kinderschutz (Admin, CSRF, Bestaetigung) -> 200 verifiziert",
                await lorrevio.Send("POST", "/api/adguard/kinderschutz", new
                {
                    feld = "youtube_safe_search_enabled", wert = false,
                    revision = (string?)ksNode["revision"], bestaetigung = true,
                }) is (200, var ksa, _) && (bool?)JsonNode.Parse(ksa)?["verifiziert"] == true && u.P.Puts == 2);
            // A valid evaluation request returns counters.
            Check("GET auswertung -> 200 mit Zaehlern",
                await lorrevio.Send("GET", "/api/adguard/auswertung?geraet=Paul&zeitraum=7d") is (200, var ausj, _) && JsonNode.Parse(ausj)?["anfragen"] != null);
            // A name that is not a configured child gives 400.
            Check("GET auswertung ungueltig -> 400", await lorrevio.Send("GET", "/api/adguard/auswertung?geraet=Lorrevio&zeitraum=24h") is (400, _, _));
            var (_, abglJson, _) = await lorrevio.Send("GET", "/api/adguard/abgleich");
            var abgl = JsonNode.Parse(abglJson)!;
            // Reconciliation returns its rows and a 64-character revision.
            Check("GET abgleich -> Zeilen + Revision", abgl["zeilen"] is JsonArray && ((string?)abgl["revision"])?.Length == 64);
            // Taking over the actual state over HTTP sends no PUT; the count stays at 2.
            Check("POST abgleich ist-uebernehmen -> 200, kein PUT", await lorrevio.Send("POST", "/api/adguard/abgleich", new
            {
                aktion = "ist-uebernehmen", revision = (string?)abgl["revision"], bestaetigung = true,
            }) is (200, _, _) && u.P.Puts == 2);
            // Drosselung und Zeitueberschreitung werden ehrlich gemeldet
            u.P.Modus = "get-429";
            // A throttled settings read.
            var (drStatus, drText, _) = await lorrevio.Send("GET", "/api/adguard/regeln");
            // It becomes 503 with a JSON body whose art is drosselung and whose text names 429.
            Check("GET bei 429 -> 503 ehrliche Drosselungsmeldung", drStatus == 503 && drText.Contains("429") && (string?)JsonNode.Parse(drText)?["art"] == "drosselung");
            // Reads now time out.
            u.P.Modus = "get-timeout";
            // A read timeout becomes 504.
            Check("GET bei Zeitueberschreitung -> 504", await lorrevio.Send("GET", "/api/adguard/kinderschutz") is (504, _, _));
            // Back to normal behaviour for the final checks.
            u.P.Modus = "";
            // No request ever contained the parents' server id, and every non-GET request was a
            // PUT to the child server's settings.
            Check("Spanien dc163d4f: kein einziger Zugriff; alle PUTs nur auf den Kinderserver",
                !u.P.Anfragen.Any(x => x.Pfad.Contains(Spanien))
                && u.P.Anfragen.Where(x => x.Methode != "GET").All(x => x.Methode == "PUT" && x.Pfad == "/oapi/v1/dns_servers/22556fdc/settings")
                && u.P.Puts >= 2);
            // Kinderserver = Elternserver (Spanien) wird abgelehnt
            Check("Erstellen verweigert Kinderserver = Eltern-Server (Spanien)", () =>
            {
                // A configuration whose child server is the parents' server.
                var c2 = K(); c2.AdGuard.KinderServerId = Spanien;
                // Erstellen must refuse it with InvalidOperationException.
                try { AdGuardVerwaltung.Erstellen(new DienstSperrenApi(u.Schreib, "https://example.invalid", Spanien, "fake-key"), u.Lesen, c2, "fake-key", Path.Combine(wurzel, "x"), u.Uhr, null); return false; }
                catch (InvalidOperationException) { return true; }
            });
            Check("Erstellen verweigert Schreibadapter mit anderem Server als Konfig", () =>
            {
                // A write adapter bound to a server other than the one in the configuration.
                var api = new DienstSperrenApi(u.Schreib, "https://example.invalid", "anderer", "fake-key");
                // Erstellen must refuse the mismatch with InvalidOperationException.
                try { AdGuardVerwaltung.Erstellen(api, u.Lesen, K(), "fake-key", Path.Combine(wurzel, "y"), u.Uhr, null); return false; } catch (InvalidOperationException) { return true; }
            });
        }
        finally { await app.DisposeAsync(); }
    }

    // --- Testmodus: echter Cockpit-Host ohne Live-Adapter ---

    private static async Task Testmodus(string wurzel)
    {
        // Test mode uses the real system clock.
        var auth = new CockpitAuth(Path.Combine(wurzel, "tm-auth"), TimeProvider.System, null, null, null, 1000);
        // The same account setup as in the HTTP section, in its own folder.
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Walter", PwSuper);
        auth.Anlegen("Lorrevio", "admin", PwAdmin);
        // A real cockpit host built from the test configuration, in which the AdGuard routes are
        // mapped without live adapters.
        var (app, host) = await CockpitAuthTests.Starten(() => CockpitHost.Erstellen(new CockpitStart(0, true, CockpitAuthTests.TestKonfig(),
            auth, Path.Combine(wurzel, "tm-daten"), null, null, null, null)));
        // app is disposed in the finally block whatever the checks do.
        try
        {
            using var lorrevio = new CockpitAuthTests.Klient(host);
            await lorrevio.Anmelden("Lorrevio", PwAdmin);
            // The routes exist but answer 503 with status nicht-eingerichtet.
            Check("Echter Cockpit-Host im Testmodus: Routen vorhanden, ehrlich 503 'nicht-eingerichtet'",
                await lorrevio.Send("GET", "/api/adguard/regeln") is (503, var tj, _) && (string?)JsonNode.Parse(tj)?["status"] == "nicht-eingerichtet");
            // A POST is also answered with 503.
            Check("Testmodus: POST -> 503 (keine Live-Adapter)",
                await lorrevio.Send("POST", "/api/adguard/kinderschutz", new
                {
                    feld = "youtube_safe_search_enabled", wert = false, revision = new string('0', 64), bestaetigung = true,
                }) is (503, _, _));
            // The page itself is still served with 200.
            Check("Testmodus: Teilseite trotzdem erreichbar (zeigt Hinweis)", await lorrevio.Send("GET", "/adguard") is (200, _, _));
        }
        finally
        {
            // app is disposed only when it is not null.
            if (app != null) await app.DisposeAsync();
        }
    }

    // --- Hilfen ---

    private static async Task<int> Code(Func<Task> f)
    {
        // Maps an awaited call to a status: 200 on success, the DienstFehler status code, or -1
        // for any other exception, so an unexpected exception type never matches an expected
        // status.
        try { await f(); return 200; }
        catch (DienstFehler ex) { return ex.StatusCode; }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Like Code but also returns DienstFehler's message, or only the type name for other
    /// exceptions, for checks on user-facing text.
    /// </summary>
    private static async Task<(int Code, string Text)> CodeText(Func<Task> f)
    {
        try { await f(); return (200, ""); }
        catch (DienstFehler ex) { return (ex.StatusCode, ex.Message); }
        catch (Exception ex) { return (-1, ex.GetType().Name); }
    }

    /// <summary>
    /// Joins the contents of every file below the folder, or returns an empty string when the
    /// folder does not exist.
    /// </summary>
    private static string AuditText(string ordner)
        => !Directory.Exists(ordner) ? "" : string.Join("\n", Directory.GetFiles(ordner, "*", SearchOption.AllDirectories).Select(File.ReadAllText));

    /// <summary>
    /// Sends a raw POST with the Klient's session cookie, Origin and CSRF token but a body and
    /// content type chosen by the caller.
    /// </summary>
    private static async Task<int> RohPost(CockpitAuthTests.Klient k, string pfad, string body, string typ = "application/json")
    {
        // A client with cookie handling off, so the Cookie header added below is sent exactly as
        // given.
        using var http = new HttpClient(new SocketsHttpHandler { UseCookies = false });
        using var m = new HttpRequestMessage(HttpMethod.Post, k.Basis + pfad);
        m.Headers.Add("Cookie", k.Cookie);
        m.Headers.Add("Origin", k.Basis);
        m.Headers.Add("X-CSRF-Token", k.Csrf);
        m.Content = new StringContent(body, Encoding.UTF8, typ);
        using var r = await http.SendAsync(m);
        // Only the status code matters to the callers.
        return (int)r.StatusCode;
    }
}
