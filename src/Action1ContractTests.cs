using System.Text;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Selbsttest des Action1-Vertrags (nur lesend): Token-Abruf und -Erneuerung mit Bearer-Kopf an der
/// Regionsadresse, eindeutige Organisation, Gültigkeitsbeginn des Tokens. Das Lesen selbst prüft
/// <see cref="Action1LesenTests"/>.
/// </summary>
public static class Action1ContractTests
{
    /// <summary>
    /// Fixed clock, so the token expiry and nbf checks give the same result on every run. The nbf
    /// test uses this value plus one hour.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = new(2026, 11, 6, 14, 0, 0, TimeSpan.Zero);

    public static async Task<int> Ausfuehren()
    {
        var n = 0; var fehler = 0;
        // An exception counts as a failure and prints its type and message, so one broken test
        // does not stop the ones after it.
        async Task Test(string name, Func<Task<bool>> test)
        {
            n++;
            bool ok;
            try { ok = await test(); }
            catch (Exception e) { Console.WriteLine("  " + e.GetType().Name + ": " + e.Message); ok = false; }
            if (!ok) fehler++;
            Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
        }

        await Test("Token: POST mit client_id/client_secret an app.eu.action1.com, Bearer auf jedem GET, erneuert nach expires_in", async () =>
        {
            var uhr = new Action1LesenTests.Uhr(Jetzt);
            var m = new Action1LesenTests.MockAction1();
            string? koerper = null; string? host = null;
            m.Sonder = r =>
            {
                // Only the first request's host is kept. That request is the token POST, because
                // the organisation lookup needs a token first.
                host ??= r.RequestUri!.Host;
                if (r.Method == HttpMethod.Post) koerper = r.Content!.ReadAsStringAsync().GetAwaiter().GetResult();
                return null;
            };
            using var api = new Action1ReadOnlyApi(Action1Region.Europe, null, "client-1", "geheim-1", m, uhr, gueltigkeitsbeginnErlauben: true);
            await api.Inventar();
            await api.MissingUpdates("c05190c2");
            // After the first two reads exactly one POST is expected, so the token is reused
            // across GETs.
            var vorher = m.Anfragen.Count(a => a.Methode == "POST");
            // The test expects one hour to pass the cached expiry, so the next GET must fetch a
            // second token.
            uhr.Vor(TimeSpan.FromHours(1));
            await api.MissingUpdates("c05190c2");
            return host == "app.eu.action1.com" && vorher == 1 && m.Anfragen.Count(a => a.Methode == "POST") == 2
                && koerper is { } k && k.Contains("client_id=client-1") && k.Contains("client_secret=geheim-1")
                && m.Anfragen.Where(a => a.Methode == "GET").All(a => a.Auth == "Bearer fake.access.token.W2C");
        });

        await Test("Organisation nicht eindeutig (zwei) -> Fehler, kein Gerätezugriff", async () =>
        {
            var m = new Action1LesenTests.MockAction1
            {
                Sonder = r => r.RequestUri!.AbsolutePath == "/api/3.0/organizations"
                    ? Action1LesenTests.Json("""{"type":"ResultPage","items":[{"id":"org-1"},{"id":"org-2"}],"total_items":"0","next_page":""}""") : null,
            };
            using var api = new Action1ReadOnlyApi(Action1Region.Europe, null, "c", "s", m, new Action1LesenTests.Uhr(Jetzt), gueltigkeitsbeginnErlauben: true);
            // Inventar must throw before any device request; reaching the return means the check
            // failed.
            try { await api.Inventar(); return false; }
            catch (InvalidOperationException) { return !m.Anfragen.Any(a => a.Pfad.Contains("/endpoints/")); }
        });

        // Ein JWT mit nbf eine Stunde nach der eigenen Uhr: ohne Erlaubnis abgewiesen, mit Erlaubnis angenommen.
        foreach (var erlaubt in new[] { false, true })
            await Test("Token mit späterem Gültigkeitsbeginn (nbf): " + (erlaubt ? "erlaubt -> gelesen" : "nicht erlaubt -> abgewiesen"), async () =>
            {
                // Base64url without padding, as JWT segments are written.
                static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // An unsigned token whose nbf is one hour after Jetzt. Only the payload is read,
                // never the signature.
                var jwt = B64("""{"alg":"none"}""") + "." + B64("""{"nbf":""" + Jetzt.AddHours(1).ToUnixTimeSeconds() + "}") + ".x";
                var m = new Action1LesenTests.MockAction1
                {
                    Sonder = r => r.Method == HttpMethod.Post
                        ? Action1LesenTests.Json(new JsonObject { ["access_token"] = jwt, ["expires_in"] = 3600 }.ToJsonString()) : null,
                };
                using var api = new Action1ReadOnlyApi(Action1Region.Europe, null, "c", "s", m, new Action1LesenTests.Uhr(Jetzt), gueltigkeitsbeginnErlauben: erlaubt);
                try { return (await api.Inventar()).Count == 5 && erlaubt; }
                catch (HttpRequestException e) when (e.StatusCode is null) { return !erlaubt && m.Anfragen.Count == 1; }
            });

        Console.WriteLine($"Action1-Vertrag-Selbsttest: {n - fehler}/{n} bestanden");
        return fehler == 0 ? 0 : 1;
    }
}
