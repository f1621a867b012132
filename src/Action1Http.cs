/*
 * Serves the Action1 page. The HTML and script are read once from embedded assembly resources when
 * the routes are mapped, then returned from memory on every request, while the JSON route runs a
 * fresh read through the service on each call. Only the page gets the restrictive content policy.
 * All three responses forbid caching, and the two static ones also forbid MIME sniffing.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvaRix;

/// <summary>
/// Endpunkte für die Action1-Seite des Cockpit. Nur Lesezugriffe.
/// </summary>
public static class Action1Http
{
    /// <summary>Die Ansichten holen nur von sich selbst; keine Stile oder Bilder von außen.</summary>
    public const string Csp =
        "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; connect-src 'self'; img-src data:; " +
        "frame-ancestors 'none'; base-uri 'none'; form-action 'none'";

    internal static string Ressource(string name)
    {
        // A missing resource makes Map itself throw rather than serve an empty page; "action1.js"
        // is looked up as "FenvaRix.Action1Ui.action1.js".
        using var stream = typeof(Action1Http).Assembly.GetManifestResourceStream(Ressourcenname(name))
            ?? throw new InvalidOperationException("Action1-Oberfläche fehlt: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static void Map(WebApplication app, Action1Dienst dienst)
    {
        var html = Ressource("action1.html");
        var js = Ressource("action1.js");

        app.MapGet("/action1", (HttpContext ctx) =>
        {
            ctx.Response.Headers.ContentSecurityPolicy = Csp;
            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.Headers.XContentTypeOptions = "nosniff";
            return Results.Content(html, "text/html; charset=utf-8");
        });
        app.MapGet("/action1.js", (HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.Headers.XContentTypeOptions = "nosniff";
            return Results.Content(js, "text/javascript; charset=utf-8");
        });

        app.MapGet("/api/action1/geraete", async (HttpContext ctx, CancellationToken ct) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            // Each call runs a full read, which costs Action1 requests unless the cache answers,
            // and the request token lets a closed connection cancel that round.
            return Results.Json(await dienst.Lesen(ct));
        });
    }

    private static string Ressourcenname(string datei) => "FenvaRix.Action1Ui." + datei;
}
