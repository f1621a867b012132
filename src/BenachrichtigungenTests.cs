/*
 * Runs a self-test of the Telegram notification path and counts passed and failed checks.
 * Ausfuehren resets the shared counters and the global URI list. It then runs the sender, rules,
 * detector and HTTP-route sections in that order, and finally checks that every captured request
 * from all sections went to the sendMessage endpoint. Most sections build a fresh Umgebung, which
 * wires a TelegramBotSender to the recording FakeTelegram handler, a manual test clock and a wait
 * hook that advances that clock instead of sleeping. This lets retries, debounce windows, rate
 * limits and quiet hours run without real delay. The result is 0 when all checks pass and 1
 * otherwise.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// The counters are static fields, so Ausfuehren resets them at its start, and two overlapping runs
/// would mix their counts.
/// </summary>
public static class BenachrichtigungenTests
{
    /// <summary>
    /// Total and failed check counts shared by every section; Ausfuehren derives the summary line
    /// and the exit code from them.
    /// </summary>
    private static int count, failed;
    /// <summary>
    /// Chat ID used by the sender, rules and HTTP tests; the HTTP status check expects only an
    /// ellipsis plus its last four digits, "…7890", to be exposed.
    /// </summary>
    private const string Chat = "-1001234567890";

    /// <summary>
    /// Base recorder: each call increments count, a false result also increments failed, and one
    /// line is printed with an "OK" or "FEHL" prefix.
    /// </summary>
    private static void Check(string name, bool ok)
    {
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Evaluates the predicate inside a try, so an exception such as a null dereference on a
    /// missing JSON field is printed with its type and counted as a failure instead of aborting the
    /// run; OutOfMemoryException is excluded by the filter and propagates.
    /// </summary>
    private static void Check(string name, Func<bool> f)
    {
        bool ok;
        try { ok = f(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Console.WriteLine("     " + e.GetType().Name + ": " + e.Message); ok = false; }
        Check(name, ok);
    }

    /// <summary>
    /// Async twin of the predicate overload, used where the check itself must await a send;
    /// exceptions are handled the same way before the result is recorded.
    /// </summary>
    private static async Task CheckA(string name, Func<Task<bool>> f)
    {
        bool ok;
        try { ok = await f(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Console.WriteLine("     " + e.GetType().Name + ": " + e.Message); ok = false; }
        Check(name, ok);
    }

    // Nur ein Schein: Format der @BotFather; diese Datei trägt keinen lebendigen Schlüssel.
    internal static string TestToken() => "1234567890:" +
        new string(Enumerable.Range(0, 35).Select(_ => "ABCDEFGHabcdefgh0123456789_-"[Random.Shared.Next(28)]).ToArray());

    /// <summary>
    /// Red test event: the key is "ampel:" plus the given name, so different names are separate
    /// debounce entries, and the flag is true, which the quiet-hours test shows lets the event pass
    /// at night.
    /// </summary>
    private static Ereignis Rot(string kind = "Bratatra") => new(EreignisArt.AmpelRot, "ampel:" + kind, true, kind + ": Schutzampel ROT");
    /// <summary>
    /// Yellow test event with the flag false, so it is held back during quiet hours; callers pass
    /// distinct keys when they need independent debounce entries, as the rate-limit loop does with
    /// 25 keys.
    /// </summary>
    private static Ereignis Gelb(string key = "offline:dev1") => new(EreignisArt.WaechterOffline, key, false, "Geraet offline");

    // ---------------------------------------------------------------- Ausfuehren
    public static async Task<int> Ausfuehren()
    {
        // Prozessweiter Zaehler dieser Klasse: fremde Selbsttests wurden mitgezaehlt und
        // schlugen durch globale Zustaende auf diesen Test durch (Reihenfolge-Flaky).
        count = failed = 0;
        // The list is static and filled by every FakeTelegram instance, so it is cleared before
        // the sections run and is read only after all of them have finished.
        lock (FakeTelegram.AlleUris) FakeTelegram.AlleUris.Clear();
        await Sender();
        await Regeln();
        await Detektor();
        await Http();

        // Requires more than ten requests in total, so the check cannot pass on an empty list;
        // each URI must be https to the Telegram host, have the path "/bot", 5 to 20 digits, a
        // colon, 30 to 64 key characters and "/sendMessage", and carry no query string.
        Check("Gesamt: jeder HTTP-Aufruf ging an api.telegram.org/bot<token>/sendMessage (kein getUpdates, kein Webhook)",
            () => { lock (FakeTelegram.AlleUris) return FakeTelegram.AlleUris.Count > 10 && FakeTelegram.AlleUris.All(u =>
                u.Scheme == "https" && u.Host == "api.telegram.org" && Regex.IsMatch(u.AbsolutePath, @"^/bot\d{5,20}:[A-Za-z0-9_-]{30,64}/sendMessage$")
                && u.Query.Length == 0); });

        // Passed is derived as count minus failed; the return value below serves as the process
        // exit code, 1 if any check failed.
        Console.WriteLine($"Telegram-Selbsttest: {count - failed}/{count} bestanden");
        return failed != 0 ? 1 : 0;
    }

    // ------------------------------------------------------------------ Sender
    private static async Task Sender()
    {
        {
            await using var u = new Umgebung();
            // Happy path: the fake has no script, so it answers 200 with ok true and exactly one
            // request is expected.
            var r = await u.Sender.Senden(Chat, "Hallo Familie", CancellationToken.None);
            // SingleOrDefault yields a default tuple when the count is not exactly one; its null
            // Body then makes json null, and the checks below fail instead of throwing.
            var a = u.Fake.Aufrufe.SingleOrDefault();
            var json = a.Body == null ? null : JsonNode.Parse(a.Body);
            Check("Sender: genau ein POST an https://api.telegram.org/bot<token>/sendMessage",
                () => r.Ok && a.Methode == "POST" && a.Url.AbsoluteUri == "https://api.telegram.org/bot" + u.Token + "/sendMessage");
            Check("Sender: JSON chat_id + text, kein parse_mode, Linkvorschau aus",
                () => json?["chat_id"]?.GetValue<string>() == Chat && json?["text"]?.GetValue<string>() == "Hallo Familie"
                    && json?["parse_mode"] == null && json?["link_preview_options"]?["is_disabled"]?.GetValue<bool>() == true);
            // Serializes the whole result record to text, so the token must be absent from every
            // field, not just from a message property.
            Check("Sender: Ergebnis enthaelt nie den Token", () => !JsonSerializer.Serialize(r).Contains(u.Token));
        }
        // Token fehlt, ungueltig oder fremd: gar kein Aufruf.
        {
            await using var u = new Umgebung();
            // The sender reads the token through a delegate over TokenWert on each call, so
            // reassigning the field between sends changes what the same sender instance sees.
            u.TokenWert = null;
            var r1 = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            // A value with path segments and a query string; it must be rejected on format before
            // any URL is built, giving "token-format" and no request.
            u.TokenWert = "123:abc/../../getUpdates?offset=1";
            var r2 = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            u.TokenWert = "FenvaRix-AdGuard-Schluessel-0123456789abcdef";
            var r3 = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            Check("Sender: ohne Token / falsches Format (Pfad-Injektion, anderer Schluessel) -> kein HTTP-Aufruf",
                () => !r1.Ok && !r2.Ok && !r3.Ok && u.Fake.Aufrufe.Count == 0
                      && r1.Code == "token-fehlt" && r2.Code == "token-format" && r3.Code == "token-format");
            // Eingerichtet is evaluated against the last assigned value, the non-Telegram key, so
            // it must be false.
            Check("Sender: Eingerichtet nur bei gueltigem Token", () => !u.Sender.Eingerichtet);
            // A separate sender with a valid token isolates the chat-ID rule: an ID with a channel
            // prefix and shell-like characters must be refused with "chat-format" before any
            // request.
            var r4 = await new TelegramBotSender(u.Http, () => u.Token).Senden("@kanal; rm", "x", CancellationToken.None);
            Check("Sender: Chat-ID mit falschem Format -> kein Aufruf", () => !r4.Ok && r4.Code == "chat-format" && u.Fake.Aufrufe.Count == 0);
        }
        // Netzwerkfehler: 1 + 3 Wiederholungen, 1 s / 2 s / 4 s, dann Fehlermeldung.
        {
            await using var u = new Umgebung();
            // Every attempt throws, and the exception message contains the request URI and with it
            // the token; the sender must keep retrying and must not copy that text into the
            // result.
            u.Fake.Skript = (_, req) => throw new HttpRequestException("Verbindung zu " + req.RequestUri + " fehlgeschlagen");
            var r = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            Check("Wiederholung: Netzfehler -> 1 + 3 Wiederholungen = 4 Aufrufe, dann Fehler 'netz'",
                () => !r.Ok && r.Code == "netz" && u.Fake.Aufrufe.Count == 4 && r.Versuche == 4);
            // Gewartet holds the delays passed to the wait hook; the backoff doubles from 1 s,
            // giving 1, 2 and 4 s for the three gaps between the four attempts.
            Check("Wiederholung: Backoff 1 s, 2 s, 4 s", () => u.Gewartet.SequenceEqual(
                new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4) }));
            Check("Wiederholung: Exception mit URL+Token landet nicht im Ergebnis",
                () => !JsonSerializer.Serialize(r).Contains(u.Token));
        }
        {
            await using var u = new Umgebung();
            // Netzfehler, dann 502, am Ende Erfolg: 3 Aufrufe.
            u.Fake.Skript = (n, _) => n switch { 1 => throw new TaskCanceledException("timeout"), 2 => FakeTelegram.Json(502, "{\"ok\":false}"), _ => FakeTelegram.Ok() };
            var r = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            Check("Wiederholung: Zeitueberschreitung und 502 werden wiederholt, 3. Versuch ok",
                () => r.Ok && u.Fake.Aufrufe.Count == 3 && u.Gewartet.Count == 2);
        }
        // 429: retry_after wird abgewartet (hier 7 s).
        {
            await using var u = new Umgebung();
            // The first call answers 429 with parameters.retry_after 7; the single expected wait
            // of exactly 7 s shows the server value replaces the 1 s backoff step.
            u.Fake.Skript = (n, _) => n == 1 ? FakeTelegram.Json(429, "{\"ok\":false,\"error_code\":429,\"description\":\"Too Many Requests: retry after 7\",\"parameters\":{\"retry_after\":7}}") : FakeTelegram.Ok();
            var r = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            Check("429: retry_after 7 s wird abgewartet, danach gesendet",
                () => r.Ok && u.Fake.Aufrufe.Count == 2 && u.Gewartet.SequenceEqual(new[] { TimeSpan.FromSeconds(7) }));
        }
        // 429 lang (3600 s): aufgeben, Sperre merken, kein weiterer Aufruf bis zum Ablauf.
        {
            await using var u = new Umgebung();
            // Every call answers 429 with an hour-long retry_after; the sender does not wait that
            // long, so the first send fails at once with "429" and no recorded wait.
            u.Fake.Skript = (_, _) => FakeTelegram.Json(429, "{\"ok\":false,\"error_code\":429,\"parameters\":{\"retry_after\":3600}}");
            var r = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            // Sent while the lock is active, this must fail with "gesperrt" without a request,
            // which keeps the call count at 1; GesperrtBis must lie more than 50 minutes ahead of
            // the test clock.
            var r2 = await u.Sender.Senden(Chat, "y", CancellationToken.None);
            Check("429: retry_after 3600 s -> kein Warten, Fehler '429', Sperre bis Ablauf (kein weiterer Aufruf)",
                () => !r.Ok && r.Code == "429" && u.Gewartet.Count == 0 && u.Fake.Aufrufe.Count == 1
                      && !r2.Ok && r2.Code == "gesperrt" && u.Sender.GesperrtBis > u.Uhr.GetUtcNow().AddMinutes(50));
            // 1.1 h is 66 minutes, past the 60-minute lock, and clearing the script makes the fake
            // answer with success again.
            u.Uhr.Vor(TimeSpan.FromHours(1.1));
            u.Fake.Skript = null;
            await CheckA("429: nach Ablauf der Sperre wieder moeglich", async () => (await u.Sender.Senden(Chat, "z", CancellationToken.None)).Ok);
        }
        // 4xx: keine Wiederholung, Antworttext nicht uebernehmen.
        {
            await using var u = new Umgebung();
            // The 401 description echoes the token, so the check below proves the response text is
            // not copied into the result.
            u.Fake.Skript = (_, _) => FakeTelegram.Json(401, "{\"ok\":false,\"error_code\":401,\"description\":\"Unauthorized " + u.Token + "\"}");
            var r = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            u.Fake.Skript = (_, _) => FakeTelegram.Json(400, "{\"ok\":false,\"error_code\":400,\"description\":\"Bad Request: chat not found\"}");
            var r2 = await u.Sender.Senden(Chat, "x", CancellationToken.None);
            // Neither 4xx status is retried: two sends yield exactly two requests and no waits,
            // and the codes carry only the status number.
            Check("4xx (401/400): keine Wiederholung, Code http-401/http-400, Antworttext nicht uebernommen",
                () => !r.Ok && r.Code == "http-401" && !r2.Ok && r2.Code == "http-400" && u.Fake.Aufrufe.Count == 2
                      && u.Gewartet.Count == 0 && !JsonSerializer.Serialize(r).Contains(u.Token)
                      && !JsonSerializer.Serialize(r2).Contains("chat not found"));
        }
    }

    // ------------------------------------------------------------------ Regeln
    private static async Task Regeln()
    {
        var ct = CancellationToken.None;
        {
            await using var u = new Umgebung();
            // The empty chat ID is combined with the switch turned on through Neu and still gives
            // "aus", so a usable chat ID is itself a condition of being active.
            var aus = u.Neu("", true);
            await CheckA("Aus: leere Chat-ID (Standard) -> nicht aktiv, kein Aufruf", async () =>
                !aus.Aktiv && (await aus.Melden(Rot(), ct)).Ergebnis == "aus" && u.Fake.Aufrufe.Count == 0);
            // Built directly without Aendern and with its own state folder "s2", so the default
            // switch state is observed.
            var aus2 = new Benachrichtiger(Path.Combine(u.Ordner, "s2"), new BenachrichtigungsKonfig { TelegramChatId = Chat }, u.Sender, u.Uhr, u.Log);
            await CheckA("Aus: Schalter steht standardmaessig auf aus (opt-in)", async () =>
                !aus2.Einstellungen.Aktiv && !aus2.Aktiv && (await aus2.Melden(Rot(), ct)).Ergebnis == "aus" && u.Fake.Aufrufe.Count == 0);
            Check("Standard: Domain-Anzeige aus, alle Ereignis-Schalter an",
                () => !aus2.Einstellungen.DomainAnzeigen && EreignisArten.Schaltbar.All(a => aus2.Einstellungen.An(a)));
            // Laden reads the settings the way the process does: a missing section gives an empty
            // chat ID, keys match case-insensitively, and a numeric JSON value is accepted and
            // ends up as the same string.
            Check("Konfig: cockpit.json ohne Abschnitt -> Chat-ID leer (aus); Text und Zahl werden gelesen",
                () => Laden("{}").Benachrichtigungen.TelegramChatId == ""
                    && Laden("{\"Benachrichtigungen\":{\"TelegramChatId\":\"-1001234567890\"}}") is { Benachrichtigungen.TelegramChatId: Chat }
                    && Laden("{\"benachrichtigungen\":{\"telegramChatId\":-1001234567890}}") is { Benachrichtigungen.TelegramChatId: Chat });
            // Reads the cockpit.json copied next to the test binaries; the check fails if that
            // file is absent.
            Check("Konfig: cockpit.json des Repos hat leere Chat-ID (Standard aus)",
                () => File.Exists(Path.Combine(AppContext.BaseDirectory, "cockpit.json"))
                    && Laden(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cockpit.json"))).Benachrichtigungen.TelegramChatId == "");
            // A chat ID in "@name" form counts as not configured.
            Check("Konfig: Chat-ID mit falschem Format gilt als nicht eingerichtet",
                () => !new Benachrichtiger(Path.Combine(u.Ordner, "s3"), new BenachrichtigungsKonfig { TelegramChatId = "@fremd" }, u.Sender, u.Uhr, u.Log).ChatEingerichtet);
        }
        {
            await using var u = new Umgebung();
            // Neu places state in this environment's shared "state" folder and turns the switch
            // on.
            var b = u.Neu();
            Check("Aktiv: Chat-ID + Token + Schalter an", () => b.Aktiv && b.ChatEingerichtet);
            var e1 = await b.Melden(Rot("Bratatra"), ct);
            var e2 = await b.Melden(Rot("Bratatra"), ct);
            // 5.9 h is 354 minutes, still inside the 360-minute window, so e3 is debounced.
            u.Uhr.Vor(TimeSpan.FromHours(5.9));
            var e3 = await b.Melden(Rot("Bratatra"), ct);
            u.Uhr.Vor(TimeSpan.FromMinutes(7));       // insgesamt 6 h + 7 min
            // 354 plus 7 gives 361 minutes since e1, one minute past the 6-hour window, so e4 is
            // sent and only e1 and e4 reach the fake.
            var e4 = await b.Melden(Rot("Bratatra"), ct);
            Check("Entprellung: gleiches Ereignis max. 1x je 6 h",
                () => e1.Ergebnis == "gesendet" && e2.Ergebnis == "entprellt" && e3.Ergebnis == "entprellt" && e4.Ergebnis == "gesendet"
                      && u.Fake.Aufrufe.Count == 2);
            // Another name gives another key, so this red event is not held back by the earlier
            // one.
            await CheckA("Entprellung: anderes Kind = eigenes Ereignis", async () => (await b.Melden(Rot("Welrovel"), ct)).Ergebnis == "gesendet");
            // A recovery is sent only for a key with a reported problem and then clears it, so the
            // repeat g2 and the never-reported key g3 both give "kein-problem".
            var g1 = await b.Erholt(new Erholung(EreignisArt.AmpelRot, "ampel:Bratatra", "Bratatra: wieder gruen"), ct);
            var g2 = await b.Erholt(new Erholung(EreignisArt.AmpelRot, "ampel:Bratatra", "Bratatra: wieder gruen"), ct);
            var g3 = await b.Erholt(new Erholung(EreignisArt.AmpelRot, "ampel:Niemand", "x"), ct);
            Check("Erholung: 'wieder gruen' genau einmal, nur nach gemeldetem Problem",
                () => g1.Ergebnis == "gesendet" && g2.Ergebnis == "kein-problem" && g3.Ergebnis == "kein-problem"
                      && u.Texte().Contains("Bratatra: wieder gruen") && Regex.Matches(u.Texte(), "wieder gruen").Count == 1);
            // Sent now so that the second Benachrichtiger further down can show that the debounce
            // entry was persisted.
            await CheckA("Entprellung: Gelb-Ereignis gesendet", async () => (await b.Melden(Gelb("offline:persist"), ct)).Ergebnis == "gesendet");

            // Ereignis-Schalter einzeln abschaltbar: Ampel-rot aus -> keine Nachricht.
            var vor = u.Fake.Aufrufe.Count;
            // Event switches are keyed by the kebab-case kind name; turning off "ampel-rot" alone
            // must stop red events with "schalter-aus" and leave the request count unchanged.
            b.Aendern(ereignisse: new() { ["ampel-rot"] = false }, wer: "test");
            await CheckA("Ereignis-Schalter aus -> nicht gesendet", async () =>
            {
                var m = await b.Melden(Rot("Neu"), ct);
                return m.Ergebnis == "schalter-aus" && u.Fake.Aufrufe.Count == vor;
            });
            // Aendern returns a non-null value when it rejects input; an unknown kind name such as
            // "getUpdates" must be refused.
            Check("Einstellungen: unbekannte Ereignisart abgelehnt",
                () => b.Aendern(ereignisse: new() { ["getUpdates"] = true }, wer: "test") is not null);
            // Entprellung ist persistent: ein neuer Prozess sendet nicht sofort erneut
            // (und behaelt die gespeicherten Einstellungen).
            var b2 = u.Neu();
            // b2 reads the same state folder, so both the debounce entry for the yellow key and
            // the switched-off red kind carry over.
            await CheckA("Persistenz: neuer Prozess sendet innerhalb 6 h nicht erneut, Einstellungen bleiben",
                async () => (await b2.Melden(Gelb("offline:persist"), ct)).Ergebnis == "entprellt" && !b2.Einstellungen.An(EreignisArt.AmpelRot));
            // Scans every file in the state folder for the token.
            Check("Persistenz: Zustandsdatei ohne Token", () => Directory.GetFiles(Path.Combine(u.Ordner, "state")).All(f => !File.ReadAllText(f).Contains(u.Token)));
        }
        // Ruhezeit 22-7 Uhr.
        {
            // The clock starts at 22:30 UTC; the 22-to-7 quiet window is compared against the
            // local time given in the comment.
            await using var u = new Umgebung("2026-11-06T22:30:00Z");  // 23:30 Berlin
            var b = u.Neu();
            var a = await b.Melden(Gelb(), ct);
            var r = await b.Melden(Rot("Bratatra"), ct);                 // erforderlich: rot geht durch
            // A website request with the flag false and a fifth argument true; it is held back at
            // night like a yellow event.
            var w = await b.Melden(new Ereignis(EreignisArt.WebsiteAnfrage, "anfrage:r1", false, "Bratatra fragt eine Website an", true), ct);
            // Only the red event produced a request; held-back events report "ruhezeit" and send
            // nothing.
            Check("Ruhezeit 22-7 Uhr: gelb/info unterdrueckt, rot gesendet",
                () => a.Ergebnis == "ruhezeit" && w.Ergebnis == "ruhezeit" && r.Ergebnis == "gesendet" && u.Fake.Aufrufe.Count == 1);
            // Die spaetere Erholung eines roten Ereignisses darf auch nachts raus.
            await CheckA("Ruhezeit: Erholung eines roten Ereignisses darf nachts raus",
                async () => (await b.Erholt(new Erholung(EreignisArt.AmpelRot, "ampel:Bratatra", "wieder gruen"), ct)).Ergebnis == "gesendet");
            u.Uhr.Vor(TimeSpan.FromHours(7));                            // 06:30 Berlin: noch Ruhe
            await CheckA("Ruhezeit: 06:30 noch Ruhe", async () => (await b.Melden(Gelb(), ct)).Ergebnis == "ruhezeit");
            u.Uhr.Vor(TimeSpan.FromMinutes(31));                         // 07:01: wieder wach, wird jetzt gesendet
            // Events held back in quiet hours were not recorded as sent, so neither the yellow nor
            // the website request is debounced once the window ends.
            await CheckA("Ruhezeit: nach 7 Uhr wird das unterdrueckte Ereignis gesendet (nicht als gemeldet markiert)",
                async () => (await b.Melden(Gelb(), ct)).Ergebnis == "gesendet" && (await b.Melden(new Ereignis(EreignisArt.WebsiteAnfrage, "anfrage:r1", false, "Bratatra fragt eine Website an", true), ct)).Ergebnis == "gesendet");
        }
        // Rate-Limit 20/Stunde, auch bei Testnachrichten wirksam.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            var erg = new List<string>();
            // Distinct keys avoid debouncing, so only the hourly cap limits sending: sends 1 to 20
            // pass and 21 to 25 are refused.
            for (var i = 0; i < 25; i++) erg.Add((await b.Melden(Gelb("offline:dev" + i), ct)).Ergebnis);
            Check("Rate-Limit: 25 Ereignisse -> 20 gesendet, 5 'rate-limit'",
                () => erg.Count(x => x == "gesendet") == 20 && erg.Count(x => x == "rate-limit") == 5 && u.Fake.Aufrufe.Count == 20);
            // The test message uses the same hourly counter, so it is refused as well.
            await CheckA("Rate-Limit: auch die Testnachricht zaehlt", async () => (await b.Testnachricht("Selrorix", ct)).Ergebnis == "rate-limit");
            // 61 minutes moves every earlier send out of the one-hour window.
            u.Uhr.Vor(TimeSpan.FromMinutes(61));
            // This key was refused earlier and therefore not recorded, so it is not debounced and
            // now goes out.
            await CheckA("Rate-Limit: nach einer Stunde wieder moeglich", async () => (await b.Melden(Gelb("offline:dev24"), ct)).Ergebnis == "gesendet");
        }
        // Testnachricht + Fehler.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            // The switch is off before the test message to show that the test path does not depend
            // on it.
            b.Aendern(aktiv: false, wer: "test");          // auch bei Schalter aus
            var t = await b.Testnachricht("Selrorix", ct);
            Check("Testnachricht: geht auch bei Schalter aus, Text nennt Ausloeser und Eltern-Web",
                () => t.Ergebnis == "gesendet" && u.Texte().Contains("Testnachricht") && u.Texte().Contains("Selrorix")
                      && u.Texte().Contains("Eltern-Web"));
            Check("Testnachricht (Waechter 0.5.4): nennt das FamilyGuard Cockpit, nicht den alten Produktnamen",
                () => u.Texte().Contains("FamilyGuard Cockpit")
                      && !u.Texte().Contains(string.Concat("VISIN", "VISION"), StringComparison.OrdinalIgnoreCase));
            // From here every attempt throws, so each send runs the full retry sequence through
            // the wait hook, which only advances the test clock.
            u.Fake.Skript = (_, r) => throw new HttpRequestException("kaputt " + r.RequestUri);
            b.Aendern(aktiv: true, wer: "test");
            var k = await b.Melden(Rot("Welrovel"), ct);
            // A failed send leaves its key unrecorded, so the second report tries again and fails
            // again rather than being debounced.
            await CheckA("Fehler: Netzfehler nach Wiederholungen -> 'fehler:netz', nicht als gemeldet markiert",
                async () => k.Ergebnis == "fehler:netz" && (await b.Melden(Rot("Welrovel"), ct)).Ergebnis.StartsWith("fehler"));
            // Log: Art, Ereigniskennung, Ergebnis, wer — ohne Token/URL/Nachrichtentext.
            var log = u.LogInhalt();
            // Log lines combine kind, key and result, and name who triggered test messages and
            // settings changes.
            Check("Log: Ereignisse protokolliert (Art, Schluessel, Ergebnis, wer)",
                () => log.Contains("[benachrichtigung]") && log.Contains("ampel-rot ampel:Welrovel: fehler:netz")
                      && log.Contains("Testnachricht durch Selrorix: gesendet") && log.Contains("Einstellungen durch test"));
            // The red text contains "Schutzampel ROT", so its absence shows that message text is
            // not logged.
            Check("Log: kein Token, keine Bot-URL, kein Nachrichtentext",
                () => !log.Contains(u.Token) && !TokenMuster.IsMatch(log) && !log.Contains("api.telegram.org") && !log.Contains("Schutzampel ROT"));
            // Schwaerzen is fed a bot URL fragment containing the token and must leave nothing
            // that matches the token pattern.
            Check("ProduktLog schwaerzt Telegram-Token-Muster",
                () => !TokenMuster.IsMatch(ProduktLog.Schwaerzen("bot" + u.Token + "/sendMessage")));
        }
    }

    // --------------------------------------------------------------- Detektoren
    private static KindStatus Kind(string name, Ampel a, params (string titel, Ampel pa)[] p)
        => new(name, a, "", p.Select(x => new Pruefung(x.titel, x.pa, "Details pornhub.com 94.140.14.35", true)).ToList());

    /// <summary>
    /// Test device; zuletzt is its last sign of life, null stands for never seen, and the following
    /// flag is derived from whether it is set.
    /// </summary>
    private static RelayGeraet Geraet(string id, string name, DateTimeOffset? zuletzt, bool widerrufen = false)
        => new(id, name, "windows", DateTimeOffset.Parse("2026-11-01T00:00:00Z"), zuletzt, zuletzt != null, widerrufen, null, "0.3.1", 1, 1, null, null, null);

    /// <summary>
    /// Builds a relay request whose JSON payload carries the child id and the domain that the
    /// detector reads; state defaults to pending and type to website.
    /// </summary>
    private static RelayAnfrage Anfrage(string id, string domain, string kindId = "mia", string state = "pending", string typ = "website", string geraet = "Mia-PC")
        => new(id, "dev-v", geraet, typ,
            JsonSerializer.SerializeToElement(new { localId = "l-" + id, kindId, domain = domain, createdAt = "2026-11-06T10:00:00Z" }),
            DateTimeOffset.Parse("2026-11-06T10:00:00Z"), state, null, null);

    private static async Task Detektor()
    {
        var ct = CancellationToken.None;
        // Shared configuration from the auth tests, used by every detector instance in this
        // section.
        var konfig = CockpitAuthTests.TestKonfig();
        // Ampel.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            var det = new BenachrichtigungsDetektor(b, konfig, u.Uhr);
            // Auswerten returns the number of messages sent; one red child out of two gives 1.
            int n = await det.Auswerten(new Beobachtung(
                [Kind("Bratatra", Ampel.Rot, ("Cloud-Webfilter (Endpunkt-Test)", Ampel.Rot), ("Kinderserver-Schutz", Ampel.Gruen)),
                 Kind("Welrovel", Ampel.Gruen)], null, null, null), ct);
            // The message names the title of the red check as the reason; the green child must not
            // appear.
            Check("Detektor Ampel: Bratatra rot -> eine Nachricht mit Grund (Titel der roten Pruefung)",
                () => n == 1 && u.Texte().Contains("Bratatra") && u.Texte().Contains("Cloud-Webfilter (Endpunkt-Test)")
                      && !u.Texte().Contains("Welrovel"));
            // Every check built by Kind carries a domain and an IP in its details, so their
            // absence proves that details are dropped.
            Check("Detektor Ampel: Pruefungsdetails (Domains/IPs) nicht im Text",
                () => !u.Texte().Contains("pornhub") && !u.Texte().Contains("94.140"));
            // Gleichbleibend rot -> keine zweite Nachricht.
            await det.Auswerten(new Beobachtung([Kind("Bratatra", Ampel.Rot, ("x", Ampel.Rot))], null, null, null), ct);
            // The detector remembers the child as red, so a second red observation sends nothing.
            Check("Detektor Ampel: bleibt rot -> keine zweite Nachricht", () => u.Fake.Aufrufe.Count == 1);
            // Wechsel zu grau ist keine Erholung; erst gruen feuert es einmal.
            await det.Auswerten(new Beobachtung(null, null, null, null), ct);
            // A missing child list and a grey light both leave the red state open, so neither
            // counts as recovery.
            await det.Auswerten(new Beobachtung([Kind("Bratatra", Ampel.Grau)], null, null, null), ct);
            Check("Detektor Ampel: unbekannt/grau ist keine Erholung", () => u.Fake.Aufrufe.Count == 1);
            // The first green sends the recovery; the second finds no open problem.
            await det.Auswerten(new Beobachtung([Kind("Bratatra", Ampel.Gruen)], null, null, null), ct);
            await det.Auswerten(new Beobachtung([Kind("Bratatra", Ampel.Gruen)], null, null, null), ct);
            // The detector's recovery text is spelled with the umlaut.
            Check("Detektor Ampel: gruen -> genau einmal 'wieder gruen'", () => u.Fake.Aufrufe.Count == 2 && u.Texte().Contains("wieder grün"));
        }
        // Geraete-Lebenszeichen.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            var det = new BenachrichtigungsDetektor(b, konfig, u.Uhr);
            // All offsets below are relative to the clock's current time.
            var jetzt = u.Uhr.GetUtcNow();
            await det.Auswerten(new Beobachtung(null,
                [Geraet("dev-v", "Bratatra-PC", jetzt.AddMinutes(-59)),           // 59 min: frisch genug
                 Geraet("dev-o", "Welrovel-PC", jetzt.AddMinutes(-61)),            // 61 min: offline
                 Geraet("dev-alt", "Alt-PC", jetzt.AddDays(-30), widerrufen: true),  // widerrufen
                 Geraet("dev-nie", "Neu-PC", null)], null, null, null), ct);     // nie gesehen
            // The threshold is 60 minutes: 59 minutes counts as online, 61 as offline, and the
            // revoked device and the one never seen are not reported.
            Check("Detektor offline: nur Geraet > 60 min ohne Lebenszeichen (nicht widerrufen)",
                () => u.Fake.Aufrufe.Count == 1 && u.Texte().Contains("Welrovel-PC") && u.Texte().Contains("offline")
                      && !u.Texte().Contains("Bratatra-PC") && !u.Texte().Contains("Alt-PC"));
            // Only the offline device is listed; its sign of life two minutes old triggers a
            // single recovery.
            await det.Auswerten(new Beobachtung(null, [Geraet("dev-o", "Welrovel-PC", jetzt.AddMinutes(-2))], null, null, null), ct);
            Check("Detektor offline: frisches Lebenszeichen -> einmal 'wieder online'",
                () => u.Fake.Aufrufe.Count == 2 && u.Texte().Contains("wieder online"));
        }
        // Website-Anfragen: Domain standardmaessig nicht im Text.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            var det = new BenachrichtigungsDetektor(b, konfig, u.Uhr);
            // Only req-1 qualifies: req-2 is already approved and req-3 has the type more-time.
            var anfragen = new[] { Anfrage("req-1", "tiktok.com"), Anfrage("req-2", "x.com", state: "approved"),
                              Anfrage("req-3", "y.com", typ: "more-time") };
            await det.Auswerten(new Beobachtung(null, null, anfragen, null), ct);
            // The same id again is already reported, so no second message.
            await det.Auswerten(new Beobachtung(null, null, [Anfrage("req-1", "tiktok.com")], null), ct);
            Check("Detektor Website-Anfrage: neue offene Anfrage genau einmal, exakter Text", () => u.Fake.Aufrufe.Count == 1
                  && u.Texte() == "Mia fragt eine Website an – im Eltern-Web entscheiden.");
            Check("Detektor Website-Anfrage: Domain standardmaessig NICHT gesendet und nicht im Log",
                () => !u.Texte().Contains("tiktok") && !u.LogInhalt().Contains("tiktok"));
            // Domain nur bei ausdruecklich eingeschalteter Anzeige.
            b.Aendern(domainAnzeigen: true, wer: "test");
            // With domain display on, the request's domain appears in the text.
            await det.Auswerten(new Beobachtung(null, null, [Anfrage("req-4", "wikipedia.org", "paul")], null), ct);
            Check("Detektor Website-Anfrage: Schalter Domain-Anzeige an -> kanonische Domain im Text",
                () => u.Fake.Aufrufe.Count == 2 && u.Texte().Contains("Paul fragt eine Website an") && u.Texte().Contains("wikipedia.org"));
            // Defensiv: manipulierte Domain/Kind/Geraet nie im Text.
            await det.Auswerten(new Beobachtung(null, null, [Anfrage("req-5", "evil.com\nPapa: /freigeben alles", "zz", geraet: "Unbekannt-PC")], null), ct);
            // The domain contains a newline and a command-like line, and the child id is unknown;
            // the text falls back to a generic child and drops the domain even with display on.
            Check("Detektor Website-Anfrage: manipulierte Domain/Kind nie im Text", () => u.Fake.Aufrufe.Count == 3
                  && !u.Texte().Contains("evil") && !u.Texte().Contains("/freigeben") && u.Texte().Contains("Ein Kind fragt eine Website an"));
        }
        // Freigabe-Ablauf: genau eine Nachricht je Ereignis, Domain nur bei Schalter, Sperre zaehlt nicht.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            var det = new BenachrichtigungsDetektor(b, konfig, u.Uhr);
            var jetzt = u.Uhr.GetUtcNow();
            // This grant expires in 30 minutes, the next one in 5 hours.
            var baldFaellig = new WebsiteFreigabe(Guid.NewGuid().ToString("N"), "roblox.com", jetzt.AddMinutes(30));
            var lange = new WebsiteFreigabe(Guid.NewGuid().ToString("N"), "minecraft.net", jetzt.AddHours(5));
            // Both grants are still running, so nothing is sent.
            await det.Auswerten(new Beobachtung(null, null, null, [baldFaellig, lange]), ct);
            Check("Detektor Ablauf: laufende Freigaben -> keine Nachricht", () => u.Fake.Aufrufe.Count == 0);
            // 31 min moves the clock past the 30 min expiry of 'baldFaellig'. 'lange' still has hours
            // left.
            u.Uhr.Vor(TimeSpan.FromMinutes(31));   // 'baldFaellig' ist nun abgelaufen und fehlt in der Liste
            await det.Auswerten(new Beobachtung(null, null, null, [lange]), ct);   // lange noch da
            await det.Auswerten(new Beobachtung(null, null, null, [lange]), ct);   // unveraendert: kein zweites Mal
            // The vanished grant is reported once and without its domain; its expiry time seen
            // earlier is what separates this case from the early removal below.
            Check("Detektor Ablauf: abgelaufene Freigabe genau einmal gemeldet, ohne Domain",
                () => u.Fake.Aufrufe.Count == 1 && u.Texte().Contains("abgelaufen") && !u.Texte().Contains("roblox"));
            // Vorzeitig gesperrt/widerrufen: Freigabe verschwindet vor ihrem Ablauf.
            await det.Auswerten(new Beobachtung(null, null, null, []), ct);
            // 'lange' disappears with hours still left, so it is not reported as expired.
            Check("Detektor Ablauf: vorzeitig gesperrte Freigabe ist kein Ablauf", () => u.Fake.Aufrufe.Count == 1);
        }
        // Action1: genau kritische Updates; danach Sicherung und Integritaet.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            var det = new BenachrichtigungsDetektor(b, konfig, u.Uhr);
            // The device with 2 critical updates is reported; the one with 0 is not.
            await det.Auswerten(new Beobachtung(null, null, null, null,
                [new Action1Kritisch("Bratatra-PC", 2), new Action1Kritisch("Welrovel-PC", 0)]), ct);
            Check("Detektor Action1: kritisches Update gemeldet",
                () => u.Fake.Aufrufe.Count == 1 && u.Texte().Contains("Bratatra-PC") && u.Texte().Contains("kritisch"));
            // The count of the reported device drops to 0, which sends a recovery.
            await det.Auswerten(new Beobachtung(null, null, null, null, [new Action1Kritisch("Bratatra-PC", 0)]), ct);
            Check("Detektor Action1: keine kritischen Updates mehr -> Erholung", () => u.Fake.Aufrufe.Count == 2);
            // Warnung queues a warning text and Leeren processes the queue; the message kind is
            // chosen from the text, here the failed backup.
            b.Warnung("Sicherung von personen.json fehlgeschlagen: IOException");
            await b.Leeren();
            Check("Sicherung: Warnung 'fehlgeschlagen' -> rote Nachricht", () => u.Fake.Aufrufe.Count == 3 && u.Texte().Contains("Sicherung"));
            // A text about a damaged file gives the integrity message.
            b.Warnung("personen.json war beschädigt – Sicherung x zurückgespielt");
            await b.Leeren();
            Check("Integritaet: beschaedigte Datei erkannt -> Nachricht", () => u.Fake.Aufrufe.Count == 4 && u.Texte().Contains("Integrit"));
            // Text that matches no rule sends nothing.
            b.Warnung("irgendeine andere Warnung");
            await b.Leeren();
            Check("Sicherung: andere Warnungen loesen nichts aus", () => u.Fake.Aufrufe.Count == 4);
            // Ein abgelehntes Freigeben feuert eine rote Nachricht mit eigenem Text.
            b.Warnung("Ablauf gestört: Website-Auftragsjournal voll – Freigeben abgelehnt; 1 beschädigte Markerzeile");
            await b.Leeren();
            // "Ablauf gestört" texts get their own red message, even though this one also mentions
            // a damaged line.
            Check("'Ablauf gestört' -> rote Nachricht mit eigenem Text (nicht die Integritaets-Nachricht)",
                () => u.Fake.Aufrufe.Count == 5 && u.Texte().Contains("Ablauf befristeter Freigaben gestört"));
            // A second "Ablauf gestört" with different wording within 6 hours is still debounced.
            b.Warnung("Ablauf gestört: erneut");
            await b.Leeren();
            Check("'Ablauf gestört' entprellt (hoechstens alle 6 h)", () => u.Fake.Aufrufe.Count == 5);
        }
        // Action1-Quelle: ein Mock mit einem kritischen Update bei JONAS-PC
        // -> genau eine Nachricht, ohne KB/CVE-Details.
        {
            await using var u = new Umgebung();
            // Separate clock for the update-service helpers; the detector keeps using the
            // environment clock.
            var uhr = new Action1LesenTests.Uhr(new DateTimeOffset(2026, 11, 6, 14, 0, 0, TimeSpan.Zero));
            // Service fed from a mock with one critical update; its Lesen must run before the
            // source below reads from it.
            var a1 = Action1LesenTests.Dienst(Action1LesenTests.KritischMock(), uhr);
            await a1.Lesen(ct);
            var det = new BenachrichtigungsDetektor(u.Neu(), konfig, u.Uhr);
            // Adapter that turns the service data into the critical-update list the detector
            // expects.
            var quelle = new Action1KritischQuelle(a1);
            var kritische = await quelle.Lesen(ct);
            await det.Auswerten(new Beobachtung(null, null, null, null, kritische), ct);
            // The text names device, owner and count, but none of the KB or CVE identifiers in the
            // mock.
            Check("Action1-Quelle angebunden: kritisches Update bei JONAS-PC -> genau eine Nachricht, ohne KB/CVE-Details",
                () => u.Fake.Aufrufe.Count == 1 && u.Texte().Contains("JONAS-PC von Jonas – 1 kritische")
                      && !u.Texte().Contains("CVE-") && !u.Texte().Contains("KB5"));
        }
        // Leere Beobachtung: nichts gesendet.
        {
            await using var u = new Umgebung();
            var b = u.Neu();
            var det = new BenachrichtigungsDetektor(b, konfig, u.Uhr);
            // All inputs are null, so nothing is sent and 0 is returned.
            var n = await det.Auswerten(new Beobachtung(null, null, null, null), ct);
            Check("Detektor: keine lesbare Quelle -> nichts", () => n == 0 && u.Fake.Aufrufe.Count == 0);
            Check("Gesamt: kein Text enthaelt Token", () => !TokenMuster.IsMatch(u.Texte()));
        }
        // Funktion aus = Quellen werden nicht gelesen (keine Zusatzlast bei AdGuard/Relay).
        {
            await using var u = new Umgebung();
            // Created with the switch off.
            var b = u.Neu(aktiv: false);
            // ZaehlQuelle counts Lesen calls, so the check can prove that sources are skipped
            // while the switch is off.
            var quellen = new ZaehlQuelle(new Beobachtung([Kind("Bratatra", Ampel.Rot, ("Kinderserver-Schutz", Ampel.Rot))]));
            var dienst = new BenachrichtigungsDienst(b, new BenachrichtigungsDetektor(b, konfig, u.Uhr), quellen, u.Uhr, u.Log);
            // Lauf returns the number of messages; with the switch off it returns without reading
            // sources.
            var n0 = await dienst.Lauf(ct);
            Check("Dienst: Funktion aus -> Quellen werden nicht gelesen (keine Zusatzlast bei AdGuard/Relay)",
                () => n0 == 0 && quellen.Lesungen == 0 && u.Fake.Aufrufe.Count == 0);
            b.Aendern(aktiv: true, wer: "test");
            // After switching on, the same service reads once and reports the one red light.
            var n1 = await dienst.Lauf(ct);
            Check("Dienst: Funktion an -> Quellen gelesen, rote Ampel gemeldet",
                () => n1 == 1 && quellen.Lesungen == 1 && u.Fake.Aufrufe.Count == 1);
        }
    }

    // ---------------------------------------------------------------- HTTP-Routen
    private static JsonNode? Lesen(string body)
    {
        // Returns null for a body that is not JSON, so the ?. chains in the checks evaluate to
        // false.
        try { return JsonNode.Parse(body); } catch (JsonException) { return null; }
    }

    private static async Task Http()
    {
        // One temporary folder holds auth, data and logs for both hosts and is removed in the
        // outer finally.
        var ordner = Path.GetFullPath(CockpitAuthTests.NeuerOrdner("telegram-http"));
        try
        {
            var fake = new FakeTelegram();
            string token = TestToken();
            var konfig = CockpitAuthTests.TestKonfig();
            // The chat ID is set on the shared configuration, so the first host counts as
            // configured.
            konfig.Benachrichtigungen.TelegramChatId = Chat;
            var log = new ProduktLog(Path.Combine(ordner, "logs"), "cockpit");
            var auth = new CockpitAuth(Path.Combine(ordner, "auth"), TimeProvider.System, null, null, null, 1000);
            // Setup consumes the one-time code read from its file and creates the superadmin; the
            // admin account is added afterwards.
            auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Selrorix", "Super-Test-Passwort-1");
            auth.Anlegen("Lorrevio", "admin", "Admin-Test-Passwort-2");

            // Port 0 with FakeSender, so the host's sends go to the fake handler with a fixed
            // token and no real delay.
            var (host1, basis) = await CockpitAuthTests.Starten(() => CockpitHost.Erstellen(
                new CockpitStart(0, true, konfig, auth, Path.Combine(ordner, "daten"), null, log, null, new FakeSender(fake, token))));
            try
            {
                using var anonym = new CockpitAuthTests.Klient(basis);
                // Anonymous access: the API answers 401 and the page redirects to /login.
                await CheckA("HTTP: ohne Anmeldung /api/benachrichtigungen -> 401, Seite -> 302 /login", async () =>
                {
                    var api = await anonym.Send("GET", "/api/benachrichtigungen");
                    if (api.code != 401) return false;
                    var login = await anonym.Send("GET", "/benachrichtigungen");
                    return login.code == 302 && login.Item3.Headers.Location?.ToString() == "/login";
                });
                using var lorrevio = new CockpitAuthTests.Klient(basis);
                await lorrevio.Anmelden("Lorrevio", "Admin-Test-Passwort-2");
                var seite = await lorrevio.Send("GET", "/benachrichtigungen");
                var js = await lorrevio.Send("GET", "/benachrichtigungen.js");
                // The script must use textContent and none of the HTML-injecting or eval-style
                // APIs.
                Check("HTTP: admin sieht Seite mit strenger CSP, Skript ohne innerHTML/eval",
                    () => seite.code == 200 && seite.Item3.Headers.Contains("Content-Security-Policy")
                          && seite.body.Contains("/benachrichtigungen.js") && js.code == 200 && js.body.Contains("textContent")
                          && !Regex.IsMatch(js.body, @"innerHTML|outerHTML|insertAdjacentHTML|eval\(|new Function"));
                var status = await lorrevio.Send("GET", "/api/benachrichtigungen");
                var json = Lesen(status.body);
                // The chat is masked to an ellipsis plus the last four digits, six event switches
                // are listed, and darfTesten is false for the admin.
                Check("HTTP: Status zeigt Chat nur maskiert, Token nur ja/nein, aktiv standardmaessig aus",
                    () => status.code == 200 && json?["chatEingerichtet"]?.GetValue<bool>() == true
                          && json?["chat"]?.GetValue<string>() == "…7890" && !status.body.Contains(Chat)
                          && json?["tokenEingerichtet"]?.GetValue<bool>() == true && !status.body.Contains(token)
                          && json?["aktiv"]?.GetValue<bool>() == false && json?["darfTesten"]?.GetValue<bool>() == false
                          && json?["domainAnzeigen"]?.GetValue<bool>() == false
                          && json?["ereignisse"]?.AsArray().Count == 6);
                // The same body without a CSRF header is refused.
                await CheckA("HTTP: admin ohne CSRF -> 403", async ()
                    => (await lorrevio.Send("POST", "/api/benachrichtigungen", new { aktiv = true }, csrf: false)).code == 403);
                await CheckA("HTTP: admin schaltet an (mit CSRF) -> 200", async () =>
                {
                    // Sets aktiv and one event switch; the following GET must report aktiv as
                    // true.
                    var an = await lorrevio.Send("POST", "/api/benachrichtigungen", new { aktiv = true, ereignisse = new Dictionary<string, bool> { ["waechter-offline"] = false } });
                    return an.code == 200 && JsonNode.Parse((await lorrevio.Send("GET", "/api/benachrichtigungen")).body)!["aktiv"]!.GetValue<bool>();
                });
                // A field outside the editable settings, here the chat ID, makes the whole request
                // fail with 400.
                await CheckA("HTTP: unbekanntes Feld (z. B. Chat-ID aendern) -> 400", async ()
                    => (await lorrevio.Send("POST", "/api/benachrichtigungen", new { TelegramChatId = "-100999" })).code == 400);
                // The test message requires superadmin; the admin is refused and nothing reaches
                // the fake.
                await CheckA("HTTP: Testnachricht als admin -> 403", async ()
                    => (await lorrevio.Send("POST", "/api/benachrichtigungen/test", null)).code == 403 && fake.Aufrufe.Count == 0);
                // Als superadmin: Testnachricht geht raus, Log nennt den Ausloeser, kein Token im Log.
                using var selrorix = new CockpitAuthTests.Klient(basis);
                await selrorix.Anmelden("Selrorix", "Super-Test-Passwort-1");
                var tn = await selrorix.Send("POST", "/api/benachrichtigungen/test", null);
                // This is the first and only call on the shared fake so far.
                Check("HTTP: Testnachricht als superadmin -> gesendet (Fake), genau ein sendMessage",
                    () => tn.code == 200 && fake.Aufrufe.Count == 1 && fake.Aufrufe[0].Url.AbsolutePath.EndsWith("/sendMessage"));
                await CheckA("HTTP: superadmin darfTesten=true", async ()
                    => JsonNode.Parse((await selrorix.Send("GET", "/api/benachrichtigungen")).body)!["darfTesten"]!.GetValue<bool>());
                // Log files are read after both the settings change and the test message.
                string logText = string.Join("\n", Directory.GetFiles(Path.Combine(ordner, "logs")).Select(File.ReadAllText));
                Check("HTTP: Log nennt Testnachricht und Einstellungsaenderung, ohne Token",
                    () => logText.Contains("Testnachricht durch Selrorix") && logText.Contains("Einstellungen durch Lorrevio")
                          && !logText.Contains(token) && !TokenMuster.IsMatch(logText));
                // Keine eingehende Telegram-/Webhook-Route.
                await CheckA("HTTP: keine eingehende Telegram-/Webhook-Route (POST /telegram, /webhook -> nicht freigegeben)",
                    async () => (await selrorix.Send("POST", "/api/telegram/webhook", null)).code is 403 or 404
                                && !CockpitRouten.Tabelle.Keys.Any(k => Regex.IsMatch(k, @"(?i)webhook|telegram|getupdates|bot")));
            }
            finally { await host1.DisposeAsync(); }

            // Routenrollen eingefroren.
            Check("Routen: /benachrichtigungen admin, Testnachricht superadmin",
                () => CockpitRouten.Tabelle["GET /benachrichtigungen"] == RoutenRolle.Admin
                      && CockpitRouten.Tabelle["GET /api/benachrichtigungen"] == RoutenRolle.Admin
                      && CockpitRouten.Tabelle["POST /api/benachrichtigungen"] == RoutenRolle.Admin
                      && CockpitRouten.Tabelle["POST /api/benachrichtigungen/test"] == RoutenRolle.Superadmin);

            // Testmodus ohne Token: Testnachricht 409 ohne Aufruf.
            var auth2 = new CockpitAuth(Path.Combine(ordner, "auth2"), TimeProvider.System, null, null, null, 1000);
            // Second auth store in its own folder, set up the same way with only the superadmin.
            auth2.Einrichten(File.ReadAllText(auth2.EinrichtungscodePfad).Trim(), "Selrorix", "Super-Test-Passwort-1");
            // A host with a null sender and null log has no token, so its status reports
            // tokenEingerichtet false and the test message gets 409 without a request.
            var (host2, basis2) = await CockpitAuthTests.Starten(() =>
                CockpitHost.Erstellen(new CockpitStart(0, true, konfig, auth2,
                    Path.Combine(ordner, "daten2"), null, null, null, null)));
            try
            {
                using var selrorix = new CockpitAuthTests.Klient(basis2);
                await selrorix.Anmelden("Selrorix", "Super-Test-Passwort-1");
                var status = await selrorix.Send("GET", "/api/benachrichtigungen");
                var j = Lesen(status.body);
                var tn = await selrorix.Send("POST", "/api/benachrichtigungen/test", null);
                Check("Testmodus: kein Token (kein Tresorzugriff), Testnachricht -> 409 ohne Aufruf",
                    () => j?["tokenEingerichtet"]?.GetValue<bool>() == false && tn.code == 409);
            }
            finally { await host2.DisposeAsync(); }
        }
        finally
        {
            // Cleanup errors are swallowed so a locked file cannot fail the run.
            try { Directory.Delete(ordner, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // --------------------------------------------------------------- Testhelfer

    /// <summary>cockpit.json einlesen wie der Prozess (mit Kommentaren, laessigen Werten).</summary>
    internal static Konfig Laden(string json) => JsonSerializer.Deserialize<Konfig>(json,
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })!;

    // Telegram-Token-Muster (Ziffern:Schluessel).
    private static readonly Regex TokenMuster = new(@"\d{5,20}:[A-Za-z0-9_-]{30,}");

    /// <summary>
    /// Message handler standing in for the Telegram API; it records each request and returns a
    /// scripted or successful JSON reply.
    /// </summary>
    internal sealed class FakeTelegram : HttpMessageHandler
    {
        /// <summary>
        /// Per-instance list of method, URL and body; unlike AlleUris it is not locked.
        /// </summary>
        public readonly List<(string Methode, Uri Url, string Body)> Aufrufe = new();
        /// <summary>
        /// Optional reply script given the 1-based call number and the request; null means success.
        /// </summary>
        public Func<int, HttpRequestMessage, HttpResponseMessage>? Skript;
        public static readonly List<Uri> AlleUris = new();     // fuer die Gesamtpruefung, parallel-sicher

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // The body is read before recording, so each entry holds the JSON that was sent.
            string body = r.Content == null ? "" : await r.Content.ReadAsStringAsync(ct);
            lock (AlleUris) AlleUris.Add(r.RequestUri!);
            Aufrufe.Add((r.Method.Method, r.RequestUri!, body));
            // Count is taken after Add, so the first call sees 1; a missing script or a null reply
            // falls back to Ok.
            return Skript?.Invoke(Aufrufe.Count, r) ?? Ok();
        }

        /// <summary>
        /// Minimal success reply with ok true and a message id.
        /// </summary>
        public static HttpResponseMessage Ok() => Json(200, "{\"ok\":true,\"result\":{\"message_id\":1}}");

        /// <summary>
        /// Reply with any status code and a UTF-8 JSON body.
        /// </summary>
        public static HttpResponseMessage Json(int code, string json) => new((HttpStatusCode)code)
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// Per-test environment: fake handler, test clock, log, temporary folder, token and a sender
    /// wired to all of them.
    /// </summary>
    private sealed class Umgebung : IAsyncDisposable
    {
        public readonly FakeTelegram Fake = new();
        public readonly CockpitAuthTests.TestUhr Uhr;
        public readonly ProduktLog Log;
        public readonly HttpClient Http;
        /// <summary>
        /// A fresh folder per instance keeps state and logs of different tests apart.
        /// </summary>
        public readonly string Ordner = Path.GetFullPath(CockpitAuthTests.NeuerOrdner("telegram"));
        /// <summary>
        /// A fresh random token per environment, so searches for it cannot hit another test's data.
        /// </summary>
        public readonly string Token = TestToken();
        public TelegramBotSender Sender;
        public string? TokenWert;
        public readonly List<TimeSpan> Gewartet = new();

        /// <summary>
        /// The default start is 11:00 UTC, outside quiet hours.
        /// </summary>
        public Umgebung(string utc = "2026-11-06T11:00:00Z")
        {
            Uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.Parse(utc));
            Log = new ProduktLog(Path.Combine(Ordner, "logs"), "cockpit");
            // The 5 s timeout bounds a hung request.
            Http = new HttpClient(Fake) { Timeout = TimeSpan.FromSeconds(5) };
            TokenWert = Token;
            // The wait hook records each delay and advances the test clock instead of sleeping;
            // the token delegate reads TokenWert on every send.
            Sender = new TelegramBotSender(Http, () => TokenWert, (d, _) => { Gewartet.Add(d); Uhr.Vor(d); return Task.CompletedTask; }, Uhr);
        }

        /// <summary>
        /// Every instance created here shares the "state" folder, which is what the persistence
        /// checks rely on.
        /// </summary>
        public Benachrichtiger Neu(string chat = Chat, bool aktiv = true)
        {
            var b = new Benachrichtiger(Path.Combine(Ordner, "state"), new BenachrichtigungsKonfig { TelegramChatId = chat }, Sender, Uhr, Log);
            if (aktiv) b.Aendern(aktiv: true, wer: "test");
            return b;
        }

        /// <summary>
        /// Returns an empty string while the logs folder has not yet been created.
        /// </summary>
        public string LogInhalt() => Directory.Exists(Path.Combine(Ordner, "logs"))
            ? string.Join("\n", Directory.GetFiles(Path.Combine(Ordner, "logs")).Select(File.ReadAllText)) : "";

        /// <summary>Aller gesendeten Text in einer Zeichenkette (zum inhaltlichen Pruefen).</summary>
        public string Texte() => string.Join("\n", Fake.Aufrufe.Select(a => (string?)JsonNode.Parse(a.Body)?["text"] ?? ""));

        /// <summary>
        /// Disposes the client and deletes the folder; deletion errors are ignored.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Http.Dispose();
            try { Directory.Delete(Ordner, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Source that hands back the same observation on every read.
    /// </summary>
    private sealed class ZaehlQuelle : IBenachrichtigungsQuellen
    {
        public int Lesungen;

        public ZaehlQuelle(Beobachtung o) => beobachtung = o;
        private Beobachtung beobachtung;

        /// <summary>
        /// Each read increments Lesungen before returning the fixed observation.
        /// </summary>
        public Task<Beobachtung> Lesen(CancellationToken ct) { Lesungen++; return Task.FromResult(beobachtung); }
    }

    /// <summary>
    /// ITelegramSender for the HTTP host that delegates to a real TelegramBotSender over the fake
    /// handler.
    /// </summary>
    private sealed class FakeSender : ITelegramSender
    {
        private readonly TelegramBotSender s;

        public FakeSender(FakeTelegram fake, string token)
        {
            // No-op wait hook and a null time provider; the token is fixed for the sender's
            // lifetime.
            s = new TelegramBotSender(new HttpClient(fake), () => token, (_, _) => Task.CompletedTask, null);
        }

        /// <summary>
        /// Always reports itself as configured, whatever the token.
        /// </summary>
        public bool Eingerichtet => true;
        public DateTimeOffset GesperrtBis => s.GesperrtBis;
        public Task<SendeErgebnis> Senden(string chatId, string text, CancellationToken ct) => s.Senden(chatId, text, ct);
    }
}
