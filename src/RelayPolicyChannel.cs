/*
 * Connects the device to a relay server. Koppeln pairs the device once. Oeffnen reopens an
 * existing pairing, and Starten runs a background loop. Each cycle of that loop pushes queued rule
 * acks, wish receipts, protection reports, time requests and website requests. It then checks
 * website fulfilment, sends a periodic heartbeat, long-polls for rules and decisions, and pulls
 * extra-time wishes. Callers on other threads queue work into the shared RelayKanalZustand under
 * the sync lock, persist it, and wake a waiting poll. Readers get copies of that state. A
 * successful cycle returns zero wait, failures back off, and a 401 marks the device revoked for
 * good. DisposeAsync stops the loop.
 */
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>Relay-Betriebsart: Das Gerät holt die Wächter-Regel beim Relay, meldet Anfragen dorthin
/// und holt die Entscheidungen aus eigenem Antrieb – eingehende Verbindungen sind nicht nötig.</summary>
public sealed class RelayPolicyChannel : IPolicyChannel, IWebsiteKanal, IAsyncDisposable
{
    /// <summary>Obergrenze der Wartezeit zwischen zwei Zyklen (Backoff und interner Fehler).</summary>
    public static readonly TimeSpan MaxWartezeit = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Runs one cycle and turns its outcome into the loop's next wait. On success it returns the
    /// cycle's own wait. It returns null only when cancellation was requested, which makes the loop
    /// stop. Any other exception except OutOfMemoryException yields MaxWartezeit. An
    /// OperationCanceledException without a requested cancel is treated as an internal error.
    /// </summary>
    internal static async Task<TimeSpan?> ZyklusSicher(
        Func<Task<TimeSpan>> zyklus, Action<object> log, CancellationToken ct)
    {
        try
        {
            return await zyklus();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Only the exception type name is logged, not its message.
            log(new { ereignis = "relay", lage = "interner-fehler", grund = e.GetType().Name });
            return MaxWartezeit;
        }
    }
    /// <summary>
    /// After the relay answers 404 or 405 to a protection report, no new report is sent until this
    /// pause has passed.
    /// </summary>
    public static readonly TimeSpan SchutzNichtUnterstuetztPause = TimeSpan.FromHours(6);
    /// <summary>
    /// A pending protection report older than this when its turn comes is dropped as stale instead
    /// of sent.
    /// </summary>
    public static readonly TimeSpan SchutzMaxAlter = TimeSpan.FromMinutes(25);

    private readonly RelayKanalOptionen optionen;
    private readonly IGeraeteTokenSpeicher tokens;
    private readonly RelayKanalStore store;
    private readonly HttpClient http;
    /// <summary>
    /// True when the constructor created its own HttpClient; only then does DisposeAsync dispose
    /// it.
    /// </summary>
    private readonly bool eigenerClient;
    private readonly RelayKanalZustand zustand;
    private readonly Func<DateTimeOffset> uhr;
    private readonly TimeSpan offlineNach;
    private readonly TimeSpan heartbeatAlle;
    /// <summary>
    /// Guards zustand and the in-memory fields that other threads read through the public members.
    /// </summary>
    private readonly Lock sync = new();
    /// <summary>
    /// Relay request id mapped to when its fulfilment was last fetched. MaxValue marks ids the
    /// relay answered with 404 or 405. Because jetzt minus MaxValue is negative, those ids are
    /// never due again while this object lives.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> webGeprueft = new();

    private string? token;                 // nur im Speicher; im Zustand liegt nur die Kennung
    /// <summary>
    /// Set only at the end of a fully successful cycle. Together with verbunden and offlineNach it
    /// decides Erreichbar.
    /// </summary>
    private DateTimeOffset? letzterKontakt;
    private DateTimeOffset? letzterHeartbeat;
    /// <summary>
    /// Latest usage from MeldeNutzung. It lives only in memory and is sent with the next heartbeat.
    /// </summary>
    private (DateOnly Tag, long Sekunden)? nutzung;
    /// <summary>
    /// Count of consecutive failed cycles. It is reset to 0 on success and feeds Backoff.
    /// </summary>
    private int fehler;
    private TimeSpan letzteWartezeit;
    private string? letzterFehler;
    private bool verbunden;
    /// <summary>
    /// Token source of the poll currently in flight. It is non-null only while Poll sends, so that
    /// Wecken can cancel that request.
    /// </summary>
    private CancellationTokenSource? pollUnterbrechen;
    private CancellationTokenSource? cts;
    private Task? schleife;
    private AndereGeraete? andere;
    private string? andereFehler;
    /// <summary>
    /// Newest protection report not yet sent. A newer report replaces an unsent older one.
    /// </summary>
    private SchutzBericht? schutzOffen;
    /// <summary>
    /// While set and in the future, SchutzSenden sends nothing.
    /// </summary>
    private DateTimeOffset? schutzNichtVor;
    private string? schutzStand;
    private const string PfadWuensche = "api/v1/device/wuensche";
    /// <summary>
    /// Only the most recent 200 completed wish ids are kept to recognise repeated deliveries of the
    /// same wish.
    /// </summary>
    private const int MaxErledigteWunschIds = 200;
    /// <summary>
    /// At most this many wishes from one response are processed. Any further entries in that
    /// response are not looked at.
    /// </summary>
    private const int MaxWuenscheJeZyklus = 20;
    /// <summary>
    /// Set one hour ahead after the relay answers 404 or 405 to the wish request; until then no
    /// wishes are fetched.
    /// </summary>
    private DateTimeOffset? wuenscheNichtVor;
    /// <summary>
    /// A receipt that still fails after this many send attempts is discarded.
    /// </summary>
    private const int MaxQuittungVersuche = 20;
    private bool ohneRegelGemeldet;
    /// <summary>
    /// A 429 carrying this code means the relay's queue of pending requests is full. The item then
    /// stays queued instead of being dropped.
    /// </summary>
    private const string RelayVollCode = "too_many_pending_requests";
    /// <summary>
    /// True while the request lane is blocked by a full relay queue. Poll then may still long-wait
    /// instead of returning at once for that queued work.
    /// </summary>
    private bool anfragenWarten;
    private bool websitesWarten;
    public const int MaxWebsitePruefungenJeZyklus = 10;

    private RelayPolicyChannel(RelayKanalOptionen optionen, IGeraeteTokenSpeicher tokens,
                               RelayKanalStore store, RelayKanalZustand zustand, string token,
                               HttpClient? http)
    {
        this.optionen = optionen;
        this.tokens = tokens;
        this.store = store;
        this.zustand = zustand;
        this.token = token;
        // Uses the injected client when given, otherwise builds one for the relay URL.
        this.http = http ?? RelayEndpoint.NeuerClient(optionen.Relay);
        eigenerClient = http == null;
        uhr = optionen.Uhr ?? (() => DateTimeOffset.UtcNow);
        // Default offline threshold is three poll waits but at least 90 s. For example,
        // PollWarteSekunden 20 gives max(90, 60) = 90 s, and 45 gives 135 s.
        offlineNach = optionen.OfflineNach ?? TimeSpan.FromSeconds(Math.Max(90, optionen.PollWarteSekunden * 3));
        // Without an option, a heartbeat is due at most once every 60 s.
        heartbeatAlle = optionen.HeartbeatAlle ?? TimeSpan.FromSeconds(60);
    }

    /// <summary>Öffnet einen bereits gekoppelten Kanal. Unvollständige oder widersprüchliche
    /// Gerätezustände scheitern laut statt halb verbunden zu starten – der Aufrufer rollt sauber zurück.</summary>
    public static RelayPolicyChannel Oeffnen(RelayKanalOptionen optionen, IGeraeteTokenSpeicher tokens, HttpClient? http = null)
    {
        var store = new RelayKanalStore(optionen.Datenordner, optionen.Zusatz);
        // The state file and the token store are read separately. Pairing is only accepted when
        // both exist and agree.
        var zustand = store.Laden();
        var gespeichert = tokens.Lesen();
        if (zustand.DeviceId == null || gespeichert is null)
            throw new InvalidOperationException("Dieser Wächter ist nicht gekoppelt. Zuerst --waechter-koppeln <Code> ausführen.");
        // A device id in the token store that differs from the state file means the two come from
        // different pairings.
        if (gespeichert.Value.DeviceId != zustand.DeviceId)
            throw new InvalidOperationException("Kopplung unvollständig (Gerät passt nicht zum Tresor). Neu koppeln.");
        // Compares the absolute URI ordinally, so any textual difference counts as another relay.
        if (!string.Equals(zustand.RelayUrl, optionen.Relay.AbsoluteUri, StringComparison.Ordinal))
            throw new InvalidOperationException("Dieser Wächter ist mit einem anderen Relay gekoppelt.");
        return new RelayPolicyChannel(optionen, tokens, store, zustand, gespeichert.Value.Token, http);
    }

    private sealed record PairAntwort(string DeviceId, string DeviceToken, string FamilyId);
    private sealed record AnfrageAntwort(string RequestId, string State);
    public sealed record KopplungErgebnis(string DeviceId, string FamilyId);

    /// <summary>Einmalige Kopplung: der Kopplungscode wird gegen ein Geräte-Secret
    /// getauscht und der Tresor erst NACH erfolgreicher Antwort beschrieben. Bei
    /// Fehlschlag bleibt der Ordner unverändert – kein halber Kopplungszustand.</summary>
    public static async Task<KopplungErgebnis> Koppeln(
        Uri relay, string datenordner, string code, string? geraetename,
        IGeraeteTokenSpeicher tokens, HttpClient? http = null, CancellationToken ct = default,
        IReadOnlyCollection<SecurityIdentifier>? zusatz = null)
    {
        // The pairing code must be non-blank and at most 32 characters. It is trimmed only when
        // sent.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 32)
            throw new ArgumentException("Kopplungscode ungültig.");
        // Without a given name the machine name is used, and it must also pass the 64-character
        // and control-character check.
        var name = string.IsNullOrWhiteSpace(geraetename) ? Environment.MachineName : geraetename.Trim();
        if (name.Length > 64 || name.Any(char.IsControl))
            throw new ArgumentException("Gerätename ungültig (höchstens 64 Zeichen).");
        var store = new RelayKanalStore(datenordner, zusatz);
        var vorhanden = store.Laden();
        // Only a complete, unrevoked pairing blocks re-pairing. A revoked state, or a state
        // without a token, may be overwritten.
        if (vorhanden.DeviceId != null && !vorhanden.Widerrufen && tokens.Lesen() != null)
            throw new InvalidOperationException("Dieser Datenordner ist bereits gekoppelt.");
        var client = http ?? RelayEndpoint.NeuerClient(relay);
        try
        {
            // The request carries no device token because the device has none yet, and it gets a
            // 20 s timeout.
            var antwort = await RelayEndpoint.Senden(
                client, HttpMethod.Post, "api/v1/device/pair", null,
                new { pairingCode = code.Trim(), deviceName = name, platform = "windows", appVersion = "0.1.0" },
                TimeSpan.FromSeconds(20), ct);
            var p = RelayEndpoint.Lesen<PairAntwort>(antwort);
            // Device and family ids are checked with IstId for their letters 'd' and 'f'. The
            // token must be 5 to 200 characters with the expected prefix. Otherwise a
            // JsonException is thrown before anything is written.
            if (!RelayEndpoint.IstId(p.DeviceId, 'd') || !RelayEndpoint.IstId(p.FamilyId, 'f')
                || p.DeviceToken is not { Length: > 4 and <= 200 } || !p.DeviceToken.StartsWith("vdt_", StringComparison.Ordinal))
                throw new JsonException("Kopplungsantwort unvollständig");
            // The token is written first, then the state file. Oeffnen later requires both, with
            // the same device id.
            tokens.Schreiben(p.DeviceId, p.DeviceToken);
            // The saved state holds only the relay URL, device id and family id.
            store.Speichern(new RelayKanalZustand { RelayUrl = relay.AbsoluteUri, DeviceId = p.DeviceId, FamilyId = p.FamilyId });
            return new KopplungErgebnis(p.DeviceId, p.FamilyId);
        }
        finally { if (http == null) client.Dispose(); }
    }

    // --- Zustandsabfragen ---

    public string? DeviceId => zustand.DeviceId;
    public string Datei => store.Datei;

    public RelayKanalStatus Status
    {
        get { lock (sync)
        {
            // Priority of the cases: revoked first, then no token, then unreachable, then
            // connected.
            RelayKanalLage lage;
            // Unreachable counts as Verbindet only before any contact and with no failure yet.
            // After the first failure or after a lost contact it is Offline.
            if (zustand.Widerrufen) lage = RelayKanalLage.Widerrufen;
            else if (token == null) lage = RelayKanalLage.NichtGekoppelt;
            else if (!Erreichbar()) lage = letzterKontakt == null && fehler == 0 ? RelayKanalLage.Verbindet : RelayKanalLage.Offline;
            else lage = RelayKanalLage.Verbunden;
            // Snapshot taken under the lock, so its parts belong to one moment.
            return new RelayKanalStatus(lage, fehler, letzteWartezeit, letzterKontakt, letzterFehler);
        } }
    }

    /// <summary>
    /// Requires a successful cycle no older than offlineNach. For example, with 90 s and a last
    /// contact 100 s ago it is false even while verbunden is still true.
    /// </summary>
    private bool Erreichbar() => !zustand.Widerrufen && verbunden && letzterKontakt is { } k && uhr() - k <= offlineNach;

    /// <summary>
    /// Null only when the device is not paired. A revoked device still reports a connection, with
    /// Verbunden false.
    /// </summary>
    public KanalVerbindung? Verbindung() => VerbindungAus(Status);

    /// <summary>Zeitpunkt des letzten vom Relay angenommenen Herzschlags dieses Kanals.</summary>
    public DateTimeOffset? LetzterHerzschlag { get { lock (sync) return letzterHeartbeat; } }

    /// <summary>
    /// Answered under the lock from the persisted request queue and mapping.
    /// </summary>
    public bool? AnfrageUebermittelt(string anfrageId)
    { lock (sync) { return Uebermittelt(zustand, anfrageId); } }

    /// <summary>
    /// Connected is true only for the Verbunden state; the last contact time is passed through.
    /// </summary>
    internal static KanalVerbindung? VerbindungAus(RelayKanalStatus s)
        => s.Lage == RelayKanalLage.NichtGekoppelt
            ? null
            : new KanalVerbindung(s.Lage == RelayKanalLage.Verbunden, s.LetzterKontakt);

    /// <summary>
    /// Returns false while the request is still queued and true once a relay id maps to it.
    /// Otherwise it returns null, for example for an id never reported or one dropped after a 400
    /// or 413.
    /// </summary>
    internal static bool? Uebermittelt(RelayKanalZustand zustand, string anfrageId)
    {
        if (zustand.AnfragenOffen.Any(a => a.Id == anfrageId)) return false;     // noch ausstehend
        return zustand.AnfrageZuordnung.ContainsValue(anfrageId) ? true : null;  // ja / unbekannt
    }

    private void Log(object e) => LogSicher(optionen.Log, e);

    /// <summary>
    /// Returns whether the log call went through. Exceptions from the log action are swallowed,
    /// except OutOfMemoryException.
    /// </summary>
    internal static bool LogSicher(Action<object>? log, object e)
    {
        try { log?.Invoke(e); return true; }
        catch (Exception e2) when (e2 is not OutOfMemoryException) { return false; /* Diagnose degradiert den Dienst nicht */ }
    }

    /// <summary>
    /// Persists the whole shared state. The callers here invoke it while holding the sync lock.
    /// </summary>
    private void Speichern() => store.Speichern(zustand);

    // --- der Kanal (IPolicyChannel) ---

    private static T Kopie<T>(T wert) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(wert, ScreenTimeJson.Options), ScreenTimeJson.Options)!;

    /// <summary>
    /// Throws IOException unless the relay was reached recently, so a caller never gets a rule
    /// without current relay contact. The returned rule is a JSON round-trip copy, and the long
    /// version is cast to int.
    /// </summary>
    public PolicyEnvelope? HoleRegel()
    {
        lock (sync)
        {
            if (!Erreichbar()) throw new IOException(zustand.Widerrufen ? "Gerät beim Relay widerrufen" : "Relay nicht erreichbar");
            return zustand.Regel == null ? null : new PolicyEnvelope((int)zustand.RegelVersion, Kopie(zustand.Regel));
        }
    }

    public IReadOnlyList<ScreenTimeGrant> HoleFreigaben()
    {
        lock (sync)
        {
            // Wie beim Regelzustand gilt auch hier: was abholbar ist, muss gerade bestätigt sein.
            if (!Erreichbar()) throw new IOException("Relay nicht erreichbar");
            // Returns a JSON round-trip copy, so callers cannot change the persisted list.
            return Kopie(zustand.ZeitFreigaben);
        }
    }

    /// <summary>
    /// Unlike rule and grants, decisions are returned even while the relay is unreachable.
    /// </summary>
    public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen()
    { lock (sync) { return Kopie(zustand.Entscheidungen); } }

    /// <summary>
    /// Queues an "applied" ack for a version unless one for that version is already pending. It is
    /// persisted and sent on the next cycle.
    /// </summary>
    public void BestaetigeRegel(int version)
    {
        lock (sync)
        {
            if (zustand.AcksOffen.Any(a => a.Version == version)) return;
            // The rule's hint is attached as detail only when the acknowledged version is the one
            // currently held.
            zustand.AcksOffen.Add(new RelayAckEintrag(version, "applied",
                zustand.Regel?.Version == version ? zustand.RegelHinweis : null));
            Speichern();
        }
        // Wakes a waiting poll so that the ack goes out without waiting for the long poll to end.
        Wecken();
    }

    /// <summary>
    /// Keeps only the latest day and seconds, in memory only. Earlier values not yet sent are
    /// overwritten.
    /// </summary>
    public void MeldeNutzung(DateOnly tag, long sekunden)
    { lock (sync) { nutzung = (tag, sekunden); } }

    public AndereGeraete? HoleAndereGeraete()
    { lock (sync) { return andere; } }

    /// <summary>Die Angabe anderer Geraete aus einer Herzschlag-Antwort, nur fuer den gemeldeten Tag; sonst null.</summary>
    public static AndereGeraete? HoleAndereGeraete(string antwort, DateOnly nutzungTag)
    {
        // Parses a heartbeat response. It returns the value only when GemeinsameZeit.Lesen reports
        // no error and the day equals nutzungTag.
        using var doc = JsonDocument.Parse(antwort);
        return GemeinsameZeit.Lesen(doc.RootElement, out var fehler) is { } a && fehler == null && a.Tag == nutzungTag ? a : null;
    }

    /// <summary>
    /// Called from Heartbeat while holding the sync lock. An invalid or mismatched answer leaves
    /// the previous value in andere.
    /// </summary>
    private void AndereGeraeteLesen(JsonElement? antwort, DateOnly? nutzungTag)
    {
        // Eine ungültige Angabe verwirft die Antwort; der alte Wert bleibt als letzter bekannter Stand stehen.
        var lies = GemeinsameZeit.Lesen(antwort, out var fehler);
        if (fehler == null && lies is { } l && l.Tag != nutzungTag)
            fehler = "tag passt nicht zum gemeldeten nutzungTag";
        if (fehler != null)
        {
            // An error is logged only when it differs from the last one, so the same fault does
            // not fill the log on every heartbeat.
            if (andereFehler != fehler) Log(new { ereignis = "relay-andere-geraete-ungueltig", grund = fehler });
            andereFehler = fehler;
            return;
        }
        andereFehler = null;
        // A missing value, or one equal to the current one, changes nothing and logs nothing.
        if (lies is null || lies == andere) return;
        andere = lies;
        Log(new { ereignis = "relay-andere-geraete", tag = lies.Tag, sekunden = lies.Sekunden, geraete = lies.Geraete });
    }

    /// <summary>
    /// Ignores ids already queued or already mapped to a relay id, so repeated calls report the
    /// request only once. A copy is queued and persisted.
    /// </summary>
    public void MeldeAnfrage(ScreenTimeRequest anfrage)
    {
        lock (sync)
        {
            if (zustand.AnfrageZuordnung.ContainsValue(anfrage.Id) || zustand.AnfragenOffen.Any(a => a.Id == anfrage.Id)) return;
            zustand.AnfragenOffen.Add(Kopie(anfrage));
            Speichern();
        }
        Wecken();
    }

    /// <summary>
    /// Ignores a LocalId that is already queued or already mapped. The object itself is queued, not
    /// a copy.
    /// </summary>
    public void MeldeWebsiteAnfrage(WebsiteAnfrageInhalt anfrage)
    {
        lock (sync)
        {
            if (zustand.WebZuordnung.Values.Any(x => x.LocalId == anfrage.LocalId)
                || zustand.WebOffen.Any(a => a.LocalId == anfrage.LocalId)) return;
            zustand.WebOffen.Add(anfrage);
            Speichern();
        }
        Wecken();
    }

    /// <summary>
    /// Returns a new list of the current values, taken under the lock.
    /// </summary>
    public IReadOnlyList<WebsiteRueckmeldung> HoleWebsiteRueckmeldungen()
    { lock (sync) { return zustand.WebStand.Values.ToList(); } }

    // Wecker für den Ruhemodus: eine neue Meldung bricht ein laufendes Warten auf das Relay ab.
    // Verpasst der Wecker ein Poll, holt der nächste Zyklus alles nach.
    private void Wecken()
    { lock (sync) { pollUnterbrechen?.Cancel(); } }

    // --- Schutzstatus ---

    public string? SchutzStand { get { lock (sync) { return schutzStand; } } }

    /// <summary>
    /// The report is held only in memory. A later call before sending replaces it.
    /// </summary>
    public void MeldeSchutzstatus(SchutzBericht bericht)
    {
        lock (sync) { schutzOffen = bericht; }
        Wecken();                       // wie jede andere Meldung: der Wecker holt aus der Leerlaufpause
    }

    /// <summary>
    /// A direct request outside the polling loop. Relay errors and timeouts go to the caller, and
    /// it returns the JSON body, which may be null.
    /// </summary>
    public async Task<JsonElement?> HoleProgrammListeAsync(TimeSpan zeitlimit, CancellationToken ct = default)
    {
        var antwort = await RelayEndpoint.Senden(http, HttpMethod.Get, "api/v1/device/apps", GeraeteTokenFuerProgramme(), null, zeitlimit, ct);
        return antwort.Json;
    }

    /// <summary>
    /// Each exe name is sent as an object with a path field.
    /// </summary>
    public async Task<JsonElement?> MeldeProgrammeAsync(IReadOnlyList<string> exeNamen, TimeSpan zeitlimit, CancellationToken ct = default)
    {
        var antwort = await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/device/apps", GeraeteTokenFuerProgramme(), new { apps = exeNamen.Select(n => new { path = n }).ToList() }, zeitlimit, ct);
        return antwort.Json;
    }

    /// <summary>
    /// Throws IOException when revoked or when no token is held, for example after DisposeAsync.
    /// </summary>
    private string GeraeteTokenFuerProgramme()
    {
        lock (sync)
            return zustand.Widerrufen || token == null
                ? throw new IOException("Geraet nicht gekoppelt oder beim Relay widerrufen")
                : token;
    }

    // --- das Polling ---
    public void Starten() { if (schleife != null) return; cts = new(); var ct = cts.Token; schleife = Task.Run(() => Schleife(ct), CancellationToken.None); }

    /// <summary>
    /// Runs cycles until cancelled or until ZyklusSicher returns null.
    /// </summary>
    private async Task Schleife(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var warteZyklus = await ZyklusSicher(() => EinZyklusAsync(ct), Log, ct);
            if (warteZyklus is not { } warte || ct.IsCancellationRequested) break;
            // Without a long poll each successful cycle returns zero, so at least one second is
            // waited to avoid a busy loop.
            if (optionen.PollWarteSekunden == 0 && warte < TimeSpan.FromSeconds(1)) warte = TimeSpan.FromSeconds(1);
            // Zero wait starts the next cycle at once, because the long poll itself already
            // waited.
            if (warte <= TimeSpan.Zero) continue;
            // Cancellation during the pause ends the loop.
            try { await Task.Delay(warte, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Exakt ein Zyklus: versenden, pollen, verarbeiten. Liefert die Wartezeit bis zum
    /// nächsten Zyklus (0 nach Erfolg, sonst ein Backoff).</summary>
    public async Task<TimeSpan> EinZyklusAsync(CancellationToken ct = default)
    {
        // The token is copied under the lock, so the whole cycle uses one value even if revocation
        // clears the field meanwhile.
        string t;
        lock (sync)
        {
            // A revoked device sends nothing and asks to wait the maximum every time.
            if (zustand.Widerrufen) { letzteWartezeit = MaxWartezeit; return MaxWartezeit; }   // widerrufen: nie wieder fragen
            // Without a token the cycle returns zero. The loop's one-second floor applies only
            // when PollWarteSekunden is 0.
            if (token == null) return TimeSpan.Zero;                  // ungekoppelt: nichts zu tun
            t = token;
        }
        try
        {
            // Steps run in this order. Any exception from one step skips the rest of the cycle,
            // and queued items stay persisted for the next one.
            await AcksSenden(t, ct);
            await QuittungenSenden(t, ct);
            await SchutzSenden(t, ct);
            await AnfragenSenden(t, ct);
            await WebsitesSenden(t, ct);
            await WebsiteUmsetzungLesen(t, ct);
            // The first cycle always sends a heartbeat, because MinValue makes the elapsed time
            // large.
            if (uhr() - (letzterHeartbeat ?? DateTimeOffset.MinValue) >= heartbeatAlle) await Heartbeat(t, ct);
            await Poll(t, ct);
            // After the poll, so a rule that just arrived already counts for the wishes of this cycle.
            await WuenscheHolen(t, ct);
            // Logs only on the change from not connected to connected, with the number of failures
            // before it.
            if (!verbunden) Log(new { ereignis = "relay", lage = "verbunden", nachFehlern = fehler });
            fehler = 0;
            letzteWartezeit = TimeSpan.Zero;
            letzterFehler = null;
            verbunden = true;
            // Contact time is recorded only after every step succeeded.
            letzterKontakt = uhr();
            return TimeSpan.Zero;                                     // sofort weiter
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return TimeSpan.Zero; }
        catch (RelayException e) when (e.Status == 401)
        {
            // A 401 means the relay revoked the device. This is persisted, and the in-memory token
            // is dropped so that later cycles stop at the revoked check.
            lock (sync) { zustand.Widerrufen = true; Speichern(); token = null; }
            verbunden = false;
            letzterFehler = "widerrufen";
            letzteWartezeit = MaxWartezeit;
            Log(new { ereignis = "relay", lage = "widerrufen", hinweis = "Gerät beim Relay widerrufen, letzte Regel gilt offline weiter" });
            return MaxWartezeit;
        }
        catch (Exception e)
        {
            // Counts consecutive failures for Backoff.
            fehler++;
            verbunden = false;
            // Keeps a short reason for Status: the HTTP status and code for relay errors,
            // otherwise the exception type name.
            letzterFehler = e is RelayException r ? $"HTTP {r.Status} {r.Code}" : e.GetType().Name;
            // A 429 without Retry-After waits 30 s instead of the short exponential start.
            var w = e is RelayException { Status: 429, RetryAfterSeconds: null } ? TimeSpan.FromSeconds(30)
                : Backoff(fehler, (e as RelayException)?.RetryAfterSeconds);
            // For example, a third failure without Retry-After waits Backoff(3, null) = 4 s. A 429
            // without Retry-After waits 30 s.
            letzteWartezeit = w;
            Log(new { ereignis = "relay", lage = "fehler", fehler, grund = letzterFehler, warteSekunden = (int)w.TotalSeconds });
            return w;
        }
    }

    /// <summary>Wartezeit nach einem misslungenen Versuch: Retry-After gewinnt, sonst exponentiell
    /// mit Obergrenze.</summary>
    public static TimeSpan Backoff(int fehler, int? retryAfterSekunden)
    {
        // A Retry-After value is clamped to 1–300 s; for example, 0 becomes 1 s and 900 becomes
        // 300 s.
        if (retryAfterSekunden is { } s) return TimeSpan.FromSeconds(Math.Clamp(s, 1, (int)MaxWartezeit.TotalSeconds));
        // Doubles from 1 s with the exponent clamped to 0–10, then capped at 300 s. For example,
        // failure 1 gives 1 s, 9 gives 256 s, and 10 gives 512, which is capped to 300. Zero or
        // negative counts give 1 s.
        var sek = Math.Min(MaxWartezeit.TotalSeconds, Math.Pow(2, Math.Clamp(fehler - 1, 0, 10)));
        return TimeSpan.FromSeconds(sek);
    }

    /// <summary>
    /// Sends the oldest pending ack one at a time until the queue is empty.
    /// </summary>
    private async Task AcksSenden(string t, CancellationToken ct)
    {
        for (;;)
        {
            // The ack is read under the lock but sent outside it, so callers can keep queuing
            // meanwhile.
            RelayAckEintrag? ack;
            lock (sync) { ack = zustand.AcksOffen.FirstOrDefault(); }
            if (ack == null) return;
            try
            {
                // result und detail: ein Ack kann applied oder failed sein.
                await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/device/rules/ack", t,
                    new { version = ack.Version, result = ack.Result, detail = ack.Detail }, TimeSpan.FromSeconds(20), ct);
                // Reached only after the relay accepted the ack.
                Log(new { ereignis = "relay-bestaetigt", version = ack.Version, lage = ack.Result });
            }
            // 400/409: nicht anwendbar – verworfen, nicht wiederholt.
            catch (RelayException e) when (e.Status is 400 or 409)
            {
                // A 400 or 409 drops the ack. Any other error leaves the exception to end the
                // cycle, with the ack still queued.
                Log(new { ereignis = "relay-bestaetigung-verworfen", version = ack.Version, grund = e.Code });
            }
            // Removed only after success or a drop, and persisted right away so a restart does not
            // resend it.
            lock (sync) { zustand.AcksOffen.Remove(ack); Speichern(); }
        }
    }

    /// <summary>
    /// With nurFrische only receipts never attempted are sent, as used right after WuenscheHolen
    /// queued new ones.
    /// </summary>
    private async Task QuittungenSenden(string t, CancellationToken ct, bool nurFrische = false)
    {
        DateOnly? heute;
        // Null when no rule is held. Then no receipt is dropped for its date.
        lock (sync) { heute = zustand.Regel?.LocalDate(uhr()); }
        var offen = new List<WunschQuittung>();
        lock (sync)
        {
            // Only acks for today or tomorrow, relative to the rule's local date, are kept: once the
            // grant's day is over its ack is discarded. Without a rule, no ack is discarded by date.
            foreach (var q in zustand.QuittungenOffen.ToList())
                if (nurFrische && q.Versuche > 0) continue;     // der Anschlusslauf sendet nur noch nicht versuchte Quittungen
                else if (heute is { } h && q.Tag is { } tag && (tag < h || tag > h.AddDays(1)))
                    Verwerfen(q, "tagesgrenze-versaeumt");
                else offen.Add(q);
        }
        // Each receipt is sent on its own; a failure of one does not stop the others unless it
        // ends the cycle.
        foreach (var q in offen)
            try
            {
                // The wish id goes through RelayEndpoint.Id with the letter 'w' before it becomes
                // part of the path.
                await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/device/wuensche/" + RelayEndpoint.Id(q.WunschId, 'w') + "/quittung", t, q, TimeSpan.FromSeconds(20), ct);
                lock (sync) { zustand.QuittungenOffen.Remove(q); Speichern(); }
                Log(new { ereignis = "relay-extra-zeit-quittiert", wunsch = q.WunschId, ergebnis = q.Ergebnis });
            }
            catch (RelayException e) when (e.Status is 400 or 404 or 409) { Verwerfen(q, e.Code); }
            // Other failures keep the ack queued and let the cycle go on; a revoked device (401) and a
            // throttling relay (429) still end the cycle. Logged once per wish.
            catch (Exception e) when (e is not OperationCanceledException and not RelayException { Status: 401 or 429 })
            {
                // Logged only on the first failed attempt, so a waiting receipt is reported once.
                if (q.Versuche == 0)
                    Log(new { ereignis = "relay-extra-zeit-quittung-wartet", wunsch = q.WunschId, grund = e is RelayException r ? $"HTTP {r.Status}" : e.GetType().Name });
            }
            finally
            {
                // Nach Transportfehlern bleibt die Quittung im Journal, bis MaxQuittungVersuche erreicht ist.
                lock (sync)                                       // auch beim Abbruch muss der Zähler sitzen
                {
                    // Counts the attempt only if the receipt is still queued. Sent or discarded
                    // receipts are skipped. A cancel, 401 or 429 passes through this block too.
                    if (zustand.QuittungenOffen.Contains(q))
                    {
                        // For example, a receipt that fails on every cycle is discarded on its
                        // 20th attempt.
                        q.Versuche++;
                        if (q.Versuche >= MaxQuittungVersuche) Verwerfen(q, MaxQuittungVersuche + " Fehlversuche");
                    }
                }
            }
    }

    /// <summary>
    /// Sends the newest protection report if one is pending and no pause is active.
    /// </summary>
    private async Task SchutzSenden(string t, CancellationToken ct)
    {
        SchutzBericht? bericht;
        lock (sync)
        {
            bericht = schutzOffen;
            // Returns at once when nothing is pending or the pause after an unsupported answer is
            // still running.
            if (bericht == null || (schutzNichtVor is { } nv && uhr() < nv)) return;
            // A report older than 25 minutes is dropped and marked stale.
            if (uhr() - bericht.ErstelltAm > SchutzMaxAlter)
            { schutzOffen = null; schutzStand = "veraltet"; Log(new { ereignis = "relay-schutzstatus-verworfen", grund = "veraltet" }); return; }
            // The copy made by with receives the paired device id. The stored pending report stays
            // unchanged.
            bericht = bericht with { DeviceId = zustand.DeviceId! };
        }
        try
        {
            // Other relay or transport errors propagate and end the cycle, with the report still
            // pending.
            await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/device/schutzstatus", t, SchutzJson.Element(bericht), TimeSpan.FromSeconds(20), ct);
            lock (sync)
            {
                // Clears the pending report only if no newer report arrived while sending; a newer
                // one goes out next cycle.
                if (schutzOffen is { } aktuell && aktuell.ErstelltAm <= bericht.ErstelltAm) schutzOffen = null;
                schutzStand = "gesendet"; schutzNichtVor = null;
            }
            Log(new { ereignis = "relay-schutzstatus-gesendet", fehler = bericht.QuellenFehler?.Count ?? 0 });
        }
        catch (RelayException e) when (e.Status is 404 or 405)
        {   // kennt das Relay den Befehl nicht, wird der Bericht verworfen und erst nach einer Pause neu versucht
            // The report is dropped, and the pause holds further reports back for six hours.
            lock (sync) { schutzOffen = null; schutzStand = "nicht-unterstuetzt"; schutzNichtVor = uhr() + SchutzNichtUnterstuetztPause; }
            Log(new { ereignis = "relay-schutzstatus-nicht-unterstuetzt", grund = "Relay kennt den Schutzstatus nicht (aelterer Relay); naechster Versuch in 6 h" });
        }
        // Abgewiesen: der Bericht wird vergessen, nicht in Dauerschleife wiederholt.
        catch (RelayException e) when (e.Status is 400 or 413)
        { lock (sync) { schutzOffen = null; schutzStand = "abgewiesen:" + e.Code; } Log(new { ereignis = "relay-schutzstatus-abgewiesen", grund = e.Code }); }
    }

    /// <summary>
    /// Fetches extra-time wishes, grants or rejects each one against the current rule, and queues a
    /// receipt per wish.
    /// </summary>
    private async Task WuenscheHolen(string t, CancellationToken ct)
    {
        lock (sync)
        {
            // During the pause after an unsupported answer, no wishes are requested.
            if (wuenscheNichtVor is { } nv && uhr() < nv) return;
            // Without a rule nothing is fetched. The missing rule is logged once until a rule
            // appears.
            if (zustand.Regel == null)                                        // ohne Regel keine Extrazeit
            { if (!ohneRegelGemeldet) { ohneRegelGemeldet = true; Log(new { ereignis = "relay-extra-zeit-ohne-regel" }); } return; }
            ohneRegelGemeldet = false;
        }
        RelayEndpoint.Antwort antwort;
        try { antwort = await RelayEndpoint.Senden(http, HttpMethod.Get, PfadWuensche, t, null, TimeSpan.FromSeconds(20), ct); }
        catch (RelayException e) when (e.Status is 404 or 405)          // älteres Relay – einmal, dann pausieren
        {
            // An unsupported endpoint pauses wish requests for one hour.
            lock (sync) { wuenscheNichtVor = uhr().AddHours(1); }
            Log(new { ereignis = "relay-extra-zeit-nicht-unterstuetzt", status = e.Status });
            return;
        }
        // A body that is not an object with a wuensche array is ignored without a log entry.
        if (antwort.Json is not { ValueKind: JsonValueKind.Object } kommando
            || !kommando.TryGetProperty("wuensche", out var list) || list.ValueKind != JsonValueKind.Array) return;
        var jetzt = uhr();
        lock (sync)
        {
            // The rule is read again under the lock, because the request ran outside it.
            var policy = zustand.Regel;
            if (policy == null) return;
            var heute = policy.LocalDate(jetzt);
            // Grants dated before yesterday, relative to the rule's local date, are dropped. For
            // example, on the 10th, grants for the 8th go.
            zustand.ZeitFreigaben.RemoveAll(g => g.Day < heute.AddDays(-1));
            foreach (var w in list.EnumerateArray().Take(MaxWuenscheJeZyklus))
            {
                // A missing, non-string or invalid wish id skips the entry without a receipt.
                var id = w.ValueKind == JsonValueKind.Object && w.TryGetProperty("wunschId", out var wid)
                    && wid.ValueKind == JsonValueKind.String ? wid.GetString() : null;
                if (!RelayEndpoint.IstId(id, 'w')) continue;                // fremde ID: ignorieren, nicht quittieren
                // A wish seen again gets a receipt only: umgesetzt with the earlier minutes if its
                // grant still exists, otherwise fehlgeschlagen. It is never granted twice.
                if (zustand.ErledigteWunschIds.Contains(id!, StringComparer.Ordinal))
                { var tat = zustand.ZeitFreigaben.FirstOrDefault(g => g.By == id);
                  QuittungEinreihen(id!, tat == null ? "fehlgeschlagen" : "umgesetzt", tat == null ? "bereits gemeldet" : tat.Minutes + " Minuten (bereits gewaehrt)", heute); continue; }  // Nachzüglerkopie nur melden
                // An expired wish is neither granted nor acknowledged nor marked done.
                if (w.TryGetProperty("gueltigBis", out var gb) && gb.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(gb.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var bis) && jetzt >= bis)
                { Log(new { ereignis = "relay-extra-zeit-abgelaufen", wunsch = id }); continue; }  // weder gewähren noch melden
                // Gets minutes and, when none result, the rejection reason.
                var minuten = ExtraMinutenAus(w, policy, jetzt, out var grund);
                // während einer aktiven Sperre gilt die Freigabe höchstens bis Mitternacht
                var sperreAktiv = minuten != null && ScreenTimeEngine.SperreAktiv(policy, jetzt);
                // During an active lock the grant is cut at local midnight. For example, at 23:10
                // a wish for 60 minutes yields 50.
                if (sperreAktiv)
                {
                    var bisMitternacht = MinutenBisMitternacht(policy, jetzt);
                    if (bisMitternacht < 1) { minuten = null; grund = "tag ist vorbei"; }
                    else minuten = Math.Min(minuten!.Value, bisMitternacht);
                }
                // Marked done before the grant, so a rejection is also never processed again.
                Erledigt(id!);                                              // umgesetzt oder abgelehnt: erledigt
                if (minuten != null)
                {
                    // During a lock the grant allows use from now on. Otherwise extra minutes are
                    // added to the day's budget via ScreenTimeGrant.ExtraMinutes.
                    zustand.ZeitFreigaben.Add(sperreAktiv
                        ? ScreenTimeGrant.AllowFor(jetzt, minuten.Value, id)
                        : ScreenTimeGrant.ExtraMinutes(policy, jetzt, minuten.Value, id));
                    Log(new { ereignis = "relay-extra-zeit", wunsch = id, minuten = minuten.Value, tag = heute, art = sperreAktiv ? "sperrzeit" : "budget" });
                    QuittungEinreihen(id!, "umgesetzt", (sperreAktiv ? "sperrzeit:" : "budget:") + minuten.Value, heute);
                }
                else
                {
                    Log(new { ereignis = "relay-extra-zeit-abgelehnt", wunsch = id, grund });
                    QuittungEinreihen(id!, "fehlgeschlagen", grund, heute);
                }
            }
            // Persisted once after all wishes, still under the lock.
            Speichern();
        }
        // Only new receipts are sent here, so ones already tried earlier in this cycle are not
        // retried a second time.
        await QuittungenSenden(t, ct, nurFrische: true);                    // neue Quittungen gleich versenden
    }

    /// <summary>`minuten` gewinnt; ohne minuten die Tagesstufe (bis Tagesende);
    /// sonst oder bei Unsinn nichts.</summary>
    private static int? ExtraMinutenAus(JsonElement w, ScreenTimePolicy policy, DateTimeOffset jetzt, out string grund)
    {
        // A minuten field must be a whole number from 1 to 720. A non-integer number fails
        // TryGetInt32 and falls through to the stufe check.
        if (w.TryGetProperty("minuten", out var feld) && feld.ValueKind == JsonValueKind.Number
            && feld.TryGetInt32(out var eigen))
        { if (eigen is >= 1 and <= 720) { grund = ""; return eigen;
          }
          grund = "minuten ausserhalb 1-720"; return null; }
        // A non-string stufe counts as missing.
        var stufe = w.TryGetProperty("stufe", out var sf) && sf.ValueKind == JsonValueKind.String ? sf.GetString() : null;
        if (stufe == "tag")
        { var bisMitternacht = MinutenBisMitternacht(policy, jetzt);
          if (bisMitternacht < 1) { grund = "tag ist vorbei"; return null; }
          // Stufe "tag" grants the rest of the local day, capped at 720. For example, at 21:30 it
          // gives 150 minutes.
          grund = ""; return Math.Min(bisMitternacht, 720); }
        // Distinguishes a missing stufe from an unknown one in the rejection reason.
        grund = stufe == null ? "weder minuten noch stufe" : "unbekannte stufe";
        return null;
    }

    /// <summary>Volle Minuten bis zur Ortsmitternacht (abgerundet).</summary>
    private static int MinutenBisMitternacht(ScreenTimePolicy policy, DateTimeOffset jetzt)
    {
        // Works on the rule's local wall clock. For example, at 23:59:30 the result is floor(0.5)
        // = 0, which callers treat as the day being over.
        var ort = policy.ToLocal(jetzt);
        return (int)Math.Floor((ort.Date.AddDays(1) - ort.DateTime).TotalMinutes);
    }

    /// <summary>
    /// Appends the id and trims from the front. For example, at 201 entries the oldest one is
    /// removed.
    /// </summary>
    private void Erledigt(string id)
    {
        zustand.ErledigteWunschIds.Add(id);
        if (zustand.ErledigteWunschIds.Count > MaxErledigteWunschIds)
            zustand.ErledigteWunschIds.RemoveRange(0, zustand.ErledigteWunschIds.Count - MaxErledigteWunschIds);
    }

    /// <summary>
    /// Called with the lock held.
    /// </summary>
    private void QuittungEinreihen(string id, string ergebnis, string? detail, DateOnly tag)
    {
        // The detail is cut to 120 characters.
        if (detail is { Length: > 120 }) detail = detail[..120];
        // Duplicates are judged by wish id and result together, so one wish can hold both an
        // umgesetzt and a fehlgeschlagen receipt.
        if (!zustand.QuittungenOffen.Any(q => q.WunschId == id && q.Ergebnis == ergebnis))
            zustand.QuittungenOffen.Add(new WunschQuittung(id, ergebnis, detail, 0, tag));
    }

    /// <summary>
    /// Logs the reason, removes the receipt and persists the state.
    /// </summary>
    private void Verwerfen(WunschQuittung q, string grund)
    {
        Log(new { ereignis = "relay-extra-zeit-quittung-verworfen", wunsch = q.WunschId, grund });
        lock (sync) { zustand.QuittungenOffen.Remove(q); Speichern(); }
    }

    /// <summary>
    /// True only for a 429 carrying the queue-full code. Other 429 responses end the cycle with
    /// backoff.
    /// </summary>
    private static bool RelayVoll(RelayException e) => e is { Status: 429, Code: RelayVollCode };

    /// <summary>
    /// Sends queued time requests oldest first, one at a time, and maps each relay id back to the
    /// local id.
    /// </summary>
    private async Task AnfragenSenden(string t, CancellationToken ct)
    {
        while (true)
        {
            ScreenTimeRequest? r;
            string ort;
            // The time zone comes from the current rule, with a fixed zone id as fallback when no
            // rule is held yet.
            lock (sync) { r = zustand.AnfragenOffen.FirstOrDefault(); ort = zustand.Regel?.TimeZoneId ?? "Europe/Madrid"; }
            if (r == null) return;
            var inhalt = new RelayAnfrageInhalt(r.Id, optionen.KindId, r.App, r.Reason, r.Note, r.CreatedAt, ort);
            var relayId = (string?)null;
            try
            {
                var antwort = await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/device/requests", t,
                    new { type = "more-time", requestId = r.Id, payload = inhalt }, TimeSpan.FromSeconds(20), ct);
                var ok = RelayEndpoint.Lesen<AnfrageAntwort>(antwort);
                // The relay must answer with an id for the letter 'r', otherwise a JsonException
                // ends the cycle and the request stays queued.
                if (!RelayEndpoint.IstId(ok.RequestId, 'r')) throw new JsonException("Anfrage-ID fehlt");
                relayId = ok.RequestId;
                Log(new { ereignis = "relay-anfrage-gesendet", anfrage = r.Id, relay = relayId });
            }
            catch (RelayException e) when (e.Status is 400 or 413)
            { Log(new { ereignis = "relay-anfrage-verworfen", anfrage = r.Id, grund = e.Code }); }   // verworfen, nicht in Dauerschleife
            catch (RelayException e) when (RelayVoll(e))           // bei voller Eltern-Schlange wird gewartet;
            {                                                      // die Meldung bleibt offen
                // Logged once per blocked phase; a later accepted request clears the flag.
                if (!anfragenWarten) Log(new { ereignis = "relay-anfrage-wartet", anfrage = r.Id, grund = e.Code });
                anfragenWarten = true;
                // The request stays queued and the loop stops until the next cycle.
                break;
            }
            // Reached after success or after a 400/413 drop. In both cases the request leaves the
            // queue, but only success records a mapping.
            lock (sync)
            {
                anfragenWarten = false;                           // eine angenommene Meldung räumt den Stau ab
                // The mapping lets Uebermittelt and Entscheidung find the local id for a relay id.
                if (relayId != null) zustand.AnfrageZuordnung[relayId] = r.Id;
                zustand.AnfragenOffen.RemoveAll(a => a.Id == r.Id);
                Speichern();
            }
            relayId = null;
        }
    }

    /// <summary>
    /// Same flow as AnfragenSenden for website requests, with the LocalId as request id and the
    /// whole request as payload.
    /// </summary>
    private async Task WebsitesSenden(string t, CancellationToken ct)
    {
        while (true)
        {
            WebsiteAnfrageInhalt? w;
            lock (sync) { w = zustand.WebOffen.FirstOrDefault(); }
            if (w == null) return;
            var relayId = (string?)null;
            try
            {
                var antwort = await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/device/requests", t,
                    new { type = "website", requestId = w.LocalId, payload = w }, TimeSpan.FromSeconds(20), ct);
                var ok = RelayEndpoint.Lesen<AnfrageAntwort>(antwort);
                if (!RelayEndpoint.IstId(ok.RequestId, 'r')) throw new JsonException("Anfrage-ID fehlt");
                relayId = ok.RequestId;
                Log(new { ereignis = "relay-website-gesendet", anfrage = w.LocalId, relay = relayId });
            }
            catch (RelayException e) when (e.Status is 400 or 413)
            { Log(new { ereignis = "relay-website-verworfen", anfrage = w.LocalId, grund = e.Code }); }
            catch (RelayException e) when (RelayVoll(e))
            {
                if (!websitesWarten) Log(new { ereignis = "relay-website-wartet", anfrage = w.LocalId, grund = e.Code });
                websitesWarten = true;
                break;
            }
            lock (sync)
            {
                websitesWarten = false;
                if (relayId != null)
                {
                    zustand.WebZuordnung[relayId] = w;
                    // A new relay id starts as Pending. An existing entry is kept, so a known
                    // decision is not reset.
                    if (!zustand.WebStand.ContainsKey(relayId))
                        zustand.WebStand[relayId] = new WebsiteRueckmeldung(w.LocalId, w.Domain, RequestStatus.Pending);
                }
                zustand.WebOffen.RemoveAll(x => x.LocalId == w.LocalId);
                Speichern();
            }
            relayId = null;
        }
    }

    /// <summary>
    /// Asks the relay how approved website requests were carried out, limited in number and rate
    /// per request.
    /// </summary>
    private async Task WebsiteUmsetzungLesen(string t, CancellationToken ct)
    {
        // Without an option each request is checked at most every 30 s.
        var alle = optionen.UmsetzungPruefenAlle ?? TimeSpan.FromSeconds(30);
        DateTimeOffset jetzt;
        List<string> ids;
        lock (sync)
        {
            jetzt = uhr();
            // Selects approved requests decided within 30 days, except applied one-day ones. They
            // are checked every 30 s, or every 600 s (20 times as long) once applied. At most 10
            // are taken per cycle.
            ids = zustand.WebStand.Where(kv => kv.Value.Status == RequestStatus.Approved
                && kv.Value.EntschiedenAm is { } e && jetzt - e < TimeSpan.FromDays(30)
                && !(kv.Value.Umsetzung == "applied" && kv.Value.Dauer == "1tag")
                && (!webGeprueft.TryGetValue(kv.Key, out var sp) || jetzt - sp >= (kv.Value.Umsetzung == "applied" ? alle * 20 : alle)))
                .Select(kv => kv.Key).Take(MaxWebsitePruefungenJeZyklus).ToList();
        }
        foreach (var id in ids)
        {
            RelayEndpoint.Antwort antwort;
            // Other errors propagate and end the cycle.
            try { antwort = await RelayEndpoint.Senden(http, HttpMethod.Get,
                        "api/v1/device/requests/" + RelayEndpoint.Id(id, 'r'), t, null, TimeSpan.FromSeconds(20), ct); }
            catch (RelayException e) when (e.Status is 404 or 405)
            { lock (sync) webGeprueft[id] = DateTimeOffset.MaxValue; continue; }
            lock (sync)
            {
                // Stamped before reading the body, so an unusable answer is not fetched again
                // before its interval.
                webGeprueft[id] = uhr();
                if (antwort.Json is { ValueKind: JsonValueKind.Object } ist
                    && zustand.WebStand.TryGetValue(id, out var stand)
                    && ist.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String && ty.GetString() == "website"
                    && ist.TryGetProperty("fulfillment", out var fill) && fill.ValueKind == JsonValueKind.Object)
                {
                    var ergebnis = fill.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                    var detailWert = fill.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
                    DateTimeOffset? antwortZeit = fill.TryGetProperty("at", out var an) && an.ValueKind == JsonValueKind.String
                        && an.TryGetDateTimeOffset(out var antV) ? antV : null;
                    // Only applied or failed with a timestamp newer than the stored one is taken.
                    // Older or repeated reports change nothing.
                    if ((ergebnis is "applied" or "failed") && antwortZeit is { } zeit
                        && !(stand.UmsetzungAm is { } bisher && zeit <= bisher))
                    {
                        // The detail is cut to 300 characters before storing.
                        zustand.WebStand[id] = stand with
                        {
                            Umsetzung = ergebnis,
                            UmsetzungDetail = detailWert is { Length: > 300 } ? detailWert[..300] : detailWert,
                            UmsetzungAm = antwortZeit
                        };
                        Log(new { ereignis = "relay-website-umsetzung", anfrage = stand.AnfrageId, lage = ergebnis });
                        Speichern();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reports rule version, usage and queue sizes, then reads the other-devices figure from the
    /// answer.
    /// </summary>
    private async Task Heartbeat(string t, CancellationToken ct)
    {
        JsonObject json;
        // The extra status callback runs outside the lock.
        object faehigkeiten = WaechterFaehigkeiten.ImHerzschlag(optionen.StatusZusatz?.Invoke());
        DateOnly? nutzungTag;
        lock (sync)
        {
            // The reported day is kept, so the answer can be checked against it.
            nutzungTag = nutzung?.Tag;
            json = JsonSerializer.SerializeToNode(new
            {
                regelVersion = zustand.RegelVersion,
                nutzungTag,
                nutzungSekunden = nutzung?.Sekunden,
                offeneAcks = zustand.AcksOffen.Count,
                offeneAnfragen = zustand.AnfragenOffen.Count,
                waechter = faehigkeiten
            }, ScreenTimeJson.Options)!.AsObject();
        }
        // The kind field is added only when GemeinsameZeit.KindKennung returns a value for the
        // configured id.
        if (GemeinsameZeit.KindKennung(optionen.KindId) is { } kindKennung) json["kind"] = kindKennung;
        var antwort = await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/device/heartbeat", t,
            new { appVersion = "0.1.0", status = json }, TimeSpan.FromSeconds(20), ct);
        // The heartbeat time is set only after the relay answered. Errors propagate, and the next
        // cycle tries again.
        lock (sync) { letzterHeartbeat = uhr(); AndereGeraeteLesen(antwort.Json, nutzungTag); }
    }

    /// <summary>
    /// Long-polls for newer rules and decisions. The relay learns the current rule version and
    /// decision sequence, so only newer items need to come back.
    /// </summary>
    private async Task Poll(string t, CancellationToken ct)
    {
        long regelVersion, entschSeq;
        lock (sync) { regelVersion = zustand.RegelVersion; entschSeq = zustand.EntscheidungSeq; }
        // The wait is limited to 0–30 s.
        var wait = Math.Clamp(optionen.PollWarteSekunden, 0, 30);
        // Ein Arbeitsauftrag muss eine schlafende Warteaktion unterbrechen können (Wecken).
        using var unterbrechen = CancellationTokenSource.CreateLinkedTokenSource(ct);
        RelayEndpoint.Antwort antwort;
        try
        {
            lock (sync)
            {
                // Published under the lock, so that Wecken can cancel exactly this request.
                pollUnterbrechen = unterbrechen;
                // Queued work sets the wait to 0. Lanes blocked by a full relay queue, and
                // receipts already attempted, do not.
                if (zustand.AcksOffen.Count > 0
                    || zustand.QuittungenOffen.Any(q => q.Versuche == 0)
                    || (zustand.AnfragenOffen.Count > 0 && !anfragenWarten)
                    || (zustand.WebOffen.Count > 0 && !websitesWarten))
                    wait = 0;                                         // Arbeit offen → nicht warten
            }
            // The timeout is the wait plus 20 s of margin.
            antwort = await RelayEndpoint.Senden(http, HttpMethod.Get,
                $"api/v1/device/poll?rulesVersion={regelVersion}&decisionSeq={entschSeq}&wait={wait}", t, null,
                TimeSpan.FromSeconds(wait + 20), unterbrechen.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }   // Unterbrechung: sofort neuer Zyklus
        finally { lock (sync) { pollUnterbrechen = null; } }
        // A 204 or a non-object body means nothing new.
        if (antwort.Status == 204 || antwort.Json is not { ValueKind: JsonValueKind.Object } cmd) return;
        lock (sync)
        {
            // Only a strictly newer version with a payload is considered.
            if (cmd.TryGetProperty("rules", out var regel) && regel.ValueKind == JsonValueKind.Object
                && regel.TryGetProperty("version", out var ver) && ver.TryGetInt64(out var version) && version > zustand.RegelVersion
                && regel.TryGetProperty("payload", out var nutzlast))
            {
                // Unpacks the payload; on rejection a reason is returned instead of a rule.
                var entpackt = RelayRegelFormat.Entpacken(nutzlast, version, out var ablehnung, out var hinweis);
                // The version advances even for a rejected rule, so the same version is not
                // requested again.
                zustand.RegelVersion = version;
                if (entpackt != null) { zustand.Regel = entpackt; zustand.RegelHinweis = hinweis; Log(new { ereignis = "relay-regel", version }); }
                else
                {
                    // A rejected version gets one failed ack, sent by the next cycle.
                    if (!zustand.AcksOffen.Any(a => a.Version == version))
                        zustand.AcksOffen.Add(new RelayAckEintrag(version, "failed", ablehnung));
                    Log(new { ereignis = "relay-regel-abgelehnt", version, grund = ablehnung });
                }
            }
            // Each decision is applied while the lock is still held.
            if (cmd.TryGetProperty("decisions", out var dec) && dec.ValueKind == JsonValueKind.Array)
                foreach (var d in dec.EnumerateArray())
                    Entscheidung(d);
            // The response's own sequence is taken only if it is higher than the stored one.
            if (cmd.TryGetProperty("decisionSeq", out var seq) && seq.TryGetInt64(out var neu) && neu > zustand.EntscheidungSeq)
                zustand.EntscheidungSeq = neu;
            // Decisions decided more than two days ago are dropped.
            var altHeute = uhr().AddDays(-2);
            zustand.Entscheidungen.RemoveAll(e => e.EntschiedenAm < altHeute);
            // die Website-Zuordnung verfällt nach 31 Tagen, die Rückmeldung mit ihr
            var altWebseit = uhr().AddDays(-31);
            // Mappings whose request was created over 31 days ago are removed together with their
            // status.
            foreach (var an in zustand.WebZuordnung.Where(kv => kv.Value.CreatedAt < altWebseit).Select(kv => kv.Key).ToList())
            { zustand.WebZuordnung.Remove(an); zustand.WebStand.Remove(an); }
            Speichern();
        }
    }

    /// <summary>
    /// Called from Poll with the lock held. It advances the sequence first, even when the decision
    /// itself is then ignored.
    /// </summary>
    private void Entscheidung(JsonElement d)
    {
        if (d.TryGetProperty("seq", out var s) && s.TryGetInt64(out var seq) && seq > zustand.EntscheidungSeq) zustand.EntscheidungSeq = seq;
        string? remoteNullable =
            d.TryGetProperty("requestId", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        // A website decision needs a request id and the type "website" and is handled separately.
        if (remoteNullable != null && d.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String
            && ty.GetString() == "website")
        { WebsiteEntscheidung(d, remoteNullable); return; }    // andere Spur, gleicher Kanal
        string lokal;
        // Decisions for relay ids without a local mapping are ignored.
        if (remoteNullable == null || !zustand.AnfrageZuordnung.TryGetValue(remoteNullable, out lokal))
        { Log(new { ereignis = "relay-entscheidung-ignoriert", grund = "unbekannte Anfrage" }); return; }
        var ergebnis = d.TryGetProperty("result", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        AnfrageEntscheidung? inhalt = null;
        try { if (d.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object)
                inhalt = JsonSerializer.Deserialize<AnfrageEntscheidung>(p, ScreenTimeJson.Options); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { inhalt = null; }
        // Accepts only a parsed payload for the same local id, with a result of approved or denied
        // that agrees with the payload status.
        bool widerspruch = inhalt == null || inhalt.AnfrageId != lokal
            || ergebnis == "approved" != (inhalt.Status == RequestStatus.Approved)
            || ergebnis is not ("approved" or "denied");
        if (widerspruch) { Log(new { ereignis = "relay-entscheidung-ignoriert", anfrage = lokal, grund = "Inhalt passt nicht" }); return; }
        // Local and child ids are set from this device, not from the relay payload.
        inhalt = inhalt! with { AnfrageId = lokal, KindId = optionen.KindId };
        // Any earlier decision for this request is replaced, leaving exactly one.
        zustand.Entscheidungen.RemoveAll(x => x.AnfrageId == lokal);            // genau einmal je Anfrage
        zustand.Entscheidungen.Add(inhalt);
        Log(new { ereignis = "relay-entscheidung", anfrage = lokal, entscheidung = inhalt.Status.ToString(), freigabe = inhalt.Freigabe?.Kind.ToString(), minuten = inhalt.Freigabe?.Minutes });
    }

    /// <summary>Website-Entscheidung vom Relay: der Bitten-Stand nimmt sie an, sofern sie zur
    /// Anfrage passt und noch offen ist.</summary>
    private void WebsiteEntscheidung(JsonElement d, string relayId)
    {
        // Unknown relay ids are ignored with a log entry.
        if (!zustand.WebZuordnung.TryGetValue(relayId, out var anfrage))
        { Log(new { ereignis = "relay-entscheidung-ignoriert", grund = "unbekannte Website-Anfrage" }); return; }
        var ergebnis = d.TryGetProperty("result", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // Der Inhalt wird genau geprüft; eine Abweichung wird ignoriert.
        var inhalt = WebsiteVertrag.EntscheidungLesen(d.TryGetProperty("payload", out var p) ? p : null, out var ablehnung);
        // An unreadable payload reports the reader's reason. Otherwise WebsiteVertrag.Pruefen
        // compares payload, request and result.
        var widerspruch = inhalt == null ? ablehnung : WebsiteVertrag.Pruefen(anfrage, inhalt, ergebnis);
        if (inhalt == null || widerspruch != null)
        { Log(new { ereignis = "relay-website-ignoriert", lage = anfrage.LocalId, grund = widerspruch }); return; }
        lock (sync)
        {
            // The first non-pending decision stays. Later decisions for the same request are
            // ignored.
            if (zustand.WebStand.TryGetValue(relayId, out var standV) && standV.Status != RequestStatus.Pending) return;
            zustand.WebStand[relayId] = new WebsiteRueckmeldung(anfrage.LocalId, anfrage.Domain, inhalt.Status,
                inhalt.Dauer, inhalt.Bis, inhalt.EntschiedenAm);
        }
        Log(new { ereignis = "relay-website-entscheidung", lage = anfrage.LocalId, entscheidung = inhalt.Status.ToString(), dauer = inhalt.Dauer });
    }

    /// <summary>
    /// Stops the loop before releasing resources, so no cycle uses a disposed client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (cts != null)
        {
            // Cancels the loop's token.
            cts.Cancel();
            // Also cancels a poll in progress, so the loop ends without waiting out the long poll.
            Wecken();                                          // der Ruhemodus bricht sofort ab
            // Cancellation is expected here; other exceptions from the loop reach the caller.
            if (schleife != null) { try { await schleife; } catch (OperationCanceledException) { } }
            cts.Dispose();
        }
        // An injected client is left to its owner.
        if (eigenerClient) http.Dispose();
        // The token is dropped from memory; later requests through GeraeteTokenFuerProgramme then
        // throw.
        token = null;                                          // nur im Speicher geführt
    }

    /// <summary>Lokales Entkoppeln: Gerätetoken und Relay-Zustand werden gelöscht.</summary>
    public static (bool Token, bool Stand) LokalEntkoppeln(
        string datenordner, IGeraeteTokenSpeicher tokens, IReadOnlyCollection<SecurityIdentifier>? zusatz = null)
    {
        // Returns the results of the token store's and the state store's Loeschen calls, in that
        // order.
        var t = tokens.Loeschen();
        var s = new RelayKanalStore(datenordner, zusatz).Loeschen();
        return (t, s);
    }
}
