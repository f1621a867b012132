/*
 * Exercises the parent approval flow for website unblocks end to end against a fake HTTP provider.
 * A preparation step reads the provider state and returns a proposal, and a confirmation step must
 * echo that proposal back before anything is written and journaled. Ausfuehren runs the successful
 * path once, then Schutz builds a fresh Fall fixture for each scenario, so provider counters,
 * clock and journal directory start clean. Outcomes are reduced to HTTP-like status codes by Code.
 * Most checks also assert provider read and write counts and whether the journal directory exists,
 * which proves that rejections happen before any network or disk effect.
 */
namespace FenvaRix;

internal static class BrowseElternFreigabeTests
{
    internal static async Task Ausfuehren(Action<string, bool> check)
    {
        // A GUID folder per run keeps account, audit and journal files apart from other runs; the
        // finally block deletes it recursively.
        string root = Path.Combine(Path.GetTempPath(), "browse-eltern-tests", Guid.NewGuid().ToString("N"));
        try
        {
            KontenStore store = new(Path.Combine(root, "accounts"));
            KontoKontext owner = store.CreateFirstOwner("browse-owner", Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));
            Uhr clock = new();
            KontenSessions sessions = new(store, clock);
            KontoTicket ticket = sessions.Issue(owner.AccountId);
            using BrowseAdGuardTests.Provider provider = new();
            using HttpClient http = new(provider);
            DienstSperrenApi api = new(http, "https://example.invalid", "kind", "fake-key");
            string journal = Path.Combine(root, "journal");
            BrowseElternFreigabe service = new(sessions, owner.FamilyId, api, Path.Combine(root, "audit"), journal, clock);
            // Preparation must do exactly one provider read and no write. The proposal carries the
            // revision of the provider's current settings and the api's target hash, both of which
            // confirmation later compares.
            WebsiteVorschlag preview = await service.Vorbereiten(ticket.Token, ticket.Session.CsrfToken, "example.org", 15);
            check("Eltern-Vorschlag bindet frischen Vollzustand, Domain, Dauer und Ziel ohne PUT",
                provider.Reads == 1 && provider.Writes == 0 && preview.Domain == "example.org" && preview.Minuten == 15
                && preview.Bis == clock.GetUtcNow().AddMinutes(15) && preview.Revision == DienstSperren.Revision(provider.Settings)
                && preview.ZielHash == api.ZielHash);
            // Passing true confirms. The journal is then read through a separate BrowseAuftraege
            // instance, so the check rests on what was persisted rather than on service memory.
            WebsiteErgebnis verified = await service.Bestaetigen(ticket.Token, ticket.Session.CsrfToken, preview, true);
            WebsiteAuftrag[] rows = new BrowseAuftraege(api, Path.Combine(root, "audit"), journal).Lesen();
            check("Eltern-Bestätigung erreicht echten Adapter und neustartfest verifiziertes Journal nur mit Fake-HTTP",
                verified.Verifiziert && provider.Writes == 1 && rows.Length == 1 && rows[0].Zustand == "Verifiziert"
                && rows[0].Freigabe?.Domain == preview.Domain && rows[0].Freigabe?.Bis == preview.Bis);
            await Schutz(check, root, store, owner);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Lets each scenario compare outcomes in one expression: 200 on success, the carried status
    /// code for account or service errors, and 499 for cancellation. Any other exception escapes
    /// and fails the whole run.
    /// </summary>
    private static async Task<int> Code(Func<Task> action)
    {
        try { await action(); return 200; }
        catch (KontenFehler error) { return error.StatusCode; }
        catch (DienstFehler error) { return error.StatusCode; }
        catch (OperationCanceledException) { return 499; }
    }

    private static async Task Schutz(Action<string, bool> check, string root, KontenStore store, KontoKontext owner)
    {
        // A child in the owner's family and an account in a separate family supply the two
        // authorisation cases expected to be refused with 403.
        KontoKontext child = store.AddAccount(owner.AccountId, "browse-child", ZufallsPasswort(), "Kind");
        KontoKontext foreign = store.CreateFamily("browse-foreign", ZufallsPasswort());
        // Each case alters one input of an otherwise valid preparation. The expected code is 401
        // without a token, 400 for a malformed domain or a 1440-minute duration, and 403 for wrong
        // role, family or CSRF token. Reads staying at 0 shows that refusal precedes the provider
        // GET.
        foreach (string attack in new[] { "anonymous", "child", "foreign", "csrf", "other-csrf", "domain", "wildcard", "url", "duration" })
        {
            using Fall f = new(root, store, owner);
            KontoTicket t = attack == "child" ? f.Sessions.Issue(child.AccountId) : attack == "foreign" ? f.Sessions.Issue(foreign.AccountId) : f.Ticket;
            // The other-csrf case uses the CSRF token of a second session of the same owner, so
            // CSRF tokens are expected to be bound to their own session.
            int result = await Code(() => f.Service.Vorbereiten(attack == "anonymous" ? null : t.Token,
                attack == "csrf" ? null : attack == "other-csrf" ? f.Sessions.Issue(owner.AccountId).Session.CsrfToken : t.Session.CsrfToken,
                attack == "domain" ? "EXAMPLE.org" : attack == "wildcard" ? "*.org" : attack == "url" ? "https://example.org/" : "example.org", attack == "duration" ? 1440 : 15));
            check($"Eltern-Vorbereitung verweigert {attack} vor Providerzugriff", result == (attack == "anonymous" ? 401 : attack is "domain" or "wildcard" or "url" or "duration" ? 400 : 403)
                && f.Provider.Reads == 0 && f.Provider.Writes == 0);
        }
        // Bare registrable suffixes must be refused as domains with 400, before any provider
        // access.
        foreach (string endung in new[] { "co.uk", "me.uk" })
        {
            using Fall f = new(root, store, owner);
            int result = await Code(() => f.Service.Vorbereiten(f.Ticket.Token, f.Ticket.Session.CsrfToken, endung, 15));
            check($"Eltern-Vorbereitung verweigert Domain-Endung {endung} (PSL) vor Providerzugriff",
                result == 400 && f.Provider.Reads == 0 && f.Provider.Writes == 0);
        }
        // Each case first prepares validly, costing one read, then tampers with one field of the
        // proposal, the caller, the session or the clock before confirming. Expected: 401 when the
        // session itself is no longer valid, 403 for a missing CSRF token or a foreign account,
        // 409 for everything else. No case may write or create the journal directory.
        foreach (string attack in new[] { "domain", "minutes", "until", "revision", "target", "challenge", "cancel", "csrf", "child", "family", "second-session", "logout", "expiry", "wall", "monotonic", "rollback", "restart" })
        {
            using Fall f = new(root, store, owner);
            WebsiteVorschlag v = await f.Prepare();
            KontoTicket t = f.Ticket;
            WebsiteVorschlag submitted = attack switch
            {
                "domain" => v with { Domain = "other.example" }, "minutes" => v with { Minuten = 60 },
                "until" => v with { Bis = v.Bis.AddMinutes(1) }, "revision" => v with { Revision = new string('0', 64) },
                "target" => v with { ZielHash = new string('0', 64) }, "challenge" => v with { BestaetigungsToken = new string('0', 64) }, _ => v
            };
            if (attack == "child") t = f.Sessions.Issue(child.AccountId);
            if (attack == "family") t = f.Sessions.Issue(foreign.AccountId);
            if (attack == "second-session") t = f.Sessions.Issue(owner.AccountId);
            if (attack == "logout") f.Sessions.Revoke(t.Token);
            if (attack == "expiry") f.Clock.Weiter(TimeSpan.FromMinutes(30));
            // Moving only wall time or only the monotonic timestamp by two minutes is each
            // expected to void the confirmation with 409, while moving wall time back one tick is
            // expected to end the session with 401.
            if (attack == "wall") f.Clock.Wandzeit(TimeSpan.FromMinutes(2));
            if (attack == "monotonic") f.Clock.Monoton(TimeSpan.FromMinutes(2));
            if (attack == "rollback") f.Clock.Wandzeit(TimeSpan.FromTicks(-1));
            // A fresh service instance over the same journal must not accept a proposal prepared
            // by the previous instance.
            BrowseElternFreigabe service = attack == "restart" ? f.Neu() : f.Service;
            int result = await Code(() => service.Bestaetigen(t.Token, attack == "csrf" ? null : t.Session.CsrfToken, submitted, attack != "cancel"));
            check($"Eltern-Bestätigung verweigert {attack} ohne Journal/HTTP", result ==
                (attack is "logout" or "expiry" or "rollback" ? 401 : attack is "csrf" or "child" or "family" ? 403 : 409)
                && f.Provider.Reads == 1 && f.Provider.Writes == 0 && !Directory.Exists(f.Journal));
            // In these cases the refused attempt must also have consumed the challenge, so even
            // the untouched original proposal is then rejected without another read.
            if (attack is "domain" or "target" or "cancel" or "minutes" or "until" or "revision" or "wall" or "monotonic")
                check($"Verbrauchte Bestätigung nach {attack} bleibt unbrauchbar", (await Code(() => f.Confirm(v))) == 409 && f.Provider.Reads == 1);
        }
        using (Fall f = new(root, store, owner))
        {
            WebsiteVorschlag v = await f.Prepare(60);
            // Prepared at T with 60 minutes, Bis is T+60min; confirming at T+2min minus one tick
            // still succeeds, and the journal keeps Bis at T+60min rather than recomputing it from
            // the confirmation time.
            f.Clock.Weiter(TimeSpan.FromMinutes(2) - TimeSpan.FromTicks(1));
            check("Bestätigung direkt vor exklusiver Zweiminutengrenze; 60min-Ende bleibt unverändert",
                (await f.Confirm(v)).Verifiziert
                && f.Rows().Single().Freigabe!.Bis == v.Bis);
            int reads = f.Provider.Reads;
            // Replaying a confirmation that already succeeded is refused without touching the
            // provider again.
            check("Erfolgreiche Bestätigung nicht wiederholbar", await Code(() => f.Confirm(v)) == 409
                && f.Provider.Reads == reads && f.Provider.Writes == 1);
        }
        using (Fall f = new(root, store, owner))
        {
            WebsiteVorschlag v = await f.Prepare();
            // Two concurrent confirmations on pool threads: the sorted results must be exactly 200
            // and 409, with one write and one journal row.
            int[] results = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Run(() => Code(() => f.Confirm(v)))));
            check("Parallele Doppelbestätigung wird exakt einmal angenommen", results.Order().SequenceEqual(new[] { 200, 409 })
                && f.Provider.Writes == 1 && f.Rows().Length == 1);
        }
        // Stale flips a provider setting so the fresh read no longer matches the proposal's
        // revision, giving 409; the other modes set on the fake are expected to give 502. Each
        // leaves one journal row in state Ungewiss, with 0 writes when no PUT happened. The
        // proposal stays consumed after the mode is cleared, even on a new service instance.
        foreach (string attack in new[] { "stale", "get-failure", "put-failure", "lost-response", "readback-failure", "extra-change" })
        {
            using Fall f = new(root, store, owner);
            WebsiteVorschlag v = await f.Prepare();
            if (attack == "stale") f.Provider.Settings["protection_enabled"] = false; else f.Provider.Mode = attack;
            int result = await Code(() => f.Confirm(v));
            int reads = f.Provider.Reads, writes = f.Provider.Writes;
            bool unknown = result == (attack == "stale" ? 409 : 502) && f.Rows().Single().Zustand == "Ungewiss"
                && writes == (attack is "stale" or "get-failure" ? 0 : 1);
            check($"Bestätigte Freigabe {attack} bleibt journalisiert ungewiss ohne Retry", unknown);
            f.Provider.Mode = "";
            check($"Bestätigung nach {attack} verbraucht, auch nach Service-Neustart", await Code(() => f.Confirm(v)) == 409
                && (await Code(() => f.Neu().Bestaetigen(f.Ticket.Token, f.Ticket.Session.CsrfToken, v, true))) == 409
                && f.Provider.Reads == reads && f.Provider.Writes == writes);
        }
        using (Fall f = new(root, store, owner))
        {
            // 128 outstanding proposals fill the store, so the next prepare gets 503. Advancing
            // both clocks by two minutes expires them and frees a slot.
            for (int i = 0; i < 128; i++) await f.Prepare();
            check("Bestätigungsspeicher begrenzt; kein PUT bei Überlauf", await Code(() => f.Prepare()) == 503 && f.Provider.Writes == 0);
            f.Clock.Weiter(TimeSpan.FromMinutes(2));
            check("Abgelaufene Bestätigungen geben Kapazität frei", await Code(() => f.Prepare()) == 200 && f.Provider.Writes == 0);
        }
        // Race cases hold the preparation's provider GET open through Delay while the session is
        // revoked, expired, its password changed or the call cancelled. The result must be 401, or
        // 499 for cancellation, with no write and no journal. A new family per case keeps the
        // password change away from other scenarios' accounts.
        foreach (string attack in new[] { "logout", "expiry", "password", "cancellation" })
        {
            string passwort = ZufallsPasswort();
            KontoKontext account = store.CreateFamily("race-" + Guid.NewGuid().ToString("N"), passwort);
            using Fall f = new(root, store, account);
            TaskCompletionSource entered = new(TaskCreationOptions.RunContinuationsAsynchronously), release = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Delay signals that a request reached the handler, then blocks until released. The
            // asynchronous continuation option keeps TrySetResult from running the rest of the
            // request inline.
            f.Delay = async () => { entered.TrySetResult(); await release.Task; };
            using CancellationTokenSource cts = new();
            Task<int> task = Code(() => f.Service.Vorbereiten(f.Ticket.Token, f.Ticket.Session.CsrfToken, "example.org", 15, cts.Token));
            try
            {
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
                if (attack == "logout") f.Sessions.Revoke(f.Ticket.Token);
                if (attack == "expiry") f.Clock.Weiter(TimeSpan.FromMinutes(30));
                // The password is changed through a separate session service on the same store and
                // clock, yet the ticket from f.Sessions is expected to be rejected afterwards.
                if (attack == "password") { KontenSessions s = new(store, f.Clock); s.ChangePassword(s.Issue(account.AccountId).Token, passwort, ZufallsPasswort()); }
                if (attack == "cancellation") cts.Cancel();
                release.TrySetResult();
                int result = await task;
                check($"Vorschlag nach verzögertem GET und {attack} verweigert", result == (attack == "cancellation" ? 499 : 401) && f.Provider.Writes == 0 && !Directory.Exists(f.Journal));
            }
            finally
            {
                // Releasing again stops the pending request from hanging if a wait or a check
                // throws; a second TrySetResult has no effect.
                release.TrySetResult();
            }
        }
    }

    internal static string ZufallsPasswort() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Keeps wall time and monotonic timestamp separate so that cases can move one without the
    /// other. Timestamps count TimeSpan ticks at TicksPerSecond, so Monoton of two minutes adds
    /// 1,200,000,000 ticks, which reads as 120 seconds elapsed.
    /// </summary>
    private sealed class Uhr : TimeProvider
    {
        private DateTimeOffset now = DateTimeOffset.Parse("2026-11-05T08:00:00Z");
        private long ticks;
        public override DateTimeOffset GetUtcNow() => now;
        public override long GetTimestamp() => ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        internal void Weiter(TimeSpan delta) { now += delta; ticks += delta.Ticks; }
        internal void Wandzeit(TimeSpan delta) => now += delta;
        internal void Monoton(TimeSpan delta) => ticks += delta.Ticks;
    }

    /// <summary>
    /// Wraps the fake provider and awaits the delay before each request. The invoker is built with
    /// disposeHandler false, so disposing it leaves the provider to Fall.Dispose.
    /// </summary>
    private sealed class Pause(HttpMessageHandler inner, Func<Task> delay) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            await delay();
            return await invoker.SendAsync(r, ct);
        }
        private readonly HttpMessageInvoker invoker = new(inner, false);
        protected override void Dispose(bool disposing) { if (disposing) invoker.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Per-scenario fixture with its own provider, clock, session set, owner ticket, and a GUID
    /// subfolder for journal and audit; only the account store is shared.
    /// </summary>
    private sealed class Fall : IDisposable
    {
        private readonly Guid family;
        private readonly DienstSperrenApi api;
        private readonly string audit;
        private readonly HttpClient http;
        internal readonly BrowseAdGuardTests.Provider Provider = new();
        internal readonly Uhr Clock = new();
        internal readonly KontenSessions Sessions;
        internal readonly KontoTicket Ticket;
        internal readonly BrowseElternFreigabe Service;
        internal readonly string Journal;
        internal Func<Task>? Delay;
        internal Fall(string root, KontenStore store, KontoKontext owner)
        {
            family = owner.FamilyId;
            root = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Journal = Path.Combine(root, "journal");
            audit = Path.Combine(root, "audit");
            Sessions = new(store, Clock);
            Ticket = Sessions.Issue(owner.AccountId);
            // The lambda reads Delay on every request, so a delay assigned after construction
            // still applies; null means no pause.
            http = new(new Pause(Provider, () => Delay?.Invoke() ?? Task.CompletedTask));
            api = new(http, "https://example.invalid", "kind", "fake-key");
            Service = Neu();
        }
        /// <summary>
        /// Restart cases call this to get a new instance over the same sessions, api, audit folder,
        /// journal and clock.
        /// </summary>
        internal BrowseElternFreigabe Neu() => new(Sessions, family, api, audit, Journal, Clock);
        internal Task<WebsiteVorschlag> Prepare(int minutes = 15) => Service.Vorbereiten(Ticket.Token, Ticket.Session.CsrfToken, "example.org", minutes);
        internal Task<WebsiteErgebnis> Confirm(WebsiteVorschlag v) => Service.Bestaetigen(Ticket.Token, Ticket.Session.CsrfToken, v, true);
        /// <summary>
        /// Reads the persisted journal through a new BrowseAuftraege rather than through the
        /// service.
        /// </summary>
        internal WebsiteAuftrag[] Rows() => new BrowseAuftraege(api, audit, Journal).Lesen();
        public void Dispose() { http.Dispose(); Provider.Dispose(); }
    }
}
