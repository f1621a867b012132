/*
 * Serves an embedded HTML page and script for AdGuard management, and JSON read and write
 * endpoints that forward to an AdGuardVerwaltung instance. Reads go through Lesen, which answers
 * 503 with the hint when no instance is given, and otherwise serialises the delegate's result or
 * turns an exception into a status and message via AdGuardFehlerText. Writes go through Schreiben,
 * which also requires a cockpit session, a JSON content type, a body of at most 4096 bytes and a
 * top-level object with unique, allowed and required keys. The handlers then read typed fields
 * with S, B and I, whose Ungueltig exception Schreiben maps to a 400.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FenvaRix;

/// <summary>Die Cockpit-Schnittstelle für die AdGuard-Verwaltung.</summary>
public static class AdGuardVerwaltungHttp
{
    /// <summary>
    /// Thrown only by the field readers and caught only in Schreiben, so a wrong field type becomes
    /// a fixed 400 rather than passing through AdGuardFehlerText.
    /// </summary>
    private sealed class Ungueltig() : Exception;

    /// <summary>
    /// Sent only with the HTML page: scripts load only from the same origin, which is why the
    /// script has its own route, styles may be inline, fetches go only to the same origin, images
    /// only as data: URIs, and framing, forms and base URIs are blocked.
    /// </summary>
    private const string Csp =
        "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; " +
        "connect-src 'self'; img-src data:; frame-ancestors 'none'; " +
        "base-uri 'none'; form-action 'none'";

    /// <summary>
    /// Read on first request and then kept for the process lifetime; with Lazy's default mode an
    /// exception from a missing resource is cached too, so later requests fail the same way.
    /// </summary>
    private static readonly Lazy<string> Seite = new(() => Ressource("adguard.html"));

    private static readonly Lazy<string> Skript = new(() => Ressource("adguard.js"));

    private static string Ressource(string name)
    {
        // The manifest name is "FenvaRix.AdGuardUi." plus the file name; a missing resource throws
        // instead of serving an empty page.
        using var strom = typeof(AdGuardVerwaltungHttp).Assembly.GetManifestResourceStream(
            "FenvaRix.AdGuardUi." + name)
            ?? throw new InvalidOperationException("AdGuard-Oberfläche fehlt: " + name);
        using var leser = new StreamReader(strom);
        return leser.ReadToEnd();
    }

    /// <summary>
    /// Hängt die Seite und ihre Schnittstellen an. Ohne Zugang bleibt sie
    /// sichtbar, die Schnittstellen aber eine saubere 503.
    /// </summary>
    public static void Map(WebApplication app, AdGuardVerwaltung? d, string ausHinweis)
    {
        app.MapGet("/adguard", (HttpContext ctx) =>
        {
            ctx.Response.Headers.ContentSecurityPolicy = Csp;
            return Results.Content(Seite.Value, "text/html; charset=utf-8");
        });

        app.MapGet("/adguard.js", () => Results.Content(Skript.Value,
            "text/javascript; charset=utf-8"));

        app.MapGet("/api/adguard/regeln", (HttpContext ctx, CancellationToken ct) =>
            Lesen(ctx, d, ausHinweis, async w => await w.Listen.Lesen(ct)));

        app.MapGet("/api/adguard/kinderschutz", (HttpContext ctx, CancellationToken ct) =>
            Lesen(ctx, d, ausHinweis, async w => await w.Kinderschutz.Lesen(ct)));

        app.MapGet("/api/adguard/abgleich", (HttpContext ctx, CancellationToken ct) =>
            Lesen(ctx, d, ausHinweis, async w => await w.Abgleich.Ermitteln(ct)));

        // geraet and zeitraum are bound from the query string as non-nullable strings, so the
        // framework rejects a request lacking either before Lesen runs.
        app.MapGet("/api/adguard/auswertung",
            (HttpContext ctx, string geraet, string zeitraum, CancellationToken ct) =>
                Lesen(ctx, d, ausHinweis,
                    async w => await w.Auswertung.Auswerten(geraet, zeitraum, ct)));

        // The first array lists allowed keys, the second required ones; absent optional fields
        // reach ListenAenderung as null, and the ?? false only matters when a required
        // bestaetigung is sent as JSON null.
        app.MapPost("/api/adguard/regeln", (HttpContext ctx, CancellationToken ct) =>
            Schreiben(ctx, d, ausHinweis,
                ["aktion", "art", "domain", "id", "kind", "minuten", "revision",
                    "bestaetigung"],
                ["aktion", "art", "revision", "bestaetigung"],
                async (w, o, akteur) => await w.Listen.Aendern(new ListenAenderung(
                    S(o, "aktion"),
                    S(o, "art"),
                    S(o, "domain"),
                    S(o, "id"),
                    S(o, "kind"),
                    I(o, "minuten"),
                    S(o, "revision"),
                    B(o, "bestaetigung") ?? false), akteur, ct)));

        // All four keys are required, but wert may still be JSON null and then reaches
        // SchalterAenderung as a null bool.
        app.MapPost("/api/adguard/kinderschutz", (HttpContext ctx, CancellationToken ct) =>
            Schreiben(ctx, d, ausHinweis,
                ["feld", "wert", "revision", "bestaetigung"],
                ["feld", "wert", "revision", "bestaetigung"],
                async (w, o, akteur) => await w.Kinderschutz.Aendern(new SchalterAenderung(
                    S(o, "feld"),
                    B(o, "wert"),
                    S(o, "revision"),
                    B(o, "bestaetigung") ?? false), akteur, ct)));

        app.MapPost("/api/adguard/abgleich", (HttpContext ctx, CancellationToken ct) =>
            Schreiben(ctx, d, ausHinweis,
                ["aktion", "revision", "bestaetigung"],
                ["aktion", "revision", "bestaetigung"],
                async (w, o, akteur) => await w.Abgleich.IstUebernehmen(new AbgleichAenderung(
                    S(o, "aktion"),
                    S(o, "revision"),
                    B(o, "bestaetigung") ?? false), akteur, ct)));
    }

    // ── Feldleser: falscher Typ ist ein 400, fehlt das Feld darf der Aufruf es haben

    private static string? S(JsonObject o, string k) =>
        o[k] is null ? null
        : o[k] is JsonValue v && v.TryGetValue<string>(out var x) ? x : throw new Ungueltig();

    /// <summary>
    /// The indexer yields null both for an absent key and for a JSON null, so both read as null; a
    /// value of another kind, such as "true" for a bool or 1.5 for an int, throws Ungueltig.
    /// </summary>
    private static bool? B(JsonObject o, string k) =>
        o[k] is null ? null
        : o[k] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : throw new Ungueltig();

    private static int? I(JsonObject o, string k) =>
        o[k] is null ? null
        : o[k] is JsonValue v && v.TryGetValue<int>(out var x) ? x : throw new Ungueltig();

    // ── Lesen: würdige Fehlermeldungen, kein rohes Gerätedetail ─────────────

    private static IResult Fehler(int code, string art, string text) =>
        Results.Json(new { fehler = text, art }, statusCode: code);

    private static IResult Fehler(Exception e, HttpContext ctx)
    {
        // The abort flag lets the message distinguish a client that left from a failing device
        // call.
        AdGuardMeldung m = AdGuardFehlerText.Fuer(e, ctx.RequestAborted.IsCancellationRequested);
        return Fehler(m.HttpStatus, m.Art, m.Text);
    }

    private static async Task<IResult> Lesen(HttpContext ctx, AdGuardVerwaltung? d, string ausHinweis,
        Func<AdGuardVerwaltung, Task<object>> f)
    {
        ctx.Response.Headers.CacheControl = "no-store";
        // Unlike Schreiben, the unconfigured case here returns a status object with the hint
        // rather than the fehler/art error shape.
        if (d is null)
            return Results.Json(new
            {
                status = "nicht-eingerichtet", hinweis = ausHinweis
            }, statusCode: 503);
        try
        {
            return Results.Json(await f(d));
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            return Results.Empty;
        }
        catch (Exception e)
        {
            return Fehler(e, ctx);
        }
    }

    // ── Schreiben: Sitzung prüfen, JSON-Pflicht, kleine harte Obergrenze ────

    private static async Task<IResult> Schreiben(HttpContext ctx, AdGuardVerwaltung? d, string ausHinweis,
        string[] erlaubt, string[] pflicht, Func<AdGuardVerwaltung, JsonObject, string, Task<object>> f)
    {
        ctx.Response.Headers.CacheControl = "no-store";
        // Availability is checked before the session, so an unconfigured instance answers 503 even
        // without login.
        if (d is null) return Fehler(503, "nicht-verfuegbar", ausHinweis);

        CockpitAuth.Sitzung? sitzung = CockpitAuth.AktuelleSitzung(ctx);
        if (sitzung is null) return Fehler(401, "anmeldung", "Anmeldung erforderlich.");

        // Erst lesen, dann auswerten: content-type kann fehlen oder fehlerhaft kommen.
        if (!System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(
                ctx.Request.ContentType, out var medium) ||
            !string.Equals(medium.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            return Fehler(400, "abgelehnt", "Es ist eine JSON-Anfrage (application/json) erforderlich.");

        JsonObject o;
        try
        {
            // One byte larger than the limit: a 4096-byte body gives n = 4096 and passes, while
            // any longer body fills all 4097 bytes, ends the loop and is rejected without reading
            // the rest.
            var puffer = new byte[4096 + 1];
            int n = 0, lies;
            // ReadAsync may return fewer bytes than asked, so reads accumulate until the buffer is
            // full or it returns 0 at end of body.
            while (n < puffer.Length &&
                   (lies = await ctx.Request.Body.ReadAsync(puffer.AsMemory(n),
                       ctx.RequestAborted)) > 0)
                n += lies;
            if (n > 4096) return Fehler(400, "abgelehnt", "Die Anfrage ist zu groß.");

            // Only the n bytes read are parsed; an empty body (n = 0) throws JsonException and
            // ends as a 400.
            using var dok = JsonDocument.Parse(puffer.AsMemory(0, n));
            if (dok.RootElement.ValueKind != JsonValueKind.Object)
                return Fehler(400, "abgelehnt", "Ungültige JSON-Anfrage.");
            // JsonDocument lists repeated property names separately, so
            // {"aktion":"a","aktion":"b"} gives two keys but one distinct name and is rejected;
            // Contains compares ordinally, so "Aktion" counts as unknown.
            var keys = dok.RootElement.EnumerateObject().Select(x => x.Name).ToList();
            if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Count ||
                keys.Any(k => !erlaubt.Contains(k)) ||
                pflicht.Any(k => !keys.Contains(k)))
                return Fehler(400, "abgelehnt",
                    "Unbekannte, doppelte oder fehlende Felder. Erlaubt: " +
                    string.Join(", ", erlaubt) + ".");
            // After validation the root is re-parsed into a JsonObject for the field readers,
            // before dok is disposed at the end of the try block.
            o = JsonNode.Parse(dok.RootElement.GetRawText())!.AsObject();
        }
        catch (Exception e) when (e
                                      is JsonException or BadHttpRequestException
                                      or IOException)
        {
            // Only malformed JSON and body read failures map to 400 here; any other exception
            // propagates out of the handler.
            return Fehler(400, "abgelehnt", "Ungültige JSON-Anfrage.");
        }

        try
        {
            // The session name is handed to the change as the acting user.
            return Results.Json(await f(d, o, sitzung.Name));
        }
        catch (Ungueltig)
        {
            return Fehler(400, "abgelehnt", "Ein Feld hat den falschen Typ.");
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            return Results.Empty;
        }
        catch (Exception e)
        {
            return Fehler(e, ctx);
        }
    }
}
