/*
 * Drives the status service against in-memory fakes and registers each expectation through the
 * caller's check callback as a name plus a predicate that is evaluated later. Every case builds a
 * fresh configuration with K, runs StatusDienst.Ermitteln through Status or Kind, and inspects the
 * returned cockpit or child status. The cases take a fake AdGuard reader, a DoH delegate and
 * optionally a relay, protocol, or updates delegate. Pruefen runs seven sections one after
 * another: filter test, server status, heartbeat, DNS log, cancellation, overall text, and
 * configuration checks. FakeAdGuard supplies the server, a single device and log entries, and can
 * be set to throw. ElternAdGuard adds the parent interface on top of it.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Verhaltenstests des StatusDienstes: Gruen-/Rot-/Grauregeln der Kinder, Eltern
/// und des Servers, Filtertest am Geraete-Endpunkt, Lebenszeichen, DNS-Protokoll,
/// Abbruch, Gesamttext und die Konfiguration. Fakten kommen aus Fake-Instanzen der
/// vorhandenen Interfaces; kein Netz, keine echten Dienste.
/// </summary>
public static class StatusDienstVerhaltenTests
{
    /// <summary>
    /// The path ends in the device id "mock-bratatra" that FakeAdGuard.Geraete returns. Every DoH
    /// query of the filter test must go to this endpoint.
    /// </summary>
    private const string Endpunkt = "https://d.adguard-dns.com/dns-query/mock-bratatra";
    // Titel des Filtertest-Kriteriums.
    private const string WebTitel = "Cloud-Webfilter (Endpunkt-Test)";

    /// <summary>
    /// Baseline server used by most cases. Its id matches KinderServerId in K and the server id of
    /// the single FakeAdGuard device. The server section builds broken variants from it with
    /// with-expressions, each turning off exactly one of the five protection switches. The 3 is the
    /// device count that the green server text reports as "(3 Gerät(e))".
    /// </summary>
    private static readonly Server Gut = new("22556fdc", "Kinderserver", 3, true, true, true, true, 0, true);

    /// <summary>
    /// Returns a new Konfig on every call, so no two cases share lists. The configuration has one
    /// child, one parent on a server id different from the child server, and an empty filter-test
    /// block. The optional actions edit the filter-test block and the single child after these
    /// defaults are set. For example, K(kind: x =&gt; x.AdGuardGeraet = "Gibtsnicht") yields a
    /// child whose device no longer matches the fake device list.
    /// </summary>
    private static Konfig K(Action<FiltertestKonfig>? ft = null, Action<KindKonfig>? kind = null)
    {
        // The child device "Bratatra" matches the fake device name. The parent server dc163d4f is
        // not the child server 22556fdc, so the config is consistent.
        var k = new Konfig
        {
            AdGuard = new AdGuardKonfig { KinderServerId = "22556fdc", KinderServerName = "Kinderserver", ApiBase = "https://example.invalid" },
            Kinder = [new KindKonfig { Name = "Bratatra", AdGuardGeraet = "Bratatra" }],
            Eltern = [new ElternKonfig { Name = "Lorrevio", AdGuardGeraet = "Lorrevio", ServerId = "dc163d4f", ServerName = "Spanien" }],
        };
        // The filter-test action runs first and the child action second. They touch separate parts
        // of the configuration, so their order does not change the result.
        ft?.Invoke(k.Filtertest);
        // K always creates exactly one child, so the child action always targets index 0. The Kind
        // helper's Single() depends on that single child.
        kind?.Invoke(k.Kinder[0]);
        return k;
    }

    private static Doh.Antwort A(int rcode, params string[] ips)
        => new(rcode, [.. ips], []);

    /// <summary>
    /// Creates a new StatusDienst per call, so no state carries over between cases. The fourth
    /// constructor argument is fixed to true, and the server section expects Testmodus to be set.
    /// Delegates that are left out stay null, which the heartbeat cases expect to show as "Nicht
    /// angebunden". The token reaches only Ermitteln.
    /// </summary>
    private static Task<CockpitStatus> Status(Konfig k, IAdGuardLesen ag,
        Func<string, string, CancellationToken, Task<Doh.Antwort>> doh,
        Func<CancellationToken, Task<IReadOnlyList<RelayGeraet>>>? relay = null,
        Action<string, string>? protokoll = null, Func<KindKonfig, Pruefung?>? updates = null,
        CancellationToken ct = default)
        => new StatusDienst(k, ag, doh, true, relay, protokoll, updates).Ermitteln(ct);

    /// <summary>
    /// Unwraps the one child status. Single throws when the service returns no children, which is
    /// what happens when the server is missing or unreachable, so those cases call Status directly
    /// instead.
    /// </summary>
    private static async Task<KindStatus> Kind(Konfig k, IAdGuardLesen ag,
        Func<string, string, CancellationToken, Task<Doh.Antwort>> doh,
        Func<CancellationToken, Task<IReadOnlyList<RelayGeraet>>>? relay = null,
        Action<string, string>? protokoll = null, Func<KindKonfig, Pruefung?>? updates = null)
        => (await Status(k, ag, doh, relay, protokoll, updates)).Kinder.Single();

    /// <summary>
    /// Selects the filter-test criterion by its exact title. Single throws if the title is renamed
    /// or appears twice, so such a change fails the case loudly instead of passing silently.
    /// </summary>
    private static Pruefung Web(KindStatus k)
        => k.Pruefungen.Single(p => p.Titel == WebTitel);

    /// <summary>Filtertest mit einer einzigen Testdomain der gegebenen Art; die DoH-Abfrage
    /// liefert immer <paramref name="antwort"/>. Ergebnis ist das Webfilter-Kriterium.</summary>
    internal static async Task<Pruefung> WebPruefung(string art, string? ip, Doh.Antwort antwort)
    {
        // The art string selects the list. Any value other than "gesperrt" or "safesearch" lands
        // in Erlaubt, so callers pass "erlaubt" only for readability.
        var k = K(ft =>
        {
            // A null ip means no expected IP is configured. That switches the blocked and
            // SafeSearch rules exercised in the filter section.
            var pruefung = new TestDomain { Domain = "t.example", ErwarteteIp = ip };
            if (art == "gesperrt") ft.Gesperrt.Add(pruefung);
            else if (art == "safesearch") ft.SafeSearch.Add(pruefung);
            else ft.Erlaubt.Add(pruefung);
        });
        // The DoH delegate ignores endpoint and domain and returns the same answer for every
        // query.
        var ks = await Kind(k, new FakeAdGuard(Gut), (_, _, _) => Task.FromResult(antwort));
        return Web(ks);
    }

    /// <summary>
    /// Fixed success answer with code 0 and one real IP, used by the server section. With K() and
    /// no test domains, the filter test never queries it.
    /// </summary>
    internal static Task<Doh.Antwort> DohServer(string endpunkt, string domain, CancellationToken ct) => Task.FromResult(A(0, "9.9.9.9"));

    /// <summary>
    /// Same fixed answer for the heartbeat section, where the filter result is not inspected.
    /// </summary>
    internal static Task<Doh.Antwort> DohLebenszeichen(string endpunkt, string domain, CancellationToken ct) => Task.FromResult(A(0, "9.9.9.9"));

    /// <summary>
    /// Same fixed answer for the DNS-log section. Its configured blocked test domain therefore
    /// receives a real IP, but that section only reads the DNS and block criteria.
    /// </summary>
    internal static Task<Doh.Antwort> DohProtokoll(string endpunkt, string domain, CancellationToken ct) => Task.FromResult(A(0, "9.9.9.9"));

    /// <summary>
    /// Same fixed answer for the overall-text section. There the only configured test domain is an
    /// allowed one, so a real IP with code 0 makes the filter test pass.
    /// </summary>
    internal static Task<Doh.Antwort> DohGesamt(string endpunkt, string domain, CancellationToken ct) => Task.FromResult(A(0, "9.9.9.9"));

    /// <summary>
    /// Entry point: awaits the sections strictly in sequence and ends with the synchronous
    /// configuration checks. Each section only calls check, so what happens to a failed expectation
    /// is decided by the caller's callback. An exception thrown while building a case still ends
    /// the run.
    /// </summary>
    public static async Task Pruefen(Action<string, Func<bool>> check)
    {
        await Filtertest(check);
        await ServerStatus(check);
        await Lebenszeichen(check);
        await DnsProtokoll(check);
        await Abbruch(check);
        await Gesamttext(check);
        Konfiguration(check);
    }

    // ----- 1. Filtertest am Geraete-Endpunkt ---------------------------------

    private static async Task Filtertest(Action<string, Func<bool>> check)
    {
        // Gesperrt mit erwarteter IP: nur Gruen, wenn die Antwort diese IP enthaelt;
        // sonst Rot mit Domain, Art und Antwort.
        var mit = await WebPruefung("gesperrt", "94.140.14.35", A(0, "94.140.14.35"));
        // Same expected IP, but the answer carries a different address. The result must be red,
        // with the text in the form "FEHLER am Cloud-Endpunkt: <domain> (<art>) → <IPs from the
        // answer>".
        var fehl = await WebPruefung("gesperrt", "94.140.14.35", A(0, "1.2.3.4"));
        check("Filtertest gesperrt mit erwarteter IP: Gruen nur, wenn die Antwort diese IP enthaelt; sonst Rot mit Domain, Art und Antwort", () =>
            mit.Ampel == Ampel.Gruen && mit.Pflicht
            && fehl.Ampel == Ampel.Rot && fehl.Text == "FEHLER am Cloud-Endpunkt: t.example (gesperrt) → 1.2.3.4");

        // An answer with code 0 and no IPs puts "keine Antwort" where the IP list would go.
        var ohneIp = await WebPruefung("gesperrt", "94.140.14.35", A(0, []));
        check("Filtertest: Antwort ohne IP wird im Fehlertext als 'keine Antwort' genannt", () =>
            ohneIp.Ampel == Ampel.Rot && ohneIp.Text.EndsWith("(gesperrt) → keine Antwort"));

        // Gesperrt *ohne* erwartete IP: Fehlercode, keine IP oder nur 0.0.0.0 sind Gruen;
        // jede echte IP bei rcode 0 ist Rot.
        (Doh.Antwort, Ampel erwartet, string fall)[] gesperrtOhne =
        [
            (A(3), Ampel.Gruen, "NXDOMAIN ohne IP"),
            (A(0), Ampel.Gruen, "keine IP"),
            (A(0, "0.0.0.0"), Ampel.Gruen, "nur 0.0.0.0"),
            (A(0, "0.0.0.0", "1.2.3.4"), Ampel.Rot, "0.0.0.0 und echte IP"),
            (A(5, "1.2.3.4"), Ampel.Gruen, "Fehlercode trotz IP"),
            (A(0, "1.2.3.4"), Ampel.Rot, "echte IP"),
        ];
        // Each iteration has its own local, so each deferred check sees its own case.
        foreach (var (antwort, erwartet, fall) in gesperrtOhne)
        {
            var ohne = await WebPruefung("gesperrt", null, antwort);
            check($"Filtertest gesperrt ohne erwartete IP ({fall}) -> {erwartet}", () => ohne.Ampel == erwartet);
        }

        // SafeSearch: nur Gruen mit erwarteter IP in der Antwort; ohne konfigurierte IP nie Gruen.
        var ss = await WebPruefung("safesearch", "216.239.38.120", A(0, "216.239.38.120"));
        // The answer holds an address other than the configured one, so SafeSearch is red and the
        // text names domain, art and the returned IP.
        var ssFalsch = await WebPruefung("safesearch", "216.239.38.120", A(0, "1.2.3.4"));
        // The answer holds exactly the address that passed above, yet no IP is configured. The
        // result is still red, so SafeSearch cannot pass without a configured expectation.
        var ssKeineIp = await WebPruefung("safesearch", null, A(0, "216.239.38.120"));
        check("Filtertest SafeSearch: Gruen nur mit erwarteter IP in der Antwort; ohne konfigurierte IP nie (Rot, Art im Text)", () =>
            ss.Ampel == Ampel.Gruen && ssFalsch.Ampel == Ampel.Rot && ssKeineIp.Ampel == Ampel.Rot
            && ssFalsch.Text.Contains("t.example (safesearch) → 1.2.3.4"));

        // Erlaubt: keine IP, 0.0.0.0, Fehlercode oder die AdGuard-Sperr-IP 94.140.14.35 sind Rot.
        (Doh.Antwort, Ampel erwartet, string fall)[] erlaubter =
        [
            (A(0, "1.2.3.4"), Ampel.Gruen, "echte IP"),
            (A(0), Ampel.Rot, "keine IP"),
            (A(2, "1.2.3.4"), Ampel.Rot, "Fehlercode"),
            (A(0, "1.2.3.4", "0.0.0.0"), Ampel.Rot, "mit 0.0.0.0"),
            (A(0, "94.140.14.35"), Ampel.Rot, "AdGuard-Sperr-IP"),
        ];
        foreach (var (antwort, erwartet, fall) in erlaubter)
        {
            var erl = await WebPruefung("erlaubt", null, antwort);
            check($"Filtertest erlaubt ({fall}) -> {erwartet}", () => erl.Ampel == erwartet);
        }

        // Checks the full error text for the allowed art with an empty answer, including the
        // "keine Antwort" tail.
        var erlKeine = await WebPruefung("erlaubt", null, A(0, []));
        check("Filtertest erlaubt: Fehlertext nennt die Art 'erlaubt'", () => erlKeine.Text == "FEHLER am Cloud-Endpunkt: t.example (erlaubt) → keine Antwort");

        // Alle konfigurierten Domains (3 gesperrt, 1 Safe Search, 2 erlaubt) werden am
        // Geraete-Endpunkt abgefragt.
        var aufrufe = new List<(string Endpunkt, string Domain)>();
        // Assigning new lists replaces the defaults instead of appending to them. That makes the
        // configured total exactly six domains.
        var tests = K(ft =>
        {
            ft.Gesperrt = [new() { Domain = "g1.example" }, new() { Domain = "g2.example" }, new() { Domain = "g3.example" }];
            ft.SafeSearch = [new() { Domain = "s1.example", ErwarteteIp = "5.5.5.5" }];
            ft.Erlaubt = [new() { Domain = "e1.example" }, new() { Domain = "e2.example" }];
        });
        var alle = await Kind(tests, new FakeAdGuard(Gut), (ep, d, _) =>
        {
            aufrufe.Add((ep, d));
            return Task.FromResult(d.StartsWith('g') ? A(3) : d.StartsWith('s') ? A(0, "5.5.5.5") : A(0, "9.9.9.9"));
        });
        // The endpoint comparison shows that every query uses the device-specific DoH address,
        // which ends in the id the fake device list returns.
        check("Filtertest: 3 gesperrte + 1 SafeSearch + 2 erlaubte Domains werden alle am Geraete-Endpunkt abgefragt (Reihenfolge gesperrt, SafeSearch, erlaubt); Text '6/6'", () =>
            Web(alle).Ampel == Ampel.Gruen
            && Web(alle).Text.StartsWith("6/6 konfigurierte Tests am Cloud-Endpunkt bestanden.")
            && aufrufe.Count == 6 && aufrufe.All(a => a.Endpunkt == Endpunkt)
            && aufrufe.Select(a => a.Domain).SequenceEqual(["g1.example", "g2.example", "g3.example", "s1.example", "e1.example", "e2.example"]));

        // Mehrere Fehlschlaege werden mit "; " getrennt aufgelistet, nur die fehlgeschlagenen.
        // Die Kind-Zusammenfassung nennt den Titel.
        var zwei = await Kind(K(ft =>
        {
            ft.Gesperrt = [new() { Domain = "g1.example" }];
            ft.SafeSearch = [new() { Domain = "s1.example", ErwarteteIp = "5.5.5.5" }];
            ft.Erlaubt = [new() { Domain = "e1.example" }];
        }), new FakeAdGuard(Gut), (_, _, _) => Task.FromResult(A(0, "9.9.9.9")));
        check("Filtertest: mehrere Fehlschlaege stehen mit '; ' getrennt im Text, nur die fehlgeschlagenen", () =>
            Web(zwei).Ampel == Ampel.Rot
            && Web(zwei).Text == "FEHLER am Cloud-Endpunkt: g1.example (gesperrt) → 9.9.9.9; s1.example (safesearch) → 9.9.9.9"
            && zwei.Gesamt == Ampel.Rot
            && zwei.Zusammenfassung.StartsWith("ACHTUNG – verifizierter Fehler: ") && zwei.Zusammenfassung.Contains(WebTitel));

        // K(null) leaves all three test lists empty. The filter test must then be grey and
        // mandatory, which also makes the child's overall result grey.
        var keinTest = await Kind(K(null), new FakeAdGuard(Gut), (_, _, _) => Task.FromResult(A(0)));
        check("Filtertest: keine Tests konfiguriert -> Grau (Pflicht) mit 'Unbekannt – keine Filtertests konfiguriert', Gesamt Grau", () =>
        {
            var p = Web(keinTest);
            return p is not null && p.Ampel == Ampel.Grau && p.Pflicht
                && p.Text.StartsWith("Unbekannt – keine Filtertests konfiguriert")
                && keinTest.Gesamt == Ampel.Grau;
        });

        // Collects (source, text) pairs from the protocol callback so the check can look for the
        // full exception line.
        var log = new List<(string Quelle, string Text)>();
        // The DoH delegate throws a HttpRequestException whose message must stay out of the UI
        // text. The text carries only the domain and code DNS-01. The log entry under source
        // "status" reads "[DNS-01] Abfrage fehlgeschlagen: <type>: <message>".
        var wirft = await Kind(K(ft => ft.Gesperrt.Add(new TestDomain { Domain = "x.example" })),
            new FakeAdGuard(Gut), (_, _, _) => throw new HttpRequestException("geheimer Hostname intern.example"),
            protokoll: (q, t) => log.Add((q, t)));
        check("Filtertest: Abfrage wirft -> Rot mit Fehlercode DNS-01, keine Ausnahmedetails in der UI, Details im Log (Quelle 'status')", () =>
            Web(wirft).Ampel == Ampel.Rot
            && Web(wirft).Text == "FEHLER am Cloud-Endpunkt: x.example: Abfrage fehlgeschlagen (Fehlercode DNS-01, Details im Cockpit-Log)."
            && !Web(wirft).Text.Contains("intern.example")
            && log.Contains(("status", "[DNS-01] Abfrage fehlgeschlagen: HttpRequestException: geheimer Hostname intern.example")));
    }

    // ----- 2. Server-Status und Zuordnung ------------------------------------

    private static async Task ServerStatus(Action<string, Func<bool>> check)
    {
        // One shared configuration for the whole server section; no case in it modifies k.
        var k = K();
        // A good server yields a green card titled with the configured name, plus a timestamp
        // within a minute of now. It also yields exactly one hint that starts with the
        // green-condition explanation.
        var ok = await Status(k, new FakeAdGuard(Gut), DohServer);
        check("Server: alle fuenf Schutzschalter an -> Gruen mit Titel und Geraeteanzahl; Zeit jetzt, Testmodus, Hinweis zur Gruen-Bedingung", () =>
            ok.Server is { Ampel: Ampel.Gruen, Titel: "Server „Kinderserver“", Text: "Kinderschutz eingeschaltet (3 Gerät(e))" }
            && ok.Testmodus
            && (DateTimeOffset.Now - ok.Zeit).Duration() < TimeSpan.FromMinutes(1)
            && ok.Hinweise.Count == 1 && ok.Hinweise[0].StartsWith("Grün setzt Kinderserver-Schutz"));

        // The server result is repeated for the child as its first criterion, mandatory and green.
        var kind = ok.Kinder.Single();
        check("Server: Kind uebernimmt den Serverstatus als Pflichtkriterium 'Kinderserver-Schutz' an erster Stelle", () =>
            kind.Pruefungen[0] is { Titel: "Kinderserver-Schutz", Pflicht: true, Ampel: Ampel.Gruen });

        // Jeder der fuenf Schalter einzeln auf Aus -> Server Rot, Kind nie Gruen.
        (Server s, string schalter)[] kaputte =
        [
            (Gut with { Schutz = false }, "Schutz"),
            (Gut with { Kindersicherung = false }, "Kindersicherung"),
            (Gut with { Erwachsene = false }, "Erwachsene"),
            (Gut with { SafeSearch = false }, "SafeSearch"),
            (Gut with { YouTube = false }, "YouTube"),
        ];
        // Each variant turns exactly one switch off. The server must then be red with the
        // "unvollständig" text, and the child overall must be red, not merely non-green.
        foreach (var (s, schalter) in kaputte)
        {
            // FakeAdGuard is rebuilt per variant, so its call counter starts at zero each time.
            var st = await Status(k, new FakeAdGuard(s), DohServer);
            check($"Server: ist nur '{schalter}' aus, ist der Server Rot ('Kinderschutz-Einstellung unvollstaendig') und das Kind nie Gruen", () =>
                st.Server is { Ampel: Ampel.Rot, Text: "Kinderschutz-Einstellung unvollständig – AdGuard-Dashboard prüfen" }
                && st.Kinder.Single().Gesamt == Ampel.Rot);
        }

        // FakeAdGuard(null) makes KinderServer return null. The server card is then red, titled
        // with the bare configured name and no quotation marks, and no child status is produced.
        // The single hint and the parent entries are still returned.
        var weg = await Status(k, new FakeAdGuard(null), DohServer);
        check("Server nicht gefunden: Rot 'Server nicht gefunden', keine Kinder, Hinweis und Eltern-Eintraege bleiben", () =>
            weg.Server is { Titel: "Kinderserver", Ampel: Ampel.Rot, Text: "Server nicht gefunden" }
            && weg.Kinder.Count == 0 && weg.Hinweise.Count == 1
            && weg.Eltern is [{ Name: "Lorrevio" }]);
        // FakeAdGuard lacks the parent interface, so each parent becomes a grey placeholder with
        // null counters. Its one criterion names the server configured for that parent.
        check("Eltern ohne Eltern-API: Grau 'Eltern/Admin – Gerätestatus noch nicht geprüft' mit Zuordnungshinweis auf den vorgesehenen Server", () =>
            weg.Eltern[0] is { Gesamt: Ampel.Grau, Zusammenfassung: "Eltern/Admin – Gerätestatus noch nicht geprüft", SperrenHeute: null, ZuletztAktiv: null } platzhalter
            && platzhalter.Pruefungen is [{ Titel: "AdGuard-Zuordnung", Ampel: Ampel.Grau, Text: "Vorgesehen: Spanien. Nicht als Kindergerät bewertet." }]);

        // Techniker-Text ohne Ausnahmedetails; Details nur im Log (Quelle "status").
        var protokoll = new List<(string Quelle, string Text)>();
        // ServerFehler makes KinderServer throw directly at the call, before any Task exists, so
        // the service has to catch a synchronous throw. The card turns grey with title "AdGuard"
        // and code AG-01, and the IP in the message appears only in the log.
        var fehler = new FakeAdGuard(Gut) { ServerFehler = new IOException("Zeitueberschreitung 10.0.0.5") };
        var kaputt = await Status(k, fehler, DohServer, protokoll: (q, t) => protokoll.Add((q, t)));
        check("AdGuard nicht erreichbar: Grau 'AdGuard' mit Fehlercode AG-01 ohne Ausnahmetext; Details nur im Log; keine Kinder", () =>
            kaputt.Server is { Titel: "AdGuard", Ampel: Ampel.Grau, Text: "Keine Verbindung zu AdGuard (Fehlercode AG-01, Details im Cockpit-Log)." }
            && kaputt.Kinder.Count == 0
            && protokoll.Contains(("status", "[AG-01] Keine Verbindung zu AdGuard: IOException: Zeitueberschreitung 10.0.0.5")));

        // ElternAdGuard also implements IAdGuardElternLesen, so its parent result replaces the
        // placeholder. Gefragt shows that the service asked for the configured parent.
        var eltern = new ElternAdGuard();
        var mitApi = await Status(k, eltern, DohServer);
        check("Eltern-API vorhanden: das Ergebnis der Eltern-Abfrage ersetzt den Platzhalter", () =>
            mitApi.Eltern is [{ Name: "Lorrevio", Gesamt: Ampel.Gruen, Zusammenfassung: "aus der Eltern-API" }]
            && eltern.Gefragt == "Lorrevio");

        // The child's device name matches no device, so the child is grey with no criteria and
        // null counters. The summary quotes the configured device name.
        var nein = await Kind(K(kind: x => x.AdGuardGeraet = "Gibtsnicht"), new FakeAdGuard(Gut), DohServer);
        check("Kind ohne Geraet am Kinderserver: Grau 'Noch nicht eingerichtet (kein Gerät „Gibtsnicht“ am Kinderserver)', keine Pruefungen", () =>
            nein is { Gesamt: Ampel.Grau, Pruefungen: [], SperrenHeute: null, ZuletztAktiv: null } alt
            && alt.Zusammenfassung == "Noch nicht eingerichtet (kein Gerät „Gibtsnicht“ am Kinderserver)");

        // "brataTra" differs from the fake device name only in letter case. Getting any criteria
        // shows that device matching ignores case.
        var klein = await Kind(K(kind: x => x.AdGuardGeraet = "brataTra"), new FakeAdGuard(Gut), DohServer);
        check("Geraetezuordnung ohne Ruecksicht auf Gross/Klein", () => klein.Pruefungen.Count > 0);
    }

    // ----- 3. Lebenszeichen (Relay) ------------------------------------------

    /// <summary>Ein Relay-Geraet mit Lebenszeichen vor <paramref name="alter"/> (null: nie gesehen);
    /// der Status traegt die Waechterversion und optional einen Helfer-Wert als JSON.</summary>
    private static RelayGeraet RelayDev(string name, TimeSpan? alter, bool online = true, bool widerrufen = false, string? version = "0.4.0", string agent = "0.1.0", object? helfer = null)
    {
        // One reference time, so the three-day registration date, the last-seen time and the
        // revocation time are all computed from the same instant.
        var jetzt = DateTimeOffset.UtcNow;
        // The status object is null only when both version and helper are null. For example,
        // version "0.4.0" with no helper serializes as {"waechter":{"waechterVersion":"0.4.0"}},
        // while version null with no helper produces no status JSON at all. In that case the
        // heartbeat text falls back to the agent version.
        object? status = version is null && helfer is null
            ? null
            : helfer is null ? new { waechterVersion = version } : new { waechterVersion = version, helfer };
        // The last-seen value is null for a device never seen, and otherwise now minus alter. A
        // revoked device gets the same instant as its revocation time. The id comes from
        // SchutzstatusTests.Id(name), which the overall-text section also calls with the same name
        // when it attaches a protection report.
        return new RelayGeraet(
            SchutzstatusTests.Id(name), name, "windows", jetzt.AddDays(-3), alter is null ? null : jetzt - alter,
            online, widerrufen, widerrufen ? jetzt : null, agent, 2, 2, "applied",
            status is null ? null : JsonSerializer.SerializeToElement(new { waechter = status }), null);
    }

    /// <summary>
    /// Wraps fixed devices in a delegate that ignores its token. Relay() with no devices yields an
    /// empty list, which the service treats differently from a null relay.
    /// </summary>
    private static Func<CancellationToken, Task<IReadOnlyList<RelayGeraet>>> Relay(params RelayGeraet[] g)
        => _ => Task.FromResult<IReadOnlyList<RelayGeraet>>(g);

    /// <summary>
    /// Runs a full child status and selects the heartbeat criterion by title. The optional kind
    /// action edits the child, for example to set RelayGeraet.
    /// </summary>
    internal static async Task<Pruefung> LebenszeichenPruefung(Func<CancellationToken, Task<IReadOnlyList<RelayGeraet>>>? relay, Action<KindKonfig>? kind = null)
    {
        var ks = await Kind(K(kind: kind), new FakeAdGuard(Gut), DohLebenszeichen, relay: relay);
        return ks.Pruefungen.Single(p => p.Titel == "Wächter-Lebenszeichen (Gerät online)");
    }

    private static async Task Lebenszeichen(Action<string, Func<bool>> check)
    {
        // A null relay means not connected. The result is grey and still mandatory, so it keeps
        // the child from being green.
        var ohne = await LebenszeichenPruefung(null);
        check("Lebenszeichen: ohne Relay -> Grau (Pflicht) 'Nicht angebunden'", () =>
            ohne is { Ampel: Ampel.Grau, Pflicht: true } && ohne.Text.StartsWith("Nicht angebunden – ohne Relay-Verbindung"));

        // The delegate throws directly, and the resulting grey text must not contain the exception
        // message.
        var kaputt = await LebenszeichenPruefung(_ => throw new HttpRequestException("weg"));
        check("Lebenszeichen: Relay wirft -> Grau 'Relay gerade nicht lesbar', kein Ausnahmetext", () =>
            kaputt is { Ampel: Ampel.Grau, Text: "Relay gerade nicht lesbar – Erreichbarkeit unbekannt." });

        // An empty device list and a list with only unrelated or revoked devices must yield the
        // same grey text.
        var leer = await LebenszeichenPruefung(Relay());
        // "Olivias PC" does not contain the child name and "Bratatras PC" is revoked, so no
        // candidate is left.
        var fremd = await LebenszeichenPruefung(Relay(RelayDev("Olivias PC", TimeSpan.FromMinutes(1)), RelayDev("Bratatras PC", TimeSpan.FromMinutes(1), widerrufen: true)));
        check("Lebenszeichen: Relay-Liste leer oder nur fremde/widerrufene Geraete -> Grau 'Kein gekoppeltes Gerät'", () =>
            leer.Text == "Kein gekoppeltes Gerät mit Wächter gefunden." && leer.Ampel == Ampel.Grau
            && fremd.Ampel == Ampel.Grau && fremd.Text == leer.Text);

        // Two minutes old and online, so green. The text names the device, and Zeit carries the
        // heartbeat time, checked here to be under three minutes old.
        var gruen = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(2))));
        check("Lebenszeichen: Name enthaelt den Kindnamen (ohne Gross/Klein), frisch + online -> Gruen mit Name, Zeit und Waechterversion; Zeitstempel = Lebenszeichen", () =>
            gruen.Ampel == Ampel.Gruen
            && gruen.Text.StartsWith("„Bratatras PC“ meldet sich (zuletzt ") && gruen.Text.EndsWith(" Uhr, Wächter 0.4.0).")
            && gruen.Zeit is { } z && DateTimeOffset.UtcNow - z < TimeSpan.FromMinutes(3));

        // Mit gepflegter Relay-Zuordnung zaehlt der exakte Name (ohne Gross/Klein) - auch
        // wenn ein anderer Geraetename den Kindnamen enthaelt.
        var exakt = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1)), RelayDev("Anderes Geraet", TimeSpan.FromMinutes(1))),
            k => k.RelayGeraet = "anderes geraet");
        // The mapping names a device that is not in the list. The device whose name contains the
        // child's name is then ignored, so no candidate is left.
        var exaktKein = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1))), k => k.RelayGeraet = "Anderes Geraet");
        check("Lebenszeichen: mit KindKonfig.RelayGeraet zaehlt nur der exakte Name (ohne Gross/Klein), nicht der Kindname im Geraetenamen", () =>
            exakt.Ampel == Ampel.Gruen && exakt.Text.StartsWith("„Anderes Geraet“")
            && exaktKein.Text == "Kein gekoppeltes Gerät mit Wächter gefunden.");

        // Three candidates last seen 5 hours, 1 minute and 1 day ago. The 1-minute device is the
        // most recent, so its name leads the green text even though the list order is different.
        var neuer = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC alt", TimeSpan.FromHours(5), online: false),
                                    RelayDev("Bratatras PC neu", TimeSpan.FromMinutes(1)),
                                    RelayDev("Bratatras PC alt2", TimeSpan.FromDays(1), online: false)));
        check("Lebenszeichen: bei mehreren Kandidaten zaehlt das juengste Lebenszeichen", () =>
            neuer.Ampel == Ampel.Gruen && neuer.Text.StartsWith("„Bratatras PC neu“"));

        // Never seen means a null last-seen value. That is yellow rather than grey, the literal
        // text reads "zuletzt nie Uhr", and Zeit stays null.
        var kein = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", null)));
        check("Lebenszeichen: Geraet ohne je gesehenes Lebenszeichen -> Gelb, 'zuletzt nie Uhr', ohne Zeitstempel", () =>
            kein is { Ampel: Ampel.Gelb, Zeit: null } && kein.Text == "„Bratatras PC“ ist offline oder meldet sich nicht (zuletzt nie Uhr).");

        // Frisch (unter 10 Min.) + Online-Flag -> Gruen; aelter oder Offline-Flag -> Gelb.
        var offline = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1), online: false)));
        // Nine minutes is under the 10-minute threshold checked below, so the result is green.
        var frisch9 = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(9))));
        // Eleven minutes is past the threshold, so the result is yellow even with the online flag
        // set.
        var alt11 = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(11))));
        check("Lebenszeichen: 'online' nur bei Online-Flag UND Lebenszeichen juenger als 10 Min. (9 Min. Gruen, 11 Min. Gelb, Offline-Flag Gelb)", () =>
            frisch9.Ampel == Ampel.Gruen && alt11.Ampel == Ampel.Gelb && offline.Ampel == Ampel.Gelb
            && StatusDienst.LebenszeichenFrisch == TimeSpan.FromMinutes(10));

        // Version bevorzugt die Waechterversion aus dem Heartbeat, sonst die Agent-Version.
        var vAgent = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1), version: null, agent: "0.1.0")));
        // The null-forgiving null feeds a missing agent version. With the heartbeat version also
        // null, the text shows "?".
        var vNichts = await LebenszeichenPruefung(Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1), version: null, agent: null!)));
        check("Lebenszeichen: Version = Waechterversion aus dem Heartbeat, sonst Agent-Version, sonst '?'", () =>
            vAgent.Text.EndsWith("Wächter 0.1.0).") && vNichts.Text.EndsWith("Wächter ?)."));

        // Schutzbericht-Kriterien: ohne Relay "Nicht angebunden", mit leerer Relay-Liste
        // der Text des Lebenszeichens.
        var ohneKind = await Kind(K(), new FakeAdGuard(Gut), DohLebenszeichen, relay: null);
        // With an empty relay list, the same criterion takes over the heartbeat's "no paired
        // device" text instead.
        var mitKind = await Kind(K(), new FakeAdGuard(Gut), DohLebenszeichen, relay: Relay());
        check("Schutzbericht-Kriterien: ohne Relay 'Nicht angebunden – ohne Relay kein Schutzbericht des Geräts.', mit leerer Relay-Liste der Text des Lebenszeichens", () =>
            ohneKind.Pruefungen.Single(p => p.Titel == "Programmsperre (AppLocker)").Text == "Nicht angebunden – ohne Relay kein Schutzbericht des Geräts."
            && mitKind.Pruefungen.Single(p => p.Titel == "Programmsperre (AppLocker)").Text == "Kein gekoppeltes Gerät mit Wächter gefunden.");
    }

    // ----- 4. DNS-Protokoll und Sperren heute --------------------------------

    /// <summary>Protokoll-Fake: ohne Sperrfilter eine Anfrage an "web.example" vor
    /// <paramref name="minutenAlt"/> Minuten und eine Anfrage an die Testdomain
    /// "www.wikipedia.org" vor einer Minute; mit Sperrfilter drei Sperren, davon eine
    /// an der Testdomain "pornhub.com".</summary>
    internal static List<LogEintrag> ProtokollEintraege(bool gesperrt, double minutenAlt)
    {
        // The flag mirrors nurGesperrt from FakeAdGuard.Protokoll. The unfiltered list has one
        // non-test request minutenAlt minutes old and a test-domain request one minute old. Only
        // the older one may count for freshness, otherwise every case would look fresh.
        if (!gesperrt)
            return
            [
                new(DateTimeOffset.Now.AddMinutes(-minutenAlt), "web.example", "NONE", null),
                new(DateTimeOffset.Now.AddMinutes(-1), "www.wikipedia.org", "NONE", null),
            ];
        // Three blocked entries 5 to 7 minutes old, one of them on a configured blocked test
        // domain. The DNS section expects that one to be excluded, giving a count of 2.
        return
        [
            new(DateTimeOffset.Now.AddMinutes(-5), "ads.example", "REQUEST_BLOCKED", "ads"),
            new(DateTimeOffset.Now.AddMinutes(-6), "pornhub.com", "REQUEST_BLOCKED", "adult"),
            new(DateTimeOffset.Now.AddMinutes(-7), "ads2.example", "REQUEST_BLOCKED", "ads"),
        ];
    }

    /// <summary>
    /// Selects the DNS-log criterion by exact title; Single throws if it is missing.
    /// </summary>
    internal static Pruefung DnsPruefung(KindStatus k) => k.Pruefungen.Single(p => p.Titel == "DNS-Protokoll (Cloud)");

    private static async Task DnsProtokoll(Action<string, Func<bool>> check)
    {
        // This domain is both the allowed test domain and the one-minute-old log entry, so it must
        // be excluded from freshness.
        const string noiseDomain = "www.wikipedia.org";
        var online = Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1)));
        var offline = Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1), online: false));
        // Configures both log test domains as filter tests so that their entries are excluded.
        // AktivMinuten 30 sets the freshness limit compared against the log ages below.
        var k = K(ft =>
        {
            ft.Gesperrt.Add(new TestDomain { Domain = "pornhub.com" });
            ft.Erlaubt.Add(new TestDomain { Domain = noiseDomain });
            ft.AktivMinuten = 30;
        });

        // The newest non-test request is 25 minutes old, under 30, so the criterion is green but
        // not mandatory. ZuletztAktiv is expected to be a 12-character string.
        var frisch = await Kind(k, new FakeAdGuard(Gut, g => ProtokollEintraege(g, 25)), DohProtokoll, relay: online);  // letzte nicht-Test-Anfrage vor 25 Min. < 30
        check("DNS-Protokoll: Anfrage vor 25 Min. (Schwelle 30) -> Gruen (nur Info, keine Pflicht), Text nennt die Uhrzeit; Testdomains zaehlen nicht", () =>
            DnsPruefung(frisch) is { Ampel: Ampel.Gruen, Pflicht: false } dnsFrisch
            && dnsFrisch.Text.StartsWith("Frische Anfrage am Geräte-Endpunkt: ") && dnsFrisch.Text.EndsWith(" Uhr. Kein Nachweis für Erreichbarkeit oder Schutz des Geräts.")
            && frisch.ZuletztAktiv?.Length == 12);

        // At 40 minutes the request is past the 30-minute limit. The result is grey, not yellow,
        // because requests did exist.
        var stale = await Kind(k, new FakeAdGuard(Gut, g => ProtokollEintraege(g, 40)), DohProtokoll, relay: online);
        check("DNS-Protokoll: Anfrage vor 40 Min. -> Grau 'Letzte Anfrage ... Keine frischen DNS-Daten' (nicht Gelb: es gab ja Anfragen)", () =>
            DnsPruefung(stale) is { Ampel: Ampel.Grau } dnsAlt
            && dnsAlt.Text.StartsWith("Letzte Anfrage ") && dnsAlt.Text.EndsWith(" Uhr. Keine frischen DNS-Daten; Erreichbarkeit und Ursache unbekannt."));

        // The blocked-only query returns nothing, and the unfiltered one returns only a
        // test-domain request. No counted request remains, and with a green heartbeat that becomes
        // yellow.
        var keineOn = await Kind(k, new FakeAdGuard(Gut, g => g ? [] : [new(DateTimeOffset.Now.AddMinutes(-1), noiseDomain, "NONE", null)]), DohProtokoll, relay: online);
        // Same empty log with an offline heartbeat, which must be grey instead of yellow.
        var keineOff = await Kind(k, new FakeAdGuard(Gut, _ => []), DohProtokoll, relay: offline);
        // No relay at all, so the heartbeat is grey and the empty log is grey too.
        var keineOhne = await Kind(k, new FakeAdGuard(Gut, _ => []), DohProtokoll, relay: null);
        check("DNS-Protokoll: keine (nicht-Test-)Anfragen in 24 h -> Gelb bei gruenem Lebenszeichen ('Umgehung moeglich'), sonst Grau 'Keine Anfragen in den letzten 24 Stunden'; ZuletztAktiv leer", () =>
            DnsPruefung(keineOn) is { Ampel: Ampel.Gelb } dnsGelb && dnsGelb.Text.Contains("seit 24 Stunden keine DNS-Anfrage über AdGuard")
            && keineOn.ZuletztAktiv is null
            && DnsPruefung(keineOff) is { Ampel: Ampel.Grau } dnsGrau1
            && dnsGrau1.Text == "Keine Anfragen in den letzten 24 Stunden. Erreichbarkeit und Ursache unbekannt."
            && DnsPruefung(keineOhne).Ampel == Ampel.Grau);

        // Taken from the 25-minute case: three blocked entries minus one test domain gives 2, both
        // in the text and in SperrenHeute.
        var sp = frisch.Pruefungen.Single(p => p.Titel == "Sperren heute");
        check("Sperren heute: zaehlt nur Sperren ausserhalb der Testdomains (3 Eintraege, 1 Testdomain -> 2), Text und Wert", () =>
            frisch.SperrenHeute == 2 && sp is { Ampel: Ampel.Gruen }
            && sp.Text == "2 protokollierte Sperren seit Tagesbeginn (ohne konfigurierte Testdomains).");

        // Protokoll nicht lesbar: Fehlercodes in der UI, Ausnahmedetails nur im Log.
        var kaputt = new FakeAdGuard(Gut) { ProtokollFehler = new HttpRequestException("kaputt 192.168.0.7") };
        var log = new List<(string Quelle, string Text)>();
        var f1 = await Kind(k, kaputt, DohProtokoll, relay: online, protokoll: (q, t) => log.Add((q, t)));
        check("Protokoll nicht lesbar: DNS-Protokoll Grau (AG-02) und Sperren heute Grau (AG-03), keine Ausnahmetexte in der UI, Details im Log, SperrenHeute null", () =>
            DnsPruefung(f1).Text == "Protokoll nicht lesbar; Erreichbarkeit unbekannt (Fehlercode AG-02, Details im Cockpit-Log)."
            && f1.Pruefungen.Single(p => p.Titel == "Sperren heute") is { Ampel: Ampel.Grau, Text: "Unbekannt – Protokoll nicht vollständig lesbar (Fehlercode AG-03, Details im Cockpit-Log)." }
            && f1.SperrenHeute is null
            && log.Contains(("status", "[AG-02] Protokoll nicht lesbar; Erreichbarkeit unbekannt: HttpRequestException: kaputt 192.168.0.7"))
            && log.Contains(("status", "[AG-03] Unbekannt – Protokoll nicht vollständig lesbar: HttpRequestException: kaputt 192.168.0.7")));

        // FehlerAbAufruf 2 lets the first log call succeed and fails the second. The expected
        // result shows that the DNS-log criterion uses the first call and the blocks count the
        // second.
        var zweite = new FakeAdGuard(Gut, g => ProtokollEintraege(g, 5)) { ProtokollFehler = new IOException("nur die zweite Abfrage"), FehlerAbAufruf = 2 };
        var f2 = await Kind(k, zweite, DohProtokoll, relay: online);
        check("Nur die zweite Protokollabfrage (Sperren) scheitert: DNS-Protokoll bleibt Gruen, Sperren heute Grau", () =>
            DnsPruefung(f2).Ampel == Ampel.Gruen
            && f2.Pruefungen.Single(p => p.Titel == "Sperren heute").Ampel == Ampel.Grau);

        // Updates-Kriterium wird mit dem Kind aufgerufen und ans Ende angehaengt.
        KindKonfig? gesehen = null;
        // The updates delegate receives the child's configuration and returns a red criterion.
        // That criterion is appended last and turns the child red.
        var mit = await Kind(k, new FakeAdGuard(Gut, g => ProtokollEintraege(g, 5)), DohProtokoll, relay: online, updates: kk =>
        {
            gesehen = kk;
            return new Pruefung("Updates (Action1)", Ampel.Rot, "veraltet");
        });
        // Without an updates delegate, no updates criterion appears at all.
        var ohneUp = await Kind(k, new FakeAdGuard(Gut, g => ProtokollEintraege(g, 5)), DohProtokoll, relay: online);
        check("Updates-Kriterium: wird mit dem Kind aufgerufen und angehaengt; Rot macht das Kind Rot, ohne Kriterium bleibt es aus der Liste", () =>
            gesehen?.Name == "Bratatra"
            && mit.Pruefungen[^1].Titel == "Updates (Action1)"
            && mit.Gesamt == Ampel.Rot && mit.Zusammenfassung.Contains("Updates (Action1)")
            && ohneUp.Pruefungen.All(p => p.Titel != "Updates (Action1)"));
    }

    // ----- 5. Abbruch durch den Aufrufer -------------------------------------

    /// <summary>Liefert true, wenn der Aufruf mit OperationCanceledException endet.</summary>
    internal static async Task<bool> BrichtAb(Func<Task> aufruf)
    {
        // Only OperationCanceledException and its subclasses count as a propagated cancellation. A
        // normal completion returns false, and any other exception escapes to the caller.
        try
        {
            await aufruf();
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }

    /// <summary>
    /// Code 0 with no IPs. Used where no test domain is configured or the filter result is not
    /// inspected.
    /// </summary>
    internal static Task<Doh.Antwort> DohLeer(string endpunkt, string domain, CancellationToken ct) => Task.FromResult(A(0));

    /// <summary>
    /// Throws at once with the caller's token attached, the way a cancelled DoH call surfaces.
    /// </summary>
    internal static Task<Doh.Antwort> DohAbgebrochen(string endpunkt, string domain, CancellationToken ct) => throw new OperationCanceledException(ct);

    /// <summary>Bricht der Aufrufer ab (gesetztes Token), geht der Abbruch durch; ein
    /// Zeitlimit ohne Abbruch des Aufrufers ist nur ein Pruefungsfehler und der Status
    /// wird trotzdem geliefert.</summary>
    private static async Task Abbruch(Action<string, Func<bool>> check)
    {
        // The source is cancelled before any call, so every status run in this section that
        // receives its token starts already cancelled.
        using var abgebrochen = new CancellationTokenSource();
        abgebrochen.Cancel();
        var k = K(ft => ft.Gesperrt.Add(new TestDomain { Domain = "x.example" }));
        var online = Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1)));

        // 1. DNS-over-HTTPS-Abfrage
        var dohAbbruch = await BrichtAb(() => Status(k, new FakeAdGuard(Gut), DohAbgebrochen, ct: abgebrochen.Token));
        check("Abbruch: bricht der Aufrufer ab (Token gesetzt), laeuft die DoH-Abfrage nicht als 'Fehler' weiter, sondern der Abbruch geht durch", () => dohAbbruch);

        // The same exception type with no cancelled caller token stands for a timeout. It must
        // become a red filter criterion with DNS-01 and must not escape.
        var ohneToken = await Kind(k, new FakeAdGuard(Gut), (_, _, _) => throw new OperationCanceledException("Zeitlimit des Dienstes"));
        check("Abbruch: eine Zeitueberschreitung (OperationCanceledException ohne Abbruch des Aufrufers) ist nur ein Pruefungsfehler - Rot (DNS-01), kein Durchschlagen", () =>
            Web(ohneToken).Ampel == Ampel.Rot && Web(ohneToken).Text.Contains("DNS-01"));

        // 2. Relay-Client
        var relayAbbruch = await BrichtAb(() => Status(K(), new FakeAdGuard(Gut), DohLeer,
            relay: _ => throw new OperationCanceledException(), ct: abgebrochen.Token));
        check("Abbruch: Relay-Abfrage - mit gesetztem Token geht der Abbruch durch", () => relayAbbruch);

        // A relay timeout without caller cancellation only makes the heartbeat grey, and the child
        // status is still returned.
        var relayZeit = await Kind(K(), new FakeAdGuard(Gut), DohLeer, relay: _ => throw new OperationCanceledException("Relay-Zeitlimit"));
        check("Abbruch: Relay-Zeitlimit ohne Abbruch des Aufrufers -> Lebenszeichen Grau 'Relay gerade nicht lesbar', Status wird trotzdem geliefert", () =>
            relayZeit.Pruefungen.Single(p => p.Titel == "Wächter-Lebenszeichen (Gerät online)").Text == "Relay gerade nicht lesbar – Erreichbarkeit unbekannt.");

        // 3. AdGuard-Protokollabfrage (1. und 2. - Sperren heute - Abfrage)
        var protZeit = await Kind(K(), new FakeAdGuard(Gut) { ProtokollFehler = new OperationCanceledException("AdGuard-Zeitlimit") }, DohLeer, relay: online);
        check("Abbruch: Protokollabfrage mit Zeitlimit (ohne Abbruch des Aufrufers) -> DNS-Protokoll und Sperren heute Grau, kein Durchschlagen", () =>
            protZeit.Pruefungen.Single(p => p.Titel == "DNS-Protokoll (Cloud)").Ampel == Ampel.Grau
            && protZeit.Pruefungen.Single(p => p.Titel == "Sperren heute").Ampel == Ampel.Grau);

        var ag2 = new FakeAdGuard(Gut) { ProtokollFehler = new OperationCanceledException() };
        // Both log calls would throw and the token is set, so the cancellation must propagate.
        var protAbbruch = await BrichtAb(() => Status(K(), ag2, DohLeer, relay: online, ct: abgebrochen.Token));
        check("Abbruch: Protokollabfrage - mit gesetztem Token geht der Abbruch durch", () => protAbbruch);

        var ag3 = new FakeAdGuard(Gut) { ProtokollFehler = new OperationCanceledException(), FehlerAbAufruf = 2 };
        // The first log call succeeds and only the second, the blocks query, throws. Cancellation
        // must propagate from that later query too.
        var sperrenAbbruch = await BrichtAb(() => Status(K(), ag3, DohLeer, relay: online, ct: abgebrochen.Token));
        check("Abbruch: Sperren-Abfrage (zweite Protokollabfrage) - mit gesetztem Token geht der Abbruch durch", () => sperrenAbbruch);
    }

    // ----- 6. Gesamt-Zusammenfassung -----------------------------------------

    internal static AdGuardMock Mock() => new("22556fdc");

    /// <summary>
    /// Each case here uses Mock() instead of FakeAdGuard. The configuration k has one allowed test
    /// domain, which DohGesamt answers with a real IP.
    /// </summary>
    private static async Task Gesamttext(Action<string, Func<bool>> check)
    {
        // Alle Pflicht-Kriterien gruen, Info-Kriterium gruen -> Gruen "Geschützt nachgewiesen (...)".
        var k = K(ft => ft.Erlaubt.Add(new TestDomain { Domain = "www.wikipedia.org" }));
        // This helper value reports a running helper with no gap today.
        var helfer = new { zustand = "ok", luecken = 0, lueckeSekundenHeute = 0, neustartsHeute = 0 };
        // Builds a protection report dated two minutes back through SchutzstatusTests and wraps it
        // in a relay record one minute old. It is keyed by the same id helper that RelayDev uses
        // for this device name.
        var relaySchutz = SchutzstatusTests.Relay(SchutzstatusTests.Gruen(SchutzstatusTests.Id("Bratatras PC"), DateTimeOffset.UtcNow - TimeSpan.FromMinutes(2)),
            DateTimeOffset.UtcNow - TimeSpan.FromMinutes(1));
        // The with-expression keeps the heartbeat, version and helper data of the relay record and
        // attaches the protection report.
        var gruenStatus = RelayDev("Bratatras PC", TimeSpan.FromMinutes(1), version: "0.4.0", agent: "0.1.0", helfer: helfer) with { Schutzstatus = relaySchutz };
        // With the server, filter test, heartbeat and protection report all green and nothing
        // open, the summary lists the four proven areas without a "Nicht geprüft" tail.
        var gruen = await Kind(k, Mock(), DohGesamt, relay: Relay(gruenStatus));
        check("Gesamttext Gruen: alles nachgewiesen und nichts offen -> 'Geschützt nachgewiesen (...)' ohne 'Nicht geprüft'", () =>
            gruen.Gesamt == Ampel.Gruen
            && gruen.Zusammenfassung == "Geschützt nachgewiesen (Kinderserver, Filtertest, Wächter-Lebenszeichen, Schutzbericht des PCs).");

        // Ein offenes (graues) Info-Kriterium haengt als "Nicht geprüft:" am gruenen Text an.
        var offen = await Kind(k, Mock(), DohGesamt, relay: Relay(gruenStatus), updates: _ => new Pruefung("Updates (Action1)", Ampel.Grau, "kein Stand"));
        // A grey updates criterion does not lower the green overall result. It is appended after
        // the proven list as " Nicht geprüft: …".
        check("Gesamttext Gruen mit offenen (grauen) Info-Kriterien: nennt sie unter 'Nicht geprüft', Gesamt bleibt Gruen", () =>
            offen.Gesamt == Ampel.Gruen
            && offen.Zusammenfassung.EndsWith(" Nicht geprüft: Updates (Action1).")
            && offen.Zusammenfassung.StartsWith("Geschützt nachgewiesen ("));

        // An offline device makes the heartbeat yellow, and the summary names only that yellow
        // criterion, not the grey ones.
        var gelb = await Kind(k, Mock(), DohGesamt, relay: Relay(RelayDev("Bratatras PC", TimeSpan.FromMinutes(1), online: false)));
        check("Gesamttext Gelb: 'Warnung: ' mit den gelben Kriterien (Lebenszeichen), nicht den grauen", () =>
            gelb.Gesamt == Ampel.Gelb && gelb.Zusammenfassung == "Warnung: Wächter-Lebenszeichen (Gerät online)");

        // The blocked domain receives a real IP at code 0, so the filter test is red and the
        // summary names only that criterion.
        var rot = await Kind(K(ft => ft.Gesperrt.Add(new TestDomain { Domain = "x.example" })), Mock(), (_, _, _) => Task.FromResult(A(0, "1.2.3.4")), relay: Relay(gruenStatus));
        check("Gesamttext Rot: 'ACHTUNG – verifizierter Fehler: ' mit den roten Kriterien", () =>
            rot.Gesamt == Ampel.Rot && rot.Zusammenfassung == $"ACHTUNG – verifizierter Fehler: {WebTitel}");

        // Without a relay, the heartbeat and the relay-dependent criteria are grey, so the overall
        // result is grey. The summary lists every mandatory criterion that is not green, starting
        // with the heartbeat, and leaves out the green server and filter criteria.
        var grau = await Kind(k, Mock(), DohGesamt);
        check("Gesamttext Grau: 'Unbekannt – nicht nachgewiesen: ' mit den Pflichtkriterien, die nicht gruen sind (Lebenszeichen, Windows-Kriterien), nicht den gruenen", () =>
            grau.Gesamt == Ampel.Grau
            && grau.Zusammenfassung.StartsWith("Unbekannt – nicht nachgewiesen: Wächter-Lebenszeichen (Gerät online), ")
            && grau.Zusammenfassung.Contains("Programmsperre (AppLocker)")
            && !grau.Zusammenfassung.Contains("Kinderserver-Schutz") && !grau.Zusammenfassung.Contains(WebTitel));
    }

    // ----- 7. Sicherheit der Konfiguration -----------------------------------

    private static void Konfiguration(Action<string, Func<bool>> check)
    {
        // Defaults of a bare Konfig: port, a 30-minute freshness window, the public API base, the
        // beta flag off, and all lists empty.
        check("Konfig-Vorgaben: Port 5077, Filtertest 30 Min. aktiv, AdGuard-Basis api.adguard-dns.io, ProKindBeta aus, leere Listen", () =>
        {
            var k = new Konfig();
            return k is { Port: 5077, Kinder.Count: 0, Eltern.Count: 0, Filtertest.AktivMinuten: 30,
                    AdGuard.ApiBase: "https://api.adguard-dns.io", AdGuard.ProKindBeta: false }
                && k.Filtertest.Gesperrt.Count == 0 && k.Filtertest.SafeSearch.Count == 0 && k.Filtertest.Erlaubt.Count == 0;
        });

        // Unset text fields default to "" and optional fields to null, which the duplicate and
        // mapping rules below rely on.
        check("Konfig-Vorgaben: Kind und Eltern ohne Angaben haben leere Namen/Geraete und keine Seriennummer", () =>
        {
            var kind = new KindKonfig();
            var eltern = new ElternKonfig();
            var testdomain = new TestDomain();
            return kind is { Name: "", AdGuardGeraet: "", Action1Endpunkt: "", RelayGeraet: null, Action1Seriennummer: null }
                && eltern is { Name: "", AdGuardGeraet: "", ServerId: "", ServerName: "", Action1Seriennummer: null }
                && testdomain is { Domain: "", ErwarteteIp: null };
        });

        // Fallback order for the name is new name, then old name, then "Kinderserver". For the id
        // it is new id, then old id, then "". A new value always wins over an old one.
        check("AdGuardKonfig: Kinderserver-Name faellt auf den alten Namen, dann auf 'Kinderserver' zurueck; die ID auf die alte ID, dann auf ''", () =>
            new AdGuardKonfig().KinderServerName == "Kinderserver"
            && new AdGuardKonfig { AltServerName = "Alt" }.KinderServerName == "Alt"
            && new AdGuardKonfig { AltServerName = "Alt", KinderServerName = "Neu" }.KinderServerName == "Neu"
            && new AdGuardKonfig().KinderServerId == ""
            && new AdGuardKonfig { AltServerId = "alt1" }.KinderServerId == "alt1"
            && new AdGuardKonfig { AltServerId = "alt1", KinderServerId = "neu1" }.KinderServerId == "neu1");

        // Assigning null through the setters must not count as a new value, so the getters keep
        // falling back.
        check("AdGuardKonfig: null-Zuweisung gilt als leer (Name/ID) und wird nicht als neue ID gezaehlt", () =>
        {
            var ak = new AdGuardKonfig { AltServerId = "alt1" };
            ak.KinderServerId = null;
            // With no old name set, the name reads as the default. The old id stays in effect
            // because the null new id is treated as empty.
            ak.KinderServerName = null;
            // KinderServerName faellt ohne alten Namen auf den Default; die alte ID bleibt massgebend.
            return ak.KinderServerId == "alt1" && ak.KinderServerName == "Kinderserver";
        });

        // An empty child server id on an otherwise default configuration must produce exactly one
        // message.
        var leer = KonfigPruefung.Fehler(new Konfig { AdGuard = new AdGuardKonfig { KinderServerId = "" } });
        check("KonfigPruefung: leere Kinderserver-ID -> genau 'KinderServerId fehlt.'", () =>
            leer.Contains("KinderServerId fehlt.") && leer.Count == 1);

        // Der Kinderserver ist zugleich der Server eines Eltern-Eintrags (Gross/Klein egal).
        var mehrere = new Konfig
        {
            AdGuard = new AdGuardKonfig { KinderServerId = "22556fdc" },
            Eltern = [new ElternKonfig { Name = "Greta", ServerId = "aaaaaaaa", AdGuardGeraet = "GretaPC" },
                      new ElternKonfig { Name = "Lorrevio", ServerId = "22556FDC", AdGuardGeraet = "LorrevioPC" }],
        };
        // Only the second parent's server id matches the child server, and only after ignoring
        // case. The check is that this one match is reported.
        check("KonfigPruefung: ist NUR EIN Eltern-Server der Kinderserver (zweiter von zwei, Gross/Klein egal), wird das gemeldet", () =>
            KonfigPruefung.Fehler(mehrere).Contains("KinderServerId 22556fdc ist ein Eltern-Server – Kinderaktionen dürfen dort nie schreiben."));

        // A new and an old id that differ are reported as a contradiction, using the old setting
        // name in the message.
        var widerspruch = KonfigPruefung.Fehler(new Konfig { AdGuard = new AdGuardKonfig { KinderServerId = "22556fdc", AltServerId = "dc163d4f" } });
        check("KonfigPruefung: widerspruechliche alte/neue ID -> Text 'KinderServerId und SpanienServerId (alter Name) widersprechen sich.'", () =>
            widerspruch.Contains("KinderServerId und SpanienServerId (alter Name) widersprechen sich."));

        // Kinderserver versehentlich als Spanien konfiguriert, Geraet/Seriennummer vertauscht,
        // Kind doppelt, Geraet doppelt, Seriennummer doppelt - jeder mit eigenem Text.
        var vertauscht = new Konfig
        {
            AdGuard = new AdGuardKonfig { KinderServerId = "elternserver-id" },
            Kinder =
            [
                new KindKonfig { Name = "Bratatra", AdGuardGeraet = "geraet-id-2", Action1Seriennummer = "SN-KIND-2" },
                new KindKonfig { Name = "bratatra ", AdGuardGeraet = "geraet-id-2", Action1Seriennummer = "SN-KIND-2" },
            ],
        };
        // Two children whose names differ only in case and a trailing space share a device and a
        // serial number. Each rule must report its own message, and the name duplicate shows that
        // names are compared without case or surrounding spaces.
        var z = KonfigPruefung.Fehler(vertauscht);
        check("FamilienZuordnung: Spanien als Kinderserver, vertauschtes Geraet und vertauschte Seriennummer, doppeltes Kind, doppeltes Geraet, doppelte Seriennummer - je mit eigenem Text", () =>
            z.Contains("KinderServerId elternserver-id ist der Spanien-Server (Eltern) – nie Ziel von Kinderaktionen.")
            && z.Contains("AdGuard-Gerät „geraet-id-2“ gehört Lea, ist aber Bratatra zugeordnet (vertauscht).")
            && z.Contains("Action1-Seriennummer SN-KIND-2 gehört Lea, ist aber Bratatra zugeordnet (vertauscht).")
            && z.Contains("Kind „Bratatra“ ist doppelt eingetragen.")
            && z.Contains("AdGuard-Gerät „geraet-id-2“ ist doppelt zugeordnet (Bratatra, bratatra ).")
            && z.Contains("Action1-Seriennummer SN-KIND-2 ist doppelt zugeordnet (Bratatra, bratatra )."));

        // Distinct names, devices and serial numbers, with the parent on its own server, form a
        // valid mapping.
        var richtig = new Konfig
        {
            AdGuard = new AdGuardKonfig { KinderServerId = "22556fdc" },
            Kinder =
            [
                new KindKonfig { Name = "Bratatra", AdGuardGeraet = "Bratatra", Action1Seriennummer = "DSAD032548" },
                new KindKonfig { Name = "Welrovel", AdGuardGeraet = "Welrovel", Action1Seriennummer = "DSAK025944" },
            ],
            Eltern = [new ElternKonfig { Name = "Lorrevio", AdGuardGeraet = "Lorrevio", ServerId = "dc163d4f", Action1Seriennummer = "DSBR004791" }],
        };
        // A valid mapping must produce an empty list.
        var sauber = KonfigPruefung.Fehler(richtig);
        check("FamilienZuordnung: korrekte Zuordnung (inkl. Seriennummern) -> keine Meldung", () => sauber.Count == 0);
    }

    // ----- Fakes -------------------------------------------------------------

    /// <summary>AdGuard-Fake: liefert den gegebenen Server, ein Kindergeraet und das
    /// Protokoll aus <c>log</c>; kann beim Server oder ab einem bestimmten
    /// Protokollaufruf eine Ausnahme werfen.</summary>
    private sealed class FakeAdGuard : IAdGuardLesen
    {
        /// <summary>
        /// Server returned by KinderServer; null simulates a server that was not found.
        /// </summary>
        private readonly Server? server;
        /// <summary>
        /// Builds the log for each call from the nurGesperrt flag. When null, every log call
        /// returns an empty list.
        /// </summary>
        private readonly Func<bool, List<LogEintrag>>? log;
        /// <summary>
        /// When set, KinderServer throws it instead of returning the server.
        /// </summary>
        public Exception? ServerFehler;
        /// <summary>
        /// When set, Protokoll throws it, on every call or from the call given by FehlerAbAufruf
        /// onward.
        /// </summary>
        public Exception? ProtokollFehler;
        /// <summary>
        /// Counts every Protokoll call on this instance, including calls that throw, because the
        /// increment comes before the failure test.
        /// </summary>
        public int ProtokollAufrufe;
        /// <summary>
        /// Null means fail on every call; n means fail from the n-th call on, counting from 1.
        /// </summary>
        public int? FehlerAbAufruf;

        /// <summary>
        /// Only server and log are fixed here. The error settings are public fields set through
        /// object initializers.
        /// </summary>
        public FakeAdGuard(Server? server, Func<bool, List<LogEintrag>>? log = null)
        {
            this.server = server;
            this.log = log;
        }

        /// <summary>
        /// Not async, so a set ServerFehler is thrown directly at the call rather than returned as
        /// a faulted Task.
        /// </summary>
        public Task<Server?> KinderServer(CancellationToken ct)
        {
            if (ServerFehler is not null)
                throw ServerFehler;
            return Task.FromResult(server);
        }

        /// <summary>
        /// Always returns one device whose id ends the DoH endpoint and whose name matches the
        /// child in K, assigned to the baseline server id.
        /// </summary>
        public Task<List<Geraet>> Geraete(CancellationToken ct)
            => Task.FromResult(new List<Geraet> { new("mock-bratatra", "Bratatra", "WINDOWS", "22556fdc") });

        /// <summary>
        /// Device id and time range are ignored; only nurGesperrt selects which list is returned.
        /// </summary>
        public Task<List<LogEintrag>> Protokoll(string geraetId, DateTimeOffset von, DateTimeOffset bis, bool nurGesperrt, CancellationToken ct)
        {
            ProtokollAufrufe++;
            // With FehlerAbAufruf 2: call 1 sets the counter to 1, which is below 2, so it passes.
            // Call 2 reaches 2 and throws, and every later call throws as well.
            if (ProtokollFehler is not null && (FehlerAbAufruf is null || ProtokollAufrufe >= FehlerAbAufruf))
                throw ProtokollFehler;
            // Passes the blocked-only flag to the log function and falls back to an empty list
            // when none is given.
            return Task.FromResult(log?.Invoke(nurGesperrt) ?? new List<LogEintrag>());
        }
    }

    /// <summary>AdGuard-Fake mit Eltern-API: merkt sich den gefragten Eltern-Namen und
    /// liefert einen gruenen Status.</summary>
    private sealed class ElternAdGuard : IAdGuardLesen, IAdGuardElternLesen
    {
        /// <summary>
        /// Forwards all base reads to a FakeAdGuard on the baseline server, so server, device and
        /// log behave exactly as in the other cases.
        /// </summary>
        private readonly FakeAdGuard inner = new(Gut);
        /// <summary>
        /// Name from the most recent parent query. It stays null if the service never asks.
        /// </summary>
        public string? Gefragt;

        public Task<Server?> KinderServer(CancellationToken ct) => inner.KinderServer(ct);

        public Task<List<Geraet>> Geraete(CancellationToken ct) => inner.Geraete(ct);

        public Task<List<LogEintrag>> Protokoll(string geraetId, DateTimeOffset von, DateTimeOffset bis, bool nurGesperrt, CancellationToken ct)
            => inner.Protokoll(geraetId, von, bis, nurGesperrt, ct);

        /// <summary>
        /// Records the parent's name and returns a green status with no criteria and null counters.
        /// Its summary text lets the check confirm it replaced the placeholder.
        /// </summary>
        public Task<KindStatus> ElternGeraet(ElternKonfig e, CancellationToken ct)
        {
            Gefragt = e.Name;
            return Task.FromResult(new KindStatus(e.Name, Ampel.Gruen, "aus der Eltern-API", [], null, null));
        }
    }
}
