/*
 * Turns failed AdGuard HTTP responses into a typed exception that keeps the status, the shape of
 * the error body and a checked error code, but never the body text. It also caps successful bodies
 * at 16 MiB. Finally it maps exceptions to a status, a kind and a German display message. Get
 * calls Lesen on non-success, Lesen calls Aus to classify the body, and AdGuardFehlerText.Fuer
 * later classifies whatever was thrown.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

public sealed record AdGuardMeldung(int HttpStatus, string Art, string Text);

public sealed class AdGuardHttpFehler : HttpRequestException
{
    public int Status { get; }
    public string Form { get; }
    public string? Code { get; }
    /// <summary>
    /// Throttling is recognized either by status 429 or by the body code, whichever comes first.
    /// </summary>
    public bool Drosselung => Status == 429 || Code == "TOO_MANY_REQUESTS";

    /// <summary>
    /// The base message contains only the status and the optional code; the status is also passed
    /// on as the HttpRequestException status code.
    /// </summary>
    public AdGuardHttpFehler(int status, string form, string? code)
        : base($"AdGuard-API meldet HTTP {status}{(code is null ? "" : $" ({code})")}", null, (System.Net.HttpStatusCode)status)
    {
        Status = status;
        Form = form;
        Code = code;
    }

    public static AdGuardHttpFehler Aus(int status, string? body)
    {
        // An empty or unreadable body gives Form "leer", a non-JSON or non-object body gives
        // "unbekannt".
        if (string.IsNullOrWhiteSpace(body)) return new AdGuardHttpFehler(status, "leer", null);
        JsonNode? root;
        try { root = JsonNode.Parse(body); }
        catch (JsonException) { return new AdGuardHttpFehler(status, "unbekannt", null); }
        if (root is not JsonObject obj) return new AdGuardHttpFehler(status, "unbekannt", null);
        if (obj.ContainsKey("error_code"))
        {
            var code = TextWert(obj["error_code"]);
            // The code is kept only if it has 1 to 64 characters, all A–Z or '_':
            // "TOO_MANY_REQUESTS" is kept, "bad code" becomes null.
            return new AdGuardHttpFehler(status, "error-response", code is { Length: > 0 and <= 64 } && code.All(static ch => ch is >= 'A' and <= 'Z' || ch == '_') ? code : null);
        }
        // Matches only an explicit boolean success false together with an error key.
        if (obj["success"] is JsonValue value && value.TryGetValue<bool>(out var success) && !success && obj.ContainsKey("error")) return new AdGuardHttpFehler(status, "success-error", null);
        if (obj.ContainsKey("message") && obj.ContainsKey("status")) return new AdGuardHttpFehler(status, "message-status", null);
        return new AdGuardHttpFehler(status, "unbekannt", null);
    }

    internal static async Task<AdGuardHttpFehler> Lesen(HttpResponseMessage res, CancellationToken ct)
    {
        string? body = null;
        try
        {
            await using var s = await res.Content.ReadAsStreamAsync(ct);
            // At most 8 KiB are read; a read error leaves body null, which Aus treats as an empty
            // body.
            var buf = new byte[8 * 1024];
            var n = 0;
            int r;
            while (n < buf.Length && (r = await s.ReadAsync(buf.AsMemory(n), ct)) > 0) n += r;
            // A cut in the middle of a multibyte character decodes to a replacement character
            // rather than failing.
            body = Encoding.UTF8.GetString(buf, 0, n);
        }
        catch (Exception e) when (e is IOException or HttpRequestException or ObjectDisposedException) { }
        return Aus((int)res.StatusCode, body);
    }

    /// <summary>
    /// Non-string values such as numbers give null.
    /// </summary>
    internal static string? TextWert(JsonNode? n) => n is JsonValue { } v && v.TryGetValue<string>(out var s) ? s : null;
}

/// <summary>Obergrenze gegen eine unbegrenzte Antwort.</summary>
internal static class AdGuardAntwort
{
    internal const int MaxBytes = 16 * 1024 * 1024;

    internal static async Task<string> TextBegrenzt(HttpContent inhalt, CancellationToken ct)
    {
        // A declared length above the limit is rejected before reading; without a header, the loop
        // below enforces it.
        if (inhalt.Headers.ContentLength > MaxBytes) throw new InvalidDataException("Antwort zu groß.");
        await using var s = await inhalt.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[80 * 1024];
        while (true)
        {
            var n = await s.ReadAsync(buf, ct);
            if (n <= 0) break;
            ms.Write(buf, 0, n);
            // Checked after every chunk, so memory stays at most MaxBytes plus one 80 KiB buffer.
            if (ms.Length > MaxBytes) throw new InvalidDataException("Antwort zu groß.");
        }
        // GetBuffer avoids a copy; the length limits decoding to the bytes written. A leading byte
        // order mark is stripped before parsing.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length).TrimStart('\uFEFF');
    }
}

/// <summary>Übersetzt Fehler einer AdGuard-/Kinderschutz-Anzeige in eine anzeigbare Meldung.</summary>
public static class AdGuardFehlerText
{
    /// <summary>
    /// Arm order matters: AdGuardHttpFehler derives from HttpRequestException, so its arms precede
    /// the network arm, and throttling precedes the status arms. With abgebrochen true, a
    /// cancellation skips the timeout arm and falls through to "unvollstaendig".
    /// </summary>
    public static AdGuardMeldung Fuer(Exception e, bool abgebrochen = false) => e switch
    {
        DienstFehler d => new AdGuardMeldung(d.StatusCode, Art(d.StatusCode), d.Message),
        AdGuardHttpFehler { Drosselung: true } h => new AdGuardMeldung(503, "drosselung", $"AdGuard begrenzt gerade die Anfragen (HTTP {h.Status}{(h.Code is null ? "" : ", " + h.Code)}). Die Werte sind nicht aktuell. Bitte in einigen Minuten neu laden; es wird nichts automatisch wiederholt."),
        AdGuardHttpFehler { Status: 401 or 403 } h => new AdGuardMeldung(502, "zugriff", $"AdGuard lehnt den Zugriff ab (HTTP {h.Status}). Bitte den API-Schlüssel prüfen lassen."),
        AdGuardHttpFehler { Status: 404 } => new AdGuardMeldung(502, "nicht-gefunden", "AdGuard kennt den Kinderserver oder das Gerät nicht (HTTP 404). Bitte die Konfiguration prüfen lassen."),
        AdGuardHttpFehler h => new AdGuardMeldung(502, "anbieter", $"AdGuard meldet HTTP {h.Status}{(h.Code is null ? "" : " (" + h.Code + ")")}. Bitte später erneut laden."),
        OperationCanceledException or TimeoutException when !abgebrochen => new AdGuardMeldung(504, "zeitueberschreitung", "AdGuard antwortet nicht rechtzeitig (Zeitüberschreitung). Die Werte sind nicht aktuell."),
        HttpRequestException => new AdGuardMeldung(502, "netz", "AdGuard ist gerade nicht erreichbar. Bitte später erneut laden."),
        _ => new AdGuardMeldung(502, "unvollstaendig", "Die AdGuard-Antwort war unvollständig oder unerwartet. Es wird nichts Unsicheres angezeigt.")
    };

    /// <summary>
    /// Status codes not listed map to "ungewiss".
    /// </summary>
    private static string Art(int s) => s switch { 400 => "abgelehnt", 404 => "nicht-gefunden", 409 => "konflikt", 503 => "nicht-verfuegbar", 504 => "zeitueberschreitung", _ => "ungewiss" };
}
