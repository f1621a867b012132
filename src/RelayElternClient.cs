using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Der Client für das Eltern-Relay (Eltern-API v1): Sitzung, Geräte, Regeln,
/// Anfragen und Änderungen.
/// </summary>
public sealed class RelayElternClient : IDisposable
{
    /// <summary>Für Abfragen, die das Relay nicht warten lassen.</summary>
    private static readonly TimeSpan Kurz = TimeSpan.FromSeconds(20);

    private readonly HttpClient http;
    private readonly bool eigenerClient;
    private string? token;

    public RelayElternClient(Uri basis, HttpClient? http = null)
    {
        Basis = basis;
        this.http = http ?? RelayEndpoint.NeuerClient(basis);
        // The client disposes only the HttpClient it created itself. One passed in stays owned by
        // the caller.
        this.eigenerClient = http is null;
    }

    /// <summary>Die Grundadresse des Relays, unverändert so, wie sie gewählt wurde.</summary>
    public Uri Basis { get; }

    /// <summary>Ist eine Sitzung vorhanden?</summary>
    public bool Angemeldet => token is not null;

    /// <summary>Wann die Sitzung abläuft (vom Server gemeldet).</summary>
    public DateTimeOffset? SitzungBis { get; private set; }

    /// <summary>
    /// Every authenticated call reads the token through here, so without a session it fails with
    /// 401 "not_logged_in" before any request is sent.
    /// </summary>
    private string SitzungsToken => token ?? throw new RelayException(401, "not_logged_in");

    // ------------------------------ Sitzung ------------------------------

    /// <summary>
    /// Übernimmt die empfangene Sitzung. Das Token verlässt diese Klasse nicht
    /// und wird in keiner Fehlermeldung genannt.
    /// </summary>
    public async Task Anmelden(
        string familyId, string passwort, string label, CancellationToken ct = default)
    {
        // The family id is checked locally before the password goes over the network.
        RelayEndpoint.Id(familyId, 'f');
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Post,
            "api/v1/parent/login", null, new { familyId, password = passwort, label },
            Kurz, ct);
        var antwort = RelayEndpoint.Lesen<LoginAntwort>(ergebnis);
        // Das Format prüfen, bevor etwas übernommen wird: eine fremde Antwort darf
        // die bisherige Sitzung nicht überschreiben.
        if (antwort.Token is not { Length: > 4 and <= 200 } neu || !neu.StartsWith("vpt_", StringComparison.Ordinal))
            throw new JsonException("Sitzung fehlt");
        // This runs only after the format check, so a rejected answer keeps the earlier token and
        // expiry.
        token = antwort.Token;
        SitzungBis = antwort.ExpiresAt;
    }

    /// <summary>Teilt die Sitzung dem Relay mit und lässt sie dort sterben.</summary>
    public async Task Abmelden(CancellationToken ct = default)
    {
        // With no session there is nothing to end on the relay, so no request is made.
        if (token is null) return;
        try
        {
            await RelayEndpoint.Senden(http, HttpMethod.Post,
                "api/v1/parent/logout", SitzungsToken, null, Kurz, ct);
        }
        finally { token = null; SitzungBis = null; }
    }

    /// <summary>Verwirft die Sitzung lokal, ohne das Relay zu fragen (Netz weg, Abmelden).</summary>
    public void Vergessen()
    {
        token = null;
        SitzungBis = null;
        // Forgetting also leaves service-access mode, so a later login starts as a plain session.
        Dienstzugang = false;
    }

    /// <summary>
    /// Ob ein Dienstzugang verwendet wird. Er ist keine Sitzung und hat keine Ablaufzeit.
    /// </summary>
    public bool Dienstzugang { get; private set; }

    public void DienstzugangVerwenden(string dienstToken)
    {
        if (!RelayDienstzugang.IstFormat(dienstToken))
            throw new ArgumentException("Dienstzugang hat nicht das Format vct_…");
        // A service token takes the place of any session. It has no expiry, so SitzungBis is
        // cleared.
        token = dienstToken;
        SitzungBis = null;
        Dienstzugang = true;
    }

    // ------------------------------ Informieren ------------------------------

    /// <summary>
    /// Ist die Sitzung noch gültig, und wem gehört sie?
    /// </summary>
    public async Task<RelayIdentitaet> Identitaet(CancellationToken ct = default)
    {
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Get,
            "api/v1/parent/session", SitzungsToken, null, Kurz, ct);
        return RelayEndpoint.Lesen<RelayIdentitaet>(ergebnis);
    }

    /// <summary>Erzeugt einen einmaligen Kopplungscode für ein Gerät.</summary>
    public async Task<RelayKopplungscode> KopplungscodeErzeugen(string? geraetename, CancellationToken ct = default)
    {
        // A blank name is sent as null. Otherwise surrounding whitespace is removed before the
        // length check.
        var name = string.IsNullOrWhiteSpace(geraetename) ? null : geraetename.Trim();
        // The limit applies to the trimmed name, so 64 characters plus padding still passes.
        if (name is { Length: > 64 } || name?.Any(char.IsControl) == true)
            throw new ArgumentException("Gerätename: höchstens 64 Zeichen, keine Steuerzeichen.");
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Post,
            "api/v1/parent/pairing-codes", SitzungsToken, new { deviceName = name }, Kurz, ct);
        var antwort = RelayEndpoint.Lesen<RelayKopplungscode>(ergebnis);
        // A pairing code counts only if it is exactly 9 characters long. Any other answer is
        // treated as malformed.
        if (antwort.Code is not { Length: 9 }) throw new JsonException("Code fehlt");
        return antwort;
    }

    public async Task<IReadOnlyList<RelayGeraet>> Geraete(CancellationToken ct = default)
    {
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Get,
            "api/v1/parent/devices", SitzungsToken, null, Kurz, ct);
        // A missing device list is returned as an empty list, so callers never receive null.
        return RelayEndpoint.Lesen<GeraeteAntwort>(ergebnis).Devices ?? new List<RelayGeraet>();
    }

    /// <summary>Widerruft ein Gerät.</summary>
    public Task Widerrufen(string deviceId, CancellationToken ct = default)
        => RelayEndpoint.Senden(http, HttpMethod.Delete,
            "api/v1/parent/devices/" + RelayEndpoint.Id(deviceId, 'd'), SitzungsToken, null, Kurz, ct);

    /// <summary>
    /// Der Regel-Versionsstand eines Geräts.
    /// </summary>
    public async Task<RelayRegelStand> RegelStand(string deviceId, CancellationToken ct = default)
    {
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Get,
            "api/v1/parent/devices/" + RelayEndpoint.Id(deviceId, 'd') + "/rules",
            SitzungsToken, null, Kurz, ct);
        return RelayEndpoint.Lesen<RelayRegelStand>(ergebnis);
    }

    /// <summary>
    /// Setzt eine Regel um: den Versionsstand holen, die nächste Nummer bestimmen,
    /// die Regel darauf stellen, prüfen und senden.
    /// </summary>
    public async Task<long> RegelnSenden(string deviceId, ScreenTimePolicy policy, CancellationToken ct = default)
    {
        // The next number comes from whichever is higher, the published version or the one the
        // device acknowledged. For example, version 7 with applied_version 9 gives 10, and version
        // 7 with no Ack gives 8.
        var stand = await RegelStand(deviceId, ct);
        // Der nächste freie Schritt ist das Maximum aus version und applied_version.
        var version = Math.Max(stand.Version, stand.Ack?.Version ?? 0L) + 1;
        // Die Regel trägt ihre Version als int.
        if (version > int.MaxValue) throw new InvalidOperationException("Regelversion erschöpft");

        // Eine eigene KOPIE prüfen und neu nummerieren — nicht die übergebene Regel.
        // Die gehört dem Aufrufer.
        var zumSenden = JsonSerializer.Deserialize<ScreenTimePolicy>(
            JsonSerializer.Serialize(policy, ScreenTimeJson.Options), ScreenTimeJson.Options)!;
        // The cast cannot overflow: the check above keeps version at or below int.MaxValue.
        zumSenden.Version = (int)version;
        // Validation runs on the renumbered copy, so the version being checked is the one that
        // will be sent.
        if (!zumSenden.Validate(out var grund))
            throw new ArgumentException("Regel ungültig: " + grund);
        // The copy is wrapped only after it passes validation, so an invalid rule never reaches
        // the relay.
        return await RegelnSendenRoh(deviceId, version, RelayRegelFormat.Verpacken(zumSenden), ct);
    }

    /// <summary>
    /// Sendet ein schon verpacktes Regel-Dokument mit vorgegebener Versionsnummer.
    /// </summary>
    public async Task<long> RegelnSendenRoh(string deviceId, long version, object payload, CancellationToken ct = default)
    {
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Put,
            "api/v1/parent/devices/" + RelayEndpoint.Id(deviceId, 'd') + "/rules",
            SitzungsToken, new { version, payload }, Kurz, ct);
        // The method returns the version number the relay confirms, not the one that was sent.
        return RelayEndpoint.Lesen<VersionAntwort>(ergebnis).Version;
    }

    /// <summary>
    /// Anfragen des Kindes. <c>state</c> ist <c>pending</c>, <c>approved</c>,
    /// <c>denied</c>, <c>cancelled</c> oder <c>all</c>.
    /// </summary>
    public async Task<IReadOnlyList<RelayAnfrage>> Anfragen(string state, CancellationToken ct = default)
    {
        // The state goes into the query string unescaped, so only these five fixed values are
        // allowed through.
        if (state is not ("pending" or "approved" or "denied" or "cancelled" or "all"))
            throw new ArgumentException("Status ungültig", nameof(state));
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Get,
            "api/v1/parent/requests?state=" + state, SitzungsToken, null, Kurz, ct);
        // A missing request list is also returned as empty.
        return RelayEndpoint.Lesen<AnfragenAntwort>(ergebnis).Requests ?? new List<RelayAnfrage>();
    }

    /// <summary>Entscheidet eine Anfrage.</summary>
    public Task<RelayAnfrage> Entscheiden(
        RelayAnfrage anfrage, string option, DateTimeOffset jetzt, CancellationToken ct = default)
        => Entscheiden(anfrage, option, jetzt, false, ct);

    /// <param name="zielKann30">
    /// Wird an <see cref="RelayEntscheidung.Bauen"/> weitergereicht.
    /// </param>
    public async Task<RelayAnfrage> Entscheiden(
        RelayAnfrage anfrage, string option, DateTimeOffset jetzt, bool zielKann30,
        CancellationToken ct)
    {
        // A request whose content cannot be read is rejected before a decision is built or sent.
        var inhalt = anfrage.Inhalt() ?? throw new ArgumentException("Anfrage hat keinen gültigen Inhalt.");
        // The decision is built locally from the request content, the chosen option and the given
        // time.
        var entscheidung = RelayEntscheidung.Bauen(inhalt, option, jetzt, zielKann30);
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Post,
            "api/v1/parent/requests/" + RelayEndpoint.Id(anfrage.RequestId, 'r') + "/decision",
            SitzungsToken, new
            {
                result = entscheidung.Status == RequestStatus.Approved ? "approved" : "denied",
                payload = entscheidung,
            }, Kurz, ct);
        return RelayEndpoint.Lesen<RelayAnfrage>(ergebnis);
    }

    /// <summary>
    /// Meldet die Umsetzung einer freigegebenen Anfrage zurück
    /// (<c>applied</c> oder <c>failed</c>, mit höchstens 500 Zeichen Detail).
    /// </summary>
    public async Task<RelayAnfrage> Umsetzung(string requestId, string result, string? detail = null, CancellationToken ct = default)
    {
        // Only the two values the relay accepts pass. Anything else throws before a request is
        // made.
        if (result is not ("applied" or "failed")) throw new ArgumentException("Ergebnis nur applied oder failed", nameof(result));
        // Empty or whitespace-only detail is sent as null.
        detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        // Detail longer than 500 characters is cut to its first 500. For example, 800 characters
        // become 500.
        if (detail is { Length: > 500 }) detail = detail[..500];
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Post,
            "api/v1/parent/requests/" + RelayEndpoint.Id(requestId, 'r') + "/fulfillment",
            SitzungsToken, new { result, detail }, Kurz, ct);
        return RelayEndpoint.Lesen<RelayAnfrage>(ergebnis);
    }

    /// <summary>Sendet eine Entscheidung mit selbst gebauter Nutzlast.</summary>
    internal async Task<RelayAnfrage> EntscheidenRoh(
        string requestId, string result, object payload, CancellationToken ct)
    {
        // Unlike Entscheiden, this sends the result and payload exactly as given, with no local
        // building or checking.
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Post,
            "api/v1/parent/requests/" + RelayEndpoint.Id(requestId, 'r') + "/decision",
            SitzungsToken, new { result, payload }, Kurz, ct);
        return RelayEndpoint.Lesen<RelayAnfrage>(ergebnis);
    }

    // ------------------------------ Aktualität ------------------------------

    /// <summary>
    /// Wartet auf eine Änderung nach <paramref name="nach"/>. Die Antwort sagt
    /// nicht, <em>was</em> sich geändert hat.
    /// </summary>
    /// <returns>Die neue Zahl, oder <c>null</c>, wenn die Wartezeit leer ablief.</returns>
    public async Task<long?> Aenderungen(long nach, int warteSekunden, CancellationToken ct = default)
    {
        // The wait is held between 0 and 30 seconds. For example, 45 becomes 30 and -5 becomes 0.
        warteSekunden = Math.Clamp(warteSekunden, 0, 30);
        // The HTTP timeout is the server's wait plus 20 seconds, so the request does not give up
        // before the relay answers. A wait of 30 gives 50 seconds.
        var ergebnis = await RelayEndpoint.Senden(http, HttpMethod.Get,
            $"api/v1/parent/changes?after={nach}&wait={warteSekunden}",
            SitzungsToken, null, TimeSpan.FromSeconds(warteSekunden + 20), ct);
        // A 204 or an empty body means the wait ended with no change, so the method returns null
        // instead of reading a Seq.
        return ergebnis.Status == 204 || ergebnis.Json is null ? null : RelayEndpoint.Lesen<SeqAntwort>(ergebnis).Seq;
    }

    public void Dispose()
    {
        // The token is dropped on dispose, so Angemeldet is false afterwards.
        token = null;
        if (eigenerClient) http.Dispose();
    }

    // ------------------------------ Hüllen ------------------------------

    private sealed record LoginAntwort(string? Token, DateTimeOffset? ExpiresAt);
    private sealed record GeraeteAntwort(List<RelayGeraet>? Devices);
    private sealed record AnfragenAntwort(List<RelayAnfrage>? Requests);
    private sealed record VersionAntwort(long Version);
    private sealed record SeqAntwort(long Seq);
}
