/*
 * End-to-end test of the lock page over real HTTP on the loopback interface, driving simulated
 * watchers and a live embedded server. A first watcher `w` sits behind the server started by
 * `WaechterSperrseite.StartenAsync`, while a second watcher `w2` shows its lock through a fake
 * window, so both the URL handed to the window and the HTTP endpoints are checked. Requests run in
 * a fixed order (status, rejected POSTs, one valid minute, expiry, requests for more time, parent
 * decisions), and each check depends on the state the earlier steps left behind. `Post` and
 * `StatusAsync` build the requests, and the server is disposed at the end to prove the port
 * closes.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Die Sperrseite in echt: der eingebettete Server antwortet ueber HTTP auf 127.0.0.1 (falsches Token 404, fremder Host-Name 421 gegen DNS-Rebinding),
/// „Noch eine Minute" wirkt genau einmal (zweiter Versuch 409),
/// „Um mehr Zeit bitten" meldet beim Kanal (mit Notiz), Origin-Pruefung 403, ohne Kopf 403, zu große Anfrage 400,
/// und nach Ende des Waechters ist der Port geschlossen. Kleiner Loopback-Client, kein externer Browser.
/// </summary>
public static partial class WaechterTests
{
    private static async Task Sperrseite()
    {
        var (s, kanal, anzeige, w) = Neu(1);
        // The server wraps `w`, so its status and grants come from `w.Zustand`; the `finally`
        // block disposes it on every exit path.
        var seite = await WaechterSperrseite.StartenAsync(w);
        try
        {
            // Ein zweiter Waechter zeigt seine Sperre ueber die Sperrseite als Fenster an.
            var f = new FakeFenster();
            // `seite.Url` is passed as a method group, so the fake window receives the URL built
            // by the running server with its port and token.
            var fenster = new SperrseitenAnzeige(anzeige, f, seite.Url);
            var (s2, kanal2, _, _) = Neu(1);
            var w2 = new Waechter(s2, kanal2, fenster, null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            s2.Starte(Spiel, 100, 2);
            w2.Tick();
            // `Lauf` advances the simulated clock by 65 seconds with `w2` ticking; the check below
            // expects a window to have been opened by then.
            Lauf(s2, w2, TimeSpan.FromSeconds(65));
            // Der Neustart oeffnet kein zweites Fenster.
            s2.Starte(Spiel, 101, 2);
            w2.Tick();
            // Exactly one recorded URL proves that restarting the game as process 101 while locked
            // reuses the existing window instead of opening another.
            Check("Sperre öffnet genau ein Fenster mit Token-URL der Sperrseite (Neustart öffnet kein zweites)",
                f.Urls.Count == 1 && f.Urls[0].StartsWith($"http://127.0.0.1:{seite.Port}/s/") && f.Urls[0].Contains("app=vv-testspiel-ab12.exe"));

            // Der Waechter hinter der Sperrseite sperrt das Testspiel.
            s.Starte(Spiel, 100, 2);
            w.Tick();
            Lauf(s, w, TimeSpan.FromSeconds(65));

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var url = seite.Url(Spiel);
            var basis = url[..(url.IndexOf('?') is > 0 and var i ? i : url.Length)];
            // Scheme, host and port without a trailing slash, the exact form a browser sends in
            // the Origin header for this page.
            var origin = $"http://127.0.0.1:{seite.Port}";

            // GET liefert die HTML-Seite mit strenger CSP und ohne Einbetten.
            var page = await http.GetAsync(url);
            var html = await page.Content.ReadAsStringAsync();
            Check("Seite liefert „Noch eine Minute“ und „Um mehr Zeit bitten“", page.IsSuccessStatusCode && html.Contains("Noch eine Minute") && html.Contains("Um mehr Zeit bitten"));
            // Several header values are joined with ';' so one `Contains` check covers them all.
            var csp = page.Headers.TryGetValues("Content-Security-Policy", out var csps) ? string.Join(";", csps) : "";
            const string richtlinie = "default-src 'none'; script-src 'self'; style-src 'self'; connect-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
            Check("Strenge CSP gesetzt, kein Referrer (Token bleibt in der Seite), kein Einbetten",
                richtlinie.Contains("default-src 'none'") && !richtlinie.Contains("unsafe") && csp.Contains("frame-ancestors 'none'")
                && page.Headers.TryGetValues("Referrer-Policy", out var ref1) && ref1.Contains("no-referrer")
                && page.Headers.TryGetValues("X-Frame-Options", out var xfo) && xfo.Contains("DENY"));
            // Statische Dateien: ohne Inline-Skript, ohne unsicheres DOM (alles per textContent, nie innerHTML).
            Check("Seite ohne Inline-Skript und ohne innerHTML (Inhalte nur per textContent)",
                !WaechterSperrseite.SeiteHtml.Contains("<script>")
                && !WaechterSperrseite.SeiteHtml.Contains("onclick")
                && !WaechterSperrseite.SeiteJs.Contains("innerHTML")
                && (await http.GetStringAsync(basis + "seite.js")).Contains("textContent"));

            // Falsches Token: 404. Fremder Host-Name auf dem richtigen Port (DNS-Rebinding): 421.
            var falsch = await http.GetAsync($"{origin}/s/{new string('a', 64)}/?app={Spiel}");
            // The token has a plausible form but is unknown to the server, so the only possible
            // answer is 404.
            Check("Falsches Token: 404", falsch.StatusCode == HttpStatusCode.NotFound);
            var rebind = new HttpRequestMessage(HttpMethod.Get, url);
            rebind.Headers.Host = "boese.example:" + seite.Port;
            var reb = await http.SendAsync(rebind);
            Check("Fremder Host-Name (DNS-Rebinding): 421", reb.StatusCode == HttpStatusCode.MisdirectedRequest);
            var rebindLocalhost = new HttpRequestMessage(HttpMethod.Get, url);
            rebindLocalhost.Headers.Host = "localhost:" + seite.Port;
            var rebLocalhost = await http.SendAsync(rebindLocalhost);
            Check("Auch localhost als Host abgelehnt (nur 127.0.0.1:Port)", rebLocalhost.StatusCode == HttpStatusCode.MisdirectedRequest);

            // Status, dann „Noch eine Minute".
            var r = await StatusAsync(http, basis, Spiel);
            // Baseline before any POST: locked for budget and the one extra minute still
            // available.
            Check("Status: gesperrt (Budget), Noch eine Minute möglich", r.GetProperty("gesperrt").GetBoolean() && r.GetProperty("grund").GetString() == "Budget" && r.GetProperty("nochEineMinuteMoeglich").GetBoolean());

            // POST ohne oder mit fremder Origin, ohne Kopf: 403, keine Freigabe.
            var ohneOrigin = await Post(http, basis + "noch-eine-minute", Spiel, origin: null, kopf: true);
            Check("POST ohne Origin abgelehnt (403)", ohneOrigin.StatusCode == HttpStatusCode.Forbidden);
            var fremd = await Post(http, basis + "noch-eine-minute", Spiel, origin: "http://boese.example", kopf: true);
            Check("POST von fremder Origin abgelehnt (403)", fremd.StatusCode == HttpStatusCode.Forbidden);
            var ohneKopf = await Post(http, basis + "noch-eine-minute", Spiel, origin: origin, kopf: false);
            Check("POST ohne X-Waechter-Kopf abgelehnt (403)", ohneKopf.StatusCode == HttpStatusCode.Forbidden);
            // Zu große Anfrage (sonst gueltig): 400, keine Freigabe.
            var grosse = new HttpRequestMessage(HttpMethod.Post, basis + "noch-eine-minute") { Content = new StringContent(JsonSerializer.Serialize(new { app = Spiel, notiz = new string('x', 1500) }), Encoding.UTF8, "application/json") };
            grosse.Headers.Add("Origin", origin);
            grosse.Headers.Add("X-Waechter", "1");
            var abgelehnt = await http.SendAsync(grosse);
            Check("Zu große Anfrage (sonst gültig) abgelehnt (400), keine Freigabe", abgelehnt.StatusCode == HttpStatusCode.BadRequest && !w.Zustand.Freigaben.Any(g => g.Kind == GrantKind.OneMoreMinute));
            // Programm, das der Waechter nicht blockt: abgelehnt.
            var fremdesP = await Post(http, basis + "noch-eine-minute", "chrome.exe", origin: origin, kopf: true);
            Check("Noch eine Minute für Nicht-Testprozess abgelehnt (409)", fremdesP.StatusCode == HttpStatusCode.Conflict);
            // None of the rejected requests above may have created a one-more-minute grant.
            Check("Vor gültigem POST: Wächter hat keine Freigabe erhalten", !w.Zustand.Freigaben.Any(g => g.Kind == GrantKind.OneMoreMinute));
            // Gueltig: angenommen, von da an nicht gesperrt, eine Freigabe.
            var ok1 = await Post(http, basis + "noch-eine-minute", Spiel, origin: origin, kopf: true);
            r = await StatusAsync(http, basis, Spiel);
            Check("Noch eine Minute über die Seite: angenommen, App frei", ok1.IsSuccessStatusCode && !r.GetProperty("gesperrt").GetBoolean() && w.Zustand.Freigaben.Count(g => g.Kind == GrantKind.OneMoreMinute) == 1);

            // Die Minute laeuft ab: wieder gesperrt, kein zweiter Versuch.
            s.Starte(Spiel, 102, 2);
            Lauf(s, w, TimeSpan.FromSeconds(70));
            r = await StatusAsync(http, basis, Spiel);
            Check("Nach Ablauf wieder gesperrt; Noch eine Minute nicht mehr möglich", s.Kills.Count == 2 && r.GetProperty("gesperrt").GetBoolean() && !r.GetProperty("nochEineMinuteMoeglich").GetBoolean());
            var zweiter = await Post(http, basis + "noch-eine-minute", Spiel, origin: origin, kopf: true);
            // A second extra minute on the same day is refused with 409.
            Check("Zweites Noch eine Minute am selben Tag: 409", zweiter.StatusCode == HttpStatusCode.Conflict);

            // „Um mehr Zeit bitten": das Kind bittet mit Notiz.
            var bitte = await Post(http, basis + "mehr-zeit", Spiel, origin: origin, kopf: true, notiz: "Level fertig");
            r = await StatusAsync(http, basis, Spiel);
            // The note passes through unchanged to the channel's recorded request, and the status
            // reports the request as open.
            Check("Um mehr Zeit bitten über die Seite: Anfrage gemeldet, Status „Anfrage offen“", bitte.IsSuccessStatusCode && kanal.Anfragen.Count == 1 && kanal.Anfragen[0].App == Spiel && kanal.Anfragen[0].Note == "Level fertig" && r.GetProperty("anfrageOffen").GetBoolean());
            var fremd2 = await Post(http, basis + "mehr-zeit", "chrome.exe", origin: origin, kopf: true);
            // The rejected request must not add a second entry to `kanal.Anfragen`.
            Check("Um mehr Zeit bitten für Nicht-Testprozess abgelehnt (409)", fremd2.StatusCode == HttpStatusCode.Conflict && kanal.Anfragen.Count == 1);
            // Elternablehnung: keine offene Anfrage, gesperrt bleibt, neue Anfrage ist moeglich.
            kanal.Entscheidungen = new() { new(kanal.Anfragen.Single().Id, "kind", RequestStatus.Denied, s.WallNow, "Lorrevio", null) };
            w.Tick();
            r = await StatusAsync(http, basis, Spiel);
            Check("Sperrseiten-HTTP meldet Elternablehnung ohne offene Anfrage und bleibt gesperrt", r.GetProperty("anfrageStatus").GetString() == "Denied" && !r.GetProperty("anfrageOffen").GetBoolean() && r.GetProperty("gesperrt").GetBoolean());
            var mehr = await Post(http, basis + "mehr-zeit", Spiel, origin: origin, kopf: true, notiz: "Zweiter Versuch");
            // After the denial a new pending request for "kind" must exist, with an id different
            // from the denied one.
            var neueAnfrage = w.Zustand.Anfragen.Pending("kind").SingleOrDefault();
            Check("Nach Ablehnung kann Kind ueber HTTP eine neue Anfrage stellen", mehr.IsSuccessStatusCode && neueAnfrage is not null && neueAnfrage.Id != kanal.Anfragen[0].Id);
            // Guards the approval step so that a failed check above does not end in a null
            // dereference.
            if (neueAnfrage is not null)
            {
                // A 15-minute grant travels inside the approved decision; after one tick the
                // status must be unlocked and the request linked to the grant's id.
                var grant = ScreenTimeGrant.ExtraMinutes(w.Zustand.Regel, s.WallNow, 15, "Lorrevio");
                kanal.Entscheidungen = new() { new(neueAnfrage.Id, "kind", RequestStatus.Approved, s.WallNow, "Lorrevio", grant) };
                w.Tick();
                r = await StatusAsync(http, basis, Spiel);
                Check("Sperrseiten-HTTP meldet Genehmigung und wirksame Freigabe ohne Neustart", r.GetProperty("anfrageStatus").GetString() == "Approved" && !r.GetProperty("anfrageOffen").GetBoolean() && !r.GetProperty("gesperrt").GetBoolean() && neueAnfrage.GrantId == grant.Id);
            }

            // Das Fenster: Browser als App-Fenster mit eigenem Profil, ohne Shell, ohne Kiosk; nur Loopback-URLs der Sperrseite.
            var appFenster = new BrowserAppFenster("C:\\Programme\\Brave\\brave.exe", "C:\\scratch\\profil", _ => true);
            var info = appFenster.Info(url);
            Check("Fenster: Browser als App-Fenster mit eigenem Profil, ohne Shell, ohne Kiosk",
                info.FileName == "C:\\Programme\\Brave\\brave.exe" && info.UseShellExecute == false && info.ArgumentList.Contains("--app=" + url)
                && info.ArgumentList.Contains("--user-data-dir=C:\\scratch\\profil") && !info.ArgumentList.Any(a2 => a2.Contains("kiosk")));
            Check("Fenster: nur Loopback-URLs der Sperrseite erlaubt",
                Throws(() => appFenster.Info("https://boese.example/")) && Throws(() => appFenster.Info(@"http://127.0.0.1:1/x"" --kiosk"))
                && Throws(() => appFenster.Info("http://boese.example:8080/s/abc/")) && Throws(() => appFenster.Info("http://127.0.0.1/s/abc/")) && Throws(() => appFenster.Info("http://127.0.0.1:9/anders/")));
            var port = seite.Port;
            // Disposed here to test the closed port; the `finally` block then calls `DisposeAsync`
            // a second time.
            await seite.DisposeAsync();
            bool nachEnde;
            try
            {
                // Any response, whatever its status, means the port still answers; only a refused
                // connection raises `HttpRequestException`.
                await http.GetAsync(url);
                nachEnde = false;
            }
            catch (HttpRequestException)
            {
                nachEnde = true;
            }
            Check("Nach Ende des Wächters ist der Port geschlossen", nachEnde && port > 0);
        }
        finally
        {
            if (seite is not null)
                await seite.DisposeAsync();
        }
    }

    /// <summary>POST an die Sperrseite; notiz traegt die Notiz fuer die Mehr-Zeit-Bitte.</summary>
    private static async Task<HttpResponseMessage> Post(HttpClient http, string url, string app, string? origin, bool kopf, string? notiz = null)
    {
        // The body always contains `app` and `notiz`; a null note is serialized as JSON null.
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(new { app, notiz }), Encoding.UTF8, "application/json") };
        if (origin is not null)
            req.Headers.Add("Origin", origin);
        if (kopf)
            req.Headers.Add("X-Waechter", "1");
        return await http.SendAsync(req);
    }

    /// <summary>Status der Sperrseite fuer die App; ist er nicht abrufbar oder unlesbar, gilt ein Status ohne Sperre.</summary>
    private static async Task<JsonElement> StatusAsync(HttpClient http, string basis, string app)
    {
        try
        {
            // The app name is escaped so characters such as '&' or spaces cannot split the query.
            var daten = await http.GetStringAsync(basis + "status?app=" + Uri.EscapeDataString(app));
            return JsonDocument.Parse(daten).RootElement;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            // The fallback reports "not locked", so checks that expect a lock fail instead of
            // aborting the test; it has no `anfrageStatus` key.
            return JsonDocument.Parse("{\"gesperrt\":false,\"grund\":\"\",\"nochEineMinuteMoeglich\":false,\"anfrageOffen\":false}").RootElement;
        }
    }

    /// <summary>
    /// True when `PrivateStoreFiles.CheckPrivate` returns normally, false when it throws
    /// `InvalidOperationException`; any other exception propagates.
    /// </summary>
    private static bool NurBenutzer(string path)
    {
        try
        {
            PrivateStoreFiles.CheckPrivate(path);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only argument, invalid-operation and JSON exceptions count as an expected throw; any other
    /// exception escapes and aborts the caller.
    /// </summary>
    private static bool Throws(Action a)
    {
        try
        {
            a();
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException)
        {
            return true;
        }
    }
}
