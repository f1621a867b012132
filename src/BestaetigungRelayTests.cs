/*
 * Runs the whole path from guardian to channel to a real relay process to the parent API. It
 * starts the relay and logs in as a parent. It creates a pairing code, pairs a device, and then
 * drives a `Waechter` through a `RelayPolicyChannel` whose HttpClient is wrapped in `Mitschnitt`,
 * so every heartbeat and ack body can be inspected afterwards. The test first checks the heartbeat
 * status. It then sends four rule versions in sequence and compares each recorded ack with what
 * the relay stores and what the guardian holds. Password, pairing code and device token are
 * appended to `geheimnisse`.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Kreuztest der Kette Waechter -> Kanal -> echtes Relay
/// -> Eltern-API gegen den gebauten Relay-Prozess.
/// (a) Regel mit unbekannten Feldern -> applied mit detail
///     'teilweise: unbekannt policy.ferienBis, policy.school.extraHeute'
/// (b) benoetigt unbekannt -> failed 'kann dieser PC noch nicht: tagesausnahme',
///     die alte Regel bleibt aktiv
/// (c) Herzschlag mit status.waechter (Faehigkeiten und regelFormate [1]):
///     HTTP 200, hoechstens 4096 Bytes
/// Dazu: benoetigt bekannt -> applied, detail mit genau 500 Zeichen und die
/// Geraeteliste der Eltern mit bestaetigter Regel.
/// </summary>
public static class BestaetigungRelayTests
{
    // Mitschnitt aller vom Waechter gesendeten Anfragen mit Status und Rumpf.
    private sealed class Mitschnitt(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Shared between `SendAsync` and `Von`, which can run on different threads, so every
        /// access takes the lock on this list.
        /// </summary>
        private readonly List<(string Pfad, int Status, string Rumpf)> anfragen = [];
        protected override async Task<HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request,
            CancellationToken ct)
        {
            // The body is read before forwarding, so the recorded text is exactly what was sent; a
            // request without content is stored as an empty string.
            var rumpf = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            var antwort = await base.SendAsync(request, ct);
            // Recorded only after the response arrives so the status code is known; a send that
            // throws is never recorded. The leading slash is trimmed so lookups use paths like
            // "api/v1/device/heartbeat".
            lock (anfragen) anfragen.Add((request.RequestUri!.AbsolutePath.TrimStart('/'),
                (int)antwort.StatusCode, rumpf));
            return antwort;
        }

        /// <summary>
        /// Parses each matching body in send order; `Clone` detaches the element from its
        /// `JsonDocument` so it stays valid after this method returns.
        /// </summary>
        public List<(int Status, JsonElement Inhalt)> Von(string pfad)
        {
            lock (anfragen)
                return anfragen.Where(a => a.Pfad == pfad)
                               .Select(a => (a.Status, JsonDocument.Parse(a.Rumpf).RootElement.Clone()))
                               .ToList();
        }
    }

    /// <summary>Fuehrt die Kette aus; Ausnahmen (ausser OutOfMemory) werden
    /// als fehlgeschlagener Check gemeldet.</summary>
    public static async Task Lauf(string dotnet, string dll, string root,
        StringBuilder relayLog, Action<string, bool> check, List<string> geheimnisse)
    {
        // Any failure inside the chain becomes a single failed check instead of propagating, so
        // the calling test run continues.
        try { await Kette(dotnet, dll, root, relayLog, check, geheimnisse); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            check("Kreuztest Bestaetigung/Faehigkeiten ohne Ausnahme (" + ex.GetType().Name + ": " + ex.Message + ")", false);
        }
    }

    /// <summary>
    /// Cloned so the element stays usable independently of the parsed document.
    /// </summary>
    private static JsonElement Payload(string json) => JsonDocument.Parse(json).RootElement.Clone();

    private static async Task Kette(string dotnet, string dll, string root, StringBuilder relayLog,
        Action<string, bool> check, List<string> geheimnisse)
    {
        WebsiteTests.TestRelay tr = await WebsiteTests.RelayStarten(dotnet, dll, root, relayLog);
        // `await using` stops the relay process when the chain ends, including on exceptions.
        await using RelayTests.LokalerRelay prozess = tr.Prozess;
        geheimnisse.Add(tr.Passwort);

        using var eltern = new RelayElternClient(tr.Basis);
        await eltern.Anmelden(tr.Familie, tr.Passwort, "Kreuztest Waechter 0.5");
        RelayKopplungscode code = await eltern.KopplungscodeErzeugen("Kreuztest-PC");
        // Stored without hyphens as well as in its displayed form.
        geheimnisse.Add(code.Code.Replace("-", ""));

        string daten = Path.Combine(root, "waechter");
        var tok = new SpeicherGeraeteToken();
        RelayPolicyChannel.KopplungErgebnis g =
            await RelayPolicyChannel.Koppeln(tr.Basis, daten, code.Code, "Kreuztest-PC", tok);
        // `Koppeln` has written the device token into `tok`, so reading it back cannot be null
        // here.
        geheimnisse.Add(tok.Lesen()!.Value.Token);

        DateTimeOffset zeit = DateTimeOffset.UtcNow;
        // Fills helper, setup and update status with extreme numbers and 400-character strings, so
        // the heartbeat status measured below is built from large values.
        var halter = new UpdateStatusHalter("99999.99999.99999") { Helfer = () => new HelferSchutzStatus(
            "kind-nicht-angemeldet", zeit, int.MaxValue, long.MaxValue, int.MaxValue, zeit,
            "System.ComponentModel.Win32Exception") };
        halter.SetupErgebnis(new UpdateSetupErgebnis("99999.99999.99999", false, int.MinValue,
            zeit, new('ö', 400)));
        halter.Setzen(new UpdateErgebnis(UpdateArt.Abgelehnt, "99999.99999.99998", new('ü', 400), false), zeit);

        // Mitschnitt aller Anfragen (Herzschlag-Groesse, ACKs)
        var mit = new Mitschnitt(RelayEndpoint.NeuerHandler());
        // With an infinite timeout the HttpClient itself never cancels a slow relay call.
        using var http = new HttpClient(mit) { BaseAddress = tr.Basis, Timeout = Timeout.InfiniteTimeSpan };
        // `halter.Heartbeat` supplies the status object the channel sends with each heartbeat.
        RelayPolicyChannel kanal = RelayPolicyChannel.Oeffnen(new RelayKanalOptionen(
            tr.Basis, daten, "kind", 0, null, TimeSpan.Zero, null, null, null,
            halter.Heartbeat, null), tok, http);
        await using var _kanal = kanal;
        var w = new Waechter(new WaechterFaehigkeitenTests.StillesSystem(), kanal,
            new WaechterFaehigkeitenTests.StilleAnzeige(), new WaechterStore(Path.Combine(root, "zustand")),
            new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        kanal.MeldeNutzung(DateOnly.FromDateTime(zeit.UtcDateTime), 86400);
        await kanal.EinZyklusAsync();   // Herzschlag mit status.waechter

        var hb = mit.Von("api/v1/device/heartbeat");
        // With no heartbeat recorded, `int.MaxValue` forces the size check to fail. Otherwise the
        // largest UTF-8 size of any "status" object wins, e.g. 1200 and 1300 bytes give 1300.
        int bytes = hb.Count == 0 ? int.MaxValue
            : hb.Max(h => Encoding.UTF8.GetByteCount(h.Inhalt.GetProperty("status").GetRawText()));
        System.Collections.Generic.IReadOnlyList<RelayGeraet> geraete = await eltern.Geraete();
        // `Single` throws if the paired device is missing or listed twice, and `Lauf` reports that
        // as a failed check.
        RelayGeraet d = geraete.Single(d => d.DeviceId == g.DeviceId);
        // The `ValueKind` test comes first because `TryGetProperty` throws on a non-object
        // element.
        JsonElement? waechterFeld = d.Status.HasValue && d.Status.Value.ValueKind == JsonValueKind.Object
                         && d.Status.Value.TryGetProperty("waechter", out JsonElement gelesen) ? gelesen : (JsonElement?)null;
        JsonElement waechter = waechterFeld ?? default; // strukturelle Pruefungen laufen auch ohne Feld
        check($"Kreuztest (c): Herzschlag mit faehigkeiten vom echten Relay angenommen (HTTP {string.Join("/", hb.Select(h => h.Status))}), {bytes} Bytes <= 4096", hb.Count >= 1 && hb.All(h => h.Status == 200) && bytes <= 4096);
        check("Kreuztest (c): Relay speichert status.waechter.faehigkeiten = WaechterFaehigkeiten.Liste und regelFormate [1] (Eltern-API, Zusatz vollstaendig)",
            WaechterFaehigkeitenTests.Namen(waechter).SequenceEqual(WaechterFaehigkeiten.Liste)
            && WaechterFaehigkeitenTests.Formate(waechter).SequenceEqual(new[] { 1 })
            && WaechterFaehigkeitenTests.Roh(waechter, "waechterVersion") == "\"99999.99999.99999\""
            && d.Online);

        // Regel senden, Kanal zweimal takten und die ACKs dieser Version zaehlen
        async Task<(RelayRegelStand, int)> Sende(long v, string json)
        {
            // The first cycle fetches the rule and `Tick` lets the guardian apply it. The second
            // cycle then sends the ack; without it no ack for this version would be recorded.
            await eltern.RegelnSendenRoh(g.DeviceId, v, Payload(json));
            await kanal.EinZyklusAsync();
            w.Tick();
            await kanal.EinZyklusAsync();
            var acks = mit.Von("api/v1/device/rules/ack")
                          .Where(x => x.Inhalt.GetProperty("version").GetInt64() == v)
                          .ToList();
            RelayRegelStand stand = await eltern.RegelStand(g.DeviceId);
            // Returns the ack's HTTP status only when exactly one ack for this version exists;
            // otherwise it returns the negated count (two acks give -2, none gives 0), so both
            // cases fail the 204 check.
            return (stand, acks.Count == 1 ? acks[0].Status : -acks.Count);
        }

        // (a) Regel mit teilweiser Annahme: feld.ferienBis unbekannt, Rest uebernommen
        (RelayRegelStand, int) a = await Sende(1, WaechterFaehigkeitenTests.Regel(1,
            ",\"ferienBis\":\"2026-12-24\" ", ",\"extraHeute\":30", "", 50));
        // Version 1 must be acked and adopted with budget 50, the last argument passed to `Regel`.
        check($"Kreuztest (a): unbekannte Felder -> applied mit detail 'teilweise: unbekannt policy.ferienBis, policy.school.extraHeute' (Ack HTTP {a.Item2}, Relay: {a.Item1.Ack?.Result} '{a.Item1.Ack?.Detail}')",
            a.Item2 == 204 && a.Item1.Ack is { Version: 1, Result: "applied", Detail: "teilweise: unbekannt policy.ferienBis, policy.school.extraHeute" }
                           && w.Zustand is { RegelVersion: 1 } z
                           && z.Regel?.School?.BudgetMinutes == 50);

        // (b) Regel mit unbekanntem Pflichtformat -> failed, alte Regel bleibt
        (RelayRegelStand, int) b = await Sende(2, WaechterFaehigkeitenTests.Regel(2,
            ",\"benoetigt\":[\"tagesausnahme\"]", "", "", 5));
        // The relay holds version 2 while the guardian keeps version 1 with budget 50, proving the
        // failed rule was not applied.
        check($"Kreuztest (b): benoetigt unbekannt -> failed 'kann dieser PC noch nicht: tagesausnahme', alte Regel bleibt (Ack HTTP {b.Item2}, Relay: {b.Item1.Ack?.Result} '{b.Item1.Ack?.Detail}')",
            b.Item2 == 204 && b.Item1.Ack is { Version: 2, Result: "failed", Detail: "kann dieser PC noch nicht: tagesausnahme" }
                           && w.Zustand is { RegelVersion: 1 } z2 && z2.Regel?.School?.BudgetMinutes == 50
                           && b.Item1.Version == 2);

        // (c) Gleiche Regel mit bekanntem Pflichtformat wird uebernommen
        (RelayRegelStand, int) c = await Sende(3, WaechterFaehigkeitenTests.Regel(3,
            ",\"benoetigt\":[\"regel.v1\",\"tageslimit\"]", "", "", 40));
        // Version 3 replaces version 1 and carries budget 40; a fully known rule acks with a null
        // detail.
        check($"Kreuztest: benoetigt bekannt -> applied ohne detail (Ack HTTP {c.Item2}, Relay: {c.Item1.Ack?.Result} '{c.Item1.Ack?.Detail}')",
            c.Item2 == 204 && c.Item1.Ack is { Version: 3, Result: "applied", Detail: null }
                           && w.Zustand is { RegelVersion: 3 } z3 && z3.Regel?.School?.BudgetMinutes == 40);

        // Regel 4 mit zehn unbekannten langen Feldern -> detail mit genau 500 Zeichen
        string p = string.Concat(Enumerable.Range(0, 10)
            .Select(i => $",\"{("f" + i).PadRight(i == 9 ? 40 : 39, 'x')}\":1"));
        (RelayRegelStand, int) q = await Sende(4, WaechterFaehigkeitenTests.Regel(4, p, "", "", 60));
        // The last recorded ack belongs to version 4 because `Sende` just ran. Following the
        // detail format checked in (a), it is 21 prefix characters plus 9 names of 39 characters
        // and 1 of 40 (391), plus 7 for each "policy." (70) and 9 separators of 2 (18), which
        // makes 500.
        JsonElement detail = mit.Von("api/v1/device/rules/ack").Last().Inhalt.GetProperty("detail");
        string? s = detail.GetString();
        check($"Kreuztest: detail mit genau 500 Zeichen vom Relay unveraendert gespeichert (gesendet {s?.Length}, gespeichert {q.Item1.Ack?.Detail?.Length}, HTTP {q.Item2})",
            q.Item2 == 204 && s is { Length: 500 }
            && q.Item1.Ack is { Version: 4, Result: "applied" }
            && q.Item1.Ack.Detail == s);
        // A fresh device list is fetched so the check sees the relay's state after the fourth ack.
        System.Collections.Generic.IReadOnlyList<RelayGeraet> geraeteDanach = await eltern.Geraete();
        RelayGeraet geraetDanach = geraeteDanach.Single(d => d.DeviceId == g.DeviceId);
        check("Kreuztest: Geraeteliste der Eltern zeigt Regel 4 bestaetigt (applied)",
            geraetDanach is { RulesVersion: 4, AckedVersion: 4, AckResult: "applied" });
    }
}
