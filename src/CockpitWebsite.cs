/*
 * Serves an operator-side HTTP preview of website approvals on the shared child filter, and builds
 * the background services behind it. Erstellen puts one audit path and one journal path under a
 * single folder and passes them to every object it creates, so re-blocking, the permanent list and
 * the expiry worker all read and write the same records. Registrieren then hands both hosts to the
 * DI container, and Map adds the routes. The GET route reads the filter settings and returns the
 * lists, status texts, a revision and a token for this instance. The POST route needs that token
 * and revision back before it re-blocks a domain through WebsiteUmsetzung.
 */
using System.Linq;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;

namespace FenvaRix;

/// <summary>
/// Die betreiberseitige Vorschau für „eine genau benannte Website für beide Kinder“.
/// Bewusst neben, nicht in der Suchgerät-Kette: die fail-closed-Kette drückt ja gerade alle
/// Websites weg, eine reine Freigabekette ginge am eigenen Zweck vorbei. Eigener Gerät-Token.
/// Der Filter bleibt die harte Grenze.
/// </summary>
public sealed class CockpitWebsite
{
    /// <summary>Volltext am Pfad – ohne dieses Wort nimmt der Kinderserver keine Freigabe an.</summary>
    public const string Geltung = "beide-kinder";

    /// <summary>
    /// The zone is resolved once, when the class is first used; on a system that lacks this time
    /// zone id the lookup throws and the class cannot be initialised.
    /// </summary>
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");

    private readonly DienstSperrenApi api;
    private readonly TimeProvider zeit;

    public WebsiteUmsetzung Umsetzung { get; }
    public WebsiteUmsetzungHost UmsetzungHost { get; }
    public BrowseAblaufHost AblaufHost { get; }
    /// <summary>
    /// A fresh random value for each instance: 32 bytes become 64 uppercase hex characters. After a
    /// restart the old value no longer matches, and Sperren answers with 403 and a reload hint.
    /// </summary>
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    private CockpitWebsite(
        WebsiteUmsetzung umsetzung,
        WebsiteUmsetzungHost umsetzungHost,
        BrowseAblaufHost ablaufHost,
        DienstSperrenApi api,
        TimeProvider zeit)
    {
        Umsetzung = umsetzung;
        UmsetzungHost = umsetzungHost;
        AblaufHost = ablaufHost;
        this.api = api;
        this.zeit = zeit;
    }

    public static CockpitWebsite Erstellen(
        IWebsiteRelay relay,
        DienstSperrenApi api,
        string ordner,
        TimeProvider zeit,
        TimeProvider ablaufZeit,
        TimeSpan intervall,
        Action<string>? log = null,
        AdGuardListen? listen = null,
        Action<string>? warnung = null)
    {
        // The expiry worker gets the same audit and journal paths as the approval objects, so all
        // of them work on the same files under ordner.
        var auditPfad = Path.Combine(ordner, "audit");
        var auftraegePfad = Path.Combine(ordner, "journal");
        var auftraege = new BrowseAuftraege(api, auditPfad, auftraegePfad, warnung);
        var dauerhaft = new BrowseDauerhaft(api, auditPfad);
        var store = new WebsiteUmsetzungStore(Path.Combine(ordner, "umsetzung"));
        var umsetzung = new WebsiteUmsetzung(relay, api, auftraege, dauerhaft, store, zeit, log);
        // Runs umsetzung.Durchlauf on the caller's interval and clock, while the expiry host below
        // uses its own clock and a fixed one-minute period.
        var umsetzungHost = new WebsiteUmsetzungHost(umsetzung.Durchlauf, zeit, intervall);
        var ablaufHost = new BrowseAblaufHost(
            new BrowseAblaufWorker(api, auditPfad, auftraegePfad, ablaufZeit, listen, warnung),
            ablaufZeit,
            TimeSpan.FromMinutes(1),
            warnung);
        return new CockpitWebsite(umsetzung, umsetzungHost, ablaufHost, api, zeit);
    }

    public void Registrieren(IServiceCollection services)
    {
        // The registered hosts are the same instances this object holds, so the Status properties
        // read by the text helpers belong to the running services.
        services.AddSingleton<IHostedService>(AblaufHost);
        services.AddSingleton<IHostedService>(UmsetzungHost);
    }

    public void Map(WebApplication app)
    {
        // For the exceptions that Status catches, this route still answers with JSON, whose status
        // is "fehler" instead of "live".
        app.MapGet("/api/vorschau/websites", async (CancellationToken ct) => Results.Json(await Status(ct)));
        app.MapPost("/api/vorschau/websites/sperren", (HttpContext ctx, CancellationToken ct) => Sperren(ctx, ct));
    }

    /// <summary>
    /// Wird die Vorschau gar nicht erst eingerichtet, dient dieselbe Adresse eine ehrliche
    /// Erklärung – „nicht eingerichtet“, nicht „noch nicht gebaut“.
    /// </summary>
    public static void MapAus(WebApplication app, string hinweis)
    {
        // Uses the same GET path as Map but adds no POST route, so an app maps either this method
        // or Map.
        app.MapGet("/api/vorschau/websites", () => Results.Json(new { status = "nicht-eingerichtet", hinweis }));
    }

    /// <summary>
    /// Shows Madrid local time without a year. For example, 12:30 UTC in summer (UTC+2) appears as
    /// 14:30, with day and month in front.
    /// </summary>
    private string Zeit(DateTimeOffset t) =>
        TimeZoneInfo.ConvertTime(t, Madrid).ToString("dd.MM. HH:mm");

    /// <summary>
    /// Ehrlich und ohne Fachsprache: Zielbild, was der Filter gerade am Computerschalter
    /// markiert hat, wann zuletzt abgeglichen wurde – und nie eine Zahl, die gleich falsch ist.
    /// </summary>
    private string UmsetzungText()
    {
        var u = UmsetzungHost.Status;
        // Any state other than the three named ones counts as active. With LetzterLauf set and
        // counts 3 and 1, the text reads "aktiv · zuletzt <time> · 3 umgesetzt, 1 nicht
        // umgesetzt". Without LetzterLauf the middle part is dropped.
        return u.Zustand switch
        {
            "Fehler" => u.Hinweis ?? "gestört",
            "NichtGestartet" => "startet …",
            "Gestoppt" => "angehalten",
            _ => $"aktiv{(u.LetzterLauf is { } l ? " · zuletzt " + Zeit(l) : "")}" +
                 $" · {u.Umgesetzt} umgesetzt, {u.Fehlgeschlagen} nicht umgesetzt",
        };
    }

    /// <summary>Der Ablauf läuft innerhalb 60 Sekunden – danach ist die Freigabe aber bereits weg.</summary>
    private string AblaufText(int beschaedigt = 0) => AblaufText(AblaufHost.Status, beschaedigt);

    internal static string AblaufText(WebsiteAblaufHostStatus s, int beschaedigt = 0)
    {
        // The warning about damaged marker lines is placed in front of whatever the state text is,
        // including the active one.
        var hinweis = beschaedigt > 0
            ? $"{beschaedigt} beschädigte Markerzeile(n) befristeter Website-Freigaben übersprungen (z. B. im AdGuard-Dashboard bearbeitet) – " +
              "diese laufen nicht automatisch ab; Wieder sperren und neue befristete Freigaben sind bis zur Korrektur gesperrt. "
            : "";
        // For Gesperrt with Fehlercode 409 the text becomes "angehalten (Fehler 409) – ein Auftrag
        // ist ungewiss …, befristete Freigaben laufen nicht automatisch ab. Bitte prüfen lassen."
        // Any code other than 409 or 502 gets the journal message.
        return hinweis + s.Zustand switch
        {
            "Gesperrt" => $"angehalten (Fehler {s.Fehlercode}) – " + s.Fehlercode switch
            {
                409 => "ein Auftrag ist ungewiss oder ein Durchlauf lief gleichzeitig",
                502 => "ein Durchlauf wurde nicht sicher abgeschlossen",
                _ => "Auftragsjournal nicht sicher lesbar/speicherbar oder voll",
            } + ", befristete Freigaben laufen nicht automatisch ab. Bitte prüfen lassen.",
            "NichtGestartet" => "startet …",
            "Gestoppt" => "angehalten",
            _ => "aktiv (befristete Freigaben werden zum Ablauf entfernt)",
        };
    }

    private async Task<object> Status(CancellationToken ct)
    {
        try
        {
            var settings = await api.Einstellungen(ct);
            // Counts unreadable marker lines into beschaedigt; the same number goes into the
            // response and into the expiry text.
            var freigaben = BrowseAdGuard.BefristeteAnzeige(settings, out var beschaedigt);
            // Temporary approvals whose end has already passed are hidden, even if the expiry
            // worker has not removed them yet. Token and revision are handed to the page so that
            // it can send both back when re-blocking.
            return new
            {
                status = "live",
                geltung = Geltung,
                token = Token,
                revision = DienstSperren.Revision(settings),
                hinweis = "Gilt für beide Kinder (gemeinsamer Kinderserver), nicht nur für das Kind, das gefragt hat.",
                dauerhaft = BrowseDauerhaft.Liste(settings).Select(x => new { id = x.Id, domain = x.Domain }).ToList(),
                befristet = freigaben
                    .Where(x => x.Bis > zeit.GetUtcNow())
                    .Select(x => new { id = x.Id, domain = x.Domain, bis = x.Bis, bisText = Zeit(x.Bis) })
                    .ToList(),
                beschaedigt,
                umsetzung = UmsetzungText(),
                ablauf = AblaufText(beschaedigt),
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException
            or JsonException or InvalidOperationException or NullReferenceException)
        {
            // Without readable settings there is no count of damaged lines, so AblaufText runs
            // with zero.
            return new { status = "fehler", hinweis = "Kinderfilter gerade nicht lesbar. Es wurde nichts geändert.", umsetzung = UmsetzungText(), ablauf = AblaufText() };
        }
    }

    /// <summary>Nur nach dauerhaft zu einer ausdrücklichen Bestätigung.</summary>
    private sealed record SperrBody(string? FreigabeId, string? Domain, string? Revision, bool Bestaetigung);

    private async Task<IResult> Sperren(HttpContext ctx, CancellationToken ct)
    {
        // FixedTimeEquals does not stop at the first differing byte, and it returns false for
        // inputs of different length, so a missing or shortened header fails.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(ctx.Request.Headers["X-Token"].ToString()), Encoding.UTF8.GetBytes(Token)))
        {
            return Results.Json(new { hinweis = "Seite neu laden." }, statusCode: StatusCodes.Status403Forbidden);
        }
        // A request without Content-Length, such as a chunked one, has a null length that matches
        // no pattern and is rejected. An empty body or one above 1024 bytes is rejected as well.
        if (ctx.Request.ContentLength is not (> 0 and <= 1024) || !ctx.Request.HasJsonContentType())
        {
            return Results.Json(new { hinweis = "Ungültige Anfrage." }, statusCode: StatusCodes.Status400BadRequest);
        }

        SperrBody? body;
        try
        {
            // Deserialisation can still return null, for example for a JSON literal null, which
            // the check below catches.
            body = await JsonSerializer.DeserializeAsync<SperrBody>(ctx.Request.Body, ScreenTimeJson.Options, ct);
        }
        catch (JsonException)
        {
            return Results.Json(new { hinweis = "Ungültige Anfrage." }, statusCode: StatusCodes.Status400BadRequest);
        }
        // All three strings and an explicit true confirmation are required, and an incomplete body
        // is rejected before the filter is touched.
        if (body is null || !body.Bestaetigung || body.FreigabeId is null || body.Domain is null || body.Revision is null)
        {
            return Results.Json(new { hinweis = "Wieder sperren braucht eine ausdrückliche Bestätigung." }, statusCode: StatusCodes.Status400BadRequest);
        }

        try
        {
            // The revision read through the GET route is passed on unchanged; the true argument
            // carries the confirmation already checked above.
            var ergebnis = await Umsetzung.WiederSperren(body.FreigabeId, body.Domain, body.Revision, true, ct);
            return Results.Json(new { ergebnis.Verifiziert, hinweis = $"„{body.Domain}“ wieder gesperrt – gilt sofort am Kinderfilter für alle Kinder." });
        }
        catch (DienstFehler fehler)
        {
            // Service errors keep their own status code and message.
            return Results.Json(new { hinweis = fehler.Message }, statusCode: fehler.StatusCode);
        }
    }
}
