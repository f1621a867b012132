/*
 * Self-test of the product log. It writes deliberately secret-laden lines and asserts that known
 * secret patterns never reach the files, that redaction leaves a visible marker, that embedded
 * line breaks cannot forge entries, and that rotation caps file count and size. A second log is
 * attached to a real CockpitAuth and host; a client logs in wrongly, then correctly, then out, and
 * that file must record who acted but no password, token or CSRF value. Every assertion goes
 * through Check, which updates the shared static counters. The exit code is 0 only when all checks
 * passed.
 */
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>Selbsttest: Rotation, Schwärzung bekannter Geheimnis-Muster, Ende-zu-Ende gegen den echten
/// Cockpit-Host mit beobachtbarer Log-Spur.</summary>
public static class LogTests
{
    /// <summary>Bekannte Geheimnis-Muster, die NIE im Log erscheinen dürfen</summary>
    internal static readonly Regex[] Verboten =
    [
        new(@"Bearer\s+[A-Za-z0-9._~+/=-]{8,}"),
        new(@"ApiKey\s+[A-Za-z0-9._~+/=-]{8,}"),
        new(@"\bvpt_[A-Za-z0-9]{6,}"),
        new(@"\bvdt_[A-Za-z0-9]{6,}"),
        new(@"\b[0-9A-Fa-f]{64}\b"),
        new(@"FGSitzung=[^;\s]{8,}"),
        new(@"(?i)""(passwort|password|eigenesPasswort|neu|alt|code)""\s*:\s*""[^""]+"""),
        new(@"(?i)X-CSRF-Token:\s*\S{8,}"),
    ];

    /// <summary>
    /// Shared tallies for Check. They are reset at the start of Ausfuehren, so a repeat run counts
    /// from zero.
    /// </summary>
    private static int count, failed;

    /// <summary>
    /// Runs one assertion. An exception counts as a failure and has its type and message printed,
    /// except OutOfMemoryException, which propagates.
    /// </summary>
    private static void Check(string name, Func<bool> f)
    {
        bool ok;
        try { ok = f(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { Console.WriteLine("     " + e.GetType().Name + ": " + e.Message); ok = false; }
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// True when no Verboten pattern matches. The Bearer, ApiKey, token-prefix and FGSitzung
    /// patterns are case-sensitive, while the JSON-field and CSRF patterns use (?i).
    /// </summary>
    private static bool Sauber(string text) => !Verboten.Any(r => r.IsMatch(text));

    public static async Task<int> Ausfuehren()
    {
        count = failed = 0;
        var ordner = Path.GetFullPath(CockpitAuthTests.NeuerOrdner("log"));
        try
        {
            // Small limits force rotation quickly: 4096 bytes per file and three files at most.
            var log = new ProduktLog(ordner, "cockpit", maxDateiBytes: 4096, maxDateien: 3);
            // Absichtliche Geheimnisse in verschiedensten Schreibformen – NIE echte
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            log.Schreiben("test", $"Aufruf mit Authorization: Bearer vpt_{token[..20]} und ApiKey abcdefghijklmnop0123 und Cookie {CockpitAuth.CookieName}={token}");
            log.Schreiben("test", $"Body {{\"name\":\"Lorrevio\",\"passwort\":\"Geheim-Passwort-123\"}} Geraet vdt_{token[..12]} CSRF X-CSRF-Token: {token} roh {token}");
            // The wildcard also matches rotated files, so a secret in any of them fails the scan.
            var inhalt = string.Join("\n", Directory.GetFiles(ordner, "*.log*").Select(File.ReadAllText));

            Check("Log: Datei unter dem Logordner geschrieben", () =>
                File.Exists(Path.Combine(ordner, "cockpit.log")) && inhalt.Contains("Aufruf mit"));
            Check("Log: keine Secret-Muster (Bearer, ApiKey, vpt_, vdt_, 64-hex, Sitzungscookie, Passwort-Feld, CSRF)",
                () => Sauber(inhalt) && !inhalt.Contains(token) && !inhalt.Contains("Geheim-Passwort-123"));
            Check("Log: Schwaerzung erkennbar ([entfernt])", () => inhalt.Contains("[entfernt]"));
            Check("Log: Zeilenumbrueche im Text koennen keine Zeilen faelschen", () =>
            {
                log.Schreiben("test", "a\r\n2026-01-01 FALSCH");
                // Written raw, the CR/LF would start a forged line of its own. The check passes
                // only if that text never follows a newline.
                return !File.ReadAllText(Path.Combine(ordner, "cockpit.log")).Contains("\n2026-01-01 FALSCH");
            });

            // Rotation: viele Zeilen → mehrere Dateien, keine Datei größer als ~4 KB
            for (int i = 0; i < 400; i++) log.Schreiben("rotation", "Zeile " + i + " " + new string('x', 40));
            // Each message is about 50 characters (6 + up to 3 digits + 1 + 40), so 400 lines give
            // roughly 20 KB of text. That is well over the 3 × 4096 bytes the files can hold, so
            // older lines must be dropped.
            var dateien = Directory.GetFiles(ordner, "cockpit.log*");
            // A file may exceed 4096 bytes by up to 512 and still pass.
            Check("Rotation: hoechstens 3 Dateien, jede <= ~4 KB",
                () => dateien.Length <= 3 && dateien.All(f => new FileInfo(f).Length <= 4096 + 512));
            // Rotation must leave the newest line in the base file rather than in a rotated one.
            Check("Rotation: neueste Zeile in cockpit.log", () =>
                File.ReadAllText(Path.Combine(ordner, "cockpit.log")).Contains("Zeile 399"));

            // Ende-zu-Ende: Anmeldung/Abmeldung/Fehlversuch gegen den echten Host
            var ordnerE2e = Path.Combine(ordner, "e2e");
            // Uses a separate folder and its own limits. Only this log is handed to CockpitAuth,
            // so the end-to-end check reads only what the real login flow wrote.
            var log2 = new ProduktLog(ordnerE2e, "cockpit", 1024 * 1024, 5);
            // The test iteration count of 1000 keeps password hashing short for the test.
            var auth = new CockpitAuth(Path.Combine(ordner, "auth"), TimeProvider.System, log: log2, iterationen: 1000);
            // Setup consumes the code CockpitAuth stored at EinrichtungscodePfad and creates the
            // user the client logs in as below.
            auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Testnutzer", "Super-Test-Passwort-1");
            var (app, origin) = await CockpitAuthTests.Starten(() => CockpitHost.Erstellen(
                new CockpitStart(0, true, CockpitAuthTests.TestKonfig(), auth, Path.Combine(ordner, "daten"))));
            // The inner using disposes the client first; the host is disposed when the block ends.
            await using (app)
            using (var k = new CockpitAuthTests.Klient(origin))
            {
                // This sequence produces the three expected log entries: a failed attempt, a
                // successful login, one POST while logged in, and the logout.
                await k.Anmelden("Testnutzer", "falsch-falsch-falsch");
                await k.Anmelden("Testnutzer", "Super-Test-Passwort-1");
                await k.Send("POST", "/api/vorschau/zeit/olivia/plus15", null, true);
                await k.Send("POST", "/api/auth/abmelden", null);
                var e2e = string.Join("\n", Directory.GetFiles(Path.Combine(ordner, "e2e")).Select(File.ReadAllText));
                Check("Ende-zu-Ende: Anmeldung, Fehlversuch und Abmelden protokolliert (wer, nicht wie)", () =>
                    e2e.Contains("Anmeldung ok: Testnutzer") && e2e.Contains("Anmeldung fehlgeschlagen: Testnutzer")
                    && e2e.Contains("Abgemeldet: Testnutzer"));
                // Csrf may be null if the client obtained no token; then only the pattern and
                // password checks apply.
                Check("Ende-zu-Ende: weder Passwort noch Sitzungstoken noch CSRF im Log", () =>
                    Sauber(e2e) && !e2e.Contains("Super-Test-Passwort-1") && (k.Csrf is null || !e2e.Contains(k.Csrf)));
            }
            
            // Schwärzung je bekanntem Muster
            var hexWert = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            // Each case gives a line and the secret inside it, and only the string returned by
            // Schwaerzen is checked, not a file. The neu/alt case checks only the neu value. 16
            // random bytes give 32 hex digits, and the 64-digit case repeats them twice; it fails
            // if either copy survives.
            foreach (var (name, zeile, geheim) in new[]
            {
                ("Bearer-Header", "Authorization: Bearer abc.DEF-123_xyz", "abc.DEF-123_xyz"),
                ("Bearer klein", "authorization: bearer kleingeschrieben99", "kleingeschrieben99"),
                ("ApiKey-Header", "Authorization: ApiKey geheimgeheim-aaaa", "geheimgeheim-aaaa"),
                ("Relay-Token vpt_", "token vpt_geheimgeheim_-a", "geheimgeheim_-a"),
                ("Relay-Token vdt_", "geraet=vdt_ZZZ999yyy", "ZZZ999yyy"),
                ("Relay-Token vct_", "(vct_Kopplung42)", "Kopplung42"),
                ("Telegram-Bot-Token", "https://api.telegram.org/bot123456789:AAHdqTcvCH1vGWJxfSeofSAs0K5PALDsaw/sendMessage", "AAHdqTcvCH1vGWJxfSeofSAs0K5PALDsaw"),
                ("Sitzungscookie", $"Cookie: {CockpitAuth.CookieName}=kurzerWert1; andere=1", "kurzerWert1"),
                ("X-CSRF-Token-Header", "X-CSRF-Token: csrf-wert-777", "csrf-wert-777"),
                ("JSON passwort", "{\"passwort\":\"Pw-geheim-1\"}", "Pw-geheim-1"),
                ("JSON password", "{\"Password\" : \"Pw-geheim-2\"}", "Pw-geheim-2"),
                ("JSON token", "{\"token\":\"tok-geheim-3\"}", "tok-geheim-3"),
                ("JSON code", "{\"code\":\"code-geheim-4\"}", "code-geheim-4"),
                ("JSON secret", "{\"secret\":\"sec-geheim-5\"}", "sec-geheim-5"),
                ("JSON key", "{\"key\":\"key-geheim-6\"}", "key-geheim-6"),
                ("JSON neu/alt", "{\"alt\":\"alt-geheim-7\",\"neu\":\"neu-geheim-8\"}", "neu-geheim-8"),
                ("JSON currentPassword", "{\"currentPassword\":\"cur-geheim-9\"}", "cur-geheim-9"),
                ("JSON newPassword", "{\"newPassword\":\"new-geheim-10\"}", "new-geheim-10"),
                ("JSON familyPassword", "{\"familyPassword\" : \"fam-geheim-11\"}", "fam-geheim-11"),
                ("JSON setupToken", "{\"setupToken\":\"tok-geheim-12\"}", "tok-geheim-12"),
                ("32 Hexzeichen", "wert " + hexWert + " ende", hexWert),
                ("64 Hexzeichen", "wert " + hexWert + hexWert + " ende", hexWert),
            })
                Check("Schwaerzung je Muster: " + name, () => !ProduktLog.Schwaerzen(zeile).Contains(geheim, StringComparison.Ordinal));
            // Only the path suffix is compared, so the check holds whatever the local application
            // data root is.
            Check("Standardordner: %LOCALAPPDATA%\\TALTAVO-FamilyGuard\\logs",
                () => ProduktLog.StandardOrdner.EndsWith(Path.Combine("TALTAVO-FamilyGuard", "logs")));
        }
        finally
        {
            // Cleanup errors from locked or protected files are ignored, so they cannot change the
            // result.
            try { Directory.Delete(ordner, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        Console.WriteLine($"Log-Selbsttest: {count - failed}/{count} bestanden");
        // Any failure gives exit code 1; for example, 18/19 passing still returns 1.
        return failed == 0 ? 0 : 1;
    }
}
