/*
 * Exercises the relay policy channel end to end against an in-process test relay, each scenario in
 * its own temporary data folder that is removed afterwards. The Kanal helper first stores a paired
 * state and an in-memory device token, then opens the channel with a fixed clock and a log
 * callback that turns each event into one JSON line. Tests then drive single cycles with
 * EinZyklusAsync, optionally injecting faults through StoerRelay. They read back the returned
 * pause, Status, the persisted store, the log lines and the receipts the relay recorded. Every
 * result goes to the caller's check callback as a description plus a boolean.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;

namespace FenvaRix;

/// <summary>
/// Pruefungen des Relay-Kanals: Widerruf, Fehlerbilder und Wiederverbinden, Wartezeiten, lokales Entkoppeln und Tresor-Ziel,
/// Kommandozeile, Minuten- und Tagesgrenzen der Extra-Zeit-Wuensche und die Erledigt-Liste unter Dauerlast.
/// </summary>
public static class RelayKanalRestTests
{
    /// <summary>
    /// Default clock for every channel opened by Kanal and the gesetztAm stamp in every wish built
    /// by Wunsch; TagGrenzen passes its own clock instead.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = new(2026, 11, 16, 15, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Written both into the stored state and into the token, so Oeffnen finds a matching pair;
    /// LokalEntkoppeln shows that a token for a different device is rejected.
    /// </summary>
    private const string Geraet = "d_0123456789abcdef0123abcf";

    /// <summary>
    /// Rule text the test relay serves as version 1 in MinutenGrenzen, ErledigtListe and
    /// TagesWunschDurchreichen.
    /// </summary>
    private static readonly string Regel = WaechterFaehigkeitenTests.Regel(1, budget: 45);

    /// <summary>
    /// Only builds the path; nothing is created here, which Kommandozeile relies on when it checks
    /// that argument validation leaves no folder behind. The 12 GUID hex characters keep repeated
    /// runs apart.
    /// </summary>
    private static string Ordner(string name) =>
        Path.Combine(Path.GetTempPath(), "vv-kanalrest-" + name + "-" + Guid.NewGuid().ToString("N")[..12]);

    private static void Aufraeumen(string root) => WaechterFaehigkeitenTests.Aufraeumen(root);

    /// <summary>
    /// Runs the scenarios one after another, awaiting each, so no two channels or Console.Error
    /// redirections overlap.
    /// </summary>
    public static async Task Ausfuehren(Action<string, bool> check)
    {
        await Widerrufen(check);
        await FehlerUndWiederverbinden(check);
        Wartezeiten(check);
        LokalEntkoppeln(check);
        await Kommandozeile(check);
        await MinutenGrenzen(check);
        await TagGrenzen(check);
        await ErledigtListe(check);
    }

    /// <summary>
    /// The stored state must exist before Oeffnen, because opening without it throws an
    /// InvalidOperationException containing 'nicht gekoppelt' (see LokalEntkoppeln). The relay URL
    /// saved here must match the options' base, or opening is refused with 'anderen Relay'.
    /// </summary>
    private static RelayPolicyChannel Kanal(string root, HttpMessageHandler relay, List<string> log,
        Func<DateTimeOffset>? uhr = null)
    {
        // Persists the pairing under the same root the options point to, as relay-kanal.json.
        new RelayKanalStore(root).Speichern(new RelayKanalZustand
        {
            RelayUrl = ExtraZeitTests.WunschRelay.Basis.AbsoluteUri,
            DeviceId = Geraet,
            FamilyId = "f_0123456789abcdef0123abcf"
        });
        // Token kept in memory only; the persisted file must never contain it, which Widerrufen
        // checks via the 'vdt_' prefix.
        var token = new SpeicherGeraeteToken();
        token.Schreiben(Geraet, "vdt_kanalrest-test");
        // Positional options: relay base, data folder, the remaining literal values as given, a
        // zero TimeSpan, the clock (caller's or the fixed Jetzt) and the log sink; the trailing
        // arguments are left null.
        var options = new RelayKanalOptionen(
            ExtraZeitTests.WunschRelay.Basis,
            root,
            "kind",
            7,
            null,
            TimeSpan.Zero,
            uhr ?? (() => Jetzt),
            e =>
            {
                // Writer and Zeilen both lock the list itself, so a count never runs while a line
                // is being appended, even if the channel logs from another thread.
                lock (log)
                    log.Add(System.Text.Json.JsonSerializer.Serialize(e, ScreenTimeJson.Options));
            },
            null,
            null,
            null);
        // The HttpClient has no timeout of its own, so only the cancellation token passed to
        // EinZyklusAsync can cut a request short; the handler is either the plain test relay or a
        // StoerRelay wrapping it.
        return RelayPolicyChannel.Oeffnen(options, token,
            new HttpClient(relay) { BaseAddress = ExtraZeitTests.WunschRelay.Basis, Timeout = Timeout.InfiniteTimeSpan });
    }

    /// <summary>Ein Extra-Zeit-Wunsch als JSON, wie ihn der Relay liefert.</summary>
    private static string Wunsch(string id, string minutenJson, string stufeJson, DateTimeOffset gueltigBis) =>
        $$"""
        {"wunschId":"{{id}}","minuten":{{minutenJson}},"stufe":{{stufeJson}},"gesetztAm":"{{Jetzt:O}}","gueltigBis":"{{gueltigBis:O}}"}
        """;

    /// <summary>
    /// Counts lines containing every fragment, compared ordinally; with ("\"lage\":\"fehler\"",
    /// "\"fehler\":3") only the third error line matches, and with no fragments every line counts.
    /// </summary>
    private static int Zeilen(List<string> log, params string[] teile)
    {
        lock (log)
            return log.Count(l => teile.All(t => l.Contains(t, StringComparison.Ordinal)));
    }

    /// <summary>Reicht Anfragen an den Test-Relay weiter, ausser eine gesetzte Stoerung liefert eine eigene Antwort oder wirft.</summary>
    private sealed class StoerRelay : HttpMessageHandler
    {
        /// <summary>
        /// Forwards unfaulted requests to the wrapped test relay, which therefore still answers
        /// normally once Stoerung is cleared.
        /// </summary>
        private readonly HttpMessageInvoker weiter;
        public StoerRelay(ExtraZeitTests.WunschRelay innen) => weiter = new HttpMessageInvoker(innen);
        /// <summary>
        /// Returning a response short-circuits the request, returning null forwards it, and
        /// throwing makes the exception leave SendAsync directly, as a network failure would.
        /// </summary>
        public Func<HttpRequestMessage, HttpResponseMessage?>? Stoerung { get; set; }
        /// <summary>
        /// Counts every request including faulted and forwarded ones, so Widerrufen can prove that
        /// a revoked channel sends nothing at all.
        /// </summary>
        public int Aufrufe { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken ct)
        {
            // Incremented before the fault runs, so requests that end in a thrown exception are
            // counted too.
            Aufrufe++;
            var antwort = Stoerung?.Invoke(request);
            return antwort is null ? weiter.SendAsync(request, ct) : Task.FromResult(antwort);
        }

        /// <summary>
        /// Builds an error body {"error":code}; the channel's reported reason joins status and
        /// code, so 500 with 'kaputt' becomes 'HTTP 500 kaputt'.
        /// </summary>
        public static HttpResponseMessage Antwort(HttpStatusCode s, string code, int? retryAfter = null)
        {
            var antwort = new HttpResponseMessage(s)
            {
                Content = new StringContent("{\"error\":\"" + code + "\"}",
                    System.Text.Encoding.UTF8, "application/json"),
            };
            // Retry-After is added as whole seconds in invariant culture, bypassing header
            // validation; without a value the header is absent, which the 429 test uses to reach
            // the 30 s default.
            if (retryAfter is { } sekunden)
                antwort.Headers.TryAddWithoutValidation("Retry-After",
                    sekunden.ToString(CultureInfo.InvariantCulture));
            return antwort;
        }
    }

    /// <summary>
    /// Returns the IOException message or null when the call succeeds; any other exception type
    /// propagates and fails the scenario instead of being read as a message.
    /// </summary>
    private static string? Wirft(Action a)
    {
        try
        {
            a();
            return null;
        }
        catch (IOException e)
        {
            return e.Message;
        }
    }

    /// <summary>Widerruf: 401 vom Relay geht auf Hoechstwartezeit, der Widerruf steht auf der Platte, die letzte Regel gilt offline weiter und weitere Zyklen fragen den Relay nicht mehr.</summary>
    private static async Task Widerrufen(Action<string, bool> check)
    {
        // Two nested try blocks: the inner one disposes the channel, the outer one deletes the
        // folder only afterwards, so the channel is closed before its files are removed.
        var root = Ordner("widerruf");
        try
        {
        var relay = new StoerRelay(new ExtraZeitTests.WunschRelay());
        var log = new List<string>();
        var kanal = Kanal(root, relay, log);
        try
        {
            // Before any cycle the channel reports Verbindet with no errors, and both getters
            // refuse with the same message because nothing has been fetched yet.
            check($"Kanal: vor dem ersten Zyklus ist der Kanal nicht erreichbar (Lage {kanal.Status.Lage}); Regel und Freigaben werfen 'Relay nicht erreichbar'",
                kanal.Status is { Lage: RelayKanalLage.Verbindet, Fehler: 0 }
                && Wirft(() => kanal.HoleRegel()) == "Relay nicht erreichbar"
                && Wirft(() => kanal.HoleFreigaben()) == "Relay nicht erreichbar");

            // Every request is answered 401; revocation is a distinct outcome, not an ordinary
            // error.
            relay.Stoerung = _ => StoerRelay.Antwort(HttpStatusCode.Unauthorized, "unauthorized");
            TimeSpan pause = await kanal.EinZyklusAsync(CancellationToken.None);
            var status = kanal.Status!;
            // Revocation leaves the error counter at 0 and jumps straight to MaxWartezeit instead
            // of starting the 1 s backoff sequence.
            check($"Kanal: 401 vom Relay -> Lage Widerrufen ({status.Lage}), Pause = Hoechstwartezeit ({pause.TotalSeconds}s), letzter Fehler 'widerrufen' ({status.LetzterFehler}), kein Fehlerzaehler ({status.Fehler})",
                status is
                {
                    Lage: RelayKanalLage.Widerrufen,
                    Fehler: 0,
                    LetzterFehler: "widerrufen",
                } && pause == RelayPolicyChannel.MaxWartezeit
                  && status.LetzteWartezeit == RelayPolicyChannel.MaxWartezeit);
            // A fresh store instance reads the flag from disk, which is what lets it survive a
            // restart.
            check("Kanal: Widerruf steht im Kanalstand auf der Platte (ueberlebt einen Neustart), ohne Token",
                new RelayKanalStore(root).Laden().Widerrufen
                && !File.ReadAllText(Path.Combine(root, "relay-kanal.json")).Contains("vdt_", StringComparison.Ordinal));
            // The first count requires the full message; the second proves no other revocation
            // line was written alongside it.
            check($"Kanal: genau eine Logzeile lage=widerrufen mit Hinweis 'letzte Regel gilt offline weiter' ({Zeilen(log, "\"lage\":\"widerrufen\"")})",
                Zeilen(log, "\"ereignis\":\"relay\"", "\"lage\":\"widerrufen\"", "letzte Regel gilt offline weiter") == 1
                && Zeilen(log, "\"lage\":\"widerrufen\"") == 1);
            // After revocation the rule getter names the revocation, while the grants getter still
            // reports the relay as unreachable.
            check("Kanal: nach dem Widerruf wirft die Regelabfrage 'Gerät beim Relay widerrufen', Freigaben 'Relay nicht erreichbar'",
                Wirft(() => kanal.HoleRegel()) == "Gerät beim Relay widerrufen"
                && Wirft(() => kanal.HoleFreigaben()) == "Relay nicht erreichbar");

            // Clearing the fault means any request would now succeed, so an unchanged Aufrufe
            // proves the channel stopped asking rather than being refused again.
            int vorher = relay.Aufrufe;
            relay.Stoerung = null;
            TimeSpan weiterePause = await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Kanal: widerrufen bleibt widerrufen - weitere Zyklen fragen den Relay nicht mehr ({relay.Aufrufe - vorher} Aufrufe), Pause Hoechstwartezeit, keine zweite Logzeile",
                relay.Aufrufe == vorher && weiterePause == RelayPolicyChannel.MaxWartezeit
                && kanal.Status.Lage == RelayKanalLage.Widerrufen
                && Zeilen(log, "\"lage\":\"widerrufen\"") == 1);
        }
        finally
        {
            // kanal is never null here; the guard only protects the dispose.
            if (kanal is not null) await kanal.DisposeAsync();
        }
        }
        finally
        {
            Aufraeumen(root);
        }
    }

    /// <summary>Fehlerbilder ohne Widerruf: 5xx, 429 mit Retry-After, Verbindungsfehler; Wiederverbinden setzt die Wartezeit zurueck und schreibt genau eine Erholungszeile.</summary>
    private static async Task FehlerUndWiederverbinden(Action<string, bool> check)
    {
        var root = Ordner("fehler");
        try
        {
        var relay = new StoerRelay(new ExtraZeitTests.WunschRelay());
        var log = new List<string>();
        var kanal = Kanal(root, relay, log);
        try
        {
            // A successful cycle returns a zero pause, meaning the caller may run the next cycle
            // immediately.
            TimeSpan ohneStoerung = await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Kanal: erster Zyklus ohne Stoerung -> verbunden, keine Pause ({ohneStoerung.TotalSeconds}s), genau eine Logzeile lage=verbunden nachFehlern=0",
                ohneStoerung == TimeSpan.Zero
                && kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0, LetzterFehler: null }
                && Zeilen(log, "\"lage\":\"verbunden\"", "\"nachFehlern\":0") == 1);

            // Only the transition into Verbunden is logged; staying connected writes nothing.
            await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Kanal: ein weiterer Zyklus ohne Fehler schreibt keine zweite Logzeile 'verbunden' ({Zeilen(log, "\"lage\":\"verbunden\"")})",
                Zeilen(log, "\"lage\":\"verbunden\"") == 1);

            // HTTP 500: 1 s, 2 s, 4 s waechst mit den Fehlern
            relay.Stoerung = _ => StoerRelay.Antwort(HttpStatusCode.InternalServerError, "kaputt");
            // With 1, 2 and 3 errors the pause is 2^(n-1) s, giving 1, 2 and 4 s, the same values
            // Wartezeiten checks through Backoff.
            TimeSpan p1 = await kanal.EinZyklusAsync(CancellationToken.None);
            TimeSpan p2 = await kanal.EinZyklusAsync(CancellationToken.None);
            TimeSpan p3 = await kanal.EinZyklusAsync(CancellationToken.None);
            var nachDreiFehlern = kanal.Status!;
            // LetzteWartezeit records the pause from the latest cycle, here the 4 s of the third
            // error.
            check($"Kanal: drei Zyklen mit HTTP 500 -> Wartezeit 1 s, 2 s, 4 s ({p1.TotalSeconds}/{p2.TotalSeconds}/{p3.TotalSeconds}), Fehlerzaehler 3 ({nachDreiFehlern.Fehler}), letzter Fehler 'HTTP 500 kaputt' ({nachDreiFehlern.LetzterFehler})",
                p1 == TimeSpan.FromSeconds(1) && p2 == TimeSpan.FromSeconds(2) && p3 == TimeSpan.FromSeconds(4)
                && nachDreiFehlern is { Fehler: 3, LetzterFehler: "HTTP 500 kaputt" }
                && nachDreiFehlern.LetzteWartezeit == p3);
            // Each error writes its own line; only the third carries fehler 3 together with
            // warteSekunden 4, so that combination matches exactly once.
            check($"Kanal: je Fehler eine Logzeile lage=fehler mit Zaehler, Grund und Wartezeit ({Zeilen(log, "\"lage\":\"fehler\"")})",
                Zeilen(log, "\"lage\":\"fehler\"") == 3
                && Zeilen(log, "\"ereignis\":\"relay\"", "\"lage\":\"fehler\"", "\"fehler\":3", "\"grund\":\"HTTP 500 kaputt\"", "\"warteSekunden\":4") == 1);

            // 429 mit Retry-After geht vor
            relay.Stoerung = _ => StoerRelay.Antwort(HttpStatusCode.TooManyRequests, "rate_limited", 17);
            // At the fourth error the count alone would give 2^3 = 8 s; the 17 s from Retry-After
            // wins instead.
            TimeSpan pause429 = await kanal.EinZyklusAsync(CancellationToken.None);
            // The fifth error without the header yields 30 s rather than the 2^4 = 16 s of the
            // count; 429 still raises the counter, which reaches 5.
            relay.Stoerung = _ => StoerRelay.Antwort(HttpStatusCode.TooManyRequests, "rate_limited");
            TimeSpan pause429ohne = await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Kanal: HTTP 429 -> Wartezeit aus Retry-After (17 s: {pause429.TotalSeconds}), ohne Retry-After 30 s ({pause429ohne.TotalSeconds}); letzter Fehler 'HTTP 429 rate_limited'",
                pause429 == TimeSpan.FromSeconds(17) && pause429ohne == TimeSpan.FromSeconds(30)
                && kanal.Status is { Fehler: 5, LetzterFehler: "HTTP 429 rate_limited" });

            // Verbindungsfehler: Grund ist nur der Fehlertyp, ohne Inhalt
            relay.Stoerung = _ => throw new HttpRequestException("Leitung weg");
            // The sixth error gives 2^5 = 32 s; its reason is only the exception type name, so the
            // message text 'Leitung weg' is not kept.
            TimeSpan pauseNetz = await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Kanal: Verbindungsfehler -> Grund ist der Fehlertyp ohne Inhalt ({kanal.Status!.LetzterFehler}), Wartezeit 2^5 = 32 s ({pauseNetz.TotalSeconds})",
                kanal.Status is { Fehler: 6, LetzterFehler: "HttpRequestException" }
                && pauseNetz == TimeSpan.FromSeconds(32));

            // Relay wieder da: keine Pause, eine Erholungszeile mit der gesammelten Zahl
            relay.Stoerung = null;
            // One good cycle resets the counter and the reason to 0 and null, and the single
            // recovery line carries the six errors collected before it.
            TimeSpan zurueck = await kanal.EinZyklusAsync(CancellationToken.None);
            check($"Kanal: Relay wieder da -> keine Pause ({zurueck.TotalSeconds}s), Fehlerzaehler 0, Logzeile lage=verbunden nachFehlern=6",
                zurueck == TimeSpan.Zero
                && kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0, LetzterFehler: null }
                && Zeilen(log, "\"lage\":\"verbunden\"", "\"nachFehlern\":6") == 1
                && Zeilen(log, "\"lage\":\"verbunden\"") == 2);
        }
        finally
        {
            if (kanal is not null) await kanal.DisposeAsync();
        }
        }
        finally
        {
            Aufraeumen(root);
        }
    }

    /// <summary>Wartezeit in Sekunden nach der gegebenen Fehlerzahl und einem optionalen Retry-After-Wert.</summary>
    internal static double Warte(int fehler, int? retry = null) =>
        RelayPolicyChannel.Backoff(fehler, retry).TotalSeconds;

    /// <summary>
    /// Pause rule as checked: n=0 and n=1 both give 1 s, n=9 gives 2^8 = 256 s, n=10 would be 512 s
    /// and is capped at 300 s. A Retry-After value overrides the count entirely (9 errors with
    /// Retry-After 1 give 1 s) and is clamped to 1..300, so 0 becomes 1 and 9999 becomes 300.
    /// </summary>
    private static void Wartezeiten(Action<string, bool> check)
    {
        check($"Kanal: Wartezeit 2^(n-1) s: n=0 -> {Warte(0)}, 1 -> {Warte(1)}, 2 -> {Warte(2)}, 3 -> {Warte(3)}, 9 -> {Warte(9)}; ab n=10 gedeckelt auf 300 s ({Warte(10)}, {Warte(11)}, {Warte(500)})",
            Warte(0) == 1 && Warte(1) == 1 && Warte(2) == 2 && Warte(3) == 4 && Warte(9) == 256
            && Warte(10) == 300 && Warte(11) == 300 && Warte(500) == 300);
        check($"Kanal: Retry-After hat Vorrang und liegt zwischen 1 und 300 s (0 -> {Warte(9, 0)}, 1 -> {Warte(9, 1)}, 45 -> {Warte(1, 45)}, 300 -> {Warte(1, 300)}, 9999 -> {Warte(1, 9999)})",
            Warte(9, 0) == 1 && Warte(9, 1) == 1 && Warte(1, 45) == 45 && Warte(1, 300) == 300 && Warte(1, 9999) == 300);
    }

    /// <summary>Lokales Entkoppeln: Stand und Token weg; ohne Kopplung, mit fremdem Token oder anderem Relay wird Oeffnen abgelehnt. Das Tresor-Ziel haengt nur am Datenordner (gleiche Ordner -> gleicher Name, ohne Ruecksicht auf Gross/Klein und Schluss-Trenner, anders fuer andere).</summary>
    private static void LokalEntkoppeln(Action<string, bool> check)
    {
        // No channel is opened here; store, token and static helpers are tested directly on the
        // folder.
        var root = Ordner("entkoppeln");
        try
        {
            // The store only points at the folder; a missing file loads as an unpaired state with
            // an empty done list, and deleting then reports false.
            var store = new RelayKanalStore(root);
            var leer = store.Laden();
            check("Kanal: ohne Datei liefert Laden einen leeren Stand (nicht gekoppelt), Loeschen meldet false",
                leer is { DeviceId: null, RelayUrl: null, Widerrufen: false, RegelVersion: 0 }
                && leer.ErledigteWunschIds.Count == 0 && !store.Loeschen());
            store.Speichern(new RelayKanalZustand
            {
                RelayUrl = "https://relay.invalid/",
                DeviceId = Geraet,
                FamilyId = "f_0123456789abcdef0123abcf",
                RegelVersion = 7,
                ErledigteWunschIds = ["w_1"],
            });
            // A second instance reads what the first wrote, so the check covers the file on disk
            // and not state held in memory.
            var wieder = new RelayKanalStore(root).Laden();
            // The folder must hold exactly relay-kanal.json, so no temporary file may remain after
            // saving; Datei is the full path of that file.
            check("Kanal: Speichern und Laden erhalten den Stand; im Ordner bleibt genau die Datei relay-kanal.json (keine .tmp-Reste)",
                wieder is { DeviceId: Geraet, RelayUrl: "https://relay.invalid/", RegelVersion: 7,
                            ErledigteWunschIds: ["w_1"] }
                && Directory.GetFiles(root).Select(Path.GetFileName).SequenceEqual(["relay-kanal.json"])
                && store.Datei == Path.Combine(Path.GetFullPath(root), "relay-kanal.json"));

            // In-memory token store: empty reads null and deleting reports false, mirroring the
            // store.
            var token = new SpeicherGeraeteToken();
            check("Kanal: Speicher-Token: leer -> Lesen null, Loeschen false",
                token.Lesen() is null && !token.Loeschen());
            token.Schreiben(Geraet, "vdt_entkoppeln-test");
            check("Kanal: Speicher-Token: nach Schreiben lesbar",
                token.Lesen() is (var geraet, var wert) && geraet == Geraet && wert == "vdt_entkoppeln-test");

            // Returns a pair (Token, Stand) telling which of the two was actually deleted.
            var lokal = RelayPolicyChannel.LokalEntkoppeln(root, token);
            check($"Kanal: lokales Entkoppeln loescht Token und Kanalstand und meldet beides ({lokal.Token}/{lokal.Stand})",
                lokal == (true, true) && token.Lesen() is null && !File.Exists(Path.Combine(root, "relay-kanal.json")));
            // Repeating is harmless and reports (false, false), so callers can tell a no-op from a
            // real unpairing.
            var zweites = RelayPolicyChannel.LokalEntkoppeln(root, token);
            check($"Kanal: zweites Entkoppeln findet nichts mehr ({zweites.Token}/{zweites.Stand})",
                zweites == (false, false));

            // nur das eine, was noch da ist, verschwindet - das andere meldet sich nicht weg
            token.Schreiben(Geraet, "vdt_entkoppeln-test");
            // Each half is reported on its own: with only the token present the result is (true,
            // false).
            var nurToken = RelayPolicyChannel.LokalEntkoppeln(root, token);
            check($"Kanal: nur Token vorhanden -> Token geloescht, Stand nicht ({nurToken.Token}/{nurToken.Stand})",
                nurToken == (true, false));

            // Tresor-Ziel haengt nur am Datenordner
            check("Kanal: Tresor-Ziel haengt nur am Datenordner (gleich fuer gleiche Ordner ohne Ruecksicht auf Gross/Klein und Schluss-Trenner, anders fuer andere), Form VELVERIO.Relay.Geraet.<16 Hex>",
                TresorGeraeteToken.ZielFuer(root)
                    == TresorGeraeteToken.ZielFuer(root.ToUpperInvariant() + Path.DirectorySeparatorChar)
                && TresorGeraeteToken.ZielFuer(root) != TresorGeraeteToken.ZielFuer(root + "x")
                && System.Text.RegularExpressions.Regex.IsMatch(TresorGeraeteToken.ZielFuer(root),
                    @"^VELVERIO\.Relay\.Geraet\.[0-9a-f]{16}$"));

            // Both token and state were deleted above, so opening fails with an
            // InvalidOperationException whose message contains 'nicht gekoppelt'.
            var ohneStand = WirftUngueltig(() => RelayPolicyChannel.Oeffnen(
                new RelayKanalOptionen(ExtraZeitTests.WunschRelay.Basis, root, "kind", 25, null, null, null, null, null, null, null),
                new SpeicherGeraeteToken()));
            check("Kanal: Oeffnen ohne Kopplung wird mit Hinweis abgelehnt (" + ohneStand + ")",
                ohneStand is not null && ohneStand.Contains("nicht gekoppelt", StringComparison.Ordinal));

            // State is saved again without a family id; the next two cases reach the token and
            // relay comparisons against it.
            store.Speichern(new RelayKanalZustand
            {
                RelayUrl = ExtraZeitTests.WunschRelay.Basis.AbsoluteUri,
                DeviceId = Geraet,
            });
            var fremdesToken = new SpeicherGeraeteToken();
            fremdesToken.Schreiben("d_anderesgeraet", "vdt_fremd");
            // The saved state names Geraet but the token belongs to another device, so opening is
            // refused as an incomplete pairing.
            var tokenFehler = WirftUngueltig(() => RelayPolicyChannel.Oeffnen(
                new RelayKanalOptionen(ExtraZeitTests.WunschRelay.Basis, root, "kind", 25, null, null, null, null, null, null, null),
                fremdesToken));
            check("Kanal: Token eines anderen Geraets -> 'Kopplung unvollständig' (" + tokenFehler + ")",
                tokenFehler is not null && tokenFehler.Contains("Kopplung unvollständig", StringComparison.Ordinal));

            var richtigesToken = new SpeicherGeraeteToken();
            richtigesToken.Schreiben(Geraet, "vdt_richtig");
            // Device and token match, but the options use a relay other than the saved RelayUrl,
            // so opening is refused.
            var falscherRelay = WirftUngueltig(() => RelayPolicyChannel.Oeffnen(
                new RelayKanalOptionen(new Uri("https://anderer.invalid/"), root, "kind", 25, null, null, null, null, null, null, null),
                richtigesToken));
            check("Kanal: anderer Relay als bei der Kopplung -> abgelehnt (" + falscherRelay + ")",
                falscherRelay is not null && falscherRelay.Contains("anderen Relay", StringComparison.Ordinal));
        }
        finally
        {
            Aufraeumen(root);
        }
    }

    /// <summary>
    /// Same pattern as Wirft, but for InvalidOperationException, which is what Oeffnen throws.
    /// </summary>
    private static string? WirftUngueltig(Action a)
    {
        try
        {
            a();
            return null;
        }
        catch (InvalidOperationException e)
        {
            return e.Message;
        }
    }

    /// <summary>Die Kommandozeile: Pflichtteile, Relay nur ueber https, Adresse ohne Pfad, Code nicht leer; die Hilfe hat drei Zeilen.</summary>
    private static async Task Kommandozeile(Action<string, bool> check)
    {
        // The folder is never created; every call below must fail validation before anything is
        // written.
        var root = Ordner("cli");
        // Kept so both Lauf and the outer finally can restore the real error stream.
        var altErr = Console.Error;
        try
        {
            // Captures everything the CLI writes to stderr during one run; restoring in finally
            // keeps a thrown exception from leaving Console.Error redirected.
            async Task<(int Ende, string Ausgabe)> Lauf(params string[] args)
            {
                var sw = new StringWriter();
                Console.SetError(sw);
                try
                {
                    int ende = await RelayKopplungCli.Run(args);
                    return (ende, sw.ToString());
                }
                finally
                {
                    Console.SetError(altErr);
                }
            }

            // Missing, incomplete or malformed arguments all end with exit code 2 and the help
            // text, which Nachweis verifies.
            check("Kanal: ohne Argumente -> Ende 2 mit den drei Hilfezeilen", Nachweis(await Lauf()));
            // Even with a complete pairing request, running without --testmodus is refused with
            // the help.
            check("Kanal: ohne --testmodus -> Ende 2 mit Hilfe (Produktivbetrieb nicht freigegeben)",
                Nachweis(await Lauf("--waechter-koppeln", "ABCD-EFGH", "--datenordner", root)));
            check("Kanal: --testmodus ohne --datenordner -> Ende 2 mit Hilfe",
                Nachweis(await Lauf("--waechter-koppeln", "ABCD-EFGH", "--testmodus")));
            // A flag given last without its value counts as missing.
            check("Kanal: --datenordner als letztes Argument ohne Wert -> Ende 2 mit Hilfe",
                Nachweis(await Lauf("--waechter-koppeln", "ABCD-EFGH", "--testmodus", "--datenordner")));
            check("Kanal: relativer Datenordner -> Ende 2 mit Hilfe",
                Nachweis(await Lauf("--waechter-koppeln", "ABCD-EFGH", "--testmodus", "--datenordner", "relativ")));
            // Scheme errors get a specific reason instead of the help; the absence of 'Aufruf:'
            // proves no help lines were printed.
            var ohneHttps = await Lauf("--waechter-koppeln", "ABCD-EFGH", "--testmodus", "--datenordner", root,
                "--relay", "http://relay.example/");
            check("Kanal: Relay ohne https -> Ende 2 mit Begruendung, keine Hilfezeilen (" + ohneHttps.Ausgabe.Trim() + ")",
                ohneHttps.Ende == 2
                && ohneHttps.Ausgabe.Contains("Relay nur über HTTPS", StringComparison.Ordinal)
                && !ohneHttps.Ausgabe.Contains("Aufruf:", StringComparison.Ordinal));
            var mitPfad = await Lauf("--waechter-koppeln", "ABCD-EFGH", "--testmodus", "--datenordner", root,
                "--relay", "https://relay.example/pfad");
            check("Kanal: Relay-Adresse mit Pfad -> Ende 2 'Relay-Adresse ungültig' (" + mitPfad.Ausgabe.Trim() + ")",
                mitPfad.Ende == 2 && mitPfad.Ausgabe.Contains("Relay-Adresse ungültig", StringComparison.Ordinal));
            // The code is expected right after --waechter-koppeln; ending the list there leaves it
            // missing.
            var ohneCode = await Lauf("--testmodus", "--datenordner", root, "--relay", "https://relay.example/",
                "--waechter-koppeln");
            check("Kanal: --waechter-koppeln ohne Code -> Ende 2 'Kopplungscode fehlt.' (" + ohneCode.Ausgabe.Trim() + ")",
                ohneCode.Ende == 2 && ohneCode.Ausgabe.Trim() == "Kopplungscode fehlt.");
            // A following switch is not taken as the code, so '--relay' does not become the
            // pairing code.
            var codeIstSchalter = await Lauf("--waechter-koppeln", "--relay", "https://relay.example/",
                "--testmodus", "--datenordner", root);
            check("Kanal: statt des Codes folgt ein Schalter -> Ende 2 'Kopplungscode fehlt.' (" + codeIstSchalter.Ausgabe.Trim() + ")",
                codeIstSchalter.Ende == 2 && codeIstSchalter.Ausgabe.Trim() == "Kopplungscode fehlt.");
            // Proves that no rejected run created the data folder.
            check("Kanal: die Argumentpruefung legt nichts im Datenordner an", !Directory.Exists(root));
        }
        finally
        {
            // Restored a second time in case a failure occurs outside Lauf; the folder is deleted
            // only if something created it.
            Console.SetError(altErr);
            if (Directory.Exists(root)) Aufraeumen(root);
        }
    }

    /// <summary>
    /// Help is recognised by exit code 2, the two usage fragments, the production note and exactly
    /// three non-empty lines; blank lines and a trailing newline are not counted.
    /// </summary>
    internal static bool Nachweis((int Ende, string Ausgabe) r) =>
        r.Ende == 2
        && r.Ausgabe.Contains("--waechter-koppeln <Code> --relay", StringComparison.Ordinal)
        && r.Ausgabe.Contains("--waechter-entkoppeln --testmodus", StringComparison.Ordinal)
        && r.Ausgabe.Contains("Produktivbetrieb", StringComparison.Ordinal)
        && r.Ausgabe.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == 3;

    /// <summary>Minutengrenzen: 1 bis 720 sind erlaubt, 0, 721, fehlende, zweideutige und unbekannte Wuensche werden als fehlgeschlagen quittiert, nicht geraten; nichts bleibt offen.</summary>
    private static async Task MinutenGrenzen(Action<string, bool> check)
    {
        // Eight wishes go to the relay at once and a single cycle has to process all of them.
        var root = Ordner("minuten");
        try
        {
        // The test relay is used directly without StoerRelay, since no faults are injected here.
        var innen = new ExtraZeitTests.WunschRelay();
        innen.RegelSetzen(1, Regel);
        // All wishes stay valid for four hours after Jetzt, so expiry plays no role in these
        // outcomes.
        var gueltigBis = Jetzt.AddHours(4);
        // Minute and level values are raw JSON: 1 and 720 are the valid bounds, 0 and 721 lie just
        // outside, and the rest are missing, an unknown level, a numeric level and minutes given
        // as a string.
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac01", "1", "null", gueltigBis));
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac02", "720", "null", gueltigBis));
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac03", "0", "null", gueltigBis));
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac04", "721", "null", gueltigBis));
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac05", "null", "null", gueltigBis));
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac06", "null", "\"woche\"", gueltigBis));
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac07", "null", "7", gueltigBis));
        innen.Wuensche.Add(Wunsch("w_0123456789abcdef0123ac08", "\"15\"", "null", gueltigBis));

        // Requires exactly one receipt for the id, holding both the expected result and the detail
        // text.
        bool Quittung(string id, string ergebnis, string detail) =>
            innen.Quittungen(id) is [var z] && z.Contains("\"ergebnis\":\"" + ergebnis + "\"", StringComparison.Ordinal)
            && z.Contains(detail, StringComparison.Ordinal);

        var log = new List<string>();
        var kanal = Kanal(root, innen, log);
        try
        {
            // One cycle fetches and acknowledges every wish; afterwards only the two valid ones
            // have become grants.
            await kanal.EinZyklusAsync(CancellationToken.None);
            var grants = kanal.HoleFreigaben();
            check("Kanal: 1 und 720 Minuten sind die erlaubten Grenzen -> zwei Grants mit genau 1 und 720 Minuten (" + string.Join("/", grants.Select(g => g.Minutes)) + ")",
                grants.Count == 2
                && grants.Single(g => g.By == "w_0123456789abcdef0123ac01") is { Kind: GrantKind.ExtraMinutes, Minutes: 1 }
                && grants.Single(g => g.By == "w_0123456789abcdef0123ac02") is { Kind: GrantKind.ExtraMinutes, Minutes: 720 });
            check("Kanal: Quittungen 'umgesetzt' fuer 1 und 720 (" + string.Join("|", innen.Quittungen("w_0123456789abcdef0123ac01")) + ")",
                Quittung("w_0123456789abcdef0123ac01", "umgesetzt", "1")
                && Quittung("w_0123456789abcdef0123ac02", "umgesetzt", "720"));
            check("Kanal: 0 und 721 Minuten -> 'fehlgeschlagen' mit Grund 'minuten ausserhalb 1-720' (" + string.Join("|", innen.Quittungen("w_0123456789abcdef0123ac03")) + ")",
                Quittung("w_0123456789abcdef0123ac03", "fehlgeschlagen", "minuten ausserhalb 1-720")
                && Quittung("w_0123456789abcdef0123ac04", "fehlgeschlagen", "minuten ausserhalb 1-720"));
            check("Kanal: weder Minuten noch Stufe -> Grund 'weder minuten noch stufe'; Stufe 'woche' -> 'unbekannte stufe' (" + string.Join("|", innen.Quittungen("w_0123456789abcdef0123ac06")) + ")",
                Quittung("w_0123456789abcdef0123ac05", "fehlgeschlagen", "weder minuten noch stufe")
                && Quittung("w_0123456789abcdef0123ac06", "fehlgeschlagen", "unbekannte stufe"));
            // A wrong JSON type is treated as absent rather than converted, so level 7 and minutes
            // "15" both end as 'weder minuten noch stufe'.
            check("Kanal: Stufe als Zahl und Minuten als Text zaehlen als nicht angegeben -> 'weder minuten noch stufe' (" + string.Join("|", innen.Quittungen("w_0123456789abcdef0123ac07")) + ")",
                Quittung("w_0123456789abcdef0123ac07", "fehlgeschlagen", "weder minuten noch stufe")
                && Quittung("w_0123456789abcdef0123ac08", "fehlgeschlagen", "weder minuten noch stufe"));
            // One log line per acknowledged wish, eight in all, whether it was applied or
            // rejected.
            check($"Kanal: je quittiertem Wunsch eine Logzeile relay-extra-zeit-quittiert mit Wunsch und Ergebnis ({Zeilen(log, "relay-extra-zeit-quittiert")})",
                Zeilen(log, "\"ereignis\":\"relay-extra-zeit-quittiert\"") == 8
                && Zeilen(log, "relay-extra-zeit-quittiert", "w_0123456789abcdef0123ac01", "\"ergebnis\":\"umgesetzt\"") == 1
                && Zeilen(log, "relay-extra-zeit-quittiert", "w_0123456789abcdef0123ac03", "\"ergebnis\":\"fehlgeschlagen\"") == 1);
            // Rejected wishes do not count as channel errors, and no acknowledgement stays queued
            // in the persisted state after the cycle.
            check("Kanal: Kanal bleibt verbunden, nichts bleibt offen",
                kanal.Status is { Lage: RelayKanalLage.Verbunden, Fehler: 0 }
                && new RelayKanalStore(root).Laden().QuittungenOffen.Count == 0);
        }
        finally
        {
            if (kanal is not null) await kanal.DisposeAsync();
        }
        }
        finally
        {
            Aufraeumen(root);
        }
    }

    /// <summary>Stufe 'tag' nach der Rechneruhr: der Rest des Tages bis Mitternacht, gedeckelt auf 720 Minuten; bleibt keine ganze Minute, wird der Wunsch abgelehnt.</summary>
    private static async Task TagGrenzen(Action<string, bool> check)
    {
        // 11:00 Ortszeit (UTC+1): frueh am Tag greift der 720-Deckel
        var mittag = await TagesWunschDurchreichen("tag-mittag", new DateTimeOffset(2026, 11, 16, 10, 0, 0, TimeSpan.Zero));
        // The expected minutes assume a local offset of UTC+1, as the comments state: 10:00 UTC is
        // 11:00 locally, 780 minutes remain until midnight and the cap lowers that to 720.
        check("Kanal: 'Rest des Tages' um 11:00 Ortszeit (780 Minuten bis Mitternacht) -> ein Grant mit hoechstens 720 Minuten (" + string.Join("/", mittag.Grants.Select(g => $"{g.Kind}:{g.Minutes}")) + ")",
            mittag.Grants.Count == 1 && mittag.Grants[0] is { Kind: GrantKind.ExtraMinutes, Minutes: 720 }
            && mittag.Quittungen is [var z] && z.Contains("\"ergebnis\":\"umgesetzt\"", StringComparison.Ordinal));

        // 23:59:00 Ortszeit: genau eine Minute bleibt
        var knapp = await TagesWunschDurchreichen("tag-knapp", new DateTimeOffset(2026, 11, 16, 22, 59, 0, TimeSpan.Zero));
        // 22:59 UTC is 23:59:00 locally, leaving exactly 60 seconds, one whole minute, so the wish
        // is still applied.
        check("Kanal: um 23:59:00 Ortszeit bleibt genau 1 Minute -> 'umgesetzt' (" + string.Join("|", knapp.Quittungen) + ")",
            knapp.Grants.Count == 1
            && knapp.Quittungen is [var quittung] && quittung.Contains("\"ergebnis\":\"umgesetzt\"", StringComparison.Ordinal));

        // 23:59:30 Ortszeit: keine ganze Minute mehr -> kein Grant
        var vorbei = await TagesWunschDurchreichen("tag-vorbei", new DateTimeOffset(2026, 11, 16, 22, 59, 30, TimeSpan.Zero));
        // 22:59:30 UTC leaves 30 seconds, less than a whole minute, so no grant is created and the
        // wish is rejected.
        check("Kanal: um 23:59:30 Ortszeit bleibt keine ganze Minute -> kein Grant, 'fehlgeschlagen' mit Grund 'tag ist vorbei' (" + string.Join("|", vorbei.Quittungen) + ")",
            vorbei.Grants.Count == 0
            && vorbei.Quittungen is [var zu] && zu.Contains("\"ergebnis\":\"fehlgeschlagen\"", StringComparison.Ordinal)
            && zu.Contains("tag ist vorbei", StringComparison.Ordinal));
    }

    /// <summary>Reicht den einen Tageswunsch bei der gegebenen Uhr durch den Kanal und gibt Grants und Quittungen wieder.</summary>
    internal static async Task<(IReadOnlyList<ScreenTimeGrant> Grants, List<string> Quittungen)> TagesWunschDurchreichen(
        string name, DateTimeOffset jetzt)
    {
        // Own folder per call, since each of the three cases opens a fresh channel with a
        // different clock.
        var root = Ordner(name);
        try
        {
            var innen = new ExtraZeitTests.WunschRelay();
            innen.RegelSetzen(1, Regel);
            // One wish with minuten null and stufe 'tag', stamped at the given time and valid for
            // two more hours, so it is still valid when the cycle runs.
            innen.Wuensche.Add(
                "{\"wunschId\":\"w_0123456789abcdef0123ad01\",\"minuten\":null,\"stufe\":\"tag\"," +
                $"\"gesetztAm\":\"{jetzt:O}\",\"gueltigBis\":\"{jetzt.AddHours(2):O}\"}}");
            // The channel clock is pinned to jetzt, so the rest of the day is computed from that
            // instant; the log is not inspected.
            var kanal = Kanal(root, innen, new List<string>(), () => jetzt);
            try
            {
                await kanal.EinZyklusAsync(CancellationToken.None);
                // Grants are read while the channel is still open; the receipts come from the
                // relay for the one wish id.
                return (kanal.HoleFreigaben(), innen.Quittungen("w_0123456789abcdef0123ad01"));
            }
            finally { if (kanal is not null) await kanal.DisposeAsync(); }
        }
        finally { Aufraeumen(root); }
    }

    /// <summary>Die Erledigt-Liste unter Dauerlast: von 209 erledigten Wuenschen bleiben die letzten 200 gemerkt, die aeltesten fallen heraus.</summary>
    private static async Task ErledigtListe(Action<string, bool> check)
    {
        // Checks that the done list persisted on disk stays bounded under continuing load.
        var root = Ordner("erledigt");
        try
        {
        var innen = new ExtraZeitTests.WunschRelay();
        innen.RegelSetzen(1, Regel);
        var kanal = Kanal(root, innen, new List<string>());
        try
        {
            // 11 Runden zu 19 Wuenschen: 209 erledigte Kennungen
            var gueltigBis = Jetzt.AddHours(4);
            // 11 rounds of 19 wishes give ids 0 to 208, 209 in all. Each asks for 0 minutes and is
            // rejected, yet still counts as done. Each round runs its own cycle, so the list grows
            // across saves.
            for (int runde = 0; runde < 11; runde++)
            {
                for (int n = 0; n < 19; n++)
                    innen.Wuensche.Add(Wunsch(Id(runde * 19 + n), "0", "null", gueltigBis));
                await kanal.EinZyklusAsync(CancellationToken.None);
            }
            // Read from disk through a new store instance, so the check covers the saved list.
            var stand = new RelayKanalStore(root).Laden();
            // With 200 kept out of 209, ids 0 to 8 are dropped. The list runs from oldest to
            // newest, so index 0 is id 9 and the last entry is id 208.
            check($"Kanal: 209 erledigte Wuensche -> gemerkt bleiben die letzten 200 ({stand.ErledigteWunschIds.Count}), die aeltesten neun fallen heraus, die juengste bleibt",
                stand.ErledigteWunschIds.Count == 200
                && !stand.ErledigteWunschIds.Contains(Id(8))
                && stand.ErledigteWunschIds[0] == Id(9)
                && stand.ErledigteWunschIds[^1] == Id(208));
        }
        finally
        {
            if (kanal is not null) await kanal.DisposeAsync();
        }
        }
        finally
        {
            Aufraeumen(root);
        }
    }

    /// <summary>
    /// Fixed 22-character prefix plus four lowercase hex digits, so 208 becomes
    /// 'w_0123456789abcdef012300d0', the same length as the other wish ids in this file.
    /// </summary>
    internal static string Id(int n) => "w_0123456789abcdef0123" + n.ToString("x4", CultureInfo.InvariantCulture);
}
