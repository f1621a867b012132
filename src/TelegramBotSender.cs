using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Sendet über die Bot-API von Telegram, ohne Linkvorschau.
///
/// Bei 429 wird die gemeldete Wartezeit abgewartet; ist sie länger als <see cref="MaxRetryAfter"/>,
/// wird der Versand bis dahin gesperrt. Netz- und Serverfehler werden mit wachsender Pause
/// wiederholt, höchstens <see cref="MaxWiederholungen"/> Mal.
/// </summary>
public sealed class TelegramBotSender : ITelegramSender
{
    /// <summary>Tresor-Eintrag des Bot-Tokens.</summary>
    public const string TresorEintrag = "VISINCLOUD.Telegram.Bot";

    /// <summary>Die Bot-Token-Form: Ziffernkette, Doppelpunkt, eine Base64url-Folge.</summary>
    private static readonly Regex TokenFormat =
        new(@"^\d{5,20}:[A-Za-z0-9_-]{30,64}$", RegexOptions.CultureInvariant);

    /// <summary>Chat-ID: Ziffernkette, bei Gruppen mit Minuszeichen vorn.</summary>
    private static readonly Regex ChatFormat =
        new(@"^-?\d{5,20}$", RegexOptions.CultureInvariant);

    /// <summary>Höchstpause für die Nachholung eines 429; bei längerer Wartezeit wird
    /// die Sperre vermerkt statt gewartet.</summary>
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(30);

    /// <summary>Wiederholungen nach dem ersten Versuch.</summary>
    public const int MaxWiederholungen = 3;

    private readonly HttpClient http;
    private readonly Func<string> token;
    private readonly Func<TimeSpan, CancellationToken, Task> warten;
    private readonly TimeProvider uhr;
    // UTC-Ticks bis zum Ende einer Sperre; über Interlocked gelesen und geschrieben.
    private long gesperrtBis;

    /// <summary>
    /// Ob ein Token in der erwarteten Form vorliegt.
    /// </summary>
    public static bool TokenGueltig(string? t) => t is not null && TokenFormat.IsMatch(t);

    /// <summary>Ob eine Chat-ID geformt ist (Ziffern, eventuell ein Minuszeichen vorn).</summary>
    public static bool ChatGueltig(string? c) => c is not null && ChatFormat.IsMatch(c);

    /// <param name="warten">Die Pause vor einer Wiederholung; ohne Angabe ein Delay über die Uhr.</param>
    public TelegramBotSender(HttpClient http, Func<string> token, Func<TimeSpan, CancellationToken, Task>? warten = null, TimeProvider? uhr = null)
    {
        this.http = http;
        this.token = token;
        this.uhr = uhr ?? TimeProvider.System;
        // The default pause runs on the injected clock, so a test TimeProvider also controls the
        // retry waits.
        this.warten = warten ?? ((d, ct) => Task.Delay(d, this.uhr, ct));
    }

    public bool Eingerichtet => TokenGueltig(token());
    public DateTimeOffset GesperrtBis => new(Interlocked.Read(in gesperrtBis), TimeSpan.Zero);

    public async Task<SendeErgebnis> Senden(string chatId, string text, CancellationToken ct)
    {
        if (!ChatGueltig(chatId))
            return new SendeErgebnis(false, "chat-format", 0);
        string? tok = token();
        if (string.IsNullOrEmpty(tok)) return new SendeErgebnis(false, "token-fehlt", 0);
        // Ein Token, das nicht die Bot-Form hat, setzt keine Adresse zusammen
        if (!TokenGueltig(tok)) return new SendeErgebnis(false, "token-format", 0);
        // A block set by an earlier long 429 wait rejects the call without any request. For
        // example, retry_after 120 blocks for 120 seconds.
        if (uhr.GetUtcNow() < GesperrtBis) return new SendeErgebnis(false, "gesperrt", 0);

        var ziel = new Uri("https://api.telegram.org/bot" + tok + "/sendMessage", UriKind.Absolute);
        string body = new JsonObject
        {
            ["chat_id"] = chatId,
            ["text"] = text,
            ["link_preview_options"] = new JsonObject { ["is_disabled"] = true },
        }.ToJsonString();

        // versuch counts the attempts, starting at 1. It is returned in every result.
        int versuch = 1;
        for (;;)
        {
            TimeSpan? pause = null;
            string? code;
            try
            {
                // A new request per attempt, because a sent HttpRequestMessage cannot be sent
                // again.
                using var anfrage = new HttpRequestMessage(HttpMethod.Post, ziel)
                { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                using HttpResponseMessage antwort = await http.SendAsync(anfrage, ct);
                int status = (int)antwort.StatusCode;
                JsonNode? json = await Lesen(antwort, ct);

                // A 2xx whose body lacks "ok": true, or cannot be read, counts as "api" and is not
                // retried.
                if (status is >= 200 and < 300)
                    return Ok(json) ? new SendeErgebnis(true, "ok", versuch) : new SendeErgebnis(false, "api", versuch);

                if (status == 429)
                {
                    code = "429";
                    // Without a usable hint in the body or header, 5 seconds are waited.
                    TimeSpan wartezeit = RetryAfter(json, antwort) ?? TimeSpan.FromSeconds(5);
                    if (wartezeit > MaxRetryAfter)
                    {
                        // Waits over 30 seconds are not slept through. The block end is stored as
                        // UTC ticks and the call returns at once.
                        Interlocked.Exchange(ref gesperrtBis, (this.uhr.GetUtcNow() + wartezeit).UtcTicks);
                        return new SendeErgebnis(false, code, versuch);
                    }
                    pause = wartezeit;
                }
                else if (status >= 500) code = "http-" + status;
                else return new SendeErgebnis(false, "http-" + status, versuch);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or TimeoutException)
            {
                // A TaskCanceledException without a cancelled ct, such as an HttpClient timeout,
                // lands here as a network error and is retried.
                code = "netz";
            }

            // The return happens once versuch reaches 4, so there are at most 4 attempts in all.
            if (versuch > MaxWiederholungen) return new SendeErgebnis(false, code, versuch);
            // Backoff of 1 << (versuch - 1) seconds: 1, 2 and 4 s after attempts 1 to 3. A 429
            // pause replaces it.
            await warten(pause ?? TimeSpan.FromSeconds(1 << (versuch - 1)), ct);
            versuch++;
        }
    }

    private static async Task<JsonNode?> Lesen(HttpResponseMessage r, CancellationToken ct)
    {
        try
        {
            string rohtext = await r.Content.ReadAsStringAsync(ct);
            // Empty bodies, or those over 16384 characters, are not parsed and count as null. So
            // an oversized 2xx reply ends as "api".
            return rohtext.Length > 0 && rohtext.Length <= 16384 ? JsonNode.Parse(rohtext) : null;
        }
        catch (Exception e) when (e is JsonException or HttpRequestException or IOException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Only a JSON boolean true is accepted, not the string "true".
    /// </summary>
    private static bool Ok(JsonNode? j) => j is JsonObject o && o["ok"] is JsonValue v && v.TryGetValue<bool>(out bool ok) && ok;

    private static TimeSpan? RetryAfter(JsonNode? j, HttpResponseMessage r)
    {
        // Negative retry_after values are ignored, and large ones are capped at 86400 seconds. A
        // negative value then falls back to the header.
        if (j is JsonObject o && o["parameters"] is JsonObject p
            && p["retry_after"] is JsonValue v && v.TryGetValue<int>(out int s) && s >= 0)
            return TimeSpan.FromSeconds(Math.Min(s, 86400));
        // Sonst der Retry-After-Header als Dauer, höchstens ein Tag.
        TimeSpan? w = r.Headers.RetryAfter?.Delta;
        // The header value is clamped to one day. A negative delta or a date-only header gives
        // null.
        return w is { } x && x >= TimeSpan.Zero ? (x < TimeSpan.FromDays(1) ? x : TimeSpan.FromDays(1)) : null;
    }
}
