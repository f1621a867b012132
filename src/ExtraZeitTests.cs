/*
 * Runs the relay policy channel's handling of extra-time wishes end to end. Each case creates its
 * own temp folder, a stored channel state, a device token and an in-process relay. It then runs
 * one or more channel cycles against a clock the case supplies, and checks the resulting grants,
 * receipts, stored state and log lines. WunschRelay is the HttpMessageHandler behind the channel's
 * HttpClient: it records every request and answers from the wishes, the rule version and the
 * status codes the case sets. Ausfuehren awaits the cases one after another and reports each
 * expectation through the check callback, and every case removes its folders in a finally block.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Extra-Zeit per Wunsch. Der Kanal holt Wünsche über <c>GET api/v1/device/wuensche</c> von einem
/// nachgebildeten Relay im selben Prozess, baut daraus Freigaben und quittiert sie über
/// <c>POST api/v1/device/wuensche/{id}/quittung</c>.
/// </summary>
public static class ExtraZeitTests
{
    /// <summary>
    /// Shared rule payload built by WaechterFaehigkeitenTests.Regel. The stufe-tag and Sperrzeit expectations
    /// (local midnight at 23:00 UTC, a blocked period at 21:30) depend on what it encodes.
    /// </summary>
    private static readonly string Regel =
        WaechterFaehigkeitenTests.Regel(1, "", "", "", 45);

    /// <summary>
    /// Request paths as the relay handler sees them: relative to Basis, with no leading slash and
    /// no query, so they compare directly with Aufruf.Pfad in Anzahl.
    /// </summary>
    private const string PfadWuensche = "api/v1/device/wuensche";
    private const string PfadHerzschlag = "api/v1/device/heartbeat";
    private const string PfadPoll = "api/v1/device/poll";
    /// <summary>
    /// Device id written into the stored channel state and, together with the test token, into the
    /// token store; both channel-opening helpers use it.
    /// </summary>
    private const string Geraet = "d_0123456789abcdef0123abcf";

    /// <summary>
    /// Awaits each case before starting the next. check receives a description, often with the
    /// observed counts built into the text, and whether the expectation held.
    /// </summary>
    public static async Task Ausfuehren(Action<string, bool> check)
    {
        await AbholenUndGrant(check);
        await DoppelterWunsch(check);
        await StufeTag(check);
        await Abgelaufen(check);
        await UngueltigeMinuten(check);
        await OhneRegel(check);
        await QuittungWiederholen(check);
        await RelayOhneEndpunkt(check);
        await Sperrzeit(check);
        Faehigkeit(check);
    }

    /// <summary>
    /// Builds a per-case temp folder path from the case name plus the first 12 hex digits of a new
    /// GUID, so cases and repeated runs get distinct folders; only the path is built here.
    /// </summary>
    private static string Ordner(string name) => Path.Combine(Path.GetTempPath(),
        "vv-extrazeit-" + name + "-" + Guid.NewGuid().ToString("N")[..12]);

    /// <summary>
    /// Opens a channel on a fresh folder. It first saves a channel state naming the relay, device
    /// and family, then puts the device token into a separate token store, so the token is kept
    /// apart from the state file that KeinTokenImStand inspects. The HttpClient runs on the relay
    /// handler itself, so every request reaches WunschRelay in process.
    /// </summary>
    private static RelayPolicyChannel Kanal(string root, WunschRelay relay, List<string> log,
        Func<DateTimeOffset>? uhr = null)
    {
        // Written before Oeffnen so the channel finds a stored state in root; KanalOhneNeuenStand
        // skips this step and reuses whatever is already stored there.
        new RelayKanalStore(root, null).Speichern(new RelayKanalZustand
        {
            RelayUrl = WunschRelay.Basis.AbsoluteUri,
            DeviceId = Geraet,
            FamilyId = "f_0123456789abcdef0123abcf",
        });
        // Token store for the device id; the token text starts with vdt_, which KeinTokenImStand
        // looks for in the state file.
        var speicher = new SpeicherGeraeteToken();
        speicher.Schreiben(Geraet, "vdt_extrazeit-test");
        // uhr is the only source of the fixed times the checks compare From and Until against, so
        // each case passes a lambda over its own time. The last argument receives every log
        // object.
        var optionen = new RelayKanalOptionen(WunschRelay.Basis, root, "kind", 7, null,
            TimeSpan.Zero, uhr, obj =>
            {
                // Each log object is serialized with the app's JSON options so the checks can
                // search the text; the lock serializes additions to the shared list.
                lock (log) log.Add(JsonSerializer.Serialize(obj, ScreenTimeJson.Options));
            });
        // The client adds no timeout of its own, and BaseAddress matches Basis so relative paths
        // resolve to the relay.
        var client = new HttpClient(relay)
        {
            BaseAddress = WunschRelay.Basis,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // The returned channel owns no setup beyond this; callers dispose it with await using.
        return RelayPolicyChannel.Oeffnen(optionen, speicher, client);
    }

    /// <summary>
    /// Formats one wish as the JSON object the relay returns. A null minuten or stufe becomes JSON
    /// null, stufe is otherwise quoted, and both times use the round-trip O format, for example
    /// 2026-11-16T15:00:00.0000000+00:00.
    /// </summary>
    private static string Wunsch(string id, int? minuten, string? stufe,
        DateTimeOffset gesetzt, DateTimeOffset gueltigBis) =>
        $"{{\"wunschId\":\"{id}\",\"minuten\":{minuten?.ToString(CultureInfo.InvariantCulture) ?? "null"}," +
        $"\"stufe\":{(stufe == null ? "null" : "\"" + stufe + "\"")}," +
        $"\"gesetztAm\":\"{gesetzt:O}\",\"gueltigBis\":\"{gueltigBis:O}\"}}";

    /// <summary>
    /// Raw text of the channel's stored state file in root; the checks search it as text rather
    /// than parsing it.
    /// </summary>
    private static string Stand(string root) =>
        File.ReadAllText(Path.Combine(root, "relay-kanal.json"));

    /// <summary>
    /// Counts how often the id appears in quotes in the stored state. A granted wish gives at least
    /// 2 (remembered in erledigteWunschIds and named in the stored grant), a failed or day-over
    /// wish gives 1, and an expired or unprocessed wish gives 0.
    /// </summary>
    private static int Erledigt(string root, string id) =>
        Regex.Matches(Stand(root), "\"" + Regex.Escape(id) + "\"").Count;

    /// <summary>
    /// True when the stored state contains no text with the vdt_ prefix of the token written to the
    /// token store.
    /// </summary>
    private static bool KeinTokenImStand(string root) =>
        !Stand(root).Contains("vdt_", StringComparison.Ordinal);

    /// <summary>
    /// Delegates folder removal to the shared helper; every case calls it from finally.
    /// </summary>
    private static void Aufraeumen(string root) => WaechterFaehigkeitenTests.Aufraeumen(root);

    // ---------------------------------------------------------------- Abholen und Grant

    private static async Task AbholenUndGrant(Action<string, bool> check)
    {
        var root = Ordner("grant");
        try
        {
            // 15:00 UTC falls on 16 November locally and outside the rule's blocked period, so a
            // plain minute wish is expected to become an ExtraMinutes grant.
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            var relay = new WunschRelay();
            // The rule at version 1 is returned on the poll; without it the channel knows no time
            // zone and processes no wish (see OhneRegel).
            relay.RegelSetzen(1, Regel);
            // Set one minute before the clock and valid for eight more hours, so the wish is
            // current.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab01", 15, null,
                jetzt.AddMinutes(-1), jetzt.AddHours(8)));
            var log = new List<string>();
            // The clock lambda returns the fixed time for every read.
            await using var kanal = Kanal(root, relay, log, () => jetzt);

            // One cycle must call the wish endpoint, the heartbeat and the poll exactly once each
            // and return a zero pause while the channel stays connected.
            var pause = await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Extra-Zeit: ein Zyklus holt die Wuensche (GET {relay.Anzahl("GET", PfadWuensche)}), " +
                  $"Herzschlag und Poll laufen weiter, keine Pause ({pause.TotalSeconds}s, Lage {kanal.Status.Lage})",
                relay.Anzahl("GET", PfadWuensche) == 1 && relay.Anzahl("POST", PfadHerzschlag) == 1 &&
                relay.Anzahl("GET", PfadPoll) == 1 && pause == TimeSpan.Zero &&
                kanal.Status.Lage == RelayKanalLage.Verbunden);
            // Expected grant: ExtraMinutes of 15, By set to the wish id, Day 2026-11-16, From
            // equal to the clock and no Until.
            var freigaben = kanal.HoleFreigaben();
            check($"Extra-Zeit: genau ein ExtraMinutes-Grant mit 15 Minuten, By = wunschId, " +
                  $"Tag = lokales Datum, From = jetzt, Until leer ({freigaben.Count})",
                freigaben.Count == 1 && freigaben[0] is
                {
                    Kind: GrantKind.ExtraMinutes,
                    Minutes: 15,
                    By: "w_0123456789abcdef0123ab01",
                    Until: null,
                } g && g.Day == new DateOnly(2026, 11, 16) && g.From == jetzt);
            // The same grant must also pass the guard's own validity check, not just the shape
            // checks above.
            check("Extra-Zeit: Grant besteht die Freigabe-Pruefung des Waechters (GueltigeFreigabe)",
                freigaben.Count == 1 && Waechter.GueltigeFreigabe(freigaben[0]));
            // QuittungEntfernt is on by default, so the accepted 204 receipt also removes this
            // wish from later deliveries.
            var quittungen = relay.Quittungen("w_0123456789abcdef0123ab01");
            check("Extra-Zeit: genau eine Quittung 'umgesetzt' mit Minuten im detail " +
                  "(" + string.Join("|", quittungen) + ")",
                quittungen.Count == 1 && quittungen[0].Contains("\"ergebnis\":\"umgesetzt\"") &&
                quittungen[0].Contains("15"));
            // The id must appear at least twice in the state text, once as remembered and once in
            // the stored grant, while the token must not appear at all.
            check("Extra-Zeit: wunschId im Kanalstand gemerkt (erledigteWunschIds), Grant im " +
                  "Kanalstand, kein Token im Stand",
                Stand(root).Contains("erledigteWunschIds") &&
                Erledigt(root, "w_0123456789abcdef0123ab01") >= 2 && KeinTokenImStand(root));
            // The log check also requires that a parent's name appears in no log line.
            check("Extra-Zeit: Logeintrag relay-extra-zeit mit Minuten, ohne Elternname",
                log.Any(l => l.Contains("relay-extra-zeit") && l.Contains("15")) &&
                !log.Any(l => l.Contains("ottilie", StringComparison.OrdinalIgnoreCase)));
            // Disposed before the second channel opens the same folder, so the second channel
            // starts only from what the first one saved.
            await kanal.DisposeAsync();

            // Nach einem Neustart liefert der Kanal den Grant aus dem gespeicherten Stand,
            // ohne einen zweiten zu bauen.
            await using var kanal2 = KanalOhneNeuenStand(root, relay, log, () => jetzt.AddMinutes(5));
            // Five minutes later the relay delivers an empty list, so the single grant can only
            // come from the stored state, not from a rebuilt one.
            await kanal2.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: nach Neustart liefert der Kanal denselben Grant aus dem gespeicherten " +
                  "Stand (kein zweiter)",
                kanal2.HoleFreigaben() is { Count: 1 } r && r[0] is
                {
                    Minutes: 15,
                    By: "w_0123456789abcdef0123ab01",
                });
        }
        finally { Aufraeumen(root); }
    }

    /// <summary>
    /// Opens a channel on a folder that already holds state, without writing a new
    /// RelayKanalZustand, so earlier grants, remembered ids and open receipts carry over. Token,
    /// options and client are set up as in Kanal.
    /// </summary>
    private static RelayPolicyChannel KanalOhneNeuenStand(string root, WunschRelay relay, List<string> log,
        Func<DateTimeOffset> uhr)
    {
        var speicher = new SpeicherGeraeteToken();
        speicher.Schreiben(Geraet, "vdt_extrazeit-test");
        var optionen = new RelayKanalOptionen(WunschRelay.Basis, root, "kind", 7, null,
            TimeSpan.Zero, uhr, obj =>
            {
                lock (log) log.Add(JsonSerializer.Serialize(obj, ScreenTimeJson.Options));
            });
        var client = new HttpClient(relay)
        {
            BaseAddress = WunschRelay.Basis,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        return RelayPolicyChannel.Oeffnen(optionen, speicher, client);
    }

    // ---------------------------------------------------------------- doppelte Wünsche

    private static async Task DoppelterWunsch(Action<string, bool> check)
    {
        var root = Ordner("doppelt");
        try
        {
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            // With QuittungEntfernt off, an accepted receipt leaves the wish in the list, so all
            // three cycles receive the same wish.
            var relay = new WunschRelay { QuittungEntfernt = false };
            relay.RegelSetzen(1, Regel);
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab02", 60, null, jetzt, jetzt.AddHours(8)));
            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log, () => jetzt);

            // Three deliveries of one id: each delivery gets a receipt (3 in total), but only the
            // first builds the 60-minute grant and writes the relay-extra-zeit event, which is
            // counted exactly once.
            await kanal.EinZyklusAsync(CancellationToken.None);
            await kanal.EinZyklusAsync(CancellationToken.None);
            await kanal.EinZyklusAsync(CancellationToken.None);
            var freigaben = kanal.HoleFreigaben();
            check($"Extra-Zeit: derselbe Wunsch dreimal geliefert -> trotzdem genau ein Grant " +
                  $"({freigaben.Count}) mit 60 Minuten (Doppeltippen wie Apple)",
                freigaben.Count == 1 && freigaben[0].Minutes == 60);
            check($"Extra-Zeit: jede Lieferung wird (erneut) quittiert, Grant nicht erneut gebaut " +
                  $"({relay.Quittungen("w_0123456789abcdef0123ab02").Count} Quittungen)",
                relay.Quittungen("w_0123456789abcdef0123ab02").Count == 3 &&
                log.Count(l => l.Contains("\"ereignis\":\"relay-extra-zeit\"")) == 1);
        }
        finally { Aufraeumen(root); }
    }

    // ---------------------------------------------------------------- stufe tag

    private static async Task StufeTag(Action<string, bool> check)
    {
        var root = Ordner("tag");
        try
        {
            // 21:30 in Madrid (UTC+1); bis Mitternacht bleiben 150 Minuten.
            var jetzt = new DateTimeOffset(2026, 11, 16, 20, 30, 0, TimeSpan.Zero);
            var relay = new WunschRelay();
            relay.RegelSetzen(1, Regel);
            // Stufe tag with no minutes asks for the rest of the local day; the wish stays valid
            // for four more hours.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab03", null, "tag", jetzt, jetzt.AddHours(4)));
            var log = new List<string>();
            // The braced using disposes this channel before the second scenario opens its own
            // folder.
            await using (var kanal = Kanal(root, relay, log, () => jetzt))
            {
                await kanal.EinZyklusAsync(CancellationToken.None);
                var freigaben = kanal.HoleFreigaben();
                // From 20:30 UTC to local midnight at 23:00 UTC is 150 minutes. The expected grant
                // is AllowUntil with From at the clock and Until at that midnight, not
                // ExtraMinutes.
                check("Extra-Zeit: stufe tag um 21:30 Madrid -> Grant 150 Minuten bis Mitternacht " +
                      $"({(freigaben.Count == 1 ? freigaben[0].Minutes : -1)})",
                    freigaben.Count == 1 && freigaben[0] is
                    {
                        Kind: GrantKind.AllowUntil,
                        Minutes: 150,
                        From: var von,
                        Until: var bis,
                    } && von == jetzt &&
                        bis == new DateTimeOffset(2026, 11, 16, 23, 0, 0, TimeSpan.Zero));
                // The receipt's detail carries the computed figure, written as sperrzeit:150.
                var quittungenE3 = relay.Quittungen("w_0123456789abcdef0123ab03");
                check("Extra-Zeit: Quittung umgesetzt nennt die berechneten Minuten",
                    quittungenE3 is { Count: 1 } && quittungenE3[0].Contains("\"ergebnis\":\"umgesetzt\"") &&
                    quittungenE3[0].Contains("sperrzeit:150"));
            }
        }
        finally { Aufraeumen(root); }

        // Kurz vor Mitternacht: der Tag ist vorbei, der Wunsch wird als fehlgeschlagen gemerkt
        var root2 = Ordner("tag-ende");
        try
        {
            // At 22:59:30 UTC only 30 seconds of the local day remain. The check expects no grant,
            // a failed receipt giving the reason that the day is over, and the id remembered
            // exactly once.
            var spaet = new DateTimeOffset(2026, 11, 16, 22, 59, 30, TimeSpan.Zero);
            var relay = new WunschRelay();
            relay.RegelSetzen(1, Regel);
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab13", null, "tag", spaet, spaet.AddHours(1)));
            var log = new List<string>();
            await using var kanal2 = Kanal(root2, relay, log, () => spaet);
            await kanal2.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: stufe tag um 23:59:30 -> kein Grant, Quittung fehlgeschlagen mit Grund " +
                  "'tag ist vorbei', Wunsch gemerkt",
                kanal2.HoleFreigaben().Count == 0 &&
                relay.Quittungen("w_0123456789abcdef0123ab13") is { Count: 1 } q1 &&
                q1[0].Contains("\"ergebnis\":\"fehlgeschlagen\"") && q1[0].Contains("tag ist vorbei") &&
                Erledigt(root2, "w_0123456789abcdef0123ab13") == 1);
        }
        finally { Aufraeumen(root2); }
    }

    // ---------------------------------------------------------------- abgelaufener Wunsch

    private static async Task Abgelaufen(Action<string, bool> check)
    {
        var root = Ordner("abgelaufen");
        try
        {
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            var relay = new WunschRelay();
            relay.RegelSetzen(1, Regel);
            // gueltigBis equals the clock exactly, and a validity ending at now counts as expired.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab04", 15, null, jetzt.AddHours(-3), jetzt));
            // Und einer, der noch eine Sekunde gültig ist
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab05", 15, null, jetzt.AddHours(-3),
                jetzt.AddSeconds(1)));
            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log, () => jetzt);
            // The one cycle sees both wishes in the same delivery.
            await kanal.EinZyklusAsync(CancellationToken.None);
            var freigaben = kanal.HoleFreigaben();
            // The expired wish gets neither grant nor receipt. The wish valid for one more second
            // is granted and acknowledged once, so only the second id appears in the single grant.
            check("Extra-Zeit: Wunsch mit gueltigBis <= eigene Uhr: kein Grant, keine Quittung " +
                  $"(Server zeigt 'abgelaufen'); der noch gueltige bekommt Grant ({freigaben.Count})",
                freigaben.Count == 1 && freigaben[0].By == "w_0123456789abcdef0123ab05" &&
                relay.Quittungen("w_0123456789abcdef0123ab04").Count == 0 &&
                relay.Quittungen("w_0123456789abcdef0123ab05").Count == 1);
            // Because the expired id is not remembered, a later delivery of that id with a new
            // validity would still be processed; only the relay-extra-zeit-abgelaufen log line
            // records it.
            check("Extra-Zeit: abgelaufener Wunsch nicht in erledigteWunschIds (kommt er spaeter " +
                  "erneut gueltig, zaehlt er)",
                Erledigt(root, "w_0123456789abcdef0123ab04") == 0 &&
                log.Any(l => l.Contains("relay-extra-zeit-abgelaufen")));
        }
        finally { Aufraeumen(root); }
    }

    // ---------------------------------------------------------------- unplausible Minuten

    private static async Task UngueltigeMinuten(Action<string, bool> check)
    {
        var root = Ordner("ungueltig");
        try
        {
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            var relay = new WunschRelay();
            relay.RegelSetzen(1, Regel);
            // Each of the next four wishes must get exactly one failed receipt and no grant; zero
            // minutes is rejected.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab06", 0, null, jetzt, jetzt.AddHours(8)));
            // 721 minutes is rejected as well.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab07", 721, null, jetzt, jetzt.AddHours(8)));
            // Neither minutes nor stufe is given.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab08", null, null, jetzt, jetzt.AddHours(8)));
            // Stufe woche is rejected, unlike tag.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab09", null, "woche", jetzt, jetzt.AddHours(8)));
            // Ohne Kennung: keine Quittung, kein Grant
            relay.Wuensche.Add("{\"wunschId\":\"\",\"minuten\":15,\"stufe\":null,\"gesetztAm\":\"2026-11-16T15:00:00Z\",\"gueltigBis\":\"2026-11-16T23:00:00Z\"}");
            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log, () => jetzt);
            // One cycle evaluates all five wishes in the order the relay lists them.
            await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Extra-Zeit: 0 / 721 / keine Minuten und keine Stufe / unbekannte Stufe -> " +
                  $"kein Grant ({kanal.HoleFreigaben().Count}), je eine Quittung 'fehlgeschlagen'",
                kanal.HoleFreigaben().Count == 0 &&
                new[] { "w_0123456789abcdef0123ab06", "w_0123456789abcdef0123ab07",
                        "w_0123456789abcdef0123ab08", "w_0123456789abcdef0123ab09" }
                    .All(id => relay.Quittungen(id) is { Count: 1 } q &&
                               q[0].Contains("\"ergebnis\":\"fehlgeschlagen\"")));
            // Four receipts in total show that the empty-id wish was skipped without a request.
            // The status must stay connected with zero errors.
            var status = kanal.Status;
            check("Extra-Zeit: Wunsch ohne Kennung wird ignoriert (keine Quittung, kein Absturz), " +
                  "Kanal bleibt verbunden",
                relay.AlleQuittungen().Count == 4 && status is
                {
                    Lage: RelayKanalLage.Verbunden,
                    Fehler: 0,
                });
            // A failed wish is remembered like a granted one (its id appears once in the state),
            // so a later delivery is not evaluated again.
            check("Extra-Zeit: fehlgeschlagene Wuensche sind trotzdem gemerkt (kein zweiter Versuch " +
                  "mit gleichem Fehler)",
                Erledigt(root, "w_0123456789abcdef0123ab06") == 1);
        }
        finally { Aufraeumen(root); }
    }

    // ---------------------------------------------------------------- Quittung scheitert

    private static async Task QuittungWiederholen(Action<string, bool> check)
    {
        var root = Ordner("quittung");
        try
        {
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            var relay = new WunschRelay();
            relay.RegelSetzen(1, Regel);
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab10", 30, null, jetzt, jetzt.AddHours(8)));
            // Every receipt now gets a 500. With this status the relay keeps the wish in its list,
            // because only 204 and 409 remove it.
            relay.QuittungAntwort = HttpStatusCode.InternalServerError;
            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log, () => jetzt);

            // Ein Fehler beim Quittieren ist keine Trennung. Der Zyklus läuft im selben Durchlauf
            // bis zum Herzschlag und zu den Freigaben durch, der Grant steht, die Quittung bleibt offen
            // und wird im naechsten Durchlauf erneut versucht; das Log sagt es genau einmal.
            var pause = await kanal.EinZyklusAsync(CancellationToken.None);
            // Reads the persisted state through a separate store object. The check expects one
            // grant and one open receipt for ab10 with the result umgesetzt.
            var kanalStand = new RelayKanalStore(root, null).Laden();
            // Besides the stored state, the check expects one receipt attempt, one heartbeat, one
            // poll, a zero pause and zero errors.
            check("Extra-Zeit: Quittung scheitert (500): Grant steht, Quittung bleibt offen, Zyklus " +
                  $"laeuft trotzdem durch (Herzschlag {relay.Anzahl("POST", PfadHerzschlag)}, Poll " +
                  $"{relay.Anzahl("GET", PfadPoll)}, Pause {pause.TotalSeconds}s, Lage {kanal.Status.Lage}," +
                  $" Fehler {kanal.Status.Fehler})",
                kanalStand.ZeitFreigaben.Count == 1 && kanalStand.QuittungenOffen is { Count: 1 } qo &&
                qo[0] is { WunschId: "w_0123456789abcdef0123ab10", Ergebnis: "umgesetzt" } &&
                relay.Quittungen("w_0123456789abcdef0123ab10").Count == 1 &&
                pause == TimeSpan.Zero && relay.Anzahl("POST", PfadHerzschlag) == 1 &&
                relay.Anzahl("GET", PfadPoll) == 1 &&
                kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0 });
            check("Extra-Zeit: Herzschlag und Freigaben weiter erreichbar (HoleFreigaben liefert den " +
                  "Grant), Log relay-extra-zeit-quittung-wartet genau einmal",
                kanal.HoleFreigaben().Count == 1 &&
                log.Count(l => l.Contains("relay-extra-zeit-quittung-wartet")) == 1);
            // A second cycle with the 500 still set brings a second attempt, while the wait log
            // line stays at one.
            await kanal.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: zweiter Zyklus mit weiter 500: erneut versucht " +
                  $"({relay.Quittungen("w_0123456789abcdef0123ab10").Count}), Log nicht noch einmal",
                relay.Quittungen("w_0123456789abcdef0123ab10").Count == 2 &&
                log.Count(l => l.Contains("relay-extra-zeit-quittung-wartet")) == 1);

            // Wird die Quittung dann angenommen, ist die Versuchsserie des Wunsches beendet
            relay.QuittungAntwort = HttpStatusCode.NoContent;
            // With 204 accepted, the third attempt succeeds, the relay drops the wish and the open
            // list empties; the grant count stays 1.
            await kanal.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: naechster Zyklus wiederholt die Quittung " +
                  $"({relay.Quittungen("w_0123456789abcdef0123ab10").Count}), Grant weiterhin genau einer, " +
                  "Kanal wieder verbunden",
                relay.Quittungen("w_0123456789abcdef0123ab10").Count == 3 &&
                new RelayKanalStore(root, null).Laden().QuittungenOffen.Count == 0 &&
                kanal.HoleFreigaben().Count == 1);

            // Eine erledigte Quittung wird nicht erneut geschickt
            await kanal.EinZyklusAsync(CancellationToken.None);
            // Another cycle sends nothing more, so the count stays 3.
            check("Extra-Zeit: nach 204 keine weitere Quittung",
                relay.Quittungen("w_0123456789abcdef0123ab10").Count == 3);

            // 409 expired ist erledigt; die eigene Uhr (15:00) liegt vor gueltigBis (23:00), der
            // Grant bleibt
            relay.Wuensche.Clear();
            // New wish ab11 answered with 409. The relay removes it, and the channel drops the
            // open receipt after one attempt. Two cycles show it is not retried, and its grant
            // remains, so grants total 2 (ab10 and ab11).
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab11", 15, null, jetzt, jetzt.AddHours(8)));
            relay.QuittungAntwort = HttpStatusCode.Conflict;
            await kanal.EinZyklusAsync(CancellationToken.None);
            await kanal.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: 409 expired -> Quittung einmal versucht, dann verworfen, nicht wiederholt " +
                  $"({relay.Quittungen("w_0123456789abcdef0123ab11").Count}); Grant bleibt " +
                  "(eigene Uhr war < gueltigBis)",
                relay.Quittungen("w_0123456789abcdef0123ab11").Count == 1 &&
                kanal.HoleFreigaben().Count == 2 &&
                log.Any(l => l.Contains("relay-extra-zeit-quittung-verworfen")));

            // Dauerhafter Serverfehler: bis zu 20 Versuche, dann verworfen; der Grant bleibt, der
            // Kanal bleibt verbunden
            relay.Wuensche.Clear();
            // Wish ab12 is delivered once, then the list is cleared, so every later attempt can
            // only come from the open receipt. One cycle plus 24 more would allow 25 attempts; the
            // count must stop at 20. After that the receipt is dropped with a log line naming the
            // failed attempts, and grants total 3.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab12", 15, null, jetzt, jetzt.AddHours(8)));
            relay.QuittungAntwort = HttpStatusCode.InternalServerError;
            await kanal.EinZyklusAsync(CancellationToken.None);
            relay.Wuensche.Clear();
            for (var i = 0; i < 24; i++) await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Extra-Zeit: dauerhaft 500 -> genau 20 Versuche " +
                  $"({relay.Quittungen("w_0123456789abcdef0123ab12").Count}), dann verworfen mit Grund im " +
                  "Log, nichts mehr offen, Grant bleibt, Kanal verbunden",
                relay.Quittungen("w_0123456789abcdef0123ab12").Count == 20 &&
                new RelayKanalStore(root, null).Laden().QuittungenOffen.Count == 0 &&
                log.Any(l => l.Contains("relay-extra-zeit-quittung-verworfen") &&
                             l.Contains("w_0123456789abcdef0123ab12") &&
                             l.Contains("fehlversuche", StringComparison.OrdinalIgnoreCase)) &&
                kanal.HoleFreigaben().Count == 3 &&
                kanal.Status.Lage == RelayKanalLage.Verbunden);

            // Ein 429 auf die Quittung bricht den Zyklus ab; die Quittung bleibt offen
            relay.Wuensche.Clear();
            // Wish ab15 with 429 on its receipt: the cycle ends with a positive pause and one
            // counted error, and the receipt stays open in the stored state.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab15", 15, null, jetzt, jetzt.AddHours(8)));
            relay.QuittungAntwort = HttpStatusCode.TooManyRequests;
            var pause429 = await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Extra-Zeit: 429 auf die Quittung bricht den Zyklus ab wie bisher " +
                  $"(Pause {pause429.TotalSeconds}s, Fehler {kanal.Status.Fehler}), Quittung bleibt offen",
                pause429 > TimeSpan.Zero && kanal.Status.Fehler == 1 &&
                new RelayKanalStore(root, null).Laden().QuittungenOffen.Count == 1);
            // A 204 answer is restored and one more cycle runs; no check follows it.
            relay.QuittungAntwort = HttpStatusCode.NoContent;
            await kanal.EinZyklusAsync(CancellationToken.None);
        }
        finally { Aufraeumen(root); }

        // Nach dem Tagesende des Grants wird die offene Quittung verworfen
        var root2 = Ordner("quittung-tag");
        try
        {
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            // The first and only receipt attempt fails with 500 and stays open.
            var relay = new WunschRelay { QuittungAntwort = HttpStatusCode.InternalServerError };
            relay.RegelSetzen(1, Regel);
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab14", 15, null, jetzt, jetzt.AddHours(8)));
            var log = new List<string>();
            await using var kanal = Kanal(root2, relay, log, () => jetzt);
            await kanal.EinZyklusAsync(CancellationToken.None);
            relay.Wuensche.Clear();
            // The lambda given to Kanal captures the local jetzt, so reassigning it moves the
            // channel's clock to 07:00 UTC on the next day, past the grant's day. The open receipt
            // is then dropped without another attempt, leaving the count at 1, and the log line
            // mentions the day.
            jetzt = new DateTimeOffset(2026, 11, 17, 7, 0, 0, TimeSpan.Zero);
            await kanal.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: offene Quittung nach dem Tagesende des Grants verworfen " +
                  $"({relay.Quittungen("w_0123456789abcdef0123ab14").Count} Versuche), Grund im Log, " +
                  "nichts offen",
                relay.Quittungen("w_0123456789abcdef0123ab14").Count == 1 &&
                new RelayKanalStore(root2, null).Laden().QuittungenOffen.Count == 0 &&
                log.Any(l => l.Contains("relay-extra-zeit-quittung-verworfen") &&
                             l.Contains("w_0123456789abcdef0123ab14") &&
                             l.Contains("tag", StringComparison.OrdinalIgnoreCase)));
        }
        finally { Aufraeumen(root2); }
    }

    // ---------------------------------------------------------------- ohne Zeitzone

    private static async Task OhneRegel(Action<string, bool> check)
    {
        var root = Ordner("ohne-regel");
        try
        {
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            // No RegelSetzen yet: regel stays null, so every poll answers 204 and no rule arrives.
            var relay = new WunschRelay();
            // Noch keine Regel empfangen: keine Zeitzone bekannt
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab16", 15, null, jetzt, jetzt.AddHours(8)));
            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log, () => jetzt);
            // The wish is delivered in both cycles. It is neither granted, acknowledged nor
            // remembered, and the relay-extra-zeit-ohne-regel hint is logged only once.
            await kanal.EinZyklusAsync(CancellationToken.None);
            await kanal.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: ohne Regel (Zeitzone unbekannt) wird kein Wunsch verarbeitet: kein " +
                  $"Grant, keine Quittung ({relay.AlleQuittungen().Count}), nicht gemerkt, Hinweis " +
                  "relay-extra-zeit-ohne-regel genau einmal, Kanal verbunden",
                kanal.HoleFreigaben().Count == 0 && relay.AlleQuittungen().Count == 0 &&
                Erledigt(root, "w_0123456789abcdef0123ab16") == 0 &&
                log.Count(l => l.Contains("relay-extra-zeit-ohne-regel")) == 1 &&
                kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0 });

            // Sobald die Regel da ist, wird der noch offene Wunsch verarbeitet
            relay.RegelSetzen(1, Regel);
            // The next poll returns version 1. The check expects the waiting wish to be granted in
            // this same cycle, with the day taken from the rule's time zone.
            await kanal.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: sobald die Regel da ist, wird der Wunsch im selben Zyklus verarbeitet " +
                  "(Grant 15, Quittung umgesetzt, Tag nach Regel-Zeitzone)",
                kanal.HoleFreigaben() is { Count: 1 } h && h[0] is
                {
                    Minutes: 15,
                    By: "w_0123456789abcdef0123ab16",
                } && h[0].Day == new DateOnly(2026, 11, 16) &&
                relay.Quittungen("w_0123456789abcdef0123ab16").Count == 1);
        }
        finally { Aufraeumen(root); }
    }

    // ---------------------------------------------------------------- Sperrzeit

    private static async Task Sperrzeit(Action<string, bool> check)
    {
        // 21:30 in Madrid liegt in der Sperrzeit: Minuten werden zu einer befristeten Freigabe ab
        // jetzt, tag gilt bis lokale Mitternacht, nicht in den naechsten Tag
        var root = Ordner("sperrzeit");
        try
        {
            // 21:30 UTC, inside the rule's blocked period.
            var nacht = new DateTimeOffset(2026, 11, 16, 21, 30, 0, TimeSpan.Zero);
            var relay = new WunschRelay();
            relay.RegelSetzen(1, Regel);
            // Inside the blocked period, a 15-minute wish becomes AllowUntil from now to now plus
            // 15 minutes instead of ExtraMinutes, and the receipt detail starts with sperrzeit:15.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab20", 15, null, nacht, nacht.AddHours(2)));
            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log, () => nacht);
            await kanal.EinZyklusAsync(CancellationToken.None);
            var f20 = kanal.HoleFreigaben();
            check("Extra-Zeit: 15 Min waehrend der Sperrzeit -> befristete Freigabe AllowUntil, " +
                  "From = jetzt, Until = +15 Min, By = wunschId (" +
                  (f20.Count != 1 ? (object)f20.Count : f20[0].Kind) + ")",
                f20 is [{
                    Kind: GrantKind.AllowUntil,
                    Minutes: 15,
                    By: "w_0123456789abcdef0123ab20",
                    From: var von,
                    Until: var bis,
                }] && von == nacht && bis == nacht.AddMinutes(15) &&
                Waechter.GueltigeFreigabe(f20[0]));
            check("Extra-Zeit: Quittung umgesetzt, detail beginnt mit sperrzeit:15",
                relay.Quittungen("w_0123456789abcdef0123ab20") is { Count: 1 } q1 &&
                q1[0].Contains("\"ergebnis\":\"umgesetzt\"") &&
                q1[0].Contains("\"detail\":\"sperrzeit:15"));

            // tag in der Sperrzeit: bis lokale Mitternacht, nicht in den naechsten Tag
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab21", null, "tag", nacht, nacht.AddHours(2)));
            // Stufe tag at 21:30 UTC runs to local midnight at 23:00 UTC, which is 90 minutes,
            // never into the next day.
            await kanal.EinZyklusAsync(CancellationToken.None);
            // Looked up by id because the channel now holds two grants.
            var f21 = kanal.HoleFreigaben().FirstOrDefault(x => x.By == "w_0123456789abcdef0123ab21");
            check("Extra-Zeit: stufe tag in der Sperrzeit -> AllowUntil bis lokale Mitternacht " +
                  $"(90 Min), nicht in den naechsten Tag ({f21?.Minutes})",
                f21 is { Kind: GrantKind.AllowUntil, Minutes: 90 } &&
                f21.Until == new DateTimeOffset(2026, 11, 16, 23, 0, 0, TimeSpan.Zero) &&
                relay.Quittungen("w_0123456789abcdef0123ab21") is { Count: 1 } q2 &&
                q2[0].Contains("\"detail\":\"sperrzeit:90"));

            // Wunsch um 23:50 Madrid: die Freigabe endet um Mitternacht (10 Minuten)
            var spaet = new DateTimeOffset(2026, 11, 16, 22, 50, 0, TimeSpan.Zero);
            relay.Wuensche.Clear();
            // At 22:50 UTC only 10 minutes remain before 23:00 UTC, so the requested 15 are cut to
            // 10 and Until is that midnight.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab22", 15, null, spaet, spaet.AddHours(1)));
            // KanalOhneNeuenStand reopens the same root and keeps the two grants already stored, which is why
            // the later count is 3.
            await using var kanal2 = KanalOhneNeuenStand(root, relay, log, () => spaet);
            // This channel reads the folder that already holds the ab20 and ab21 grants, so the
            // new ab22 grant makes three.
            await kanal2.EinZyklusAsync(CancellationToken.None);
            var f22 = kanal2.HoleFreigaben().FirstOrDefault(x => x.By == "w_0123456789abcdef0123ab22");
            check("Extra-Zeit: 15 Min um 23:50 in der Sperrzeit -> Freigabe endet um Mitternacht " +
                  $"(10 Min) ({f22?.Minutes})",
                f22 is { Kind: GrantKind.AllowUntil, Minutes: 10 } &&
                f22.Until == new DateTimeOffset(2026, 11, 16, 23, 0, 0, TimeSpan.Zero));

            // Wiederholter Wunsch: kein zweiter Grant
            relay.QuittungEntfernt = false;
            relay.Wuensche.Clear();
            // Same id ab22 delivered again while the relay keeps it after receipts. The two cycles
            // add two receipts to the first one (3 in all) but no grant, so the total stays 3.
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab22", 15, null, spaet, spaet.AddHours(1)));
            await kanal2.EinZyklusAsync(CancellationToken.None);
            await kanal2.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: derselbe Wunsch erneut geliefert -> kein zweiter Grant " +
                  "(weiterhin genau 3), nur erneut quittiert",
                kanal2.HoleFreigaben() is { Count: 3 } &&
                kanal2.HoleFreigaben().Count(x => x.By == "w_0123456789abcdef0123ab22") == 1 &&
                relay.Quittungen("w_0123456789abcdef0123ab22").Count == 3);
        }
        finally { Aufraeumen(root); }

        // Ohne Sperrzeit (Tag um 15:00) unveraendert ExtraMinutes, die Quittung nennt budget
        var root2 = Ordner("budget");
        try
        {
            // 15:00 UTC lies outside the blocked period, so 60 minutes stays an ExtraMinutes grant
            // and the detail reads budget:60.
            var tag = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            var relay = new WunschRelay();
            relay.RegelSetzen(1, Regel);
            relay.Wuensche.Add(Wunsch("w_0123456789abcdef0123ab23", 60, null, tag, tag.AddHours(2)));
            var log = new List<string>();
            await using var kanal = Kanal(root2, relay, log, () => tag);
            await kanal.EinZyklusAsync(CancellationToken.None);
            check("Extra-Zeit: ohne Sperrzeit unveraendert ExtraMinutes, Quittung detail budget:60",
                kanal.HoleFreigaben() is [{ Kind: GrantKind.ExtraMinutes, Minutes: 60 }] &&
                relay.Quittungen("w_0123456789abcdef0123ab23") is { Count: 1 } q3 &&
                q3[0].Contains("\"detail\":\"budget:60"));
        }
        finally { Aufraeumen(root2); }
    }

    // ---------------------------------------------------------------- Relay ohne Endpunkt

    private static async Task RelayOhneEndpunkt(Action<string, bool> check)
    {
        var root = Ordner("alt");
        try
        {
            var jetzt = new DateTimeOffset(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
            // The wish endpoint answers 404 with a not_found body, as a relay without that
            // endpoint would.
            var relay = new WunschRelay { WuenscheAntwort = HttpStatusCode.NotFound };
            relay.RegelSetzen(1, Regel);
            var log = new List<string>();
            await using var kanal = Kanal(root, relay, log, () => jetzt);
            // Two cycles. Both send a heartbeat, but only the first asks for wishes; the 404
            // counts as no error, and the unsupported hint is logged once.
            var pause = await kanal.EinZyklusAsync(CancellationToken.None);
            await kanal.EinZyklusAsync(CancellationToken.None);

            // 404 ist kein Fehler — Herzschlag und Poll laufen, der Endpunkt wird im naechsten
            // Durchlauf nicht sofort wieder gefragt
            check("Extra-Zeit: GET wuensche 404 -> kein Fehler, Herzschlag und Poll laufen, " +
                  $"Pause 0 ({pause.TotalSeconds}s, Fehler {kanal.Status.Fehler})",
                pause == TimeSpan.Zero &&
                kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0 } &&
                relay.Anzahl("POST", PfadHerzschlag) == 2);
            check("Extra-Zeit: nach 404 wird der Endpunkt im naechsten Zyklus nicht sofort wieder " +
                  $"gefragt ({relay.Anzahl("GET", PfadWuensche)} GET), Hinweis einmal im Log",
                relay.Anzahl("GET", PfadWuensche) == 1 &&
                log.Count(l => l.Contains("relay-extra-zeit-nicht-unterstuetzt")) == 1);
        }
        finally { Aufraeumen(root); }
    }

    // ---------------------------------------------------------------- Faehigkeit

    private static void Faehigkeit(Action<string, bool> check)
    {
        // Checked last so that it runs only after all other cases have been reported.
        check("Extra-Zeit: Faehigkeit 'extra-zeit' steht in WaechterFaehigkeiten.Liste (erst mit " +
              "gruenen uebrigen Faellen)",
            WaechterFaehigkeiten.Hat("extra-zeit"));
    }

    // ---------------------------------------------------------------- Fake-Relay: die Wunschdrahtform

    /// <summary>
    /// Antwortet im selben Prozess an Stelle des Relays. Zeichnet alle Aufrufe auf und hält den
    /// Wunsch-Bestand hinter der Sperre auf <see cref="aufrufe"/>.
    /// </summary>
    internal sealed class WunschRelay : HttpMessageHandler
    {
        /// <summary>
        /// A name under the reserved .invalid domain, which never resolves; requests reach this
        /// handler only because the HttpClient is built on it.
        /// </summary>
        public static readonly Uri Basis = new("https://relay.invalid/");

        /// <summary>Die im Test gesetzten Wünsche (Zeilen der "wuensche"-Antwort); der Test darf erweitern,
        /// solange kein Aufruf läuft.</summary>
        public List<string> Wuensche { get; } = new();

        /// <summary>Wie der Server auf die Quittung antwortet; 204 ist der übliche Fall.</summary>
        public HttpStatusCode QuittungAntwort { get; set; } = HttpStatusCode.NoContent;

        /// <summary>Wie der Server auf den Wunsch-Abruf antwortet (404: ein Relay ohne diesen Endpunkt).</summary>
        public HttpStatusCode WuenscheAntwort { get; set; } = HttpStatusCode.OK;

        /// <summary>Ob eine angenommene Quittung den Wunsch aus der nächsten Lieferung entfernt (Normalfall);
        /// im Fall doppelter Wünsche aus, damit dieselbe Liste mehrfach geliefert wird.</summary>
        public bool QuittungEntfernt { get; set; } = true;

        /// <summary>
        /// Every request in arrival order; entries are only appended. The list is also the lock
        /// object for Wuensche and regel.
        /// </summary>
        private readonly List<Aufruf> aufrufe = new();

        /// <summary>
        /// Null until RegelSetzen. Item1 is the rule version compared in the poll; Item2 is payload
        /// JSON inserted unquoted into the poll answer.
        /// </summary>
        private (long, string)? regel;

        /// <summary>
        /// Replaces any earlier rule; the next poll with a lower rulesVersion receives it.
        /// </summary>
        public void RegelSetzen(long version, string payloadJson)
        {
            lock (aufrufe) regel = (version, payloadJson);
        }

        /// <summary>
        /// Exact match on method and query-free path; unauthorized requests are counted too.
        /// </summary>
        public int Anzahl(string methode, string pfad)
        {
            lock (aufrufe) return aufrufe.Count(a => a.Methode == methode && a.Pfad == pfad);
        }

        /// <summary>
        /// Bodies of all receipt POSTs for one id in the order sent, including attempts the relay
        /// answered with an error.
        /// </summary>
        public List<string> Quittungen(string wunschId)
        {
            lock (aufrufe)
                return aufrufe
                    .Where(a => a.Methode == "POST" && a.Pfad == "api/v1/device/wuensche/" + wunschId + "/quittung")
                    .Select(a => a.Rumpf).ToList();
        }

        /// <summary>
        /// Every receipt POST for any id, as full records.
        /// </summary>
        public List<Aufruf> AlleQuittungen()
        {
            lock (aufrufe)
                return aufrufe.Where(a => a.Methode == "POST" && a.Pfad.EndsWith("/quittung", StringComparison.Ordinal))
                    .ToList();
        }

        /// <summary>
        /// Reads the wait value from each poll's query. A poll without a wait parameter leaves the
        /// group empty, and int.Parse then throws a FormatException.
        /// </summary>
        public List<int> PollWarten()
        {
            lock (aufrufe)
                return aufrufe.Where(a => a.Pfad == PfadPoll)
                    .Select(a => int.Parse(Regex.Match(a.Abfrage, "[?&]wait=(\\d+)").Groups[1].Value,
                        CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// One recorded request: HTTP method, trimmed path, raw query string (with its leading ?)
        /// and body text.
        /// </summary>
        public sealed record Aufruf(string Methode, string Pfad, string Abfrage, string Rumpf);

        /// <summary>
        /// Records the request, checks the bearer header, then answers by path; the switch order
        /// matters because the receipt case must be tested before the 404 default.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken ct)
        {
            // A request without content records an empty body.
            var rumpf = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
            // AbsolutePath excludes the query, which is kept separately in Abfrage; dropping the
            // leading slash matches the path constants.
            var pfad = request.RequestUri!.AbsolutePath.TrimStart('/');
            // Recorded before the auth check and before any status is chosen, so failed receipts
            // still count as attempts.
            lock (aufrufe) aufrufe.Add(new Aufruf(request.Method.Method, pfad, request.RequestUri.Query, rumpf));
            // Only a Bearer header with a token longer than 4 characters passes; anything else
            // gets 401. The test token vdt_extrazeit-test qualifies.
            if (request.Headers.Authorization is not
                { Scheme: "Bearer", Parameter: { Length: > 4 } })
            {
                return Json(HttpStatusCode.Unauthorized, "{\"error\":\"unauthorized\"}");
            }

            switch (pfad)
            {
                // Only a GET on the exact wish path lands here; a POST there falls through to the
                // 404 default.
                case PfadWuensche when request.Method == HttpMethod.Get:
                    // Any status other than 200 is answered with a not_found body. The relay-without-endpoint
                    // case uses this with 404 to imitate a relay that lacks the endpoint.
                    if (WuenscheAntwort != HttpStatusCode.OK)
                        return Json(WuenscheAntwort, "{\"error\":\"not_found\"}");
                    // The list is read under the same lock the accessors use. Its raw JSON strings
                    // are joined into the array, followed by a fixed server time.
                    string wuenscheJson;
                    lock (aufrufe)
                        wuenscheJson = "{\"wuensche\":[" + string.Join(",", Wuensche) +
                            "],\"now\":\"2026-11-16T15:00:00Z\"}";
                    return Json(HttpStatusCode.OK, wuenscheJson);
                // Matches any POST to wuensche/{id}/quittung; other methods on that path fall
                // through to the 404 default.
                case var _ when pfad.StartsWith("api/v1/device/wuensche/", StringComparison.Ordinal) &&
                                pfad.EndsWith("/quittung", StringComparison.Ordinal) &&
                                request.Method == HttpMethod.Post:
                    var id = pfad[(PfadWuensche.Length + 1)..^"/quittung".Length];
                    // Only an accepted (204) or expired (409) receipt removes the wish from later
                    // deliveries, and only while QuittungEntfernt is on. Removal matches any wish
                    // text containing the quoted id.
                    if (QuittungAntwort is HttpStatusCode.NoContent or HttpStatusCode.Conflict)
                    {
                        lock (aufrufe)
                            if (QuittungEntfernt) Wuensche.RemoveAll(w =>
                                w.Contains("\"" + id + "\"", StringComparison.Ordinal));
                    }
                    // 204 answers with no body.
                    if (QuittungAntwort == HttpStatusCode.NoContent)
                        return new HttpResponseMessage(HttpStatusCode.NoContent);
                    // Any other configured status returns a JSON error body: expired for 409, a
                    // generic error otherwise.
                    return Json(QuittungAntwort,
                        QuittungAntwort == HttpStatusCode.Conflict ? "{\"error\":\"expired\"}"
                                                                   : "{\"error\":\"fehler\"}");
                case PfadHerzschlag:
                    // The heartbeat always reports rules version 0 and the same fixed server time.
                    return Json(HttpStatusCode.OK, "{\"serverTime\":\"2026-11-16T15:00:00Z\",\"rulesVersion\":0}");
                case "api/v1/device/schutzstatus":
                    // Answered with an empty JSON object; no check counts these calls.
                    return Json(HttpStatusCode.OK, "{}");
                case "api/v1/device/rules/ack":
                    // Answered with 204; no check counts these calls.
                    return new HttpResponseMessage(HttpStatusCode.NoContent);
                case PfadPoll:
                    // Reads rulesVersion from the query; without it the version counts as 0.
                    var poll = Regex.Match(request.RequestUri.Query, "[?&]rulesVersion=(\\d+)");
                    var version = poll.Success ? long.Parse(poll.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                    lock (aufrufe)
                    {
                        // Rules are returned only while the stored version is newer than the
                        // requested one. Otherwise the answer is 204, for example when the request
                        // and the relay both hold version 1.
                        if (regel is { } r && r.Item1 > version)
                            return Json(HttpStatusCode.OK,
                                $"{{\"rules\":{{\"version\":{r.Item1},\"payload\":{r.Item2}," +
                                $"\"updatedAt\":\"2026-11-16T15:00:00Z\"}},\"decisions\":[],\"decisionSeq\":0}}");
                        return new HttpResponseMessage(HttpStatusCode.NoContent);
                    }
                default:
                    // Every other path or method gets 404 with a not_found body.
                    return Json(HttpStatusCode.NotFound, "{\"error\":\"not_found\"}");
            }
        }

        /// <summary>
        /// Wraps a JSON string as UTF-8 application/json content with the given status.
        /// </summary>
        private static HttpResponseMessage Json(HttpStatusCode s, string json) => new(s)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
    }
}
