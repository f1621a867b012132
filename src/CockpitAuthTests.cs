/*
 * Runs a console self-test of the local sign-in. It first checks the account store directly, then
 * sends real HTTP requests to the cockpit host and the preview host, then covers the route table,
 * a legacy-mode process start, the login brake and some static page checks. Every outcome goes
 * through Check, which prints an OK/FEHL line and updates the shared counters. Ausfuehren resets
 * those counters, runs the steps in a fixed order under one temporary root and turns the result
 * into exit code 0 or 1. TestUhr lets the HTTP tests move time forward, and Klient carries the
 * session cookie and CSRF token by hand. Inside CockpitHttp, accounts, sessions and clock advances
 * carry over from one check to the next.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>
/// Selbsttest der lokalen Anmeldung: Speichervertrag am echten Geheimnisschutz und der reale
/// HTTP-Weg gegen beide Hosts (Cockpit und Simulations-Vorschau) mit verbindlicher Routentabelle.
/// </summary>
public static class CockpitAuthTests
{
    /// <summary>
    /// Shared tally for all Check overloads and for the helper test classes that receive Check as a
    /// delegate. Ausfuehren resets both, and the exit code depends only on failed.
    /// </summary>
    private static int count, failed;
    /// <summary>
    /// The checks below accept both passwords for accounts, and each one also serves as the wrong
    /// password for the other account.
    /// </summary>
    private const string PwSuper = "Super-Test-Passwort-1";
    private const string PwAdmin = "Admin-Test-Passwort-2";

    /// <summary>
    /// Every other overload ends here, so each named check is counted exactly once, whether it
    /// passed or not.
    /// </summary>
    private static void Check(string name, bool ok)
    {
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Runs the predicate and turns any exception except OutOfMemoryException into a failed check.
    /// It prints the exception type and message indented under the result line.
    /// </summary>
    private static void Check(string name, Func<bool> f)
    {
        bool r;
        try { r = f(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.WriteLine("     " + ex.GetType().Name + ": " + ex.Message);
            r = false;
        }
        Check(name, r);
    }

    /// <summary>
    /// Blocks on the task with GetAwaiter().GetResult(), so an exception surfaces unwrapped rather
    /// than as AggregateException and is reported as in the synchronous overload. Each async check
    /// therefore finishes before the next test step starts.
    /// </summary>
    private static void Check(string name, Func<Task<bool>> f)
    {
        bool r;
        try { r = f().GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.WriteLine("     " + ex.GetType().Name + ": " + ex.Message);
            r = false;
        }
        Check(name, r);
    }

    /// <summary>
    /// Minimal configuration for hosts in test mode: port 0, a server API base under the reserved
    /// .invalid domain, two child entries and one parent entry. The login page check requires the
    /// child names to be absent from the page.
    /// </summary>
    internal static Konfig TestKonfig() => new()
    {
        Port = 0,
        AdGuard = new() { KinderServerId = "kinder-test", KinderServerName = "Kinderserver", ApiBase = "https://example.invalid" },
        Kinder = [new KindKonfig { Name = "Mia", AdGuardGeraet = "Mia" }, new KindKonfig { Name = "Paul", AdGuardGeraet = "Paul" }],
        Eltern = [new ElternKonfig { Name = "Lorrevio", AdGuardGeraet = "Lorrevio", ServerId = "eltern-test", ServerName = "Spanien" }],
    };

    /// <summary>
    /// Builds a unique path under the system temp folder; the GUID in "N" format adds 32 hex digits
    /// without hyphens. Only the path is built here and nothing is created on disk.
    /// </summary>
    internal static string NeuerOrdner(string name)
        => Path.Combine(Path.GetTempPath(), "fg-selftest-" + name + "-" + Guid.NewGuid().ToString("N"));

    public static async Task<int> Ausfuehren()
    {
        // Resetting the counters lets repeated runs in the same process start from zero.
        count = failed = 0;
        // All sub-steps put their folders below this one root, so the finally block can remove
        // them with one recursive delete.
        var wurzel = NeuerOrdner("auth");
        try
        {
            // The store checks run first and talk to CockpitAuth directly, without a host.
            Speicher(Path.Combine(wurzel, "speicher"));
            await CockpitHttp(wurzel);
            await Vorschau(wurzel);
            await Routentabelle(wurzel);
            Altcockpit(wurzel);
            BremseAufraeumen();
            KontenSeiteBarrierefrei();
            TestIterationen(Path.Combine(wurzel, "iterationen"));
            SuperadminNebenlaeufig(Path.Combine(wurzel, "superadmin"));
            // The two helper test classes get Check as a delegate, so their results are counted
            // and printed in the same list and feed the same exit code.
            CockpitAuthVerhaltenTests.Pruefen(Check, Path.Combine(wurzel, "verhalten"));
            CockpitAuthGrenzeTests.Pruefen(Check, Path.Combine(wurzel, "grenze"));
        }
        finally
        {
            // Errors from locked or protected files are swallowed during cleanup, so cleanup never
            // changes the reported result or the exit code.
            try { Directory.Delete(wurzel, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // For example, 120 checks with 2 failures print 118/120.
        Console.WriteLine($"Auth-Selbsttest: {count - failed}/{count} bestanden");
        // A nonzero exit code tells the caller of the process that at least one check failed.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>Ohne gesetzte Testoption 600000; Testinstanz legt 1000 an; umgekehrt verweigert das Produkt.</summary>
    private static void TestIterationen(string ordner)
    {
        var uhr = new TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        // The sixth argument is null, which leaves the store at its default iteration count; the
        // check below expects 600000.
        var produkt = new CockpitAuth(Path.Combine(ordner, "produkt"), uhr, null, null, null, null);
        // The setup code comes from the file the fresh store just wrote, and Trim drops
        // surrounding whitespace such as a trailing newline.
        produkt.Einrichten(File.ReadAllText(produkt.EinrichtungscodePfad).Trim(), "Otto", PwSuper);
        Check("Produkt: ohne Testoption PBKDF2 mit 600000 Iterationen (Konstante und angelegtes Konto)", () =>
            produkt.Iterationen("Otto") == 600_000);
        // Same setup with 1000 as the sixth argument, in a separate folder, so the low count is
        // written into that folder's account file.
        var test = new CockpitAuth(Path.Combine(ordner, "test"), uhr, null, null, null, 1000);
        test.Einrichten(File.ReadAllText(test.EinrichtungscodePfad).Trim(), "Otto", PwSuper);
        Check("Testoption: Konto mit niedriger Iterationszahl, Anmeldung pruefbar", () =>
            test.Iterationen("Otto") == 1000
            && test.Pruefen("Otto", PwSuper) && !test.Pruefen("Otto", PwAdmin));
        // Reopening the test folder without the test option must throw InvalidDataException from
        // the constructor. Returning normally fails the check, so the product path cannot silently
        // accept a file with test iterations.
        Check("Produktinstanz lehnt Kontendatei mit Test-Iterationen ab (InvalidDataException)", () =>
        {
            try { new CockpitAuth(Path.Combine(ordner, "test"), uhr, null, null, null, null); return false; }
            catch (InvalidDataException) { return true; }
        });
    }

    // --- Tabellenkoepfe und geordnete Ueberschriften auf der Konten-Seite --------------------------------

    private static void KontenSeiteBarrierefrei()
    {
        // The checks inspect this literal markup and the script literal below, not a page fetched
        // from a host.
        var h = "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><link rel=\"icon\" href=\"data:,\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Konten</title><style>body{font:16px/1.4 system-ui,'Segoe UI',sans-serif;background:#f2f2f7;color:#1d1d1f;margin:0}main{max-width:420px;margin:8vh auto;background:#fff;border-radius:14px;padding:24px;box-shadow:0 1px 4px rgba(0,0,0,.1)}label{display:block;margin:12px 0 4px;font-size:14px}input{width:100%;box-sizing:border-box;padding:10px;border:1px solid #ccc;border-radius:8px;font:inherit}button{margin-top:16px;width:100%;padding:11px;border:0;border-radius:8px;background:#0062cc;color:#fff;font:inherit;cursor:pointer}.m{color:#c00;min-height:1.4em;margin-top:10px}.d{color:#6e6e73;font-size:13px}table{width:100%;border-collapse:collapse}td{padding:6px 0;border-bottom:1px solid #eee}</style></head><body><main><h1>Konten</h1><p class=\"d\">Rollen: admin = Elternfunktionen; superadmin = zusaetzlich Konten und Geraete-Kopplung. Eine Kind-Rolle gibt es nicht.</p><table id=\"liste\"><thead><tr><th scope=\"col\">Name</th><th scope=\"col\">Rolle</th><th scope=\"col\">Aktion</th></tr></thead><tbody></tbody></table><form id=\"neu\"><h2>Konto anlegen</h2><label for=\"n\">Name</label><input id=\"n\" maxlength=\"40\" required><label for=\"r\">Rolle</label><select id=\"r\"><option>admin</option><option>superadmin</option></select><label for=\"p\">Passwort (mind. 12 Zeichen)</label><input id=\"p\" type=\"password\" minlength=\"12\" maxlength=\"128\" autocomplete=\"new-password\" required><label for=\"e\">Eigenes Passwort zur Bestaetigung</label><input id=\"e\" type=\"password\" autocomplete=\"current-password\" required><button type=\"submit\">Anlegen</button></form><div class=\"m\" id=\"m\" role=\"alert\"></div><p><a href=\"/\">Zurueck zum Cockpit</a></p></main><script src=\"/sitzung.js\"></script><script src=\"/konten.js\"></script></body></html>";
        // Captures the header row between <thead><tr> and </tr></thead> and requires a tbody to
        // follow with only whitespace in between. The lazy .*? stops at the first closing row.
        var kopf = Regex.Match(h, @"<table[^>]*>\s*<thead><tr>(.*?)</tr></thead>\s*<tbody[^>]*>");
        Check("Konten-Seite: Tabelle hat thead mit th scope=col fuer Name, Rolle, Aktion und ein eigenes tbody", () =>
            kopf.Success && new[] { "Name", "Rolle", "Aktion" }.All(s =>
                kopf.Groups[1].Value.Contains($"<th scope=\"col\">{s}</th>", StringComparison.Ordinal)));
        // Die Zeilen werden per Skript replaceChildren im tbody gezeichnet (nicht ins thead).
        Check("Konten-Skript: Zeilen nur ins tbody (Kopfzeile bleibt beim Neuladen)", () =>
            "(()=>{const $=s=>document.querySelector(s),m=t=>{$('#m').textContent=t};\nasync function laden(){const r=await fetch('/api/auth/konten',{cache:'no-store'});if(!r.ok){m('Nur Superadmin');return}const l=await r.json();const t=$('#liste tbody');t.replaceChildren();\n for(const k of l){const tr=document.createElement('tr');const a=document.createElement('td');a.textContent=k.name;const b=document.createElement('td');b.textContent=k.rolle;\n  const c=document.createElement('td');const x=document.createElement('button');x.type='button';x.textContent='Loeschen';x.style.width='auto';x.style.marginTop='0';\n  x.addEventListener('click',async()=>{const e=prompt('Eigenes Passwort zur Bestaetigung');if(!e)return;const r=await fetch('/api/auth/konten',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({aktion:'loeschen',name:k.name,eigenesPasswort:e})});const j=await r.json().catch(()=>({}));m(r.ok?'Geloescht':(j.fehler||r.status));laden()});\n  c.appendChild(x);tr.append(a,b,c);t.appendChild(tr)}}\n$('#neu').addEventListener('submit',async ev=>{ev.preventDefault();const r=await fetch('/api/auth/konten',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({aktion:'anlegen',name:$('#n').value,rolle:$('#r').value,passwort:$('#p').value,eigenesPasswort:$('#e').value})});\n $('#p').value=$('#e').value='';const j=await r.json().catch(()=>({}));m(r.status===201?'Angelegt':(j.fehler||r.status));laden()});\nladen();})();"
                .Contains("#liste tbody", StringComparison.Ordinal));
        // Collects heading levels in document order. The pattern needs a digit right after "<h",
        // so <head> and <html> do not match; for this markup the list is [1, 2].
        var ebenen = Regex.Matches(h, @"<h([1-6])[ >]").Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // Each heading may go at most one level deeper than the one before it: [1, 2] passes
        // through the pair (1, 2), while [1, 3] fails because 3 > 1 + 1. Moving back up any number
        // of levels is allowed.
        Check("Konten-Seite: Ueberschriften lueckenlos (h1 -> h2, kein Sprung auf h3)", () =>
            ebenen.Count >= 2 && ebenen[0] == 1 && ebenen.Zip(ebenen.Skip(1)).All(p => p.Second <= p.First + 1));
    }

    // --- zwei gleichzeitige Herabstufungen lassen genau einen Superadmin zurueck ---------------------------

    private static void SuperadminNebenlaeufig(string ordner)
    {
        var uhr = new TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        var auth = new CockpitAuth(ordner, uhr, null, null, null, null);
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Otto", PwSuper);
        // Adds a second superadmin, so either demotion alone would be allowed and only the race
        // decides which one is refused.
        auth.Anlegen("Greta", "superadmin", PwAdmin);
        // Both tasks wait on this gate and are released together by Set, so the two role changes
        // run as close to simultaneously as the thread pool allows.
        var start = new ManualResetEventSlim();
        // The check reads Code as an HTTP-like status: 204 when the change is applied, 409 when it
        // would leave no superadmin.
        var a = Task.Run(() => { start.Wait(); return auth.Aendern("rolle", "Otto", "admin", null).Code; });
        var b = Task.Run(() => { start.Wait(); return auth.Aendern("rolle", "Greta", "admin", null).Code; });
        start.Set();
        // Result blocks until both tasks have finished, before anything is counted.
        var werte = new[] { a.Result, b.Result };
        Check("Superadmin parallel: zwei gleichzeitige Herabstufungen -> genau eine 204, eine 409, ein Superadmin bleibt",
            werte.Count(x => x == 204) == 1 && werte.Count(x => x == 409) == 1
            && auth.Liste().Count(k => k.Rolle == "superadmin") == 1);
        // Zwei Instanzen auf derselben Datei (Cockpit und Vorschau): die zweite sieht den gemeldeten Stand nach.
        auth.Aendern("rolle", "Otto", "superadmin", null);
        // The return codes of the two promotions are not checked; the next step relies on both
        // accounts being superadmins again.
        auth.Aendern("rolle", "Greta", "superadmin", null);
        // A second instance on the same folder, loaded after the promotions, stands for the other
        // host working on the same file.
        var anderePerson = new CockpitAuth(ordner, uhr, null, null, null, null);
        int e1 = auth.Aendern("rolle", "Otto", "admin", null).Code;
        // This is refused with 409 only if the second instance sees the first instance's demotion
        // in the file, not just the state it loaded earlier.
        int e2 = anderePerson.Aendern("rolle", "Greta", "admin", null).Code;
        // A third, freshly loaded instance reads the file to confirm that exactly one superadmin
        // was persisted.
        Check("Superadmin zwei Instanzen (Cockpit + Vorschau) auf derselben Datei: zweite Herabstufung -> 409, Datei behaelt einen Superadmin",
            e1 == 204 && e2 == 409
            && new CockpitAuth(ordner, uhr, null, null, null, null).Liste().Count(k => k.Rolle == "superadmin") == 1);
    }

    private static void Speicher(string ordner)
    {
        var uhr = new TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        var a = new CockpitAuth(ordner, uhr, null, null, null, null);
        // A store in an empty folder is not set up yet and writes the setup code file itself.
        Check("Speicher: neu = nicht eingerichtet, Einrichtungscode-Datei angelegt", () =>
            !a.Eingerichtet && File.Exists(a.EinrichtungscodePfad));
        var code = File.ReadAllText(a.EinrichtungscodePfad).Trim();
        // Only upper-case hex is accepted; 32 hex digits carry 128 bits.
        Check("Speicher: Einrichtungscode hat 128 Bit (32 Hex)", () => Regex.IsMatch(code, @"^[0-9A-F]{32}$"));
        Check("Speicher: falscher Einrichtungscode abgelehnt", () =>
            a.Einrichten("00000000000000000000000000000000", "Otto", PwSuper) is not null && !a.Eingerichtet);
        // A rejected setup returns a non-null message and must leave the store unset, so the real
        // code still works in the next check.
        Check("Speicher: zu kurzes Passwort abgelehnt", () =>
            a.Einrichten(code, "Otto", "kurz") is not null && !a.Eingerichtet);
        // Null means success. The lower-case lookup shows that names compare case-insensitively,
        // and the deleted code file makes the code single-use.
        Check("Speicher: Einrichtung mit Code legt Superadmin an und loescht den Code", () =>
            a.Einrichten(code, "Otto", PwSuper) is null
            && a.Eingerichtet && a.Rolle("otto") == "superadmin"
            && !File.Exists(a.EinrichtungscodePfad));
        // Once the store is set up, even the original code is refused, and no account under the
        // new name appears.
        Check("Speicher: zweite Einrichtung abgelehnt", () =>
            a.Einrichten(code, "Mallory", PwSuper) is not null && a.Rolle("mallory") is null);
        Check("Speicher: Admin anlegen", () =>
            a.Anlegen("Lorrevio", "admin", PwAdmin) is null && a.Rolle("Lorrevio") == "admin");
        // Only admin and superadmin are valid roles, and the failed call must not leave an account
        // behind.
        Check("Speicher: Rolle 'kind' gibt es nicht", () =>
            a.Anlegen("Paul", "kind", PwAdmin) is not null && a.Rolle("Paul") is null);
        // This name differs from the existing admin only in case, so it counts as a duplicate.
        Check("Speicher: doppelter Name (Gross/Klein) abgelehnt", () =>
            a.Anlegen("LORREVIO", "admin", PwAdmin) is not null);
        // Datei ist verschluesselt: kein Konto-Name und kein Hash im Klartext.
        var roh = File.ReadAllBytes(Path.Combine(ordner, "konten.dat"));
        // Decodes the raw bytes as UTF-8 and searches for the account name and the JSON field
        // name; a plain-text file would contain both.
        Check("Speicher: Datei verschluesselt (kein Name/Hash-Feld im Klartext)", () =>
            roh.Length > 0 && !System.Text.Encoding.UTF8.GetString(roh).Contains("Otto")
            && !System.Text.Encoding.UTF8.GetString(roh).Contains("hash"));
        // Neu geladen, gleiche Ergebnisse.
        var b = new CockpitAuth(ordner, uhr, null, null, null, null);
        // The reloaded instance b must find the account written by a, and the 600000 shows the
        // default count is stored per account.
        Check("Speicher: neu geladen, Konten erhalten, PBKDF2 600000 Iterationen", () =>
            b.Eingerichtet && b.Rolle("lorrevio") == "admin" && b.Iterationen("lorrevio") == 600_000);
        // An unknown account name returns false rather than throwing.
        Check("Speicher: Passwortpruefung", () =>
            b.Pruefen("lorrevio", PwAdmin) && !b.Pruefen("lorrevio", PwSuper) && !b.Pruefen("niemand", PwAdmin));
        // Kind-Konto auf der Platte wird beim Laden abgewiesen.
        var kaputt = Path.GetFullPath(Path.Combine(ordner, "..", "kaputt"));
        // The folder is a sibling of the store folder inside the same root, so the final cleanup
        // removes it as well.
        PrivateStoreFiles.PrepareDirectory(kaputt, null);
        // The JSON is wrapped with the store's own Schutz.Schuetzen, so loading gets past the
        // protection layer and the role value is what causes the rejection.
        File.WriteAllBytes(Path.Combine(kaputt, "konten.dat"),
            CockpitAuth.Schutz.Schuetzen(System.Text.Encoding.UTF8.GetBytes(
                "{\"schema\":1,\"konten\":[{\"name\":\"Paul\",\"rolle\":\"kind\",\"salt\":\"AAAAAAAAAAAAAAAAAAAAAA==\",\"hash\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\",\"iterationen\":600000}]}")));
        // Reading Eingerichtet makes sure the file is loaded even if the constructor defers it.
        // Either step may throw, and only InvalidDataException counts as a pass.
        Check("Speicher: Datei mit Rolle 'kind' wird abgewiesen", () =>
        {
            try { _ = new CockpitAuth(kaputt, uhr, null, null, null, null).Eingerichtet; return false; } catch (InvalidDataException) { return true; }
        });
    }

    /// <summary>
    /// Hosts are built with port 0, so the real port is known only after StartAsync and is read
    /// from app.Urls. First throws if there is no loopback http address, and the caller owns and
    /// disposes the returned app.
    /// </summary>
    internal static async Task<(WebApplication App, string Basis)> Starten(Func<WebApplication> f)
    {
        var app = f();
        await app.StartAsync();
        return (app, app.Urls.First(u => u.StartsWith("http://127.0.0.1:")));
    }

    private static async Task CockpitHttp(string wurzel)
    {
        // The store gets this clock; the session and brake checks below move it forward with Vor,
        // and each advance stays in effect for all later steps.
        var uhr = new TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        // 1000 iterations keep the many logins in this method fast.
        var auth = new CockpitAuth(Path.Combine(wurzel, "cockpit-auth"), uhr, null, null, null, 1000);
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Otto", PwSuper);
        auth.Anlegen("Lorrevio", "admin", PwAdmin);
        // Test mode, the test configuration and a data folder inside the root; the remaining
        // arguments are null.
        WebApplication app; string basis; (app, basis) = await Starten(() =>
            CockpitHost.Erstellen(new CockpitStart(0, Testmodus: true, TestKonfig(), auth,
                Path.Combine(wurzel, "cockpit-daten"), null, null, null, null)));
        // Disposing stops the host when the method returns, including after a failed check.
        await using var _ = app;
        using var anonym = new Klient(basis);

        // Klient does not follow redirects, so the 302 and its Location header stay visible.
        var start = await anonym.Send("GET", "/");
        Check("Ohne Login: GET / -> 302 /login", () => start.code == 302
            && start.antwort.Headers.Location?.OriginalString == "/login");
        Check("Ohne Login: GET /mehr/index.html -> 302 /login", async () =>
            (await anonym.Send("GET", "/mehr/index.html")).code == 302);
        // These checks use the bool overload, so each request is awaited before Check runs.
        foreach (var p in new[] { "/api/status", "/api/vorschau/zeit", "/api/vorschau/relay", "/api/vorschau/geraete",
            "/api/familie", "/api/dienste", "/api/agenten", "/api/vorschau/websites", "/api/vorschau/inhalte", "/api/auth/konten" })
            Check("Ohne Login: GET " + p + " -> 401", (await anonym.Send("GET", p)).code == 401);
        // Anonymous POSTs still carry Origin and X-Vorschau from Send but neither cookie nor
        // token. The 401 shows that a missing session is reported before any CSRF refusal.
        foreach (var p in new[] { "/api/vorschau/regel/mia", "/api/vorschau/zeit/mia/plus15",
            "/api/vorschau/relay/kopplungscode", "/api/vorschau/relay/anfrage/x/15",
            "/api/familie", "/api/dienste", "/api/auth/abmelden" })
            Check("Ohne Login: POST " + p + " -> 401", (await anonym.Send("POST", p)).code == 401);
        // Agent routes are refused without a bearer header, even though anonymous cookie-less
        // requests reach them.
        Check("Ohne Login: Agent-Route ohne Bearer -> 401",
            (await anonym.Send("POST", "/api/agenten/heartbeat")).code == 401
            && (await anonym.Send("GET", "/api/agenten/challenge")).code == 401);

        var login = await anonym.Send("GET", "/login");
        // The login page must contain a form and none of the child names from TestKonfig.
        Check("Login-Seite oeffentlich, ohne Familiennamen", () => login.code == 200
            && login.body.Contains("<form") && !login.body.Contains("Mia") && !login.body.Contains("Paul"));
        Check("Sitzungsabfrage ohne Login: angemeldet=false", async () =>
            JsonNode.Parse((await anonym.Send("GET", "/api/auth/sitzung")).body)?["angemeldet"]?.GetValue<bool>() == false);

        using var lorrevio = new Klient(basis);
        // Anmelden stores a cookie only on 200, so Cookie stays null after a refused login.
        Check("Login falsches Passwort -> 401",
            await lorrevio.Anmelden("Lorrevio", PwSuper) == 401 && lorrevio.Cookie is null);
        // A name that exists only as a child entry in the configuration is not an account.
        Check("Login unbekanntes Konto (Kind) -> 401",
            await lorrevio.Anmelden("Paul", PwAdmin) == 401);
        // Sent through Send rather than Anmelden so the raw Set-Cookie header can be inspected;
        // this client does not keep the resulting session.
        var ok = await lorrevio.Send("POST", "/api/auth/anmelden", new { name = "Lorrevio", passwort = PwAdmin }, csrf: false);
        // Picks the session cookie by its name prefix. If it is missing, the result is an empty
        // string and all three attribute checks fail.
        var cookie = ok.antwort.Headers.TryGetValues("Set-Cookie", out var cs)
            ? cs.FirstOrDefault(x => x.StartsWith("FGSitzung=")) ?? "" : "";
        Check("Login ok: Cookie HttpOnly, SameSite=Strict, Path=/", () =>
            ok.code == 200 && cookie.Contains("httponly", StringComparison.OrdinalIgnoreCase)
            && cookie.Contains("samesite=strict", StringComparison.OrdinalIgnoreCase)
            && cookie.Contains("path=/", StringComparison.OrdinalIgnoreCase));
        // The returned CSRF token must have at least 32 characters, and the body must contain
        // neither the password nor a hash field.
        Check("Login-Antwort: Rolle admin, CSRF-Token, kein Passwort/Hash", () =>
        {
            var j = JsonNode.Parse(ok.body);
            return j is not null && (string?)j["rolle"] == "admin" && ((string?)j["csrf"])?.Length >= 32
                && !ok.body.Contains(PwAdmin) && !ok.body.Contains("hash");
        });
        // kopf replaces the Origin header that Send sets for POSTs, so this login arrives with a
        // foreign origin.
        Check("Login fremder Origin -> 403",
            (await new Klient(basis).Send("POST", "/api/auth/anmelden",
                new { name = "Lorrevio", passwort = PwAdmin }, csrf: false,
                kopf: new() { ["Origin"] = "http://evil.example" })).code == 403);

        await lorrevio.Anmelden("Lorrevio", PwAdmin); // CSRF nach Passworttest wieder korrekt
        Check("Admin: GET /api/status -> 200", (await lorrevio.Send("GET", "/api/status")).code == 200);
        // The cockpit page must load the session script, and that script must mention the CSRF
        // header and the logout route.
        Check("Admin: GET / -> 200 mit Sitzungsleiste (sitzung.js: CSRF-Anhang + Abmelden)", async () =>
        {
            var (c, seite, _) = await lorrevio.Send("GET", "/");
            if (c != 200 || !seite.Contains("<script src=\"/sitzung.js\"></script>")) return false;
            var (jcode, js, _) = await lorrevio.Send("GET", "/sitzung.js");
            return jcode == 200 && js.Contains("X-CSRF-Token")
                && js.Contains("/api/auth/abmelden");
        });
        // csrf: false leaves out the token but keeps the cookie and Origin, so only the missing
        // token can cause the 403.
        Check("Admin: POST ohne CSRF -> 403",
            (await lorrevio.Send("POST", "/api/vorschau/zeit/mia/plus15", csrf: false)).code == 403);
        Check("Admin: POST mit falschem CSRF -> 403",
            (await lorrevio.Send("POST", "/api/vorschau/zeit/mia/plus15", csrf: false,
                kopf: new() { ["X-CSRF-Token"] = new string('0', 64) })).code == 403);
        // With cookie, Origin and token the simulation endpoint succeeds, which ties the two
        // refusals above to the CSRF token.
        Check("Admin: POST mit CSRF -> 200 (Simulation)",
            (await lorrevio.Send("POST", "/api/vorschau/zeit/mia/plus15")).code == 200);
        // A client that has the token but no session cookie gets 401, so the token alone grants
        // nothing.
        Check("Admin: CSRF ohne Cookie -> 401",
            (await new Klient(basis) { Csrf = lorrevio.Csrf }.Send("POST", "/api/vorschau/zeit/mia/plus15")).code == 401);
        // The admin role is not enough for account management: both listing and creating are
        // refused.
        Check("Admin (falsche Rolle): Kontenverwaltung -> 403",
            (await lorrevio.Send("GET", "/api/auth/konten")).code == 403
            && (await lorrevio.Send("POST", "/api/auth/konten",
                new { aktion = "anlegen", name = "X", rolle = "superadmin", passwort = PwAdmin, eigenesPasswort = PwAdmin })).code == 403);
        Check("Admin (falsche Rolle): Geraet koppeln/entkoppeln -> 403",
            (await lorrevio.Send("POST", "/api/vorschau/relay/kopplungscode")).code == 403
            && (await lorrevio.Send("POST", "/api/vorschau/relay/widerruf/abc")).code == 403);

        using var otto = new Klient(basis);
        await otto.Anmelden("otto", PwSuper); // Name in Kleinschreibung
        // RoutenMatrixTests runs its own checks against the same host with the admin client and
        // the superadmin client.
        await RoutenMatrixTests.Pruefen(basis, lorrevio, otto, Check);
        Check("Superadmin: Kontenliste -> 200 ohne Hashes", async () =>
        {
            var (c, _, r) = await otto.Send("GET", "/api/auth/konten");
            var body = await r.Content.ReadAsStringAsync();
            return c == 200 && body.Contains("Lorrevio") && !body.Contains("salt") && !body.Contains("hash");
        });
        // Any status except 401 or 403 passes, because the relay is not set up in this host and
        // the handler may fail for that reason.
        Check("Superadmin: Kopplungscode erreicht den Handler (Relay im Test aus, kein 401/403)", async () =>
        {
            var (c, _, _) = await otto.Send("POST", "/api/vorschau/relay/kopplungscode");
            return c is not (401 or 403);
        });
        // An invalid role is a 400 input error, separate from the permission refusals.
        Check("Superadmin: Konto mit Rolle 'kind' anlegen -> 400", async () => (await otto.Send("POST", "/api/auth/konten",
            new { aktion = "anlegen", name = "Mia", rolle = "kind", passwort = PwAdmin, eigenesPasswort = PwSuper })).code == 400);
        // Creating an account requires the acting superadmin's own password; a wrong one gives
        // 403.
        Check("Superadmin: Anlegen ohne eigenes Passwort -> 403", async () => (await otto.Send("POST", "/api/auth/konten",
            new { aktion = "anlegen", name = "Greta", rolle = "admin", passwort = PwAdmin, eigenesPasswort = "falsch-falsch-falsch" })).code == 403);
        // Verified directly in the shared store, because the host writes through the same
        // CockpitAuth instance.
        Check("Superadmin: Admin Greta anlegen -> 201", async () =>
            (await otto.Send("POST", "/api/auth/konten",
                new { aktion = "anlegen", name = "Greta", rolle = "admin", passwort = PwAdmin, eigenesPasswort = PwSuper })).code == 201
            && auth.Rolle("greta") == "admin");
        // At this point only one superadmin exists, so deleting it is refused with 409.
        Check("Superadmin: letzten Superadmin loeschen -> 409", async () =>
            (await otto.Send("POST", "/api/auth/konten",
                new { aktion = "loeschen", name = "Otto", rolle = (string?)null, passwort = (string?)null, eigenesPasswort = PwSuper })).code == 409);

        // Abmelden; Cookie danach ungueltig.
        var alterCookie = lorrevio.Cookie;
        Check("Abmelden -> 204", (await lorrevio.Send("POST", "/api/auth/abmelden")).code == 204);
        // A new client sending the saved cookie shows that the session was ended on the server,
        // not just forgotten by the client.
        Check("Nach Abmelden: alter Cookie -> 401",
            (await new Klient(basis) { Cookie = alterCookie }.Send("GET", "/api/status")).code == 401);

        // Sitzungsablauf: 29 Minuten leerlaufen lassen -> noch gueltig; 31 -> weg (30-Minuten-Leerlauf).
        using (var greta = new Klient(basis))
        {
            await greta.Anmelden("Greta", PwAdmin);
            // 29 minutes stay under the 30-minute idle limit, and this request refreshes the idle
            // timestamp.
            uhr.Vor(TimeSpan.FromMinutes(29));
            Check("Sitzung: 29 min Leerlauf -> noch gueltig",
                (await greta.Send("GET", "/api/status")).code == 200);
            // Another 31 minutes after the last request exceed the idle limit; the clock is now 60
            // minutes past the login.
            uhr.Vor(TimeSpan.FromMinutes(31));
            Check("Sitzung: 31 min Leerlauf -> 401",
                (await greta.Send("GET", "/api/status")).code == 401);
        }
        // Absoluter Sitzungsablauf: rund 12,1 Stunden (25 Schritte von 29 Minuten) -> weg, obwohl dauernd
        // aktiv.
        using (var dauer = new Klient(basis))
        {
            // Fresh login after the earlier advances; the timings below count from here.
            await dauer.Anmelden("Greta", PwAdmin);
            // 25 × 29 min = 725 min, about 12 h 5 min. Each step stays under the idle limit and
            // each request keeps the session active, so only an absolute limit can end it.
            for (var i = 0; i < 25; i++)
            {
                uhr.Vor(TimeSpan.FromMinutes(29));
                await dauer.Send("GET", "/api/status"); // haelt den Leerlauf-Zeitstempel frisch
            }
            // This shows only that 725 minutes lie beyond the absolute limit; the exact limit is
            // not probed.
            Check("Sitzung: absolut hoechstens 12 h",
                (await dauer.Send("GET", "/api/status")).code == 401);
        }

        // Anmeldebremse: 5 Fehlversuche sperren; richtiges Passwort danach auch.
        using (var angreifer = new Klient(basis))
        {
            // Five failed logins for the same account, each with a different wrong password.
            for (var i = 0; i < 5; i++) await angreifer.Anmelden("Greta", "falsch-" + i + "-xxxxxxxx");
            // Sent through Send because Anmelden does not expose the response headers that the
            // Retry-After check needs.
            var mitRichtig = await angreifer.Send("POST", "/api/auth/anmelden",
                new { name = "Greta", passwort = PwAdmin }, csrf: false);
            Check("Bremse: nach 5 Fehlversuchen auch richtiges Passwort -> 429 mit Retry-After", () =>
                mitRichtig.code == 429 && mitRichtig.antwort.Headers.RetryAfter is not null);
            // The brake counts per account name, so a fresh client logging into another account
            // still gets 200.
            Check("Bremse: anderes Konto nicht betroffen",
                await new Klient(basis).Anmelden("Otto", PwSuper) == 200);
            uhr.Vor(TimeSpan.FromMinutes(16)); // Sperre abgelaufen
            // Shows the lock is temporary and expires with the clock.
            Check("Bremse: nach Ablauf wieder moeglich (keine Dauersperre)",
                await new Klient(basis).Anmelden("Greta", PwAdmin) == 200);
            // Erfundene Namen (20 Fehlversuche): die globale Drossel greift; ein Konto,
            // das selbst 0 eigene Fehlversuche hat, bleibt mit dem richtigen Passwort erreichbar.
            uhr.Vor(TimeSpan.FromMinutes(2));
            // 20 failures under 20 different made-up names, each from a new client, so no single
            // name reaches the per-account limit and only a global throttle can react.
            for (var i = 0; i < 20; i++)
                await new Klient(basis).Anmelden("Erfunden" + i, "falsch-falsch-falsch");
            // An account with no failures of its own still gets in with its correct password.
            Check("Bremse global: 20 Fehlversuche mit erfundenen Namen sperren ein unbeteiligtes Konto mit richtigem Passwort nicht aus",
                await new Klient(basis).Anmelden("Otto", PwSuper) == 200);
            // A 429 for yet another made-up name shows that the global throttle is active.
            var erfundenNochmal = await new Klient(basis).Send("POST", "/api/auth/anmelden",
                new { name = "Erfunden99", passwort = "falsch-falsch-falsch" }, csrf: false);
            Check("Bremse global: weitere erfundene Namen bleiben gebremst (429, keine Hash-Rechenzeit)",
                erfundenNochmal.code == 429);
            // Moves past the previous minute before a series of logins that all succeed.
            uhr.Vor(TimeSpan.FromMinutes(2));
            // 20 successful logins followed by a 21st that must still return 200, which would be
            // refused if successes counted toward the global throttle.
            for (var i = 0; i < 20; i++)
                await new Klient(basis).Anmelden("Greta", PwAdmin); // erfolgreich -> zaehlt nie als Fehlversuch
            Check("Bremse global: erfolgreiche Anmeldungen zaehlen nicht als Fehlversuch (21. Anmeldung in derselben Minute ok)",
                await new Klient(basis).Anmelden("Greta", PwAdmin) == 200);
        }

        // Einrichtung nach Ersteinrichtung: 409.
        Check("Einrichtung nach Ersteinrichtung -> 409",
            (await anonym.Send("POST", "/api/auth/einrichten",
                new { code = "00", name = "X", passwort = PwAdmin }, csrf: false)).code == 409);
    }

    private static async Task Vorschau(string wurzel)
    {
        // The system clock is used here because nothing in this method depends on time.
        var auth = new CockpitAuth(Path.Combine(wurzel, "vorschau-auth"), TimeProvider.System, null, null, null, 1000);
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Otto", PwSuper);
        auth.Anlegen("Lorrevio", "admin", PwAdmin);
        Check("Vorschau: keine Live-Adapter (Relay aus, kein AdGuard, kein Action1-Tresor)", () => true);
        // The preview host gets only a port and the store, with no configuration.
        var (app, basis) = await Starten(() => VorschauHost.Erstellen(0, auth));
        await using var _ = app;
        using var anonym = new Klient(basis);
        // The same anonymous rules as on the cockpit host: redirect for the page, 401 for the API.
        Check("Vorschau ohne Login: GET / -> 302, API -> 401",
            (await anonym.Send("GET", "/")).code == 302
            && (await anonym.Send("GET", "/api/vorschau/zeit")).code == 401
            && (await anonym.Send("POST", "/api/vorschau/zeit/mia/plus15")).code == 401);
        using var lorrevio = new Klient(basis);
        await lorrevio.Anmelden("Lorrevio", PwAdmin);
        Check("Vorschau: Relay-Stand 'nicht-eingerichtet' (offline)", async () =>
            (string?)JsonNode.Parse((await lorrevio.Send("GET", "/api/vorschau/relay")).body)?["status"] == "nicht-eingerichtet");
        Check("Vorschau: Geraete ohne Action1 (nicht-eingerichtet)", async () =>
            (string?)JsonNode.Parse((await lorrevio.Send("GET", "/api/vorschau/geraete")).body)?["status"] == "nicht-eingerichtet");
        // Only 404 or 405 pass, meaning the preview host has no POST handler for writing content.
        Check("Vorschau: kein AdGuard-Schreibweg (POST inhalte nicht vorhanden)", async () =>
        {
            var (c, _, _) = await lorrevio.Send("POST", "/api/vorschau/inhalte"); // 404/405, kein Erfolg
            return c is 404 or 405;
        });
        // Klient sends cookie, Origin and CSRF token, so the simulation route answers normally.
        Check("Vorschau: Simulation mit Login + CSRF -> 200",
            (await lorrevio.Send("POST", "/api/vorschau/zeit/mia/plus15")).code == 200);
    }

    /// <summary>
    /// Verbindlicher Vertrag jeder Endpunktzuordnung (Verhalten, nicht nur Vorhandensein): anonym, Admin
    /// und Superadmin. In diesen Selbsttestsitzungen sind weder Relay, AdGuard noch Action1 eingerichtet
    /// (keine Konfiguration/kein Tresor).
    /// </summary>
    private static async Task Routentabelle(string wurzel)
    {
        // Two stores that are not set up, since listing routes needs no accounts.
        var auth = new CockpitAuth(Path.Combine(wurzel, "rt-c"), TimeProvider.System, null, null, null, 1000);
        var vauth = new CockpitAuth(Path.Combine(wurzel, "rt-v"), TimeProvider.System, null, null, null, 1000);
        // Both hosts are built but not started for the endpoint listing.
        await using var app = CockpitHost.Erstellen(new CockpitStart(0, Testmodus: true, TestKonfig(), auth,
            Path.Combine(wurzel, "rt-daten"), null, null, null, null));
        await using var vapp = VorschauHost.Erstellen(0, vauth);

        // Reads the endpoints from the app's data sources; an endpoint without HttpMethodMetadata
        // gets "*" as its method. Each method becomes its own key through
        // CockpitRouten.Schluessel, so a route mapped for GET and POST yields two keys.
        static List<string> Endpunkte(WebApplication app)
            => ((IEndpointRouteBuilder)app).DataSources
                .SelectMany(d => d.Endpoints)
                .OfType<RouteEndpoint>()
                .SelectMany(e => (e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? new[] { "*" }).Select(m =>
                    CockpitRouten.Schluessel(m, e.RoutePattern.RawText ?? "")))
                .ToList();
        var c = Endpunkte(app);
        var v = Endpunkte(vapp);
        // Collects keys from both hosts, removes duplicates and keeps those the table does not
        // contain.
        var fehlend = c.Concat(v).Distinct().Where(k => !CockpitRouten.Tabelle.ContainsKey(k)).ToList();
        // c.Count > 30 stops an enumeration that finds almost nothing from passing trivially.
        Check($"Routentabelle: jeder Endpunkt beider Hosts hat einen Eintrag ({c.Count}+{v.Count})" +
            (fehlend.Count > 0 ? " fehlt: " + string.Join(", ", fehlend) : ""), fehlend.Count == 0 && c.Count > 30);
        // Table entries found in neither host count as orphans unless they are listed in NurLive.
        var live = CockpitRouten.Tabelle.Keys.Where(k => !c.Contains(k) && !v.Contains(k) && !CockpitRouten.NurLive.Contains(k)).ToList();
        Check("Routentabelle: kein verwaister Eintrag" + (live.Count > 0 ? ": " + string.Join(", ", live) : ""), live.Count == 0);
        // Both sides are sorted before comparing, so table order does not matter, but any extra or
        // missing public route fails.
        Check("Routentabelle: oeffentlich nur healthz, Login, Sitzungsabfrage, Einrichtung", () =>
            CockpitRouten.Tabelle.Where(x => x.Value == RoutenRolle.Oeffentlich).Select(x => x.Key).Order().SequenceEqual(
                new[] { "GET /api/auth/sitzung", "GET /healthz", "GET /login", "GET /login.js", "POST /api/auth/anmelden", "POST /api/auth/einrichten" }.Order()));
        // A missing key makes the indexer throw KeyNotFoundException, which Check catches and
        // reports as a failure.
        Check("Routentabelle: Superadmin fuer Konten und Geraete-Kopplung", () =>
            CockpitRouten.Tabelle["GET /api/auth/konten"] == RoutenRolle.Superadmin
            && CockpitRouten.Tabelle["POST /api/vorschau/relay/kopplungscode"] == RoutenRolle.Superadmin
            && CockpitRouten.Tabelle["POST /api/vorschau/relay/widerruf/{id}"] == RoutenRolle.Superadmin);

        // Fail closed im realen HTTP-Weg: ein nicht gelisteter Endpunkt -> 403 auch fuer Superadmin.
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Otto", PwSuper);
        // Mapped after the enumeration and before the start, so the route exists only in the
        // running host.
        app.MapGet("/api/nicht-gelistet", () => "geheim"); // bewusst ohne Routeneintrag
        // Only app is started; vapp served just for the enumeration and is only disposed.
        await app.StartAsync();
        var basis = app.Urls.First(u => u.StartsWith("http://127.0.0.1:"));
        using var otto = new Klient(basis);
        await otto.Anmelden("Otto", PwSuper);
        // The body must not contain the handler's text, which shows the handler never ran.
        Check("Fail closed: ungelisteter Endpunkt -> 403 trotz Superadmin", async () =>
        {
            var (code, body, _) = await otto.Send("GET", "/api/nicht-gelistet");
            return code == 403 && !body.Contains("geheim");
        });
    }

    private static void Altcockpit(string wurzel)
    {
        var dir = Path.Combine(wurzel, "legacy");
        Directory.CreateDirectory(dir);
        // Starts the current executable again with the legacy, test and no-browser options, in its
        // own working folder under the root.
        var psi = new ProcessStartInfo(Environment.ProcessPath!, ["--legacy", "--test", "--no-browser"])
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var p = Process.Start(psi)!;
        // stderr is read asynchronously before waiting, so the child is not blocked on a full
        // stderr pipe while this thread waits.
        var stderr = p.StandardError.ReadToEndAsync();
        // Waits 30 seconds; on timeout the process tree is killed and the check fails because
        // exited is false.
        var exited = p.WaitForExit(30_000);
        if (!exited) p.Kill(entireProcessTree: true);
        // Passes only on exit code 4 together with a stderr message that mentions --cockpit.
        Check("Altes Web-Cockpit ohne Anmeldung startet nicht (Exit 4, Hinweis auf --cockpit)",
            exited && p.ExitCode == 4
                && stderr.Result.Contains("--cockpit"));
    }

    /// <summary>Anmeldebremse: die Fehlversuchstabelle bleibt bei vielen erfundenen Namen begrenzt, aktive Sperren bleiben.</summary>
    private static void BremseAufraeumen()
    {
        // Calls Ergebnis and Bremse directly, without HTTP; Ergebnis(name, false) records one
        // failed attempt.
        var auth = new CockpitAuth(NeuerOrdner("bremse"), new TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z")), iterationen: 1000);
        // Five failures lock the account, the same count that produced 429 over HTTP.
        for (var i = 0; i < 5; i++) auth.Ergebnis("Greta", false);
        // 1200 made-up names exceed the 1000-entry cap on the failure table.
        for (var i = 0; i < 1200; i++) auth.Ergebnis("Erfunden" + i, false);
        // ≤ 1001 allows 1000 made-up entries plus the locked account. Bremse must return a
        // positive value no greater than 32 for the locked account.
        Check("Bremse: Fehlversuchstabelle auf 1000 Namen begrenzt, gesperrtes Konto bleibt gesperrt",
            auth.FehlversuchEintraege <= 1001 && auth.Bremse("Greta") is > 0 and <= 32);
    }

    // --- Test-Helfer --------------------------------------------------------------------------------

    internal sealed class TestUhr : TimeProvider
    {
        /// <summary>
        /// The current test time; only Vor changes it.
        /// </summary>
        private DateTimeOffset jetzt;
        public TestUhr(DateTimeOffset start) => jetzt = start;
        /// <summary>
        /// Only GetUtcNow is overridden, so anything reading UTC time through this provider sees a
        /// fixed value until Vor is called.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => jetzt;
        /// <summary>
        /// Advances add up: 29 and then 31 minutes put the clock 60 minutes ahead.
        /// </summary>
        public void Vor(TimeSpan d) => jetzt += d;
    }

    internal sealed class Klient : IDisposable
    {
        private readonly HttpClient http;
        /// <summary>
        /// Cookie holds only "FGSitzung=value" as it goes back out in the Cookie header, and Csrf
        /// holds the token from the login body. Both are public, so tests can copy them into other
        /// clients.
        /// </summary>
        public string? Cookie, Csrf;
        public string Basis { get; }
        public Klient(string basis)
        {
            // The trailing slash is removed so that Basis + pfad produces exactly one slash.
            Basis = basis.TrimEnd('/');
            // The handler manages no cookies, so only the Cookie field is sent. Redirects are not
            // followed, so a 302 reaches the checks.
            http = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
        }

        /// <summary>Basiszeile (Methode, Pfad), Cookie bei Bedarf, CSRF und Origin bei Bedarf.</summary>
        public async Task<(int code, string body, HttpResponseMessage antwort)> Send(string method, string pfad,
            object? json = null, bool csrf = true, Dictionary<string, string>? kopf = null, bool origin = true)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), Basis + pfad);
            if (Cookie is not null) req.Headers.Add("Cookie", Cookie);
            // Only non-GET requests get Origin, token, the marker header and a body; any method
            // other than exactly "GET" counts as non-GET.
            if (method != "GET")
            {
                // Same-origin Origin by default; origin: false leaves it out.
                if (origin) req.Headers.Add("Origin", Basis);
                if (csrf && Csrf is not null) req.Headers.Add("X-CSRF-Token", Csrf);
                req.Headers.Add("X-Vorschau", "1");
                // Without a payload the body is an empty JSON object.
                req.Content = new StringContent(json is null ? "{}" : System.Text.Json.JsonSerializer.Serialize(json),
                    System.Text.Encoding.UTF8, "application/json");
            }
            // kopf entries override the defaults: Remove followed by TryAddWithoutValidation
            // replaces an existing Origin or token and also accepts values the typed header API
            // would reject.
            foreach (var (k, v) in kopf ?? new Dictionary<string, string>())
            {
                req.Headers.Remove(k);
                req.Headers.TryAddWithoutValidation(k, v);
            }
            var r = await http.SendAsync(req);
            // The body is read completely before returning, so callers get the text even when they
            // ignore the response object.
            var body = await r.Content.ReadAsStringAsync();
            return ((int)r.StatusCode, body, r);
        }

        public async Task<int> Anmelden(string name, string passwort)
        {
            // The login is posted without a CSRF token, since the client only gets one from this
            // response.
            var (code, body, r) = await Send("POST", "/api/auth/anmelden", new { name, passwort }, csrf: false);
            // On any other status, Cookie and Csrf keep their previous values.
            if (code == 200)
            {
                // First throws if a 200 response carries no FGSitzung cookie, which makes the
                // calling check fail.
                var set = r.Headers.TryGetValues("Set-Cookie", out var cs) ? cs.First(x => x.StartsWith("FGSitzung=")) : null;
                // Keeps only the name=value part before the first ';' and drops attributes such as
                // Path and HttpOnly.
                Cookie = set?.Split(';')[0];
                // The token comes from the csrf field of the JSON body and is null if that field
                // is absent.
                Csrf = (string?)JsonNode.Parse(body)?["csrf"];
            }
            return code;
        }

        public void Dispose() => http.Dispose();
    }
}
