/*
 * Runs an offline self-test of the status evaluation and returns an exit code. Fake DNS answers
 * and fake AdGuard readers, or a real AdGuardApi talking to an in-memory HttpMessageHandler, are
 * fed into StatusDienst, and the result of each scenario is compared with a fixed expectation.
 * LogSeite builds query-log pages with timestamps derived from LogBasis, and JsonAntwort wraps
 * them in 200 responses. SpeicherHandler records every request, so checks can count fetched pages
 * and inspect their URLs. Ausfuehren prints one line per check and returns 0 only when no check
 * failed.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Eingebauter Selbsttest ohne Internet: DNS-Antworten und AdGuard werden durch
/// Attrappen ersetzt, so wird die Auswertung gegen feste Erwartungen geprüft.
/// </summary>
public static class Selbsttest
{
    /// <summary>
    /// Computed once when the class is initialised, two minutes before that moment. LogSeite
    /// subtracts page and entry offsets from it, so every fake log entry lies in the past.
    /// </summary>
    private static readonly long LogBasis = DateTimeOffset.Now.AddMinutes(-2).ToUnixTimeMilliseconds();

    public static Doh.Antwort MockDoh(Konfig k, string name)
    {
        // Matching is exact string equality on the configured domain, so a name that differs in
        // case or has a trailing dot falls through to the normal answer.
        var geblockt = k.Filtertest.Gesperrt.FirstOrDefault(t => t.Domain == name);
        if (geblockt is not null)
            return new Doh.Antwort(0, [geblockt.ErwarteteIp ?? "0.0.0.0"], []);
        // Only reached when the name is not in the blocked list, so a domain listed in both lists
        // is answered as blocked.
        var safe = k.Filtertest.SafeSearch.FirstOrDefault(t => t.Domain == name);
        if (safe is not null)
            return new Doh.Antwort(0, [safe.ErwarteteIp], ["forcesafesearch.google.com"]);
        return new Doh.Antwort(0, ["185.15.59.224"], []);   // Normalzustand
    }

    /// <summary>
    /// Runs every scenario in order against a self-built config with two children, one of which has
    /// no device set up. Nothing in the config depends on files or the network.
    /// </summary>
    public static async Task<int> Ausfuehren()
    {
        int n = 0, fehler = 0;
        // Counts every check in n and every failure in fehler. The final summary and the exit code
        // are taken from these two counters.
        void Check(string name, bool ok) { n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name); }

        var k = new Konfig
        {
            AdGuard = new AdGuardKonfig { KinderServerId = "selftest-server", ApiBase = "https://example.invalid" },
            Kinder =
            [
                new KindKonfig { Name = "Jonas", AdGuardGeraet = "Jonas" },
                new KindKonfig { Name = "Mila", AdGuardGeraet = "Mila" },
            ],
            Filtertest = new FiltertestKonfig
            {
                Gesperrt = [new TestDomain { Domain = "blocked.invalid" }],
                SafeSearch = [new TestDomain { Domain = "search.invalid", ErwarteteIp = "192.0.2.10" }],
                Erlaubt = [new TestDomain { Domain = "allowed.invalid" }],
            },
        };

        // 1) DNS-Paket-Parser
        var anfrage = Doh.BuildQuery("www.google.de");
        // The expected length is 12 header bytes, plus 15 bytes for the encoded name (3 www, 6
        // google, 2 de, each with a length byte, and a terminating 0), plus 4 bytes for type and
        // class, giving 31. Byte 5 is the low byte of the question count, which must be 1.
        Check("DNS-Anfrage korrekt aufgebaut", anfrage.Length == 31 && anfrage[5] == 1);

        // Antwort mit CNAME-Kompression
        byte[] antwort = [0, 0, 0x81, 0x80, 0, 1, 0, 2, 0, 0, 0, 0,
            3, (byte)'w', (byte)'w', (byte)'w', 6, (byte)'g', (byte)'o', (byte)'o', (byte)'g', (byte)'l', (byte)'e', 2, (byte)'d', (byte)'e', 0,
            0, 1, 0, 1,
            0xC0, 0x0C, 0, 5, 0, 1, 0, 0, 0, 0x3C, 0, 0x12,
            15, (byte)'f', (byte)'o', (byte)'r', (byte)'c', (byte)'e', (byte)'s', (byte)'a', (byte)'f', (byte)'e', (byte)'s', (byte)'e', (byte)'a', (byte)'r', (byte)'c', (byte)'h', 0xC0, 0x10,
            0xC0, 0x2B, 0, 1, 0, 1, 0, 0, 0, 0x3C, 0, 4, 216, 239, 38, 120];
        // The packet holds a CNAME answer whose target ends in a compression pointer into the
        // question name. It is followed by an A record whose owner name is a pointer to that CNAME
        // target, so the parser must follow nested pointers to produce both expected values.
        var a = Doh.Parse(antwort);
        Check("DNS-Antwort: IP gelesen", a.Ips.SequenceEqual(["216.239.38.120"]));
        Check("DNS-Antwort: CNAME gelesen", a.Cnames.Count == 1 && a.Cnames[0] == "forcesafesearch.google.de");

        // 2) Sicherheitsgrenze: nur die vier AdGuard-Aufgaben sind erlaubt
        Check("Erlaubt: Serverliste v2", AdGuardApi.IstErlaubterPfad("/oapi/v2/dns_servers?dns_servers=x"));
        // The allowlist is expected to look at the query as well: the same query_log path is
        // accepted with parameters but rejected bare, as the check two lines below shows.
        Check("Erlaubt: Protokoll v1", AdGuardApi.IstErlaubterPfad("/oapi/v1/query_log?x=1"));
        Check("Gesperrt: Servereinstellungen", !AdGuardApi.IstErlaubterPfad("/oapi/v1/dns_servers/abc/settings"));
        Check("Gesperrt: Protokoll löschen", !AdGuardApi.IstErlaubterPfad("/oapi/v1/query_log"));
        Check("Gesperrt: veraltete v1-Geräteliste", !AdGuardApi.IstErlaubterPfad("/oapi/v1/devices"));
        // Only public method names are inspected by reflection. The check therefore proves only
        // that no method uses one of these name prefixes.
        var methoden = typeof(AdGuardApi).GetMethods().Select(m => m.Name).ToList();
        Check("Keine schreibenden Methoden in AdGuardApi",
            !methoden.Any(m => m.StartsWith("Set") || m.StartsWith("Put") || m.StartsWith("Post") || m.StartsWith("Delete") || m.StartsWith("Update")));

        // 3) Server-Antwort (v2) auswerten
        var kinderServer = AdGuardApi.MapServer(JsonNode.Parse("""
            {"id":"x","name":"Spanien","devices_count":1,"settings":{"protection_enabled":true,
              "parental_control_settings":{"enabled":false,"block_adult_websites_enabled":true,
              "engines_safe_search_enabled":true,"youtube_safe_search_enabled":true,
              "blocked_services":[{"id":"tiktok","enabled":true},{"id":"x","enabled":false}]}}}
            """)!)!;
        // Parental control counts as off because its own enabled flag is false, even though the
        // adult-site and SafeSearch sub-flags are true.
        Check("Server: Kindersicherung aus erkannt", kinderServer.Kindersicherung == false);
        // Two services are listed but only one has enabled true, so the expected count is 1.
        Check("Server: nur aktive Dienstsperren gezählt", kinderServer.GesperrteDienste == 1);

        // 4) Mini-Lesepfad: DoH-Mock + AdGuard-Mock
        var dienst = new StatusDienst(k, new AdGuardMock(k.AdGuard.KinderServerId), (_, name, _) => Task.FromResult(MockDoh(k, name)), true);
        var status = await dienst.Ermitteln();
        var jonas = status.Kinder.FirstOrDefault(x => x.Name == "Jonas");
        var mila = status.Kinder.FirstOrDefault(x => x.Name == "Mila");
        // A green cloud DNS check alone must not make the first child green. The mandatory
        // heartbeat check stays grey, so the overall result is grey and the summary says
        // protection is not proven.
        Check("Frische Cloud-DNS-Daten beweisen keinen vollständigen Geräteschutz",
            jonas?.Gesamt == Ampel.Grau
            && jonas.Zusammenfassung.Contains("nicht nachgewiesen")
            && jonas.Pruefungen.Any(p => p.Titel == "Wächter-Lebenszeichen (Gerät online)" && p.Ampel == Ampel.Grau && p.Pflicht)
            && jonas.Pruefungen.Any(p => p.Titel.Contains("Cloud") && p.Text.Contains("DNS-Route") && p.Ampel == Ampel.Gruen));
        // The second child gets no device from the mock setup and must therefore stay grey.
        Check("Testmodus: Mila grau (nicht eingerichtet)", mila?.Gesamt == Ampel.Grau);
        Check("Testmodus: Sperren heute ohne Testdomains gezählt",
            jonas?.SperrenHeute is >= 1);

        // 4b) Leere/nicht ladbare Testdomain-Listen führen nicht zu 0/0 (grün)
        var leer = await new StatusDienst(
            new Konfig { AdGuard = k.AdGuard, Kinder = k.Kinder },
            new AdGuardMock(k.AdGuard.KinderServerId), (_, _, _) => throw new InvalidOperationException("Keine DNS-Abfrage erwartet")).Ermitteln();
        // This config has no Filtertest, and the DNS delegate throws on any call. The cloud check
        // must come out grey without a 0/0 text, instead of counting zero passed out of zero tests
        // as success.
        Check("Keine konfigurierten Cloud-Tests -> unbekannt, nie 0/0 grün",
            leer.Kinder.First(x => x.Name == "Jonas").Pruefungen.Any(p =>
                p.Titel.Contains("Cloud") && p.Ampel == Ampel.Grau && !p.Text.Contains("0/0")));

        // 4c) Protokollalter ist Zustandsdaten, keine Aussage über Geräteschutz:
        //     0 Minuten, unter 120 Minuten, über 120 Minuten bleiben identisch.
        foreach (var alter in new int[] { 0, 120, -1 })
        {
            // Ages 0 and 120 give one log entry that many minutes before the window end, and -1
            // gives an empty log. All three cases must produce the same grey result with no claims
            // about the notebook's state or route.
            var logAdGuard = new LogAdGuard(k.AdGuard.KinderServerId, alter);
            var statusAlter = await new StatusDienst(
                k,
                logAdGuard,
                (_, name, _) => Task.FromResult(MockDoh(k, name)),
                true).Ermitteln();
            var jonasAlter = statusAlter.Kinder.First(x => x.Name == "Jonas");
            // Titles and texts are joined into one string so that the forbidden phrases can be
            // searched in all checks at once.
            var text = string.Join(" ", jonasAlter.Pruefungen.Select(p => p.Titel + " " + p.Text));
            Check(
                $"DNS-Alter {alter}: keine Behauptung über Notebook-Zustand oder DNS-Route",
                jonasAlter.Gesamt == Ampel.Grau
                && !text.Contains("Notebook aus")
                && !text.Contains("im Ruhezustand")
                && !text.Contains("Notebook nutzt den Filter")
                && jonasAlter.Pruefungen.Any(p => p.Titel == "DNS-Protokoll (Cloud)" && p.Text.Contains("Erreichbarkeit")));
        }

        // 5) Filter wirkungslos: Mock liefert weder 0.0.0.0 noch safesearch -> Rot
        var dienst2 = new StatusDienst(k, new AdGuardMock(k.AdGuard.KinderServerId),
            (_, _, _) => Task.FromResult(new Doh.Antwort(0, ["66.254.114.41"], [])), true);
        // Every name resolves to the same ordinary address, so neither the block nor SafeSearch
        // takes effect, and the first child must turn red.
        var status2 = await dienst2.Ermitteln();
        Check("Wirkungsloser Filter -> Jonas ROT", status2.Kinder.First(x => x.Name == "Jonas").Gesamt == Ampel.Rot);

        // 6) AdGuard unerreichbar -> kein Grün, Fehler bleiben sichtbar
        var dienst3 = new StatusDienst(k, new KaputtesAdGuard(),
            (_, name, _) => Task.FromResult(MockDoh(k, name)), true);
        // Every AdGuard call throws. The server check must be grey, and no child may show green.
        var status3 = await dienst3.Ermitteln();
        Check("AdGuard nicht erreichbar -> kein Grün",
            status3.Server.Ampel == Ampel.Grau && status3.Kinder.All(x => x.Gesamt != Ampel.Gruen));

        // 7) Alle Seiten, Filterbindung und Cursor bleiben nachweisbar lückenlos
        using var seitenHandler = new SpeicherHandler((req, _) =>
        {
            // The first request, without a cursor, gets page 1 with 1000 entries and a cursor
            // containing URL-reserved characters. The follow-up request gets page 2 with 2
            // entries, the first of which is the configured blocked test domain.
            bool zweite = req.RequestUri!.Query.Contains("cursor=");
            return JsonAntwort(LogSeite(zweite ? 2 : 1000, zweite ? 2 : 1, zweite ? null : "next:+/=&",
                k.Filtertest.Gesperrt.First().Domain));
        });
        using var seitenHttp = new HttpClient(seitenHandler);
        // The arguments are the handler-backed client, a base URL under the reserved .invalid
        // domain, server id "spanien" and a dummy key.
        var seitenApi = new AdGuardApi(seitenHttp, "https://example.invalid", "spanien", "selftest-not-a-key");
        // With true, the call is expected to follow cursors across all pages. The raw result is
        // 1000 + 2 = 1002 entries, because test domains are not removed at this level.
        var gesperrt = await seitenApi.Protokoll("kind", DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now, true);
        Check("Gesperrtes Protokoll vollständig über offizielle Cursor-Seiten (>1000)",
            gesperrt.Count == 1002 && seitenHandler.Anfragen.Count == 2);
        // Built once and served as a deep clone. A JsonNode that already has a parent cannot be
        // inserted into a second array, and the original entries are needed again to build the
        // overlap.
        var ersteSeite = LogSeite(1000, 1, "weiter", k.Filtertest.Gesperrt.First().Domain);
        using var ueberlappHandler = new SpeicherHandler((req, _) =>
        {
            if (!req.RequestUri!.Query.Contains("cursor="))
                return JsonAntwort((JsonObject)ersteSeite.DeepClone());
            // Seite 2 überlappt mit dem letzten geholten Eintrag
            var zweiteSeite = LogSeite(2, 2, null, k.Filtertest.Gesperrt.First().Domain);
            var ersteEintraege = ersteSeite["items"]!.AsArray();
            // Inserting at index 0 for i = 3, 2, 1 leaves page 2 starting with page 1's last,
            // second-to-last and third-to-last entries, followed by its own 2 entries. The
            // expected total is 1000 + 5 - 3 = 1002.
            for (int i = 3; i >= 1; i--)
                zweiteSeite["items"]!.AsArray().Insert(0,
                    ersteEintraege[ersteEintraege.Count - i]!.DeepClone());
            return JsonAntwort(zweiteSeite);
        });
        using var ueberlappHttp = new HttpClient(ueberlappHandler);
        var ueberlappend = await new AdGuardApi(ueberlappHttp, "https://example.invalid", "spanien",
            "selftest-not-a-key").Protokoll("kind", DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now, true);
        Check($"Sperren heute: Seitenueberlappung (3 wiederholte Eintraege) nur einmal gezaehlt " +
              $"({ueberlappend.Count}, erwartet 1002)", ueberlappend.Count == 1002);
        // The check looks at the first handler's requests: both pages must be GET and carry the
        // server, device and both blocked-status filters. The cursor must appear percent-encoded,
        // with ':' '+' '/' '=' '&' encoded as %3A %2B %2F %3D %26.
        Check("Cursor URL-kodiert; alle Seiten nur GET und server-/gerätegebunden",
            seitenHandler.Anfragen.Count == 2
            && seitenHandler.Anfragen.All(r => r.Method == HttpMethod.Get.Method
                && r.Uri!.Query.Contains("dns_servers=spanien")
                && r.Uri.Query.Contains("devices=kind")
                && r.Uri.Query.Contains("statuses=REQUEST_BLOCKED")
                && r.Uri.Query.Contains("statuses=RESPONSE_BLOCKED"))
            && seitenHandler.Anfragen[1].Uri!.Query.Contains("cursor=next%3A%2B%2F%3D%26"));

        // 8) Zweite Seite fällt mitten im Fenster aus -> unbekannt statt
        //    stillschweigend erste Seite als vollständige Zahl
        using var ausfallHandler = new SpeicherHandler((req, _) =>
            !req.RequestUri!.Query.Contains("cursor=")
                ? JsonAntwort(LogSeite(1, 1, "zweite", testDomain: "test.example"))
                : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        // Page 1 offers a follow-up cursor, but every request that carries a cursor receives 503,
        // so the count breaks off partway through the window.
        using var ausfallHttp = new HttpClient(ausfallHandler);
        var ausfallApi = new AdGuardApi(ausfallHttp, "https://example.invalid",
            k.AdGuard.KinderServerId, "selftest-not-a-key");
        // ProtokollAdGuard takes server and devices from the mock but reads the log through the
        // failing API. Only the log path sees the outage.
        var ausfall = await new StatusDienst(k, new ProtokollAdGuard(ausfallApi, k.AdGuard.KinderServerId),
            (_, name, _) => Task.FromResult(MockDoh(k, name)), true).Ermitteln();
        var jonasAusfall = ausfall.Kinder.First(x => x.Name == "Jonas");
        Check("HTTP-Fehler nach erster Zählseite -> unbekannt statt null Sperren",
            jonasAusfall.SperrenHeute is null
            && jonasAusfall.Pruefungen.Any(p => p.Titel == "Sperren heute" && p.Ampel == Ampel.Grau));
        // The failed count must not erase the last sighting, and there must be exactly one DNS-log
        // check rather than an extra, contradictory error entry.
        Check("Zählfehler erhält letzte DNS-Sichtung ohne widersprüchlichen Protokollfehler",
            jonasAusfall.ZuletztAktiv is not null
            && jonasAusfall.Pruefungen.Count(p => p.Titel == "DNS-Protokoll (Cloud)") == 1);
        // Reuses the first run: a child without a device gets null blocks instead of 0.
        Check("Nicht eingerichtetes Gerät -> Sperren unbekannt statt 0",
            status.Kinder.First(x => x.Name == "Mila").SperrenHeute is null);

        // 9) Cursor-Kreis und endlos verschiedene Folgeseiten werden abgebrochen
        using var kreisHandler = new SpeicherHandler((req, index) =>
        {
            // index is the 1-based number of the request. Every page returns the same cursor, so
            // the second request already carries a cursor that will be returned again. Detection
            // must happen before a third fetch, and the IOException after request 5 only ends the
            // test if it does not.
            if (index <= 5)
                return JsonAntwort(LogSeite(1, index, "gleich", "test.example"));
            throw new IOException("Test-Sicherheitsabbruch: Cursor-Schleife");
        });
        using var kreisHttp = new HttpClient(kreisHandler);
        var kreisApi = new AdGuardApi(kreisHttp, "https://example.invalid", "spanien", "selftest-not-a-key");
        bool kreisErkannt = false;
        // The IOException backstop is swallowed, which leaves kreisErkannt false and makes the
        // check fail instead of the whole self-test crashing.
        try { await kreisApi.Protokoll("kind", DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now, true); }
        catch (InvalidOperationException e) { kreisErkannt = e.Message.Contains("Cursor"); }
        catch (IOException) { }
        Check("Wiederholter Cursor wird vor erneutem Abruf abgebrochen",
            kreisErkannt && kreisHandler.Anfragen.Count == 2);

        using var endlosHandler = new SpeicherHandler((req, index) =>
        {
            // Each page offers a new cursor, so only a page limit can stop the loop. Exactly 100
            // requests are expected before an exception mentioning the limit, and request 106 is a
            // backstop.
            if (index <= 105)
                return JsonAntwort(LogSeite(1, index, $"next{index}", "test.example"));
            throw new IOException("Test-Sicherheitsabbruch: endlose Seiten");
        });
        using var endlosHttp = new HttpClient(endlosHandler);
        var endlosApi = new AdGuardApi(endlosHttp, "https://example.invalid", "spanien", "selftest-not-a-key");
        bool begrenzt = false;
        try { await endlosApi.Protokoll("kind", DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now, true); }
        catch (InvalidOperationException e) { begrenzt = e.Message.Contains("Seitenlimit"); }
        catch (IOException) { }
        Check("Endlos verschiedene Cursor -> endliches 100-Seiten-Limit, keine Teilzahl",
            begrenzt && endlosHandler.Anfragen.Count == 100);

        // Each entry names one kind of broken count paging. Every kind must end with a null count
        // in the serialized status, never 0 and never a partial sum.
        string[] defekte = ["items fehlen", "Folgecursor fehlt", "pages fehlen", "current fehlt", "JSON defekt", "HTTP", "Cursor-Kreis", "Seitenlimit"];
        foreach (var defekt in defekte)
        {
            // A fresh counter for each defect, captured by the handler and used as the page number
            // of the pages it returns.
            int zaehlseiten = 0;
            using var handler = new SpeicherHandler((req, _) =>
            {
                // Requests without status filters get an empty, well-formed page, so only the
                // count requests, which carry statuses=, are broken.
                if (!req.RequestUri!.Query.Contains("statuses="))
                    return JsonAntwort(LogSeite(0, 1, null, "test.example"));
                zaehlseiten++;
                if (defekt == "JSON defekt") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{") };
                if (defekt == "HTTP") return new HttpResponseMessage(HttpStatusCode.Forbidden);
                var seite = LogSeite(1, zaehlseiten, null, "test.example");
                if (defekt == "items fehlen") seite.Remove("items");
                if (defekt == "pages fehlen") seite.Remove("pages");
                // Index 0 is the entry describing the current page, so setting it false leaves the
                // page without any current entry.
                if (defekt == "current fehlt") seite["pages"]![0]!["current"] = false;
                // Adds a page 2 entry without a page_cursor, so a following page is announced but
                // cannot be fetched.
                if (defekt == "Folgecursor fehlt") seite["pages"]!.AsArray().Add(new JsonObject
                { ["current"] = false, ["page_number"] = 2 });
                if (defekt is "Cursor-Kreis" or "Seitenlimit")
                    seite = LogSeite(1, zaehlseiten,
                        defekt == "Cursor-Kreis" ? "gleich" : $"next{zaehlseiten}", "test.example");
                return JsonAntwort(seite);
            });
            using var client = new HttpClient(handler);
            var api = new AdGuardApi(client, "https://example.invalid", k.AdGuard.KinderServerId, "selftest-not-a-key");
            var statusDefekt = await new StatusDienst(k, new ProtokollAdGuard(api, k.AdGuard.KinderServerId),
                (_, name, _) => Task.FromResult(MockDoh(k, name)), true).Ermitteln();
            var jonasDefekt = statusDefekt.Kinder.First(x => x.Name == "Jonas");
            // Also serializes through the source-generated CockpitJson context, so the check
            // proves the null is written as an explicit JSON null and not left out or replaced by
            // 0.
            Check(defekt + ": JSON-Zählwert null, niemals 0 oder Teilzahl",
                jonasDefekt.SperrenHeute is null
                && JsonSerializer.Serialize(statusDefekt, CockpitJson.Default.CockpitStatus).Contains("\"sperrenHeute\":null"));
        }

        // Letzte Sichtung liest nur die neueste Seite; der Status zählt alle Seiten.
        seitenHandler.Anfragen.Clear();
        // Reuses the two-page handler with false. Only the newest page may be read, giving 1000
        // entries in one request.
        var letzteSichtung = await seitenApi.Protokoll("kind", DateTimeOffset.Now.AddDays(-1),
            DateTimeOffset.Now, false, CancellationToken.None);
        Check("Letzte Sichtung liest nur neueste Seite trotz Folgecursor",
            letzteSichtung.Count == 1000 && seitenHandler.Anfragen.Count == 1);
        seitenHandler.Anfragen.Clear();
        var komplett = await new StatusDienst(k, new ProtokollAdGuard(seitenApi, k.AdGuard.KinderServerId),
            (_, name, _) => Task.FromResult(MockDoh(k, name)), true).Ermitteln();
        // The expected three requests are one sighting read plus two count pages. The count is
        // 1002 minus the one blocked test-domain entry on page 2, giving 1001.
        Check("Status zählt beide Sperrseiten, entfernt Testdomains auch auf Folgeseite",
            komplett.Kinder.First(x => x.Name == "Jonas").SperrenHeute == 1001
            && seitenHandler.Anfragen.Count == 3);
        // Drops everything from "&cursor=" onward in each filtered query, so one distinct
        // remainder means every count page used the same window and filters.
        int verschiedeneFilter = seitenHandler.Anfragen.Where(r => r.Uri!.Query.Contains("statuses="))
            .Select(r => r.Uri!.Query.Split("&cursor=")[0]).Distinct().Count();
        Check("Zeitfenster und alle Filter bleiben beim Blättern identisch", verschiedeneFilter == 1);

        // Das wirklich leere Protokoll bleibt 0, die Sichtung bleibt unbekannt.
        using var leerHandler = new SpeicherHandler((_, _) => JsonAntwort(new JsonObject
        {
            ["items"] = new JsonArray(),
            ["pages"] = new JsonArray()
        }));
        // Every request gets no items and no pages. Unlike the broken cases, this counts as a
        // complete, genuinely empty log.
        using var leerHttp = new HttpClient(leerHandler);
        var leerApi = new AdGuardApi(leerHttp, "https://example.invalid", k.AdGuard.KinderServerId, "selftest-not-a-key");
        var leerStatus = await new StatusDienst(k, new ProtokollAdGuard(leerApi, k.AdGuard.KinderServerId),
            (_, name, _) => Task.FromResult(MockDoh(k, name)), true).Ermitteln();
        var jonasLeer = leerStatus.Kinder.First(x => x.Name == "Jonas");
        // A complete empty log must give a real 0 blocks, while the last sighting stays null
        // because no entry exists.
        Check("Vollständig leeres Protokoll -> echte 0 Sperren, Sichtung unbekannt",
            jonasLeer is { SperrenHeute: 0, ZuletztAktiv: null });

        // 10) Fremdfamilie darf auch bei identischem Serverstandort und
        //     Gerätenamen niemals zugeordnet werden.
        using var fremdHandler = new SpeicherHandler((_, _) =>
            JsonAntwort(JsonNode.Parse("""
                {"navigation":{},"items":[
                 {"id":"fremd","name":"Jonas","dns_server_id":"anderer-server"},
                 {"id":"eigen","name":"Jonas","dns_server_id":"spanien"}
                ]}
                """)!));
        // Both devices share the child's name, but only one belongs to server "spanien". Device
        // matching must use the server binding, not the name.
        using var fremdHttp = new HttpClient(fremdHandler);
        var fremdApi = new AdGuardApi(fremdHttp, "https://example.invalid", "spanien", "selftest-not-a-key");
        var fremdGeraete = await fremdApi.Geraete();
        Check("Fremdserver-Geräte ausgeschlossen trotz gleichem Kindernamen",
            fremdGeraete.Count == 1 && fremdGeraete[0].Id == "eigen"
            && fremdHandler.Anfragen.All(r => r.Method == HttpMethod.Get.Method
               && r.Uri!.Query.Contains("dns_servers=spanien")));

        // 11) Optionale Familien-Elternlesezugriffe: nur GET, je eigener,
        //    bereits vorhandener Serverstandort und eigener Geräte-ID.
        var familienKonfig = JsonSerializer.Deserialize<Konfig>("""
            {"Eltern":[{"Name":"Lorrevio","AdGuardGeraet":"Lorrevio","ServerId":"eltern-server","ServerName":"Spanien"}]}
            """)!;
        // Copies the child setup into the config deserialized from JSON, so the only difference
        // from earlier runs is the parent entry with its own server id.
        familienKonfig.Filtertest = k.Filtertest;
        familienKonfig.Kinder = k.Kinder;
        familienKonfig.AdGuard = k.AdGuard;
        var nurKinder = await new StatusDienst(familienKonfig, new AdGuardMock(k.AdGuard.KinderServerId),
            (_, name, _) => Task.FromResult(MockDoh(k, name)), true).Ermitteln();
        // Reads the Eltern property by reflection. The result is null if the property is missing
        // or is not an IEnumerable<KindStatus>, which makes the check fail.
        var eltern = typeof(CockpitStatus).GetProperty("Eltern")?.GetValue(nurKinder) as IEnumerable<KindStatus>;
        Check("Lorrevio wird separat als Elternteil angezeigt, niemals zu Kinderkarten hinzugefügt",
            eltern is not null && eltern.Any(x => x.Name == "Lorrevio") &&
            nurKinder.Kinder.All(x => x.Name != "Lorrevio"));

        using var elternHandler = new SpeicherHandler((req, _) =>
        {
            // The server id in the query decides which family is answered. The parent server
            // reports parental control fully disabled, while the child server reports it enabled.
            bool zielfamilie = req.RequestUri!.Query.Contains("dns_servers=eltern-server");
            if (req.RequestUri.AbsolutePath.EndsWith("dns_servers"))
                return JsonAntwort(new JsonObject
                {
                    ["navigation"] = new JsonObject(),
                    ["items"] = new JsonArray(new JsonObject
                    {
                        ["id"] = zielfamilie ? "eltern-server" : k.AdGuard.KinderServerId,
                        ["name"] = zielfamilie ? "Spanien" : "Kinderserver",
                        ["devices_count"] = 1,
                        ["settings"] = new JsonObject
                        {
                            ["protection_enabled"] = true,
                            ["parental_control_settings"] = new JsonObject
                            {
                                ["enabled"] = !zielfamilie,
                                ["block_adult_websites_enabled"] = !zielfamilie,
                                ["engines_safe_search_enabled"] = !zielfamilie,
                                ["youtube_safe_search_enabled"] = !zielfamilie,
                            }
                        }
                    })
                });
            // For the parent server, two devices carry the parent's name but only one is bound to
            // that server. The child server returns its single child device.
            if (req.RequestUri.AbsolutePath.EndsWith("devices"))
                return JsonAntwort(JsonNode.Parse(zielfamilie
                    ? """{"navigation":{},"items":[{"id":"fremd","name":"Lorrevio","dns_server_id":"anderer-server"},{"id":"lorrevio-eigen","name":"Lorrevio","dns_server_id":"eltern-server"}]}"""
                    : $$"""{"navigation":{},"items":[{"id":"kind","name":"Jonas","dns_server_id":"{{k.AdGuard.KinderServerId}}"}]}""")!);
            // Every other request, that is the log reads, gets an empty page.
            return JsonAntwort(LogSeite(0, 1, null));
        });
        using var elternHttp = new HttpClient(elternHandler);
        // The API is bound to the child server. The parent's data can only be reached through the
        // ServerId in the parent entry.
        var elternApi = new AdGuardApi(elternHttp, "https://example.invalid", k.AdGuard.KinderServerId, "selftest-not-a-key");
        var mitFamilien = await new StatusDienst(familienKonfig, elternApi,
            (_, name, _) => Task.FromResult(MockDoh(k, name)), true).Ermitteln();
        // Single throws if the parent appears zero times or more than once, and a missing Eltern
        // list gives null, which fails the check.
        var lorrevio = mitFamilien.Eltern?.Single(x => x.Name == "Lorrevio");
        // Disabled parental control on the parent server must not turn the parent red, and the
        // server check must show the parent server's name.
        Check("Elternserver Spanien wird separat gelesen; fehlender Kinderschutz macht Lorrevio nicht rot",
            lorrevio is not null && lorrevio.Gesamt != Ampel.Rot
            && lorrevio.Pruefungen.Any(p => p.Titel == "AdGuard-Server" && p.Ampel == Ampel.Gruen && p.Text.Contains("Spanien")));
        // The log read for the parent must use the parent server and the device id bound to it,
        // not the same-named device from the other server.
        Check("Elternabfragen nur GET, richtige Server-/Gerätebindung trotz fremdem Lorrevio-Namen",
            elternHandler.Anfragen.All(a => a.Method == HttpMethod.Get.Method)
            && elternHandler.Anfragen.Any(a => a.Uri!.AbsolutePath.EndsWith("query_log")
               && a.Uri.Query.Contains("dns_servers=eltern-server")
               && a.Uri.Query.Contains("devices=lorrevio-eigen")));

        Console.WriteLine($"\nSelbsttest: {n - fehler}/{n} bestanden");
        // A nonzero result signals at least one failed check to the caller.
        return fehler == 0 ? 0 : 1;
    }

    /// <summary>
    /// Wraps a JSON node in a 200 response carrying its serialized text.
    /// </summary>
    private static HttpResponseMessage JsonAntwort(JsonNode j) => new(HttpStatusCode.OK)
    { Content = new StringContent(j.ToJsonString()) };

    /// <summary>
    /// Builds one log page of anzahl blocked entries. The time is LogBasis minus seite × 100000 ms
    /// minus the entry index, so times fall within a page and across pages. Only page 2's first
    /// entry uses testDomain; for example, LogSeite(2, 2, null, d) gives entries at LogBasis-200000
    /// (domain d) and LogBasis-200001.
    /// </summary>
    private static JsonObject LogSeite(int anzahl, int seite, string? weiter, string testDomain = "test.example")
    {
        var eintraege = new JsonArray();
        for (int i = 0; i < anzahl; i++)
            eintraege.Add(new JsonObject
            {
                ["time_millis"] = LogBasis - seite * 100000L - i,
                ["domain"] = i == 0 && seite == 2 ? testDomain : "blocked.example",
                ["filtering_info"] = new JsonObject { ["filtering_status"] = "REQUEST_BLOCKED" }
            });
        // The current page always comes first, which is why the current-fehlt defect edits index
        // 0.
        var seiten = new JsonArray(new JsonObject
        {
            ["current"] = true,
            ["page_number"] = seite,
            ["page_cursor"] = $"page{seite}"
        });
        // A previous-page entry is added only after page 1. Its fixed cursor never points forward.
        if (seite > 1) seiten.Add(new JsonObject
        {
            ["current"] = false,
            ["page_number"] = seite - 1,
            ["page_cursor"] = "previous"
        });
        // A null weiter means no following page is announced, which ends cursor paging.
        if (weiter is not null) seiten.Add(new JsonObject
        {
            ["current"] = false,
            ["page_number"] = seite + 1,
            ["page_cursor"] = weiter
        });
        return new JsonObject { ["items"] = eintraege, ["pages"] = seiten };
    }

    /// <summary>
    /// Records method and URI of every request and passes the 1-based request number to the
    /// response function. Scenarios use this number to change the response per page.
    /// </summary>
    private sealed class SpeicherHandler(Func<HttpRequestMessage, int, HttpResponseMessage> antwort) : HttpMessageHandler
    {
        public List<(string Method, Uri? Uri)> Anfragen { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Runs before recording, so a cancelled request is never counted in Anfragen.
            ct.ThrowIfCancellationRequested();
            Anfragen.Add((request.Method.Method, request.RequestUri));
            return Task.FromResult(antwort(request, Anfragen.Count));
        }
    }

    /// <summary>
    /// Combines mock server and device data with a real log reader. This lets log paging be tested
    /// through the full status evaluation.
    /// </summary>
    private sealed class ProtokollAdGuard(IAdGuardLesen api, string serverId) : IAdGuardLesen
    {
        private readonly AdGuardMock basis = new(serverId);
        public Task<Server> KinderServer(CancellationToken ct = default) => basis.KinderServer(ct);
        public Task<List<Geraet>> Geraete(CancellationToken ct = default) => basis.Geraete(ct);
        public Task<List<LogEintrag>> Protokoll(string g, DateTimeOffset v, DateTimeOffset b, bool n, CancellationToken ct = default) =>
            api.Protokoll(g, v, b, n, ct);
    }

    // Liefert höchstens einen Protokolleintrag mit festem Alter in Minuten.
    private sealed class LogAdGuard(string serverId, int alter) : IAdGuardLesen
    {
        private readonly AdGuardMock basis = new(serverId);
        public Task<Server> KinderServer(CancellationToken ct = default) => basis.KinderServer(ct);
        public Task<List<Geraet>> Geraete(CancellationToken ct = default) => basis.Geraete(ct);
        /// <summary>
        /// The only entry lies alter minutes before the window end b, and a negative age gives an
        /// empty list.
        /// </summary>
        public Task<List<LogEintrag>> Protokoll(string g, DateTimeOffset v, DateTimeOffset b, bool n, CancellationToken ct = default) =>
            Task.FromResult<List<LogEintrag>>(alter < 0 ? [] : [new LogEintrag(b.AddMinutes(-alter), "normal.example", "REQUEST_BLOCKED", null)]);
    }

    /// <summary>
    /// Each member throws synchronously when called instead of returning a faulted task. The caller
    /// sees the failure at the call itself.
    /// </summary>
    private sealed class KaputtesAdGuard : IAdGuardLesen
    {
        public Task<Server> KinderServer(CancellationToken ct = default) => throw new HttpRequestException("simulierter Ausfall");
        public Task<List<Geraet>> Geraete(CancellationToken ct = default) => throw new HttpRequestException("simulierter Ausfall");
        public Task<List<LogEintrag>> Protokoll(string g, DateTimeOffset v, DateTimeOffset b, bool n, CancellationToken ct = default) =>
            throw new HttpRequestException("simulierter Ausfall");
    }
}
