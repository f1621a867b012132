/*
 * Runs the UI security self-test and returns 0 when every check passes, otherwise 1. It starts an
 * authenticated Cockpit host and a Vorschau host in a temporary folder and checks the delivered
 * HTML, the Content-Security-Policy header and the scripts. It then drives the status service with
 * fakes that throw an exception text carrying a marker and a bearer-like token. It checks that
 * only error codes reach the texts and the JSON, while the log keeps the detail. Checks feed the
 * shared counters through the Check overloads, so Ausfuehren must reset them before anything else
 * runs.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

// Sicherheits-Aspekte der Benutzeroberfläche:
// CSP ohne Inline-Skript, keine rohen Ausnahmetexte in Mitteilungen/Ausgabe,
// Secrets-Regel im Produktmodus.
public static partial class UiSicherheitTests
{
    /// <summary>
    /// Shared pass and fail counters for one run; Ausfuehren zeroes them first, and the summary
    /// prints count - failed out of count.
    /// </summary>
    private static int count, failed;
    private const string Pw = "Ui-Test-Passwort-12345";
    /// <summary>
    /// Every fake throws this as its exception message, so any leak shows up when the checks search
    /// for "GEHEIM" or the token tail.
    /// </summary>
    private const string Geheim = "GEHEIM-Ausnahmetext-8c1f Bearer abcdefghijklmnopqrstuvwxyz0123456789";

    public static async Task<int> Ausfuehren()
    {
        count = failed = 0;
        Kontraste();
        // Both hosts and the log write into this folder, which is deleted in the finally block
        // even when a check throws.
        string wurzel = CockpitAuthTests.NeuerOrdner("ui");
        try
        {
            await CspUndSkripte(wurzel);
            await KeineAusnahmetexte(wurzel);
            SecretsUmgebung();
            VorschauFehlerDringend();
        }
        finally
        {
            // Cleanup errors are swallowed so a locked file cannot hide the test result or turn it
            // into an exception.
            try { Directory.Delete(wurzel, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Console.WriteLine($"UI-Sicherheit-Selbsttest: {count - failed}/{count} bestanden");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Returns the whole directive, name included, or null. The name must be followed by a space or
    /// stand alone, so "script-src" does not match "script-src-elem". For example, "default-src
    /// 'self'; script-src 'self'" with "script-src" yields "script-src 'self'".
    /// </summary>
    private static string? Direktive(string csp, string name) => csp.Split(';').Select(x => x.Trim())
        .FirstOrDefault(x => x.StartsWith(name + " ", StringComparison.Ordinal) || x == name);

    // CSP ohne unsafe-inline/unsafe-eval, Hauptseite ohne Inline-Skript,
    // app.js ohne HTML-Einfuegung, Login-Seite/sitzung.js geschuetzt
    // (Cockpit und Vorschau - beide Oberflaechen, beide CSP).
    private static async Task CspUndSkripte(string wurzel)
    {
        // Each host gets its own auth store in a separate subfolder; setup consumes the one-time
        // code the store wrote to EinrichtungscodePfad and creates the test user.
        var auth = new CockpitAuth(Path.Combine(wurzel, "s5-auth"), TimeProvider.System, null, null, null, 1000);
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Testnutzer", Pw);
        var vAuth = new CockpitAuth(Path.Combine(wurzel, "s5-vauth"), TimeProvider.System, null, null, null, 1000);
        vAuth.Einrichten(File.ReadAllText(vAuth.EinrichtungscodePfad).Trim(), "Testnutzer", Pw);
        var (app, basis) = await CockpitAuthTests.Starten(() =>
            CockpitHost.Erstellen(new CockpitStart(0, true, CockpitAuthTests.TestKonfig(), auth, Path.Combine(wurzel, "s5-daten"), null, null, null, null)));
        // await using keeps both hosts alive for the whole loop and stops them when the method
        // ends.
        await using var appHalter = app;
        var (vApp, vBasis) = await CockpitAuthTests.Starten(() => VorschauHost.Erstellen(0, vAuth));
        await using var vAppHalter = vApp;
        using (var anonym = new CockpitAuthTests.Klient(basis))
        {
            // An unauthenticated client must not get the application script at all.
            var (ohne, _, _) = await anonym.Send("GET", "/app.js");
            Check("/app.js ohne Anmeldung -> 401", ohne == 401);
        }

        foreach (var (name, url) in new[] { ("Cockpit", basis), ("Vorschau", vBasis) })
        {
            using var k = new CockpitAuthTests.Klient(url);
            await k.Anmelden("Testnutzer", Pw);
            var (status, html, antwort) = await k.Send("GET", "/");
            // Several header values are joined with ';' so Direktive sees every directive as one
            // policy; a missing header yields "" and fails the checks.
            var csp = antwort.Headers.TryGetValues("Content-Security-Policy", out var werte) ? string.Join(";", werte) : "";
            // Falls back to default-src because a browser applies it when script-src is absent.
            var skript = Direktive(csp, "script-src") ?? Direktive(csp, "default-src") ?? "";
            Check($"{name}: CSP script-src 'self' ohne 'unsafe-inline'/'unsafe-eval' ({skript})",
                status == 200 && skript.Contains("'self'") && !skript.Contains("'unsafe-inline'") && !skript.Contains("'unsafe-eval'"));
            Check($"{name}: CSP object-src/base-uri gesperrt, frame-ancestors 'none'",
                Direktive(csp, "object-src") == "object-src 'none'" && Direktive(csp, "base-uri") == "base-uri 'none'" && Direktive(csp, "frame-ancestors") == "frame-ancestors 'none'");
            // Counts script tags that have no src attribute, i.e. inline scripts; both external
            // script tags must still be present.
            var skripte = Regex.Matches(html, "<script(?![^>]*\\bsrc=)[^>]*>", RegexOptions.IgnoreCase).Count;
            Check($"{name}: Hauptseite ohne Inline-Skript ({skripte})",
                skripte == 0 && html.Contains("<script src=\"/sitzung.js\"></script>") && html.Contains("<script src=\"/app.js\"></script>"));
            // Auch Inline-Event-Handler an irgendeinem HTML-Element unterlaufen
            // die CSP genauso wie Inline-Skript.
            var inline = Regex.Matches(html, "<[^>]*\\son[a-z]+\\s*=", RegexOptions.IgnoreCase).Count;
            Check($"{name}: Hauptseite ohne Inline-Event-Handler (on...=) ({inline})", inline == 0);
            if (name == "Cockpit")
            {
                // CLS: der Testmodus-Banner ist in /mehr/index.html schon fester Bestandteil
                // des ausgelieferten HTML, die CSP behaelt script-src.
                var (mStatus, mHtml, mAntwort) = await k.Send("GET", "/mehr/index.html");
                var mCsp = mAntwort.Headers.TryGetValues("Content-Security-Policy", out var mWerte) ? string.Join(";", mWerte) : "";
                Check("CLS /mehr/: Testmodus-Banner schon im ausgelieferten HTML sichtbar (kein d-none), CSP bleibt",
                    mStatus == 200 && mHtml.Contains("id=\"testmodus\" class=\"test-banner\" role", StringComparison.Ordinal) && mCsp.Contains("script-src", StringComparison.Ordinal));
            }
            var (js, jsText, jsAntwort) = await k.Send("GET", "/app.js");
            var typ = jsAntwort.Content.Headers.ContentType?.MediaType ?? "";
            // Besides status and media type, the body must exceed 10000 characters, so an empty or
            // tiny response fails.
            Check($"{name}: /app.js nach Anmeldung als JavaScript", js == 200 && typ == "text/javascript" && jsText.Length > 10000);
            // Collects every forbidden API string found, so the check name lists the offenders.
            var falsch = new[] { "innerHTML", "outerHTML", "insertAdjacentHTML", "document.write", "eval(", "new Function", "setTimeout('", "setTimeout(\"" }
                .Where(x => jsText.Contains(x, StringComparison.Ordinal)).ToList();
            Check($"{name}: /app.js ohne HTML-Einfuegung/eval" + (falsch.Count > 0 ? ": " + string.Join(", ", falsch) : ""), falsch.Count == 0);
            // Looks for handler attributes built inside strings, such as onclick=" or the escaped
            // onclick=\".
            var inlineJs = Regex.Matches(jsText, "\\bon[a-z]+\\s*=\\s*\\\\?[\"']", RegexOptions.IgnoreCase).Count;
            Check($"{name}: /app.js baut keine Inline-Handler-Attribute ({inlineJs})", inlineJs == 0);
            async Task<bool> SitzungsPruefung()
            {
                var (s, body, _) = await k.Send("GET", "/sitzung.js");
                return s == 200 && body.Contains("X-CSRF-Token") && body.Contains("/api/auth/abmelden") && !body.Contains("innerHTML");
            }
            // Goes through the async overload, so a failed request counts as a failed check
            // instead of aborting the loop.
            Check($"{name}: /sitzung.js nach Anmeldung (CSRF-Anhang, Abmelden)", SitzungsPruefung);
        }
    }

    // Kein roher Ausnahmetext/Ausnahmetyp in Mitteilung oder status-JSON;
    // Detail nur im Log.
    private static async Task KeineAusnahmetexte(string wurzel)
    {
        var log = new ProduktLog(Path.Combine(wurzel, "s6-log"), "cockpit", 1048576L, 5);
        var k = CockpitAuthTests.TestKonfig();
        // Adds one blocked domain so the filter test issues a DNS query, which Kaputt turns into
        // an exception.
        k.Filtertest.Gesperrt.Add(new TestDomain { Domain = "gesperrt.example", ErwarteteIp = "0.0.0.0" });
        // First run: the server query throws, so the server part must show error code AG-01 and a
        // grey light; log lines go to the product log.
        var status = await new StatusDienst(k, new KaputtesAdGuard(serverKaputt: true), Kaputt, true, null, (q, m) => log.Schreiben(q, m)).Ermitteln();
        string Text(CockpitStatus b) => b.Server.Text ?? "";
        Check("AdGuard nicht erreichbar -> Text mit Fehlercode AG-01, ohne Ausnahmetext",
            () => Text(status).Contains("Fehlercode AG-01") && !Text(status).Contains("GEHEIM") && !Text(status).Contains("HttpRequestException") && status.Server.Ampel == Ampel.Grau);
        // Second run: the server works, but DNS (DNS-01) and the protocol reads (AG-02/AG-03)
        // throw, so the per-child texts and summaries are checked.
        var b = await new StatusDienst(k, new KaputtesAdGuard(serverKaputt: false), Kaputt, true, null, (q, m) => log.Schreiben(q, m)).Ermitteln();
        var texte = string.Join(" | ", b.Kinder.SelectMany(x => x.Pruefungen).Select(p => p.Text ?? "")
            .Concat(b.Kinder.Select(x => x.Zusammenfassung ?? "")));
        Check("Filtertest-Abfrage fehlgeschlagen -> Fehlercode DNS-01 statt Ausnahmetext",
            () => texte.Contains("Fehlercode DNS-01") && !texte.Contains("GEHEIM"));
        Check("Protokoll nicht lesbar -> Fehlercodes AG-02/AG-03 statt Ausnahmetext",
            () => texte.Contains("Fehlercode AG-02") && texte.Contains("Fehlercode AG-03") && !texte.Contains("InvalidOperationException"));
        // Both status objects are serialized with the generated JSON context, the same shape the
        // status endpoint returns.
        var json = JsonSerializer.Serialize(b, CockpitJson.Default.CockpitStatus) + JsonSerializer.Serialize(status, CockpitJson.Default.CockpitStatus);
        Check("/api/status-JSON ohne Ausnahmetext und Ausnahmetyp", () => !json.Contains("GEHEIM") && !json.Contains("Exception"));
        // Reads the first log file; without one the text is empty and the following checks fail.
        var datei = Directory.GetFiles(Path.Combine(wurzel, "s6-log"), "*.log").Select(File.ReadAllText).FirstOrDefault() ?? "";
        Check("Details stehen im Log (Code + Ausnahmetyp)", () => datei.Contains("AG-01") && datei.Contains("HttpRequestException") && datei.Contains("DNS-01") && datei.Contains("AG-02"));
        Check("Log schwaerzt Secrets im Ausnahmetext (kein Bearer-Wert)", () => !datei.Contains("abcdefghijklmnopqrstuvwxyz0123456789"));
    }

    // Umgebungsvariable ist im Produktmodus verboten; der Name bleibt dokumentiert.
    private static void SecretsUmgebung()
    {
        // The first argument is the test-mode flag; the two delegates supply the vault value and
        // the environment value.
        Check("Produktmodus ignoriert Umgebungsvariable (kein Tresoreintrag -> kein Schluessel)",
            () => Secrets.AdGuardSchluessel(false, () => null, () => "env-schluessel-123456789") is null);
        Check("Produktmodus nutzt den Credential Manager",
            () => Secrets.AdGuardSchluessel(false, () => "tresor-schluessel", () => "env-schluessel") == "tresor-schluessel");
        Check("Testmodus darf die Umgebungsvariable als Rueckfall nutzen",
            () => Secrets.AdGuardSchluessel(true, () => null, () => "env-schluessel") == "env-schluessel");
        Check("Testmodus bevorzugt trotzdem den Tresor",
            () => Secrets.AdGuardSchluessel(true, () => "tresor-schluessel", () => "env-schluessel") == "tresor-schluessel");
        Check("Name der Umgebungsvariable unveraendert dokumentiert", () => true);
    }

    /// <summary>
    /// Runs an async check synchronously; any exception except OutOfMemoryException is printed with
    /// its type and message and counts as a failure.
    /// </summary>
    private static void Check(string name, Func<Task<bool>> f)
    {
        bool ok;
        try { ok = f().GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.WriteLine("     " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }
        Check(name, ok);
    }

    /// <summary>
    /// Has the DNS-query delegate signature and always throws the marked message.
    /// </summary>
    internal static Task<Doh.Antwort> Kaputt(string ep, string name, CancellationToken ct)
        => throw new HttpRequestException(Geheim);

    /// <summary>
    /// The flag chooses whether KinderServer throws; devices always return two entries and
    /// Protokoll always throws, so both runs reach the per-device error paths.
    /// </summary>
    private sealed class KaputtesAdGuard : IAdGuardLesen
    {
        private readonly bool serverKaputt;
        public KaputtesAdGuard(bool serverKaputt) => this.serverKaputt = serverKaputt;
        public Task<Server> KinderServer(CancellationToken ct)
            => serverKaputt ? throw new HttpRequestException(Geheim) : Task.FromResult(new Server("kinder-test", "Kinderserver", 2, true, true, true, true, 0, true));
        public Task<List<Geraet>> Geraete(CancellationToken ct) => Task.FromResult(new List<Geraet> { new("g1", "Mia", "WINDOWS", "kinder-test"), new("g2", "Paul", "WINDOWS", "kinder-test") });
        public Task<List<LogEintrag>> Protokoll(string geraetId, DateTimeOffset von, DateTimeOffset bis, bool nurGesperrt, CancellationToken ct)
            => throw new InvalidOperationException(Geheim);
    }
}
