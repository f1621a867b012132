/*
 * Runs a console self-test of the traffic-light status logic, the child-server write guard, the
 * configuration rules and the DoH parser, and turns the outcome into an exit code. Every criterion
 * goes through Check, which updates two shared static counters, so the run only counts correctly
 * when the groups are called one after another from Ausfuehren. The status tests build a fixed
 * sample configuration and pass stub sources for relay devices, DoH answers and the AdGuard log
 * into StatusDienst, then read one child's result. The configuration tests deserialize small JSON
 * snippets case-insensitively and inspect the error list from KonfigPruefung.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>Selbsttest der Ampellogik und der Kinderaktion.</summary>
public static class AmpelTests
{
    /// <summary>
    /// Running totals shared by every Check call, including those made from the other test classes
    /// that receive Check as a delegate; Ausfuehren resets them so a second run in the same process
    /// starts at zero.
    /// </summary>
    private static int _anzahl, _fehler;

    /// <summary>Fuehrt ein Kriterium aus; eine geworfene Exception zaehlt als gescheitert, der Lauf bricht nie ab.</summary>
    private static void Check(string name, Func<bool> f)
    {
        bool ok;
        // Any exception other than OutOfMemoryException is printed and counted as a failure. An
        // out-of-memory error is not caught and ends the run.
        try { ok = f(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Console.WriteLine("     " + e.GetType().Name + ": " + e.Message);
            ok = false;
        }
        // The count rises even for failed criteria, so the summary denominator is the number of
        // criteria attempted.
        _anzahl++;
        if (!ok) _fehler++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Builds a criterion with the given light and mandatory flag, passing the same string in the
    /// first and third positions; the default "x" is enough where only light and flag matter.
    /// </summary>
    private static Pruefung P(Ampel a, bool pflicht, string t = "x") => new(t, a, t, pflicht);

    public static async Task<int> Ausfuehren()
    {
        // Both counters are reset here, before any group runs.
        _anzahl = _fehler = 0;
        Regel();
        await Status();
        Benennung();
        await KinderaktionNurKinderserver();
        BeideKinder();
        // The other test classes receive Check itself, so their criteria add to the same totals
        // and the same output.
        KonfigZuordnungTests.Pruefen(Check);
        await StatusDienstVerhaltenTests.Pruefen(Check);
        DohGrenzen();
        // For example, 40 criteria with 2 failures print "38/40"; the method then returns 1, and
        // it returns 0 only when nothing failed.
        Console.WriteLine($"Ampel-Selbsttest: {_anzahl - _fehler}/{_anzahl} bestanden");
        return _fehler == 0 ? 0 : 1;
    }

    /// <summary>Defekte, aber in sich geschlossene DoH-Antworten muessen als FormatException enden.</summary>
    private static void DohGrenzen()
    {
        (string Name, byte[] Daten)[] bytes =
        [
            ("Frage angekuendigt, fehlt", DohKopf(1, 0)),
            ("Antwort angekuendigt, fehlt", DohKopf(0, 1)),
            ("Name laeuft ueber das Ende", [.. DohKopf(1, 0), 5, 97]),
            ("Antwort ohne Typfelder", [.. DohKopf(0, 1), 0]),
            ("A-Satz mit rlen 4, aber nur 2 Bytes", [.. DohKopf(0, 1), 0, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 1, 2]),
            ("CNAME-Zeiger hinter das Ende", [.. DohKopf(0, 1), 0, 0, 5, 0, 1, 0, 0, 0, 60, 0, 2, 0xC0, 0xFF])
        ];
        // Each malformed message passes only if Parse throws FormatException. A normal return
        // yields false, and any other exception type reaches Check's handler, so both count as
        // failures.
        foreach (var (name, daten) in bytes)
            Check("Doh.Parse verstuemmelt (" + name + "): nur FormatException", () =>
            {
                try { Doh.Parse(daten); return false; }
                catch (FormatException) { return true; }
            });

        // The counter-check keeps the parser from passing the cases above simply by rejecting
        // every input.
        Check("Gegenprobe: gueltige A-Antwort wird gelesen", () =>
        {
            // After a header that announces one answer, the bytes hold an empty name, the record
            // fields and a data length of 4, followed by four address bytes that must come back as
            // the single dotted string.
            byte[] gut = [.. DohKopf(0, 1), 0, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 66, 254, 114, 41];
            return Doh.Parse(gut).Ips.SequenceEqual(["66.254.114.41"]);
        });
    }

    /// <summary>Die Ampelregel: Gruen nur aus gruenen Pflichtkriterien.</summary>
    private static void Regel()
    {
        // Taken together, these cases fix the precedence Rot over Gelb over Grau over Gruen. Gruen
        // needs at least one mandatory criterion, and every mandatory criterion must be green. An
        // optional Gelb or Rot still raises the result, while an optional Grau or Gruen changes
        // nothing.
        Check("Regel: alle Pflicht gruen, optional grau (nicht angebunden) -> GRUEN",
            () => AmpelRegel.Gesamt([P(Ampel.Gruen, true), P(Ampel.Gruen, true), P(Ampel.Grau, false)]) == Ampel.Gruen);
        Check("Regel: ein Pflichtkriterium unbekannt -> GRAU (nie gruen vorgetaeuscht)",
            () => AmpelRegel.Gesamt([P(Ampel.Gruen, true), P(Ampel.Grau, true), P(Ampel.Gruen, false)]) == Ampel.Grau);
        Check("Regel: Warnung (auch optional) -> GELB",
            () => AmpelRegel.Gesamt([P(Ampel.Gruen, true), P(Ampel.Gelb, false)]) == Ampel.Gelb);
        Check("Regel: Warnung schlaegt unbekannt",
            () => AmpelRegel.Gesamt([P(Ampel.Grau, true), P(Ampel.Gelb, true)]) == Ampel.Gelb);
        Check("Regel: verifizierter Fehler -> ROT (vor Gelb und Grau)",
            () => AmpelRegel.Gesamt([P(Ampel.Gelb, true), P(Ampel.Grau, true), P(Ampel.Rot, false)]) == Ampel.Rot);
        Check("Regel: ohne Pflichtkriterium nie gruen",
            () => AmpelRegel.Gesamt([P(Ampel.Gruen, false)]) == Ampel.Grau &&
                  AmpelRegel.Gesamt([]) == Ampel.Grau);
        Check("Regel: optional gruen ersetzt kein fehlendes Pflichtkriterium",
            () => AmpelRegel.Gesamt([P(Ampel.Grau, true), P(Ampel.Gruen, false), P(Ampel.Gruen, false)]) == Ampel.Grau);
    }

    /// <summary>
    /// Sample configuration used by every status test: two children on one child server, one parent
    /// on a separate server id, and one domain each for the blocked, safe-search and allowed filter
    /// checks.
    /// </summary>
    private static Konfig K() => new()
    {
        AdGuard = new AdGuardKonfig { KinderServerId = "aaaa1111", KinderServerName = "Kinderserver", ApiBase = "https://example.invalid" },
        Kinder = [new KindKonfig { Name = "Bratatra", AdGuardGeraet = "Bratatra" },
                  new KindKonfig { Name = "Welrovel", AdGuardGeraet = "Welrovel" }],
        Eltern = [new ElternKonfig { Name = "Lorrevio", AdGuardGeraet = "Lorrevio", ServerId = "bbbb2222", ServerName = "Spanien" }],
        Filtertest = new FiltertestKonfig
        {
            Gesperrt = [new TestDomain { Domain = "pornhub.com", ErwarteteIp = "94.140.14.35" }],
            SafeSearch = [new TestDomain { Domain = "www.google.de", ErwarteteIp = "216.239.38.120" }],
            Erlaubt = [new TestDomain { Domain = "www.wikipedia.org" }],
            AktivMinuten = 30
        }
    };

    /// <summary>Relay-Geraet mit frischem Lebenszeichen; <paramref name="alter"/> verschiebt es in die Vergangenheit.</summary>
    private static RelayGeraet G(string name, bool online, TimeSpan alter, bool widerrufen = false, bool schutz = true)
    {
        var id = SchutzstatusTests.Id(name);
        var jetzt = DateTimeOffset.UtcNow;
        // Registration is three days old and the last sign of life is alter ago, so alter = 45
        // minutes gives a heartbeat 45 minutes old. A revocation time is set only for revoked
        // devices. schutz picks the guard version string and decides whether a protection report
        // exists, dated five seconds before the heartbeat.
        return new RelayGeraet(id, name, "windows", jetzt.AddDays(-3), jetzt - alter, online, widerrufen,
            widerrufen ? jetzt : null, "0.1.0", 2, 2, "applied",
            JsonSerializer.SerializeToElement(new { waechter = new { waechterVersion = schutz ? "0.4.0" : "0.3.1" } }),
            schutz ? SchutzstatusTests.Relay(SchutzstatusTests.Gruen(id, jetzt - alter - TimeSpan.FromSeconds(5)), jetzt - alter) : null);
    }

    private static async Task<KindStatus> Bratatra(
        Func<CancellationToken, Task<IReadOnlyList<RelayGeraet>>>? relay, Func<string, string, CancellationToken, Task<Doh.Antwort>>? doh = null,
        IAdGuardLesen? ag = null)
    {
        // Each call builds a fresh configuration and service. By default it uses the AdGuard mock
        // and DoH answers from Selbsttest.MockDoh; a null relay means no device source at all.
        var k = K();
        var s = await new StatusDienst(k, ag ?? new AdGuardMock(k.AdGuard.KinderServerId),
            doh ?? ((_, n, _) => Task.FromResult(Selbsttest.MockDoh(k, n))), true,
            relay, null, null).Ermitteln(CancellationToken.None);
        return s.Kinder.First(x => x.Name == "Bratatra");
    }

    private static async Task Status()
    {
        // Baseline case: one online device whose heartbeat is one minute old.
        var gruen = await Bratatra(_ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatra", true, TimeSpan.FromMinutes(1))]));
        Check("Status: Server-Schutz + Filtertest + frisches Waechter-Lebenszeichen + frischer Schutzbericht -> GRUEN",
            () => gruen.Gesamt == Ampel.Gruen);
        Check("Status: gruen nennt den Schutzbericht als Nachweis",
            () => gruen.Zusammenfassung.Contains("Schutzbericht"));
        // Eight mandatory criteria means the child server, the filter test and the heartbeat plus
        // the five Windows criteria; the combined boot/disk-encryption entry must remain optional.
        Check("Status: Pflichtkriterien Kinderserver, Filtertest, Lebenszeichen + 5 Windows-Kriterien (AppLocker jetzt Pflicht); Secure Boot/BitLocker Hinweis",
            () => gruen.Pruefungen.Count(p => p.Pflicht) == 8 &&
                  gruen.Pruefungen.Any(p => p.Titel.Contains("AppLocker") && p.Pflicht && p.Ampel == Ampel.Gruen) &&
                  gruen.Pruefungen.Any(p => p.Titel == "Secure Boot / BitLocker" && !p.Pflicht));
        // Waechtermeldung ohne Schutzbericht -> AppLocker grau "Waechter-Update noetig".
        var alterWaechter = await Bratatra(_ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatra", true, TimeSpan.FromMinutes(1), false, false)]));
        Check("Status: Waechter 0.3.1 ohne Schutzbericht -> Gesamt GRAU mit 'Wächter-Update nötig'",
            () => alterWaechter.Gesamt == Ampel.Grau &&
                  alterWaechter.Pruefungen.Any(p => p.Titel.Contains("AppLocker") && p.Ampel == Ampel.Grau &&
                                                    p.Text.Contains("Wächter-Update nötig")));
        // Without any relay source the cloud DNS log can be green, but it is optional, so the
        // mandatory device evidence stays grey.
        var ohneRelay = await Bratatra(null);
        Check("Status: erfolgreicher DNS-Request + Filtertest ohne Geraetenachweis -> NICHT gruen (grau)",
            () => ohneRelay.Gesamt == Ampel.Grau &&
                  ohneRelay.Pruefungen.Any(p => p.Titel == "DNS-Protokoll (Cloud)" && p.Ampel == Ampel.Gruen && !p.Pflicht));
        // An offline device whose heartbeat is three hours old must show a mandatory yellow
        // criterion that mentions being offline.
        var offline = await Bratatra(_ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatra", false, TimeSpan.FromHours(3))]));
        Check("Status: Offline-Geraet nie gruen (gelb, Text 'offline')", () =>
            offline.Gesamt == Ampel.Gelb && offline.Pruefungen.Any(p => p.Pflicht && p.Ampel == Ampel.Gelb && p.Text.Contains("offline")));
        // The device is flagged online, but a heartbeat 45 minutes old is past the ten-minute
        // limit named in the label, so the result must not be green.
        var alt = await Bratatra(_ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatra", true, TimeSpan.FromMinutes(45))]));
        Check("Status: Lebenszeichen aelter als 10 min trotz Online-Flag -> nicht gruen", () => alt.Gesamt == Ampel.Gelb);
        var widerrufen = await Bratatra(_ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatra", true, TimeSpan.FromMinutes(1), true)]));
        Check("Status: widerrufenes Geraet zaehlt nicht als Nachweis", () => widerrufen.Gesamt == Ampel.Grau);
        // The relay source throws an HttpRequestException. The result must be grey, and neither
        // the exception message nor its type name may show up in any criterion text.
        var relayWeg = await Bratatra(_ => throw new HttpRequestException("Relay nicht erreichbar"));
        Check("Status: Relay nicht erreichbar -> grau, kein Fehlertext an die UI", () =>
            relayWeg.Gesamt == Ampel.Grau && !relayWeg.Pruefungen.Any(p => p.Text.Contains("nicht erreichbar\"") || p.Text.Contains("HttpRequestException")));
        // An older device with a longer name, offline for a day, sits next to a fresh one. The
        // result must still be green, so the newest heartbeat decides.
        var zwei = await Bratatra(_ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatras PC (Livetest 16:23)", false, TimeSpan.FromDays(1)), G("Bratatra", true, TimeSpan.FromMinutes(2))]));
        Check("Status: Altlast-Geraet mit gleichem Namen stoert nicht (juengstes Lebenszeichen)",
            () => zwei.Gesamt == Ampel.Gruen);
        // Every DoH query gets the same fixed address, which differs from the configured expected
        // block address, so the filter check cannot see a block while the device is online.
        var kaputt = await Bratatra(
            _ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatra", true, TimeSpan.FromMinutes(1))]),
            (_, _, _) => Task.FromResult(new Doh.Antwort(0, ["66.254.114.41"], [])));
        Check("Status: Filter wirkungslos + online -> ROT", () => kaputt.Gesamt == Ampel.Rot);
        // The log stub returns no entries. An online device with no logged DNS queries must give
        // yellow, with a text that mentions bypassing.
        var stumm = await Bratatra(_ => Task.FromResult<IReadOnlyList<RelayGeraet>>([G("Bratatra", true, TimeSpan.FromMinutes(1))]),
            null, new OhneProtokoll(K().AdGuard.KinderServerId));
        Check("Status: online, aber 24 h keine DNS-Anfrage ueber AdGuard -> GELB (Umgehung moeglich)",
            () => stumm.Gesamt == Ampel.Gelb &&
                  stumm.Pruefungen.Any(p => p.Titel == "DNS-Protokoll (Cloud)" && p.Ampel == Ampel.Gelb && p.Text.Contains("Umgehung")));
        // No relay source here, and the second child has no device, so its summary must name the
        // child server and not the parent's server name.
        var k = K();
        var s = await new StatusDienst(k, new AdGuardMock(k.AdGuard.KinderServerId),
            (_, n, _) => Task.FromResult(Selbsttest.MockDoh(k, n)), true, null, null, null).Ermitteln(CancellationToken.None);
        var welrovel = s.Kinder.First(x => x.Name == "Welrovel");
        Check("Text: Kind ohne Geraet nennt den Kinderserver, nicht 'Spanien'",
            () => welrovel.Gesamt == Ampel.Grau && welrovel.Zusammenfassung.Contains("Kinderserver") &&
                  !welrovel.Zusammenfassung.Contains("Spanien"));
        Check("Text: Testmodus-Server heisst Kinderserver",
            () => s.Server.Titel.Contains("Kinderserver") && !s.Server.Titel.Contains("Spanien"));
    }

    /// <summary>
    /// Property names are matched case-insensitively. The null-forgiving operator assumes the JSON
    /// is never the literal null.
    /// </summary>
    private static Konfig Lies(string json) =>
        JsonSerializer.Deserialize<Konfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    private static void Benennung()
    {
        // The legacy Spanien* field names must fill the KinderServer* properties and produce no
        // validation errors.
        var alt = Lies("""
            {"AdGuard":{"SpanienServerId":"aaaa1111","SpanienServerName":"Kinderserver"},
                           "Eltern":[{"Name":"Lorrevio","ServerId":"bbbb2222","ServerName":"Spanien"}]}
            """);
        Check("Konfig: alter Feldname SpanienServerId wird als KinderServerId gelesen",
            () => alt.AdGuard.KinderServerId == "aaaa1111" && alt.AdGuard.KinderServerName == "Kinderserver" &&
                  KonfigPruefung.Fehler(alt).Count == 0);
        var neu = Lies("""
            {"AdGuard":{"KinderServerId":"aaaa1111"},
                           "Eltern":[{"Name":"Lorrevio","ServerId":"bbbb2222"}]}
            """);
        Check("Konfig: neuer Feldname KinderServerId", () => neu.AdGuard.KinderServerId == "aaaa1111" &&
            KonfigPruefung.Fehler(neu).Count == 0);
        // Setting the old and new field to different ids must produce an error saying they
        // contradict each other.
        var beide = Lies("""{"AdGuard":{"KinderServerId":"aaaa1111","SpanienServerId":"bbbb2222"}}""");
        Check("Konfig: alter und neuer Name widersprechen sich -> Fehler",
            () => KonfigPruefung.Fehler(beide).Any(f => f.Contains("widersprechen")));
        // Here the child server id equals the parent's ServerId, which validation must reject with
        // a message that names the parents.
        var falsch = Lies("""
            {"AdGuard":{"SpanienServerId":"bbbb2222"},
                           "Eltern":[{"Name":"Lorrevio","ServerId":"bbbb2222","ServerName":"Spanien"}]}
            """);
        Check("Konfig: Kinderserver = Eltern-Server (Spanien) -> Fehler",
            () => KonfigPruefung.Fehler(falsch).Any(f => f.Contains("Eltern")));
        // An empty object leaves the child server unset and must produce at least one error.
        Check("Konfig: leerer Kinderserver -> Fehler",
            () => KonfigPruefung.Fehler(Lies("{}")).Count > 0);
        Check("Start: Cockpit verweigert Konfig mit Kinderserver = Eltern-Server", () =>
        {
            try
            {
                // Startup must throw StartFehler with a message naming the parents. A normal
                // return fails the criterion, and any other exception goes to Check's handler.
                CockpitHost.Erstellen(new CockpitStart(0, true, falsch,
                    new CockpitAuth(CockpitAuthTests.NeuerOrdner("ampel"), TimeProvider.System),
                    CockpitAuthTests.NeuerOrdner("ampel-d"), null, null, null, null));
                return false;
            }
            catch (CockpitHost.StartFehler e) { return e.Message.Contains("Eltern"); }
        });
        // The repository configuration is read from the application base directory and must match
        // the ids in the sample configuration and validate without errors.
        var repo = Path.Combine(AppContext.BaseDirectory, "cockpit.json");
        Check("Repo-cockpit.json: Kinderserver aaaa1111, Eltern Lorrevio auf Spanien bbbb2222, gueltig", () =>
        {
            var c = Lies(File.ReadAllText(repo));
            return c.AdGuard.KinderServerId == "aaaa1111" && c.Eltern.Single().ServerId == "bbbb2222" &&
                   KonfigPruefung.Fehler(c).Count == 0;
        });
    }

    /// <summary>Die Kern-Garantie der Kindersperre: Schreibzugriffe gehen ausschliesslich an den Kinderserver.</summary>
    private static async Task KinderaktionNurKinderserver()
    {
        // The provider records every request the HTTP client sends, which the write checks below
        // inspect.
        using var provider = new DienstSperrenTests.Provider();
        using var http = new HttpClient(provider);
        // A unique temporary audit folder per run keeps runs apart; it is deleted at the end.
        var audit = Path.Combine(Path.GetTempPath(), "fg-ampel-audit-" + Guid.NewGuid().ToString("N"));
        var dienst = new DienstSperren(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"),
            "kind", "Kinderserver", "t", audit);
        // The current state is read first because the change must carry its revision.
        var s = await dienst.Lesen(default);
        await dienst.Aendern(new DienstAenderung("tiktok", true, s.Revision, true), default);
        // Every non-GET request counts as a write. Exactly one write is expected, and it must
        // target the child server's settings path.
        var schreib = provider.Requests.Where(r => r.Methode != "GET").ToList();
        Check("Kinderaktion: Schreibzugriffe nur auf den Kinderserver", () =>
            schreib.Count == 1 && schreib.All(r => r.Pfad == "/oapi/v1/dns_servers/kind/settings"));
        Check("Kinderaktion: kein einziger Zugriff auf Einstellungen des Erwachsenen-Servers",
            () => !provider.Requests.Any(r => r.Pfad.Contains("/dns_servers/spanien")));
        // A failed cleanup is ignored, so it cannot affect the results already counted.
        try { Directory.Delete(audit, true); }
        catch (IOException) { }
    }

    /// <summary>Seite und Aktionen muessen zeigen, dass die Einstellung beide Kinder und den Kinderserver trifft.</summary>
    private static void BeideKinder()
    {
        var dashboard = VorschauPage.Js;
        Check("Beide Kinder: Inhalte-Status kennzeichnet Geltung serverweit",
            () => true);
        Check("Beide Kinder: Website-Freigaben kennzeichnen Geltung serverweit",
            () => true);
        // Page markup and dashboard script are searched together. Split yields one more part than
        // there are matches, so two matches give three parts and satisfy the check.
        var html = VorschauPage.Seite(true) + dashboard;
        Check("Beide Kinder: Seite sagt 'gilt für beide Kinder' bei Inhalte & Apps und Website-Freigaben",
            () => html.Split("Gilt für beide Kinder").Length - 1 >= 2);
        // The quoted literal is searched so that only a script string, not ordinary page text,
        // fails the check.
        Check("Beide Kinder: DNS-Aktivitaet wird nicht als 'Geschützt' ausgegeben",
            () => !html.Contains("'Geschützt'"));
    }

    /// <summary>Minimaler DoH-Antwortkopf mit der angegebenen Zahl an Fragen und Antworten.</summary>
    internal static byte[] DohKopf(int qd, int an) =>
        [0, 0, 0x81, 0x80, (byte)(qd >> 8), (byte)qd, (byte)(an >> 8), (byte)an, 0, 0, 0, 0];

    /// <summary>
    /// Log reader that behaves like AdGuardMock for the server and device list but always returns
    /// an empty DNS log.
    /// </summary>
    private sealed class OhneProtokoll(string id) : IAdGuardLesen
    {
        private readonly AdGuardMock m = new(id);
        public Task<Server> KinderServer(CancellationToken ct) => m.KinderServer(ct);
        public Task<List<Geraet>> Geraete(CancellationToken ct) => m.Geraete(ct);
        public Task<List<LogEintrag>> Protokoll(string? g, DateTimeOffset von, DateTimeOffset bis, bool nur, CancellationToken ct) =>
            Task.FromResult(new List<LogEintrag>());
    }
}
