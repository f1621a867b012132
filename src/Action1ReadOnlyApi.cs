using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Nur lesender Zugang zur Action1-API (REST 3.0): Token, Organisation, Inventar, fehlende Updates
/// und Schwachstellen je Gerät. Jede Anfrage läuft durch die Drossel und ein Zeitlimit; ausser dem
/// Token-Abruf (POST) wird nur GET gesendet. Öffentlich sind nur Lesemethoden.
/// </summary>
public sealed class Action1ReadOnlyApi : IDisposable
{
    private const string Pfad = "/api/3.0";
    /// <summary>
    /// Limits both paging loops to 100 pages of up to 100 items each. Beyond that a JsonException
    /// is thrown rather than a partial list returned.
    /// </summary>
    private const int MaxSeiten = 100;
    /// <summary>
    /// The order is the rank: index 0 is the most severe. Unknown values rank 4, after "low".
    /// </summary>
    private static readonly string[] Schweregrade = ["critical", "important", "moderate", "low"];

    private readonly HttpClient http;
    private readonly Uri basis;
    private readonly string clientId;
    private readonly string clientSecret;
    private readonly TimeProvider uhr;
    private readonly bool gueltigkeitsbeginnErlauben;
    private readonly Action1Drossel? drossel;
    private readonly TimeSpan zeitlimit;
    /// <summary>
    /// Serialises token fetch and refresh, so concurrent callers never send two token POSTs at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim tokenSperre = new(1, 1);
    private string? token;
    private DateTimeOffset tokenBis;
    /// <summary>
    /// Set after the first successful lookup and never read again for the lifetime of this
    /// instance.
    /// </summary>
    private string? organisation;

    /// <param name="basis">Eigene Adresse statt der Regionsadresse (null = Region).</param>
    /// <param name="gueltigkeitsbeginnErlauben">Ein Token, dessen Gültigkeit (JWT nbf) erst nach der
    /// eigenen Uhrzeit beginnt, wird angenommen.</param>
    /// <param name="umleitungErlauben">HTTP-Umleitungen werden befolgt; sonst ist eine 3xx-Antwort ein Fehler.</param>
    public Action1ReadOnlyApi(Action1Region region, Uri? basis, string clientId, string clientSecret,
        HttpMessageHandler? handler = null, TimeProvider? uhr = null, bool gueltigkeitsbeginnErlauben = false,
        Action1Drossel? drossel = null, TimeSpan? zeitlimit = null, bool umleitungErlauben = false)
    {
        // An explicit basis wins over the region. Any region not listed falls back to
        // app.action1.com.
        this.basis = basis ?? new Uri(region switch
        {
            Action1Region.Europe => "https://app.eu.action1.com",
            Action1Region.UnitedKingdom => "https://app.uk.action1.com",
            Action1Region.Australia => "https://app.au.action1.com",
            Action1Region.NorthAmerica2 => "https://app.us2.action1.com",
            _ => "https://app.action1.com",
        });
        this.clientId = clientId;
        this.clientSecret = clientSecret;
        this.uhr = uhr ?? TimeProvider.System;
        this.gueltigkeitsbeginnErlauben = gueltigkeitsbeginnErlauben;
        this.drossel = drossel;
        this.zeitlimit = zeitlimit ?? TimeSpan.FromSeconds(20);
        // With a supplied handler, its own redirect behaviour applies and the handler is not
        // disposed here. umleitungErlauben only affects the built-in handler.
        http = handler is null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = umleitungErlauben }, disposeHandler: true)
            : new HttpClient(handler, disposeHandler: false);
        // The client-wide timeout is off. Each request is limited by the linked token in Senden,
        // which also covers reading the body.
        http.Timeout = Timeout.InfiniteTimeSpan;
    }

    /// <summary>Der Zugang des Cockpit: Region Europa, Prozessdrossel, Systemuhr.</summary>
    public static Action1ReadOnlyApi FuerCockpit(string clientId, string clientSecret)
        => new(Action1Region.Europe, null, clientId, clientSecret, drossel: Action1Drossel.Prozess);

    public void Dispose()
    {
        http.Dispose();
        tokenSperre.Dispose();
    }

    public async Task<IReadOnlyList<Action1Endpoint>> Endpoints(CancellationToken ct = default)
        => (await Geraete(ct)).Select(e => new Action1Endpoint(Text(e["id"])!, Text(e["name"])!, Text(e["platform"])!,
            Text(e["online_status"])!, Text(e["last_seen"])!, Text(e["OS"]), Text(e["reboot_required"]),
            Text(e["agent_version"]), Text(e["last_boot_time"]))).ToList();

    /// <summary>Alle verwalteten Geräte mit fields=*; MAC, Adressen, Netzwerkkarten und Benutzer werden nicht übernommen.</summary>
    public async Task<IReadOnlyList<Action1Inventar>> Inventar(CancellationToken ct = default)
        => (await Geraete(ct)).Select(e => new Action1Inventar(
            Text(e["id"])!, Text(e["name"])!, Text(e["serial"])!, Text(e["OS"])!, Text(e["status"])!,
            Text(e["online_status"])!, Text(e["last_seen"])!, Text(e["last_boot_time"])!, Text(e["reboot_required"])!,
            Text(e["agent_version"])!, Text(e["manufacturer"])!, Text(e["CPU_name"])!, Text(e["CPU_size"])!,
            Text(e["RAM"])!, Text(e["disk"])!, Text(e["video"])!, Text(e["architecture"])!, Text(e["platform"])!,
            Zaehler(e["missing_updates"])!, Zaehler(e["vulnerabilities"])!,
            Text(e["update_status"])!, Text(e["vulnerability_status"])!)).ToList();

    /// <summary>Fehlende Updates EINES Geräts; Schweregrad = höchster lesbarer versions[].security_severity.</summary>
    public async Task<Action1MissingUpdates> MissingUpdates(string? endpointId, CancellationToken ct = default)
    {
        // Rejects null or empty before the organisation or any other request is read.
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        var org = await Organisation(ct);
        var items = await Ergebnisseiten($"{Pfad}/endpoints/managed/{Uri.EscapeDataString(org)}/{Uri.EscapeDataString(endpointId)}/missing-updates", "", ct);
        var liste = items.Select(i =>
        {
            var versionen = (i["versions"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            // Die erste Version mit dem höchsten bekannten Schweregrad; ohne bekannten die erste.
            var v = versionen.OrderBy(x => Rang(Text(x["security_severity"]))).FirstOrDefault();
            return new Action1MissingUpdate(Text(i["id"])!, Text(i["name"])!, Text(i["kb_number"])!, Text(i["vendor"])!,
                Text(i["type"])!, Text(v?["security_severity"]), Text(v?["release_date"]), Text(v?["approval_status"]),
                Text(v?["security_CVE"]), Text(v?["update_sla_deadline"]));
        }).ToList();
        return new Action1MissingUpdates(org, endpointId, liste);
    }

    /// <summary>Schwachstellen EINES Geräts über endpoint_id, vollständig über from/total_items geblättert.</summary>
    public async Task<IReadOnlyList<Action1Schwachstelle>> Schwachstellen(string endpointId, CancellationToken ct = default)
    {
        var org = await Organisation(ct);
        var alle = new List<Action1Schwachstelle>();
        for (var seite = 0; seite < MaxSeiten; seite++)
        {
            var von = alle.Count;
            // from is the number of items collected so far. Example: after two full pages the
            // third request asks for from=200.
            var o = await Lesen(HttpMethod.Get, $"{Pfad}/vulnerabilities/{Uri.EscapeDataString(org)}?endpoint_id={Uri.EscapeDataString(endpointId)}&from={von}&limit=100", null, ct);
            // Eine Seite mit anderem Anfang als verlangt ist ungültig; nie eine Teilliste.
            if (Zahl(o["from"]) != von) throw new JsonException("Action1: Seite beginnt nicht bei " + von + ".");
            var gesamt = Zahl(o["total_items"]) ?? throw new JsonException("Action1: total_items fehlt.");
            var items = o["items"] as JsonArray ?? throw new JsonException("Action1: items fehlt.");
            foreach (var v in items.OfType<JsonObject>())
                alle.Add(new Action1Schwachstelle(Text(v["cve_id"])!, Text(v["cvss_score"])!, Text(v["cisa_kev"]),
                    Text(v["published_date"])!, Text(v["remediation_status"])!, Text(v["remediation_deadline"])!,
                    (v["software"] as JsonArray)?.OfType<JsonObject>().Select(s => Text(s["product_name"])).OfType<string>().ToList() ?? []));
            // Stops as soon as total_items is reached; total_items 0 returns an empty list after
            // one request.
            if (alle.Count >= gesamt) return alle;
            // An empty page would request the same from again forever, so it is an error instead.
            if (items.Count == 0) throw new JsonException("Action1: Seite leer vor total_items.");
        }
        throw new JsonException("Action1: zu viele Seiten.");
    }

    private async Task<List<JsonObject>> Geraete(CancellationToken ct)
    {
        var org = await Organisation(ct);
        return await Ergebnisseiten($"{Pfad}/endpoints/managed/{Uri.EscapeDataString(org)}", "&fields=*", ct);
    }

    /// <summary>
    /// Liest eine ResultPage-Folge. next_page wird nur mit from/limit/fields angenommen und die
    /// Abfrage daraus neu aufgebaut; jeder andere Parameter macht die ganze Antwort ungültig.
    /// </summary>
    private async Task<List<JsonObject>> Ergebnisseiten(string pfad, string zusatz, CancellationToken ct)
    {
        var alle = new List<JsonObject>();
        var von = 0;
        for (var seite = 0; seite < MaxSeiten; seite++)
        {
            var o = await Lesen(HttpMethod.Get, $"{pfad}?limit=100&from={von}{zusatz}", null, ct);
            var items = o["items"] as JsonArray ?? throw new JsonException("Action1: items fehlt.");
            alle.AddRange(items.OfType<JsonObject>());
            var weiter = Text(o["next_page"]);
            if (string.IsNullOrEmpty(weiter)) return alle;
            // Only the query of next_page is used. The request is still built from basis and the
            // original path.
            if (!Uri.TryCreate(weiter, UriKind.Absolute, out var naechste) || naechste.AbsolutePath != pfad)
                throw new JsonException("Action1: next_page zeigt woandershin.");
            var teile = System.Web.HttpUtility.ParseQueryString(naechste.Query);
            // Only from, limit and fields may appear, and from must be plain digits and grow
            // strictly, so paging cannot loop. Example: from=100 after from=0 is accepted. The
            // limit and fields values are ignored because the query is rebuilt.
            if (teile.AllKeys.Any(k => k is not ("from" or "limit" or "fields"))
                || !int.TryParse(teile["from"], NumberStyles.None, CultureInfo.InvariantCulture, out var neu) || neu <= von)
                throw new JsonException("Action1: next_page mit unzulässigen Parametern.");
            von = neu;
        }
        throw new JsonException("Action1: zu viele Seiten.");
    }

    private async Task<string> Organisation(CancellationToken ct)
    {
        if (organisation is not null) return organisation;
        var o = await Lesen(HttpMethod.Get, Pfad + "/organizations", null, ct);
        var items = (o["items"] as JsonArray ?? throw new JsonException("Action1: items fehlt.")).OfType<JsonObject>().ToList();
        // Exactly one organisation with a non-empty id. Zero or several throw before any device
        // path is requested.
        if (items.Count != 1 || Text(items[0]["id"]) is not { Length: > 0 } id)
            throw new InvalidOperationException("Action1: Organisation nicht eindeutig (" + items.Count + ").");
        return organisation = id;
    }

    private async Task<string> Token(CancellationToken ct)
    {
        await tokenSperre.WaitAsync(ct);
        try
        {
            // A cached token is reused until tokenBis. After that a new POST is sent.
            if (token is not null && uhr.GetUtcNow() < tokenBis) return token;
            // Sent through Senden directly, without a bearer, so fetching the token never needs a
            // token.
            var o = await Senden(HttpMethod.Post, Pfad + "/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId, ["client_secret"] = clientSecret,
            }), null, ct);
            var neu = Text(o["access_token"]);
            if (string.IsNullOrEmpty(neu)) throw new JsonException("Action1: access_token fehlt.");
            var jetzt = uhr.GetUtcNow();
            // Only a readable nbf later than now is rejected. A missing nbf or a non-JWT token is
            // accepted. The exception carries no status code.
            if (!gueltigkeitsbeginnErlauben && GueltigAb(neu) is { } ab && ab > jetzt)
                throw new HttpRequestException("Action1: Token erst gültig ab " + ab.ToString("O", CultureInfo.InvariantCulture) + ".");
            // Eine Minute Vorlauf, damit kein Token kurz vor dem Ablauf noch gesendet wird.
            var sekunden = Zahl(o["expires_in"]) ?? 300;
            tokenBis = jetzt + TimeSpan.FromSeconds(Math.Max(0, sekunden - 60));
            return token = neu;
        }
        finally { tokenSperre.Release(); }
    }

    /// <summary>nbf eines JWT; null, wenn das Token kein lesbares JWT ist.</summary>
    private static DateTimeOffset? GueltigAb(string jwt)
    {
        var teile = jwt.Split('.');
        if (teile.Length != 3) return null;
        try
        {
            var b64 = teile[1].Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of 4. Example: length 10 gets two "=".
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return JsonNode.Parse(Convert.FromBase64String(b64))?["nbf"] is { } nbf && Zahl(nbf) is { } s
                ? DateTimeOffset.FromUnixTimeSeconds(s) : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }

    private async Task<JsonObject> Lesen(HttpMethod methode, string pfadUndAbfrage, HttpContent? inhalt, CancellationToken ct)
        => await Senden(methode, pfadUndAbfrage, inhalt, await Token(ct), ct);

    private async Task<JsonObject> Senden(HttpMethod methode, string pfadUndAbfrage, HttpContent? inhalt, string? bearer, CancellationToken ct)
    {
        // The throttle is called before every request, the token POST included.
        drossel?.Anfrage();
        using var grenze = CancellationTokenSource.CreateLinkedTokenSource(ct);
        grenze.CancelAfter(zeitlimit);
        using var anfrage = new HttpRequestMessage(methode, new Uri(basis, pfadUndAbfrage)) { Content = inhalt };
        anfrage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (bearer is not null) anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var antwort = await http.SendAsync(anfrage, grenze.Token);
        // The body is read before the status check, because a 429 carries its wait time in it.
        var text = await antwort.Content.ReadAsStringAsync(grenze.Token);
        if (antwort.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Die Wartezeit des Anbieters gilt; es wird nicht automatisch wiederholt.
            TimeSpan? warten = null;
            // Order of sources: body details.retry_after, then the Retry-After delta, then 60 s.
            // An unparseable body only skips the first source.
            try { if (Zahl(JsonNode.Parse(text)?["details"]?["retry_after"]) is { } s) warten = TimeSpan.FromSeconds(s); }
            catch (JsonException) { }
            warten ??= antwort.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
            drossel?.Gebremst(warten.Value);
            // Nothing is retried here. The throttle is told the wait time and the caller gets the
            // exception.
            throw new Action1RateLimitException(false, warten.Value);
        }
        if (!antwort.IsSuccessStatusCode)
            throw new HttpRequestException("Action1: HTTP " + (int)antwort.StatusCode, null, antwort.StatusCode);
        return JsonNode.Parse(text) as JsonObject ?? throw new JsonException("Action1: Antwort ist kein Objekt.");
    }

    private static int Rang(string? schweregrad)
    {
        // Case does not matter; null and unknown values rank after "low".
        var i = Array.IndexOf(Schweregrade, (schweregrad ?? "").ToLowerInvariant());
        return i < 0 ? Schweregrade.Length : i;
    }

    /// <summary>Text oder Zahl als Text, wie geliefert; fehlend oder null bleibt null.</summary>
    private static string? Text(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => n.ToJsonString(),
    };

    /// <summary>
    /// Accepts a JSON integer or an integer string; "12" gives 12. Fractions and other text give
    /// null.
    /// </summary>
    private static long? Zahl(JsonNode? n)
        => n is JsonValue v && (v.TryGetValue<long>(out var l)
               || (v.TryGetValue<string>(out var s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)))
            ? l : null;

    private static Action1Zaehler? Zaehler(JsonNode? n)
        => n is JsonObject o ? new Action1Zaehler(Zahl(o["critical"]) ?? 0, Zahl(o["other"]) ?? 0) : null;
}
