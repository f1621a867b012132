/*
 * Serves a small local account web app: embedded UI pages plus JSON routes for bootstrap, login,
 * session, logout, password changes, child accounts and family data. Map registers one middleware
 * that runs before the endpoints. It sets restrictive headers, rejects non-loopback or
 * cross-origin requests, lets only listed paths through, stores the resolved cookie session in
 * HttpContext.Items, and turns KontenFehler and PersonenFehler into JSON errors. Handlers read
 * that session through Session and check role and CSRF through SecurePost. The password-checking
 * routes share one rate limiter, bodies are parsed by Body with exact field sets, and account work
 * goes to KontenSessions. Family data is kept in a per-family directory under familyRoot.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json;

namespace FenvaRix;

/// <summary>Account routes. They receive one authenticated account, not a family body.</summary>
public static class KontenHttp
{
    public const string CookieName = "CockpitSession";
    /// <summary>
    /// Notice text sent back with every family response built by Ergebnis.
    /// </summary>
    private const string Hinweis = "Kontenbasierte lokale Testversion. Kontorollen werden serverseitig geprüft; Profilrollen vergeben keine Anmelderechte. Neue Familien haben keine Geräte-/DNS-Bindungen. Keine Schutzgarantie.";

    /// <summary>
    /// Wraps the message in a PersonenMeldung JSON body with the given status; handlers return it,
    /// and the middleware executes it directly.
    /// </summary>
    private static IResult Error(int code, string message) => Results.Json(new PersonenMeldung(message), PersonenJson.Default.PersonenMeldung, statusCode: code);
    /// <summary>
    /// The non-null cast holds because the middleware answers 401 when no session resolves, except
    /// for POST login and bootstrap, whose handlers never call this.
    /// </summary>
    private static KontoSitzung Session(HttpContext ctx) => (KontoSitzung)ctx.Items[typeof(KontoSitzung)]!;

    /// <summary>
    /// Secure follows the request scheme, so plain-HTTP local use still gets a cookie; Delete is
    /// given the same options so the removal matches the cookie's path.
    /// </summary>
    private static CookieOptions Cookie(bool secure) => new()
    {
        Path = "/",
        HttpOnly = true,
        SameSite = SameSiteMode.Strict,
        Secure = secure,
        IsEssential = true
    };

    /// <summary>
    /// origin is called per request; a non-null result from requestOrigin takes precedence. Without
    /// bootstrap, the bootstrap route is neither mapped nor allowed by the middleware.
    /// </summary>
    public static void Map(WebApplication app, KontenStore store, KontenSessions sessions, string familyRoot,
        Func<string> origin, KontenBootstrap? bootstrap = null, Func<HttpContext, string>? requestOrigin = null)
    {
        // Normalised once so PrepareDirectory and every later Path.Combine use the same absolute
        // root.
        familyRoot = Path.GetFullPath(familyRoot);
        PrivateStoreFiles.PrepareDirectory(familyRoot);
        // One sliding window for the whole process, shared by login, child creation, child
        // password reset and own password change; it is not split by account or client.
        var loginGate = new object();
        var attempts = new Queue<DateTimeOffset>();
        bool AllowLogin()
        {
            lock (loginGate)
            {
                // Entries at least a minute old are dropped first; with 20 left, the 21st call
                // returns false and is not queued, so refused calls do not extend the lockout.
                var now = DateTimeOffset.UtcNow;
                while (attempts.TryPeek(out var oldest) && now - oldest >= TimeSpan.FromMinutes(1)) attempts.Dequeue();
                if (attempts.Count >= 20) return false;
                attempts.Enqueue(now);
                return true;
            }
        }
        // The family id comes from the server-side session, never from the request; "N" formats it
        // as 32 hex digits without hyphens for the directory name. A new store object is built on
        // each call.
        IPersonenStore FamilyStore(KontoSitzung s) => new PersonenJsonStore(Path.Combine(familyRoot, s.Account.FamilyId.ToString("N")), new Konfig(), s.Account.FamilyId);
        string EffectiveOrigin(HttpContext ctx) => requestOrigin?.Invoke(ctx) ?? origin();
        // CSRF and origin checking is delegated to DienstSperrenHttp.Autorisiert with the
        // session's own token.
        bool SecurePost(HttpContext ctx, KontoSitzung s) => DienstSperrenHttp.Autorisiert(ctx.Request, EffectiveOrigin(ctx), s.CsrfToken);

        // Exact, case-sensitive paths; the middleware uses this same dictionary to serve these
        // pages without a session.
        var publicPages = new Dictionary<string, (string Resource, string ContentType)>(StringComparer.Ordinal)
        {
            ["/"] = ("index.html", "text/html; charset=utf-8"),
            ["/konten.js"] = ("konten.js", "text/javascript; charset=utf-8"),
            ["/konten.css"] = ("konten.css", "text/css; charset=utf-8")
        };
        foreach (var (path, page) in publicPages)
        {
            // Resources are read once during Map, so a missing one stops startup with an exception
            // instead of serving an empty page.
            using var input = typeof(KontenHttp).Assembly.GetManifestResourceStream("FenvaRix.KontenUi." + page.Resource)
                ?? throw new InvalidOperationException("Kontenoberfläche fehlt.");
            using var reader = new StreamReader(input);
            var content = reader.ReadToEnd();
            app.MapGet(path, () => Results.Content(content, page.ContentType));
        }

        app.Use(async (ctx, next) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            // Default policy for API responses; public pages get a wider one further down.
            ctx.Response.Headers.ContentSecurityPolicy = "default-src 'none'; frame-ancestors 'none'";
            ctx.Response.Headers.XContentTypeOptions = "nosniff";
            ctx.Response.Headers.XFrameOptions = "DENY";
            var request = ctx.Request;
            var loopback = ctx.Connection.RemoteIpAddress is { } remote && System.Net.IPAddress.IsLoopback(remote);
            // Rejected when the caller is not loopback (an unknown remote address counts as not
            // loopback), when the request's own scheme and host differ from the effective origin,
            // when an Origin header is present and differs, or when Sec-Fetch-Site is anything but
            // same-origin or none. Example: Sec-Fetch-Site "same-site" is refused.
            bool crossSite = !loopback || request.Scheme + "://" + request.Host.ToUriComponent() != EffectiveOrigin(ctx)
                || request.Headers.ContainsKey("Origin") && request.Headers.Origin.ToString() != EffectiveOrigin(ctx)
                || request.Headers.TryGetValue("Sec-Fetch-Site", out var fetchSite) &&
                   fetchSite.ToString() switch { "same-origin" or "none" => false, _ => true };
            if (crossSite)
            {
                await Error(403, "Nur Aufrufe aus dieser lokalen Konteninstanz sind erlaubt.").ExecuteAsync(ctx);
                return;
            }
            var path = request.Path.Value;
            if (path is not null && publicPages.ContainsKey(path))
            {
                if (request.QueryString.HasValue)
                {
                    await Error(400, "Keine URL-Parameter erlaubt.").ExecuteAsync(ctx);
                    return;
                }
                // Pages may load script, style and connections only from their own origin.
                ctx.Response.Headers.ContentSecurityPolicy = "default-src 'none'; script-src 'self'; style-src 'self'; connect-src 'self'; img-src data:; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
                await next();
                return;
            }
            // Every other path gets 404 here before routing runs; bootstrap is allowed only when
            // it is configured.
            if (path is not ("/api/auth/login" or "/api/auth/session" or "/api/auth/logout" or
                    "/api/auth/password" or "/api/familie" or "/api/konten" or "/api/konten/child-password") &&
                !(path == "/api/auth/bootstrap" && bootstrap is not null))
            {
                await Error(404, "Nicht verfügbar.").ExecuteAsync(ctx);
                return;
            }
            try
            {
                var session = sessions.Resolve(request.Cookies[CookieName]);
                if (session is not null) ctx.Items[typeof(KontoSitzung)] = session;
                // Only a POST to login or bootstrap may continue without a session; a GET to those
                // paths without one gets 401.
                if (!(request.Method == "POST" && path is ("/api/auth/login" or "/api/auth/bootstrap")) && session is null)
                { await Error(401, "Anmeldung erforderlich.").ExecuteAsync(ctx); return; }
                // API routes take no query strings, so a family cannot be chosen by the client.
                if (request.QueryString.HasValue)
                { await Error(400, "Keine clientseitige Familienauswahl.").ExecuteAsync(ctx); return; }
                // Errors thrown by handlers, such as Body's KontenFehler, are caught below; other
                // exception types pass on.
                await next();
            }
            catch (KontenFehler ex) { await Error(ex.StatusCode, ex.Message).ExecuteAsync(ctx); }
            catch (PersonenFehler ex) { await Error(ex.StatusCode, ex.Message).ExecuteAsync(ctx); }
        });

        if (bootstrap is not null)
        {
            app.MapPost("/api/auth/bootstrap", async (HttpContext ctx) =>
            {
                // Unlike the middleware, which compares Origin only when it is sent, this route
                // requires the header and an exact match.
                if (ctx.Request.Headers.Origin.ToString() != EffectiveOrigin(ctx)) return Error(403, "Origin erforderlich.");
                var body = await Body(ctx, KontenHttpJson.Default.KontoAnmeldung, Required("login", "password"));
                // The setup value from X-Cockpit-Setup is checked inside bootstrap.Complete.
                bootstrap.Complete(ctx.Request.Headers["X-Cockpit-Setup"].ToString(), body.Login, body.Password);
                return Results.StatusCode(StatusCodes.Status201Created);
            });
        }

        app.MapPost("/api/auth/login", async (HttpContext ctx) =>
        {
            if (ctx.Request.Headers.Origin.ToString() != EffectiveOrigin(ctx)) return Error(403, "Origin erforderlich.");
            // Rate limiting happens before the body is read or the password is checked.
            if (!AllowLogin())
            {
                ctx.Response.Headers.RetryAfter = "60";
                return Error(429, "Zu viele Anmeldeversuche. Später erneut versuchen.");
            }
            var body = await Body(ctx, KontenHttpJson.Default.KontoAnmeldung, Required("login", "password"));
            var ticket = sessions.Login(body.Login, body.Password);
            if (ticket is null) return Error(401, "Anmeldename oder Passwort ungültig.");
            // Session fixation is a server concern and does not depend on a client family choice.
            sessions.Revoke(ctx.Request.Cookies[CookieName]);
            // Set only after the earlier cookie's session has been revoked.
            ctx.Response.Cookies.Append(CookieName, ticket.Token, Cookie(ctx.Request.IsHttps));
            return Results.Json(ticket.Session, KontenHttpJson.Default.KontoSitzung);
        });

        app.MapGet("/api/auth/session", (HttpContext ctx) => Results.Json(Session(ctx), KontenHttpJson.Default.KontoSitzung));
        app.MapGet("/api/konten", (HttpContext ctx) =>
        {
            // The raw cookie is passed on, and KontenSessions resolves it again; the CSRF token
            // returned here is what the client sends on later POSTs.
            var accounts = sessions.ListAccounts(ctx.Request.Cookies[CookieName]);
            var session = Session(ctx);
            return Results.Json(new KontenAntwort(session.Account.FamilyId, session.CsrfToken, accounts),
                KontenHttpJson.Default.KontenAntwort);
        });

        app.MapPost("/api/konten", async (HttpContext ctx) =>
        {
            var current = Session(ctx);
            // The role is compared as the name of Rolle.Eltern. Refused callers are turned away
            // before AllowLogin, so they use up no attempts.
            if (current.Account.Role != nameof(Rolle.Eltern) || !SecurePost(ctx, current))
                return Error(403, "Elternberechtigung und eigene Sicherheitsbestätigung erforderlich.");
            if (!AllowLogin())
            {
                ctx.Response.Headers.RetryAfter = "60";
                return Error(429, "Zu viele Passwortprüfungen. Später erneut versuchen.");
            }
            // The body must contain exactly these keys; a missing or extra key gives 400.
            var body = await Body(ctx, KontenHttpJson.Default.KontoAnlage,
                Required("login", "password", "currentPassword", "bestaetigung"));
            var added = sessions.AddChild(ctx.Request.Cookies[CookieName], body.Login, body.Password,
                body.CurrentPassword, body.Bestaetigung);
            return Results.Json(added, KontenHttpJson.Default.KontoKontext, statusCode: StatusCodes.Status201Created);
        });
        app.MapPost("/api/konten/child-password", async (HttpContext ctx) =>
        {
            var current = Session(ctx);
            if (current.Account.Role != nameof(Rolle.Eltern) || !SecurePost(ctx, current))
                return Error(403, "Elternberechtigung und eigene Sicherheitsbestätigung erforderlich.");
            if (!AllowLogin())
            {
                ctx.Response.Headers.RetryAfter = "60";
                return Error(429, "Zu viele Passwortprüfungen. Später erneut versuchen.");
            }
            var body = await Body(ctx, KontenHttpJson.Default.KindPasswortReset,
                Required("accountId", "currentPassword", "newPassword", "bestaetigung"));
            sessions.ResetChildPassword(ctx.Request.Cookies[CookieName], body.AccountId, body.CurrentPassword,
                body.NewPassword, body.Bestaetigung);
            return Results.NoContent();
        });

        app.MapPost("/api/auth/password", async (HttpContext ctx) =>
        {
            // Open to any role. The cookie is deleted afterwards, so the client has to log in
            // again; whether other sessions end is up to ChangePassword.
            if (!SecurePost(ctx, Session(ctx))) return Error(403, "Sicherheitsprüfung fehlgeschlagen.");
            if (!AllowLogin())
            {
                ctx.Response.Headers.RetryAfter = "60";
                return Error(429, "Zu viele Passwortprüfungen. Später erneut versuchen.");
            }
            var body = await Body(ctx, KontenHttpJson.Default.KontoPasswortwechsel, Required("currentPassword", "newPassword"));
            sessions.ChangePassword(ctx.Request.Cookies[CookieName], body.CurrentPassword, body.NewPassword);
            ctx.Response.Cookies.Delete(CookieName, Cookie(ctx.Request.IsHttps));
            return Results.NoContent();
        });

        app.MapPost("/api/auth/logout", (HttpContext ctx) =>
        {
            if (!SecurePost(ctx, Session(ctx))) return Error(403, "Sicherheitsprüfung fehlgeschlagen.");
            sessions.Revoke(ctx.Request.Cookies[CookieName]);
            ctx.Response.Cookies.Delete(CookieName, Cookie(ctx.Request.IsHttps));
            return Results.NoContent();
        });

        // Reads only the store of the session's own family.
        app.MapGet("/api/familie", (HttpContext ctx) => Ergebnis(FamilyStore(Session(ctx)).Lesen(), Session(ctx)));
        app.MapPost("/api/familie", async (HttpContext ctx) =>
        {
            var current = Session(ctx);
            if (current.Account.Role != nameof(Rolle.Eltern) || !SecurePost(ctx, current))
                return Error(403, "Elternberechtigung und eigene Sicherheitsbestätigung erforderlich.");
            var change = await Body(ctx, PersonenJson.Default.PersonenAenderung,
                Required("aktion", "id", "name", "rolle", "revision", "bestaetigung"));
            // WithCurrent supplies a session for the cookie again, and role and CSRF are checked
            // once more against it, so the write depends on that session and not only on the one
            // read before the body.
            return sessions.WithCurrent<IResult>(ctx.Request.Cookies[CookieName], sitzung =>
                sitzung.Account.Role == nameof(Rolle.Eltern) && SecurePost(ctx, sitzung)
                    ? Ergebnis(FamilyStore(sitzung).Aendern(change), sitzung)
                    : Error(403, "Elternberechtigung und eigene Sicherheitsbestätigung erforderlich."));
        });
    }

    /// <summary>
    /// Returns its arguments unchanged; it only names the field lists at the call sites.
    /// </summary>
    private static string[] Required(params string[] names) => names;

    private static async Task<T> Body<T>(HttpContext ctx, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type,
        string[] required)
    {
        if (!System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out var media)
            || !string.Equals(media.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            throw new KontenFehler(StatusCodes.Status400BadRequest, "application/json erforderlich.");
        try
        {
            // One byte over the 16 KiB limit, so reading stops once the buffer is full. A
            // 16384-byte body passes, and a 16385-byte body is refused without reading the rest.
            var buffer = new byte[16 * 1024 + 1];
            var total = 0;
            int read;
            while (total < buffer.Length && (read = await ctx.Request.Body.ReadAsync(buffer.AsMemory(total), ctx.RequestAborted)) > 0)
                total += read;
            if (total > 16 * 1024) throw new KontenFehler(StatusCodes.Status400BadRequest, "Anfrage zu groß.");
            using var document = JsonDocument.Parse(buffer.AsMemory(0, total));
            // Arrays and scalars at the root are refused.
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new System.Text.Json.JsonException();
            var names = document.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
            // Exact, case-sensitive key match. With required login and password,
            // {"login":1,"login":2} has length 2 but only one distinct name and is refused, and
            // {"login":1,"x":2} fails on the unknown name.
            if (names.Length != required.Length || names.Distinct(StringComparer.Ordinal).Count() != required.Length ||
                names.Except(required, StringComparer.Ordinal).Any()) throw new System.Text.Json.JsonException();
            // A null result from deserialization is also treated as invalid JSON.
            return JsonSerializer.Deserialize(document.RootElement, type) ?? throw new System.Text.Json.JsonException();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException)
        { throw new KontenFehler(StatusCodes.Status400BadRequest, "Ungültige JSON-Anfrage."); }
    }

    /// <summary>
    /// Internal so other classes can build the same family response, which combines the family id,
    /// revision, persons, the session's CSRF token and the notice.
    /// </summary>
    internal static IResult Ergebnis(FamilieDaten data, KontoSitzung s) => Results.Json(new FamilieAntwort(
        data.LocalFamilyId, data.Revision, data.Personen, s.CsrfToken, Hinweis), PersonenJson.Default.FamilieAntwort);
}
