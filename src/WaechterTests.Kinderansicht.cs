/*
 * Tests for the child view of the Waechter, run in a fixed order by KinderansichtWeiter. The
 * connection, validity and activity tests each build a Waechter over fake system, channel and
 * display objects. They move it forward with Tick and simulated time, then assert through Check
 * against Uebersicht and Bereich. Some cases also read the JSON served by a WaechterSperrseite
 * started on the loopback address. Several fake objects are changed between checks without another
 * Tick, so those checks rely on the Waechter reading channel state on each query.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Das Kind-Bild im Waechter: Verbindungszeile aus dem Kanalzustand (+ Relay-Warteschlange),
/// vorgemerkte Bitten ohne Verbindung, die Aktivitaet der Woche und das Gueltigkeitswort je Bitte
/// (offen/abgelehnt -> nichts; genehmigt -> Extra-Zeit/Freigabe/Programm; vorbei -> abgelaufen;
/// Schlafenszeit als Grenze).
/// </summary>
public static partial class WaechterTests
{
    /// <summary>
    /// Awaits each async test before starting the next. Pages opened with await using are therefore
    /// disposed before the following test creates its own.
    /// </summary>
    private static async Task KinderansichtWeiter()
    {
        await KinderWocheImWaechter();
        await KinderArtenImWaechter();
        await KinderAktivitaetImWaechter();
        KinderGueltigkeitImWaechter();
        await KinderVerbindungImWaechter();
        await KinderKartenImWaechter();
    }

    /// <summary>
    /// Die Verbindungszeile der Kinderansicht. Der Waechter liest den Kanalzustand —
    /// testbar gegen einen fixen Zustand.
    /// </summary>
    private static async Task KinderVerbindungImWaechter()
    {
        // Kanalzustand -> Verbindung; nicht gekoppelt -> keine Angabe.
        var abbild = L("2026-11-04 14:05");
        // Only the Verbunden state gives a connected result. The other coupled states still pass
        // the given last-contact time through, while NichtGekoppelt gives null instead of a value.
        // The count 3 and the texts 'x' or 'widerrufen' do not change the outcome in these cases.
        string verbindungZiel = "Relay-Verbindung: Verbunden -> verbunden mit letztem Kontakt; "
                               + "Offline/Verbindet/Widerrufen -> nicht verbunden; nicht gekoppelt -> keine Angabe";
        // The comparisons use ==, so KanalVerbindung must compare by value; with reference
        // equality every case would be false.
        Check(verbindungZiel,
            RelayPolicyChannel.VerbindungAus(new RelayKanalStatus(RelayKanalLage.Verbunden, 0, TimeSpan.Zero, abbild, null))
                == new KanalVerbindung(true, abbild)
            && RelayPolicyChannel.VerbindungAus(new RelayKanalStatus(RelayKanalLage.Offline, 3, TimeSpan.Zero, abbild, "x"))
                == new KanalVerbindung(false, abbild)
            && RelayPolicyChannel.VerbindungAus(new RelayKanalStatus(RelayKanalLage.Verbindet, 0, TimeSpan.Zero, null, null))
                == new KanalVerbindung(false, null)
            && RelayPolicyChannel.VerbindungAus(new RelayKanalStatus(RelayKanalLage.Widerrufen, 0, TimeSpan.Zero, abbild, "widerrufen"))
                == new KanalVerbindung(false, abbild)
            && RelayPolicyChannel.VerbindungAus(new RelayKanalStatus(RelayKanalLage.NichtGekoppelt, 0, TimeSpan.Zero, null, null)) == null);

        // Relay-Warteschlange: erst in der Warteschlange (nicht uebermittelt), dann angekommen
        // (zugeordnet).
        var zustand = new RelayKanalZustand();
        // The id 'angekommen' is stored only as the value under the key 'relay-1'. Uebermittelt
        // therefore finds delivered requests by the mapped local id, not by the relay key.
        zustand.AnfragenOffen.Add(new ScreenTimeRequest { Id = "wartet" });
        zustand.AnfrageZuordnung["relay-1"] = "angekommen";
        string uebermitteltZiel = "Relay-Anfrage: in der Warteschlange -> nicht uebermittelt, "
                                 + "zugeordnet -> uebermittelt, unbekannt -> keine Angabe";
        // An id found in neither collection gives null. This keeps 'unknown' apart from 'queued,
        // not yet sent' (false).
        Check(uebermitteltZiel,
            RelayPolicyChannel.Uebermittelt(zustand, "wartet") == false
            && RelayPolicyChannel.Uebermittelt(zustand, "angekommen") == true
            && RelayPolicyChannel.Uebermittelt(zustand, "x") == null);

        // UmschaltKanal reicht Verbindung und Uebermittlung an den aktuellen Kanal durch.
        IPolicyChannel umschalt = new UmschaltKanal(new VerbindungsKanal(new FakeChannel())
        {
            Stand = new KanalVerbindung(true, abbild),
            Uebermittelt = { ["a"] = false },
        });
        // The Uebermittelt entry 'a' = false is added through a collection initializer on the
        // wrapped VerbindungsKanal. The wrapper must forward the query to it to return false
        // rather than null.
        string umschaltZiel = "Umschaltkanal reicht Verbindung und Uebermittlung an den aktuellen Kanal durch";
        Check(umschaltZiel,
            umschalt != null
            && umschalt.Verbindung() == new KanalVerbindung(true, abbild)
            && umschalt.AnfrageUebermittelt("a") == false);

        // Uebersicht: verbunden -> 'verbunden' mit letztem Kontakt 15:00; offline -> 'nicht
        // verbunden' mit 14:05; nie verbunden -> ohne letzten Kontakt.
        var kanal = new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 1)) };
        // The channel's Stand and the fake wall clock both sit at 15:00, so the last contact falls
        // on the current day and is shown as a bare time.
        var vk = new VerbindungsKanal(kanal) { Stand = new KanalVerbindung(true, L("2026-11-04 15:00")) };
        var system = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        var waechter = new Waechter(system, vk, new FakeAnzeige(), null,
            new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        // One Tick comes first. Every later check assigns vk.Stand and reads Uebersicht with no
        // Tick in between, so the connection line must be computed from the channel at query time.
        waechter.Tick();
        Check($"Verbindung online: Uebersicht 'verbunden', letzter Kontakt 15:00 ({waechter.Uebersicht().Verbindung})",
            waechter.Uebersicht().Verbindung == new KindVerbindung(true, "15:00"));

        // Same day as the clock at 15:00, so 14:05 is rendered without a day prefix.
        vk.Stand = new KanalVerbindung(false, L("2026-11-04 14:05"));
        Check($"Verbindung offline: nicht verbunden, letzter Kontakt '14:05' ({waechter.Uebersicht().Verbindung})",
            waechter.Uebersicht().Verbindung == new KindVerbindung(false, "14:05"));

        // A last contact on the previous calendar day gets the prefix 'gestern' in front of the
        // time.
        vk.Stand = new KanalVerbindung(false, L("2026-11-03 18:20"));
        Check("Verbindung offline seit gestern: letzter Kontakt 'gestern 18:20'",
            waechter.Uebersicht().Verbindung == new KindVerbindung(false, "gestern 18:20"));

        // Contacts older than yesterday are rendered as day and month followed by the time, e.g.
        // '30.10. 09:00'.
        vk.Stand = new KanalVerbindung(false, L("2026-10-30 09:00"));
        Check("Verbindung offline seit Tagen: letzter Kontakt '30.10. 09:00'",
            waechter.Uebersicht().Verbindung == new KindVerbindung(false, "30.10. 09:00"));

        // A null timestamp in Stand carries through as a KindVerbindung with no last contact,
        // still marked as not connected.
        vk.Stand = new KanalVerbindung(false, null);
        Check("Verbindung nie gehabt: nicht verbunden, ohne letzten Kontakt",
            waechter.Uebersicht().Verbindung == new KindVerbindung(false, null));

        // Ordnerkanal/Fake: kein Verbindungsbegriff -> Zeile entfaellt.
        const string ohne = "Kanal ohne Verbindungsbegriff (Ordnerkanal/Fake): keine Verbindungszeile";
        // Only the fourth element of Neu's tuple is used here. Tick's return value is checked only
        // for being non-null.
        var (_, _, _, einfach) = Neu(1, true, null, null);
        Check(ohne, einfach.Tick() != null && einfach.Uebersicht().Verbindung == null);

        // Vorgemerkte Zeit-Bitte ohne Verbindung: sichtbar in Uebersicht und Bereich, gar nicht
        // an den Kanal uebergeben; nach Wiederverbindung genau einmal nachgereicht, danach nicht
        // mehr vorgemerkt.
        var (system2, kanal2, _, waechter2) = Neu(1, true, null, null);
        // The game is started and given 90 seconds of running time before the channel goes
        // offline. The extra Tick at 111 lets the Waechter see the offline state before the
        // request is made.
        system2.Starte(Spiel, pid: 100, session: 2);
        waechter2.Tick();
        Lauf(system2, waechter2, TimeSpan.FromSeconds(90));
        kanal2.Offline = true;
        waechter2.Tick();
        // The returned request is kept so its Id can later be counted among the channel's
        // requests.
        ScreenTimeRequest bitte = waechter2.MehrZeitBitten();
        string vorgemerktZiel = "Zeit-Bitte offline: Uebersicht 'vorgemerkt', Anfrage in der Liste "
                               + "vorgemerkt, nicht beim Kanal";
        // While FakeChannel.Offline is set, the request is held by the Waechter alone, so the
        // channel's list stays empty.
        Check(vorgemerktZiel,
            waechter2.Uebersicht() is { AnfrageOffen: true, AnfrageVorgemerkt: true }
            && waechter2.Bereich().Anfragen[0] is { Art: "zeit", Vorgemerkt: true }
            && kanal2.Anfragen.Count == 0);

        // Two Ticks after reconnecting: the count of exactly one request with this Id then shows
        // the second Tick does not send it again.
        kanal2.Offline = false;
        waechter2.Tick();
        waechter2.Tick();
        string nachgereichtZiel = "Zeit-Bitte nach Wiederverbindung: genau einmal nachgereicht, "
                                  + "nicht mehr vorgemerkt";
        Check(nachgereichtZiel,
            kanal2.Anfragen.Count(a => a.Id == bitte.Id) == 1
            && waechter2.Uebersicht() is { AnfrageOffen: true, AnfrageVorgemerkt: false }
            && waechter2.Bereich().Anfragen[0].Vorgemerkt == false);

        // Das Relay-Feld: uebergeben aber noch nicht zugeordnet -> vorgemerkt; angekommen ->
        // nicht vorgemerkt.
        var kanal3 = new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 1)) };
        // Unlike kanal2, this FakeChannel is not put offline and accepts the request. Only the
        // VerbindungsKanal reports a lost connection, so 'pending' here must come from its
        // Uebermittelt map.
        var vk3 = new VerbindungsKanal(kanal3) { Stand = new KanalVerbindung(false, L("2026-11-04 14:05")) };
        var system3 = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        var w3 = new Waechter(system3, vk3, new FakeAnzeige(), null,
            new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        system3.Starte(Spiel, pid: 100, session: 2);
        w3.Tick();
        Lauf(system3, w3, TimeSpan.FromSeconds(90));
        ScreenTimeRequest unterwegs = w3.MehrZeitBitten();
        // Marking the id as not delivered simulates a request still waiting in the relay queue.
        // The check at 142 expects it to count as pending although kanal3 already holds it.
        vk3.Uebermittelt[unterwegs.Id] = false;
        Check("Zeit-Bitte im Relay-Warteschlange: vorgemerkt, obwohl an den Kanal uebergeben",
            w3.Uebersicht().AnfrageVorgemerkt && kanal3.Anfragen.Count == 1);
        // Both delivery and the connection are set, and Uebersicht is read without a Tick, so the
        // pending flag is derived on each query.
        vk3.Uebermittelt[unterwegs.Id] = true;
        vk3.Stand = new KanalVerbindung(true, L("2026-11-04 15:02"));
        Check("Zeit-Bitte beim Relay angekommen: nicht mehr vorgemerkt",
            !w3.Uebersicht().AnfrageVorgemerkt);

        // Programm-Bitte: eigene Art 'programm', vorgemerkt bis zur Uebermittlung.
        w3.Programme = new ProgrammSperren(new ProgrammListe(
            new List<ProgrammEintrag> { new("1", "c:/spiele/steam.exe", "steam.exe", ProgrammZustand.Gesperrt, null) },
            null, null));
        // ProgrammBitten returns a result whose Anfrage is the created request. Until the next
        // Tick it has not been handed to the channel, so it shows as pending.
        ScreenTimeRequest programmzeit = w3.ProgrammBitten("steam.exe").Anfrage;
        Check("Programm-Bitte vor dem naechsten Takt: vorgemerkt",
            w3.Bereich().Anfragen.First(a => a.Art == "programm").Vorgemerkt);
        // The Tick hands the program request on, and the map then marks it as arrived, so the
        // request of kind 'programm' is no longer pending.
        w3.Tick();
        vk3.Uebermittelt[programmzeit.Id] = true;
        Check("Programm-Bitte nach dem Takt und beim Relay: nicht vorgemerkt",
            !w3.Bereich().Anfragen.First(a => a.Art == "programm").Vorgemerkt);

        // Dieselben Angaben ueber die Kind-Seite ...
        vk3.Stand = new KanalVerbindung(false, L("2026-11-04 14:05"));
        // The connection and the queued state are reset so the page has a pending time request and
        // a 'not connected' line to report.
        vk3.Uebermittelt[unterwegs.Id] = false;
        // The page is started over w3 and disposed at the end of the method through await using.
        await using var seite = await WaechterSperrseite.StartenAsync(w3);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The JSON uses camelCase names for the same data that Uebersicht and Bereich expose, e.g.
        // letzterKontakt and anfrageVorgemerkt.
        using (var dok = JsonDocument.Parse(await http.GetStringAsync(seite.KindUrl() + "/status")))
        {
            var w = dok.RootElement;
            string seiteZiel = "kind/status: verbindung {verbunden false, letzterKontakt 14:05}, "
                               + "anfrageVorgemerkt true, anfragen[].vorgemerkt und gueltig";
            // For 'gueltig' only the presence of the property on the first request is checked, not
            // its value.
            Check(seiteZiel,
                w.TryGetProperty("verbindung", out var vbg) && vbg.ValueKind == JsonValueKind.Object
                && vbg.GetProperty("verbunden").GetBoolean() == false
                && vbg.GetProperty("letzterKontakt").GetString() == "14:05"
                && w.GetProperty("anfrageVorgemerkt").GetBoolean() == true
                && w.GetProperty("anfragen").EnumerateArray().Any(a => a.TryGetProperty("vorgemerkt", out var vg) && vg.GetBoolean())
                && w.GetProperty("anfragen")[0].TryGetProperty("gueltig", out _));
        }

        // ... und die Zeit-Bitte ueber die Kind-Seite ohne Verbindung.
        var (system4, kanal4, _, waechter4) = Neu(1, true, null, null);
        // Same offline setup as for waechter2, but this time the request is made through the
        // page's POST endpoint instead of MehrZeitBitten.
        system4.Starte(Spiel, pid: 100, session: 2);
        waechter4.Tick();
        Lauf(system4, waechter4, TimeSpan.FromSeconds(90));
        kanal4.Offline = true;
        waechter4.Tick();
        await using var seite4 = await WaechterSperrseite.StartenAsync(waechter4);
        var nachricht = new HttpRequestMessage(HttpMethod.Post, seite4.KindUrl() + "/mehr-zeit")
        {
            Content = new StringContent("{\"notiz\":\"\"}", Encoding.UTF8, "application/json"),
        };
        // The POST carries an Origin header naming the page's own loopback address and port, plus
        // the X-Waechter header.
        nachricht.Headers.Add("Origin", $"http://127.0.0.1:{seite4.Port}");
        nachricht.Headers.Add("X-Waechter", "1");
        // The response status is not checked; only the JSON body is parsed and its 'vorgemerkt'
        // flag must be true.
        string antwort = await (await http.SendAsync(nachricht)).Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(antwort);
        string vorgemerktAntwortZiel = "kind/mehr-zeit ohne Verbindung: Antwort sagt vorgemerkt "
                                       + "(die Seite schreibt nicht 'ist bei deinen Eltern')";
        Check(vorgemerktAntwortZiel, doc.RootElement.TryGetProperty("vorgemerkt", out var vm) && vm.GetBoolean());
    }

    /// <summary>Eine Freigabe fuer <see cref="Spiel"/> einspielen — derselbe Weg wie die
    /// Genehmigung durch die Eltern (Bitte + Freigabe am Zustand).</summary>
    private static void Genehmigt(Waechter w, ScreenTimeGrant g)
    {
        // The request object returned by MehrZeitBitten is changed in place. Gilt later reads it
        // back through Bereich, so this must be the instance the Waechter keeps. The grant's Id,
        // start and author are copied so the request points at the grant added to
        // Zustand.Freigaben.
        var bitte = w.MehrZeitBitten(Spiel);
        bitte.Status = RequestStatus.Approved;
        bitte.GrantId = g.Id;
        bitte.DecidedAt = g.From;
        bitte.DecidedBy = g.By;
        w.Zustand.Freigaben.Add(g);
    }

    /// <summary>
    /// Reads the validity text of the first request in the child's area. It is null both when there
    /// is no request and when no text applies; each scenario below starts from a fresh Waechter, so
    /// the first request is the one under test.
    /// </summary>
    private static string? Gilt(Waechter w) => w.Bereich().Anfragen.FirstOrDefault()?.Gueltig;

    private static void KinderGueltigkeitImWaechter()
    {
        // Regel: 60 Min am Tag, Schlafenszeit ab 21:00.
        var regel = ZeitplanRegel(60, true, []);

        // Bitten ohne Freigabe: noch nicht beantwortet -> keine Angabe; abgelehnt -> keine
        // Angabe.
        var (system, waechter) = UebersichtZu("2026-11-04 15:00", regel);
        // Marking the request Denied changes nothing: without an approval no validity text
        // appears.
        var bitte = waechter.MehrZeitBitten(Spiel);
        Check("Gueltigkeit: offene Bitte -> keine Angabe", Gilt(waechter) is null);
        bitte.Status = RequestStatus.Denied;
        Check("Gueltigkeit: abgelehnte Bitte -> keine Angabe", Gilt(waechter) is null);

        // Extra-Zeit: „gilt heute", gestern: „abgelaufen".
        (system, waechter) = UebersichtZu("2026-11-04 15:00", regel);
        // Extra minutes granted at 15:00 count for that day, giving 'gilt heute'. Ten hours later
        // the clock reads 01:00 on the next day, and after a Tick the same grant reads
        // 'abgelaufen'.
        Genehmigt(waechter, ScreenTimeGrant.ExtraMinutes(regel, L("2026-11-04 15:00"), 15, "Eltern"));
        Check("Gueltigkeit: Extra-Zeit (15 Min mehr) -> 'gilt heute' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "gilt heute");
        system.Vergehen(TimeSpan.FromHours(10));
        waechter.Tick();
        Check("Gueltigkeit: Extra-Zeit von gestern -> 'abgelaufen' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "abgelaufen");

        // Befristete Freigabe: „frei bis <Uhrzeit>", danach „abgelaufen".
        (system, waechter) = UebersichtZu("2026-11-04 15:00", regel);
        // 15:00 plus 60 minutes gives the end time 16:00. After 61 minutes the clock stands at
        // 16:01, past that end, so the text changes after the Tick.
        Genehmigt(waechter, ScreenTimeGrant.AllowFor(L("2026-11-04 15:00"), 60, "Eltern"));
        Check("Gueltigkeit: befristete Freigabe 60 Min ab 15:00 -> 'frei bis 16:00' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "frei bis 16:00");
        system.Vergehen(TimeSpan.FromMinutes(61));
        waechter.Tick();
        Check("Gueltigkeit: befristete Freigabe vorbei -> 'abgelaufen' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "abgelaufen");

        // Schlafenszeit als Grenze, wie bei der Durchsetzung.
        (system, waechter) = UebersichtZu("2026-11-04 20:30", regel);
        // 20:30 plus 60 minutes would end at 21:30, but the bedtime from 21:00 cuts the release
        // short. The second condition checks that ScreenTimeEngine.Evaluate at 21:00 blocks, so
        // the shown time matches enforcement.
        Genehmigt(waechter, ScreenTimeGrant.AllowFor(L("2026-11-04 20:30"), 60, "Eltern"));
        Check("Gueltigkeit: Freigabe 20:30 fuer 60 Min, Schlafenszeit ab 21:00 -> 'frei bis 21:00' wie die Durchsetzung "
              + $"({Gilt(waechter)})",
            Gilt(waechter) == "frei bis 21:00"
            && ScreenTimeEngine.Evaluate(regel, waechter.Zustand.Ledger, waechter.Zustand.Freigaben,
                L("2026-11-04 21:00"), Spiel).State == UsageState.Blocked);

        // Ganzer Tag frei: bis zur Schlafenszeit, ohne Schlafenszeit 'gilt heute'.
        (system, waechter) = UebersichtZu("2026-11-04 15:00", regel);
        // UnlimitedToday has no end of its own. On a day with bedtime, the text shows the bedtime
        // as the limit.
        Genehmigt(waechter, ScreenTimeGrant.UnlimitedToday(regel, L("2026-11-04 15:00"), "Eltern"));
        Check("Gueltigkeit: ganzer Tag frei, Schlafenszeit ab 21:00 -> 'frei bis 21:00' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "frei bis 21:00");
        (system, waechter) = UebersichtZu("2026-11-07 15:00", regel);   // Samstag
        // With the same rule on this day, the expected 'gilt heute' shows no bedtime applies, so
        // there is no time to name.
        Genehmigt(waechter, ScreenTimeGrant.UnlimitedToday(regel, L("2026-11-07 15:00"), "Eltern"));
        Check("Gueltigkeit: ganzer Tag frei ohne Schlafenszeit -> 'gilt heute' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "gilt heute");

        // Programm-Bitte gegen die Programmliste: erlaubt unbefristet, befristet bis, aber
        // laut Liste noch gesperrt -> keine Angabe.
        ProgrammListe Liste(ProgrammZustand z, DateTimeOffset? bis) => new(new List<ProgrammEintrag>
        {
            new("1", "c:/spiele/steam.exe", "steam.exe", z, bis),
        }, null, null);
        (system, waechter) = UebersichtZu("2026-11-04 15:00", regel);
        // The program request is set to Approved directly. The text depends on the program list,
        // not on the approval: while the entry is still Gesperrt, no validity is claimed.
        waechter.Programme = new ProgrammSperren(Liste(ProgrammZustand.Gesperrt, null));
        var programmzeit = waechter.ProgrammBitten("steam.exe").Anfrage;
        programmzeit.Status = RequestStatus.Approved;
        Check("Gueltigkeit: Programm genehmigt, aber laut Liste noch gesperrt -> keine Angabe",
            Gilt(waechter) is null);
        // Setzen replaces the list on the existing ProgrammSperren. Gilt then reflects the new
        // state without a Tick: Erlaubt gives an open-ended text, and Befristet gives its end time
        // of 17:30.
        waechter.Programme.Setzen(Liste(ProgrammZustand.Erlaubt, null));
        Check("Gueltigkeit: Programm unbefristet erlaubt -> 'gilt, bis deine Eltern es ändern' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "gilt, bis deine Eltern es ändern");
        waechter.Programme.Setzen(Liste(ProgrammZustand.Befristet, L("2026-11-04 17:30")));
        Check("Gueltigkeit: Programm befristet bis 17:30 -> 'frei bis 17:30' (" + Gilt(waechter) + ")",
            Gilt(waechter) == "frei bis 17:30");
        // Without a program list, an approved program request gets no text at all.
        waechter.Programme = null;
        Check("Gueltigkeit: ohne Programmliste -> keine Angabe (nichts behaupten)", Gilt(waechter) is null);
    }

    /// <summary>Die Aktivitaetszeile im Kinderbereich — sieben Tage, heute aus der Zaehlung
    /// dieses Geraets, Art 'Spiele'.</summary>
    private static async Task KinderAktivitaetImWaechter()
    {
        var regel = ZeitplanRegel(600, false, []);   // nur ein Tageslimit, der Zaehler laeuft
        var (system, waechter) = UebersichtZu("2026-11-04 15:00", regel);
        system.Starte(Spiel, pid: 100, session: 2);
        waechter.Tick();
        // Two minutes of play give 120 seconds in the ledger for today. A fresh Waechter has no
        // history, so the six earlier days have no value.
        Lauf(system, waechter, TimeSpan.FromMinutes(2));   // 120 s am Spiel

        var aktivitaet = waechter.Bereich().Aktivitaet;
        string bereichsZiel =
            $"Bereich: Aktivitaet 7 Tage, heute = Zaehlung dieses Geraets (120 s), vorher keine Daten, "
          + $"Art Spiele 120 s ({aktivitaet?.Tage.Count})";
        // Tage[^1] is today, the last of seven entries. The earlier six must be null rather than
        // zero, so days without data stay apart from days with no play. The ledger check confirms
        // that today's figure is this device's count.
        Check(bereichsZiel,
            aktivitaet is { Tage.Count: 7 } && aktivitaet.Tage[^1] is { Heute: true, Sekunden: 120 }
            && aktivitaet.Tage.Take(6).All(t => t.Sekunden is null)
            && aktivitaet.ArtenHeute is [{ Name: "Spiele", Sekunden: 120 }]
            && waechter.Zustand.Ledger.UsedSeconds(Tag) == 120);

        // Ohne Regel: keine Aktivitaet.
        var ohne = new Waechter(new FakeSystem { WallNow = L("2026-11-04 12:00") }, new FakeChannel(), new FakeAnzeige(), null,
            new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        // This FakeChannel is built without a Regel. Even after a Tick there is no rule, and
        // Aktivitaet stays null instead of an empty week.
        ohne.Tick();
        Check("Bereich ohne Regel: keine Aktivitaet (Seite zeigt 'Keine Daten verfügbar.')",
            ohne.Bereich().Aktivitaet == null);

        // Dieselben Daten ueber die Kind-Seite.
        await using var seite = await WaechterSperrseite.StartenAsync(waechter);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The same Waechter as above, so the page must report the 120 seconds counted before it
        // started.
        string json = await http.GetStringAsync(seite.KindUrl() + "/status");
        using var dok = JsonDocument.Parse(json);
        string statusZiel = "kind/status: aktivitaet mit tage (7, sekunden null fuer Tage ohne Daten), "
                          + "wocheSekunden, tageMitDaten, artenHeute";
        // Index 0 is the oldest day (null) and index 6 is today (120). wocheSekunden adds up only
        // days with data, giving 120, and tageMitDaten counts those days, giving 1.
        Check(statusZiel,
            dok.RootElement.TryGetProperty("aktivitaet", out var akt)
            && akt.ValueKind == JsonValueKind.Object
            && akt.GetProperty("tage").GetArrayLength() == 7
            && akt.GetProperty("tage")[0].GetProperty("sekunden").ValueKind == JsonValueKind.Null
            && akt.GetProperty("tage")[6].GetProperty("sekunden").GetInt64() == 120
            && akt.GetProperty("wocheSekunden").GetInt64() == 120
            && akt.GetProperty("tageMitDaten").GetInt32() == 1
            && akt.GetProperty("artenHeute")[0].GetProperty("name").GetString() == "Spiele");
    }
}
