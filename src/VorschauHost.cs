using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>
/// Die Vorschau: dieselbe Oberflaeche wie das Cockpit mit Anmeldung, aber mit simulierter Familie
/// (FamilySim). Kein Relay, kein AdGuard-Schreibweg, kein Action1-Tresor.
/// </summary>
public static partial class VorschauHost
{
    public const int Port = 5078;

    /// <summary>Die Seite der Vorschau (ohne Mehr-Bereich des Cockpits).</summary>
    public static string Seite => VorschauPage.Seite(false);

    const string NichtEingerichtet = "In der Vorschau nicht eingerichtet.";

    /// <summary>--vorschau: eigener Port, dieselbe Kontendatei wie das Cockpit.</summary>
    public static async Task<int> Run()
    {
        var auth = new CockpitAuth(CockpitAuth.StandardOrdner, TimeProvider.System,
            new DatenSicherung(DatenSicherung.StandardOrdner, TimeProvider.System), m => Console.Error.WriteLine("WARNUNG " + m));
        // await using disposes the app on every return, including a failed start.
        await using var app = Erstellen(Port, auth);
        var code = await HostStart.Starten(app, Port, Console.Error);
        // A start error code is passed through unchanged, and the address is printed only after a
        // successful start.
        if (code != 0) return code;
        Console.WriteLine($"Vorschau: http://127.0.0.1:{Port}/" + (auth.Eingerichtet ? "" : "  (Ersteinrichtung: Code in " + auth.EinrichtungscodePfad + ")"));
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>Baut die Vorschau (nicht gestartet).</summary>
    public static WebApplication Erstellen(int port, CockpitAuth auth)
    {
        // Empty Args, so command-line arguments do not reach the host configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        // With all sources cleared, no settings file or environment variable changes the host.
        // Only the URLs set below apply.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection();
        builder.WebHost.UseUrls(HostStart.Adressen(port));
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // Registered first, so the host and origin checks run before authentication and before
        // every route.
        Schutz(app, port, true);
        auth.Erzwingen(app);
        auth.Map(app);
        MapSeite(app, Seite);
        MapFamily(app, new FamilySim(() => DateTimeOffset.Now));
        MapRelay(app, FamilyRelay.Aus());
        app.MapGet("/api/vorschau/geraete", () => Results.Json(new { status = "nicht-eingerichtet", hinweis = NichtEingerichtet }));
        app.MapGet("/api/vorschau/inhalte", () => Results.Json(new { status = "nicht-eingerichtet", hinweis = NichtEingerichtet }));
        CockpitWebsite.MapAus(app, NichtEingerichtet);
        return app;
    }

    /// <summary>
    /// Anfrageschutz vor allen Routen: nur Host 127.0.0.1 (mit ipv6 auch [::1]) am eigenen Port;
    /// schreibende Anfragen nur vom eigenen Ursprung, unter /api/vorschau/ zusaetzlich mit X-Vorschau: 1.
    /// Port 0 (vom System vergeben) wird am Verbindungsport erkannt.
    /// </summary>
    public static void Schutz(WebApplication app, int port, bool ipv6)
    {
        app.Use(async (ctx, next) =>
        {
            // With port 0, the check uses the port the connection actually arrived on.
            var p = port != 0 ? port : ctx.Connection.LocalPort;
            var host = ctx.Request.Host.Value ?? "";
            // The Host header must match exactly, including the port. "localhost" or another port
            // is refused.
            var erlaubt = host == "127.0.0.1:" + p || (ipv6 && host == "[::1]:" + p);
            // 421 with an empty body, and the rest of the pipeline does not run.
            if (!erlaubt) { ctx.Response.StatusCode = 421; return; }
            // GET and HEAD skip the origin checks.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
            {
                var origin = ctx.Request.Headers.Origin.ToString();
                if (origin.Length > 0 && origin != "http://" + host)
                { await Results.Json(new { fehler = "Fremder Ursprung." }, statusCode: 403).ExecuteAsync(ctx); return; }
                // Writes under /api/vorschau also need X-Vorschau: 1. Other writes only need a
                // matching or absent Origin.
                if (ctx.Request.Path.StartsWithSegments("/api/vorschau") && ctx.Request.Headers["X-Vorschau"] != "1")
                { await Results.Json(new { fehler = "Kennung X-Vorschau fehlt." }, statusCode: 403).ExecuteAsync(ctx); return; }
            }
            // Set before next(), so every response that passes the check carries these headers.
            ctx.Response.Headers.XContentTypeOptions = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            ctx.Response.Headers.CacheControl = "no-store";
            await next();
        });
    }

    /// <summary>
    /// Scripts only from this origin and no inline script. Inline styles are allowed, images only
    /// as data: URLs, and there is no framing and no form submission.
    /// </summary>
    const string SeitenCsp = "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; connect-src 'self'; img-src data:; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'none'";

    /// <summary>Die Oberflaeche: / (strenge CSP, kein Inline-Skript) und /app.js.</summary>
    public static void MapSeite(WebApplication app, string html)
    {
        app.MapGet("/", (HttpContext ctx) =>
        {
            ctx.Response.Headers.ContentSecurityPolicy = SeitenCsp;
            return Results.Content(html, "text/html; charset=utf-8");
        });
        app.MapGet("/app.js", () => Results.Text(VorschauPage.Js, "text/javascript", System.Text.Encoding.UTF8));
    }

    /// <summary>Die Routen der simulierten Familie; jede Aenderung antwortet mit dem ganzen Stand, Fehler als {fehler} 400.</summary>
    public static void MapFamily(WebApplication app, FamilySim sim)
    {
        // Every change answers with the whole snapshot. Any error text becomes a 400.
        IResult Antwort(string? fehler) => fehler is null ? Results.Json(sim.Snapshot()) : Results.Json(new { fehler }, statusCode: 400);
        app.MapGet("/api/vorschau/zeit", () => Results.Json(sim.Snapshot()));
        // A body that is not valid JSON, or is the literal null, gives "Ungültige Anfrage.".
        app.MapPost("/api/vorschau/regel/{kind}", async (string kind, HttpContext ctx) =>
            await Lesen<RegelAenderung>(ctx) is { } r ? Antwort(sim.SetRule(kind, r)) : Antwort("Ungültige Anfrage."));
        app.MapPost("/api/vorschau/app-kategorie/{kind}", async (string kind, HttpContext ctx) =>
            await Lesen<AppKategorieAenderung>(ctx) is { } r ? Antwort(sim.SetAppCategory(kind, r)) : Antwort("Ungültige Anfrage."));
        app.MapPost("/api/vorschau/zeitplan/{kind}", async (string kind, HttpContext ctx) =>
            await Lesen<ZeitplanAenderung>(ctx) is { } r ? Antwort(sim.SetSchedule(kind, r)) : Antwort("Ungültige Anfrage."));
        app.MapPost("/api/vorschau/zeit/{kind}/{aktion}", (string kind, string aktion) => Antwort(sim.Action(kind, aktion)));
        app.MapPost("/api/vorschau/anfrage/{id}/{option}", (string id, string option) => Antwort(sim.Decide(id, option)));
        app.MapPost("/api/vorschau/uhr/{modus}", (string modus) => Antwort(sim.SetClock(modus)));
        app.MapPost("/api/vorschau/browse/{kind}", async (string kind, HttpContext ctx) =>
            await Lesen<BrowseAnfrage>(ctx) is { } r ? Antwort(sim.RequestBrowse(kind, r)) : Antwort("Ungültige Anfrage."));
        app.MapPost("/api/vorschau/browse-entscheidung/{id}/{option}", (string id, string option) => Antwort(sim.DecideBrowse(id, option)));
        app.MapPost("/api/vorschau/browse-widerruf/{kind}/{id}", (string kind, string id) => Antwort(sim.RevokeBrowse(kind, id)));
    }

    static async Task<T?> Lesen<T>(HttpContext ctx) where T : class
    {
        // Only JsonException is caught, and other errors propagate. An aborted request cancels the
        // read.
        try { return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, ScreenTimeJson.Options, ctx.RequestAborted); }
        catch (JsonException) { return null; }
    }

    /// <summary>Die Routen der Familienverbindung (echter Relay); ohne Relay melden sie "nicht-eingerichtet".</summary>
    public static void MapRelay(WebApplication app, FamilyRelay relay)
    {
        IResult Aus() => Results.Json(new { fehler = "Familienverbindung nicht eingerichtet." }, statusCode: 503);
        app.MapGet("/api/vorschau/relay", async (CancellationToken ct) => Results.Json(await relay.Stand(ct)));
        app.MapGet("/api/vorschau/relay/warten", async (long? nach, CancellationToken ct) =>
        {
            // Without a relay this answers 204, the same as no change.
            if (relay.Basis is null) return Results.StatusCode(204);
            // Relay, network and JSON errors and timeouts all answer 204 as well.
            try { return await relay.Aenderungen(nach ?? 0, ct) is { } seq ? Results.Json(new { seq }) : Results.StatusCode(204); }
            catch (Exception e) when (e is RelayException or HttpRequestException or JsonException or TaskCanceledException)
            { return Results.StatusCode(204); }
        });
        app.MapPost("/api/vorschau/relay/anfrage/{id}/{option}", async (string id, string option, CancellationToken ct) =>
            relay.Basis is null ? Aus() : Ergebnis(await relay.Entscheiden(id, option, ct)));
        app.MapPost("/api/vorschau/relay/regel/{id}/{art}", async (string id, string art, long? basis, HttpContext ctx) =>
        {
            if (relay.Basis is null) return Aus();
            JsonElement koerper;
            try { koerper = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body, ScreenTimeJson.Options, ctx.RequestAborted); }
            catch (JsonException) { return Results.Json(new { fehler = "Ungültige Anfrage." }, statusCode: 400); }
            var (version, fehler) = await relay.RegelAendern(id, art, basis, koerper, ctx.RequestAborted);
            // Any error from RegelAendern is answered with 409.
            return fehler is null ? Results.Json(new { version }) : Results.Json(new { fehler }, statusCode: 409);
        });
        app.MapPost("/api/vorschau/relay/kopplungscode", async (HttpContext ctx) =>
        {
            if (relay.Basis is null) return Aus();
            // The name is taken only when it is a JSON string. Any other value or a missing field
            // gives null.
            var name = (await Lesen<JsonObject>(ctx))?["name"] is JsonValue v && v.TryGetValue<string>(out var n) ? n : null;
            try
            {
                var c = await relay.Kopplungscode(name, ctx.RequestAborted);
                // The expiry is shown as HH:mm in the server's local time.
                return Results.Json(new { code = c.Code, name = name?.Trim() ?? "", ablauf = c.ExpiresAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) });
            }
            catch (Exception e) when (e is RelayException or HttpRequestException or JsonException or ArgumentException or TaskCanceledException)
            { return Results.Json(new { fehler = FamilyRelay.Text(e) }, statusCode: 502); }
        });
        app.MapPost("/api/vorschau/relay/widerruf/{id}", async (string id, HttpContext ctx) =>
        {
            if (relay.Basis is null) return Aus();
            // Requires "bestaetigung": true. A value that is false, missing or not a boolean gives
            // 400.
            if ((await Lesen<JsonObject>(ctx))?["bestaetigung"] is not JsonValue b || !b.TryGetValue<bool>(out var ja) || !ja)
                return Results.Json(new { fehler = "Bestätigung fehlt." }, statusCode: 400);
            return Ergebnis(await relay.Widerrufen(id, ctx.RequestAborted));
        });

        // Relay errors are answered with 502.
        static IResult Ergebnis(string? fehler) => fehler is null ? Results.Json(new { ok = true }) : Results.Json(new { fehler }, statusCode: 502);
    }

    /// <summary>
    /// Der nur lesende Action1-Zugang aus dem Windows-Tresor (Ziel <see cref="Action1Dienst.TresorZiel"/>):
    /// Benutzer = client_id, Geheimnis = client_secret. Null ohne Eintrag oder ausserhalb von Windows.
    /// </summary>
    public static (string client_id, string client_secret)? ReadCredential()
        => Secrets.ReadWithUser(Action1Dienst.TresorZiel) is { User.Length: > 0, Secret.Length: > 0 } c ? (c.User, c.Secret) : null;
}
