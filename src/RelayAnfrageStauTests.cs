/*
 * Checks how the relay channel handles a full request queue (HTTP 429 with
 * too_many_pending_requests) when uploading time and website requests. Four scenarios run against
 * the in-process StauRelay handler, whose Anfragen property chooses the answer to request posts.
 * Each scenario builds its channel through Kanal, which saves a paired state and collects log
 * events as JSON strings in a locked list. Each one runs EinZyklusAsync cycles and then reads the
 * handler's recorded calls, the persisted channel store and the log. MitEchtemRelay runs the same
 * full-queue case against a real relay child process. There, the Mitschrift handler records the
 * real traffic, and count snapshots split it into the calls of single cycles.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Nachweis zum JSON-Vertrag 429 <c>too_many_pending_requests</c>: Ist die Anfrage-Warteschlange
/// des Relays voll, bleiben Zeit- und Website-Anfrage lokal in der Warteschlange des Kanals und
/// werden beim naechsten Abgleich erneut versucht. Herzschlag und Regelabruf laufen im selben
/// Abgleich weiter. Im Poll wartet der Waechter normal (wait=7 statt wait=0), weil sofortiges
/// Zurueckkehren gegen den vollen Relay laufend 429 erzeugen wuerde.
/// </summary>
public static class RelayAnfrageStauTests
{
    /// <summary>
    /// Error code that Ereignisse matches against the grund field of log entries. StauRelay writes
    /// the same code as a literal in its 429 body, so the two must be kept in step by hand.
    /// </summary>
    private const string Voll = "too_many_pending_requests";

    /// <summary>
    /// Paths carry no leading slash because StauRelay and Mitschrift strip the '/' before
    /// comparing. They are also case labels in StauRelay.SendAsync, so they must stay const.
    /// </summary>
    private const string PfadAnfragen = "api/v1/device/requests";
    private const string PfadHerzschlag = "api/v1/device/heartbeat";
    private const string PfadPoll = "api/v1/device/poll";
    /// <summary>
    /// Device id that Kanal writes into the saved channel state and into the token before it opens
    /// the channel.
    /// </summary>
    private const string Geraet = "d_0123456789abcdef0123abce";

    /// <summary>
    /// Results go through check(description, passed) and are not thrown. Each scenario creates and
    /// removes its own temp folder and channel, so no scenario depends on state left by another.
    /// </summary>
    public static async Task Ausfuehren(Action<string, bool> check)
    {
        // The handler starts with Anfragen = Voll. Every request post in the first two cycles of
        // this scenario therefore gets the full-queue 429.
        await ZeitAnfrageRelayVoll(check);
        await WebsiteAnfrageRelayVoll(check);
        await AndererStatus429(check);
        await PollNeueArbeit(check);
    }

    /// <summary>
    /// Zeit-Anfrage trifft auf 429 too_many_pending_requests: Sie bleibt lokal in der
    /// Warteschlange, im selben Abgleich laufen Herzschlag (mit offeneAnfragen) und Regelabruf,
    /// der Abgleich kehrt ohne Pause und ohne Fehler zurueck, und der Poll wartet normal. Beim
    /// naechsten Abgleich wird die Anfrage erneut versucht und sobald der Relay wieder Platz hat
    /// (201) gesendet und aus der Warteschlange entfernt.
    /// </summary>
    private static async Task ZeitAnfrageRelayVoll(Action<string, bool> check)
    {
        // Random-suffixed temp folder for this scenario. The finally block passes it to Aufraeumen
        // even when a cycle throws.
        string root = Ordner("zeit");
        try
        {
            var ct = CancellationToken.None;
            var relay = new StauRelay();
            // The poll returns this version-1 rule only while the channel asks with a rulesVersion
            // below 1. That lets the first check see the rule arrive in the same cycle as the
            // rejected request.
            relay.RegelSetzen(1, WaechterFaehigkeitenTests.Regel(1, budget: 45));

            var log = new List<string>();
            // Because the using lives inside the try block, the channel is disposed before the
            // finally block removes its folder.
            await using var kanal = Kanal(root, relay, log);

            var anfrage = ZeitAnfrage("vv-testspiel-1.exe");
            kanal.MeldeAnfrage(anfrage);
            // A protection status is queued next to the request, so the first cycle must also
            // upload it despite the 429. SchutzStand "gesendet" checks this.
            kanal.MeldeSchutzstatus(SchutzstatusTests.Gruen("", DateTimeOffset.UtcNow));

            // The returned TimeSpan is the wait before the next cycle. The checks expect Zero
            // here, in contrast to the 120 s that AndererStatus429 expects for another 429.
            TimeSpan pause = await kanal.EinZyklusAsync(ct);

            // Exactly one call per endpoint: the request post was tried once and rejected, and the
            // heartbeat and the poll still followed it.
            check($"Anfrage-Stau Zeit-Anfrage (429 {Voll}): Herzschlag und Regelabruf laufen im selben Abgleich " +
                $"(Anfrage {relay.Anzahl("POST", PfadAnfragen)}, Herzschlag {relay.Anzahl("POST", PfadHerzschlag)}, Poll {relay.Anzahl("GET", PfadPoll)})",
                relay.Anzahl("POST", PfadAnfragen) == 1 &&
                relay.Anzahl("POST", PfadHerzschlag) == 1 &&
                relay.Anzahl("GET", PfadPoll) == 1);
            // RegelOderNull turns an IOException from HoleRegel into null, so a missing rule fails
            // this pattern instead of ending the scenario.
            check($"Anfrage-Stau Zeit-Anfrage: neue Eltern-Regel v1 kommt an, Schutzstatus gesendet, Abgleich ohne Fehler und ohne Pause (Status {kanal.Status.Lage}, Fehler {kanal.Status.Fehler}, Pause {pause.TotalSeconds} s)",
                RegelOderNull(kanal) is { Version: 1, Policy.School.BudgetMinutes: 45 } &&
                kanal.SchutzStand == "gesendet" &&
                kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0 } &&
                pause == TimeSpan.Zero);
            // OffeneZeit loads the store from disk with a fresh instance, so this checks the saved
            // queue. The last recorded heartbeat body must report offeneAnfragen 1.
            check("Anfrage-Stau Zeit-Anfrage: Anfrage bleibt in der Warteschlange (Kanalstand) und der Herzschlag meldet offeneAnfragen 1",
                OffeneZeit(root).SequenceEqual([anfrage.Id]) &&
                OffeneImHerzschlag(relay) == 1);
            // One poll with wait=7 matches PollWarteSekunden 7 set in Kanal. A value of 0 would
            // mean the poll returned at once.
            check("Anfrage-Stau Zeit-Anfrage: Poll wartet normal (wait=7 statt 0), keine Dauerschleife gegen den vollen Relay (wait " +
                string.Join(",", relay.PollWarten()) + ")",
                relay.PollWarten().SequenceEqual([7]));

            // Second cycle with the relay still full. The call counts double, but the log must
            // still hold a single relay-anfrage-wartet entry, so a repeated rejection of the same
            // queue is logged once.
            await kanal.EinZyklusAsync(ct);
            check("Anfrage-Stau Zeit-Anfrage, zweiter Abgleich: erneut versucht, Herzschlag und Regelabruf wieder, relay-anfrage-wartet genau einmal mit grund too_many_pending_requests",
                relay.Anzahl("POST", PfadAnfragen) == 2 &&
                relay.Anzahl("POST", PfadHerzschlag) == 2 &&
                relay.Anzahl("GET", PfadPoll) == 2 &&
                relay.PollWarten().SequenceEqual([7, 7]) &&
                Ereignisse(log, "relay-anfrage-wartet", Voll) == 1 &&
                Ereignisse(log, "relay-anfrage-wartet") == 1 &&
                OffeneZeit(root).SequenceEqual([anfrage.Id]));

            // Der Relay hat wieder Platz: Die Anfrage geht raus und verschwindet aus der Warteschlange.
            relay.Anfragen = StauRelay.Antwort.Frei;
            // Third cycle with Anfragen = Frei, answered with 201. Counts are now 3 posts, and the
            // fresh store must show an empty queue with the request's local id among the
            // AnfrageZuordnung values.
            await kanal.EinZyklusAsync(ct);
            var nachStau = new RelayKanalStore(root).Laden();
            check("Anfrage-Stau Zeit-Anfrage: Relay hat wieder Platz (201) -> naechster Abgleich sendet die Anfrage und entfernt sie aus der Warteschlange",
                relay.Anzahl("POST", PfadAnfragen) == 3 &&
                nachStau.AnfragenOffen.Count == 0 &&
                nachStau.AnfrageZuordnung.ContainsValue(anfrage.Id) &&
                Ereignisse(log, "relay-anfrage-gesendet") == 1 &&
                OffeneImHerzschlag(relay) == 0);

            // Nach dem erfolgreichen Senden wird ein neuer Stau wieder protokolliert.
            relay.Anfragen = StauRelay.Antwort.Voll;
            // Back to Voll with a new request. The fourth cycle must log a second
            // relay-anfrage-wartet, so the log-once rule starts over after a successful send.
            // Heartbeat and poll counts of 4 show the cycle ran to the end.
            kanal.MeldeAnfrage(ZeitAnfrage("vv-testspiel-2.exe"));
            await kanal.EinZyklusAsync(ct);
            check("Anfrage-Stau Zeit-Anfrage: neuer Stau nach erfolgreichem Senden wird wieder (einmal) protokolliert, Abgleich laeuft weiter",
                Ereignisse(log, "relay-anfrage-wartet", Voll) == 2 &&
                relay.Anzahl("POST", PfadHerzschlag) == 4 &&
                relay.Anzahl("GET", PfadPoll) == 4);
        }
        finally
        {
            // Runs after the channel's await using has disposed it.
            WaechterFaehigkeitenTests.Aufraeumen(root);
        }
    }

    /// <summary>
    /// Dasselbe fuer die Website-Anfrage: Sie bleibt lokal in der Warteschlange, der Herzschlag
    /// laeuft im selben Abgleich, und nach erfolgreichem Senden (201) ist sie mit Rueckmeldung
    /// (Status offen) aus der Warteschlange verschwunden.
    /// </summary>
    private static async Task WebsiteAnfrageRelayVoll(Action<string, bool> check)
    {
        string root = Ordner("web");
        try
        {
            var ct = CancellationToken.None;
            var relay = new StauRelay();
            // Budget 30 differs from the 45 used in the time scenario, so the rule check below
            // matches only this scenario's rule.
            relay.RegelSetzen(1, WaechterFaehigkeitenTests.Regel(1, budget: 30));

            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log);

            // WebAnfrage gives a new LocalId, and OffeneWeb and the feedback check match against
            // it.
            var web = WebAnfrage("example.org");
            kanal.MeldeWebsiteAnfrage(web);

            // Only a website request is queued, so the single request post in this cycle is the
            // website upload.
            TimeSpan pause = await kanal.EinZyklusAsync(ct);

            check($"Anfrage-Stau Website-Anfrage (429 {Voll}): Herzschlag und Regelabruf laufen im selben Abgleich, neue Eltern-Regel v1 kommt an " +
                $"(Herzschlag {relay.Anzahl("POST", PfadHerzschlag)}, Poll {relay.Anzahl("GET", PfadPoll)}, Fehler {kanal.Status.Fehler})",
                relay.Anzahl("POST", PfadAnfragen) == 1 &&
                relay.Anzahl("POST", PfadHerzschlag) == 1 &&
                relay.Anzahl("GET", PfadPoll) == 1 &&
                RegelOderNull(kanal) is { Version: 1, Policy.School.BudgetMinutes: 30 } &&
                kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0 } &&
                pause == TimeSpan.Zero);
            // While the request is still queued there is no feedback yet.
            // HoleWebsiteRueckmeldungen must be empty.
            check("Anfrage-Stau Website-Anfrage: Anfrage bleibt in der Warteschlange (Kanalstand), Poll wartet normal (wait=7 statt 0; wait " +
                string.Join(",", relay.PollWarten()) + ")",
                OffeneWeb(root).SequenceEqual([web.LocalId]) &&
                kanal.HoleWebsiteRueckmeldungen().Count == 0 &&
                relay.PollWarten().SequenceEqual([7]));

            // The second full-queue cycle: attempts double, but relay-website-wartet stays at one
            // entry.
            await kanal.EinZyklusAsync(ct);
            check("Anfrage-Stau Website-Anfrage, zweiter Abgleich: erneut versucht, Herzschlag und Regelabruf wieder, relay-website-wartet genau einmal mit grund too_many_pending_requests",
                relay.Anzahl("POST", PfadAnfragen) == 2 &&
                relay.Anzahl("POST", PfadHerzschlag) == 2 &&
                relay.Anzahl("GET", PfadPoll) == 2 &&
                relay.PollWarten().SequenceEqual([7, 7]) &&
                Ereignisse(log, "relay-website-wartet", Voll) == 1 &&
                Ereignisse(log, "relay-website-wartet") == 1 &&
                OffeneWeb(root).SequenceEqual([web.LocalId]));

            // Der Relay hat wieder Platz: Die Anfrage geht raus, kommt mit Status offen zurueck und
            // verschwindet aus der Warteschlange.
            relay.Anfragen = StauRelay.Antwort.Frei;
            // With Frei, the third cycle gets a 201 whose body carries state pending. The check
            // expects exactly one feedback with RequestStatus.Pending for the same LocalId, and an
            // empty website queue.
            await kanal.EinZyklusAsync(ct);
            check("Anfrage-Stau Website-Anfrage: Relay hat wieder Platz (201) -> naechster Abgleich sendet sie und entfernt sie aus der Warteschlange (Stand offen)",
                relay.Anzahl("POST", PfadAnfragen) == 3 &&
                OffeneWeb(root).Count == 0 &&
                Ereignisse(log, "relay-website-gesendet") == 1 &&
                kanal.HoleWebsiteRueckmeldungen() is { Count: 1 } rueck &&
                rueck[0] is { Status: RequestStatus.Pending } rueckmeldung &&
                rueckmeldung.AnfrageId == web.LocalId);

            // Nach dem erfolgreichen Senden wird ein neuer Stau wieder protokolliert.
            relay.Anfragen = StauRelay.Antwort.Voll;
            // A new domain gives a new request. The fourth cycle under Voll must log
            // relay-website-wartet a second time and still complete heartbeat and poll.
            kanal.MeldeWebsiteAnfrage(WebAnfrage("example.net"));
            await kanal.EinZyklusAsync(ct);
            check("Anfrage-Stau Website-Anfrage: neuer Stau nach erfolgreichem Senden wird wieder (einmal) protokolliert, Abgleich laeuft weiter",
                Ereignisse(log, "relay-website-wartet", Voll) == 2 &&
                relay.Anzahl("POST", PfadHerzschlag) == 4 &&
                relay.Anzahl("GET", PfadPoll) == 4);
        }
        finally
        {
            // Runs after the channel has been disposed at the end of the try block.
            WaechterFaehigkeitenTests.Aufraeumen(root);
        }
    }

    /// <summary>
    /// Andere 429-Gruende bleiben wie bisher: Der Abgleich bricht ab (kein Herzschlag, kein
    /// Regelabruf), die Anfrage bleibt in der Warteschlange, und kein Stau-Eintrag
    /// (relay-*-wartet) landet im Protokoll.
    /// </summary>
    private static async Task AndererStatus429(Action<string, bool> check)
    {
        // The same check runs once for each queue kind. Each pass gets its own folder, relay and
        // channel.
        foreach (bool website in new[] { false, true })
        {
            string art = website ? "Website-Anfrage" : "Zeit-Anfrage";
            string root = Ordner(website ? "bremse-web" : "bremse-zeit");
            try
            {
                // Bremse answers the request post with 429 rate_limited and Retry-After 120 s,
                // which is a different 429 from the full-queue contract.
                var relay = new StauRelay { Anfragen = StauRelay.Antwort.Bremse };
                relay.RegelSetzen(1, WaechterFaehigkeitenTests.Regel(1, budget: 60));

                var log = new List<string>();
                await using var kanal = Kanal(root, relay, log);

                string id;
                if (website)
                {
                    var web = WebAnfrage("example.org");
                    id = web.LocalId;
                    kanal.MeldeWebsiteAnfrage(web);
                }
                else
                {
                    var anfrage = ZeitAnfrage("vv-testspiel-1.exe");
                    id = anfrage.Id;
                    kanal.MeldeAnfrage(anfrage);
                }

                // Here the cycle is expected to stop after the request post. There are zero
                // heartbeats and polls, the pause is 120 s (taken from Retry-After), and the error
                // count is 1.
                TimeSpan pause = await kanal.EinZyklusAsync(CancellationToken.None);

                check($"Anderer 429 (rate_limited, Retry-After 120 s) bei {art}: Abgleich bricht wie bisher ab - kein Herzschlag, kein Regelabruf, Pause 120 s, Fehler 1 ({kanal.Status.LetzterFehler}, Pause {pause.TotalSeconds} s)",
                    relay.Anzahl("POST", PfadAnfragen) == 1 &&
                    relay.Anzahl("POST", PfadHerzschlag) == 0 &&
                    relay.Anzahl("GET", PfadPoll) == 0 &&
                    pause == TimeSpan.FromSeconds(120) &&
                    kanal.Status is { Fehler: 1, LetzterFehler: "HTTP 429 rate_limited" });
                // The request still sits in the matching saved queue. Neither wartet event
                // appears, because only too_many_pending_requests counts as a full queue.
                check($"Anderer 429 bei {art}: Anfrage bleibt in der Warteschlange, kein Stau-Eintrag (relay-*-wartet) im Protokoll",
                    (website ? OffeneWeb(root) : OffeneZeit(root)).SequenceEqual([id]) &&
                    Ereignisse(log, "relay-anfrage-wartet") == 0 &&
                    Ereignisse(log, "relay-website-wartet") == 0);
            }
            finally
            {
                WaechterFaehigkeitenTests.Aufraeumen(root);
            }
        }
    }

    /// <summary>
    /// Eine waehrend des Abgleichs eingereihte Bestaetigung, Zeit-Anfrage oder Website-Anfrage
    /// muss den Poll unterbrechen (Ausloeser = neue Arbeit), damit die neue Arbeit ohne
    /// Wartezeit an den Relay geht: Der Poll kehrt sofort zurueck (wait=0 wie bisher), der
    /// naechste Abgleich sendet sie, danach wartet er wieder normal (wait=7).
    /// </summary>
    private static async Task PollNeueArbeit(Action<string, bool> check)
    {
        // Three kinds of new work are each queued during a cycle. Each must cut the next poll
        // short.
        string[] arten = ["Bestaetigung", "Zeit-Anfrage", "Website-Anfrage"];
        foreach (string art in arten)
        {
            // Ordner adds a random suffix, so each pass gets a fresh folder even though the name
            // is the same.
            string root = Ordner("poll");
            try
            {
                // Frei, and no rule is set. The poll therefore always answers 204, and any new
                // work is accepted at once.
                var relay = new StauRelay { Anfragen = StauRelay.Antwort.Frei };
                var log = new List<string>();
                await using var kanal = Kanal(root, relay, log);
                // SendAsync calls BeiAufruf after it records the call, so Anzahl already includes
                // the current heartbeat. The == 1 guard fires on the first heartbeat only, and
                // later cycles queue nothing more.
                relay.BeiAufruf = pfad =>
                {
                    // Beim ersten Herzschlag wird neue Arbeit eingereiht; der folgende Poll muss
                    // sie erkennen und sofort zurueckkehren.
                    if (pfad != PfadHerzschlag || relay.Anzahl("POST", PfadHerzschlag) != 1)
                    {
                        return;
                    }
                    // BestaetigeRegel(3) queues an acknowledgement. It goes to rules/ack, which
                    // this handler answers with 204.
                    if (art == "Bestaetigung")
                    {
                        kanal.BestaetigeRegel(3);
                    }
                    else if (art == "Zeit-Anfrage")
                    {
                        kanal.MeldeAnfrage(ZeitAnfrage("vv-testspiel-neu.exe"));
                    }
                    else
                    {
                        kanal.MeldeWebsiteAnfrage(WebAnfrage("neu.example"));
                    }
                };

                // The first cycle's poll must carry wait=0 because work was queued mid-cycle. The
                // second cycle sends that work and then polls with wait=7, which gives the
                // expected sequence 0,7.
                await kanal.EinZyklusAsync(CancellationToken.None);
                await kanal.EinZyklusAsync(CancellationToken.None);

                // For an acknowledgement, the sent count is taken from the ack path; for the two
                // request kinds, from the requests path.
                int gesendet = art == "Bestaetigung"
                    ? relay.Anzahl("POST", "api/v1/device/rules/ack")
                    : relay.Anzahl("POST", PfadAnfragen);
                var zustand = new RelayKanalStore(root).Laden();
                // All three saved queues must be empty, not only the one that was filled.
                bool warteschlangenLeer = zustand is { AcksOffen.Count: 0, AnfragenOffen.Count: 0, WebOffen.Count: 0 };
                check($"Poll: {art} waehrend des Abgleichs eingereiht -> Poll kehrt sofort zurueck (wait=0 wie bisher), naechster Abgleich sendet sie, dann wait=7 (wait {string.Join(",", relay.PollWarten())}, gesendet {gesendet})",
                    relay.PollWarten().SequenceEqual([0, 7]) &&
                    gesendet == 1 &&
                    warteschlangenLeer);
            }
            finally
            {
                WaechterFaehigkeitenTests.Aufraeumen(root);
            }
        }
    }

    /// <summary>
    /// Kreuztest mit echtem Relay als Kind-Prozess: Neunzehn Zeit-Anfragen und eine
    /// Website-Anfrage fuellen die Warteschlange des Geraets bis zur Grenze
    /// <c>MaxPendingRequestsPerDevice</c> (20). Eine weitere Zeit- und Website-Anfrage lehnt der
    /// Relay mit 429 ab; im selben Abgleich laufen Herzschlag und Regelabruf, die mit
    /// <see cref="RelayElternClient.RegelnSendenRoh"/> gesendete Eltern-Regel v1 kommt an, und
    /// die Bestaetigung des Waechters erreicht den Relay trotz Stau. Nachdem die Eltern zwei
    /// Anfragen abgelehnt haben, sendet der naechste Abgleich die beiden wartenden Anfragen.
    /// </summary>
    public static async Task MitEchtemRelay(string dotnet, string dll, string root, StringBuilder relayLog,
        Action<string, bool> check, List<string> geheimnisse)
    {
        // Any exception except OutOfMemoryException becomes a single failed check, so the caller's
        // test run goes on.
        try
        {
            await EchterRelay(dotnet, dll, root, relayLog, check, geheimnisse);
        }
        catch (Exception f) when (f is not OutOfMemoryException)
        {
            check($"Kreuztest Anfrage-Stau ohne Ausnahme ({f.GetType().Name}: {f.Message})", false);
        }
    }

    private static async Task EchterRelay(string dotnet, string dll, string root, StringBuilder relayLog,
        Action<string, bool> check, List<string> geheimnisse)
    {
        var ct = CancellationToken.None;
        // RelayStarten starts the relay as a child process. The await using below disposes the
        // process when this method ends, also on an exception.
        WebsiteTests.TestRelay relay = await WebsiteTests.RelayStarten(dotnet, dll, root, relayLog);
        await using RelayTests.LokalerRelay relayProzess = relay.Prozess;
        // The password, the pairing code without dashes and the device token are added to
        // geheimnisse, which the caller passed in.
        geheimnisse.Add(relay.Passwort);
        using var eltern = new RelayElternClient(relay.Basis);
        await eltern.Anmelden(relay.Familie, relay.Passwort, "Kreuztest Anfrage-Stau", ct);

        RelayKopplungscode code = await eltern.KopplungscodeErzeugen("Stau-PC", ct);
        geheimnisse.Add(code.Code.Replace("-", ""));
        string daten = Path.Combine(root, "waechter");
        var token = new SpeicherGeraeteToken();
        // Pairing goes through RelayPolicyChannel.Koppeln with its own client. Only the later
        // channel traffic passes through Mitschrift.
        RelayPolicyChannel.KopplungErgebnis geraet = await RelayPolicyChannel.Koppeln(
            relay.Basis, daten, code.Code, "Stau-PC", token, ct: ct);
        geheimnisse.Add(token.Lesen()!.Value.Token);
        // Mitschrift wraps the endpoint's handler and records path, query and status of each
        // completed call. Mitschrift.Anzahl snapshots then mark where a cycle's calls begin.
        var mitschrift = new Mitschrift(RelayEndpoint.NeuerHandler());
        using var http = new HttpClient(mitschrift)
        {
            BaseAddress = relay.Basis,
            Timeout = Timeout.InfiniteTimeSpan
        };

        var log = new List<string>();
        // The fourth positional argument 1 is the poll wait that the later check expects as
        // wait=1. HeartbeatAlle Zero lets a heartbeat go out in the stau cycle and in the cycle
        // after it.
        await using var kanal = RelayPolicyChannel.Oeffnen(new RelayKanalOptionen(
            relay.Basis, daten, "kind", 1, HeartbeatAlle: TimeSpan.Zero,
            Log: o => { lock (log) log.Add(JsonSerializer.Serialize(o, ScreenTimeJson.Options)); }),
            token, http);
        // Waechter runs in test mode on this channel. The later Tick call is where it applies the
        // received rule, and the check expects its acknowledgement.
        var waechter = new Waechter(new WaechterFaehigkeitenTests.StillesSystem(), kanal,
            new WaechterFaehigkeitenTests.StilleAnzeige(), new WaechterStore(Path.Combine(root, "zustand")),
            new WaechterOptionen(Testmodus: true, NurProzess: "vv-testspiel-*.exe", KindId: "kind"));

        // Neunzehn Zeit-Anfragen verschiedener Apps und eine Website-Anfrage fuellen die
        // Warteschlange des Geraets genau bis zur Grenze (MaxPendingRequestsPerDevice = 20).
        for (int i = 0; i < 19; i++)
        {
            // Each request names a different app.
            kanal.MeldeAnfrage(ZeitAnfrage($"vv-testspiel-{i}.exe"));
        }
        kanal.MeldeWebsiteAnfrage(WebAnfrage("fuellen.example"));
        // First cycle: all 20 posts must return 201. Seit(0) covers every recorded call so far,
        // and the requests path must show exactly twenty 201s.
        await kanal.EinZyklusAsync(ct);

        // Parent view of all pending requests, filtered to this device.
        IReadOnlyList<RelayAnfrage> anfragen = await eltern.Anfragen("pending", ct);
        int offen = anfragen.Count(a => a.DeviceId == geraet.DeviceId);
        check($"Kreuztest Anfrage-Stau: echter Relay haelt 20 offene Anfragen des Geraets ({offen} offen, Grenze MaxPendingRequestsPerDevice)",
            offen == 20 &&
            mitschrift.Seit(0).Where(a => a.Pfad == PfadAnfragen).Select(a => a.Status)
                .SequenceEqual(Enumerable.Repeat(201, 20)));

        // Die Eltern senden Regel v1 (25 Minuten); danach folgen eine neue Zeit- und eine neue
        // Website-Anfrage, die der volle Relay ablehnt.
        var regel = JsonDocument.Parse(WaechterFaehigkeitenTests.Regel(1, budget: 25)).RootElement.Clone();
        // The payload element comes from a cloned root. The cloned element does not depend on the
        // parsed document it was taken from.
        await eltern.RegelnSendenRoh(geraet.DeviceId, 1, regel, ct);
        var zeit = ZeitAnfrage("vv-testspiel-stau.exe");
        var web = WebAnfrage("stau.example");
        kanal.MeldeAnfrage(zeit);
        kanal.MeldeWebsiteAnfrage(web);
        // Snapshot index. Seit(ab) then returns only the calls of the next cycle.
        int ab = mitschrift.Anzahl;
        TimeSpan pause = await kanal.EinZyklusAsync(ct);
        List<Mitschrift.Aufruf> stau = mitschrift.Seit(ab);
        // Ablauf joins the statuses with '/', so "429/429" means exactly two request posts in this
        // cycle, both rejected. Each queue must log its wartet event once with grund
        // too_many_pending_requests.
        check("Kreuztest Anfrage-Stau: echter Relay lehnt die neue Zeit- und Website-Anfrage mit 429 ab (HTTP "
              + Ablauf(stau, PfadAnfragen) + "), Waechter protokolliert relay-anfrage-wartet und relay-website-wartet mit grund too_many_pending_requests",
            Ablauf(stau, PfadAnfragen) == "429/429" &&
            Ereignisse(log, "relay-anfrage-wartet", Voll) == 1 &&
            Ereignisse(log, "relay-website-wartet", Voll) == 1);
        // Same cycle: one heartbeat and one poll, each answered 200. The rule with budget 25 is
        // received, and the status shows no error and no pause.
        check($"Kreuztest Anfrage-Stau: im selben Abgleich Herzschlag (HTTP {Ablauf(stau, PfadHerzschlag)}) und Regelabruf (HTTP {Ablauf(stau, PfadPoll)}) beim echten Relay, Eltern-Regel v1 angekommen, kein Fehler",
            Ablauf(stau, PfadHerzschlag) == "200" &&
            Ablauf(stau, PfadPoll) == "200" &&
            RegelOderNull(kanal) is { Version: 1, Policy.School.BudgetMinutes: 25 } &&
            kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0 } &&
            pause == TimeSpan.Zero);
        // The device list shows the heartbeat that the real relay stored. The check expects
        // offeneAnfragen 1 while one time request and one website request are waiting.
        IReadOnlyList<RelayGeraet> geraete = await eltern.Geraete(ct);
        RelayGeraet geraetOnline = geraete.Single(d => d.DeviceId == geraet.DeviceId);
        check("Kreuztest Anfrage-Stau: Eltern sehen den PC online, Herzschlag aus dem Stau-Abgleich gespeichert (offeneAnfragen 1)",
            geraetOnline.Online &&
            geraetOnline.Status is { ValueKind: JsonValueKind.Object } status &&
            status.TryGetProperty("offeneAnfragen", out JsonElement offene) &&
            offene.TryGetInt32(out int offeneImStatus) && offeneImStatus == 1);
        // Tick lets the guard apply rule v1. The next cycle must deliver its acknowledgement while
        // both request queues are still full.
        waechter.Tick();
        ab = mitschrift.Anzahl;
        await kanal.EinZyklusAsync(ct);
        // stau and stau2 together hold the calls of the two full-queue cycles. The poll-wait check
        // below must find exactly two polls with wait=1 and two more 429s in stau2, while each
        // wartet event stays at one entry.
        List<Mitschrift.Aufruf> stau2 = mitschrift.Seit(ab);
        RelayRegelStand stand = await eltern.RegelStand(geraet.DeviceId, ct);
        // RegelStand is read on the parent side, so the applied acknowledgement is confirmed as
        // stored by the relay.
        check($"Kreuztest Anfrage-Stau: Waechter setzt Regel v1 durch, Bestaetigung applied kommt trotz Stau beim Relay an (Relay: {stand.Ack?.Version} {stand.Ack?.Result})",
            waechter.Zustand is { RegelVersion: 1, Regel.School.BudgetMinutes: 25 } &&
            stand.Ack is { Version: 1, Result: "applied" });
        // Im Stau wartet jeder Poll normal (wait=1 wie eingestellt), weil sofortiges Zurueckkehren
        // gegen den vollen Relay laufend 429 erzeugen wuerde.
        var wartenAnPoll = stau.Concat(stau2).Where(a => a.Pfad == PfadPoll)
            .Select(a => Regex.Match(a.Abfrage, @"[?&]wait=(\d+)").Groups[1].Value)
            .ToList();
        // Der Stau wird je Warteschlange nur einmal protokolliert.
        check("Kreuztest Anfrage-Stau: Poll im Stau wartet normal (wait=1 wie eingestellt, nicht 0; wait " +
                string.Join(",", wartenAnPoll) + "), Protokoll nur einmal je Warteschlange",
            wartenAnPoll.Count == 2 &&
            wartenAnPoll.All(x => x == "1") &&
            stau2.Count(a => a.Pfad == PfadAnfragen && a.Status == 429) == 2 &&
            Ereignisse(log, "relay-anfrage-wartet") == 1 &&
            Ereignisse(log, "relay-website-wartet") == 1);

        // Die Eltern lehnen zwei Anfragen ab; der naechste Abgleich muss die beiden wartenden
        // Anfragen mit 201 senden.
        foreach (RelayAnfrage anfrage in (await eltern.Anfragen("pending", ct)).Where(a => a.Type == "more-time").Take(2).ToList())
        {
            // ToList takes the list before any decision is made. Refusing two more-time requests
            // lowers this device's pending count from 20 to 18, which frees two places.
            await eltern.Entscheiden(anfrage, "nein", DateTimeOffset.UtcNow, ct);
        }
        ab = mitschrift.Anzahl;
        // This cycle must send the two waiting requests, each with 201. Both saved queues end
        // empty, both local ids appear in the mappings, and the device is back at 20 pending.
        await kanal.EinZyklusAsync(ct);
        var frei = mitschrift.Seit(ab).Where(a => a.Pfad == PfadAnfragen).Select(a => a.Status).ToList();
        var nachStau = new RelayKanalStore(daten).Laden();
        IReadOnlyList<RelayAnfrage> verbliebeneAnfragen = await eltern.Anfragen("pending", ct);
        int verblieben = verbliebeneAnfragen.Count(a => a.DeviceId == geraet.DeviceId);
        check($"Kreuztest Anfrage-Stau: Eltern lehnen zwei Anfragen ab -> naechster Abgleich sendet die wartende Zeit- und Website-Anfrage (HTTP {string.Join("/", frei)}), Warteschlangen leer, wieder {verblieben} offen",
            frei.SequenceEqual([201, 201]) &&
            nachStau.AnfragenOffen.Count == 0 &&
            nachStau.WebOffen.Count == 0 &&
            nachStau.AnfrageZuordnung.ContainsValue(zeit.Id) &&
            nachStau.WebZuordnung.Values.Any(x => x.LocalId == web.LocalId) &&
            verblieben == 20);
    }

    /// <summary>
    /// Statuses of calls to one path in recorded order, joined by '/'. The result is an empty
    /// string if there were none.
    /// </summary>
    private static string Ablauf(List<Mitschrift.Aufruf> aufrufe, string pfad) =>
        string.Join("/", aufrufe.Where(a => a.Pfad == pfad).Select(a => a.Status));

    /// <summary>
    /// The GUID in "N" format is cut to 12 hex characters. That keeps folders apart across
    /// scenarios and loop passes that share a name.
    /// </summary>
    private static string Ordner(string name) =>
        Path.Combine(Path.GetTempPath(), $"vv-anfragestau-{name}-{Guid.NewGuid().ToString("N")[..12]}");

    /// <summary>
    /// Only the app name varies between calls. CreatedAt is set at the time of the call.
    /// </summary>
    private static ScreenTimeRequest ZeitAnfrage(string app) => new()
    {
        ChildId = "kind", Reason = BlockReason.Budget, App = app, Note = "bitte", CreatedAt = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Each call gets a new 32-character LocalId, so two requests for the same domain still differ.
    /// </summary>
    private static WebsiteAnfrageInhalt WebAnfrage(string domain) => new(
        Guid.NewGuid().ToString("N"), "kind", domain, "bitte", DateTimeOffset.UtcNow);

    private static PolicyEnvelope? RegelOderNull(RelayPolicyChannel k)
    {
        // Only IOException is turned into null. Any other exception from HoleRegel still ends the
        // scenario.
        try { return k.HoleRegel(); } catch (IOException) { return null; }
    }

    /// <summary>
    /// A new store instance loads the saved state for each call, so the result reflects disk and
    /// not the channel's memory.
    /// </summary>
    private static List<string> OffeneZeit(string root) =>
        new RelayKanalStore(root).Laden().AnfragenOffen.Select(a => a.Id).ToList();

    private static List<string> OffeneWeb(string root) =>
        new RelayKanalStore(root).Laden().WebOffen.Select(a => a.LocalId).ToList();

    /// <summary>offeneAnfragen aus dem letzten Herzschlag des Kanals; -1, wenn es keinen gab.</summary>
    private static int OffeneImHerzschlag(StauRelay relay)
    {
        // The last recorded heartbeat is used. GetProperty throws if status or offeneAnfragen is
        // missing, so -1 stands only for "no heartbeat at all".
        StauRelay.Aufruf? herzschlag = relay.Von(PfadHerzschlag).LastOrDefault();
        if (herzschlag == null)
        {
            return -1;
        }
        using var doc = JsonDocument.Parse(herzschlag.Rumpf);
        return doc.RootElement.GetProperty("status").GetProperty("offeneAnfragen").GetInt32();
    }

    /// <summary>
    /// A substring match on the serialized JSON. It depends on the serializer writing
    /// "ereignis":"…" with no spaces. A null grund matches any reason. The lock matches the one
    /// taken where the log callback appends.
    /// </summary>
    private static int Ereignisse(List<string> log, string ereignis, string? grund = null)
    {
        lock (log)
        {
            return log.Count(l => l.Contains($"\"ereignis\":\"{ereignis}\"", StringComparison.Ordinal)
                && (grund == null || l.Contains($"\"grund\":\"{grund}\"", StringComparison.Ordinal)));
        }
    }

    private static RelayPolicyChannel Kanal(string root, StauRelay relay, List<string> log)
    {
        // The channel state is saved before Oeffnen, so the channel opens on an existing device
        // and family, and a token is written for the same device.
        new RelayKanalStore(root).Speichern(new RelayKanalZustand
        {
            RelayUrl = StauRelay.Basis.AbsoluteUri,
            DeviceId = Geraet,
            FamilyId = "f_0123456789abcdef0123abce"
        });
        var token = new SpeicherGeraeteToken();
        token.Schreiben(Geraet, "vdt_stau-relay-test");
        var optionen = new RelayKanalOptionen(
            StauRelay.Basis, root, "kind", PollWarteSekunden: 7, HeartbeatAlle: TimeSpan.Zero,
            Log: o => { lock (log) log.Add(JsonSerializer.Serialize(o, ScreenTimeJson.Options)); });
        // HttpClient runs over the fake handler. The timeout is infinite because the handler
        // answers at once.
        return RelayPolicyChannel.Oeffnen(optionen, token,
            new HttpClient(relay) { BaseAddress = StauRelay.Basis, Timeout = Timeout.InfiniteTimeSpan });
    }

    /// <summary>
    /// Minimaler Test-Relay im Prozess: beantwortet Herzschlag, Regelabruf, Bestaetigung,
    /// Schutzstatus und Anfragen (Zeit und Website) und zeichnet jeden Aufruf auf; die Antwort
    /// auf Anfragen ist einstellbar (<see cref="Anfragen"/>).
    /// </summary>
    internal sealed class StauRelay : HttpMessageHandler
    {
        /// <summary>
        /// <see cref="Voll"/> schickt den JSON-Vertrag 429 <c>too_many_pending_requests</c>;
        /// <see cref="Bremse"/> schickt einen anderen 429 (<c>rate_limited</c> mit
        /// Retry-After 120 s) zum Nachweis des unveraenderten Abbruchverhaltens.
        /// </summary>
        public enum Antwort { Voll, Bremse, Frei }

        /// <summary>
        /// Base address only: no request leaves the process, because this handler answers all of
        /// them itself.
        /// </summary>
        public static readonly Uri Basis = new("https://relay.invalid/");

        /// <summary>
        /// The recorded calls. The list also serves as the lock for regel.
        /// </summary>
        private readonly List<Aufruf> aufrufe = [];
        /// <summary>
        /// Rule served by the poll, or null for none.
        /// </summary>
        private (long version, string payloadJson)? regel;
        /// <summary>
        /// Counter behind the generated requestId. It is incremented with Interlocked.
        /// </summary>
        private int ids;

        /// <summary>
        /// Starts at Voll, so a new handler rejects request posts until a test switches to Frei or
        /// Bremse.
        /// </summary>
        public Antwort Anfragen { get; set; } = Antwort.Voll;

        /// <summary>Wird bei jedem Aufruf mit dem Pfad aufgerufen, bevor die Antwort entsteht.</summary>
        public Action<string>? BeiAufruf { get; set; }

        /// <summary>
        /// Set under the same lock the poll branch uses when it reads regel.
        /// </summary>
        public void RegelSetzen(long version, string payloadJson)
        {
            lock (aufrufe) regel = (version, payloadJson);
        }

        public int Anzahl(string methode, string pfad)
        {
            lock (aufrufe) return aufrufe.Count(a => a.Methode == methode && a.Pfad == pfad);
        }

        public List<Aufruf> Von(string pfad)
        {
            lock (aufrufe) return aufrufe.Where(a => a.Pfad == pfad).ToList();
        }

        /// <summary>
        /// Reads the wait value from each recorded poll query. int.Parse throws if a poll has no
        /// wait parameter.
        /// </summary>
        public List<int> PollWarten()
        {
            lock (aufrufe)
            {
                return aufrufe.Where(a => a.Pfad == PfadPoll)
                    .Select(a => int.Parse(Regex.Match(a.Abfrage, @"[?&]wait=(\d+)").Groups[1].Value,
                        CultureInfo.InvariantCulture))
                    .ToList();
            }
        }

        /// <summary>
        /// The body is read before the lock is taken. Recording happens before BeiAufruf, so the
        /// callback sees its own call counted, and the callback runs outside the lock.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
            string pfad = request.RequestUri!.AbsolutePath.TrimStart('/');
            lock (aufrufe)
            {
                aufrufe.Add(new Aufruf(request.Method.Method, pfad, request.RequestUri.Query, body));
            }
            BeiAufruf?.Invoke(pfad);

            switch (pfad)
            {
                case PfadAnfragen:
                    // Answer to request posts depends on Anfragen. Voll gives the contract 429,
                    // Bremse gives another 429 with Retry-After, and Frei gives 201.
                    if (Anfragen == Antwort.Voll)
                    {
                        return Json(HttpStatusCode.TooManyRequests, """{"error":"too_many_pending_requests"}""");
                    }
                    if (Anfragen == Antwort.Bremse)
                    {
                        var bremse = Json(HttpStatusCode.TooManyRequests, """{"error":"rate_limited"}""");
                        bremse.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(
                            TimeSpan.FromSeconds(120));
                        return bremse;
                    }
                    // The id is the counter as 24-digit lowercase hex, so the first accepted post
                    // yields r_ followed by 23 zeros and a 1.
                    return Json(HttpStatusCode.Created,
                        $$"""{"requestId":"r_{{Interlocked.Increment(ref ids):x24}}","state":"pending"}""");

                case PfadHerzschlag:
                    // A fixed heartbeat answer with rulesVersion 0.
                    return Json(HttpStatusCode.OK, """{"serverTime":"2026-11-12T10:00:00Z","rulesVersion":0}""");

                case PfadPoll:
                {
                    // rulesVersion from the query, or 0 if it is absent. With a stored version 1,
                    // rulesVersion=0 returns the rule and rulesVersion=1 returns 204.
                    Match m = Regex.Match(request.RequestUri.Query, @"[?&]rulesVersion=(\d+)");
                    long von = m.Success ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                    lock (aufrufe)
                    {
                        if (regel is { } r && r.version > von)
                        {
                            return Json(HttpStatusCode.OK,
                                $$"""{"rules":{"version":{{r.version}},"payload":{{r.payloadJson}},"updatedAt":"2026-11-12T10:00:00Z"},"decisions":[],"decisionSeq":0}""");
                        }
                    }
                    return new HttpResponseMessage(HttpStatusCode.NoContent);
                }

                // Protection status uploads get an empty JSON object.
                case "api/v1/device/schutzstatus":
                    return Json(HttpStatusCode.OK, "{}");

                // Acknowledgements get 204 and are counted only through the recorded call.
                case "api/v1/device/rules/ack":
                    return new HttpResponseMessage(HttpStatusCode.NoContent);

                // Any other path gets 404 not_found.
                default:
                    return Json(HttpStatusCode.NotFound, """{"error":"not_found"}""");
            }
        }

        /// <summary>
        /// Builds a response with a UTF-8 application/json body.
        /// </summary>
        private static HttpResponseMessage Json(HttpStatusCode s, string json) => new(s)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        /// <summary>
        /// Method, path without leading slash, raw query (including '?') and request body.
        /// </summary>
        public sealed record Aufruf(string Methode, string Pfad, string Abfrage, string Rumpf);
    }

    /// <summary>Mitschnitt der Kanal-Aufrufe am echten Relay (nur fuer den Stau-Nachweis).</summary>
    private sealed class Mitschrift : DelegatingHandler
    {
        private readonly List<Aufruf> aufrufe = [];

        public Mitschrift(HttpMessageHandler inner) : base(inner)
        {
        }

        /// <summary>
        /// Used as a snapshot index before a cycle.
        /// </summary>
        public int Anzahl
        {
            get { lock (aufrufe) return aufrufe.Count; }
        }

        /// <summary>
        /// Calls recorded from index ab on, copied under the lock.
        /// </summary>
        public List<Aufruf> Seit(int ab)
        {
            lock (aufrufe) return aufrufe.Skip(ab).ToList();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Recording happens only after the inner handler answers. A call that throws is
            // therefore missing from the list.
            HttpResponseMessage antwort = await base.SendAsync(request, ct);
            lock (aufrufe)
            {
                aufrufe.Add(new Aufruf(request.RequestUri!.AbsolutePath.TrimStart('/'),
                    request.RequestUri.Query, (int)antwort.StatusCode));
            }
            return antwort;
        }

        /// <summary>
        /// Path without leading slash, raw query and numeric HTTP status.
        /// </summary>
        public sealed record Aufruf(string Pfad, string Abfrage, int Status);
    }
}
