/*
 * Exercises the shared AdGuard write lock with an in-memory HTTP handler that counts catalog,
 * settings-read and settings-write requests and can hold settings GETs until the test releases
 * them. Each scenario starts one operation, waits until the handler reports a held GET, then
 * starts or cancels a second operation. It checks that the second one made no provider request
 * while the first was still held. Outcomes go to the check callback as a label and a pass flag.
 * The scenarios cover a shared adapter, separate adapters for every pairing of operations, PUT and
 * readback failures, and which targets share one lock.
 */
using System.Net;
using System.Text.Json.Nodes;
namespace FenvaRix;

/// <summary>Deterministische Fixtureprobe: gemeinsamer AdGuard-Lock über Website und Dienste.</summary>
internal static class AdGuardSchreibSperrenTests
{
    /// <summary>
    /// Runs the shared-adapter scenario first, then the separate-adapter matrix, the two failure
    /// cases and the lock-target check; each handler is fresh, so counters start at zero.
    /// </summary>
    internal static async Task Ausfuehren(Action<string, bool> check)
    {
        using GateProvider provider = new();
        using HttpClient http = new(provider);
        // One adapter instance is shared by the website and service objects here, unlike
        // Konkurrenz, which gives each operation its own adapter.
        DienstSperrenApi api = new(http, "https://example.invalid", "kind", "fake-key");
        // A new GUID-named directory under the temp path gives every run its own storage
        // locations.
        string dir = Path.Combine(Path.GetTempPath(), "adguard-lock-tests", Guid.NewGuid().ToString("N"));
        BrowseAdGuard browse = new(api, Path.Combine(dir, "browse"));
        DienstSperren dienste = new(api, "kind", "Kinderserver", "fake-token",
            Path.Combine(dir, "dienste"));
        // Computed once from the initial settings and passed to the first two operations; it is
        // recomputed at the later call because the website write changes the rules.
        string revision = DienstSperren.Revision(provider.Settings);

        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(10));
        // Not awaited: with the default HoldRead of 1, this operation's first settings GET blocks
        // inside the handler until Release completes.
        Task<WebsiteErgebnis> first = browse.Freigeben(
            new WebsiteFreigabe("11111111111111111111111111111111", "example.org",
                Jetzt.AddMinutes(15)), revision, true, Jetzt, deadline.Token);
        // Once Entered completes, the website operation is parked mid-request, so anything that
        // follows runs while it is active.
        await provider.Entered.Task.WaitAsync(deadline.Token);
        int reads = provider.Reads;
        int catalogs = provider.Catalogs;

        using CancellationTokenSource cancel = new();
        // Uses its own token, so cancelling it does not touch the held website operation.
        Task<DienstErgebnis> waiting = dienste.Aendern(
            new DienstAenderung("tiktok", true, revision, true), cancel.Token);
        cancel.Cancel();
        // A DienstFehler leaves cancelled false, so the check fails when the waiter ends with a
        // provider error instead of a cancellation.
        bool cancelled = false;
        try { await waiting; }
        catch (OperationCanceledException) { cancelled = true; }
        catch (DienstFehler) { }
        // Writes must still be 0 because the website operation is parked before its PUT; unchanged
        // read and catalog counts show the waiter made no request at all.
        bool untouched = provider.Reads == reads && provider.Catalogs == catalogs
            && provider.Writes == 0;
        // Release stays completed, so every later GET on this handler passes the hold without
        // waiting.
        provider.Release.TrySetResult();
        WebsiteErgebnis websiteErgebnis = await first;
        // Exactly one write means only the website PUT reached the handler.
        check("Website hält serverweiten Lock: wartende Dienständerung vor jedem Providerzugriff abbrechbar",
            cancelled && untouched && websiteErgebnis.Verifiziert && provider.Writes == 1);

        DienstErgebnis afterFree = await dienste.Aendern(
            new DienstAenderung("tiktok", true, DienstSperren.Revision(provider.Settings), true),
            deadline.Token);
        // The handler applies only blocked_services from a service PUT, so the two rules must come
        // from the website write.
        check("Nach Website-Readback wird gemeinsamer Lock für Dienständerung freigegeben",
            afterFree.Verifiziert && provider.Writes == 2
            && provider.Settings["user_rules_settings"]!["rules"]!.AsArray().Count == 2);

        // Arguments: first operation, second operation, the 1-based settings GET from which reads
        // are held, and whether the waiting operation is cancelled. With 2, the first GET passes
        // and the hold falls on the first operation's second read.
        await Konkurrenz(check, "dienst", "browse", 1, false);
        await Konkurrenz(check, "browse", "dienst", 2, false);
        await Konkurrenz(check, "dienst", "browse", 2, false);
        await Konkurrenz(check, "browse", "browse", 1, false);
        await Konkurrenz(check, "ablauf", "dienst", 1, false);
        await Konkurrenz(check, "browse", "dienst", 1, true);
        await Konkurrenz(check, "dienst", "browse", 2, true);
        await Konkurrenz(check, "widerruf", "dienst", 1, false);
        await Konkurrenz(check, "widerruf", "dienst", 2, false);
        await Konkurrenz(check, "dienst", "widerruf", 2, false);
        await Konkurrenz(check, "dienst", "widerruf", 1, true);
        await FehlerFreigabe(check, false);
        await FehlerFreigabe(check, true);
        await Zielbindung(check);
    }

    /// <summary>
    /// A fixed instant for expiries and marker timestamps, so results do not depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = DateTimeOffset.Parse(
        "2026-11-05T08:00:00Z");

    /// <summary>HTTP-Code oder Abbruch.</summary>
    private static async Task<int> Code(Func<Task> action)
    {
        // Success becomes 200, cancellation 499 and DienstFehler its StatusCode; any other
        // exception propagates and fails the run.
        try
        { await action(); return 200; }
        catch (OperationCanceledException) { return 499; }
        catch (DienstFehler e) { return e.StatusCode; }
    }

    /// <summary>
    /// Serves the catalog, devices and settings routes of server "kind"; any other route, method or
    /// authorization header throws, so an unexpected request fails the scenario.
    /// </summary>
    private sealed class GateProvider : HttpMessageHandler
    {
        /// <summary>
        /// Counters are raised with Interlocked because requests from both adapters can run
        /// concurrently.
        /// </summary>
        internal int Reads;
        internal int Writes;
        internal int Catalogs;
        /// <summary>
        /// RunContinuationsAsynchronously keeps continuations awaiting these sources from running
        /// inline inside the TrySetResult call.
        /// </summary>
        internal readonly TaskCompletionSource Entered = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource Release = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// When set, every settings GET after the first write returns 503, so the initial read
        /// still succeeds.
        /// </summary>
        internal bool FailReadback;
        /// <summary>
        /// When set, each PUT is counted and then answered with 503 without being applied.
        /// </summary>
        internal bool FailPut;
        /// <summary>
        /// Mutable provider state: one blocked-service entry for tiktok, disabled, and an empty
        /// user rule list.
        /// </summary>
        internal JsonNode Settings = JsonNode.Parse("""
            {"protection_enabled":true,
             "parental_control_settings":{"enabled":true,
               "blocked_services":[{"id":"tiktok","enabled":false}],
               "screen_time_schedule":{"daily_schedule":[]}},
             "user_rules_settings":{"enabled":true,"rules":[],"rules_count":0}}
            """)!;
        /// <summary>
        /// GETs numbered from this value upward block until Release; GETs before it return at once.
        /// </summary>
        internal int HoldRead = 1;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            if (request.Headers.Authorization?.ToString() != "ApiKey fake-key")
                throw new InvalidOperationException();
            // Routing uses only the absolute path, so host case and port do not affect it.
            string route = request.RequestUri!.AbsolutePath;
            if (route == "/oapi/v1/web_services")
            {
                Interlocked.Increment(ref Catalogs);
                return Answer(JsonNode.Parse(
                    "[{\"id\":\"tiktok\",\"name\":\"TikTok\"}]"));
            }
            if (route == "/oapi/v2/devices") return Answer(JsonNode.Parse(
                "{\"items\":[],\"navigation\":{}}"));
            if (route != "/oapi/v1/dns_servers/kind/settings")
                throw new InvalidOperationException();
            if (request.Method == HttpMethod.Get)
            {
                int count = Interlocked.Increment(ref Reads);
                // Cloned before the hold, so the answer reflects the settings as they were when
                // the request arrived.
                JsonNode snapshot = Settings.DeepClone();
                if (count >= HoldRead)
                {
                    Entered.TrySetResult();
                    // Waits with the request token, so a cancelled request leaves the hold instead
                    // of staying stuck.
                    await Release.Task.WaitAsync(ct);
                }
                if (FailReadback && Writes > 0)
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                return Answer(snapshot);
            }
            if (request.Method != HttpMethod.Put)
                throw new InvalidOperationException();
            // Counted before the FailPut check, so a rejected PUT still counts as one write
            // attempt.
            Interlocked.Increment(ref Writes);
            if (FailPut)
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            string body = await request.Content!.ReadAsStringAsync(ct);
            JsonNode? n = JsonNode.Parse(body);
            // Only the rule list and blocked_services are taken from the body; rules_count is
            // derived from the new list, and every other field is ignored.
            JsonNode? rules = n?["user_rules_settings"];
            if (rules is not null)
            {
                Settings["user_rules_settings"]!["rules"] = rules["rules"]!.DeepClone();
                Settings["user_rules_settings"]!["rules_count"] = rules["rules"]!
                    .AsArray().Count;
            }
            JsonNode? dienste = n?["parental_control_settings"];
            if (dienste is not null)
                Settings["parental_control_settings"]!["blocked_services"] = dienste[
                    "blocked_services"]!.DeepClone();
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        /// <summary>
        /// Serializes the node into a 200 response body.
        /// </summary>
        private static HttpResponseMessage Answer(JsonNode? n) => new(
            HttpStatusCode.OK)
        { Content = new StringContent(n!.ToJsonString()) };
    }

    /// <summary>
    /// Runs two operations through two adapters over one handler. The clients pass false, so
    /// neither disposes the shared handler; the using on p does. The second operation must wait for
    /// the lock and then fail with 409 on its stale revision, or 499 when cancelled.
    /// </summary>
    private static async Task Konkurrenz(Action<string, bool> check, string firstKind,
        string secondKind, int holdRead, bool cancel)
    {
        using GateProvider p = new() { HoldRead = holdRead };
        using HttpClient http1 = new(p, false);
        using HttpClient http2 = new(p, false);
        DienstSperrenApi api1 = new(http1, "https://example.invalid", "kind",
            "fake-key");
        // Differs from api1 in host case, explicit default port and base path, yet is expected to
        // wait on the same lock.
        DienstSperrenApi api2 = new(http2, "https://EXAMPLE.INVALID:443/anderer/basispfad",
            "kind", "fake-key");
        string path = Path.Combine(Path.GetTempPath(), "adguard-lock-tests", Guid.NewGuid().ToString("N"));
        // Expiry setup: an allow rule, then a marker comment with this operation's id, an expiry
        // equal to Jetzt and the domain, then an identical allow rule. The check further down
        // expects only the leading rule to remain.
        if (firstKind == "ablauf")
        {
            JsonArray rules = p.Settings["user_rules_settings"]!["rules"]!
                .AsArray();
            rules.Add("@@||example.org^$important");
            rules.Add("! VELVERIO-BROWSE v1 11111111111111111111111111111111 "
                + Jetzt.ToUnixTimeSeconds() + " example.org");
            rules.Add("@@||example.org^$important");
            p.Settings["user_rules_settings"]!["rules_count"] = 3;
        }
        // Revocation setup: a marker for the revoking operation's id, expiring one hour after
        // Jetzt, plus its allow rule.
        if (firstKind == "widerruf" || secondKind == "widerruf")
        {
            string widerrufId = firstKind == "widerruf"
                ? "11111111111111111111111111111111"
                : "22222222222222222222222222222222";
            JsonArray rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray();
            rules.Add("! VELVERIO-BROWSE v1 " + widerrufId + " " + Jetzt.AddHours(1)
                .ToUnixTimeSeconds() + " example.org");
            rules.Add("@@||example.org^$important");
            p.Settings["user_rules_settings"]!["rules_count"] = rules.Count;
        }
        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(10));
        using CancellationTokenSource waiting = CancellationTokenSource
            .CreateLinkedTokenSource(deadline.Token);
        // Both operations get this revision; after the first write it is stale for the second.
        string revision = DienstSperren.Revision(p.Settings);
        // Task1 uses only the deadline token, while Task2 uses the linked waiting token, so only
        // the second operation can be cancelled on its own.
        Task<int> Task1() => Code(() => firstKind switch
        {
            "dienst" => new DienstSperren(api1, "kind", "Kinderserver", "fake-token",
                    Path.Combine(path, "11111111111111111111111111111111"))
                .Aendern(new DienstAenderung("tiktok", true, revision, true),
                    deadline.Token),
            "ablauf" => new BrowseAdGuard(api1, Path.Combine(path,
                        "11111111111111111111111111111111"))
                .Ablauf(revision, Jetzt, deadline.Token),
            "widerruf" => new BrowseAdGuard(api1, Path.Combine(path,
                        "11111111111111111111111111111111"))
                .Widerrufen("11111111111111111111111111111111", revision, true,
                    deadline.Token),
            _ => new BrowseAdGuard(api1, Path.Combine(path,
                        "11111111111111111111111111111111"))
                .Freigeben(new WebsiteFreigabe("11111111111111111111111111111111",
                        "example.org", Jetzt.AddMinutes(15)), revision, true, Jetzt,
                    deadline.Token)
        });
        Task<int> Task2() => Code(() => secondKind switch
        {
            "dienst" => new DienstSperren(api2, "kind", "Kinderserver", "fake-token",
                    Path.Combine(path, "22222222222222222222222222222222"))
                .Aendern(new DienstAenderung("tiktok", true, revision, true),
                    waiting.Token),
            "ablauf" => new BrowseAdGuard(api2, Path.Combine(path,
                        "22222222222222222222222222222222"))
                .Ablauf(revision, Jetzt, waiting.Token),
            "widerruf" => new BrowseAdGuard(api2, Path.Combine(path,
                        "22222222222222222222222222222222"))
                .Widerrufen("22222222222222222222222222222222", revision, true,
                    waiting.Token),
            _ => new BrowseAdGuard(api2, Path.Combine(path,
                        "22222222222222222222222222222222"))
                .Freigeben(new WebsiteFreigabe("22222222222222222222222222222222",
                        "example.org", Jetzt.AddMinutes(15)), revision, true, Jetzt,
                    waiting.Token)
        });
        Task<int> first = Task1();
        // From here the first operation is parked at its held GET.
        await p.Entered.Task.WaitAsync(deadline.Token);
        int reads = p.Reads;
        int catalogs = p.Catalogs;
        int writes = p.Writes;
        Task<int> second = Task2();
        // Checked right after Task2 returns, when the second operation has run up to its first
        // pending await.
        bool untouched = p.Reads == reads && p.Catalogs == catalogs && p.Writes == writes;
        if (cancel)
        {
            // The second operation is cancelled and awaited before Release, so it ends while the
            // first one is still held.
            waiting.Cancel();
            await second;
        }
        p.Release.TrySetResult();
        // The expected codes are [200, 409], or [200, 499] when cancelled, with exactly one write
        // in both cases.
        int[] codes = await Task.WhenAll(first, second);
        check($"Getrennte Adapter {firstKind}->{secondKind}, Halte-GET {holdRead}, "
            + $"Abbruch={cancel}: kein Zugriff bis Vollreadback, danach "
            + $"{(cancel ? "Abbruch" : "409")}",
            untouched && codes.SequenceEqual([200, cancel ? 499 : 409]) && p.Writes == 1);
        if (firstKind == "ablauf")
            check("Ablauf unter gemeinsamem Lock entfernt nur eigenes Markerpaar",
                p.Settings["user_rules_settings"]!["rules"]!.AsArray().Count == 1
                && (string?)p.Settings["user_rules_settings"]!["rules"]![0]
                    == "@@||example.org^$important");
        // Runs the second kind again with a revision read from the current settings and expects it
        // to succeed once the lock is free.
        int next = await Code(() => secondKind switch
        {
            "dienst" => new DienstSperren(api2, "kind", "Kinderserver", "fake-token",
                    Path.Combine(path, "22222222222222222222222222222222"))
                .Aendern(new DienstAenderung("tiktok", true,
                        DienstSperren.Revision(p.Settings), true), deadline.Token),
            "ablauf" => new BrowseAdGuard(api2, Path.Combine(path,
                        "22222222222222222222222222222222"))
                .Ablauf(DienstSperren.Revision(p.Settings), Jetzt, deadline.Token),
            "widerruf" => new BrowseAdGuard(api2, Path.Combine(path,
                        "22222222222222222222222222222222"))
                .Widerrufen("22222222222222222222222222222222", DienstSperren.Revision(
                        p.Settings), true, deadline.Token),
            _ => new BrowseAdGuard(api2, Path.Combine(path,
                        "22222222222222222222222222222222"))
                .Freigeben(new WebsiteFreigabe("22222222222222222222222222222222",
                        "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(
                        p.Settings), true, Jetzt, deadline.Token)
        });
        check($"Getrennte Adapter {firstKind}->{secondKind}: neuer bestätigter Stand "
            + "nach Lock-Freigabe schreibbar", next == 200 && p.Writes == 2);
    }

    /// <summary>
    /// With readback false, the first GET is held and the PUT returns 503. With true, the first GET
    /// passes, the PUT succeeds and the held second GET returns 503. Either way, one write and code
    /// 502 are expected.
    /// </summary>
    private static async Task FehlerFreigabe(Action<string, bool> check, bool readback)
    {
        using GateProvider p = new() { HoldRead = readback ? 2 : 1,
            FailReadback = readback, FailPut = !readback };
        using HttpClient http1 = new(p, false);
        using HttpClient http2 = new(p, false);
        DienstSperrenApi api1 = new(http1, "https://example.invalid", "kind",
            "fake-key");
        DienstSperrenApi api2 = new(http2, "https://example.invalid", "kind",
            "fake-key");
        string path = Path.Combine(Path.GetTempPath(), "adguard-lock-tests", Guid.NewGuid().ToString("N"));
        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(10));
        Task<int> first = Code(() => new BrowseAdGuard(api1, Path.Combine(path, "browse"))
            .Freigeben(new WebsiteFreigabe("11111111111111111111111111111111",
                    "example.org", Jetzt.AddMinutes(15)), DienstSperren
                .Revision(p.Settings), true, Jetzt, deadline.Token));
        await p.Entered.Task.WaitAsync(deadline.Token);
        p.Release.TrySetResult();
        int failed = await first;
        check("Lock-Fehler " + (readback ? "Readback" : "PUT")
            + ": ein Versuch, kein Retry/Rollback", failed == 502 && p.Writes == 1);
        // Clears both failure switches, so the next call tests only whether the lock was released.
        p.FailPut = p.FailReadback = false;
        int next = await Code(() => new DienstSperren(api2, "kind", "Kinderserver",
            "fake-token", Path.Combine(path, "dienst")).Aendern(
            new DienstAenderung("tiktok", true, DienstSperren.Revision(p.Settings),
                true), deadline.Token));
        check("Lock nach " + (readback ? "Readback" : "PUT") + "-Fehler wieder frei",
            next == 200 && p.Writes == 2);
    }

    /// <summary>
    /// Sends no requests; it checks which adapters share a lock object.
    /// </summary>
    private static async Task Zielbindung(Action<string, bool> check)
    {
        using GateProvider p = new();
        using HttpClient h1 = new(p, false), h2 = new(p, false), h3 = new(p, false),
            h4 = new(p, false);
        DienstSperrenApi api = new(h1, "https://example.invalid", "kind", "fake-key");
        DienstSperrenApi otherServer = new(h2, "https://example.invalid", "anderes-kind",
            "fake-key");
        DienstSperrenApi otherOrigin = new(h3, "https://other.invalid", "kind", "fake-key");
        // Same origin as api, differing in host case and explicit port 443, but with another key;
        // it is expected to share api's lock instance.
        DienstSperrenApi sameTarget = new(h4, "https://EXAMPLE.INVALID:443", "kind",
            "anderer-fake-key");
        // Holds the first adapter's lock for the rest of the checks.
        await api.SchreibSperre.WaitAsync();
        bool server = false, origin = false;
        try
        {
            // WaitAsync(0) only tries; true means this server has its own lock, which is free.
            server = await otherServer.SchreibSperre.WaitAsync(0);
            origin = await otherOrigin.SchreibSperre.WaitAsync(0);
            check("Lock-Ziel: verschiedene Server und Origins unabhängig, "
                + "Schlüsselwechsel umgeht Serversperre nicht",
                server && origin && ReferenceEquals(api.SchreibSperre,
                    sameTarget.SchreibSperre));
        }
        finally
        {
            // Releases only the locks that were acquired, then the one taken first.
            if (server) otherServer.SchreibSperre.Release();
            if (origin) otherOrigin.SchreibSperre.Release();
            api.SchreibSperre.Release();
        }
    }
}
