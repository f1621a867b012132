/*
 * Runs the website-expiry worker through normal, boundary, failure, race and restart cases against
 * an in-memory settings provider, with a clock the test can set. Each case builds a fresh
 * provider, HTTP client, API client and unique temporary journal and audit directories. It seeds
 * one or more grants through the grant writer, moves the clock and runs
 * BrowseAblaufWorker.Durchlauf. It then checks the status code, the provider's read and write
 * counters and the journal rows. Ausfuehren runs the main case first and then each sub-group in a
 * fixed order, and every result is passed to the caller's check callback as a description and a
 * pass flag.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace FenvaRix;

internal static partial class BrowseAblaufWorkerTests
{
    /// <summary>
    /// Time provider whose current instant is a public mutable field, so a test can move time
    /// between ticks or even during one. GetUtcNow returns the field unchanged.
    /// </summary>
    internal sealed class Uhr(DateTimeOffset jetzt) : TimeProvider
    {
        public DateTimeOffset Jetzt = jetzt;
        public override DateTimeOffset GetUtcNow() => Jetzt;
    }
    /// <summary>
    /// Base instant for all cases. Grants usually expire at Jetzt plus 15 minutes, so a clock set
    /// to that value makes them exactly due.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = DateTimeOffset.Parse("2026-11-05T08:00:00Z");
    /// <summary>
    /// Grant id of 32 characters, the same length as the Guid "N" ids that other cases generate.
    /// </summary>
    private const string GrantId = "11111111111111111111111111111111";
    /// <summary>
    /// Each call yields a new unique directory path under the temp folder, so no two workers or
    /// journals share state unless a case passes the same path on purpose.
    /// </summary>
    private static string Pfad() => Path.Combine(Path.GetTempPath(), "browse-ablauf-worker-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Handler that passes each request through and then awaits a callback after every GET has
    /// returned. The callback gets the 1-based GET count; Rennen uses it to interfere right after
    /// the worker's first read.
    /// </summary>
    private sealed class Hook(HttpMessageHandler inner, Func<int, Task> afterGet) : DelegatingHandler(inner)
    {
        private readonly Func<int, Task> nachGet = afterGet;
        private int gets;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // The count is incremented before the call, so the first GET passes 1. The response
            // reaches the caller only after the callback finishes, which lets a case hold a tick
            // in the middle of its run.
            if (request.Method == HttpMethod.Get) await nachGet(++gets);
            return response;
        }
    }
    internal static async Task Ausfuehren(Action<string, bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider();
        using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        var root = Pfad();
        var audit = Pfad();
        var clock = new Uhr(Jetzt);
        var journal = new BrowseAuftraege(api, audit, root);
        // Snapshot taken before the grant exists; after the worker removes the expired rule, the
        // settings must equal this snapshot again.
        var foreign = p.Settings.DeepClone();
        await new BrowseAdGuard(api, Pfad()).Freigeben(new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
        // The counters are reset so that only the worker's traffic is counted. The clock is set
        // exactly to the expiry instant, so the grant is due.
        p.Reads = p.Writes = 0; clock.Jetzt = Jetzt.AddMinutes(15);
        var worker = new BrowseAblaufWorker(api, audit, root, clock);
        var tick = await worker.Durchlauf();
        var rows = journal.Lesen();
        // One tick must produce three reads and one write, one verified journal row timestamped at
        // the fixed deadline, and settings identical to the pre-grant snapshot.
        check("Worker entfernt fällige eigene Regel mit frischer Revision und journalisiertem Vollreadback",
            tick.Ergebnis is { Verifiziert: true, Geaendert: true } && tick.Stichtag == clock.Jetzt && rows.Length == 1 &&
            tick.AuftragId == rows[0].Id && rows[0].Aktion == "Ablauf" && rows[0].Zeitpunkt == clock.Jetzt &&
            rows[0].Zustand == "Verifiziert" && p.Reads == 3 && p.Writes == 1 && JsonNode.DeepEquals(p.Settings, foreign));
        await Schutz(check);
        await GrenzenUndFehler(check);
        await Rennen(check);
        await Wiederverwendung(check);
        await Beschaedigt(check);
    }

    /// <summary>Eine beschaedigte eigene Markerzeile: kein Schreiben, die Warnung kommt bei gleicher
    /// Stoerung genau einmal.</summary>
    private static async Task Beschaedigt(Action<string, bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider();
        using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        var warnungen = new List<string>();
        var clock = new Uhr(Jetzt);
        var worker = new BrowseAblaufWorker(api, Pfad(), Pfad(), clock, null, warnungen.Add);
        await new BrowseAdGuard(api, Pfad()).Freigeben(new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
        var rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray();
        rules.Add("! VELVERIO-BROWSE v1 kaputt");
        p.Settings["user_rules_settings"]!["rules_count"] = rules.Count;
        p.Writes = 0;
        // Two ticks run against the same fault; the warning sink must receive exactly one message,
        // and no PUT may happen.
        await worker.Durchlauf();
        await worker.Durchlauf();
        check("Worker beschaedigte Markerzeile: kein Schreiben, Warnung genau einmal bei gleicher Stoerung",
            p.Writes == 0 && warnungen.Count == 1 && warnungen[0].Contains("1 beschädigte"));
    }

    private static async Task Wiederverwendung(Action<string, bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider();
        using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        var root = Pfad();
        var audit = Pfad();
        var clock = new Uhr(Jetzt);
        var journal = new BrowseAuftraege(api, audit, root);
        var writer = new BrowseAdGuard(api, Pfad());
        var worker = new BrowseAblaufWorker(api, audit, root, clock);
        // With no grants, each of the 24 ticks must do exactly one GET. None may add a journal row
        // or create the audit directory.
        for (var i = 0; i < 24; i++) await worker.Durchlauf();
        check("Worker 24 leere Ticks: frische GETs, kein Journalwachstum oder Audit",
            p.Reads == 24 && p.Writes == 0 && journal.Lesen().Length == 0 && !Directory.Exists(audit));
        // Two rounds of granting and then expiring with a newly built worker. Four writes are
        // expected: two grant PUTs and two expiry PUTs, and each wave must get its own Guid-format
        // job id.
        for (var i = 0; i < 2; i++)
        {
            await writer.Freigeben(new WebsiteFreigabe(Guid.NewGuid().ToString("N"), "example.org", clock.Jetzt.AddMinutes(15)),
                DienstSperren.Revision(p.Settings), true, clock.Jetzt);
            clock.Jetzt = clock.Jetzt.AddMinutes(15);
            await new BrowseAblaufWorker(api, audit, root, clock).Durchlauf();
        }
        var rows = journal.Lesen();
        check("Worker zwei neue Ablaufwellen nach Neustart: verschiedene kanonische Auftrags-IDs und frischer Zustand",
            rows.Length == 2 && rows.Select(x => x.Id).Distinct().Count() == 2 &&
            rows.All(x => Guid.TryParseExact(x.Id, "N", out _) && x.Zustand == "Verifiziert") &&
            rows[0].Zeitpunkt < rows[1].Zeitpunkt && p.Writes == 4);
        // A failing read makes the tick fail with 502. After the mode is cleared, the next tick
        // finds nothing due and creates no job, so the failure was neither recorded nor retried.
        p.Mode = "get-failure";
        var failure = await Code(() => worker.Durchlauf());
        p.Mode = "";
        var tick = await worker.Durchlauf();
        check("Worker Vorprüfungsfehler: expliziter späterer Durchlauf möglich, kein Auftrag/Retry des Fehlers",
            failure == 502 && tick.AuftragId == null && journal.Lesen().Length == 2);
        var reads = p.Reads;
        // Holding the journal lock file must make the tick fail with 503 before it sends any
        // request, which the unchanged read count shows.
        using (var held = PrivateStoreFiles.OpenPrivate(Path.Combine(root, "auftraege.lock"), FileMode.Open))
            check("Worker belegtes Journal: 503 vor Providerzugriff",
                await Code(() => worker.Durchlauf()) == 503 && p.Reads == reads);
        var path = Path.Combine(root, "auftraege.json");
        // A read-only handle on the journal file blocks replacing it. A tick with nothing to do
        // must still succeed, which shows it does not save the journal.
        using (var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var tick2 = await worker.Durchlauf();
            check("Worker No-op ohne Journal-Save trotz gesperrter Ersetzung",
                tick2.AuftragId == null && rows.SequenceEqual(journal.Lesen()));
        }
    }
    /// <summary>
    /// Maps a tick's outcome to an integer: 200 on success, the service error's status code, -1 for
    /// cancellation and -2 for any other exception.
    /// </summary>
    private static async Task<int> Code(Func<Task<WebsiteAblaufDurchlauf>> action)
    {
        try { await action(); return (int)HttpStatusCode.OK; }
        catch (DienstFehler ex) { return ex.StatusCode; }
        catch (OperationCanceledException) { return -1; }
        catch { return -2; }
    }
    /// <summary>
    /// Same mapping for grant results, except that cancellation is not singled out and so ends up
    /// as -2.
    /// </summary>
    private static async Task<int> BCode(Func<Task<WebsiteErgebnis>> action)
    {
        try { await action(); return (int)HttpStatusCode.OK; }
        catch (DienstFehler ex) { return ex.StatusCode; }
        catch { return -2; }
    }

    private static async Task Schutz(Action<string, bool> check)
    {
        // Each mode leaves a blocking condition behind: an uncertain journal entry of one of three
        // kinds, a corrupt journal file or a cancelled token. A new worker must then stop before
        // any provider access.
        foreach (var mode in new[] { "uncertain-expiry", "uncertain-grant", "uncertain-revoke", "corrupt", "cancel" })
        {
            using var p = new BrowseAdGuardTests.Provider();
            using var http = new HttpClient(p);
            var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
            var root = Pfad(); var audit = Pfad();
            var journal = new BrowseAuftraege(api, audit, root);
            var clock = new Uhr(Jetzt.AddMinutes(15));
            await new BrowseAdGuard(api, Pfad()).Freigeben(new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
            // Each journal operation is called with a fixed 64-character revision and its service
            // error is swallowed. The later 409 shows that the journal entry it left still blocks
            // the worker.
            if (mode.StartsWith("uncertain")) try
            {
                if (mode == "uncertain-grant") await journal.Freigeben(Guid.NewGuid().ToString("N"), new WebsiteFreigabe("22222222222222222222222222222222", "other.example", Jetzt.AddHours(1)), new string('0', 64), true, Jetzt);
                else if (mode == "uncertain-revoke") await journal.Widerrufen(Guid.NewGuid().ToString("N"), GrantId, new string('0', 64), true, Jetzt);
                else await journal.Ablauf(Guid.NewGuid().ToString("N"), new string('0', 64), Jetzt, CancellationToken.None);
            }
            catch (DienstFehler) { }
            // The journal is read once, then auftraege.json is overwritten with incomplete JSON;
            // the worker must answer 503.
            if (mode == "corrupt") { journal.Lesen(); File.WriteAllText(Path.Combine(root, "auftraege.json"), "{"); }
            p.Reads = p.Writes = 0;
            using var cancel = new CancellationTokenSource();
            if (mode == "cancel") cancel.Cancel();
            var code = await Code(() => new BrowseAblaufWorker(api, audit, root, clock).Durchlauf(cancel.Token));
            // Expected codes: -1 for a cancelled token, 503 for a corrupt journal and 409 for any
            // uncertain entry. Zero reads and zero writes are required in every mode.
            check("Worker " + mode + ": vor Providerzugriff sicher gesperrt",
                code == (mode == "cancel" ? -1 : mode == "corrupt" ? 503 : 409) && p.Reads == 0 && p.Writes == 0);
        }
    }

    private static async Task GrenzenUndFehler(Action<string, bool> check)
    {
        // Modes: one tick before the deadline, exactly at it, user rules disabled, no grant, a
        // wrong rules_count, a replaced marker rule, and failures of the GET, the PUT, the
        // response or the readback.
        foreach (var mode in new[] { "before", "exact", "disabled", "no-marker", "bad-count", "bad-marker", "get-failure", "put-failure", "lost-response", "readback-failure" })
        {
            using var p = new BrowseAdGuardTests.Provider();
            using var http = new HttpClient(p);
            var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
            var root = Pfad(); var audit = Pfad();
            var journal = new BrowseAuftraege(api, audit, root);
            var clock = new Uhr(Jetzt.AddMinutes(15));
            if (mode != "no-marker") await new BrowseAdGuard(api, Pfad()).Freigeben(new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
            // One tick before expiry means the grant is not yet due, so the tick must be a no-op.
            if (mode == "before") clock.Jetzt = clock.Jetzt.AddTicks(-1);
            if (mode == "disabled") p.Settings["user_rules_settings"]!["enabled"] = false;
            if (mode == "bad-count") p.Settings["user_rules_settings"]!["rules_count"] = 0;
            // Overwrites the rule at index 3 with an allow rule for another domain; the worker
            // must then see nothing of its own to expire.
            if (mode == "bad-marker") p.Settings["user_rules_settings"]!["rules"]![3] = "@@||wrong.example^$important";
            p.Reads = p.Writes = 0; p.Mode = mode; WebsiteAblaufDurchlauf? result = null;
            // Erstlauf stores the result in the outer variable so it can be inspected after Code
            // has mapped the outcome. Neustart builds a new worker to act like a restart.
            async Task<WebsiteAblaufDurchlauf> Erstlauf() => result = await new BrowseAblaufWorker(api, audit, root, clock).Durchlauf();
            Task<WebsiteAblaufDurchlauf> Neustart() => new BrowseAblaufWorker(api, audit, root, clock).Durchlauf();
            var code = await Code(Erstlauf);
            var success = mode is "exact" or "disabled";
            var noop = mode is "before" or "no-marker" or "bad-marker";
            var uncertain = mode is "put-failure" or "lost-response" or "readback-failure";
            var rows = journal.Lesen();
            // Success and no-op modes return 200, all others 502. Only success and uncertain modes
            // write once and leave one row, and uncertain rows must be marked Ungewiss.
            check("Worker " + mode + ": Schema/Stichtag/Fehler und Journalumfang",
                code == (success || noop ? (int)HttpStatusCode.OK : 502) && rows.Length == (success || uncertain ? 1 : 0) &&
                p.Writes == (success || uncertain ? 1 : 0) &&
                (success ? result?.Ergebnis is { Verifiziert: true } && rows[0].Zustand == "Verifiziert"
                    : uncertain ? rows[0].Zustand == "Ungewiss"
                    : result?.Ergebnis == null && result?.AuftragId == null));
            int reads;
            // After an uncertain outcome, a restarted worker must refuse with 409 without even
            // reading, even though the PUT may already have been applied.
            if (uncertain)
            {
                p.Mode = ""; reads = p.Reads;
                var code2 = await Code(Neustart);
                check("Worker " + mode + ": nach Neustart kein Retry, auch wenn PUT schon angewandt",
                    code2 == (int)HttpStatusCode.Conflict && p.Reads == reads && p.Writes == 1 && journal.Lesen().Length == 1);
            }
            // A second tick after success or a no-op must read once, write nothing and add no
            // journal row.
            if (success || noop)
            {
                reads = p.Reads; var writes = p.Writes;
                var worker2 = new BrowseAblaufWorker(api, audit, root, clock);
                var again = await worker2.Durchlauf();
                check("Worker " + mode + ": No-op liest frisch ohne Journalwachstum/Audit/PUT",
                    again.AuftragId == null && again.Ergebnis == null && p.Reads == reads + 1 && p.Writes == writes && journal.Lesen().Length == rows.Length);
            }
        }
    }

    private static async Task Rennen(Action<string, bool> check)
    {
        // Each mode disturbs the first tick right after its first GET, through the Hook callback.
        foreach (var mode in new[] { "revision", "journal", "clock", "overlap", "cancel-after-read" })
        {
            using var p = new BrowseAdGuardTests.Provider();
            var root = Pfad(); var audit = Pfad();
            var clock = new Uhr(Jetzt.AddMinutes(15));
            DienstSperrenApi? api = null;
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var cancel = new CancellationTokenSource();
            using var hook = new Hook(p, async n =>
            {
                if (n != 1) return;
                // Changing the settings after the read makes the revision stale, so the tick must
                // fail with 409 and not write.
                if (mode == "revision") p.Settings["protection_enabled"] = false;
                // Moving the clock one hour ahead during the tick must not change the deadline:
                // only the 15-minute grant expires, the row is stamped at that instant, and four
                // rules remain.
                if (mode == "clock") clock.Jetzt = clock.Jetzt.AddHours(1);
                if (mode == "cancel-after-read") cancel.Cancel();
                if (mode == "journal")
                {
                    // A concurrent revoke goes through the hooked API with a fixed revision, and
                    // its error is ignored. The first tick must then fail with 409 and leave
                    // exactly one journal row.
                    try { await new BrowseAuftraege(api!, audit, root).Widerrufen(Guid.NewGuid().ToString("N"), GrantId, new string('0', 64), true, Jetzt); } catch (DienstFehler) { }
                }
                // Holds the first tick inside its GET until released, so a second tick on the same
                // worker overlaps it.
                if (mode == "overlap") { entered.SetResult(); await release.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
            });
            using var http = new HttpClient(hook);
            api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
            // Setup goes through a client that bypasses the Hook, so seeding does not advance the
            // hook's GET count. Passing false leaves the provider undisposed. Two grants are
            // seeded, expiring at 15 and 30 minutes.
            using (var setupHttp = new HttpClient(p, false))
            {
                var setup = new DienstSperrenApi(setupHttp, "https://example.invalid", "kind", "fake-key");
                var writer = new BrowseAdGuard(setup, Pfad());
                await writer.Freigeben(new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
                await writer.Freigeben(new WebsiteFreigabe("22222222222222222222222222222222", "other.example", Jetzt.AddMinutes(30)), DienstSperren.Revision(p.Settings), true, Jetzt);
            }
            p.Reads = p.Writes = 0;
            var worker = new BrowseAblaufWorker(api, audit, root, clock);
            // Not awaited, so that in overlap mode a second tick can start while the first is
            // held.
            var first = Code(() => worker.Durchlauf(cancel.Token));
            var second = 0;
            if (mode == "overlap")
            {
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // The second tick must fail fast with 409. If it waits more than two seconds, the
                // result is recorded as -3, and the finally block releases the first tick either
                // way.
                try { second = await Code(() => worker.Durchlauf()).WaitAsync(TimeSpan.FromSeconds(2)); }
                catch (TimeoutException) { second = -3; }
                finally { release.TrySetResult(); }
            }
            var c = await first;
            var rows = new BrowseAuftraege(api, audit, root).Lesen();
            var success = mode is "clock" or "overlap";
            // Clock and overlap modes must expire one grant with one write. Cancel-after-read must
            // end in cancellation, and the other modes must end in 409 without writing.
            check("Worker Rennen " + mode + ": frische Revision, atomare Ungewiss-Sperre, fester Stichtag, kein überlappender Tick",
                c == (success ? (int)HttpStatusCode.OK : mode == "cancel-after-read" ? -1 : (int)HttpStatusCode.Conflict) && p.Writes == (success ? 1 : 0) &&
                (mode != "overlap" || second == (int)HttpStatusCode.Conflict) &&
                (mode != "journal" || rows.Length == 1) &&
                (mode != "clock" || (rows.Single().Zeitpunkt == Jetzt.AddMinutes(15) && p.Settings["user_rules_settings"]!["rules"]!.AsArray().Count == 4)));
        }
    }
}
