/*
 * Runs an end-to-end self-test of the accounts product and returns a process exit code. First it
 * drives OwnerSetup.Run against a KontenStore in a fresh scratch directory. It then builds and
 * starts three hosts in turn with KontenProduct.Build over the same data directory and checks them
 * over real HTTP. The password, session cookie, family id and profile id captured in the first
 * host are checked again after the restart, so the phases must run in this order. The account file
 * is corrupted only after all hosts have stopped, and it is restored afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace FenvaRix;

public static class KontenProductTests
{
    /// <summary>
    /// Scripted IOwnerSetup that answers every prompt from constructor values; messages are
    /// discarded.
    /// </summary>
    private sealed class SetupUi(string login, string password, string repeat) : IOwnerSetup
    {
        public bool Interactive { get; init; } = true;
        public bool Confirmed { get; init; } = true;
        /// <summary>
        /// When set, Login throws, so a check can show that setup ends without asking for a login.
        /// </summary>
        public bool ThrowOnInput { get; init; }
        public string? Login()
        {
            if (ThrowOnInput) throw new InvalidOperationException("No input expected");
            return login;
        }
        /// <summary>
        /// The repeat prompt (again == true) gets the third constructor value, so passing a
        /// different repeat produces a mismatch.
        /// </summary>
        public string? Password(bool again) => again ? repeat : password;
        public bool Confirm() => Confirmed;
        public void Message(string message)
        {
        }
    }

    /// <summary>
    /// Every check goes through Pruefe; the result is 0 only if at least one check ran and none
    /// failed, otherwise 1.
    /// </summary>
    public static async Task<int> Ausfuehren()
    {
        // A GUID in "N" format makes the scratch path unique per run; the finally block deletes it
        // recursively.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hermes", "cache", "scratch", "product-tests-" + Guid.NewGuid().ToString("N"));
        int n = 0, errors = 0;
        // Counts each check and prints it with a four-character OK or FEHL prefix, so failures are
        // reported without stopping the run.
        void Pruefe(string name, bool ok)
        {
            n++;
            if (!ok) errors++;
            Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
        }
        try
        {
            PrivateStoreFiles.PrepareDirectory(directory);
            string data = Path.Combine(directory, "data");
            PrivateStoreFiles.PrepareDirectory(data);
            // data/accounts does not exist yet, and the first check relies on that to detect any
            // store access.
            var store = new KontenStore(Path.Combine(data, "accounts"));
            // The password has a leading and trailing space so that the check after owner creation
            // can show it is stored untrimmed.
            string shared = " " + Guid.NewGuid().ToString("N") + " ";

            // A non-interactive setup must return 1 and must leave the accounts directory
            // uncreated.
            var noninteractive = new SetupUi("owner-test", shared, shared) { Interactive = false };
            Pruefe("Umgeleitete Erstaktivierung ohne Storezugriff",
                OwnerSetup.Run(store, noninteractive) == 1
                && !Directory.Exists(Path.Combine(data, "accounts")));
            // The repeat differs only by a trailing "x"; the setup must return 1 and the
            // first-owner slot must stay free.
            var mismatch = new SetupUi("owner-test", shared, shared + "x");
            Pruefe("Passwortwiederholung notwendig",
                OwnerSetup.Run(store, mismatch) == 1 && store.FirstOwnerAvailable());
            // A declined confirmation returns 2, a different code from the rejections above, and
            // still writes nothing.
            var unconfirmed = new SetupUi("owner-test", shared, shared) { Confirmed = false };
            Pruefe("Explizite lokale Bestätigung notwendig",
                OwnerSetup.Run(store, unconfirmed) == 2 && store.FirstOwnerAvailable());
            // null! passes a null login past the nullable check; this counts as cancelling before
            // credentials and must return 2.
            Pruefe("Esc vor Zugangsdaten schreibt kein Konto",
                OwnerSetup.Run(store, new SetupUi(null!, shared, shared)) == 2 && store.FirstOwnerAvailable());
            // Only this call supplies a matching password, confirmation and a login, so it is the
            // one expected to return 0.
            Pruefe("Lokaler Besitzer-Wizard legt erste Familie an",
                OwnerSetup.Run(store, new SetupUi("owner-test", shared, shared)) == 0);
            // The successful login gives the first family's id, which later phases compare
            // against.
            var login = store.Login("owner-test", shared);
            Pruefe("Passwort bleibt exakt einschließlich Rand-Leerzeichen",
                login is not null && store.Login("owner-test", shared.Trim()) is null);
            // This setup's Login throws if it is called, so a result of 1 shows that a second
            // activation is refused before any input is read.
            Pruefe("Erstaktivierung ist einmalig und liest kein weiteres Passwort",
                OwnerSetup.Run(store, new SetupUi("other", shared, shared) { ThrowOnInput = true }) == 1);
            // A second family is created directly in the store so the restart phase can check that
            // it gets no profiles.
            var second = store.CreateFamily("second-family", Guid.NewGuid().ToString("N"));
            // cookie and profileId are declared outside the first host block because the restart
            // phase reuses them.
            string? cookie = null;
            Guid profileId = default;
            var firstFamilyId = login!.FamilyId;

            // IPv6 availability is read before the build so the bound URLs can be compared against
            // it.
            bool loopback = KontenProduct.IPv6LoopbackAvailable();
            await using (var application = KontenProduct.Build(data))
            {
                await application.StartAsync();
                // Prefers the IPv6 loopback listener and falls back to the first URL.
                var baseUrl = application.Urls.FirstOrDefault(url => url.StartsWith("http://[::1]:", StringComparison.Ordinal))
                    ?? application.Urls.First();
                Pruefe("Produkt bindet verfügbares IPv6-Loopback zusätzlich", application.Urls.Any(url => url.StartsWith("http://[::1]:", StringComparison.Ordinal)) == loopback);
                // Cookies are disabled, so each request carries a session only through an explicit
                // Cookie header.
                using (var client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new(baseUrl) })
                {
                    // Posts JSON with Origin set to baseUrl; the optional cookie and CSRF token go
                    // into the Cookie and X-Cockpit-Token headers.
                    async Task<HttpResponseMessage> Post(string route, object body, string? sessionCookie = null, string? csrf = null)
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, route)
                        {
                            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                        };
                        request.Headers.Add("Origin", baseUrl);
                        if (sessionCookie != null) request.Headers.Add("Cookie", sessionCookie);
                        if (csrf != null) request.Headers.Add("X-Cockpit-Token", csrf);
                        return await client.SendAsync(request);
                    }

                    Pruefe("Produkt bevorzugt verfügbares IPv6 und bindet ausschließlich Loopback",
                        KontenProduct.PreferredOrigin(application) == baseUrl && baseUrl.StartsWith(loopback ? "http://[::1]:" : "http://127.0.0.1:", StringComparison.Ordinal)
                        && application.Urls.Count == (loopback ? 2 : 1) && application.Urls.Any(url => url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)));
                    var nameless = await client.GetAsync("/api/familie");
                    Pruefe("Produkt vor Anmeldung neutral", nameless.StatusCode == HttpStatusCode.Unauthorized);
                    foreach (var endpoint in application.Urls)
                    {
                        // Proxy use is disabled so requests go straight to the loopback listener.
                        using var endpointClient = new HttpClient(new HttpClientHandler { UseCookies = false, UseProxy = false }) { BaseAddress = new(endpoint) };
                        var eigene = await endpointClient.GetAsync("/");
                        Pruefe("Eigene Oberfläche auf " + endpoint, eigene.StatusCode == HttpStatusCode.OK);
                        var uri = new Uri(endpoint);
                        // Each foreign Host must get 403. For the last one the port is swapped: a
                        // listener on port 5000 is tried as host:1, and one on port 1 as host:2,
                        // so the port always differs.
                        foreach (var foreign in new[] { "localhost:" + uri.Port, "evil.example:" + uri.Port, "[::2]:" + uri.Port, "127.0.0.2:" + uri.Port, uri.Host + ":" + (uri.Port == 1 ? 2 : 1) })
                        {
                            using var request = new HttpRequestMessage(HttpMethod.Get, "/");
                            request.Headers.Host = foreign;
                            var response = await endpointClient.SendAsync(request);
                            Pruefe("Fremder Host abgelehnt: " + foreign, response.StatusCode == HttpStatusCode.Forbidden);
                        }
                        var otherEndpoint = application.Urls.SingleOrDefault(other => other != endpoint) ?? "http://[::1]:1";
                        // An Origin is accepted only if it matches exactly, so the other listener,
                        // a trailing slash, https, the literal "null" and a foreign domain must
                        // each get 403.
                        foreach (var foreignOrigin in new[] { otherEndpoint, endpoint + "/", endpoint.Replace("http:", "https:"), "null", "http://evil.example" })
                        {
                            using var request = new HttpRequestMessage(HttpMethod.Get, "/");
                            request.Headers.Add("Origin", foreignOrigin);
                            var response = await endpointClient.SendAsync(request);
                            Pruefe("Fremder Origin abgelehnt: " + foreignOrigin, response.StatusCode == HttpStatusCode.Forbidden);
                        }
                        // Sending the other listener's Host and Origin together must still be
                        // refused on this endpoint.
                        using (var request = new HttpRequestMessage(HttpMethod.Get, "/"))
                        {
                            request.Headers.Host = new Uri(otherEndpoint).Authority;
                            request.Headers.Add("Origin", otherEndpoint);
                            var response = await endpointClient.SendAsync(request);
                            Pruefe("Host/Origin des anderen Listeners nicht übertragbar", response.StatusCode == HttpStatusCode.Forbidden);
                        }
                        // A foreign Host must stay refused even when the forwarded headers name
                        // this endpoint's authority.
                        using (var request = new HttpRequestMessage(HttpMethod.Get, "/"))
                        {
                            request.Headers.Host = "evil.example";
                            request.Headers.Add("X-Forwarded-Host", uri.Authority);
                            request.Headers.Add("X-Forwarded-Proto", "http");
                            var response = await endpointClient.SendAsync(request);
                            Pruefe("Forwarded-Header autorisieren keinen fremden Host", response.StatusCode == HttpStatusCode.Forbidden);
                        }
                        using (var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login") { Content = JsonContent.Create(new { login = "owner-test", password = shared }) })
                        {
                            request.Headers.Add("Origin", endpoint);
                            using var response = await endpointClient.SendAsync(request);
                            // Single() throws if there is not exactly one Set-Cookie header, and
                            // the outer catch then counts that as an error.
                            var valuecookie = response.Headers.GetValues("Set-Cookie").Single();
                            // A missing Domain attribute makes the cookie host-only. HttpOnly and
                            // SameSite=Strict are matched case-insensitively.
                            Pruefe("Anmeldung und host-only HttpOnly Strict Cookie auf " + endpoint, response.StatusCode == HttpStatusCode.OK
                                && valuecookie.Contains("httponly", StringComparison.OrdinalIgnoreCase) && valuecookie.Contains("samesite=strict", StringComparison.OrdinalIgnoreCase) && !valuecookie.Contains("domain=", StringComparison.OrdinalIgnoreCase));
                            using var authenticated = new HttpRequestMessage(HttpMethod.Get, "/api/auth/session");
                            // Split(';')[0] keeps only name=value and drops the attributes before
                            // sending the cookie back.
                            authenticated.Headers.Add("Cookie", valuecookie.Split(';')[0]);
                            var authenticatedResponse = await endpointClient.SendAsync(authenticated);
                            Pruefe("Cookie wird auf eigenem Listener akzeptiert", authenticatedResponse.StatusCode == HttpStatusCode.OK);
                        }
                    }
                    // This login's cookie is kept for the restart check.
                    using var first = await Post("/api/auth/login", new { login = "owner-test", password = shared });
                    var loginJson = JsonNode.Parse(await first.Content.ReadAsStringAsync());
                    cookie = first.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
                    // The JSON familyId must equal the family Guid in its default string format.
                    Pruefe("Produkt-Anmeldung verwendet vorhandenen Besitzer", first.StatusCode == HttpStatusCode.OK
                        && (string?)loginJson!["account"]?["familyId"] == firstFamilyId.ToString());
                    var legacySessionRequest = new HttpRequestMessage(HttpMethod.Get, "/api/familie");
                    legacySessionRequest.Headers.Add("Cookie", cookie!);
                    var legacySession = await client.SendAsync(legacySessionRequest);
                    var legacyJson = JsonNode.Parse(await legacySession.Content.ReadAsStringAsync());
                    // A newly created first family must start with an empty personen array.
                    Pruefe("Erste Familie ohne Legacy-Personen oder Geräte", legacyJson!["personen"]!.AsArray().Count == 0);
                    // The revision comes from the preceding GET, and the CSRF token comes from the
                    // login response, sent as X-Cockpit-Token.
                    using var cookieSession = await Post("/api/familie",
                        new { aktion = "hinzufuegen", id = (string?)null, name = "Privates Testprofil", rolle = "Kind", revision = (long)legacyJson["revision"]!, bestaetigung = true },
                        cookie, (string?)loginJson["csrfToken"]);
                    var cookieJson = JsonNode.Parse(await cookieSession.Content.ReadAsStringAsync());
                    Pruefe("Authentisiertes Profil bleibt in eigener Familie", cookieSession.StatusCode == HttpStatusCode.OK && cookieJson!["personen"]!.AsArray().Count == 1);
                    // The new profile's id is kept to check after the restart that it is
                    // unchanged.
                    profileId = Guid.Parse((string?)cookieJson!["personen"]![0]!["id"]!);
                    // Each of these paths must answer 404. They are requested without a cookie.
                    foreach (var blockedPath in new[] { "/api/status", "/api/agent", "/api/dienste", "/api/auth/bootstrap", "/cockpit.json", "/cockpit.js" })
                    {
                        var blocked = await client.GetAsync(blockedPath);
                        Pruefe("Produkt schließt Legacy/Bootstrap aus: " + blockedPath, blocked.StatusCode == HttpStatusCode.NotFound);
                    }
                    await application.StopAsync();
                }
            }

            // The second host reuses the same data directory to check what persists across a
            // restart.
            await using (var application = KontenProduct.Build(data))
            {
                await application.StartAsync();
                using var client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new(KontenProduct.PreferredOrigin(application)) };
                // The cookie from the first host must now get 401.
                var revoked = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/familie") { Headers = { { "Cookie", cookie! } } });
                Pruefe("Neustart widerruft alte Sitzung", revoked.StatusCode == HttpStatusCode.Unauthorized);
                // A fresh KontenStore reads the persisted accounts, so this check does not depend
                // on any in-memory state.
                Pruefe("Besitzeridentität über Neustart erhalten", new KontenStore(Path.Combine(data, "accounts")).Login("owner-test", shared)?.FamilyId == firstFamilyId);
                // The family file is read directly from data/families, in a folder named by the
                // Guid in "N" format.
                var firstFamily = new PersonenJsonStore(Path.Combine(data, "families", firstFamilyId.ToString("N")), new Konfig(), firstFamilyId, null, null).Lesen();
                Pruefe("Familie und Profil-ID über Neustart erhalten", firstFamily.Personen.Single().Id == profileId && firstFamily.Personen.Single().Name == "Privates Testprofil");
                Pruefe("Zweite Familie erbt keine Profile", new PersonenJsonStore(Path.Combine(data, "families", second.FamilyId.ToString("N")), new Konfig(), second.FamilyId, null, null).Lesen().Personen.Length == 0);
                await application.StopAsync();
            }

            // The second argument is a function returning false; the check expects only an IPv4
            // listener.
            await using (var application = KontenProduct.Build(data, () => false))
            {
                await application.StartAsync();
                var endpoint = KontenProduct.PreferredOrigin(application);
                using var client = new HttpClient(new HttpClientHandler { UseCookies = false, UseProxy = false }) { BaseAddress = new(endpoint) };
                Pruefe("Ohne IPv6-Loopback ausschließlich IPv4-Rückfall", application.Urls.Count == 1 && endpoint.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) && (await client.GetAsync("/")).StatusCode == HttpStatusCode.OK);
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login") { Content = JsonContent.Create(new { login = "owner-test", password = shared }) };
                request.Headers.Add("Origin", endpoint);
                Pruefe("IPv4-Rückfall erlaubt bewusste eigene Anmeldung", (await client.SendAsync(request)).StatusCode == HttpStatusCode.OK);
                await application.StopAsync();
            }

            // The original bytes are saved so the valid account file can be restored after the
            // corruption check.
            var protectedAccount = File.ReadAllBytes(Path.Combine(data, "accounts", "konten.json"));
            // "{" is truncated JSON, which makes the account file unreadable.
            File.WriteAllText(Path.Combine(data, "accounts", "konten.json"), "{");
            bool startupRefused = false;
            try
            {
                // Build must throw KontenFehler with status 503. If it returns normally,
                // startupRefused stays false, and other exception types reach the outer catch.
                await using (var defective = KontenProduct.Build(data))
                {
                }
            }
            catch (KontenFehler error) { startupRefused = error.StatusCode == 503; }
            // The file must still contain "{", showing that a failed start does not reset it.
            Pruefe("Defekter Kontenspeicher startet keinen Produktlistener und wird nicht zurückgesetzt", startupRefused && File.ReadAllText(Path.Combine(data, "accounts", "konten.json")) == "{");
            File.WriteAllBytes(Path.Combine(data, "accounts", "konten.json"), protectedAccount);

            // With no arguments, Item1 is the default data path.
            var defaultTry = KontenProduct.Parse([]);
            Pruefe("Standardpfad ist separater privater Produktbereich", defaultTry.Item1 == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERIO-Family", "local"));
        }
        catch (Exception caught) { errors++; Console.Error.WriteLine("PRODUCT_TEST_ERROR " + caught); }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        Console.WriteLine($"\nKonten-Produkt: {n - errors}/{n} bestanden");
        // The n > 0 condition makes a run with no completed checks fail as well.
        return errors == 0 && n > 0 ? 0 : 1;
    }
}
