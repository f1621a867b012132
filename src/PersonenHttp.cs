/*
 * Serves the local family profile list over HTTP: GET returns the stored data, and POST passes one
 * change to the store and returns the resulting state. Every successful response carries the token
 * and the Hinweis text. Failures become a JSON message with a status code, and a PersonenFehler
 * thrown by the store keeps its own status. Caching is switched off for both routes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FenvaRix;

public sealed record PersonProfil(Guid Id, string Name, string Rolle, string CloudBindingName);
public sealed record FamilieDaten(int Schema, Guid LocalFamilyId, long Revision, PersonProfil[] Personen);
public sealed record PersonenAenderung(string? Aktion, string? Id, string? Name, string? Rolle, long? Revision, bool? Bestaetigung);
public sealed record FamilieAntwort(Guid LocalFamilyId, long Revision, PersonProfil[] Personen, string CsrfToken, string Hinweis);
public sealed record PersonenMeldung(string Nachricht);
/// <summary>
/// Thrown with an HTTP status, which both handlers copy into their error response instead of using
/// a fixed code.
/// </summary>
public sealed class PersonenFehler(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public static class PersonenHttp
{
    public const string Hinweis = "Lokale Profilverwaltung, keine Benutzeranmeldung oder Windows-Kontoerstellung. Eltern/Kind sind nur Metadaten, keine Rechte. Neue Profile haben keinen Agenten, keine Cloud-/Gerätezuordnung und übernehmen keine Kinderserver-Regeln. Bestehende verbundene Profile bleiben zum Schutz ihrer Agent-/DNS-Bindungen unveränderlich.";
    static IResult Antwort(FamilieDaten data, string token) => Results.Json(new FamilieAntwort(data.LocalFamilyId, data.Revision, data.Personen, token, Hinweis), PersonenJson.Default.FamilieAntwort);
    static IResult Fehler(int code, string message) => Results.Json(new PersonenMeldung(message), PersonenJson.Default.PersonenMeldung, statusCode: code);
    /// <summary>
    /// When resolvedOrigin is given, it is called on every request, so the expected origin can
    /// change after mapping; otherwise the fixed origin is used.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app, IPersonenStore store, string origin, string token, Func<string>? resolvedOrigin = null)
    {
        app.MapGet("/api/familie", (HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            string expected = resolvedOrigin?.Invoke() ?? origin;
            // The request's own scheme and host must equal the expected origin. An Origin header,
            // if sent, must match it too, and a Sec-Fetch-Site header, if sent, must be
            // same-origin or none. A request with neither header passes on the host check alone.
            bool safe = ctx.Request.Scheme + "://" + ctx.Request.Host.ToUriComponent() == expected
                && (!ctx.Request.Headers.ContainsKey("Origin") || ctx.Request.Headers.Origin.ToString() == expected)
                && (!ctx.Request.Headers.TryGetValue("Sec-Fetch-Site", out var site) || site.ToString() is "same-origin" or "none");
            if (!safe) return Fehler(403, "Nur Aufrufe aus diesem Cockpit sind erlaubt.");
            try { return Antwort(store.Lesen(), token); }
            catch (PersonenFehler e) { return Fehler(e.StatusCode, e.Message); }
        });
        app.MapPost("/api/familie", async (HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            string expected = resolvedOrigin?.Invoke() ?? origin;
            if (!DienstSperrenHttp.Autorisiert(ctx.Request, expected, token)) return Fehler(403, "Sicherheitsprüfung fehlgeschlagen. Bitte Cockpit neu laden.");
            if (!System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out var ct) || !string.Equals(ct.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)) return Fehler(400, "application/json ist erforderlich.");
            try
            {
                // The buffer is one byte larger than the 16 KiB limit. A body of exactly 16384
                // bytes fits, while a longer one fills 16385 bytes and is rejected on the next
                // line.
                var buffer = new byte[16 * 1024 + 1]; int total = 0, r;
                while (total < buffer.Length && (r = await ctx.Request.Body.ReadAsync(buffer.AsMemory(total), ctx.RequestAborted)) != 0) total += r;
                if (total > 16 * 1024) return Fehler(400, "Anfrage zu groß.");
                using var doc = JsonDocument.Parse(buffer.AsMemory(0, total));
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return Fehler(400, "JSON-Objekt erforderlich.");
                string[] names = [.. doc.RootElement.EnumerateObject().Select(p => p.Name)];
                // Duplicate keys are counted separately, so a repeated key fails the distinct
                // check. A null value still passes here, because only the key names are checked.
                if (names.Length != 6 || names.Distinct(StringComparer.Ordinal).Count() != 6 || names.Any(k => k is not ("aktion" or "id" or "name" or "rolle" or "revision" or "bestaetigung"))) return Fehler(400, "Aktion, ID, Name, Rolle, Revision und Bestätigung sind vollständig und eindeutig erforderlich. Keine Familien- oder Geräteauswahl.");
                var parsed = JsonSerializer.Deserialize(doc.RootElement, PersonenJson.Default.PersonenAenderung)!;
                return Antwort(store.Aendern(parsed), token);
            }
            catch (PersonenFehler e) { return Fehler(e.StatusCode, e.Message); }
            catch (Exception e) when (e is JsonException or BadHttpRequestException or IOException) { return Fehler(400, "Ungültige JSON-Anfrage."); }
        });
    }
}
