/*
 * Registers a GET and a POST handler on /api/dienste that read and change service blocking through
 * DienstSperren, serializing with DienstSperrenJson. Both handlers set no-store caching, answer
 * 503 in test mode, and check the request against the origin from resolvedOrigin when given, else
 * the fixed origin. Reading needs only a same-origin request. Changing also needs a matching
 * Origin header and the token from NeuerToken, which the caller must keep and pass to Map.
 * Refusals go through Fehler as a DienstMeldung with a status code.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FenvaRix;

public static class DienstSperrenHttp
{
    /// <summary>
    /// 32 random bytes become a 64-character uppercase hex string.
    /// </summary>
    public static string NeuerToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    }

    private static bool GleicherZugriff(HttpRequest r, string origin)
    {
        return r.Scheme + "://" + r.Host.ToUriComponent() == origin &&
               (!r.Headers.TryGetValue("Sec-Fetch-Site", out var h) ||
                h.ToString() is "same-origin" or "none");
    }

    public static bool Autorisiert(HttpRequest r, string origin, string token)
    {
        // The header is capped at 256 characters before comparing; FixedTimeEquals returns false
        // when byte lengths differ and otherwise takes the same time wherever the bytes differ.
        var cur = r.Headers["X-Cockpit-Token"].ToString();
        return GleicherZugriff(r, origin) && r.Headers.Origin.ToString() == origin &&
               cur.Length <= 256 &&
               CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(cur), Encoding.UTF8.GetBytes(token));
    }

    private static IResult Fehler(int code, string message) => Results.Json(new DienstMeldung(message), DienstSperrenJson.Default.DienstMeldung, statusCode: code);

    public static void Map(IEndpointRouteBuilder app, DienstSperren dienst, bool testmodus, string origin, string token, Func<string>? resolvedOrigin = null)
    {
        app.MapGet("/api/dienste", async (HttpContext ctx, CancellationToken ct) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            if (testmodus || dienst is null)
                return Fehler(503, "Dienststeuerung ist im Testmodus nicht verfügbar.");
            // Because && binds tighter than ||, a request is refused if it is not same-origin, or
            // if it carries an Origin header that differs; a missing Origin header is accepted
            // here.
            if (!GleicherZugriff(ctx.Request, resolvedOrigin?.Invoke() ?? origin) ||
                ctx.Request.Headers.ContainsKey("Origin") &&
                ctx.Request.Headers.Origin.ToString() != (resolvedOrigin?.Invoke() ?? origin))
                return Fehler(403, "Nur Aufrufe aus diesem Cockpit sind erlaubt.");

            try
            {
                return Results.Json(await dienst.Lesen(ct), DienstSperrenJson.Default.DiensteStatus);
            }
            catch
            {
                return Fehler(502, "AdGuard-Einstellungen konnten nicht vollständig gelesen werden. Bitte später erneut laden.");
            }
        });

        app.MapPost("/api/dienste", async (HttpContext ctx, CancellationToken ct) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            if (testmodus || dienst is null)
                return Fehler(503, "Dienststeuerung ist im Testmodus nicht verfügbar.");
            if (!Autorisiert(ctx.Request, resolvedOrigin?.Invoke() ?? origin, token))
                return Fehler(403, "Sicherheitsprüfung fehlgeschlagen. Bitte dieses Cockpit neu laden.");
            if (!MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out var media) ||
                !string.Equals(media.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                return Fehler(400, "Es ist eine JSON-Anfrage mit application/json erforderlich.");

            DienstAenderung aenderung;
            try
            {
                // The buffer has one byte beyond the 8192 limit so the loop can tell an oversized
                // body from a full one. A 9000-byte body stops at 8193 and is rejected; an
                // 8192-byte body ends with a zero read and passes.
                var bytes = new byte[8193];
                var total = 0;
                int n;
                while (total < bytes.Length && (n = await ctx.Request.Body.ReadAsync(bytes.AsMemory(total), ct)) > 0)
                    total += n;
                if (total > 8192)
                    return Fehler(400, "Die Anfrage ist zu groß.");

                using var dok = JsonDocument.Parse(bytes.AsMemory(0, total));
                if (dok.RootElement.ValueKind != JsonValueKind.Object)
                    return Fehler(400, "Ungültige JSON-Anfrage.");
                // JsonDocument keeps duplicate property names, so the distinct count rejects e.g.
                // two "gesperrt" keys, while the name test rejects extra or missing fields.
                var schlüssel = dok.RootElement.EnumerateObject().Select(x => x.Name).ToArray();
                if (schlüssel.Length != 4 || schlüssel.Distinct(StringComparer.Ordinal).Count() != 4 ||
                    schlüssel.Any(x => x is not "dienstId" and not "gesperrt" and not "revision" and not "bestaetigung"))
                    return Fehler(400, "Dienst, Zielzustand, Revision und Bestätigung sind vollständig und eindeutig erforderlich.");
                aenderung = dok.RootElement.Deserialize(DienstSperrenJson.Default.DienstAenderung)
                    ?? throw new JsonException();
            }
            catch (Exception ex) when (ex is JsonException or BadHttpRequestException or IOException)
            {
                return Fehler(400, "Ungültige JSON-Anfrage.");
            }

            try
            {
                return Results.Json(await dienst.Aendern(aenderung, ct), DienstSperrenJson.Default.DienstErgebnis);
            }
            catch (DienstFehler ex)
            {
                return Fehler(ex.StatusCode, ex.Message);
            }
            catch
            {
                return Fehler(502, "Der Vorgang ist nicht verifiziert. Bitte neu laden; keine automatische Wiederholung oder Rücknahme.");
            }
        });
    }
}
