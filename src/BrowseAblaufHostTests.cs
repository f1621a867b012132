/*
 * Tests for BrowseAblaufHost, a scheduler that runs a worker pass as soon as it starts and then
 * once per cadence, exposing each outcome as a Status snapshot. Ausfuehren seeds a fake provider
 * with one due grant, runs a single hosted pass and checks traffic and journal. It then runs each
 * scenario in turn, and each one reports through the check callback as a label and a pass flag.
 * Scenarios move time only through test clocks: Weiter advances them, and the checks read Wartend
 * as the count of pending waits, so cadence assertions never depend on wall time. They cover
 * cadence, missed ticks, overlap, shutdown timeouts, failure locks that persist across restarts,
 * malformed results, start limits and warnings.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FenvaRix;

internal static class BrowseAblaufHostTests
{
    /// <summary>
    /// Thirty-two hex characters, the same shape Guid.ToString("N") gives the fresh grant ids later
    /// on.
    /// </summary>
    private const string GrantId = "11111111111111111111111111111111";
    /// <summary>
    /// A fixed instant, so LetzterStichtag can be compared exactly against Jetzt and Jetzt plus
    /// whole minutes.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = DateTimeOffset.Parse("2026-11-05T08:15:00Z");
    /// <summary>
    /// Each call yields a new unique directory under the temp path, so guard, audit and journal
    /// state is never shared between scenarios.
    /// </summary>
    private static string Pfad() => Path.Combine(Path.GetTempPath(), "browse-ablauf-host-tests", Guid.NewGuid().ToString("N"));
    private static async Task<bool> Bis(Func<bool> condition)
    {
        // Polls every millisecond for up to five seconds; on timeout it returns false rather than
        // throwing, so the failing check reports it.
        var until = Task.Delay(TimeSpan.FromSeconds(5));
        while (!condition() && !until.IsCompleted) await Task.Delay(1);
        // The condition is evaluated once more, so a state reached right at the deadline still
        // counts.
        return condition();
    }
    internal static async Task Ausfuehren(Action<string, bool> check)
    {
        // The provider is the HttpClient's message handler; it counts Reads and Writes and exposes
        // the Settings whose revision Freigeben needs.
        using var p = new BrowseAdGuardTests.Provider();
        using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        var clock = new BrowseAblaufWorkerTests.Uhr(Jetzt); var audit = Pfad(); var root = Pfad();
        // Seeds one grant for example.org with a separate guard directory, so the host's first
        // pass finds a due marker to remove.
        await new BrowseAdGuard(api, Pfad()).Freigeben(new(GrantId, "example.org", Jetzt), DienstSperren.Revision(p.Settings), true, Jetzt.AddMinutes(-15), CancellationToken.None);
        // Counters are reset so the following checks count only traffic caused by the host.
        p.Reads = p.Writes = 0;
        // Worker and host share one clock, so both see the same Stichtag.
        using var scheduler = new BrowseAblaufHost(new BrowseAblaufWorker(api, audit, root, clock), clock, TimeSpan.FromMinutes(1));
        check("Host-Konstruktion startet keinen Providerzugriff", scheduler.Status.Zustand == "NichtGestartet" && p.Reads == 0 && p.Writes == 0);
        await scheduler.StartAsync(CancellationToken.None);
        // The clock is not advanced, so reaching one pass proves the first pass runs immediately
        // on start.
        var completed = await Bis(() => scheduler.Status.Durchlaeufe == 1);
        await scheduler.StopAsync(CancellationToken.None);
        var a = new BrowseAuftraege(api, audit, root).Lesen().SingleOrDefault();
        // The counts pin the exact traffic of one removal pass: three reads and one write, with
        // the journal entry verified and its id reported in Status.
        check("Gehosteter Ablauf startet sofort, entfernt fälligen Marker und meldet nur Vollreadback",
            completed && scheduler.Status.Durchlaeufe == 1 && scheduler.Status.LetzterStichtag == Jetzt && scheduler.Status.LetzterAuftragId == a?.Id &&
            a?.Zustand == "Verifiziert" && p.Reads == 3 && p.Writes == 1);
        // The scenarios run one after another, and each builds its own provider, clock and
        // directories.
        await FehlerhafteErgebnisse(check);
        await TaktUndHost(check);
        await LangsamerDurchlauf(check);
        await FehlerSperre(check);
        await AbbruchNachPut(check);
        await StartGrenzen(check);
        await GesperrtLaut(check);
    }

    // Ein gesperrter Ablauf ist nie stumm. Genau eine Warnung
    // je Sperre, der Statustext richtet sich nach dem Fehlercode.
    private static async Task GesperrtLaut(Action<string, bool> check)
    {
        var warn = new List<string>();
        var clock = new BrowseAblaufTestUhr(Jetzt);
        // The pass delegate fails at once with code 503; the fourth argument is the sink that
        // receives warnings.
        using var h = new BrowseAblaufHost(_ => throw new DienstFehler(503, "x"), clock, TimeSpan.FromMinutes(1), warn.Add);
        await h.StartAsync(CancellationToken.None);
        var ok = await Bis(() => h.Status.Zustand == "Gesperrt");
        await h.StopAsync(CancellationToken.None);
        // One warning is expected even though the host stays locked until it is stopped.
        check("Host-Halt laut gemeldet: genau eine Warnung 'Ablauf gestört' mit Fehlercode",
            ok && warn.Count == 1 && warn[0].StartsWith("Ablauf gestört:", StringComparison.Ordinal) && warn[0].Contains("503"));
        // The hand-built status carries code 409 with the uncertain flag, so the text is checked
        // for both codes without a second failing host.
        check("Statustext ehrlich je Fehlercode (503 nennt das Journal, 409 den ungewissen Auftrag)",
            CockpitWebsite.AblaufText(h.Status, 0).Contains("Auftragsjournal") && !CockpitWebsite.AblaufText(h.Status, 0).Contains("ungewiss") &&
            CockpitWebsite.AblaufText(new(WebsiteAblaufHostZustand.Gesperrt, 0, null, null, 409, true), 0).Contains("ungewiss"));
        var ohne = new List<string>();
        // Control case: the delegate returns a normal result with no grant id, so no warning
        // should arise.
        using var k = new BrowseAblaufHost(
            _ => Task.FromResult(new WebsiteAblaufDurchlauf(clock.GetUtcNow(), new string('a', 64), null, null)),
            clock, TimeSpan.FromMinutes(1), ohne.Add);
        await k.StartAsync(CancellationToken.None);
        var laeuft = await Bis(() => k.Status.Durchlaeufe >= 1);
        await k.StopAsync(CancellationToken.None);
        check("Kontrolle: Host ohne Fehler meldet nichts", laeuft && ohne.Count == 0);
    }

    private static async Task TaktUndHost(Action<string, bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider();
        using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        var clock = new BrowseAblaufTestUhr(Jetzt); var root = Pfad(); var audit = Pfad();
        using var scheduler = new BrowseAblaufHost(new BrowseAblaufWorker(api, audit, root, clock), clock, TimeSpan.FromMinutes(1));
        // The same instance is registered as IHostedService, so the Generic Host's StartAsync and
        // StopAsync drive it.
        using var app = new HostBuilder().ConfigureServices(services => services.AddSingleton<IHostedService>(scheduler)).Build();
        await app.StartAsync(CancellationToken.None);
        // Waiting for exactly one pending clock wait ensures the host has registered its delay
        // before the clock moves; otherwise Weiter could run ahead of the timer.
        var a = await Bis(() => scheduler.Status.Durchlaeufe == 1 && clock.Wartend == 1);
        // Kept to prove Status is replaced, not mutated, by later passes; the check after the next
        // tick still sees Durchlaeufe 1 here.
        var snapshot = scheduler.Status;
        // One second short of the one-minute cadence, so no pass may run.
        clock.Weiter(TimeSpan.FromSeconds(59));
        // With nothing due, the first pass made one read, no write, and created neither the audit
        // directory nor a journal entry.
        check("Generic Host: sofortiger No-op ohne Journalwachstum, vor Takt kein weiterer GET", a && p.Reads == 1 && p.Writes == 0 && scheduler.Status == snapshot && !Directory.Exists(audit) && new BrowseAuftraege(api, audit, root).Lesen().Length == 0);
        // The final second reaches the cadence exactly.
        clock.Weiter(TimeSpan.FromSeconds(1));
        var b = await Bis(() => scheduler.Status.Durchlaeufe == 2 && clock.Wartend == 1);
        check("Host exakt am Folgetakt mit frischem GET und unveränderlichem Status-Snapshot", b && p.Reads == 2 && snapshot.Durchlaeufe == 1 && scheduler.Status.LetzterStichtag == Jetzt.AddMinutes(1));
        // Two hours spans 120 cadences, yet exactly one pass must follow, with no catch-up of
        // missed ticks.
        clock.Weiter(TimeSpan.FromHours(2));
        var c = await Bis(() => scheduler.Status.Durchlaeufe == 3 && clock.Wartend == 1);
        check("Host nach großer Zeitlücke kein Nachholen verpasster Ticks", c && p.Reads == 3 && clock.Wartend == 1);
        var writer = new BrowseAdGuard(api, Pfad());
        // Each wave adds a grant that expires 30 seconds ahead and then advances one minute, so it
        // is due at the next tick.
        for (var i = 0; i < 2; i++)
        {
            await writer.Freigeben(new(Guid.NewGuid().ToString("N"), "example.org",
                    clock.GetUtcNow().AddSeconds(30)),
                DienstSperren.Revision(p.Settings), true, clock.GetUtcNow(), CancellationToken.None);
            clock.Weiter(TimeSpan.FromMinutes(1));
            // Passes are cumulative: three before the loop, so wave i brings the count to 4 + i.
            var d = await Bis(() => scheduler.Status.Durchlaeufe == 4 + i && clock.Wartend == 1);
            // The journal grows by one entry per wave, and total writes grow by two, counting the
            // writer's grant and the host's removal.
            check($"Host entfernt neue Ablaufwelle {i + 1} journalisiert mit aktuellem Vollreadback",
                d && scheduler.Status.LetzterAuftragId is not null &&
                new BrowseAuftraege(api, audit, root).Lesen().Length == i + 1 && p.Writes == 2 * (i + 1));
        }
        // Read count before shutdown; any later tick would raise it.
        var reads = p.Reads;
        await app.StopAsync(CancellationToken.None);
        // A day after stopping, no tick may run, and Wartend 0 shows the pending delay was
        // dropped.
        clock.Weiter(TimeSpan.FromDays(1));
        check("Generic Host Shutdown beendet Verzögerung ohne weiteren Tick oder Ungewissmeldung",
            scheduler.ExecuteTask!.IsCompletedSuccessfully && scheduler.Status.Zustand == WebsiteAblaufHostZustand.Gestoppt &&
            !scheduler.Status.AusgangUngewiss && clock.Wartend == 0 && p.Reads == reads);
    }

    private static async Task LangsamerDurchlauf(Action<string, bool> check)
    {
        // Asynchronous continuations keep TrySetResult from running host code inline on the test
        // thread.
        var clock = new BrowseAblaufTestUhr(Jetzt); var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource<WebsiteAblaufDurchlauf>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Captures the token the host passes into the pass, so cancellation can be checked later.
        var calls = 0; var token = CancellationToken.None;
        using var scheduler = new BrowseAblaufHost(ct =>
        {
            Interlocked.Increment(ref calls); token = ct; entered.TrySetResult();
            // The pass stays pending until release completes, simulating a slow run.
            return release.Task;
        }, clock, TimeSpan.FromSeconds(1));
        await scheduler.StartAsync(CancellationToken.None);
        await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // An hour passes during the run; with no timer pending and one call, passes never overlap.
        clock.Weiter(TimeSpan.FromHours(1));
        var duplicate = false;
        // A second start on a running host must throw InvalidOperationException.
        try { await scheduler.StartAsync(CancellationToken.None); } catch (InvalidOperationException) { duplicate = true; }
        check("Host langsamer Durchlauf: kein Timer/Overlap und kein zweiter Start", calls == 1 && clock.Wartend == 0 && duplicate && scheduler.Status.Zustand == WebsiteAblaufHostZustand.Laeuft);
        // Stop gets only 30 ms while the pass hangs, so it is expected to give up; the
        // cancellation is swallowed.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(30));
        try { await scheduler.StopAsync(timeout.Token); } catch (OperationCanceledException) { }
        // The pass token must be cancelled while ExecuteTask keeps running, and the status must
        // still show it as running.
        check("Host Shutdown-Timeout: laufender Task bleibt sichtbar, Abbruchtoken weitergegeben",
            token.IsCancellationRequested && !scheduler.ExecuteTask!.IsCompleted && scheduler.Status.Zustand == WebsiteAblaufHostZustand.Laeuft && scheduler.Status.Durchlaeufe == 0);
        // A successful result arriving after cancellation must not count: no pass, no job id, and
        // the outcome is marked uncertain.
        release.TrySetResult(new(Jetzt, new string('0', 64), GrantId, new(true, true, new string('1', 64))));
        await scheduler.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));
        // A day later there is still no retry: one call and no pending wait.
        clock.Weiter(TimeSpan.FromDays(1));
        check("Host späte Antwort nach Abbruch zählt nicht als Erfolg; sichtbar ungewiss, kein Retry",
            scheduler.Status.Zustand == WebsiteAblaufHostZustand.Gestoppt && scheduler.Status.AusgangUngewiss && scheduler.Status.Durchlaeufe == 0 && scheduler.Status.LetzterAuftragId is null && calls == 1 && clock.Wartend == 0);
    }

    private static async Task FehlerSperre(Action<string, bool> check)
    {
        // Three provider failures: the read fails, the write's response is lost, or the readback
        // after the write fails.
        foreach (var mode in new[] { "get-failure", "lost-response", "readback-failure" })
        {
            using var p = new BrowseAdGuardTests.Provider();
            using var http = new HttpClient(p);
            var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
            var clock = new BrowseAblaufTestUhr(Jetzt); var root = Pfad(); var audit = Pfad();
            await new BrowseAdGuard(api, Pfad()).Freigeben(new(GrantId, "example.org", Jetzt), DienstSperren.Revision(p.Settings), true, Jetzt.AddMinutes(-15), CancellationToken.None);
            p.Reads = p.Writes = 0;
            // The failure mode is set only after seeding, so the seed grant is created normally.
            p.Mode = mode;
            using var scheduler = new BrowseAblaufHost(new BrowseAblaufWorker(api, audit, root, clock), clock, TimeSpan.FromSeconds(1));
            await scheduler.StartAsync(CancellationToken.None);
            // ExecuteTask finishes without a Stop call, so a lock ends the loop by itself.
            await scheduler.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));
            var reads = p.Reads; var writes = p.Writes;
            // A day later, unchanged counters prove the lock schedules no retry.
            clock.Weiter(TimeSpan.FromDays(1));
            await scheduler.StopAsync(CancellationToken.None);
            var items = new BrowseAuftraege(api, audit, root).Lesen();
            // All three modes lock with code 502. A failed read journals nothing; the other two
            // leave one Ungewiss entry.
            check("Host " + mode + ": endgültige sichtbare Sperre statt Timer-Retry; Stop erhält Fehlerstatus",
                scheduler.Status.Zustand == WebsiteAblaufHostZustand.Gesperrt && scheduler.Status.AusgangUngewiss &&
                scheduler.Status.Fehlercode == 502 && scheduler.Status.Durchlaeufe == 0 && clock.Wartend == 0 &&
                p.Reads == reads && p.Writes == writes &&
                items.Length == (mode == "get-failure" ? 0 : 1) && items.All(x => x.Zustand == "Ungewiss"));
            // Only when an Ungewiss entry exists: a new host on the same directories, with a
            // healthy provider, must lock with 409 before any read or write.
            if (mode != "get-failure")
            {
                p.Mode = "";
                using var restart = new BrowseAblaufHost(new BrowseAblaufWorker(api, audit, root, clock), clock, TimeSpan.FromSeconds(1));
                await restart.StartAsync(CancellationToken.None); await restart.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));
                check("Host " + mode + ": neue Hostinstanz nach Neustart blockiert vor GET/PUT",
                    restart.Status.Zustand == WebsiteAblaufHostZustand.Gesperrt && restart.Status.Fehlercode == 409 && p.Reads == reads && p.Writes == writes);
                await restart.StopAsync(CancellationToken.None);
            }
        }
        // Non-provider errors, including a foreign OperationCanceledException and a 418, must all
        // map to 503, and their messages must not appear in Status.ToString().
        Exception[] errors = { new InvalidOperationException("nicht-ausgeben.example/fake-secret"), new OperationCanceledException("fremder Abbruch"), new DienstFehler(418, "interner Inhalt") };
        foreach (var error in errors)
        {
            var calls = 0; var clock = new BrowseAblaufTestUhr(Jetzt);
            using var scheduler = new BrowseAblaufHost(_ =>
            {
                calls++;
                return Task.FromException<WebsiteAblaufDurchlauf>(error);
            }, clock, TimeSpan.FromSeconds(1));
            await scheduler.StartAsync(CancellationToken.None);
            await scheduler.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));
            clock.Weiter(TimeSpan.FromDays(1));
            check($"Host {error.GetType().Name}: generischer sanitierter Fehler ohne automatische Wiederholung",
                scheduler.Status.Fehlercode == 503 && scheduler.Status.Zustand == WebsiteAblaufHostZustand.Gesperrt &&
                !scheduler.Status.ToString().Contains("nicht-ausgeben") && !scheduler.Status.ToString().Contains("interner Inhalt") && calls == 1 && clock.Wartend == 0);
            await scheduler.StopAsync(CancellationToken.None);
        }
    }

    private static async Task AbbruchNachPut(Action<string, bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider();
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the host's client goes through PutPause, so the host's PUT response is held back.
        using var hook = new PutPause(p, entered);
        using var http = new HttpClient(hook);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        // The seed uses a separate client that bypasses the pause, so the seed's PUT is not held;
        // false keeps disposal of that client from disposing p.
        using (var setupHttp = new HttpClient(p, false))
            await new BrowseAdGuard(new DienstSperrenApi(setupHttp, "https://example.invalid", "kind", "fake-key"), Pfad()).Freigeben(new(GrantId, "example.org", Jetzt), DienstSperren.Revision(p.Settings), true, Jetzt.AddMinutes(-15), CancellationToken.None);
        p.Reads = p.Writes = 0;
        var clock = new BrowseAblaufTestUhr(Jetzt); var root = Pfad(); var audit = Pfad();
        using var scheduler = new BrowseAblaufHost(new BrowseAblaufWorker(api, audit, root, clock), clock, TimeSpan.FromSeconds(1));
        await scheduler.StartAsync(CancellationToken.None);
        // Continues only once the provider has applied the PUT and the response is paused.
        await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The journal must already say Ungewiss while the response is pending, before the outcome
        // is known.
        check("Host Abbruchprobe: dauerhaft Ungewiss schon während pausierter PUT-Antwort", scheduler.Status.Zustand == WebsiteAblaufHostZustand.Laeuft && p.Writes == 1 && File.ReadAllText(Path.Combine(root, "auftraege.json")).Contains("Ungewiss"));
        // Stopping cancels the token that ends the endless delay inside PutPause.
        await scheduler.StopAsync(CancellationToken.None);
        var reads = p.Reads;
        // The loop ends normally, but the host locks with 502; the applied write is not reported
        // as success, and no second write follows.
        check("Host Abbruch nach angewandtem PUT: Schreiber meldet 502, keine Erfolgsmeldung, Journal bleibt Ungewiss", scheduler.ExecuteTask!.IsCompletedSuccessfully &&
            scheduler.Status.Zustand == WebsiteAblaufHostZustand.Gesperrt && scheduler.Status.Fehlercode == 502 && scheduler.Status.AusgangUngewiss && scheduler.Status.Durchlaeufe == 0 &&
            new BrowseAuftraege(api, audit, root).Lesen().Single().Zustand == WebsiteAuftragZustand.Ungewiss && p.Writes == 1);
        // The restart shares the journal directories, so the Ungewiss entry makes it lock with 409
        // without any traffic.
        using var restart = new BrowseAblaufHost(new BrowseAblaufWorker(api, audit, root, clock), clock, TimeSpan.FromSeconds(1));
        await restart.StartAsync(CancellationToken.None); await restart.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));
        check("Host Abbruch nach PUT: Neustart führt weder GET noch erneuten PUT aus", restart.Status.Fehlercode == 409 && restart.Status.Zustand == WebsiteAblaufHostZustand.Gesperrt && p.Reads == reads && p.Writes == 1);
        await restart.StopAsync(CancellationToken.None);
    }

    private static async Task StartGrenzen(Action<string, bool> check)
    {
        // Bounds of the allowed cadence: 999 ms is rejected while one second works elsewhere, and
        // five minutes is accepted below while one tick more is rejected.
        foreach (var takt in new[] { Timeout.InfiniteTimeSpan, TimeSpan.Zero, TimeSpan.FromMilliseconds(999), TimeSpan.FromMinutes(5).Add(TimeSpan.FromTicks(1)) })
        {
            var invalid = false;
            // The using disposes the host if construction unexpectedly succeeds.
            try { using (new BrowseAblaufHost(_ => Task.FromResult(new WebsiteAblaufDurchlauf(Jetzt, new string('0', 64), null, null)), TimeProvider.System, takt)) { } }
            catch (ArgumentOutOfRangeException) { invalid = true; }
            check($"Host ungültiger Takt {takt} abgewiesen", invalid);
        }
        // The token is cancelled before StartAsync, so the start must fail at once.
        using var cancel = new CancellationTokenSource(); cancel.Cancel();
        var calls = 0;
        using var scheduler = new BrowseAblaufHost(_ =>
        {
            calls++; return Task.FromResult(new WebsiteAblaufDurchlauf(Jetzt, new string('0', 64), null, null));
        }, TimeProvider.System, TimeSpan.FromMinutes(5));
        var cancelled = false;
        try { await scheduler.StartAsync(cancel.Token); } catch (OperationCanceledException) { cancelled = true; }
        // A cancelled start must leave the host in NichtGestartet, so a later start is still
        // allowed.
        check("Host abgebrochener Start führt nichts aus und verbraucht Startrecht nicht", cancelled && calls == 0 && scheduler.Status.Zustand == WebsiteAblaufHostZustand.NichtGestartet);
        await scheduler.StartAsync(CancellationToken.None);
        // Wartet is reached only after the first pass, with the five-minute cadence pending.
        var started = await Bis(() => scheduler.Status.Zustand == WebsiteAblaufHostZustand.Wartet);
        await scheduler.StopAsync(CancellationToken.None);
        var restartRejected = false;
        // After Stop, the instance must refuse a second start.
        try { await scheduler.StartAsync(CancellationToken.None); } catch (InvalidOperationException) { restartRejected = true; }
        check("Host oberer erlaubter Takt funktioniert, gestoppte Instanz nicht erneut startbar", started && calls == 1 && restartRejected && scheduler.Status.Zustand == WebsiteAblaufHostZustand.Gestoppt);
    }

    private static async Task FehlerhafteErgebnisse(Action<string, bool> check)
    {
        // Malformed results: unverified, an id without a result, a result without an id, and null.
        foreach (var mode in new[] { "unverifiziert", "id-ohne-ergebnis", "ergebnis-ohne-id", "null" })
        {
            WebsiteAblaufDurchlauf? result = mode == "null" ? null :
                new WebsiteAblaufDurchlauf(Jetzt, new string('0', 64), mode == "ergebnis-ohne-id" ? null : GrantId,
                    mode == "id-ohne-ergebnis" ? null : new WebsiteErgebnis(mode != "unverifiziert", true, new string('1', 64)));
            // The system clock is enough here, since only the first pass matters and the next tick
            // is a minute away.
            using var host = new BrowseAblaufHost(_ => Task.FromResult(result), TimeProvider.System, TimeSpan.FromMinutes(1));
            await host.StartAsync(CancellationToken.None);
            // Waits for either resting state or an ended loop, so the check below decides which
            // state it was.
            await Bis(() => host.Status.Zustand is WebsiteAblaufHostZustand.Wartet or WebsiteAblaufHostZustand.Gesperrt || host.ExecuteTask!.IsCompleted);
            await host.StopAsync(CancellationToken.None);
            // Every malformed result must lock with 503 and the uncertain flag, never count as a
            // pass.
            check("Host " + mode + ": kein falscher Erfolg, sichtbar gesperrt statt Retry", host.Status.Zustand == WebsiteAblaufHostZustand.Gesperrt && host.Status.Durchlaeufe == 0 && host.Status.Fehlercode == 503 && host.Status.AusgangUngewiss);
        }
    }

    /// <summary>
    /// A handler that forwards to the inner one, then holds any PUT response until the request is
    /// cancelled.
    /// </summary>
    private sealed class PutPause : DelegatingHandler
    {
        private readonly TaskCompletionSource entered;

        public PutPause(HttpMessageHandler inner, TaskCompletionSource entered) : base(inner)
        {
            this.entered = entered;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Forwards first, so the provider has already applied the write (Writes 1) before the
            // pause.
            var response = await base.SendAsync(request, ct);
            // Reads pass straight through, so only the PUT is held.
            if (request.Method != HttpMethod.Put) return response;
            // The response is never returned, so it is disposed here.
            using (response)
            {
                entered.TrySetResult();
                // An infinite delay ends only through cancellation, which throws out of the
                // method.
                await Task.Delay(Timeout.InfiniteTimeSpan, ct);
                throw new InvalidOperationException();
            }
        }
    }
}
