using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>Startwerte des Cockpits. Relay, Log, Action1 und Telegram sind optional (null: aus der Konfiguration bzw. aus).</summary>
public sealed record CockpitStart(
    int Port,
    bool Testmodus,
    Konfig Konfig,
    CockpitAuth Auth,
    string DatenOrdner,
    VorschauHost.FamilyRelay? Relay = null,
    ProduktLog? Log = null,
    Action1Dienst? Action1 = null,
    ITelegramSender? Telegram = null);

/// <summary>
/// Das Eltern-Cockpit am Server (Kestrel, nur Loopback) mit Anmeldung: die Oberflaeche der
/// Vorschau mit echten Quellen (Relay, AdGuard, Action1, Telegram), jede Route mit ihrer Rolle aus
/// <see cref="CockpitRouten"/>. Im Testmodus (--test) ohne Tresor und ohne Relay, mit den Mocks.
/// </summary>
public static partial class CockpitHost
{
    /// <summary>Die Konfiguration passt nicht: das Cockpit startet nicht.</summary>
    public sealed class StartFehler(string nachricht) : Exception(nachricht);

    const string TestHinweis = "Im Testmodus nicht eingerichtet.";

    /// <summary>--cockpit [--port N] [--test]: cockpit.json neben der exe, Konten im Benutzerprofil.</summary>
    public static async Task<int> Run(string[] args)
    {
        Konfig konfig;
        try
        {
            // Property names are matched case-insensitively and JSON comments are allowed.
            konfig = JsonSerializer.Deserialize<Konfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cockpit.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })!;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("cockpit.json nicht lesbar: " + e.GetType().Name);
            return 1;
        }
        var i = Array.IndexOf(args, "--port");
        var port = konfig.Port;
        // --port without a value, a non-number, or a number outside 1-65535 ends with 1. Without
        // --port the configured port is used.
        if (i >= 0 && (i + 1 >= args.Length || !int.TryParse(args[i + 1], out port) || port is < 1 or > 65535))
        {
            Console.Error.WriteLine("--port braucht eine Portnummer (1-65535).");
            return 1;
        }
        var test = args.Contains("--test");
        void Warnen(string m) => Console.Error.WriteLine("WARNUNG " + m);
        var log = new ProduktLog(ProduktLog.StandardOrdner, "cockpit");
        var sicherung = new DatenSicherung(DatenSicherung.StandardOrdner, TimeProvider.System);
        var auth = new CockpitAuth(CockpitAuth.StandardOrdner, TimeProvider.System, sicherung, Warnen, log);
        // The data folder is the parent of the account folder.
        var daten = Path.GetDirectoryName(CockpitAuth.StandardOrdner)!;
        WebApplication app;
        try { app = Erstellen(new CockpitStart(port, test, konfig, auth, daten, null, log)); }
        catch (StartFehler e) { Console.Error.WriteLine(e.Message); return 1; }
        // The app is disposed on every path, including a failed start.
        await using (app)
        {
            var code = await HostStart.Starten(app, port, Console.Error);
            if (code != 0) return code;
            Console.WriteLine($"Cockpit: http://127.0.0.1:{port}/" + (test ? "  (TESTMODUS)" : "")
                + (auth.Eingerichtet ? "" : "  Ersteinrichtung: Code in " + auth.EinrichtungscodePfad));
            await app.WaitForShutdownAsync();
        }
        return 0;
    }

    /// <summary>Die taeglich gesicherten Dateien: Personen, Konten, Website-Journal, AdGuard-Soll.</summary>
    public static IEnumerable<string> SicherungsDateien(string datenOrdner, string personenDatei, string kontenDatei) =>
    [
        personenDatei,
        kontenDatei,
        Path.Combine(datenOrdner, "website", "journal", "auftraege.json"),
        new AdGuardSoll(AdGuardVerwaltung.SollOrdner(Path.Combine(datenOrdner, "adguard"))).Datei,
    ];

    /// <summary>Baut das Cockpit (nicht gestartet); eine ungueltige Konfiguration wirft <see cref="StartFehler"/>.</summary>
    public static WebApplication Erstellen(CockpitStart s)
    {
        var k = s.Konfig;
        // Checked before any folder, client or host is created.
        if (KonfigPruefung.Fehler(k) is { Count: > 0 } fehler)
            throw new StartFehler("Konfiguration ungültig: " + string.Join(" ", fehler));
        var uhr = TimeProvider.System;
        // An absolute path, so later combines do not depend on the current directory.
        var daten = Path.GetFullPath(s.DatenOrdner);
        var log = s.Log ?? new ProduktLog(Path.Combine(daten, "log"), "cockpit");
        void Warnen(string m) => log.Schreiben("warnung", m);
        var sicherung = new DatenSicherung(Path.Combine(daten, "sicherungen"), uhr);
        var relay = s.Relay ?? (s.Testmodus ? VorschauHost.FamilyRelay.Aus() : VorschauHost.FamilyRelay.Live());
        var personen = new PersonenJsonStore(Path.Combine(daten, "personen"), k, sicherung: sicherung, warnen: Warnen);

        // AdGuard: im Testmodus Mock und Test-DNS, sonst die API mit dem Schluessel aus dem Tresor.
        var schluessel = s.Testmodus ? null : Secrets.AdGuardSchluessel(false);
        // One client is shared by AdGuard reading, DoH, service blocks and AdGuard management.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        IAdGuardLesen lesen = s.Testmodus
            ? new AdGuardMock(k.AdGuard.KinderServerId)
            : new AdGuardApi(http, k.AdGuard.ApiBase, k.AdGuard.KinderServerId, schluessel ?? "");
        var doh = new Doh(http);
        Func<string, string, CancellationToken, Task<Doh.Antwort>> dohAbfrage = s.Testmodus
            ? (_, name, _) => Task.FromResult(Selbsttest.MockDoh(k, name))
            : (ep, name, ct) => doh.QueryA(ep, name, ct);
        // No key, and always none in test mode, means no kinderApi. The website, AdGuard
        // management and service blocks then run in their "off" form.
        var kinderApi = schluessel is null ? null : new DienstSperrenApi(http, k.AdGuard.ApiBase, k.AdGuard.KinderServerId, schluessel);
        var action1 = s.Action1 ?? Action1Dienst.FuerCockpit(k, s.Testmodus, Warnen);
        var status = new StatusDienst(k, lesen, dohAbfrage, s.Testmodus,
            relay.Basis is null ? null : relay.Geraete, log.Schreiben, action1.UpdatesPruefung);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });
        // With no configuration sources and no args, neither appsettings files nor environment
        // variables can change the host.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection();
        builder.WebHost.UseUrls(HostStart.Adressen(s.Port));
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostedService>(new DatenSicherungsDienst(sicherung,
            () => SicherungsDateien(daten, personen.Datei, s.Auth.KontenDatei), uhr, Warnen));
        var sender = s.Telegram ?? (s.Testmodus ? new KeinTelegram()
            : new TelegramBotSender(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, () => Secrets.Read(TelegramBotSender.TresorEintrag) ?? ""));
        var benachrichtiger = new Benachrichtiger(Path.Combine(daten, "benachrichtigungen"), k.Benachrichtigungen, sender, uhr, log);
        builder.Services.AddSingleton<IHostedService>(new BenachrichtigungsDienst(benachrichtiger,
            new BenachrichtigungsDetektor(benachrichtiger, k, uhr),
            new CockpitBenachrichtigungsQuellen(status, relay, kinderApi, new Action1KritischQuelle(action1)), uhr, log));
        CockpitWebsite? website = null;
        // Website releases need both the AdGuard key and a relay base.
        if (kinderApi is not null && relay.Basis is not null)
        {
            website = CockpitWebsite.Erstellen(relay, kinderApi, Path.Combine(daten, "website"), uhr, uhr, TimeSpan.FromMinutes(1), log: m => log.Schreiben("website", m), warnung: Warnen);
            website.Registrieren(builder.Services);
        }
        var app = builder.Build();

        // Der Ursprung dieser Anfrage (127.0.0.1 oder [::1], vom Schutz geprueft) fuer die Routen mit eigener Ursprungspruefung.
        var ursprung = new AsyncLocal<string?>();
        VorschauHost.Schutz(app, s.Port, true);
        app.Use(async (ctx, next) => { ursprung.Value = "http://" + ctx.Request.Host.Value; await next(); });
        // Registered before MapMehr's middleware, so the /mehr files are served only after login.
        s.Auth.Erzwingen(app);
        s.Auth.Map(app);
        MapMehr(app, s.Testmodus);
        VorschauHost.MapSeite(app, VorschauPage.Seite(true));
        VorschauHost.MapFamily(app, new VorschauHost.FamilySim(() => DateTimeOffset.Now));
        VorschauHost.MapRelay(app, relay);
        app.MapGet("/api/status", async (CancellationToken ct) =>
            Results.Json(await status.Ermitteln(ct), CockpitJson.Default.CockpitStatus));
        app.MapGet("/api/vorschau/geraete", async (CancellationToken ct) => Results.Json(GeraeteSeite(await action1.Lesen(ct))));
        if (s.Testmodus)
        {
            app.MapGet("/api/vorschau/inhalte", () => Results.Json(new { status = "nicht-eingerichtet", hinweis = TestHinweis }));
            CockpitWebsite.MapAus(app, TestHinweis);
        }
        else
        {
            var inhalte = new VorschauInhalte(k);
            app.MapGet("/api/vorschau/inhalte", async (CancellationToken ct) => Results.Json(await inhalte.Status(ct)));
            app.MapPost("/api/vorschau/inhalte", (HttpContext ctx, CancellationToken ct) => inhalte.Aendern(ctx, ct));
            if (website is not null) website.Map(app);
            else CockpitWebsite.MapAus(app, "Website-Freigaben brauchen AdGuard-Schlüssel und Familienverbindung.");
        }
        CockpitSuperadmin.Map(app, s.Auth, relay, s.Testmodus ? new SpeicherDienstzugang() : new TresorDienstzugang());
        AdGuardVerwaltung? verwaltung = null;
        if (kinderApi is not null)
            verwaltung = AdGuardVerwaltung.Erstellen(kinderApi, http, k, schluessel!, Path.Combine(daten, "adguard"), uhr, null, sicherung, Warnen);
        AdGuardVerwaltungHttp.Map(app, verwaltung, s.Testmodus ? TestHinweis : "AdGuard ist auf diesem PC nicht eingerichtet (Schlüssel fehlt).");
        Action1Http.Map(app, action1);
        BenachrichtigungenHttp.Map(app, benachrichtiger, s.Testmodus);
        // The paired agent (AgentCli --agent-pair-local) is read once at start, hence "Cockpit nach
        // Erstkopplung neu starten".
        AgentHttp.Map(app, k, OperatingSystem.IsWindows() ? new AgentBackend(k, new AgentWindowsMetadata(AgentWindows.MetadataPath).Read(),
            new AgentWindowsSecrets()) : null, () => ursprung.Value);
        // One token is shared by the service-block and person routes.
        var token = DienstSperrenHttp.NeuerToken();
        DienstSperrenHttp.Map(app, kinderApi is null || s.Testmodus ? null! : new DienstSperren(kinderApi, k.AdGuard.KinderServerId,
            k.AdGuard.KinderServerName, token, Path.Combine(daten, "dienste-audit")), s.Testmodus, "", token, () => ursprung.Value ?? "");
        PersonenHttp.Map(app, personen, "", token, () => ursprung.Value ?? "");
        return app;
    }

    /// <summary>Die Action1-Geraete in den Feldern, die die Seite liest; ein veralteter Stand steht unter "vorher".</summary>
    static object GeraeteSeite(Action1Uebersicht u)
    {
        var stand = new
        {
            status = u.Status,
            hinweis = u.Hinweis,
            abgerufen = u.AbgerufenUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            geraete = u.Geraete.Select(g => new
            {
                name = g.Name, agentMeldung = g.Status == "online" ? "SUCCESS" : g.StatusRoh, system = g.OsName,
                zuletzt = g.LetzterKontakt, neustart = g.NeustartNoetig,
                gleichnamig = u.Geraete.Count(x => x.Name == g.Name) > 1, kennung = g.Id
            })
        };
        // A stale state is nested under "vorher" so the page can tell it apart.
        return u.Status == "veraltet" ? new { status = u.Status, hinweis = u.Hinweis, vorher = stand } : stand;
    }

    /// <summary>
    /// /mehr fuehrt zum Mehr-Reiter; /mehr/index.html ist das bisherige Cockpit aus wwwroot neben der
    /// exe (im Testmodus mit Testmodus-Banner), /mehr/personen.html mit /personen.js die Personenverwaltung.
    /// Hinter der Anmeldung, ohne eigenen Tabelleneintrag.
    /// </summary>
    static void MapMehr(WebApplication app, bool test)
    {
        app.MapGet("/mehr", () => Results.Redirect("/#mehr"));
        app.Use(async (ctx, next) =>
        {
            var datei = ctx.Request.Path.Value switch
            {
                "/mehr/" or "/mehr/index.html" => Path.Combine("mehr", "index.html"),
                "/mehr/personen.html" => "index.html",
                "/personen.js" => "personen.js",
                _ => null,
            };
            // Non-GET requests and all other paths go on to the rest of the pipeline.
            if (!HttpMethods.IsGet(ctx.Request.Method) || datei is null) { await next(); return; }
            var html = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "wwwroot", datei), ctx.RequestAborted);
            if (datei == "personen.js") { await Results.Content(html, "text/javascript; charset=utf-8").ExecuteAsync(ctx); return; }
            if (!test)
            {
                var a = html.IndexOf("<div id=\"testmodus\"", StringComparison.Ordinal);
                // Cuts from the banner up to the first "</div>" after it; 6 is that tag's length.
                // The banner must not contain a nested div.
                if (a >= 0) html = html.Remove(a, html.IndexOf("</div>", a, StringComparison.Ordinal) + 6 - a);
            }
            // Only the HTML gets this policy: scripts from the own origin only, inline styles
            // allowed, no framing or form posts.
            ctx.Response.Headers.ContentSecurityPolicy = "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; connect-src 'self'; img-src data:; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'none'";
            await Results.Content(html, "text/html; charset=utf-8").ExecuteAsync(ctx);
        });
    }
}
