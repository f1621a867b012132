using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>
/// Konten-Selbsttest: Besitzerfreigabe, Anmeldung, Familienkonten, Kindpasswort, eigenes Passwort,
/// Abmelden und Sitzungsablauf über KontenHttp auf einem Loopback-Host mit steuerbarer Uhr.
/// </summary>
public static class KontenTests
{
    /// <summary>
    /// The counters are static and reset only at the start of Ausfuehren, so two runs must not
    /// overlap.
    /// </summary>
    static int n, fehler;
    static void Check(string name, bool ok)
    {
        n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Stands in for one browser: it keeps its own session cookie and CSRF token, because the
    /// HttpClient handler has cookies turned off.
    /// </summary>
    sealed class Sitzung(HttpClient http, string origin)
    {
        public string? Cookie, Csrf;
        public async Task<(int Code, JsonNode? Body)> Senden(HttpMethod methode, string pfad, object? body = null,
            Dictionary<string, string>? kopf = null)
        {
            using var req = new HttpRequestMessage(methode, pfad);
            if (Cookie != null) req.Headers.Add("Cookie", Cookie);
            // Only POST requests carry Origin and the X-Cockpit-Token header; GET requests go out
            // without them.
            if (methode == HttpMethod.Post) { req.Headers.Add("Origin", origin); if (Csrf != null) req.Headers.Add("X-Cockpit-Token", Csrf); }
            foreach (var (k, v) in kopf ?? []) req.Headers.Add(k, v);
            if (body != null) req.Content = JsonContent.Create(body);
            using var res = await http.SendAsync(req);
            // Only the first Set-Cookie header is read, and only its name=value part before the
            // first ';'. A value ending in '=' (an emptied cookie) clears the stored cookie, which
            // is how the checks see logout and password change.
            if (res.Headers.TryGetValues("Set-Cookie", out var c) && c.First().Split(';')[0] is { } wert)
                Cookie = wert.EndsWith('=') ? null : wert;
            string text = await res.Content.ReadAsStringAsync();
            // An empty body gives null instead of a parse error, so 204 responses can be read.
            return ((int)res.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
        }
        public async Task<int> Anmelden(string login, string passwort)
        {
            var (code, body) = await Senden(HttpMethod.Post, "/api/auth/login", new { login, password = passwort });
            // Every login attempt replaces the CSRF token; a response without csrfToken sets it to
            // null.
            Csrf = (string?)body?["csrfToken"];
            return code;
        }
    }

    /// <summary>
    /// Returns 0 only if at least one check ran and none failed. An exception from Http counts as
    /// one failed check, and the scratch folder is deleted either way.
    /// </summary>
    public static async Task<int> Ausfuehren()
    {
        n = fehler = 0;
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "hermes", "cache", "scratch", "konten-tests-" + Guid.NewGuid().ToString("N"));
        try { await Http(root); }
        catch (Exception e) { Check("Konten: " + e.GetType().Name + " " + e.Message, false); }
        finally { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
        Console.WriteLine($"Konten-Selbsttest: {n - fehler}/{n} bestanden");
        return fehler == 0 && n > 0 ? 0 : 1;
    }

    static async Task Http(string root)
    {
        PrivateStoreFiles.PrepareDirectory(root);
        var uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.UtcNow);
        var store = new KontenStore(Path.Combine(root, "accounts"));
        var bootstrap = new KontenBootstrap(store, uhr);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        // The lambda reads origin later, not when Map is called. With port 0 the real address is
        // known only after StartAsync.
        string origin = "";
        KontenHttp.Map(app, store, new KontenSessions(store, uhr), Path.Combine(root, "families"), () => origin, bootstrap);
        await app.StartAsync();
        origin = app.Urls.Single();
        // With UseCookies off, the shared handler never mixes cookies between Sitzung objects.
        using var http = new HttpClient(new HttpClientHandler { UseCookies = false, UseProxy = false }) { BaseAddress = new(origin) };
        const string pw = "Eltern-Passwort-123", kindPw = "Kinder-Passwort-123", neuPw = "Neues-Eltern-Passwort-1";

        // Besitzerfreigabe: nur der lokale Einmalcode, nur einmal.
        string code = bootstrap.Issue();
        var anonym = new Sitzung(http, origin);
        var falsch = await anonym.Senden(HttpMethod.Post, "/api/auth/bootstrap", new { login = "mama", password = pw },
            new() { ["X-Cockpit-Setup"] = new string('0', 64) });
        var richtig = await anonym.Senden(HttpMethod.Post, "/api/auth/bootstrap", new { login = "mama", password = pw },
            new() { ["X-Cockpit-Setup"] = code });
        // The same code is sent again with a different login name; it must still be refused.
        var nochmal = await anonym.Senden(HttpMethod.Post, "/api/auth/bootstrap", new { login = "papa", password = pw },
            new() { ["X-Cockpit-Setup"] = code });
        Check("Besitzerfreigabe: falscher Code 403, richtiger 201, zweite Verwendung 403",
            falsch.Code == 403 && richtig.Code == 201 && nochmal.Code == 403 && !store.FirstOwnerAvailable());
        bool zweiteFreigabe = false;
        // Issue is expected to throw KontenFehler with 409; any other outcome leaves the check
        // false.
        try { bootstrap.Issue(); } catch (KontenFehler e) { zweiteFreigabe = e.StatusCode == 409; }
        Check("Besitzerfreigabe: nach Einrichtung kein neuer Code (409)", zweiteFreigabe);

        // Anmeldung: falsches Passwort und leeres Feld mit eigener Meldung abgelehnt.
        var eltern = new Sitzung(http, origin);
        var fehlAnmeldung = await eltern.Senden(HttpMethod.Post, "/api/auth/login", new { login = "mama", password = "falsch" });
        var ohneFeld = await eltern.Senden(HttpMethod.Post, "/api/auth/login", new { login = "mama" });
        Check("Anmeldung: falsches Passwort 401 mit Meldung, fehlendes Feld 400",
            fehlAnmeldung.Code == 401 && (string?)fehlAnmeldung.Body?["nachricht"] == "Anmeldename oder Passwort ungültig."
            && ohneFeld.Code == 400 && eltern.Cookie == null);
        Check("Anmeldung: Besitzer erhält Sitzung mit Elternrolle",
            await eltern.Anmelden("mama", pw) == 200 && eltern.Cookie != null
            && (string?)(await eltern.Senden(HttpMethod.Get, "/api/auth/session")).Body?["account"]?["role"] == Rolle.Eltern);

        // Kindkonto anlegen: nur mit CSRF, Bestätigung und eigenem Passwort.
        var ohneCsrf = new Sitzung(http, origin) { Cookie = eltern.Cookie };
        var csrfFehlt = await ohneCsrf.Senden(HttpMethod.Post, "/api/konten", new { login = "lena", password = kindPw, currentPassword = pw, bestaetigung = true });
        var unbestaetigt = await eltern.Senden(HttpMethod.Post, "/api/konten", new { login = "lena", password = kindPw, currentPassword = pw, bestaetigung = false });
        // The rejected attempts come before the real creation, so the login name "lena" is still
        // free.
        var kurz = await eltern.Senden(HttpMethod.Post, "/api/konten", new { login = "lena", password = "kurz", currentPassword = pw, bestaetigung = true });
        var angelegt = await eltern.Senden(HttpMethod.Post, "/api/konten", new { login = "lena", password = kindPw, currentPassword = pw, bestaetigung = true });
        var liste = await eltern.Senden(HttpMethod.Get, "/api/konten");
        Check("Kindkonto: ohne CSRF 403, ohne Bestätigung 400, kurzes Passwort 400, dann 201",
            csrfFehlt.Code == 403 && unbestaetigt.Code == 400 && kurz.Code == 400 && angelegt.Code == 201
            && (string?)angelegt.Body?["role"] == Rolle.Kind);
        Check("Familienkonten: Besitzer und Kind in derselben Familie",
            liste.Code == 200 && liste.Body!["accounts"]!.AsArray().Select(a => (string?)a!["loginName"]).SequenceEqual(["lena", "mama"])
            && liste.Body["accounts"]!.AsArray().All(a => (string?)a!["familyId"] == (string?)liste.Body["localFamilyId"]));

        // Das Kind sieht weder Konten noch darf es Profile ändern.
        var kind = new Sitzung(http, origin);
        Check("Kind: Anmeldung ja, Kontenliste 403",
            await kind.Anmelden("lena", kindPw) == 200 && (await kind.Senden(HttpMethod.Get, "/api/konten")).Code == 403);
        var kindFamilie = await kind.Senden(HttpMethod.Get, "/api/familie");
        var kindAenderung = await kind.Senden(HttpMethod.Post, "/api/familie",
            new { aktion = "hinzufuegen", id = (string?)null, name = "Oma", rolle = "Eltern", revision = (long?)kindFamilie.Body?["revision"], bestaetigung = true });
        Check("Kind: Personenliste lesbar, Änderung 403", kindFamilie.Code == 200 && kindAenderung.Code == 403);

        // Familie: Eltern fügen eine Person hinzu.
        var familie = await eltern.Senden(HttpMethod.Get, "/api/familie");
        var person = await eltern.Senden(HttpMethod.Post, "/api/familie",
            new { aktion = "hinzufuegen", id = (string?)null, name = "Oma", rolle = "Eltern", revision = (long)familie.Body!["revision"]!, bestaetigung = true });
        Check("Familie: Eltern fügen Person hinzu, Revision steigt",
            person.Code == 200 && (long)person.Body!["revision"]! == (long)familie.Body["revision"]! + 1
            && person.Body["personen"]!.AsArray().Any(p => (string?)p!["name"] == "Oma"));

        // Kindpasswort zurücksetzen beendet nur die Sitzungen des Kindes.
        var falschesEigenes = await eltern.Senden(HttpMethod.Post, "/api/konten/child-password",
            new { accountId = (string?)angelegt.Body!["accountId"], currentPassword = "falsch", newPassword = "Kinder-Passwort-456", bestaetigung = true });
        var zurueck = await eltern.Senden(HttpMethod.Post, "/api/konten/child-password",
            new { accountId = (string?)angelegt.Body!["accountId"], currentPassword = pw, newPassword = "Kinder-Passwort-456", bestaetigung = true });
        // The parent's session must survive; only the child's session ends.
        Check("Kindpasswort: falsches eigenes Passwort 403, dann 204; alte Kindsitzung 401, neues Passwort gilt",
            falschesEigenes.Code == 403 && zurueck.Code == 204 && (await kind.Senden(HttpMethod.Get, "/api/auth/session")).Code == 401
            && (await eltern.Senden(HttpMethod.Get, "/api/auth/session")).Code == 200
            && await new Sitzung(http, origin).Anmelden("lena", "Kinder-Passwort-456") == 200);

        // Eigenes Passwort ändern beendet alle eigenen Sitzungen.
        var zweite = new Sitzung(http, origin);
        await zweite.Anmelden("mama", pw);
        // Kept because the password change clears eltern.Cookie through Set-Cookie.
        string? alt = eltern.Cookie;
        var geaendert = await eltern.Senden(HttpMethod.Post, "/api/auth/password", new { currentPassword = pw, newPassword = neuPw });
        Check("Eigenes Passwort: 204, alle eigenen Sitzungen beendet",
            geaendert.Code == 204 && eltern.Cookie == null
            && (await new Sitzung(http, origin) { Cookie = alt }.Senden(HttpMethod.Get, "/api/auth/session")).Code == 401
            && (await zweite.Senden(HttpMethod.Get, "/api/auth/session")).Code == 401);
        Check("Eigenes Passwort: altes abgelehnt, neues angenommen",
            await new Sitzung(http, origin).Anmelden("mama", pw) == 401 && await eltern.Anmelden("mama", neuPw) == 200);

        // Abmelden widerruft die Sitzung.
        alt = eltern.Cookie;
        var abmelden = await eltern.Senden(HttpMethod.Post, "/api/auth/logout");
        Check("Abmelden: 204, Sitzung danach 401",
            abmelden.Code == 204 && (await new Sitzung(http, origin) { Cookie = alt }.Senden(HttpMethod.Get, "/api/auth/session")).Code == 401);

        // Sitzungsablauf: 30 Minuten ohne Nutzung.
        var leerlauf = new Sitzung(http, origin);
        await leerlauf.Anmelden("mama", neuPw);
        // The request after 29 minutes counts as use. The next 30 minutes measure idle time from
        // that request, not from the login (59 minutes in all).
        uhr.Vor(TimeSpan.FromMinutes(29));
        bool frisch = (await leerlauf.Senden(HttpMethod.Get, "/api/auth/session")).Code == 200;
        uhr.Vor(TimeSpan.FromMinutes(30));
        Check("Sitzung: nach 29 Minuten gültig, nach 30 Minuten Leerlauf 401",
            frisch && (await leerlauf.Senden(HttpMethod.Get, "/api/auth/session")).Code == 401);
        await app.StopAsync();
    }
}
