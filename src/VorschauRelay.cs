using System.Globalization;
using System.Text.Json;

namespace FenvaRix;

public static partial class VorschauHost
{
    /// <summary>
    /// Die Familienverbindung des Cockpits: der vorhandene <see cref="RelayElternClient"/> mit
    /// Anmeldung (Dienstzugang vct_ aus dem Tresor, sonst Familienpasswort) und die Website-Sicht
    /// <see cref="RelayElternWebsite"/>. <see cref="Aus"/> ist ohne Relay.
    /// </summary>
    public sealed class FamilyRelay : IWebsiteRelay
    {
        readonly RelayElternClient? client;
        readonly RelayElternWebsite? website;
        readonly Func<(string FamilyId, string Password)?>? familie;
        readonly IDienstzugangSpeicher? dienst;
        /// <summary>
        /// Serialises logins, so concurrent page requests never log in twice or overwrite each
        /// other's session on the shared client.
        /// </summary>
        readonly SemaphoreSlim anmeldung = new(1, 1);
        /// <summary>
        /// Set when the relay rejects the stored service token with 401. Cleared by the next
        /// successful call with a service token or by ZugangGeaendert.
        /// </summary>
        bool ungueltig;

        public Uri? Basis { get; }
        public string Quelle { get; }

        public FamilyRelay(Uri basis, Func<(string FamilyId, string Password)> zugang, string quelle)
            : this(basis, () => zugang(), null, quelle) { }

        FamilyRelay(Uri? basis, Func<(string FamilyId, string Password)?>? familie, IDienstzugangSpeicher? dienst, string quelle)
        {
            Basis = basis;
            Quelle = quelle;
            this.familie = familie;
            this.dienst = dienst;
            // Without a base there is no client or website. Verbunden then throws 503 "kein_relay"
            // before any request is made.
            if (basis is null) return;
            client = new RelayElternClient(basis);
            website = new RelayElternWebsite(client);
        }

        /// <summary>Ohne Relay (Vorschau, Testmodus).</summary>
        public static FamilyRelay Aus() => new(null, null, null, "aus");

        /// <summary>Der Live-Relay: Dienstzugang aus dem Tresor, sonst Familie und Passwort aus dem Tresor.</summary>
        public static FamilyRelay Live() => new(new Uri(RelayEndpoint.Live),
            () => Secrets.ReadWithUser(RelayEndpoint.ElternZiel) is { } c ? (c.User, c.Secret) : null,
            new TresorDienstzugang(), "Windows-Tresor");

        /// <summary>Welcher Zugang gilt: art dienst|familienpasswort|keiner, mit Hinweis.</summary>
        public object Zugang()
        {
            var token = dienst?.Lesen();
            if (token is not null)
            {
                // The format is checked locally on every call, so a malformed token is reported as
                // invalid even if the relay was never asked.
                var format = RelayDienstzugang.IstFormat(token);
                return new
                {
                    art = "dienst",
                    uebergang = false,
                    ungueltig = !format || ungueltig,
                    hinweis = !format ? RelayDienstzugang.HinweisFormat : ungueltig ? RelayDienstzugang.HinweisUngueltig : "",
                };
            }
            // The family login only counts when a relay exists. The delegate is invoked here, so
            // it may read the vault on each call.
            if (Basis is not null && familie?.Invoke() is not null)
                return new { art = "familienpasswort", uebergang = true, ungueltig = false, hinweis = RelayDienstzugang.HinweisUebergang };
            return new { art = "keiner", uebergang = false, ungueltig = false, hinweis = Basis is null ? "Keine Relay-Verbindung in diesem Modus." : "Kein Relay-Zugang hinterlegt." };
        }

        /// <summary>Meldet an, falls noetig; ein abgelaufenes Sitzungstoken wird einmal erneuert.</summary>
        async Task<RelayElternClient> Verbunden(CancellationToken ct)
        {
            if (client is null) throw new RelayException(503, "kein_relay");
            await anmeldung.WaitAsync(ct);
            try
            {
                // The current login is reused for a service token, for a session without an
                // expiry, or for a session with more than one minute left. A session expiring in
                // 30 s is renewed.
                if (client.Angemeldet && (client.Dienstzugang || client.SitzungBis is not { } bis || bis > DateTimeOffset.UtcNow.AddMinutes(1)))
                    return client;
                // The service token is read afresh each time and wins over the family password, so
                // a newly stored token takes effect after Vergessen.
                if (dienst?.Lesen() is { } token)
                {
                    // A malformed token fails with 401 without contacting the relay, and Text
                    // shows it as rejected.
                    if (!RelayDienstzugang.IstFormat(token)) throw new RelayException(401, "format");
                    client.DienstzugangVerwenden(token);
                    return client;
                }
                // With neither a token nor a family login, this fails as 401 "kein_zugang".
                var (id, passwort) = familie?.Invoke() ?? throw new RelayException(401, "kein_zugang");
                await client.Anmelden(id, passwort, "Cockpit", ct);
                return client;
            }
            finally { anmeldung.Release(); }
        }

        /// <summary>
        /// Runs one relay call with login. A 401 on a session gets exactly one re-login and retry,
        /// and a second 401 propagates. A 401 on a service token is not retried.
        /// </summary>
        async Task<T> Mit<T>(Func<RelayElternClient, Task<T>> f, CancellationToken ct)
        {
            var c = await Verbunden(ct);
            // A successful call proves the service token again, so a stale invalid flag is
            // cleared.
            try { var r = await f(c); if (c.Dienstzugang) ungueltig = false; return r; }
            catch (RelayException e) when (e.Status == 401)
            {
                // Sitzung vom Relay verworfen: ein Dienstzugang gilt dann als ungueltig, eine Sitzung wird neu angemeldet.
                if (c.Dienstzugang) { ungueltig = true; throw; }
                // Drops the session so Verbunden logs in again instead of reusing the rejected
                // session.
                c.Vergessen();
                return await f(await Verbunden(ct));
            }
        }

        public Task<IReadOnlyList<RelayGeraet>> Geraete(CancellationToken ct) => Mit(c => c.Geraete(ct), ct);
        public Task<IReadOnlyList<RelayAnfrage>> Offene(CancellationToken ct) => Mit(c => c.Anfragen("pending", ct), ct);
        /// <summary>
        /// The website view ignores the client argument, but still goes through Mit for login and
        /// retry. Mit throws before the lambda runs when there is no relay, so website is never
        /// null here.
        /// </summary>
        public Task<IReadOnlyList<RelayAnfrage>> Genehmigte(CancellationToken ct) => Mit(_ => website!.Genehmigte(ct), ct);
        public Task Melden(string requestId, string result, string? detail, CancellationToken ct) =>
            Mit(async _ => { await website!.Melden(requestId, result, detail ?? "", ct); return true; }, ct);
        public Task<long?> Aenderungen(long nach, CancellationToken ct) => Mit(c => c.Aenderungen(nach, 25, ct), ct);
        public Task<RelayKopplungscode> Kopplungscode(string? name, CancellationToken ct) => Mit(c => c.KopplungscodeErzeugen(name, ct), ct);

        /// <summary>Prueft einen Dienstzugang beim Relay, ohne die laufende Verbindung zu aendern.</summary>
        public async Task<DienstzugangTest> DienstzugangTesten(string token, CancellationToken ct)
        {
            if (Basis is null) return new(DienstzugangErgebnis.KeinRelay);
            if (!RelayDienstzugang.IstFormat(token)) return new(DienstzugangErgebnis.Format);
            // A separate, disposed client, so testing never changes the running login or the
            // invalid flag.
            using var probe = new RelayElternClient(Basis);
            probe.DienstzugangVerwenden(token);
            try
            {
                var id = await probe.Identitaet(ct);
                // Only the role "cockpit" counts as Ok. Any other role is reported with its actor
                // and family.
                return id.Role == "cockpit"
                    ? new(DienstzugangErgebnis.Ok, id.Actor, id.FamilyId)
                    : new(DienstzugangErgebnis.FalscheRolle, id.Actor, id.FamilyId);
            }
            catch (RelayException e) when (e.Status is 401 or 403) { return new(DienstzugangErgebnis.Ungueltig); }
            catch (RelayException e) when (e.Status == 429) { return new(DienstzugangErgebnis.Gebremst, RetryAfter: e.RetryAfterSeconds); }
            catch (Exception e) when (e is RelayException or HttpRequestException or JsonException or TaskCanceledException)
            { return new(DienstzugangErgebnis.NichtErreichbar); }
        }

        /// <summary>Nach einem neu hinterlegten oder entfernten Dienstzugang neu anmelden.</summary>
        public void ZugangGeaendert() { client?.Vergessen(); ungueltig = false; }

        /// <summary>
        /// Maps failures to page text. An ArgumentException's message is shown as is, and every
        /// unlisted case gets the generic unreachable text.
        /// </summary>
        internal static string Text(Exception e) => e switch
        {
            RelayException { Status: 401 } => "Relay-Zugang abgelehnt oder nicht hinterlegt.",
            RelayException { Status: 403 } => RelayDienstzugang.HinweisNurSuperadmin,
            RelayException { Status: 409 } => "Der Stand hat sich inzwischen geändert. Bitte neu laden.",
            RelayException { Status: 429 } => "Relay bremst (zu viele Aufrufe). Bitte später erneut versuchen.",
            ArgumentException a => a.Message,
            _ => "Relay nicht erreichbar. Später erneut versuchen.",
        };

        /// <summary>Entscheidet eine Zeit-Bitte eines Geraets (15, 60, tag, nein); Fehlertext oder null.</summary>
        public async Task<string?> Entscheiden(string id, string option, CancellationToken ct)
        {
            try
            {
                // Re-reads the open requests, so a request decided elsewhere meanwhile yields a
                // message instead of a relay call.
                var offen = await Offene(ct);
                if (offen.FirstOrDefault(a => a.RequestId == id) is not { } a) return "Anfrage nicht mehr offen.";
                var geraete = await Geraete(ct);
                // The device may be missing from the list, in which case Kann30 receives null.
                await Mit(c => c.Entscheiden(a, option, DateTimeOffset.Now,
                    RelayEntscheidung.Kann30(geraete.FirstOrDefault(g => g.DeviceId == a.DeviceId)), ct), ct);
                return null;
            }
            catch (Exception e) when (e is RelayException or HttpRequestException or JsonException or ArgumentException or TaskCanceledException)
            { return Text(e); }
        }

        public async Task<string?> Widerrufen(string id, CancellationToken ct)
        {
            try { await Mit(async c => { await c.Widerrufen(id, ct); return true; }, ct); return null; }
            catch (Exception e) when (e is RelayException or HttpRequestException or JsonException or ArgumentException or TaskCanceledException)
            { return Text(e); }
        }

        /// <summary>
        /// Aendert die Regel eines Geraets (art regel|zeitplan|app-kategorie) auf der Relay-Version
        /// <paramref name="basis"/>, die die Seite gesehen hat; ein inzwischen neuerer Stand wird abgelehnt.
        /// </summary>
        public async Task<(long Version, string? Fehler)> RegelAendern(string id, string art, long? basis, JsonElement koerper, CancellationToken ct)
        {
            try
            {
                // Optimistic check: if the page saw version 7 and the relay is now at 8, the
                // change is refused. A null basis skips the check.
                var stand = await Mit(c => c.RegelStand(id, ct), ct);
                if (basis is not null && basis != stand.Version) return (0, "Die Regel wurde inzwischen geändert. Bitte neu laden.");
                var e = art switch
                {
                    "regel" => koerper.Deserialize<RegelAenderung>(ScreenTimeJson.Options) is { } r ? CockpitRegel.Regel(stand.Payload, stand.Version, r) : null,
                    "zeitplan" => koerper.Deserialize<ZeitplanAenderung>(ScreenTimeJson.Options) is { } z ? CockpitRegel.Zeitplan(stand.Payload, stand.Version, z, DateTimeOffset.Now) : null,
                    "app-kategorie" => koerper.Deserialize<AppKategorieAenderung>(ScreenTimeJson.Options) is { } k ? CockpitRegel.AppKategorie(stand.Payload, stand.Version, k) : null,
                    _ => null,
                };
                // An unknown kind, or a body that deserialises to null, ends here.
                if (e is null) return (0, "Ungültige Anfrage.");
                // No payload means CockpitRegel refused the change, and its Fehler is returned.
                if (e.Payload is null) return (0, e.Fehler);
                // The version returned by the relay is handed back for the page's next change.
                return (await Mit(c => c.RegelnSendenRoh(id, e.NeueVersion, e.Payload, ct), ct), null);
            }
            catch (Exception e) when (e is RelayException or HttpRequestException or JsonException or ArgumentException or TaskCanceledException)
            { return (0, Text(e)); }
        }

        /// <summary>Der Stand fuer die Seite: Geraete mit Regel und heutigem Stand, Anfragen der letzten 24 Stunden.</summary>
        public async Task<object> Stand(CancellationToken ct)
        {
            // Without a relay the page gets a status without any network call.
            if (Basis is null) return new { status = "nicht-eingerichtet", hinweis = "Familienverbindung nicht eingerichtet." };
            try
            {
                // One timestamp for the whole snapshot, so the 24-hour window, "today" and
                // "abgerufen" agree.
                var jetzt = DateTimeOffset.Now;
                var geraete = await Geraete(ct);
                var alle = await Mit(c => c.Anfragen("all", ct), ct);
                var liste = new List<object>();
                // Revoked devices are left out of the list and only counted in "widerrufen".
                foreach (var g in geraete.Where(g => !g.Revoked))
                {
                    var stand = await Mit(c => c.RegelStand(g.DeviceId, ct), ct);
                    ScreenTimePolicy? p = null;
                    string? fehler = null;
                    // A stored but unreadable rule gives no rule and sets regelFehler.
                    if (stand.Payload is { } payload) { p = RelayRegelFormat.Entpacken(payload, stand.Version, out var f); fehler = p is null ? f : null; }
                    // No payload at version 0 shows the template. No payload at a higher version
                    // shows no rule and no error.
                    var vorlage = stand.Payload is null && stand.Version == 0;
                    var regel = p ?? (vorlage ? CockpitRegel.Vorlage() : null);
                    var heute = CockpitRegel.Heute(p, g.Status, jetzt);
                    liste.Add(new
                    {
                        id = g.DeviceId,
                        name = g.Name,
                        online = g.Online,
                        zuletzt = g.LastSeenAt is { } z ? Zeit(z) : null,
                        gekoppelt = Zeit(g.PairedAt),
                        regelVersion = stand.Version,
                        bestaetigtVersion = stand.Ack?.Version ?? g.AckedVersion,
                        bestaetigung = stand.Ack?.Result ?? g.AckResult,
                        bestaetigtUm = stand.Ack?.At is { } um ? Zeit(um) : null,
                        bestaetigungDetail = stand.Ack?.Detail,
                        regel = regel is null ? null : CockpitRegel.Ansicht(regel, jetzt),
                        regelVorlage = vorlage,
                        regelFehler = fehler,
                        heute = new { tag = heute.Tag, limitMin = heute.LimitMinuten, genutztMin = heute.GenutztMinuten, jetztGesperrt = heute.JetztGesperrt },
                        offeneAnfragen = alle.Count(a => a.DeviceId == g.DeviceId && a.State == "pending"),
                    });
                }
                // Pending requests are always kept. Others only if created within 24 hours, so a
                // request decided 30 hours ago drops out.
                var anfragen = alle.Where(a => a.State == "pending" || jetzt - a.CreatedAt < TimeSpan.FromHours(24)).Select(a =>
                {
                    var inhalt = a.Inhalt();
                    var web = a.Type == "website" ? WebsiteVertrag.AnfrageLesen(a.Payload) : null;
                    var freigabe = Freigabe(a);
                    return new
                    {
                        id = a.RequestId,
                        status = a.State,
                        typ = a.Type,
                        geraet = a.DeviceName,
                        um = Zeit(a.CreatedAt),
                        entscheidbar = a.State == "pending" && inhalt is not null,
                        app = inhalt?.App,
                        notiz = inhalt?.Note,
                        freigabe = freigabe is null ? null : new { art = freigabe.Kind.ToString(), minuten = freigabe.Minutes },
                        domain = web?.Domain,
                        webNotiz = web?.Note,
                        webDauer = web is null ? null : WebsiteVertrag.EntscheidungLesen(a.Decision?.Payload, out _)?.Dauer,
                        umsetzung = a.Fulfillment?.Result,
                        umsetzungDetail = a.Fulfillment?.Detail,
                    };
                }).ToList();
                return new
                {
                    status = "live",
                    relay = Basis.Host,
                    quelle = Quelle,
                    abgerufen = Zeit(jetzt),
                    geraete = liste,
                    anfragen,
                    widerrufen = geraete.Count(g => g.Revoked),
                };
            }
            catch (Exception e) when (e is RelayException or HttpRequestException or JsonException or ArgumentException or TaskCanceledException)
            { return new { status = "fehler", hinweis = Text(e) }; }

            // Local time as day and month without a year, with an invariant culture so the format
            // does not depend on the machine's locale.
            static string Zeit(DateTimeOffset t) => t.ToLocalTime().ToString("dd.MM. HH:mm", CultureInfo.InvariantCulture);

            // Die gewaehrte Zeit einer entschiedenen Zeit-Bitte; eine unlesbare Entscheidung zeigt keine.
            static ScreenTimeGrant? Freigabe(RelayAnfrage a)
            {
                // Only a more-time request with an object payload can carry a grant.
                if (a.Type != "more-time" || a.Decision?.Payload is not { ValueKind: JsonValueKind.Object } p) return null;
                // Parse failures give null, so one bad decision never fails the whole snapshot.
                try { return JsonSerializer.Deserialize<AnfrageEntscheidung>(p, ScreenTimeJson.Options)?.Freigabe; }
                catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException) { return null; }
            }
        }
    }
}
