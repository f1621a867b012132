using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>
/// Die Seite, die ein gesperrtes Gerät zeigt. Statt der Seite 'Verbindung abgelehnt' steht hier
/// freundlich, was los ist, und wie es weitergeht: noch eine Minute, oder die Eltern um mehr Zeit bitten.
///
/// Ein kleiner Server auf 127.0.0.1 im Waechterprozess des Kindes; die Zahlen liefert der Waechter ueber
/// <see cref="ISperrseitenAktionen"/>.
///
/// Die Seite ist nur unter einem geheimen Zugangsweg erreichbar, Anfragen an andere Adressen oder von
/// fremden Seiten werden geblockt (Host/Origin).
/// </summary>
public sealed class WaechterSperrseite : IAsyncDisposable
{
    /// <summary>
    /// Upper bound in bytes on the declared Content-Length of every POST; the payloads are a short
    /// app name, exe name, address or note. Kestrel's own body limit set in StartenAsync is 4096,
    /// so this is the tighter bound, and it is checked against the header before any byte of the
    /// body is read. A request declaring 2000 bytes is refused with 400 even though Kestrel would
    /// accept it.
    /// </summary>
    private const int MaxBody = 1024;

    /// <summary>
    /// Sent with every response that passes the Host check. It allows scripts, styles and fetches
    /// only from the same origin, so the pages can't use inline script and load seite.js, web.js
    /// and kind.js as separate files; base tags, form posts and framing are blocked. Because
    /// style-src 'self' also covers style attributes, the stylesheet provides width classes instead
    /// of inline widths.
    /// </summary>
    public const string Csp = "default-src 'none'; script-src 'self'; style-src 'self'; connect-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    /// <summary>
    /// The hosted application; built and started in StartenAsync, stopped and disposed in
    /// DisposeAsync, and the source of the listening URL that gives Port.
    /// </summary>
    private readonly WebApplication app;
    /// <summary>
    /// Lowercase hex of the 32 random bytes, always 64 characters; it is the second path segment of
    /// every reachable address and is compared in Bearbeiten.
    /// </summary>
    private readonly string tokenText;
    private string? host, origin;

    /// <summary>
    /// Port the server actually listens on. It is 0 until StartenAsync reads it after the start,
    /// and the three Url methods return an empty string in that state.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// Private, so instances come only from StartenAsync, which is the only place that sets Port,
    /// host and origin; an instance made any other way would refuse every request.
    /// </summary>
    private WaechterSperrseite(WebApplication app, byte[] token)
    {
        this.app = app;
        // Example: 32 bytes give 64 hex characters, so a valid path starts with "/s/", then those
        // 64 characters and a slash, 68 characters in all. The comparison in Bearbeiten is byte by
        // byte on this lowercase form, so an address that carries the token in uppercase letters
        // gets 404.
        tokenText = Convert.ToHexStringLower(token);
    }

    /// <summary>Die Adresse der Sperrseite fuer eine App; leer, solange der Server nicht laeuft.</summary>
    public string Url(string app) => Port == 0 ? "" : $"http://127.0.0.1:{Port}/s/{tokenText}/?app={Uri.EscapeDataString(ScreenTimePolicy.NormalizeApp(app))}";

    /// <summary>Zugang zum Website-Anfrageformular: "Website anfragen" direkt an der Sperre.</summary>
    public string WebUrl() => Port == 0 ? "" : $"http://127.0.0.1:{Port}/s/{tokenText}/web";

    /// <summary>Zugang zur Kinderansicht: uebers Sperrfenster erreichbar.</summary>
    public string KindUrl() => Port == 0 ? "" : $"http://127.0.0.1:{Port}/s/{tokenText}/kind";

    /// <summary>
    /// Builds, starts and returns the server; the caller owns the returned object and disposes it
    /// to stop the server. The order matters: the port is known only after StartAsync has bound the
    /// socket, and host and origin are derived last. Requests that arrive in between are answered
    /// with 421 through the null check in Bearbeiten.
    /// </summary>
    public static async Task<WaechterSperrseite> StartenAsync(ISperrseitenAktionen aktionen)
    {
        // The slim builder registers a reduced set of services; the empty Args array keeps the
        // process's command line out of the configuration.
        var b = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        // Removes the default configuration sources, such as settings files and environment
        // variables, so nothing outside this method can change the URL, the Kestrel limits or the
        // logging set below. The empty in-memory source leaves a configuration with no values.
        b.Configuration.Sources.Clear();
        b.Configuration.AddInMemoryCollection();
        // Port 0 makes the operating system assign a free port; the real number is read back from
        // app.Urls after the start.
        b.WebHost.UseUrls("http://127.0.0.1:0"); // nur diese Maschine, ein freier Port
        // A Kestrel-wide body limit of 4096 bytes stands behind the MaxBody check, and responses
        // go out without a Server header.
        b.WebHost.ConfigureKestrel(o => { o.Limits.MaxRequestBodySize = 4096; o.AddServerHeader = false; });
        // With every logging provider removed, this host writes no log output, including for
        // failed requests.
        b.Logging.ClearProviders();

        // The token comes from the cryptographic random generator, so no other state of the
        // process lets anyone derive the path.
        var seite = new WaechterSperrseite(b.Build(), RandomNumberGenerator.GetBytes(32));
        // Run adds a terminal handler: every request, whatever its path or method, goes through
        // Bearbeiten with the actions object captured here.
        seite.app.Run(ctx => seite.Bearbeiten(ctx, aktionen));
        // Binds the socket and starts accepting requests; only after this call does app.Urls hold
        // the assigned port.
        await seite.app.StartAsync();
        seite.Port = new Uri(seite.app.Urls.First()).Port;
        // Set only after Port; until this assignment Bearbeiten answers every request with 421.
        seite.host = $"127.0.0.1:{seite.Port}";
        seite.origin = "http://" + seite.host;
        return seite;
    }

    /// <summary>Die Texte der Sperrseite unter dem geheimen Zugangsweg /s/&lt;token&gt;/.</summary>
    private async Task Bearbeiten(HttpContext ctx, ISperrseitenAktionen aktionen)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        // DNS-Rebinding: was nicht von dieser Maschine kommt oder unter fremdem Namen anklopft, wird geblockt.
        if (host == null || ctx.Connection.RemoteIpAddress is not { } remote || !System.Net.IPAddress.IsLoopback(remote) || req.Host.Value != host)
        { res.StatusCode = 421; return; }
        // These headers are set after the loopback and Host check and before the token check, so
        // the 404, 400, 403, 405 and 409 answers carry them too. The CSP is the same constant for
        // the HTML pages and the JSON replies.
        res.Headers["Content-Security-Policy"] = Csp;
        // The browser sends no Referer header from these pages, so the token path doesn't travel
        // with any request the page causes.
        res.Headers["Referrer-Policy"] = "no-referrer";
        // Browsers must use the declared content types, so the scripts and stylesheet run only as
        // what Senden labels them.
        res.Headers["X-Content-Type-Options"] = "nosniff";
        // Together with frame-ancestors in the CSP, this stops other pages from embedding these
        // pages in a frame.
        res.Headers["X-Frame-Options"] = "DENY";
        // Pages and status JSON are never cached; each poll gets fresh figures, and the token path
        // isn't kept in a browser cache.
        res.Headers.CacheControl = "no-store";

        // Der geheime Zugangsweg vor jeder weiteren Auskunft; ohne ihn: 404, kein Unterschied zu 'nicht da'.
        var pfad = req.Path.Value ?? "";
        // Three checks run first, in this order: the prefix, a length of at least 3 + 64 + 1, and
        // a slash right after the token, so the substring and the index can't run past the end.
        // Example: "/s/<token>" alone has 67 characters and gets 404, while "/s/<token>/" has 68
        // and passes with an empty rest. FixedTimeEquals then compares two 64-byte arrays in time
        // that doesn't depend on where they differ. Any path without the exact token gets the same
        // 404 as an unknown path.
        if (!pfad.StartsWith("/s/", StringComparison.Ordinal) || pfad.Length < 3 + tokenText.Length + 1 || pfad[3 + tokenText.Length] != '/'
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(pfad.Substring(3, tokenText.Length)), Encoding.ASCII.GetBytes(tokenText)))
        { res.StatusCode = 404; return; }
        // Everything after "/s/<token>/", e.g. "seite.css", "kind/status", or "" for the lock page
        // itself; the query string isn't part of Path and stays in req.Query.
        var rest = pfad[(3 + tokenText.Length + 1)..];

        // GET serves the fixed pages, the stylesheet, the scripts and the status JSON. The Origin,
        // header, content-type and length checks further down apply to POST only.
        if (HttpMethods.IsGet(req.Method))
        {
            // Matching is exact and case-sensitive, so "Seite.css" or "kind/" falls through to the
            // default 404.
            switch (rest)
            {
                // The lock page. Url() points here with ?app=, and because the address ends in a
                // slash, the page's relative links to seite.css, seite.js, web and kind resolve
                // below the token path. The HTML is the same for every app; only the script reads
                // the app name.
                case "":
                    await Senden(res, "text/html; charset=utf-8", SeiteHtml);
                    return;
                // One stylesheet for all three pages; each page links it by this relative name.
                case "seite.css":
                    await Senden(res, "text/css; charset=utf-8", SeiteCss);
                    return;
                // Script of the lock page; it reads app from the page's own query string and polls
                // status.
                case "seite.js":
                    await Senden(res, "text/javascript; charset=utf-8", SeiteJs);
                    return;
                case "web":
                    // Das Anfrageformular fuer gesperrte Websites, eigene Seite.
                    await Senden(res, "text/html; charset=utf-8", WebHtml);
                    return;
                // Script of the website request form; it polls web/status and posts to
                // web/anfrage.
                case "web.js":
                    await Senden(res, "text/javascript; charset=utf-8", WebJs);
                    return;
                // Returns the website requests wrapped as { anfragen: [...] }; web.js reads that
                // property and uses an empty list when it is missing.
                case "web/status":
                    await res.WriteAsJsonAsync(new { anfragen = aktionen.WebsiteStatus() }, ScreenTimeJson.Options);
                    return;
                case "kind":
                    // Kinderansicht, erreichbar uebers Sperrfenster; zeigt den Stand des PC-Zeitlimits und bittet um mehr Zeit.
                    await Senden(res, "text/html; charset=utf-8", KindHtml);
                    return;
                // Script of the child overview; it polls kind/status and posts to kind/mehr-zeit
                // and kind/programm.
                case "kind.js":
                    await Senden(res, "text/javascript; charset=utf-8", KindJs);
                    return;
                // Combines three sources into one reply for the overview: Uebersicht for the time
                // state, Bereich for schedule, blocked programs, requests, activity and week, and
                // WebsiteStatus for the websites.
                case "kind/status":
                    {
                        // Alles fertig vom Waechter; die Kinderansicht rechnet nicht selbst.
                        var u = aktionen.Uebersicht();
                        // Read right after Uebersicht; the two calls are separate, so the reply
                        // joins two readings taken one after the other.
                        var b = aktionen.Bereich();
                        // Enum values go out as their names (Grund, AnfrageStatus, each request's
                        // Status), which kind.js compares with strings such as 'Budget' or
                        // 'Pending'. AnfrageStatus and fenster become null when there is no
                        // request or no current window. kind.js reads the explicitly lowercase
                        // members by those names. hatZeitplan carries u.Zeitplan, while the
                        // Zeitplan member carries the list from Bereich that the script reads as
                        // zeitplan.
                        await res.WriteAsJsonAsync(new
                        {
                            u.Regel, u.Gesperrt, Grund = u.Grund.ToString(), u.RestSekunden, u.GenutztSekunden, u.BudgetMinuten, u.ExtraMinuten,
                            u.AndereSekunden, u.AnfrageOffen, AnfrageStatus = u.AnfrageStatus?.ToString(), u.ZustimmungWirkt,
                            Zeitplan = b.Zeitplan.Select(z => new { z.Art, z.Name, z.Von, z.Bis }),
                            Programme = b.Programme.Select(p => new { p.Exe, p.Name }),
                            Anfragen = b.Anfragen.Select(a => new { a.Art, a.App, Status = a.Status.ToString(), am = a.Am, a.Gueltig, a.Vorgemerkt }),
                            Websites = aktionen.WebsiteStatus(),
                            name = u.Name,
                            fenster = u.Fenster == null ? null : new { u.Fenster.Name, u.Fenster.Von, u.Fenster.Bis },
                            hatZeitplan = u.Zeitplan,
                            wiederFrei = u.WiederFrei,
                            verbindung = u.Verbindung,
                            anfrageVorgemerkt = u.AnfrageVorgemerkt,
                            arten = u.Arten,
                            b.Aktivitaet,
                            b.Woche,
                            u.EigeneSekunden,
                            andereStand = u.AndereStand,
                            b.PlanStand,
                            // Dieselbe Meldung wie die Sperrseite und das Sperrfenster, fertig vom Waechter.
                            u.Meldung
                        }, ScreenTimeJson.Options);
                        return;
                    }
                // Status of one app, requested by the lock page on load and every five seconds.
                case "status":
                    {
                        // Query["app"].ToString() gives an empty string when the parameter is
                        // missing, so the pattern always binds and GueltigeApp does the refusing.
                        // A missing or empty value, one over 260 characters, or one with control
                        // characters all get 400.
                        if (req.Query["app"].ToString() is not { } app || !GueltigeApp(app)) { res.StatusCode = 400; return; }
                        // The object from the actions goes out as it is; seite.js reads gesperrt,
                        // grund, app, nochEineMinuteMoeglich, anfrageOffen, anfrageStatus,
                        // zustimmungWirkt, wiederFrei and meldung from it.
                        await res.WriteAsJsonAsync(aktionen.Status(app), ScreenTimeJson.Options);
                        return;
                    }
                // Any other path below the token gets 404, including paths that exist only for
                // POST, such as "mehr-zeit".
                default:
                    res.StatusCode = 404;
                    return;
            }
        }

        // Past this line only POST remains. It must then carry the exact Origin, X-Waechter: 1 and
        // a JSON content type, or it gets 403; a missing Origin compares as an empty string and
        // fails. The declared length must be 1 to 1024 bytes, so a chunked body without
        // Content-Length gets 400. HEAD and every other method get 405 with no body.
        if (!HttpMethods.IsPost(req.Method)) { res.StatusCode = 405; return; }
        // Handlungen nur von dieser Seite: eine fremde Seite kann weder den eigenen Anfragekopf mitsenden
        // noch ohne Vorabfrage eine JSON-Anfrage herstellen.
        if (req.Headers.Origin.ToString() != origin || req.Headers["X-Waechter"] != "1"
            || !(req.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        { res.StatusCode = 403; return; }
        // Die Daten sind winzig (App-Name, Nachricht); ohne Angabe oder ueber 1 KiB: Antrag ablehnen, statt zu bearbeiten.
        if (req.ContentLength is not (> 0 and <= MaxBody)) { res.StatusCode = 400; return; }

        // These three paths are matched before the generic Aktion parsing because their bodies
        // have other shapes, and each handler reads the request body itself. The body stream can
        // be read only once, so parsing it as Aktion first would leave nothing for them. They
        // still pass the Origin, header and length checks above like every POST.
        if (rest == "web/anfrage") { await WebsiteAnfrage(req, res, aktionen); return; }
        if (rest == "kind/mehr-zeit") { await KindMehrZeit(req, res, aktionen); return; }
        if (rest == "kind/programm") { await KindProgramm(req, res, aktionen); return; }

        // Body of the lock page's two actions; seite.js sends { app } for the extra minute and {
        // app, notiz } for more time.
        Aktion? a;
        // Malformed JSON or a failed body read gives 400; no other exception is caught here.
        try { a = await JsonSerializer.DeserializeAsync<Aktion>(req.Body, ScreenTimeJson.Options); }
        catch (Exception ex) when (ex is JsonException or BadHttpRequestException) { res.StatusCode = 400; return; }
        // a is null when the body is the JSON literal null. App is declared non-nullable but is
        // null at run time when the property is absent, and GueltigeApp rejects that case as well.
        if (a == null || !GueltigeApp(a.App)) { res.StatusCode = 400; return; }

        // The state before the action decides whether the action is allowed; the success replies
        // ask for Status again, so the page receives the state after the change.
        var status = aktionen.Status(a.App);
        // This switch runs only after a valid body, so an unknown POST path with a malformed body
        // gets 400 rather than 404.
        switch (rest)
        {
            case "noch-eine-minute":
                // Both conditions must hold: the status must offer the extra minute and
                // NochEineMinute must return true. Because of the short-circuit, NochEineMinute
                // isn't called when the status already says no. Either failure gives 409 with a
                // fehler text; seite.js shows its own sentence then, since its senden returns null
                // for any non-OK reply.
                if (!status.NochEineMinuteMoeglich || !aktionen.NochEineMinute(a.App))
                    await Konflikt(res, "Noch eine Minute ist gerade nicht möglich.");
                else
                    await res.WriteAsJsonAsync(aktionen.Status(a.App), ScreenTimeJson.Options);
                return;
            // More time is asked for only when the app is blocked and the block isn't a program
            // block, which more time can't lift.
            case "mehr-zeit":
                // An unblocked app gets 409 and no request is created.
                if (!status.Gesperrt)
                {
                    await Konflikt(res, "Diese App ist nicht gesperrt.");
                    return;
                }
                // Programmsperre: die Eltern haben dieses Programm auf diesem PC gesperrt - mehr Zeit hilft da nicht.
                if (status.Grund == BlockReason.Program)
                {
                    // seite.js sends program blocks to kind/programm instead when its displayed
                    // state marks them as program blocks, so this answer mainly catches other
                    // callers.
                    await Konflikt(res, "Dieses Programm haben deine Eltern auf diesem PC gesperrt. Mehr Zeit hilft hier nicht.");
                    return;
                }
                {
                    // Creates the request. The reply holds its Id and a fresh Status, which
                    // seite.js renders through r.status, so the button and note field switch to
                    // the open-request state at once.
                    var anfrage = aktionen.MehrZeitBitten(a.App, a.Notiz);
                    // Mit dem neuen Stand der Seite antworten: das Kind sieht sofort, dass die Anfrage bei den Eltern ist.
                    await res.WriteAsJsonAsync(new { Anfrage = anfrage.Id, Status = aktionen.Status(a.App) }, ScreenTimeJson.Options);
                }
                return;
            // Unknown POST paths below the token get 404.
            default:
                res.StatusCode = 404;
                return;
        }
    }

    /// <summary>Eine Website anfragen. Bedienfehler (Domain falsch, Duplikat, Wartung...) kommen als 400/409, nicht als Absturz.</summary>
    private static async Task WebsiteAnfrage(HttpRequest req, HttpResponse res, ISperrseitenAktionen aktionen)
    {
        // Body sent by web.js: { adresse, notiz }.
        WebAktion? a;
        // A malformed body or failed read gives 400 without a fehler text; web.js then falls back
        // to its generic sentence.
        try { a = await JsonSerializer.DeserializeAsync<WebAktion>(req.Body, ScreenTimeJson.Options); }
        catch (Exception ex) when (ex is JsonException or BadHttpRequestException) { res.StatusCode = 400; return; }
        // This is a shape check only. The address must be present and at most 300 characters; an
        // empty string passes here and is left to WebsiteAnfragen. The note must be absent or at
        // most 500 characters. A null body, a missing address, a 301-character address and a
        // 501-character note all get the same 400 with the text asking for an address.
        if (a is not { Adresse: { Length: <= 300 }, Notiz: null or { Length: <= 500 } })
        { res.StatusCode = 400; await res.WriteAsJsonAsync(new { fehler = "Bitte eine Webadresse eingeben." }); return; }
        // WebsiteAnfragen does the real checking and reports failures as exceptions; the two catch
        // blocks turn them into 400 and 409 with a fehler text that web.js shows unchanged. Other
        // exception types aren't caught here.
        try
        {
            // The new entry; web.js shows its domain and text in the status line under the form.
            var eintrag = aktionen.WebsiteAnfragen(a.Adresse, a.Notiz);
            // The reply carries the whole refreshed list, so the page redraws at once instead of
            // waiting for its next poll.
            await res.WriteAsJsonAsync(new { anfrage = eintrag, anfragen = aktionen.WebsiteStatus() }, ScreenTimeJson.Options);
        }
        catch (ArgumentException ex)
        {
            // 'Das ist keine Webadresse, die sich freischalten laesst. (Parameter ...)' - Parameter-Hinweis weg.
            res.StatusCode = 400;
            // ArgumentException adds " (Parameter '…')" to its message when a parameter name is
            // set. Splitting at the first occurrence keeps only the sentence before it, e.g.
            // "Keine Webadresse. (Parameter 'x')" becomes "Keine Webadresse."; a message without
            // that suffix passes unchanged.
            await res.WriteAsJsonAsync(new { fehler = ex.Message.Split(" (Parameter", 2)[0] });
        }
        catch (InvalidOperationException ex)
        {
            // 409 with the exception's message as the fehler text shown on the form.
            await Konflikt(res, ex.Message); // Duplikat, offene Anfrage, Wartung
        }
    }

    /// <summary>Die Kinderansicht: um mehr Zeit bitten. Wie mehr-zeit auf der Sperrseite, aber ohne Appname -
    /// die Kinderansicht bittet um die eigene PC-Zeit ("").</summary>
    private static async Task KindMehrZeit(HttpRequest req, HttpResponse res, ISperrseitenAktionen aktionen)
    {
        // Body sent by kind.js: { notiz }, with no app field.
        KindAktion? a;
        // A malformed body or failed read gives 400; kind.js then shows its generic sentence.
        try { a = await JsonSerializer.DeserializeAsync<KindAktion>(req.Body, ScreenTimeJson.Options); }
        catch (Exception ex) when (ex is JsonException or BadHttpRequestException) { res.StatusCode = 400; return; }
        // A null body or a note over 500 characters gives 400; a missing note is allowed.
        if (a is not { Notiz: null or { Length: <= 500 } }) { res.StatusCode = 400; return; }
        // The overall Gesperrt of the overview decides, not the state of one app. The request is
        // only possible once the PC time as a whole is blocked; otherwise the reply is 409 with a
        // sentence that kind.js shows.
        if (!aktionen.Uebersicht().Gesperrt)
        { await Konflikt(res, "Du hast gerade noch Zeit. Bitten kannst du, sobald sie aufgebraucht ist."); return; }
        // The empty app name stands for the child's own PC time.
        var anfrage = aktionen.MehrZeitBitten("", a.Notiz);
        // Uebersicht is read again after the request, so vorgemerkt reflects the request just
        // created. On success kind.js doesn't read these fields; it sets its sent flag and reloads
        // kind/status.
        await res.WriteAsJsonAsync(new { anfrage = anfrage.Id, vorgemerkt = aktionen.Uebersicht().AnfrageVorgemerkt }, ScreenTimeJson.Options);
    }

    /// <summary>Die Kinderansicht: ein gesperrtes Programm zur Freigabe beantragen. Der Waechter prueft alles neu;
    /// hier nur die enge Form (exe-Name ohne Pfadzeichen, kurze Notiz).</summary>
    private static async Task KindProgramm(HttpRequest req, HttpResponse res, ISperrseitenAktionen aktionen)
    {
        // Body sent by kind.js as { exe } and by seite.js as { exe, notiz }.
        ProgrammAktion? a;
        // A malformed body or failed read gives 400; the scripts then show their generic sentence.
        try { a = await JsonSerializer.DeserializeAsync<ProgrammAktion>(req.Body, ScreenTimeJson.Options); }
        catch (Exception ex) when (ex is JsonException or BadHttpRequestException) { res.StatusCode = 400; return; }
        // exe must have 1 to 100 characters and no control characters and none of '/', ':' or
        // '\\'. A bare file name such as "spiel.exe" passes, while "C:\\Spiele\\spiel.exe" or
        // "../x" is refused. The note may be missing or up to 500 characters. These are form
        // checks only; ProgrammBitten decides whether the request is possible.
        if (a is not { Exe: { Length: > 0 and <= 100 } exe }
            || exe.Any(c => char.IsControl(c) || c is '/' or ':' or '\\')
            || a.Notiz is not null and { Length: > 500 })
        { res.StatusCode = 400; return; }
        // The result carries either the created Anfrage or, when none was created, an optional
        // Fehler text.
        var bitte = aktionen.ProgrammBitten(exe, a.Notiz);
        // No request created: the reply is 409 with the actions' text, or a fixed sentence when
        // the actions gave none.
        if (bitte.Anfrage is null)
        {
            await Konflikt(res, bitte.Fehler ?? "Die Bitte konnte nicht angelegt werden.");
            return;
        }
        // vorgemerkt is true only when a Verbindung object exists and reports not connected; a
        // null Verbindung counts as not queued. kind.js uses this to choose between the queued
        // sentence and the one saying the request is with the parents.
        await res.WriteAsJsonAsync(new { anfrage = bitte.Anfrage.Id, vorgemerkt = aktionen.Uebersicht().Verbindung is { Verbunden: false } }, ScreenTimeJson.Options);
    }

    /// <summary>
    /// Form check for app names from the query or the body: 1 to 260 characters, not empty after
    /// ScreenTimePolicy.NormalizeApp, and no control characters. Null fails the first pattern
    /// before NormalizeApp runs, so callers can pass the raw value.
    /// </summary>
    private static bool GueltigeApp(string? app) => app is { Length: > 0 and <= 260 } && ScreenTimePolicy.NormalizeApp(app).Length > 0 && !app.Any(char.IsControl);

    /// <summary>
    /// The content type is set before the first write, because the headers go out with it; the
    /// status stays at its default of 200.
    /// </summary>
    private static Task Senden(HttpResponse res, string type, string text) { res.ContentType = type; return res.WriteAsync(text); }

    /// <summary>
    /// Used for every refused action: status 409 and { fehler: text }, the property the scripts
    /// read to show the reason.
    /// </summary>
    private static Task Konflikt(HttpResponse res, string text) { res.StatusCode = 409; return res.WriteAsJsonAsync(new { fehler = text }); }

    /// <summary>Eine Website anfragen: die Adresse und eine freiwillige Notiz, mehr nicht.</summary>
    private sealed record WebAktion(string? Adresse, string? Notiz);

    /// <summary>Die Kinderansicht um mehr Zeit bitten: nur die freiwillige Notiz, kein Appname.</summary>
    private sealed record KindAktion(string? Notiz);

    /// <summary>Ein gesperrtes Programm beantragen: der exe-Name und die freiwillige Notiz, mehr nicht.</summary>
    private sealed record ProgrammAktion(string? Exe, string? Notiz);

    /// <summary>Eine Entscheidung des Anhaltens: um eine einzelne Minute weiterlaufen oder um mehr Zeit bitten.</summary>
    private sealed record Aktion(string App, string? Notiz);

    /// <summary>
    /// Stops the host with up to three seconds for running requests, then disposes it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A cancellation when the three seconds run out is swallowed, so the disposal below still
        // runs.
        try { await app.StopAsync(TimeSpan.FromSeconds(3)); } catch (OperationCanceledException) { }
        await app.DisposeAsync();
    }

    /// <summary>
    /// Lock page markup. The version is interpolated at compile time, which requires it to be a
    /// constant. There is no inline script or style, which the CSP would block; seite.js loads with
    /// defer and fills the elements by id: titel, text, wieder, app, notizfeld, notiz, bitten,
    /// minute and info. The textarea allows 200 characters, below the 500 the server accepts. Both
    /// links are relative and resolve below the token path.
    /// </summary>
    internal const string SeiteHtml = $"""
<!doctype html>
<html lang="de"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>Zeitlimit</title><link rel="stylesheet" href="seite.css"><script src="seite.js" defer></script></head>
<body><main>
<div class="icon" aria-hidden="true"><svg viewBox="0 0 24 24" width="56" height="56"><path fill="currentColor" d="M6 2h12v2h-1v3.6a5 5 0 0 1-2.1 4.1L13.7 12l1.2.3A5 5 0 0 1 17 16.4V20h1v2H6v-2h1v-3.6a5 5 0 0 1 2.1-4.1l1.2-.3-1.2-.3A5 5 0 0 1 7 7.6V4H6V2zm3 2v3.6a3 3 0 0 0 1.3 2.5L12 11l1.7-.9A3 3 0 0 0 15 7.6V4H9z"/></svg></div>
<h1 id="titel">Zeitlimit</h1>
<p id="text">Du hast dein Limit erreicht.</p>
<p id="wieder" class="wieder" hidden></p>
<p class="app" id="app"></p>
<div class="knoepfe">
<label class="notiz" id="notizfeld">Nachricht an deine Eltern (freiwillig)<textarea id="notiz" maxlength="200" rows="2"></textarea></label>
<button id="bitten" class="p">Um mehr Zeit bitten</button>
<button id="minute">Noch eine Minute</button>
</div>
<p id="info" role="status" aria-live="polite"></p>
<p class="weblink"><a href="web">Gesperrte Website anfragen</a> · <a href="kind">Zur Übersicht</a></p>
<p class="version">FamilyGuard {WaechterDienstNamen.Version}</p>
</main></body></html>
""";

    /// <summary>
    /// Stylesheet shared by all three pages. The first block holds design tokens as custom
    /// properties with a dark variant switched by prefers-color-scheme, plus shared components; the
    /// rest is page-specific. Widths that would otherwise need style attributes are classes. fg-n1
    /// to fg-n96 span that many quarter-hour columns of the 96-column day bar, so 08:00 to 12:00 is
    /// 48 − 32 = 16 quarters and uses fg-n16. bar.w0 to bar.w10 set 0 % to 100 % in steps of ten
    /// for the activity bars.
    /// </summary>
    internal const string SeiteCss = """
/* ===== FG-DESIGN-BAUSTEINE (Anfang) =====
   Gemeinsame Design-Bausteine von FamilyGuard (Kinder-Uebersicht, Sperrseite, Website anfragen; Grundlage fuer die mobile App und die
   Kinderansicht im Web). Dieser Block ist in sich geschlossen und kann unveraendert in eine andere Web-Oberflaeche uebernommen werden:
   keine Schriften/Bilder aus dem Netz, nur CSS-Variablen (Design-Tokens, hell + dunkel) und benannte Komponenten (.fg-...).
   Feste Farbwerte stehen NUR hier (Pruefung: ausserhalb dieses Blocks kein #rrggbb/rgb()).
   Kurznamen --bg/--card/--ink/--mute/--blue/--ok/--stop: gleiche Werte wie die sprechenden Namen (aeltere Pruefungen und Seitenteile lesen sie).
   Alt-Namen dieser Seite (.kachel, .reiter, .zeilen, .verbindung, .nutzung) stehen bei der jeweiligen Komponente mit in der Auswahl. */
:root{--fg-farbe-hintergrund:#f3f6fb;--fg-farbe-flaeche:#ffffff;--fg-farbe-flaeche-leise:#f4f6fa;--fg-farbe-rand:#d9e0ea;
--fg-farbe-text:#16202e;--fg-farbe-text-leise:#566172;--fg-farbe-akzent:#0062cc;--fg-farbe-akzent-text:#0058b8;--fg-farbe-auf-akzent:#ffffff;--fg-farbe-fokus:#0062cc;
--fg-farbe-ok:#1e7b34;--fg-farbe-stop:#d70015;--fg-farbe-hinweis:#3a4a60;--fg-farbe-hinweis-flaeche:#e7eef8;
--fg-farbe-auswahl-flaeche:#dcf3e5;--fg-farbe-auswahl-rand:#1c8a48;--fg-farbe-auswahl-text:#14552d;
--fg-farbe-lernen:#3d72dc;--fg-farbe-lernen-muster:#82a6ee;--fg-farbe-lernen-flaeche:#dfe9fc;--fg-farbe-lernen-text:#1d4ab0;
--fg-farbe-frei:#1f9a52;--fg-farbe-frei-flaeche:#daf3e3;--fg-farbe-frei-text:#14612f;
--fg-farbe-schlaf:#8a6ad8;--fg-farbe-schlaf-muster:#c4b1f0;--fg-farbe-schlaf-flaeche:#ece5fa;--fg-farbe-schlaf-text:#57389f;
--fg-farbe-nein:#d3d8e0;--fg-farbe-nein-muster:#aab2bf;--fg-farbe-sonder:#b45f06;--fg-farbe-sonder-flaeche:#fcefd4;
--fg-schatten:0 1px 2px rgb(16 24 40 / 6%),0 6px 18px rgb(16 24 40 / 6%);--fg-schatten-rand:rgb(16 24 40 / 18%);
--fg-verlauf-kopfkarte:linear-gradient(120deg,#e0f4e9 0%,#e3edfb 100%);
--bg:#f3f6fb;--card:#ffffff;--ink:#16202e;--mute:#566172;--blue:#0062cc;--ok:#1e7b34;--stop:#d70015;
--fg-abstand-1:4px;--fg-abstand-2:8px;--fg-abstand-3:12px;--fg-abstand-4:16px;--fg-abstand-5:24px;--fg-abstand-6:32px;
--fg-radius-klein:8px;--fg-radius-mittel:12px;--fg-radius-gross:16px;--fg-radius-karte:20px;--fg-radius-pille:999px;
--fg-schrift-familie:-apple-system,BlinkMacSystemFont,"Segoe UI Variable","Segoe UI",system-ui,sans-serif;
--fg-schrift-mini:12px;--fg-schrift-klein:14px;--fg-schrift-mittel:15px;--fg-schrift-normal:17px;--fg-schrift-titel:19px;--fg-schrift-gross:24px;--fg-schrift-riesig:34px;
--fg-tippflaeche:44px;--fg-inhalt-breite:1040px;color-scheme:light dark}
@media (prefers-color-scheme:dark){:root{--fg-farbe-hintergrund:#0f1216;--fg-farbe-flaeche:#1b1f25;--fg-farbe-flaeche-leise:#232830;--fg-farbe-rand:#363d48;
--fg-farbe-text:#f2f4f7;--fg-farbe-text-leise:#a3acb9;--fg-farbe-akzent:#0062cc;--fg-farbe-akzent-text:#7ab8ff;--fg-farbe-auf-akzent:#ffffff;--fg-farbe-fokus:#7ab8ff;
--fg-farbe-ok:#30d158;--fg-farbe-stop:#ff6961;--fg-farbe-hinweis:#cdd6e2;--fg-farbe-hinweis-flaeche:#1f2a38;
--fg-farbe-auswahl-flaeche:#173a26;--fg-farbe-auswahl-rand:#3ccf75;--fg-farbe-auswahl-text:#b5f0cc;
--fg-farbe-lernen:#5b8ef0;--fg-farbe-lernen-muster:#9dbaf6;--fg-farbe-lernen-flaeche:#1c2b47;--fg-farbe-lernen-text:#aac5ff;
--fg-farbe-frei:#2fbf6a;--fg-farbe-frei-flaeche:#173a26;--fg-farbe-frei-text:#9be6b9;
--fg-farbe-schlaf:#9d82ea;--fg-farbe-schlaf-muster:#cdbdf6;--fg-farbe-schlaf-flaeche:#2a2342;--fg-farbe-schlaf-text:#cfbfff;
--fg-farbe-nein:#454d59;--fg-farbe-nein-muster:#646d7b;--fg-farbe-sonder:#f5b544;--fg-farbe-sonder-flaeche:#3a2e14;
--fg-schatten:0 1px 2px rgb(0 0 0 / 40%);--fg-schatten-rand:rgb(0 0 0 / 60%);
--fg-verlauf-kopfkarte:linear-gradient(120deg,#14281d 0%,#172339 100%);
--bg:#0f1216;--card:#1b1f25;--ink:#f2f4f7;--mute:#a3acb9;--ok:#30d158;--stop:#ff6961}}
/* Grundschrift und Fokus */
*{box-sizing:border-box}
.fg-seite,body{margin:0;background:var(--fg-farbe-hintergrund);color:var(--fg-farbe-text);font:var(--fg-schrift-normal)/1.4 var(--fg-schrift-familie)}
.fg-nur-vorleser{position:absolute;width:1px;height:1px;margin:-1px;padding:0;overflow:hidden;clip:rect(0 0 0 0);white-space:nowrap;border:0}
.fg-symbol{width:1.25em;height:1.25em;flex:none;fill:none;stroke:currentColor;stroke-width:2;stroke-linecap:round;stroke-linejoin:round}
/* Karte (weisse Flaeche) und Kachel (Kennzahl mit Ueberschrift) */
.fg-karte{background:var(--fg-farbe-flaeche);border-radius:var(--fg-radius-karte);padding:var(--fg-abstand-5);box-shadow:var(--fg-schatten)}
.fg-kachel,.kachel{background:var(--fg-farbe-flaeche);border-radius:var(--fg-radius-gross);padding:var(--fg-abstand-4) 18px;box-shadow:var(--fg-schatten);min-width:0}
.fg-kachel h2,.kachel h2{font-size:var(--fg-schrift-mittel);font-weight:600;color:var(--fg-farbe-text-leise);margin:0 0 6px}
.fg-kopfkarte{background:var(--fg-verlauf-kopfkarte);border-radius:var(--fg-radius-karte);padding:var(--fg-abstand-5);margin:var(--fg-abstand-4) 0}
.fg-kopfkarte h2{font-size:var(--fg-schrift-gross);margin:0 0 2px}.fg-kopfkarte p{margin:0;color:var(--fg-farbe-text)}
/* Liste aus Zeilen mit Status: links Bezeichnung, rechts Statuswort und ggf. Knopf (einheitliches Muster) */
.fg-liste,.zeilen{list-style:none;margin:0;padding:0;display:grid;gap:var(--fg-abstand-2)}
.fg-zeile,.zeilen li{background:var(--fg-farbe-flaeche);border-radius:var(--fg-radius-mittel);padding:10px var(--fg-abstand-3);display:flex;align-items:center;justify-content:space-between;gap:var(--fg-abstand-3);flex-wrap:wrap;min-height:var(--fg-tippflaeche);box-shadow:var(--fg-schatten)}
.fg-zeile>span:first-child,.zeilen li>span:first-child{min-width:0;overflow-wrap:anywhere}
.fg-zeile .rechts,.zeilen .rechts{display:flex;align-items:center;gap:10px;flex-wrap:wrap;justify-content:flex-end;margin-left:auto}
.fg-zeile-hinweis{flex-basis:100%;margin:0;color:var(--fg-farbe-text-leise);font-size:var(--fg-schrift-klein)}
.st{font-weight:600}.st[data-st=ok]{color:var(--fg-farbe-ok)}.st[data-st=stop]{color:var(--fg-farbe-stop)}.st[data-st=mute]{color:var(--fg-farbe-text-leise)}
/* Knopf primaer (gefuellt) und sekundaer (zurueckhaltend) */
button,.fg-knopf-zweit{font:inherit;border:0;border-radius:var(--fg-radius-mittel);padding:13px 16px;min-height:var(--fg-tippflaeche);background:color-mix(in srgb,var(--fg-farbe-text) 8%,transparent);color:var(--fg-farbe-akzent-text);cursor:pointer}
button.p,.fg-knopf,.zeilen button,.zeilen .knopf{background:var(--fg-farbe-akzent);color:var(--fg-farbe-auf-akzent);font-weight:600}
.zeilen button,.zeilen .knopf{border-radius:var(--fg-radius-mittel);padding:10px 14px;font-size:var(--fg-schrift-mittel);white-space:nowrap;text-decoration:none;display:inline-flex;align-items:center;min-height:var(--fg-tippflaeche)}
button:disabled{opacity:.45;cursor:default}
button:focus-visible,textarea:focus-visible,input:focus-visible,a:focus-visible{outline:3px solid var(--fg-farbe-fokus);outline-offset:2px}
/* Pille (kleine Marke) */
.fg-pille{display:inline-flex;align-items:center;gap:6px;border-radius:var(--fg-radius-pille);padding:4px 12px;font-size:var(--fg-schrift-klein);font-weight:600;background:var(--fg-farbe-flaeche-leise);color:var(--fg-farbe-text);white-space:nowrap}
/* Statuszeile: ruhig (Hinweis) oder ok - die Bedeutung steht immer als Wort da */
.fg-statuszeile,.verbindung{margin:-8px 0 2px;font-size:var(--fg-schrift-mittel);font-weight:600}
.fg-statuszeile[data-st=ok],.verbindung[data-st=ok]{color:var(--fg-farbe-ok)}.fg-statuszeile[data-st=stop],.verbindung[data-st=stop]{color:var(--fg-farbe-stop)}
.fg-statuszeile[data-st=hinweis],.verbindung[data-st=hinweis]{color:var(--fg-farbe-hinweis);background:var(--fg-farbe-hinweis-flaeche);border-radius:var(--fg-radius-mittel);padding:8px var(--fg-abstand-3);margin:-8px 0 4px}
/* Reiterleiste (role=tablist): gewaehlter Reiter hellgruen UND fett; Fokus sichtbar */
.fg-reiterleiste,.reiter{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:4px;background:var(--fg-farbe-flaeche);border-radius:var(--fg-radius-gross);padding:4px;margin:0 0 6px;box-shadow:var(--fg-schatten)}
.fg-reiterleiste [role=tab],.reiter [role=tab]{display:flex;align-items:center;justify-content:center;gap:8px;padding:9px 4px;border-radius:var(--fg-radius-mittel);background:transparent;color:var(--fg-farbe-text-leise);font-size:16px;font-weight:500;min-width:0;overflow-wrap:anywhere}
.fg-reiterleiste [role=tab][aria-selected=true],.reiter [role=tab][aria-selected=true]{background:var(--fg-farbe-auswahl-flaeche);color:var(--fg-farbe-auswahl-text);font-weight:700}
.fg-reiterleiste [role=tab]:focus-visible,.reiter [role=tab]:focus-visible{outline:3px solid var(--fg-farbe-fokus);outline-offset:2px}
/* Chip (waehlbare Kachel, z. B. Tag): mind. 44 x 44; gewaehlt = gruener, dickerer Rahmen UND fett; Reihe wischt waagrecht, nie die Seite */
.fg-chipreihe{display:flex;gap:var(--fg-abstand-2);overflow-x:auto;overscroll-behavior-x:contain;scroll-snap-type:x mandatory;scroll-padding:0 var(--fg-abstand-2);padding:4px 2px 10px;margin:0 0 4px;
background:linear-gradient(to right,var(--fg-farbe-hintergrund) 30%,transparent) left center/40px 100% no-repeat local,linear-gradient(to left,var(--fg-farbe-hintergrund) 30%,transparent) right center/40px 100% no-repeat local,
radial-gradient(farthest-side at 0 50%,var(--fg-schatten-rand),transparent) left center/14px 100% no-repeat scroll,radial-gradient(farthest-side at 100% 50%,var(--fg-schatten-rand),transparent) right center/14px 100% no-repeat scroll}
.fg-chip{flex:1 0 5.5rem;scroll-snap-align:start;min-width:var(--fg-tippflaeche);min-height:var(--fg-tippflaeche);display:grid;justify-items:center;align-content:start;gap:2px;padding:10px 6px;border-radius:var(--fg-radius-gross);
background:var(--fg-farbe-flaeche);border:2px solid var(--fg-farbe-rand);color:var(--fg-farbe-text);font-size:var(--fg-schrift-klein);font-weight:500;line-height:1.25;text-align:center}
.fg-chip[aria-pressed=true]{background:var(--fg-farbe-auswahl-flaeche);border:3px solid var(--fg-farbe-auswahl-rand);padding:9px 5px;font-weight:700}
.fg-chip:focus-visible{outline:3px solid var(--fg-farbe-fokus);outline-offset:2px}
/* Balken: nur Zierde (aria-hidden); Breiten ueber Klassen, nie ueber style-Attribute (CSP) */
.fg-balken,.nutzung .spur{height:10px;border-radius:5px;background:color-mix(in srgb,var(--fg-farbe-text) 10%,transparent);overflow:hidden}
.fg-balken>span,.nutzung .bar{display:block;height:100%;background:var(--fg-farbe-akzent)}
/* Tagesleiste 0-24 Uhr (96 Viertelstunden); Flaechen durch Farbe UND Muster unterscheidbar */
.fg-leiste{display:grid;grid-template-columns:repeat(96,minmax(0,1fr));height:32px;border-radius:var(--fg-radius-pille);overflow:hidden;background:var(--fg-farbe-nein)}
.fg-muster{display:inline-block;width:18px;height:18px;border-radius:50%;flex:none;border:1px solid var(--fg-farbe-rand)}
[data-art=lernen]>.fg-symbolkachel,.fg-abschnitt[data-art=lernen],.fg-muster[data-art=lernen]{background:repeating-linear-gradient(90deg,var(--fg-farbe-lernen) 0 6px,var(--fg-farbe-lernen-muster) 6px 8px)}
.fg-abschnitt[data-art=frei],.fg-muster[data-art=frei]{background:var(--fg-farbe-frei)}
.fg-abschnitt[data-art=schlaf],.fg-muster[data-art=schlaf]{background:radial-gradient(circle,var(--fg-farbe-schlaf-muster) 1.6px,transparent 1.8px) 0 0/7px 7px,var(--fg-farbe-schlaf)}
.fg-abschnitt[data-art=nein],.fg-muster[data-art=nein]{background:repeating-linear-gradient(45deg,var(--fg-farbe-nein) 0 5px,var(--fg-farbe-nein-muster) 5px 7px)}
/* ===== FG-DESIGN-BAUSTEINE (Ende) ===== */
body{min-height:100vh;display:grid;place-items:center}
main{width:min(420px,100%);padding:32px 24px;text-align:center}
.icon{color:var(--blue);margin-bottom:8px}h1{font-size:28px;margin:0 0 8px;letter-spacing:-.01em}
#text{color:var(--mute);margin:0 0 4px}.app{font-weight:600;margin:0 0 24px}
.knoepfe{display:grid;gap:10px}
.notiz{display:grid;gap:6px;text-align:left;font-size:14px;color:var(--mute)}
textarea{font:inherit;font-size:15px;border:0;border-radius:10px;padding:10px;background:var(--card);color:var(--ink);resize:vertical}
#info{min-height:1.4em;color:var(--mute);font-size:15px;margin-top:18px}
input{font:inherit;font-size:15px;border:0;border-radius:10px;padding:10px;background:var(--card);color:var(--ink)}
.weblink{margin:22px 0 0;font-size:15px}.weblink a{color:var(--fg-farbe-akzent-text)}
main.web{text-align:left}main.web h1{text-align:left}h2{font-size:19px;margin:22px 0 8px}
body:has(main.web){place-items:start center}main.web{padding:20px 24px}main.web .app{margin:0 0 4px}main.web #info:empty,main.web #proginfo:empty{display:none}
main.web{padding-bottom:32px}[hidden]{display:none!important}
#liste{list-style:none;margin:0;padding:0;display:grid;gap:8px}#liste li{background:var(--card);border-radius:12px;padding:10px 12px}
.version{margin:28px 0 0;font-size:13px;color:var(--mute)}
#liste .dom{font-weight:600;overflow-wrap:anywhere}#liste .st,#liste .detail,.leer{color:var(--mute);font-size:14px}
#liste li[data-zustand=freigeschaltet] .st{color:var(--ok)}
#liste li[data-zustand=abgelehnt] .st,#liste li[data-zustand=fehlgeschlagen] .st,#liste li[data-zustand=wieder-gesperrt] .st{color:var(--stop)}
/* Kinder-Uebersicht: Inhaltsbreite von 320 px (Handy) bis zum grossen Fenster, nie waagrecht scrollen */
main.kind{width:min(var(--fg-inhalt-breite),100%);min-width:0;overflow-wrap:anywhere}
main.kind>*{min-width:0}
.kopf{display:flex;align-items:center;gap:12px;margin:0 0 16px}.kopf h1{font-size:24px;margin:0}.schild{color:var(--fg-farbe-text-leise);display:flex;flex:none}.hallo{margin:2px 0 0;color:var(--mute)}
.verbindungstand{margin:0 0 14px;font-size:var(--fg-schrift-klein);color:var(--mute)}
.kacheln{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(220px,100%),1fr));gap:12px;margin:12px 0 20px}
.gross{font-size:var(--fg-schrift-riesig);font-weight:700;line-height:1.15;margin:0 0 6px;letter-spacing:-.01em;font-variant-numeric:tabular-nums}.gross.wort{font-size:var(--fg-schrift-gross)}
.klein{color:var(--mute);font-size:15px;margin:0}.kachel .leer{margin:0}
.wieder{font-weight:600;margin:6px 0 4px}
[role=tabpanel]:focus-visible{outline:3px solid var(--fg-farbe-fokus);outline-offset:4px;border-radius:8px}
.darf li{min-height:56px}
/* Reiter Zeitplan: Legende, Tageskacheln, Karte des gewaehlten Tages */
.fg-legende{list-style:none;margin:0 0 12px;padding:0;display:flex;flex-wrap:wrap;gap:8px 20px;font-size:var(--fg-schrift-klein)}
.fg-legende li{display:flex;align-items:center;gap:8px}
.fg-legende .fg-symbol,.fg-chip[data-typ=stern] .fg-chip-symbol{color:var(--fg-farbe-sonder)}
.fg-chip-tag{font-size:var(--fg-schrift-normal);font-weight:700}
.fg-chip-symbol{width:26px;height:26px;color:var(--fg-farbe-lernen-text)}
.fg-chip[data-typ=sonne] .fg-chip-symbol{color:var(--fg-farbe-sonder)}
.fg-chip-datum{color:var(--mute);font-size:var(--fg-schrift-mini)}
.fg-chip-heute{font-size:var(--fg-schrift-mini);font-weight:700;color:var(--fg-farbe-auswahl-text);background:var(--fg-farbe-auswahl-flaeche);border-radius:var(--fg-radius-pille);padding:0 8px}
#planstand,#planstandoffline{font-size:var(--fg-schrift-klein);margin:0 0 4px}
.woche{margin-top:12px;grid-template-columns:minmax(0,1fr)}
/* Tageskarte: schmal eine Spalte (Kopf, Tagestyp, Sonderplan, Leiste, Zeiten, Sonst, Uhrumstellung, dann die Tageslimit-Karte darunter);
   breit links die Tageskarte (Kopf und Tagestyp nebeneinander) und rechts die Tageslimit-Karte. Die weisse Flaeche der linken Karte ist ::before. */
.woche li.fg-tag{display:grid;align-items:start;grid-template-columns:minmax(0,1fr);grid-template-rows:repeat(7,auto) 20px auto;gap:0 12px;min-width:0;min-height:0;padding:0;background:transparent;box-shadow:none;border:0;border-radius:0}
.woche li.fg-tag::before{content:"";align-self:stretch;grid-row:1/9;grid-column:1;background:var(--fg-farbe-flaeche);border-radius:var(--fg-radius-karte);box-shadow:var(--fg-schatten);border:2px solid var(--fg-karte-border,transparent)}
.woche li[aria-current=date]{--fg-karte-border:var(--fg-farbe-auswahl-rand)}
.woche li.fg-tag>*{position:relative;grid-column:1;min-width:0;margin:0 20px 12px}
.woche .fg-tag>.tagkopf{grid-row:1;margin:20px 20px 8px;font-size:var(--fg-schrift-gross);font-weight:800}
.woche .fg-tag>.tagtyp{grid-row:2;justify-self:start;align-self:center}
.woche .tagtyp[data-typ=schultag]{background:var(--fg-farbe-lernen-flaeche);color:var(--fg-farbe-lernen-text)}
.woche .tagtyp[data-typ=wochenende]{background:var(--fg-farbe-sonder-flaeche);color:var(--fg-farbe-text)}
.woche .sonder{font-weight:700;background:var(--fg-farbe-sonder-flaeche);color:var(--fg-farbe-text);border-radius:8px;padding:4px 10px}.woche .fg-tag>.sonder{grid-row:3;justify-self:start}
.woche .fg-tag>.fg-leiste-block{grid-row:4}
.woche .fg-tag>.fg-fensterliste{grid-row:5}
.woche .fg-tag>.tagsonst{grid-row:6;font-size:var(--fg-schrift-mittel)}.woche .fg-tag>.tagumstellung{grid-row:7}
.woche .zeile{color:var(--ink);font-size:15px}.woche .hinweis{color:var(--mute)}
.woche .fg-tag>.fg-limitkarte{grid-row:9;grid-column:1;margin:16px 0 0;display:flex;flex-direction:column;gap:12px}
@media (min-width:760px){.woche li.fg-tag{grid-template-columns:minmax(0,max-content) minmax(0,1fr) minmax(15rem,21rem);grid-template-rows:repeat(6,auto) 20px}
.woche li.fg-tag::before{grid-row:1/8;grid-column:1/3}.woche li.fg-tag>*{grid-column:1/3}
.woche .fg-tag>.tagkopf{grid-row:1;grid-column:1;margin:20px 0 12px 20px}.woche .fg-tag>.tagtyp{grid-row:1;grid-column:2;margin:20px 20px 12px 0}
.woche .fg-tag>.sonder{grid-row:2}.woche .fg-tag>.fg-leiste-block{grid-row:3}.woche .fg-tag>.fg-fensterliste{grid-row:4}.woche .fg-tag>.tagsonst{grid-row:5}.woche .fg-tag>.tagumstellung{grid-row:6}
.woche .fg-tag>.fg-limitkarte{grid-row:1/8;grid-column:3;margin:0 0 0 8px;align-self:stretch}}
.fg-leiste-block{display:grid;gap:4px;font-size:var(--fg-schrift-mini);color:var(--mute);font-variant-numeric:tabular-nums}
.fg-marken{display:grid;grid-template-columns:repeat(96,minmax(0,1fr));height:1.4em}
.fg-marken.fg-grenzen{height:2.8em}
.fg-marken>span{position:relative;min-width:0}
.fg-marke{position:absolute;left:0;top:0;transform:translateX(-50%);white-space:nowrap}
.fg-grenzen .fg-marke{padding-top:6px}.fg-grenzen .fg-marke::before{content:"";position:absolute;left:50%;top:0;height:5px;border-left:2px solid var(--fg-farbe-text-leise)}
.fg-grenzen .fg-marke.fg-marke-tief::before{top:-1.4em;height:calc(1.4em + 5px)}
.fg-marke.fg-marke-anfang{transform:none}.fg-marke.fg-marke-ende{left:auto;right:0;transform:none}.fg-marke.fg-marke-tief{top:1.4em}
@media (max-width:560px){.fg-marken.fg-grenzen{display:none}}
.fg-fensterliste{list-style:none;padding:0;display:grid;gap:10px}
.fg-fensterliste>.fg-zeitzeile{display:flex;align-items:center;gap:12px;flex-wrap:wrap;border:2px solid var(--fg-farbe-rand);border-radius:var(--fg-radius-gross);padding:10px 12px;min-height:var(--fg-tippflaeche)}
.fg-symbolkachel{display:grid;place-items:center;width:44px;height:44px;border-radius:var(--fg-radius-mittel);flex:none}
.fg-symbolkachel .fg-symbol{width:24px;height:24px}
[data-art=lernen]>.fg-symbolkachel{color:var(--fg-farbe-auf-akzent)}
[data-art=frei]>.fg-symbolkachel{background:var(--fg-farbe-frei-flaeche);color:var(--fg-farbe-frei-text)}
[data-art=schlaf]>.fg-symbolkachel{background:var(--fg-farbe-schlaf-flaeche);color:var(--fg-farbe-schlaf-text)}
[data-art=nein]>.fg-symbolkachel{background:var(--fg-farbe-flaeche-leise);color:var(--fg-farbe-text-leise)}
.fg-zeitzeile-text{display:grid;flex:1 1 12rem;min-width:0}.fg-zeitzeile-text strong{font-size:var(--fg-schrift-normal)}
.fg-unterzeile{color:var(--mute);font-size:var(--fg-schrift-klein)}
.fg-zeitpille{margin-left:auto;font-variant-numeric:tabular-nums}
.fg-limitkopf{display:flex;align-items:center;gap:10px;margin:0;font-size:var(--fg-schrift-titel)}.fg-limitkopf .fg-symbol{color:var(--fg-farbe-frei-text);width:28px;height:28px}
.fg-limitwert{margin:0;background:var(--fg-farbe-frei-flaeche);border-radius:var(--fg-radius-gross);padding:16px;text-align:center;font-size:30px;font-weight:800;line-height:1.15}
.fg-limittext{margin:0;color:var(--mute)}
.fg-hinweisbox{background:var(--fg-farbe-lernen-flaeche);border-radius:var(--fg-radius-gross);padding:12px 14px}
.fg-hinweisbox strong{display:flex;align-items:center;gap:8px;color:var(--fg-farbe-lernen-text)}.fg-hinweisbox p{margin:4px 0 0;font-size:var(--fg-schrift-mittel)}
/* Aktivitaet: Balken nur als Zierde (aria-hidden), die Dauer steht immer als Text daneben; Breite ueber Klassen (CSP: kein style-Attribut) */
.nutzung li{display:grid;grid-template-columns:minmax(6em,9em) 1fr minmax(5em,7em);gap:10px;border:2px solid transparent}.nutzung li[aria-current=date]{border:2px solid var(--fg-farbe-auswahl-rand);font-weight:700}
.nutzung .wert{text-align:right;font-variant-numeric:tabular-nums}
.bar.w0{width:0%}.bar.w1{width:10%}.bar.w2{width:20%}.bar.w3{width:30%}.bar.w4{width:40%}.bar.w5{width:50%}.bar.w6{width:60%}.bar.w7{width:70%}.bar.w8{width:80%}.bar.w9{width:90%}.bar.w10{width:100%}
@media (max-width:560px){main.web{padding:16px}.kopf h1{font-size:21px}.reiter [role=tab]{flex-direction:column;gap:2px;font-size:14px;padding:8px 2px}.woche .fg-tag>.tagkopf{font-size:var(--fg-schrift-titel)}}
/* Breiten der Leisten-Abschnitte und Marken in Viertelstunden (CSP: Klassen statt style-Attribut) */
.fg-n1{grid-column:span 1}.fg-n2{grid-column:span 2}.fg-n3{grid-column:span 3}.fg-n4{grid-column:span 4}.fg-n5{grid-column:span 5}.fg-n6{grid-column:span 6}.fg-n7{grid-column:span 7}.fg-n8{grid-column:span 8}.fg-n9{grid-column:span 9}.fg-n10{grid-column:span 10}.fg-n11{grid-column:span 11}.fg-n12{grid-column:span 12}.fg-n13{grid-column:span 13}.fg-n14{grid-column:span 14}.fg-n15{grid-column:span 15}.fg-n16{grid-column:span 16}.fg-n17{grid-column:span 17}.fg-n18{grid-column:span 18}.fg-n19{grid-column:span 19}.fg-n20{grid-column:span 20}.fg-n21{grid-column:span 21}.fg-n22{grid-column:span 22}.fg-n23{grid-column:span 23}.fg-n24{grid-column:span 24}.fg-n25{grid-column:span 25}.fg-n26{grid-column:span 26}.fg-n27{grid-column:span 27}.fg-n28{grid-column:span 28}.fg-n29{grid-column:span 29}.fg-n30{grid-column:span 30}.fg-n31{grid-column:span 31}.fg-n32{grid-column:span 32}.fg-n33{grid-column:span 33}.fg-n34{grid-column:span 34}.fg-n35{grid-column:span 35}.fg-n36{grid-column:span 36}.fg-n37{grid-column:span 37}.fg-n38{grid-column:span 38}.fg-n39{grid-column:span 39}.fg-n40{grid-column:span 40}.fg-n41{grid-column:span 41}.fg-n42{grid-column:span 42}.fg-n43{grid-column:span 43}.fg-n44{grid-column:span 44}.fg-n45{grid-column:span 45}.fg-n46{grid-column:span 46}.fg-n47{grid-column:span 47}.fg-n48{grid-column:span 48}.fg-n49{grid-column:span 49}.fg-n50{grid-column:span 50}.fg-n51{grid-column:span 51}.fg-n52{grid-column:span 52}.fg-n53{grid-column:span 53}.fg-n54{grid-column:span 54}.fg-n55{grid-column:span 55}.fg-n56{grid-column:span 56}.fg-n57{grid-column:span 57}.fg-n58{grid-column:span 58}.fg-n59{grid-column:span 59}.fg-n60{grid-column:span 60}.fg-n61{grid-column:span 61}.fg-n62{grid-column:span 62}.fg-n63{grid-column:span 63}.fg-n64{grid-column:span 64}.fg-n65{grid-column:span 65}.fg-n66{grid-column:span 66}.fg-n67{grid-column:span 67}.fg-n68{grid-column:span 68}.fg-n69{grid-column:span 69}.fg-n70{grid-column:span 70}.fg-n71{grid-column:span 71}.fg-n72{grid-column:span 72}.fg-n73{grid-column:span 73}.fg-n74{grid-column:span 74}.fg-n75{grid-column:span 75}.fg-n76{grid-column:span 76}.fg-n77{grid-column:span 77}.fg-n78{grid-column:span 78}.fg-n79{grid-column:span 79}.fg-n80{grid-column:span 80}.fg-n81{grid-column:span 81}.fg-n82{grid-column:span 82}.fg-n83{grid-column:span 83}.fg-n84{grid-column:span 84}.fg-n85{grid-column:span 85}.fg-n86{grid-column:span 86}.fg-n87{grid-column:span 87}.fg-n88{grid-column:span 88}.fg-n89{grid-column:span 89}.fg-n90{grid-column:span 90}.fg-n91{grid-column:span 91}.fg-n92{grid-column:span 92}.fg-n93{grid-column:span 93}.fg-n94{grid-column:span 94}.fg-n95{grid-column:span 95}.fg-n96{grid-column:span 96}
""";

    /// <summary>
    /// Lock page script. It reads app from the query string, fetches status?app=… on load and every
    /// five seconds, and renders it with zeigen. For a blocked status with a meldung whose satz is
    /// a string, the texts come from the meldung; otherwise fallback texts keyed by grund apply.
    /// The app name appears only for Category, Schedule and Program blocks, with a trailing .exe
    /// removed. The minute button posts to noch-eine-minute; the request button posts to
    /// kind/programm for program blocks and to mehr-zeit otherwise, always with the X-Waechter
    /// header.
    /// </summary>
    internal const string SeiteJs = """
'use strict';
const app = new URLSearchParams(location.search).get('app') || '';
const $ = id => document.getElementById(id);
const anzeigeName = n => (n || '').replace(/\.exe$/i, '');
const nurDiesesProgramm = ['Category', 'Schedule', 'Program'];
let istProgramm = false;
const gruende = {
  Budget: 'Deine Bildschirmzeit für heute ist aufgebraucht.',
  Category: 'Das Zeitlimit für diese Art von Apps ist für heute erreicht.',
  Downtime: 'Gerade ist Auszeit.',
  Schedule: 'Diese App ist laut deinem Zeitplan gerade nicht erlaubt.',
  Paused: 'Deine Eltern haben das Gerät gerade pausiert.',
  Program: 'Deine Eltern haben dieses Programm auf diesem PC gesperrt.'
};
// Kinderansicht 0.5.4: naechste erlaubte Zeit unter dem Grund (fertig vom Waechter). 'Tageszeit aufgebraucht' und Uhrzeit-Sperre klar getrennt.
// 0.5.5: Die Texte kommen fertig vom Waechter (s.meldung: titel, satz, wieder, hinweis, anfrage) - dieselbe Quelle wie das Sperrfenster und die Kinderansicht.
// Fehlt sie (aelterer Dienst), gelten die bisherigen Texte unten.
const meldungVon = s => s && s.gesperrt && s.meldung && typeof s.meldung === 'object' && typeof s.meldung.satz === 'string' ? s.meldung : null;
function wiederZeigen(s) {
  const el = $('wieder'); if (!el) return; // aeltere Seiten ohne die Zeile
  const m = meldungVon(s);
  if (m) { const mt = [m.wieder, m.hinweis].filter(Boolean).join(' '); el.textContent = mt; el.hidden = !mt; return; }
  const w = s.wiederFrei;
  let t = '';
  if (s.gesperrt && s.grund === 'Program') t = 'Wann es wieder frei ist, entscheiden deine Eltern.';
  else if (s.gesperrt && w) {
    if (!w.bekannt || !w.text) t = 'Wann es wieder frei ist, ist noch nicht bekannt.';
    else if (s.grund === 'Budget') t = 'Deine Tageszeit ist aufgebraucht. ' + (w.tag === 'morgen' ? 'Morgen ab ' + w.uhrzeit : 'Wieder frei ab ' + w.text) + '.';
    else t = 'Wieder frei ab ' + w.text + '.';
  }
  el.textContent = t; el.hidden = !t;
}
function zeigen(s) {
  wiederZeigen(s);
  // Gilt die Sperre fuer den ganzen PC (Tageslimit, Schlafenszeit, Pause), sagt der Programmname dem Kind nichts - oft ist es ein
  // Windows-Teil wie "shellhost". Nur bei Sperren, die genau dieses Programm betreffen, steht er da.
  $('app').textContent = nurDiesesProgramm.includes(s.grund) ? anzeigeName(s.app || app) : '';
  const antworten = {
    // Nur solange die Zustimmung wirkt (zustimmungWirkt vom Waechter): danach kein Text, die Bitte bleibt moeglich.
    Approved: s.zustimmungWirkt === true ? 'Deine Anfrage wurde genehmigt.' : '',
    Denied: 'Deine Eltern haben die Anfrage abgelehnt.',
    Expired: 'Deine Anfrage ist abgelaufen. Du kannst erneut bitten.'
  };
  $('info').textContent = s.anfrageOffen ? 'Deine Anfrage ist bei deinen Eltern. Du bekommst hier Bescheid.' : antworten[s.anfrageStatus] || '';
  if (!s.gesperrt) {
    $('titel').textContent = 'Wieder frei';
    $('text').textContent = 'Du kannst diese App jetzt wieder öffnen.';
    $('minute').hidden = true; $('bitten').hidden = true; $('notizfeld').hidden = true;
    return;
  }
  const m = meldungVon(s);
  const programm = m ? !!m.anfrage && m.anfrage.art === 'programm' : s.grund === 'Program';
  $('titel').textContent = m ? m.titel : programm ? 'Gesperrt' : 'Zeitlimit';
  $('text').textContent = m ? m.satz : gruende[s.grund] || 'Du hast dein Limit erreicht.';
  $('minute').hidden = !s.nochEineMinuteMoeglich || s.grund === 'Program';
  istProgramm = programm;
  // Mit Meldung zeigt die Seite die Bitte nur, wenn der Waechter eine moegliche Anfrage nennt (m.anfrage); ohne Meldung wie bisher immer.
  const bitte = m ? m.anfrage : { knopf: programm ? 'Eltern um Freigabe bitten' : 'Um mehr Zeit bitten' };
  $('bitten').textContent = bitte ? bitte.knopf : '';
  $('bitten').hidden = !bitte;
  $('notizfeld').hidden = !bitte || !!s.anfrageOffen;
  $('bitten').disabled = !!s.anfrageOffen;
}
async function laden() {
  try { const r = await fetch('status?app=' + encodeURIComponent(app), { cache: 'no-store' }); if (r.ok) zeigen(await r.json()); } catch { }
}
async function senden(pfad, daten) {
  try {
    const r = await fetch(pfad, { method: 'POST', headers: { 'Content-Type': 'application/json', 'X-Waechter': '1' }, body: JSON.stringify(daten) });
    return r.ok ? r.json() : null;
  } catch { return null; }
}
document.addEventListener('DOMContentLoaded', () => {
  $('minute').addEventListener('click', async () => {
    $('minute').disabled = true;
    const s = await senden('noch-eine-minute', { app });
    if (s) zeigen(s);
    $('info').textContent = s ? 'Du hast noch eine Minute. Danach wird die App wieder geschlossen.' : 'Noch eine Minute geht gerade nicht.';
    $('minute').disabled = false;
  });
  $('bitten').addEventListener('click', async () => {
    $('bitten').disabled = true;
    if (istProgramm) {
      const p = await senden('kind/programm', { exe: app, notiz: $('notiz').value });
      if (p) { $('notiz').value = ''; await laden(); } else { $('info').textContent = 'Die Anfrage konnte nicht gesendet werden. Vielleicht wartet schon eine Anfrage auf deine Eltern.'; $('bitten').disabled = false; }
      return;
    }
    const r = await senden('mehr-zeit', { app, notiz: $('notiz').value });
    if (r) zeigen(r.status); else { $('info').textContent = 'Die Anfrage konnte nicht gesendet werden.'; $('bitten').disabled = false; }
  });
  laden(); setInterval(laden, 5000);
});
""";

    /// <summary>
    /// Website request form. web.js handles the submit event, and novalidate leaves input checking
    /// to the server. The address field's maxlength of 300 matches the server's limit; the reason
    /// field, up to 200 characters, is sent as notiz.
    /// </summary>
    private const string WebHtml = """
<!doctype html>
<html lang="de"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>Website anfragen</title><link rel="stylesheet" href="seite.css"><script src="web.js" defer></script></head>
<body><main class="web">
<h1>Website anfragen</h1>
<p id="text">Eine Website ist gesperrt? Frag deine Eltern – sie bekommen die Anfrage aufs Handy.</p>
<form id="form" class="knoepfe" novalidate>
<label class="notiz">Adresse der Website<input id="adresse" type="text" inputmode="url" autocomplete="off" spellcheck="false" maxlength="300" placeholder="z. B. wikipedia.org"></label>
<label class="notiz">Wofür brauchst du sie? (freiwillig)<textarea id="grund" maxlength="200" rows="2"></textarea></label>
<button id="senden" class="p" type="submit">Anfragen</button>
</form>
<p id="info" role="status" aria-live="polite"></p>
<h2>Deine Anfragen</h2>
<p id="leer" class="leer">Noch keine.</p>
<ul id="liste"></ul>
<p class="weblink"><a href="kind">Zurück zur Übersicht</a></p>
</main></body></html>
""";

    /// <summary>
    /// Form script. zeigen rebuilds the list each time and writes every field with textContent, so
    /// markup in a domain or text appears literally. Approved entries gain "Gilt bis …" for a
    /// one-day approval with an end time, or "Dauerhaft erlaubt." for a permanent one; an
    /// unparseable date gives an empty string. A submit disables the button and posts { adresse,
    /// notiz } to web/anfrage. On success it shows domain and text, clears the fields and draws the
    /// returned list; otherwise it shows the server's fehler or a generic sentence. The list
    /// reloads every five seconds.
    /// </summary>
    private const string WebJs = """
'use strict';
const $ = id => document.getElementById(id);
const zeit = iso => { const d = new Date(iso); return isNaN(d) ? '' : d.toLocaleString('de-DE', { weekday: 'short', day: '2-digit', month: '2-digit', hour: '2-digit', minute: '2-digit' }); };
function zeigen(liste) {
  const ul = $('liste'); ul.textContent = '';
  $('leer').hidden = liste.length > 0;
  for (const a of liste) {
    const li = document.createElement('li'); li.dataset.zustand = a.zustand; li.dataset.domain = a.domain;
    const d = document.createElement('div'); d.className = 'dom'; d.textContent = a.domain;
    const s = document.createElement('div'); s.className = 'st';
    let text = a.text || '';
    if (a.zustand === 'freigeschaltet' && a.dauer === '1tag' && a.bis) text += ' Gilt bis ' + zeit(a.bis) + '.';
    if (a.zustand === 'freigeschaltet' && a.dauer === 'dauerhaft') text += ' Dauerhaft erlaubt.';
    s.textContent = text;
    li.append(d, s);
    if (a.detail) { const x = document.createElement('div'); x.className = 'detail'; x.textContent = a.detail; li.append(x); }
    ul.append(li);
  }
}
async function laden() {
  try { const r = await fetch('web/status', { cache: 'no-store' }); if (r.ok) zeigen((await r.json()).anfragen || []); } catch { }
}
document.addEventListener('DOMContentLoaded', () => {
  $('form').addEventListener('submit', async ev => {
    ev.preventDefault();
    const b = $('senden'); b.disabled = true; $('info').textContent = '';
    try {
      const r = await fetch('web/anfrage', { method: 'POST', headers: { 'Content-Type': 'application/json', 'X-Waechter': '1' }, body: JSON.stringify({ adresse: $('adresse').value, notiz: $('grund').value }) });
      const j = await r.json().catch(() => ({}));
      if (r.ok && j.anfrage) { $('info').textContent = j.anfrage.domain + ': ' + j.anfrage.text; $('adresse').value = ''; $('grund').value = ''; zeigen(j.anfragen || []); }
      else $('info').textContent = j.fehler || 'Die Anfrage konnte nicht gesendet werden.';
    } catch { $('info').textContent = 'Die Anfrage konnte nicht gesendet werden.'; }
    b.disabled = false;
  });
  laden(); setInterval(laden, 5000);
});
""";

    /// <summary>
    /// Child overview markup: a header, two cards for remaining time and the current window, and
    /// four tabs with panels, of which only Heute is visible at first. kind.js fills the elements
    /// by these ids. The planalt block becomes visible only when the status holds no week data. The
    /// version is interpolated at compile time, as on the lock page.
    /// </summary>
    private const string KindHtml = $"""
<!doctype html>
<html lang="de"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>FamilyGuard</title><link rel="stylesheet" href="seite.css"><script src="kind.js" defer></script></head>
<body><main class="web kind">
<header class="kopf"><span class="schild"><svg viewBox="0 0 24 24" width="40" height="40" aria-hidden="true" focusable="false"><path fill="currentColor" fill-rule="evenodd" d="M12 2 4 5v6c0 5.2 3.4 9.7 8 11 4.6-1.3 8-5.8 8-11V5l-8-3zm0 2.1L6 6.4V11c0 4.1 2.5 7.8 6 9 3.5-1.2 6-4.9 6-9V6.4l-6-2.3z"/></svg></span>
<div><h1 id="titel">FamilyGuard – Kinderansicht</h1><p id="hallo" class="hallo" hidden></p></div></header>
<p id="verbindung" class="verbindung" role="status" hidden></p>
<p id="verbindungstand" class="verbindungstand" hidden></p>
<div class="kacheln">
<section class="kachel" aria-labelledby="k-zeit"><h2 id="k-zeit">Bildschirmzeit übrig</h2><p id="rest" class="gross">…</p><p id="restvon" class="klein"></p><p id="genutzt" class="klein"></p>
<p id="eigene" class="klein" hidden></p>
<p id="andere" class="leer" hidden></p></section>
<section class="kachel" aria-labelledby="k-fenster"><h2 id="k-fenster">Aktuelles Zeitfenster</h2><p id="fenster" class="gross">…</p><p id="fensterinfo" class="klein"></p></section>
</div>
<div class="reiter" role="tablist" aria-label="Bereiche der Kinderansicht">
<button type="button" role="tab" id="tab-heute" aria-controls="p-heute" aria-selected="true">Heute</button>
<button type="button" role="tab" id="tab-zeitplan" aria-controls="p-zeitplan" aria-selected="false">Zeitplan</button>
<button type="button" role="tab" id="tab-aktiv" aria-controls="p-aktiv" aria-selected="false">Aktivität</button>
<button type="button" role="tab" id="tab-anfragen" aria-controls="p-anfragen" aria-selected="false">Anfragen</button>
</div>
<section role="tabpanel" id="p-heute" aria-labelledby="tab-heute">
<h2>Was darf ich gerade?</h2>
<ul id="darf" class="zeilen darf"></ul>
<p id="darfinfo" role="status" aria-live="polite"></p>
<div id="meinezeit">
<h2>Meine Zeit heute</h2>
<p id="lage" class="app">Wird geladen …</p>
<p id="heuteinfo" class="leer" hidden></p>
</div>
</section>
<section role="tabpanel" id="p-zeitplan" aria-labelledby="tab-zeitplan" hidden>
<div class="fg-kopfkarte"><h2 id="zp-titel">Mein Zeitplan</h2><p>Heute und die nächsten sechs Tage.</p></div>
<div id="planalt" hidden>
<h2>Zeitplan heute</h2>
<p id="planleer" class="leer">Heute gibt es keine festen Zeiten.</p>
<ul id="plan" class="zeilen"></ul>
</div>
<h2 class="fg-nur-vorleser">Die nächsten 7 Tage</h2>
<ul id="legende" class="fg-legende" aria-label="Was die Farben in der Tagesleiste bedeuten">
<li><span class="fg-muster" data-art="lernen" aria-hidden="true"></span>Lernen</li>
<li><span class="fg-muster" data-art="frei" aria-hidden="true"></span>Freizeit (PC nutzen)</li>
<li><span class="fg-muster" data-art="schlaf" aria-hidden="true"></span>Schlafenszeit (PC gesperrt)</li>
<li><span class="fg-muster" data-art="nein" aria-hidden="true"></span>Nicht erlaubt</li>
<li><svg class="fg-symbol" viewBox="0 0 24 24" aria-hidden="true" focusable="false"><path d="M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1-4.4-4.3 6.1-.9z"/></svg>Sonderplan</li>
</ul>
<div id="tage" class="fg-chipreihe" role="group" aria-label="Tag wählen" hidden></div>
<p id="planstand" class="klein" hidden></p>
<p id="planstandoffline" class="klein" hidden></p>
<p id="wocheleer" class="leer">Keine Daten verfügbar.</p>
<ul id="woche" class="zeilen woche"></ul>
</section>
<section role="tabpanel" id="p-aktiv" aria-labelledby="tab-aktiv" hidden>
<h2>Heute genutzt</h2>
<p id="detail" class="leer"></p>
<p id="aktiveigene" class="leer" hidden></p>
<p id="aktivandere" class="leer" hidden></p>
<h2>Heute nach Art</h2>
<p class="leer">Zeiten an diesem PC.</p>
<p id="artnutzungleer" class="leer">Keine Daten verfügbar.</p>
<ul id="artnutzung" class="zeilen"></ul>
<h2>Die letzten 7 Tage</h2>
<p class="leer">Gemeint sind die Zeiten an diesem PC.</p>
<p id="nutzungleer" class="leer">Keine Daten verfügbar.</p>
<ul id="nutzung" class="zeilen nutzung"></ul>
<p id="nutzungsumme" class="klein"></p>
<p class="leer">Welches Programm wie lange lief: Keine weiteren Daten verfügbar.</p>
</section>
<section role="tabpanel" id="p-anfragen" aria-labelledby="tab-anfragen" hidden>
<h2>Mehr Zeit</h2>
<p id="bittleer" class="leer">Um mehr Zeit bitten kannst du, wenn du gerade keine Bildschirmzeit hast.</p>
<div class="knoepfe" id="bittfeld" hidden>
<label class="notiz">Nachricht an deine Eltern (freiwillig)<textarea id="notiz" maxlength="200" rows="2"></textarea></label>
<button id="bitten" class="p">Um mehr Zeit bitten</button>
</div>
<p id="info" role="status" aria-live="polite"></p>
<h2>Programme</h2>
<p id="progleer" class="leer">Deine Eltern haben kein Programm gesperrt.</p>
<ul id="prog" class="zeilen"></ul>
<p id="proginfo" role="status" aria-live="polite"></p>
<h2>Webseiten</h2>
<ul class="zeilen"><li><span>Eine Webseite ist gesperrt?</span><a class="knopf" href="web">Website anfragen</a></li></ul>
<h2>Meine Anfragen</h2>
<p id="anfleer" class="leer">Noch keine.</p>
<ul id="anf" class="zeilen"></ul>
</section>
<p class="version">FamilyGuard {WaechterDienstNamen.Version}</p>
</main></body></html>
""";

    /// <summary>
    /// Overview script. It fetches kind/status on load and every five seconds and hands it to
    /// zeigen, which fills the cards, the four tabs and the request lists; it formats the figures
    /// but doesn't calculate them. Durations round to whole minutes, so dauer(5400) gives "1 Std.
    /// 30 Min.", while remaining times round down, so dauerAb(119) gives "1 Min.". Times map to
    /// quarter hours for the day bar: "07:30" becomes 30. liste replaces a list's children only
    /// when the keys of its entries change, which keeps focus on buttons between polls.
    /// </summary>
    private const string KindJs = """
'use strict';
const $ = id => document.getElementById(id);
// Kartenansicht: ueberall dasselbe Zeitformat 'X Std. Y Min.' bzw. 'Y Min.' (gerundet); Restzeiten abgerundet (nie mehr versprechen, als da ist).
const dauer = s => { const m = Math.max(0, Math.round(s / 60)); const h = Math.floor(m / 60); return h ? h + ' Std.' + (m % 60 ? ' ' + (m % 60) + ' Min.' : '') : m + ' Min.'; };
const dauerAb = s => dauer(Math.floor(Math.max(0, s || 0) / 60) * 60);
// 'HH:mm' -> '16' bzw. '7:30' (Minuten nur, wenn nicht voll); Fenster '16–20 Uhr', Ende 00:00 = 24.
const stunde = t => { const [h, m] = String(t || '').split(':'); return String(Number(h)) + (m && m !== '00' ? ':' + m : ''); };
const fensterText = f => stunde(f.von) + '–' + (f.bis === '00:00' ? '24' : stunde(f.bis)) + ' Uhr';
// Zeitkarten: '15:00 – 16:00 Uhr' (Ende 00:00 = 24:00)
const uhrzeit = t => { const [h, m] = String(t || '').split(':'); return String(h || '0').padStart(2, '0') + ':' + String(m || '0').padStart(2, '0'); };
const spanne = (von, bis) => uhrzeit(von) + ' – ' + (bis === '00:00' ? '24:00' : uhrzeit(bis)) + ' Uhr';
// Zeitpunkt vom Waechter ('14:05', 'gestern 18:20', '30.10. 09:00'): nur Uhrzeit = heute
const zeitpunkt = t => /^\d\d:\d\d$/.test(t) ? 'heute ' + t : t;
const gross = (id, text, wort) => { $(id).textContent = text; $(id).setAttribute('class', wort ? 'gross wort' : 'gross'); };
const wiederText = s => s.wiederFrei && s.wiederFrei.bekannt && s.wiederFrei.text ? s.wiederFrei.text : '';
// Symbole (inline-SVG, aria-hidden, nur Zierde - die Bedeutung steht immer als Text daneben). Ohne SVG-Unterstuetzung: kein Symbol.
const symbole = {
  haus: 'M3 11 12 4l9 7M5 10v10h5v-6h4v6h5V10', kalender: 'M4 6h16v14H4zM4 10h16M8 3v5M16 3v5', balken: 'M5 20v-8M12 20V5M19 20v-5M3 20h18',
  blase: 'M4 5h16v11H9l-5 4zM9 10.5h.01M12 10.5h.01M15 10.5h.01', buch: 'M12 6C10 4.5 7 4 3 4.5V19c4-.5 7 0 9 1.5 2-1.5 5-2 9-1.5V4.5C17 4 14 4.5 12 6zm0 0v14.5',
  sonne: 'M12 8a4 4 0 1 0 0 8 4 4 0 0 0 0-8zM12 2v2M12 20v2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M2 12h2M20 12h2M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4',
  stern: 'M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1-4.4-4.3 6.1-.9z', mond: 'M20 14.5A8 8 0 1 1 9.5 4a6.5 6.5 0 0 0 10.5 10.5z',
  freizeit: 'M7 9h10a4 4 0 0 1 4 4v2a3 3 0 0 1-5.4 1.8L14.5 15h-5l-1.1 1.8A3 3 0 0 1 3 15v-2a4 4 0 0 1 4-4zM8 11v4M6 13h4M15.5 12.5h.01M17.5 14.5h.01',
  uhr: 'M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18zM12 7v5l3 2', info: 'M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18zM12 11v5M12 8h.01', nein: 'M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18zM5.6 5.6l12.8 12.8'
};
function symbol(name, klasse) {
  if (typeof document.createElementNS !== 'function' || !symbole[name]) return null;
  const ns = 'http://www.w3.org/2000/svg', s = document.createElementNS(ns, 'svg'), p = document.createElementNS(ns, 'path');
  s.setAttribute('viewBox', '0 0 24 24'); s.setAttribute('aria-hidden', 'true'); s.setAttribute('focusable', 'false'); s.setAttribute('class', 'fg-symbol' + (klasse ? ' ' + klasse : ''));
  p.setAttribute('d', symbole[name]); s.appendChild(p);
  return s;
}
function el(tag, klasse, text) { const e = document.createElement(tag); if (klasse) e.setAttribute('class', klasse); if (text != null) e.textContent = text; return e; }
const dazu = (e, kind) => { if (kind) e.appendChild(kind); return e; };
// Nutzung heute, getrennt: mit anderen Geraeten drei klare Angaben - alle Geraete / dieser PC / andere Geraete (mit Stand). Alles fertig vom Waechter.
function nutzung(s) {
  const andere = s.andereSekunden > 0 ? s.andereSekunden : 0;
  return {
    genutzt: (andere ? 'Heute genutzt (alle Geräte): ' : 'Heute genutzt: ') + dauer(s.genutztSekunden),
    eigene: andere && typeof s.eigeneSekunden === 'number' ? 'An diesem PC: ' + dauer(s.eigeneSekunden) : '',
    andere: andere ? 'An anderen Geräten: ' + (andere < 60 ? 'weniger als 1 Min.' : dauer(andere)) + (typeof s.andereStand === 'string' && s.andereStand ? ' (Stand ' + s.andereStand + ')' : '') : ''
  };
}
// Kopf und Kacheln: alles kommt fertig vom Waechter (Uebersicht) - hier wird nur formatiert, nicht gerechnet.
function kacheln(s) {
  const name = typeof s.name === 'string' ? s.name : '';
  $('hallo').textContent = name ? 'Hallo ' + name + '!' : ''; $('hallo').hidden = !name;
  if (!s.regel) {
    gross('rest', 'Keine Zeitregel', true); $('restvon').textContent = 'Für diesen PC ist noch keine Zeitregel eingestellt.'; $('genutzt').textContent = '';
    gross('fenster', 'Kein Zeitplan', true); $('fensterinfo').textContent = '';
    return;
  }
  if (s.gesperrt) gross('rest', s.grund === 'Budget' ? 'Tageszeit aufgebraucht' : 'Gerade gesperrt', true);
  else if (s.budgetMinuten == null) gross('rest', 'Kein Tageslimit', true);
  else gross('rest', dauerAb(s.restSekunden), false);
  $('restvon').textContent = s.budgetMinuten == null ? '' : 'von ' + dauer(s.budgetMinuten * 60) + ' heute' + (s.extraMinuten ? ' (+' + dauer(s.extraMinuten * 60) + ' extra)' : '');
  $('genutzt').textContent = nutzung(s).genutzt;
  // Tageszeit aufgebraucht: das Fenster gilt weiter (nur die Zeit ist weg). Andere Sperren (Schlafenszeit, Pause, Zeitplan): jetzt keine Bildschirmzeit.
  if (s.fenster && (!s.gesperrt || s.grund === 'Budget')) { gross('fenster', fensterText(s.fenster), false); $('fensterinfo').textContent = s.fenster.name || ''; }
  else if (s.gesperrt) { gross('fenster', 'Gerade keine Bildschirmzeit', true); $('fensterinfo').textContent = wiederText(s) ? 'Wieder ab ' + wiederText(s) : 'Wann es wieder geht, ist noch nicht bekannt.'; }
  else if (!s.hatZeitplan) { gross('fenster', 'Kein Zeitplan', true); $('fensterinfo').textContent = s.budgetMinuten == null ? 'Heute gibt es keine festen Zeiten.' : 'Es gilt nur das Tageslimit.'; }
  else { gross('fenster', 'Kein Zeitfenster', true); $('fensterinfo').textContent = ''; }
}
const gruende = {
  Budget: 'Deine Bildschirmzeit für heute ist aufgebraucht.',
  Category: 'Das Zeitlimit für diese Art von Apps ist für heute erreicht.',
  Downtime: 'Jetzt ist Schlafenszeit.',
  Schedule: 'Jetzt ist laut deinem Zeitplan keine Bildschirmzeit.',
  Paused: 'Deine Eltern haben das Gerät gerade pausiert.'
};
const antworten = { Pending: 'Deine Bitte ist bei deinen Eltern. Sobald sie antworten, steht es hier.', Approved: 'Deine Eltern haben zugestimmt.', Denied: 'Deine Eltern haben abgelehnt.', Expired: 'Deine Bitte ist abgelaufen.' };
const stand = { Pending: 'wartet auf deine Eltern', Approved: 'erlaubt', Denied: 'abgelehnt', Expired: 'abgelaufen' };
let gesendet = false, geladen = false;
// Ehrlicher Verbindungsstand (fertig vom Waechter/Relay): ruhige Statuszeile, und eine Bitte, die noch nicht bei den Eltern ist, heisst 'vorgemerkt'.
const vorgemerktText = s => s.verbindung && s.verbindung.verbunden === true ? 'Wird gerade an deine Eltern gesendet …' : 'Vorgemerkt – wird gesendet, sobald wieder Verbindung da ist.';
const vorgemerktStand = s => s.verbindung && s.verbindung.verbunden === true ? 'wird gerade gesendet …' : 'vorgemerkt – wird gesendet, sobald wieder Verbindung da ist';
function verbindungZeigen(s) {
  const v = s.verbindung && typeof s.verbindung === 'object' ? s.verbindung : null;
  const t = !v ? '' : v.verbunden === true ? 'Verbunden' : 'Verbindung gerade unterbrochen. Dein Schutz bleibt aktiv.';
  $('verbindung').textContent = t; $('verbindung').hidden = !t;
  if (v) $('verbindung').setAttribute('data-st', v.verbunden === true ? 'ok' : 'hinweis');
  const k = v && v.verbunden !== true && typeof v.letzterKontakt === 'string' && v.letzterKontakt ? 'Zuletzt abgeglichen: ' + zeitpunkt(v.letzterKontakt) : '';
  $('verbindungstand').textContent = k; $('verbindungstand').hidden = !k;
}
const kennung = (text, knopf) => text + '|' + (knopf ? knopf.textContent + (knopf.disabled ? '0' : '1') : '');
const zeile = (text, knopf) => { const li = document.createElement('li'); const sp = document.createElement('span'); sp.textContent = text; li.appendChild(sp); if (knopf) li.appendChild(knopf); li.k = kennung(text, knopf); return li; };
// Kinderansicht 0.5.4: eine Liste wird nur neu gebaut, wenn sich ihr Inhalt geaendert hat - beim 5-Sekunden-Aktualisieren bleibt der Fokus
// (z. B. auf 'Freigabe beantragen') sonst stehen. listenStand merkt sich den zuletzt gezeigten Inhalt je Liste.
const listenStand = {};
function liste(id, leerId, eintraege) {
  const k = eintraege.map(li => li.k || '').join('\n');
  if (listenStand[id] !== k) { $(id).replaceChildren(...eintraege); listenStand[id] = k; }
  if (leerId) $(leerId).hidden = eintraege.length > 0;
}
async function programmBitten(p, knopf, infoId = 'proginfo') {
  knopf.disabled = true; $(infoId).textContent = '';
  try {
    const r = await fetch('kind/programm', { method: 'POST', headers: { 'Content-Type': 'application/json', 'X-Waechter': '1' }, body: JSON.stringify({ exe: p.exe }) });
    const j = await r.json().catch(() => ({}));
    $(infoId).textContent = r.ok ? (j.vorgemerkt === true ? 'Vorgemerkt – deine Bitte für ' + p.name + ' wird gesendet, sobald wieder Verbindung da ist.'
      : 'Deine Bitte für ' + p.name + ' ist bei deinen Eltern.') : (j.fehler || 'Die Bitte konnte nicht gesendet werden.');
  } catch { $(infoId).textContent = 'Die Bitte konnte nicht gesendet werden.'; }
  delete listenStand.prog; delete listenStand.darf; // Knopf-Zustand neu aufbauen (auch wenn die Bitte nicht angenommen wurde)
  laden();
}
// 'Was darf ich gerade?' (minimal und ehrlich): nur was die Durchsetzung wirklich sagt - Bildschirmzeit, von den Eltern gesperrte Programme, Websites.
// Jede Zeile nach demselben Muster: links Bezeichnung, rechts Statuswort und ggf. Knopf.
const grundKurz = { Budget: 'Tageszeit aufgebraucht', Downtime: 'Schlafenszeit', Schedule: 'Zeitplan', Paused: 'Pause', Category: 'Limit erreicht' };
function darfZeile(name, status, art, knopf) {
  const li = document.createElement('li'); const n = document.createElement('span'); n.textContent = name; li.appendChild(n);
  const rechts = document.createElement('span'); rechts.setAttribute('class', 'rechts');
  if (status) { const st = document.createElement('span'); st.setAttribute('class', 'st'); st.setAttribute('data-st', art); st.textContent = status; rechts.appendChild(st); }
  if (knopf) rechts.appendChild(knopf);
  li.appendChild(rechts); li.k = kennung(name + '|' + status, knopf);
  return li;
}
// Je Art (aus der Regel, fertig vom Waechter: KinderArten fragt Evaluate fuer ein Programm dieser Art). Unbekannter Zustand = keine Zeile.
const rest = s => s < 60 ? 'weniger als 1 Min.' : dauerAb(s);
function artZeile(a, s) {
  const w = a.wiederFrei && a.wiederFrei.bekannt && a.wiederFrei.text ? ' (wieder ab ' + a.wiederFrei.text + ')' : '';
  const st = { 'erlaubt': ['Erlaubt', 'ok'], 'erlaubt-limit': ['Erlaubt – noch ' + rest(a.restSekunden || 0), 'ok'], 'aufgebraucht': ['Limit aufgebraucht', 'stop'],
    'nicht-erlaubt': ['Gerade nicht erlaubt' + w, 'stop'], 'gesperrt': ['Gesperrt (' + (grundKurz[s.grund] || 'gesperrt') + ')', 'stop'] }[a.zustand];
  return st && typeof a.name === 'string' && a.name ? darfZeile(a.name, st[0], st[1]) : null;
}
function darf(s) {
  const zeit = !s.regel ? darfZeile('Bildschirmzeit', 'Keine Zeitregel', 'mute')
    : s.gesperrt ? darfZeile('Bildschirmzeit', 'Gesperrt (' + (grundKurz[s.grund] || 'gesperrt') + ')', 'stop') : darfZeile('Bildschirmzeit', 'Erlaubt', 'ok');
  const arten = s.regel && Array.isArray(s.arten) ? s.arten.map(a => artZeile(a, s)).filter(Boolean) : [];
  const programme = (s.programme || []).map(p => {
    const offen = (s.anfragen || []).some(a => a.art === 'programm' && a.app === p.name && a.status === 'Pending');
    const k = document.createElement('button'); k.textContent = offen ? 'Freigabe beantragt' : 'Freigabe beantragen'; k.setAttribute('aria-label', k.textContent + ' für ' + p.name);
    k.disabled = offen; k.addEventListener('click', () => programmBitten(p, k, 'darfinfo'));
    return darfZeile(p.name, 'Gesperrt', 'stop', k);
  });
  const web = document.createElement('a'); web.setAttribute('class', 'knopf'); web.setAttribute('href', 'web'); web.textContent = 'Freigabe beantragen';
  web.setAttribute('aria-label', 'Freigabe für eine gesperrte Website beantragen');
  // Gesperrte Websites: Statuswort wie bei den anderen Zeilen, darunter kurz, was beim Anfragen passiert (der Weg bleibt die Seite 'Website anfragen').
  const websites = darfZeile('Gesperrte Websites', 'Nur mit Freigabe', 'mute', web);
  websites.appendChild(el('p', 'fg-zeile-hinweis', 'Du gibst die Adresse ein, deine Eltern entscheiden.'));
  liste('darf', null, [zeit, ...arten, ...programme, websites]);
}
// Reiter Zeitplan: Tageskacheln fuer heute und die naechsten sechs Tage (Reihenfolge wie vom Waechter: heute zuerst), darunter
// GENAU EINE Karte fuer den gewaehlten Tag. Alle sieben Karten stehen im Dokument, sichtbar ist nur die gewaehlte. Alles fertig vom Waechter
// (KinderWoche: dieselben Regel-Funktionen wie die Durchsetzung; Tagesleiste, wirksame Fensterzeiten und Hinweis zum Tageslimit kommen von dort).
const limitText = m => m == null ? 'Kein Tageslimit' : m ? dauer(m * 60) : 'Keine freie Zeit';
const tagTyp = t => t.sonderplan ? ['Sonderplan', 'stern'] : t.tagestyp === 'Wochenende' ? ['Wochenende', 'sonne'] : [t.tagestyp || 'Schultag', 'buch'];
const artSymbol = { lernen: 'buch', frei: 'freizeit', schlaf: 'mond', nein: 'nein' };
const minute = t => { const [h, m] = String(t || '').split(':').map(Number); return (h || 0) * 60 + (m || 0); };
const viertel = t => Math.max(0, Math.min(96, Math.round(minute(t) / 15)));
const viertelText = q => String(Math.floor(q / 4)).padStart(2, '0') + ':' + String((q % 4) * 15).padStart(2, '0');
// Marken ueber/unter der Leiste: Abschnitte von Marke zu Marke (Breite in Viertelstunden ueber Klassen, CSP), Beschriftung am Anfang des Abschnitts.
function markenReihe(punkte, klasse, mitText) {
  const reihe = el('div', 'fg-marken ' + klasse);
  for (let i = 0; i + 1 < punkte.length; i++) {
    const n = punkte[i + 1] - punkte[i]; if (n <= 0) continue;
    const z = el('span', 'fg-n' + n);
    if (mitText(i)) z.appendChild(el('span', 'fg-marke' + (punkte[i] === 0 ? ' fg-marke-anfang' : '') + (klasse === 'fg-grenzen' && i % 2 === 0 ? ' fg-marke-tief' : ''), viertelText(punkte[i])));
    if (i + 2 === punkte.length && klasse === 'fg-feste') z.appendChild(el('span', 'fg-marke fg-marke-ende', '24:00'));
    reihe.appendChild(z);
  }
  return reihe;
}
function leisteBlock(t) {
  const abschnitte = Array.isArray(t.leiste) ? t.leiste.filter(a => viertel(a.bis) > viertel(a.von)) : [];
  if (!abschnitte.length) return null; // alter Waechter ohne Leiste: keine Zeichnung (nichts selbst gerechnet)
  const block = el('div', 'fg-leiste-block'); block.setAttribute('aria-hidden', 'true');
  block.appendChild(markenReihe([0, 24, 48, 72, 96], 'fg-feste', () => true));
  const leiste = el('div', 'fg-leiste');
  for (const a of abschnitte) { const z = el('span', 'fg-abschnitt fg-n' + (viertel(a.bis) - viertel(a.von))); z.setAttribute('data-art', artSymbol[a.art] ? a.art : 'nein'); leiste.appendChild(z); }
  block.appendChild(leiste);
  // Grenzen der Abschnitte dieses Tages (z. B. 15:00, 16:00, 20:00, 21:00); mindestens 1 Std Abstand, abwechselnd hoch/tief, damit nichts uebereinander steht
  const grenzen = [];
  for (const q of [...new Set(abschnitte.flatMap(a => [viertel(a.von), viertel(a.bis)]))].sort((a, b) => a - b))
    if (q > 0 && q < 96 && q % 24 !== 0 && (!grenzen.length || q - grenzen[grenzen.length - 1] >= 4)) grenzen.push(q);
  if (grenzen.length) block.appendChild(markenReihe([0, ...grenzen, 96], 'fg-grenzen', i => i > 0));
  return block;
}
function zeitZeile(art, titel, unter, zeit) {
  const li = el('li', 'fg-zeitzeile'); li.setAttribute('data-art', art);
  li.appendChild(dazu(el('span', 'fg-symbolkachel'), symbol(artSymbol[art] || 'nein')));
  const txt = el('span', 'fg-zeitzeile-text'); txt.appendChild(el('strong', null, titel)); txt.appendChild(el('span', 'fg-unterzeile', unter)); li.appendChild(txt);
  li.appendChild(el('span', 'fg-pille fg-zeitpille', zeit));
  return li;
}
// Titel = Name des Fensters aus der Regel (ohne Namen 'Bildschirmzeit erlaubt'), Untertitel = die erlaubten Arten in Worten; Zeit = wirksame Zeit.
function fensterZeile(f) {
  const art = f.art || (f.erlaubt ? 'frei' : 'nein');
  const titel = f.name || (f.erlaubt ? 'Bildschirmzeit erlaubt' : 'Nicht erlaubt');
  const gekuerzt = (f.wirkVon && f.wirkVon !== f.von) || (f.wirkBis && f.wirkBis !== f.bis);
  const unter = (f.erlaubt ? ((f.arten || []).length ? 'Erlaubt: ' + f.arten.join(', ') : 'Erlaubt') : 'Gesperrt – hier ist nichts erlaubt') + (gekuerzt ? ' · endet mit der Schlafenszeit' : '');
  return zeitZeile(art, titel, unter, spanne(f.wirkVon || f.von, f.wirkBis || f.bis));
}
function limitKarte(t) {
  const k = el('div', 'fg-limitkarte fg-karte');
  const kopf = dazu(el('h4', 'fg-limitkopf'), symbol('uhr')); kopf.appendChild(el('span', null, 'Dein Tageslimit')); k.appendChild(kopf);
  k.appendChild(el('p', 'fg-limitwert', limitText(t.limitMinuten)));
  const text = t.limitMinuten == null ? (t.zeitplan ? 'Kein Tageslimit – es gelten nur die Zeitfenster.' : '')
    : t.limitMinuten ? 'So viel Bildschirmzeit steht dir an diesem Tag insgesamt zur Verfügung.' : 'An diesem Tag ist keine Bildschirmzeit eingeplant.';
  if (text) k.appendChild(el('p', 'fg-limittext', text));
  // Hinweis nur, wenn die anrechenbare Fensterzeit groesser als das Tageslimit ist (berechnet der Waechter: limitVorEnde)
  if (t.limitMinuten > 0 && typeof t.limitVorEnde === 'string' && t.limitVorEnde) {
    const box = el('div', 'fg-hinweisbox'); box.appendChild(dazu(el('strong'), symbol('info'))).appendChild(el('span', null, 'Hinweis'));
    box.appendChild(el('p', null, 'Das Tageslimit gilt zusätzlich zu den Zeitfenstern. Es kann vor ' + (t.limitVorEnde === '24:00' ? 'Mitternacht' : uhrzeit(t.limitVorEnde) + ' Uhr') + ' aufgebraucht sein.'));
    k.appendChild(box);
  }
  return k;
}
function tagZeile(t) {
  const li = el('li', 'tag fg-tag'); li.datum = t.datum;
  if (t.heute) li.setAttribute('aria-current', 'date');
  li.appendChild(el('h3', 'tagkopf', t.wochentag + ', ' + t.kurz + (t.heute ? ' – Heute' : '')));
  const typ = el('span', 'fg-pille tagtyp', t.tagestyp); typ.setAttribute('data-typ', t.tagestyp === 'Wochenende' ? 'wochenende' : 'schultag'); li.appendChild(typ);
  if (t.sonderplan) li.appendChild(el('div', 'zeile sonder', 'Sonderplan – an diesem Tag gelten besondere Zeiten.'));
  dazu(li, leisteBlock(t));
  // Schlafenszeit vom Vorabend (laut Leiste des Waechters ab 00:00): eigene Zeile, damit Leiste und Text zusammenpassen
  const morgens = Array.isArray(t.leiste) && t.leiste[0] && t.leiste[0].art === 'schlaf' && t.leiste[0].von === '00:00' ? t.leiste[0] : null;
  const zeiten = (morgens ? [[-1, zeitZeile('schlaf', 'Schlafenszeit', 'PC-Nutzung nicht möglich – seit dem Vorabend', spanne(morgens.von, morgens.bis))]] : [])
    .concat((t.fenster || []).filter(f => !f.entfaellt).map(f => [minute(f.wirkVon || f.von), fensterZeile(f)]))
    .concat((t.schlafenszeit || []).map(s => [minute(s.von), zeitZeile('schlaf', 'Schlafenszeit', 'PC-Nutzung nicht möglich' + (s.ueberMitternacht ? ' – bis zum nächsten Morgen' : ''), spanne(s.von, s.bis))]))
    .sort((a, b) => a[0] - b[0]).map(x => x[1]);
  if (zeiten.length) { const ul = el('ul', 'fg-fensterliste'); ul.setAttribute('aria-label', 'Zeiten am ' + t.wochentag + ', ' + t.kurz); zeiten.forEach(z => ul.appendChild(z)); li.appendChild(ul); }
  const schlaf = t.schlafenszeit || [];
  const sonst = t.zeitplan ? 'Sonst gesperrt.' : t.limitMinuten == null ? 'Kein Zeitplan und kein Tageslimit' + (schlaf.length ? ' – es gilt nur die Schlafenszeit.' : '.')
    : 'Kein Zeitplan – es gilt nur das Tageslimit' + (schlaf.length ? ' und die Schlafenszeit.' : '.');
  li.appendChild(el('div', t.zeitplan ? 'zeile tagsonst' : 'zeile hinweis tagsonst', sonst));
  if (t.zeitumstellung) li.appendChild(el('div', 'zeile hinweis tagumstellung', 'An diesem Tag wird die Uhr umgestellt.'));
  li.appendChild(limitKarte(t));
  li.k = JSON.stringify(t);
  return li;
}
function tagChip(t) {
  const [typ, sym] = tagTyp(t);
  const b = el('button', 'fg-chip'); b.setAttribute('type', 'button'); b.setAttribute('data-typ', sym); b.datum = t.datum;
  b.setAttribute('aria-label', t.wochentag + ', ' + t.kurz + (t.heute ? ', heute' : '') + ', ' + typ);
  b.appendChild(el('span', 'fg-chip-tag', String(t.wochentag || '').slice(0, 2)));
  dazu(b, symbol(sym, 'fg-chip-symbol'));
  b.appendChild(el('span', 'fg-chip-typ', typ));
  b.appendChild(el('span', 'fg-chip-datum', t.kurz));
  if (t.heute) b.appendChild(el('span', 'fg-chip-heute', 'Heute'));
  b.addEventListener('click', () => tagWaehlen(t.datum, false, true));
  b.addEventListener('keydown', tagTaste);
  b.k = JSON.stringify([t.datum, t.wochentag, t.kurz, t.heute, typ]);
  return b;
}
// Auswahl des Tages: bleibt beim Aktualisieren stehen; faellt der gewaehlte Tag weg (Mitternacht), gilt wieder heute.
let tagGewaehlt = null, tageListe = [];
function tagAnzeigen(fokus, rollen) {
  if (!tageListe.some(t => t.datum === tagGewaehlt)) tagGewaehlt = (tageListe.find(t => t.heute) || tageListe[0] || {}).datum || null;
  for (const b of $('tage').children) {
    const an = b.datum === tagGewaehlt;
    b.setAttribute('aria-pressed', an ? 'true' : 'false'); b.setAttribute('tabindex', an ? '0' : '-1');
    if (an && fokus) b.focus();
    if (an && rollen && typeof b.scrollIntoView === 'function') b.scrollIntoView({ block: 'nearest', inline: 'nearest' });
  }
  for (const li of $('woche').children) li.hidden = li.datum !== tagGewaehlt;
}
function tagWaehlen(datum, fokus, rollen) {
  if (!tageListe.some(t => t.datum === datum)) return;
  tagGewaehlt = datum; tagAnzeigen(fokus, rollen);
}
function tagTaste(ev) {
  const i = tageListe.findIndex(t => t.datum === tagGewaehlt), n = tageListe.length;
  const ziel = i < 0 ? undefined : { ArrowRight: (i + 1) % n, ArrowLeft: (i + n - 1) % n, Home: 0, End: n - 1 }[ev.key];
  if (ziel === undefined) return;
  ev.preventDefault(); tagWaehlen(tageListe[ziel].datum, true, true);
}
function wocheZeigen(s) {
  tageListe = s.regel && Array.isArray(s.woche) ? s.woche : [];
  liste('woche', 'wocheleer', tageListe.map(tagZeile));
  liste('tage', null, tageListe.map(tagChip));
  $('tage').hidden = !tageListe.length; $('legende').hidden = !tageListe.length;
  $('planalt').hidden = tageListe.length > 0; // alter Waechter ohne Wochenplan: die bisherige Liste 'Zeitplan heute'
  tagAnzeigen(false, false);
  // Stand des Zeitplans (fertig vom Waechter): zuletzt abgeglichen bzw. noch nie von den Eltern empfangen; bei unterbrochener Verbindung ein Satz dazu
  const ps = s.planStand && typeof s.planStand === 'object' ? s.planStand : null;
  const pt = !ps || !tageListe.length ? '' : ps.empfangen !== true ? 'Noch kein Zeitplan von deinen Eltern empfangen.'
    : typeof ps.zeit === 'string' && ps.zeit ? 'Zeitplan zuletzt abgeglichen: ' + zeitpunkt(ps.zeit) : '';
  $('planstand').textContent = pt; $('planstand').hidden = !pt;
  const off = pt && ps.empfangen === true && s.verbindung && s.verbindung.verbunden === false ? 'Verbindung gerade unterbrochen – angezeigt wird der zuletzt abgeglichene Zeitplan.' : '';
  $('planstandoffline').textContent = off; $('planstandoffline').hidden = !off;
}
// Reiter Aktivitaet: 7 Tage fertig vom Waechter (KinderAktivitaet, lokale Zeitzaehlung) - Tag ohne Daten = 'Keine Daten', nie eine erfundene 0.
function nutzungZeile(t) {
  const li = document.createElement('li');
  if (t.heute) li.setAttribute('aria-current', 'date');
  const n = document.createElement('span'); n.textContent = String(t.wochentag || '').slice(0, 2) + ' ' + t.kurz + (t.heute ? ' – Heute' : ''); li.appendChild(n);
  const spur = document.createElement('span'); spur.setAttribute('class', 'spur'); spur.setAttribute('aria-hidden', 'true');
  const bar = document.createElement('span'); bar.setAttribute('class', 'bar w' + Math.max(0, Math.min(10, Math.round((t.anteil || 0) / 10)))); spur.appendChild(bar); li.appendChild(spur);
  const w = document.createElement('span'); w.setAttribute('class', 'wert'); w.textContent = t.sekunden == null ? 'Keine Daten' : dauer(t.sekunden); li.appendChild(w);
  li.k = JSON.stringify(t);
  return li;
}
function aktivitaet(s) {
  const a = s.regel && s.aktivitaet && Array.isArray(s.aktivitaet.tage) ? s.aktivitaet : null;
  liste('nutzung', 'nutzungleer', a ? a.tage.map(nutzungZeile) : []);
  liste('artnutzung', 'artnutzungleer', a && Array.isArray(a.artenHeute) ? a.artenHeute.map(x => zeile(x.name + ': ' + dauer(x.sekunden))) : []);
  // Die sieben Tage ueberspannen zwei Kalenderwochen - deshalb 'Letzte 7 Tage', nicht 'Diese Woche'
  $('nutzungsumme').textContent = a && a.tage.length ? 'Letzte 7 Tage: ' + dauer(a.wocheSekunden || 0)
    + (a.tageMitDaten < a.tage.length ? ' (Daten von ' + a.tageMitDaten + ' der ' + a.tage.length + ' Tage).' : '') : '';
}
const webZeit = iso => { const d = new Date(iso); return isNaN(d) ? '' : d.toLocaleString('de-DE', { weekday: 'short', day: '2-digit', month: '2-digit', hour: '2-digit', minute: '2-digit' }); };
const webGilt = w => w.zustand !== 'freigeschaltet' ? '' : w.dauer === '1tag' && w.bis && webZeit(w.bis) ? ' Gilt bis ' + webZeit(w.bis) + '.' : w.dauer === 'dauerhaft' ? ' Dauerhaft erlaubt.' : '';
// Reiter (role=tablist): Umschalten nur im Browser; das Aktualisieren fasst sie nicht an, der gewaehlte Reiter bleibt.
const reiter = ['heute', 'zeitplan', 'aktiv', 'anfragen'];
const reiterSymbol = { heute: 'haus', zeitplan: 'kalender', aktiv: 'balken', anfragen: 'blase' };
let gewaehlt = 'heute';
function reiterWaehlen(name, fokus) {
  if (!reiter.includes(name)) return;
  gewaehlt = name;
  for (const r of reiter) {
    const an = r === name;
    $('tab-' + r).setAttribute('aria-selected', an ? 'true' : 'false');
    $('tab-' + r).setAttribute('tabindex', an ? '0' : '-1');
    $('p-' + r).hidden = !an;
  }
  if (fokus) $('tab-' + name).focus();
}
function reiterTaste(ev) {
  const i = reiter.indexOf(gewaehlt), n = reiter.length;
  const ziel = { ArrowRight: (i + 1) % n, ArrowLeft: (i + n - 1) % n, Home: 0, End: n - 1 }[ev.key];
  if (ziel === undefined) return;
  ev.preventDefault(); reiterWaehlen(reiter[ziel], true);
}
function zeigen(s) {
  kacheln(s);
  verbindungZeigen(s);
  const nz = nutzung(s);
  if (!s.regel) { $('lage').textContent = 'Für diesen PC ist noch keine Zeitregel eingestellt.'; $('detail').textContent = ''; $('bittfeld').hidden = true; $('andere').textContent = ''; $('andere').hidden = true; nz.eigene = ''; }
  else {
    // 0.5.5: bei gesperrter Zeit die fertige Meldung des Waechters (dieselbe Quelle wie Sperrseite und Sperrfenster); ohne sie (aelterer Waechter) der bisherige Text.
    const mld = s.gesperrt && s.meldung && typeof s.meldung === 'object' && typeof s.meldung.satz === 'string' ? s.meldung : null;
    $('lage').textContent = mld ? [mld.satz, mld.wieder, mld.hinweis].filter(Boolean).join(' ')
      : s.gesperrt ? (gruende[s.grund] || 'Gerade ist der PC gesperrt.') + (wiederText(s) ? ' Wieder frei ab ' + wiederText(s) + '.' : '') : 'Du hast noch ' + dauer(s.restSekunden);
    $('detail').textContent = [nz.genutzt, s.budgetMinuten == null ? '' : s.budgetMinuten ? 'Dein Tageslimit: ' + dauer(s.budgetMinuten * 60) : 'Heute ist keine freie Zeit eingeplant.',
      s.extraMinuten ? 'Extra von deinen Eltern: ' + dauer(s.extraMinuten * 60) : ''].filter(Boolean).join(' ');
    // Gemeinsame Tageszeit (0.5.4): "Heute genutzt" zaehlt alle Geraete; getrennt stehen dieser PC und die anderen Geraete (mit Stand) darunter.
    $('andere').textContent = nz.andere; $('andere').hidden = !nz.andere;
    $('bittfeld').hidden = !s.gesperrt;
    $('bitten').disabled = s.anfrageOffen;
    // Der Hinweis unter der Zeit gilt nur Bitten um Zeit; Programm-Bitten stehen unter "Meine Anfragen".
    // Die Zustimmung steht nur da, solange sie wirkt (Freigabe nicht abgelaufen, Extra-Minuten nicht aufgebraucht, nicht wieder gesperrt) - sonst bleibt sie
    // stehen, obwohl das Kind schon wieder gesperrt ist. Abgelehnt/abgelaufen/offen bleiben unveraendert.
    const letzte = (s.anfragen || [])[0];
    const zeigen = letzte && letzte.art === 'zeit' && (letzte.status === 'Pending' || s.gesperrt || gesendet);
    $('info').textContent = zeigen && (letzte.status !== 'Approved' || s.zustimmungWirkt === true)
      ? (letzte.status === 'Pending' && s.anfrageVorgemerkt === true ? vorgemerktText(s) : antworten[letzte.status] || '') : '';
    $('bittleer').hidden = s.gesperrt;
  }
  $('eigene').textContent = nz.eigene; $('eigene').hidden = !nz.eigene;
  // Reiter Heute: die Antwort der Eltern zur Zeit-Bitte auch dort; Reiter Aktivitaet: die Zeilen dieser PC / andere Geraete auch dort.
  $('heuteinfo').textContent = $('info').textContent; $('heuteinfo').hidden = !$('info').textContent;
  // Keine Doppelung mit der Kachel: frei mit Tageslimit steht die Restzeit schon gross oben - die Zeile bleibt im Text, wird aber ausgeblendet;
  // gesperrt (Grund + wieder frei), ohne Tageslimit oder ohne Regel sagt sie mehr als die Kachel und bleibt. Ganzer Block weg, wenn nichts darin steht.
  $('lage').hidden = !!(s.regel && !s.gesperrt && s.budgetMinuten != null);
  $('meinezeit').hidden = $('lage').hidden && $('heuteinfo').hidden;
  $('aktiveigene').textContent = $('eigene').textContent; $('aktiveigene').hidden = $('eigene').hidden;
  $('aktivandere').textContent = $('andere').textContent; $('aktivandere').hidden = $('andere').hidden;
  darf(s);
  wocheZeigen(s);
  aktivitaet(s);
  liste('plan', 'planleer', (s.zeitplan || []).map(z => zeile((z.art === 'schlaf' ? 'Schlafenszeit' : (z.name || 'Erlaubte Zeit')) + ': ' + z.von + ' bis ' + z.bis + ' Uhr')));
  liste('prog', 'progleer', (s.programme || []).map(p => {
    const k = document.createElement('button'); k.textContent = 'Freigabe bitten'; k.setAttribute('aria-label', 'Freigabe bitten für ' + p.name);
    k.addEventListener('click', () => programmBitten(p, k));
    k.disabled = (s.anfragen || []).some(a => a.art === 'programm' && a.app === p.name && a.status === 'Pending');
    return zeile(p.name + ' (gesperrt)', k);
  }));
  // Gueltigkeit genehmigter Bitten fertig vom Waechter (a.gueltig); Websites wie auf der Seite 'Website anfragen' (Gilt bis / Dauerhaft).
  const anf = (s.anfragen || []).map(a => zeile((a.art === 'programm' ? 'Programm ' + (a.app || '') : 'Mehr Zeit' + (a.app ? ' für ' + a.app : '')) + ': '
      + (a.status === 'Pending' && a.vorgemerkt === true ? vorgemerktStand(s) : stand[a.status] || a.status)
      + (a.status === 'Approved' && typeof a.gueltig === 'string' && a.gueltig ? ' – ' + a.gueltig : '')))
    .concat((s.websites || []).map(w => zeile('Webseite ' + (w.domain || '') + ': ' + (w.text || w.zustand || '') + webGilt(w))));
  liste('anf', 'anfleer', anf);
}
async function laden() {
  try { const r = await fetch('kind/status', { cache: 'no-store' }); if (r.ok) { geladen = true; zeigen(await r.json()); } }
  catch { if (!geladen) $('lage').textContent = 'FamilyGuard antwortet gerade nicht. Bitte kurz warten.'; }
}
document.addEventListener('DOMContentLoaded', () => {
  for (const r of reiter) {
    const sy = symbol(reiterSymbol[r]); if (sy) $('tab-' + r).insertBefore(sy, $('tab-' + r).firstChild);
    $('tab-' + r).addEventListener('click', () => reiterWaehlen(r, false));
    $('tab-' + r).addEventListener('keydown', reiterTaste);
    $('p-' + r).setAttribute('tabindex', '0');
  }
  reiterWaehlen('heute', false);
  $('bitten').addEventListener('click', async () => {
    $('bitten').disabled = true; $('info').textContent = '';
    try {
      const r = await fetch('kind/mehr-zeit', { method: 'POST', headers: { 'Content-Type': 'application/json', 'X-Waechter': '1' }, body: JSON.stringify({ notiz: $('notiz').value }) });
      const j = await r.json().catch(() => ({}));
      if (r.ok) { gesendet = true; $('notiz').value = ''; }
      else { $('info').textContent = j.fehler || 'Die Bitte konnte nicht gesendet werden.'; $('bitten').disabled = false; }
    } catch { $('info').textContent = 'Die Bitte konnte nicht gesendet werden.'; $('bitten').disabled = false; }
    laden();
  });
  laden(); setInterval(laden, 5000);
});
""";
}
