using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>Zugang zum Open Relay: Prüfung der Adresse und der IDs, HTTP-Client
/// und der gemeinsame Weg zum Senden und Lesen von Anfragen.</summary>
public static partial class RelayEndpoint
{
    /// <summary>Adresse des Live-Relays.</summary>
    public const string Live = "https://relay.example/";
    /// <summary>Ziel-Bezeichner der Eltern-Geräte.</summary>
    public const string ElternZiel = "VELVERIO.Relay.Eltern";
    /// <summary>Versionsangabe des Cockpits gegenüber dem Relay.</summary>
    public const string AgentVersion = "0.1.0";
    private const long MaxAntwortBytes = 1_048_576;

    /// <summary>Prüfung der Adresse: absolut, nur https (http ausschließlich
    /// loopback und nur mit ausdrücklicher Erlaubnis — für den lokalen Test),
    /// ohne Anmeldedaten, Parameter, Fragment und ohne Pfad außer «/».</summary>
    public static Uri Pruefen(string url, bool loopbackTestErlaubt = false)
    {
        Uri u;
        // Uri.TryCreate accepts any absolute scheme, so the scheme is checked separately below;
        // any path other than «/» is rejected so that relative request paths always resolve
        // against the host root.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)
            || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0
            || u.AbsolutePath != "/")
            throw new ArgumentException("Relay-Adresse ungültig: nur https://host[:port]/ ohne Pfad, Anmeldedaten oder Parameter.");
        if (u.Scheme == Uri.UriSchemeHttps) return u;
        System.Net.IPAddress ip;
        // Brackets are trimmed because Uri.Host keeps them around IPv6 literals, which
        // IPAddress.TryParse would otherwise reject. Host names such as localhost never pass, only
        // literal loopback addresses.
        if (u.Scheme == Uri.UriSchemeHttp && loopbackTestErlaubt
            && System.Net.IPAddress.TryParse(u.Host.Trim('[', ']'), out ip) && System.Net.IPAddress.IsLoopback(ip))
            return u;
        throw new ArgumentException(u.Scheme == Uri.UriSchemeHttp
            ? "Relay nur über HTTPS (http nur für einen ausdrücklich erlaubten lokalen Test-Relay)."
            : "Relay-Adresse ungültig: nur https.");
    }

    /// <summary>Gemeinsamer Handler: keine Weiterleitung, keine Cookies,
    /// Systemproxy genutzt.</summary>
    internal static SocketsHttpHandler NeuerHandler() => new()
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = true,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        // Deckt bereits das TCP- und TLS-Herstellen je Versuch ab.
        ConnectTimeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Timeout is infinite because Senden applies its own limit per call; the buffer cap makes
    /// larger bodies fail instead of filling memory.
    /// </summary>
    public static HttpClient NeuerClient(Uri basis) => new(NeuerHandler())
    {
        BaseAddress = basis,
        // Pro Aufruf löst ein Zeitlimit plus verknüpftes Token aus.
        Timeout = Timeout.InfiniteTimeSpan,
        MaxResponseContentBufferSize = MaxAntwortBytes,
    };

    /// <summary>
    /// Example of an accepted ID: one lowercase letter, an underscore and 24 hex digits, 26
    /// characters in all.
    /// </summary>
    [GeneratedRegex("\\A[a-z]_[0-9a-f]{24}\\z")] private static partial Regex IdMuster();
    [GeneratedRegex("\\A[a-z_]{1,40}\\z")]       private static partial Regex CodeMuster();

    /// <summary>ID-Prüfung für alle vom Dienst übernommenen IDs, die im
    /// Cockpit zusammengesetzt werden; schließt Pfadzeichen ebenso aus
    /// wie führende Striche und Steuerzeichen.</summary>
    public static string Id(string id, char praefix)
    {
        // The length and first-character checks cost nothing and run before the regex; the prefix
        // ties each ID to its kind.
        if (id is not { Length: 26 } || id[0] != praefix || !IdMuster().IsMatch(id))
            throw new ArgumentException("Relay-ID ungültig.");
        return id;
    }

    public static bool IstId(string? id, char praefix)
        => id is { Length: 26 } && id[0] == praefix && IdMuster().IsMatch(id);

    internal static async Task<Antwort> Senden(
        HttpClient http, HttpMethod methode, string pfad,
        string? token, object? body, TimeSpan zeitlimit, CancellationToken ct)
    {
        // The linked source separates the per-call time limit from the caller's cancellation, so
        // only the former becomes a TimeoutException.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(zeitlimit);
        using var req = new HttpRequestMessage(methode, pfad);
        if (token is not null) req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null) req.Content = new StringContent(
            JsonSerializer.Serialize(body, ScreenTimeJson.Options),
            System.Text.Encoding.UTF8, "application/json");

        HttpResponseMessage res;
        // ResponseContentRead loads the whole body under the same token, so a slow body also
        // counts toward the limit.
        try { res = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("Relay antwortet nicht rechtzeitig."); }
        using (res)
        {
            string text;
            try { text = await res.Content.ReadAsStringAsync(cts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new TimeoutException("Relay antwortet nicht rechtzeitig."); }
            int status = (int)res.StatusCode;
            JsonElement? json = null;
            // A body is parsed only when it is declared as JSON. Broken JSON is tolerated for
            // errors but thrown on success.
            if (text.Length > 0
                && (res.Content.Headers.ContentType?.MediaType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase))
                try { json = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) when (status >= 300) { /* Fehlertext */ }
            if (status is >= 200 and < 300) return new Antwort(status, json);

            // The error code is taken from the body only when it matches CodeMuster; otherwise it
            // falls back to, for example, "http_503".
            string code = json is { ValueKind: JsonValueKind.Object }
                && json.Value.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                && CodeMuster().IsMatch(e.GetString()!)
                    ? e.GetString()!
                    : "http_" + status;
            // Only the delta form of Retry-After is used; a date form yields null. For example,
            // 1.2 s rounds up to 2.
            int? retry = res.Headers.RetryAfter?.Delta is { } d ? (int)Math.Ceiling(d.TotalSeconds) : null;
            throw new RelayException(status, code, retry);
        }
    }

    /// <summary>
    /// A success without a JSON body and a JSON null both fail as JsonException rather than
    /// returning null.
    /// </summary>
    internal static T Lesen<T>(Antwort a) =>
        JsonSerializer.Deserialize<T>(a.Json ?? throw new JsonException("Antwort fehlt"), ScreenTimeJson.Options)
        ?? throw new JsonException("Antwort leer");

    internal sealed record Antwort(int Status, JsonElement? Json);
}

/// <summary>Fehler des Open Relay in lesbarer Form.</summary>
public sealed class RelayException(int status, string code, int? retryAfter = null)
    : Exception($"Relay antwortet HTTP {status} ({code})")
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public int? RetryAfterSeconds { get; } = retryAfter;
}
