/*
 * Self-test for the code that adds and removes time-limited website exceptions in a remote
 * user-rules list, driven through the real HTTP adapter against an in-memory handler. Each
 * scenario builds a Provider, wraps it in an HttpClient and DienstSperrenApi, and runs
 * BrowseAdGuard or BrowseDauerhaft against it. It then inspects the handler's read and write
 * counters, the stored settings document and the audit files written under a fresh temp directory.
 * All results go through Check, which updates the shared static tallies that Ausfuehren resets,
 * prints and turns into an exit code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>Selbsttest: Markerregelschreiber bleibt innerhalb des echten HTTP-Adapters, wahrt fremde Regeln und verifiziert mit frischem Readback.</summary>
public static class BrowseAdGuardTests
{
    /// <summary>
    /// Running totals shared by every scenario and the other test classes through Check; Ausfuehren
    /// resets both, so a second run starts from zero.
    /// </summary>
    private static int n, fehler;
    /// <summary>
    /// Grant ID that also appears inside marker comment lines, so tests can find or rule out its
    /// rules by substring search.
    /// </summary>
    private const string Id = "11111111111111111111111111111111";
    /// <summary>
    /// Fixed "now" passed into every grant and expiry call, so comparisons against Bis never depend
    /// on the wall clock.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = DateTimeOffset.Parse("2026-11-05T08:00:00Z");
    /// <summary>
    /// In-memory HTTP handler that serves and stores one settings document. It lets tests count
    /// GETs and PUTs, capture the PUT body and inject failures.
    /// </summary>
    internal sealed class Provider : HttpMessageHandler
    {
        /// <summary>
        /// Reads and Writes count requests, and Payload holds the last PUT body. The starting
        /// document has two foreign rules, one of them a '!' comment, so rules_count starts at 2
        /// and tests can check that foreign entries survive untouched.
        /// </summary>
        public int Reads, Writes; public JsonNode? Payload; public JsonNode Settings = JsonNode.Parse("{\"protection_enabled\":true,\"parental_control_settings\":{\"enabled\":true,\"screen_time_schedule\":{\"daily_schedule\":[{\"day_of_week\":\"MONDAY\",\"enabled\":false,\"periods\":[]}]}},\"user_rules_settings\":{\"enabled\":true,\"rules\":[\"! Bernds Kommentar\",\"||fremd.example^\"],\"rules_count\":2}}")!;
        /// <summary>
        /// Mode selects one failure case by name, and an empty string means normal behaviour.
        /// AuditVorPut runs inside the PUT before the body is applied, so a test can observe the
        /// audit directory at the moment of writing. LiveZaehlung makes the stored rules_count skip
        /// '!' lines.
        /// </summary>
        public string Mode = ""; public Func<bool>? AuditVorPut; public bool LiveZaehlung;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Forces the handler to complete asynchronously, so the two concurrent grants in
            // ParallelUndAudit really overlap instead of running one after the other inline.
            await Task.Yield();
            // Any other URI or authorization header throws, so every scenario also proves that the
            // adapter talks only to the configured endpoint with the configured key.
            if (request.RequestUri!.AbsoluteUri != "https://example.invalid/oapi/v1/dns_servers/kind/settings" || request.Headers.Authorization?.ToString() != "ApiKey fake-key") throw new InvalidOperationException("Falsche Serverbindung");
            // "readback-failure" and "extra-change" act only once Writes > 0, so the first read
            // succeeds and only the verifying re-read sees the 503 or the unrelated
            // protection_enabled flip.
            if (request.Method == HttpMethod.Get) { Reads++; if (Mode == "get-failure" || (Mode == "readback-failure" && Writes > 0)) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); if (Mode == "extra-change" && Writes > 0) Settings["protection_enabled"] = false; return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Settings.ToJsonString()) }; }
            if (request.Method != HttpMethod.Put) throw new InvalidOperationException("Falsche Methode");
            // Writes is counted before any failure mode returns, so a rejected or lost PUT still
            // counts as exactly one attempt.
            Writes++; AuditVorPut?.Invoke(); var body = await request.Content!.ReadAsStringAsync(ct); Payload = JsonNode.Parse(body);
            if (Mode == "put-failure") return new HttpResponseMessage(HttpStatusCode.BadRequest);
            // Unless "no-apply" is set, the rules are replaced and rules_count is recomputed.
            // Example: after one grant the rules are [comment, foreign rule, marker, exception],
            // giving a count of 4, or 2 with LiveZaehlung because two lines start with '!'.
            if (Mode != "no-apply") { Settings["user_rules_settings"]!["rules"] = Payload!["user_rules_settings"]!["rules"]!.DeepClone(); var neu = Settings["user_rules_settings"]!["rules"]!.AsArray(); Settings["user_rules_settings"]!["rules_count"] = LiveZaehlung ? neu.Count(x => !((string)x!).StartsWith('!')) : neu.Count; }
            // The change is already stored when this throws, so the caller sees a failed PUT that
            // in fact took effect. The message deliberately contains key text, which the audit
            // must never persist.
            if (Mode == "lost-response") throw new HttpRequestException("Fake: fake-key sensitive detail");
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
    /// <summary>
    /// Runs every scenario group in turn. Any exception that escapes a group becomes one failed
    /// check named after the group, so later groups still run. Returns 0 only when no check failed.
    /// </summary>
    public static async Task<int> Ausfuehren()
    {
        n = fehler = 0;
        try { await Freigabe(); } catch (Exception ex) { Check("Freigabe: " + ex.GetType().Name, false); }
        try { await AblaufUndNeustart(); } catch (Exception ex) { Check("Ablauf/Neustart: " + ex.GetType().Name, false); }
        try { await Identitaet(); } catch (Exception ex) { Check("Identität: " + ex.GetType().Name, false); }
        try { await Widerruf(); } catch (Exception ex) { Check("Widerruf: " + ex.GetType().Name, false); }
        try { await WiderrufSchutz(); } catch (Exception ex) { Check("Widerrufschutz: " + ex.GetType().Name, false); }
        try { await Eingaben(); } catch (Exception ex) { Check("Eingaben: " + ex.GetType().Name, false); }
        try { await FehlerUndSchema(); } catch (Exception ex) { Check("Fehler/Schema: " + ex.GetType().Name, false); }
        try { await Markerschutz(); } catch (Exception ex) { Check("Markerschutz: " + ex.GetType().Name, false); }
        try { await ParallelUndAudit(); } catch (Exception ex) { Check("Parallel/Audit: " + ex.GetType().Name, false); }
        try { await AdGuardSchreibSperrenTests.Ausfuehren(Check); } catch (Exception ex) { Check("Gemeinsamer Schreib-Lock: " + ex.GetType().Name, false); }
        try { await AdGuardZielBindungTests.Ausfuehren(Check); } catch (Exception ex) { Check("HTTP-Zielbindung: " + ex.GetType().Name, false); }
        try { await BrowseAuftraegeTests.Ausfuehren(Check); } catch (Exception ex) { Check("Auftragsjournal: " + ex.GetType().Name, false); }
        try { await BrowseAblaufAuftraegeTests.Ausfuehren(Check); } catch (Exception ex) { Check("Ablauf-Auftragsjournal: " + ex.GetType().Name, false); }
        try { await BrowseAblaufWorkerTests.Ausfuehren(Check); } catch (Exception ex) { Check("Ablauf-Worker: " + ex.GetType().Name, false); }
        try { await BrowseAblaufHostTests.Ausfuehren(Check); } catch (Exception ex) { Check("Ablauf-Host: " + ex.GetType().Name, false); }
        try { await BrowseElternFreigabeTests.Ausfuehren(Check); } catch (Exception ex) { Check("Eltern-Freigabekern: " + ex.GetType().Name, false); }
        try { await LiveRegelzahl(); } catch (Exception ex) { Check("Live-Regelzahl: " + ex.GetType().Name, false); }
        Console.WriteLine($"Browse-AdGuard-Selbsttest: {n - fehler}/{n} bestanden"); return fehler == 0 ? 0 : 1;
    }
    /// <summary>
    /// Single reporting point, which is also passed as a delegate to the other test classes so
    /// their results land in the same totals.
    /// </summary>
    private static void Check(string name, bool ok) { n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name); }
    /// <summary>
    /// Returns a new, not yet created path under the temp folder for each call, so audit files from
    /// different scenarios never mix.
    /// </summary>
    private static string AuditPfad() => Path.Combine(Path.GetTempPath(), "browse-adguard-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Checks that verification accepts the server's rules_count in either form: counting all lines
    /// or counting only non-comment lines.
    /// </summary>
    private static async Task LiveRegelzahl()
    {
        using var p = new Provider { LiveZaehlung = true }; using var http = new HttpClient(p);
        // 1 is the non-comment count of the starting rules (one comment, one rule), matching
        // LiveZaehlung.
        p.Settings["user_rules_settings"]!["rules_count"] = 1;
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        var c = await Code(() => new BrowseAdGuard(api, AuditPfad()).Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt));
        // After the grant there are four lines, and the stored count is 2 because the marker and
        // the foreign comment are excluded.
        Check("Live-Form: befristete Freigabe verifiziert, obwohl rules_count Kommentare nicht zaehlt", c == 200 && p.Writes == 1 && (int)p.Settings["user_rules_settings"]!["rules_count"]! == 2);
        var d = await Code(() => new BrowseDauerhaft(api, AuditPfad()).Freigeben("22222222222222222222222222222222", "other.example", DienstSperren.Revision(p.Settings), true));
        Check("Live-Form: dauerhafte Freigabe verifiziert", d == 200 && p.Writes == 2);
        Check("Live-Form: Liste/Befristete lesbar", BrowseAdGuard.Befristete(p.Settings).Count == 1 && BrowseDauerhaft.Liste(p.Settings).Count == 1);
        var e = await Code(() => new BrowseAdGuard(api, AuditPfad()).Ablauf(DienstSperren.Revision(p.Settings), Jetzt.AddHours(1)));
        Check("Live-Form: Ablauf entfernt das markierte Paar verifiziert", e == 200 && p.Writes == 3 && BrowseAdGuard.Befristete(p.Settings).Count == 0);
        // 7 matches neither the total nor the non-comment count of the current rules, so the next
        // grant must fail its pre-check with 502 and no PUT.
        p.Settings["user_rules_settings"]!["rules_count"] = 7;
        var f = await Code(() => new BrowseAdGuard(api, AuditPfad()).Freigeben(new WebsiteFreigabe("33333333333333333333333333333333", "third.example", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt));
        Check("Unplausible Regelzahl (weder alle noch ohne Kommentare) bleibt abgewiesen", f == 502 && p.Writes == 3);
    }
    /// <summary>
    /// Happy path for one grant, checking the exact rules layout, the minimal PUT body and that the
    /// audit exists before the write.
    /// </summary>
    private static async Task Freigabe()
    {
        var path = AuditPfad(); using var p = new Provider(); using var http = new HttpClient(p); bool auditBeimPut = false;
        // Two audit files must already exist when the PUT arrives, so the intent is recorded even
        // if the process dies mid-write.
        p.AuditVorPut = () => auditBeimPut = Directory.Exists(path) && Directory.GetFiles(path).Length == 2;
        var w = new BrowseAdGuard(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"), path);
        var before = p.Settings.DeepClone();
        var c = await w.Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(before), true, Jetzt);
        // Reads == 2 is one initial GET plus one fresh readback after the PUT.
        Check("Freigabe über echten HTTP-Adapter mit frischem Vollzustands-Readback", c.Verifiziert && c.Geaendert && p.Writes == 1 && p.Reads == 2);
        var rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray();
        Check("Fremde Regeln bleiben exakt erhalten; eigener Kommentar und wichtige Ausnahme angehängt", rules.Count == 4 && (string?)rules[0] == "! Bernds Kommentar" && (string?)rules[1] == "||fremd.example^" && ((string?)rules[2])!.StartsWith("! VELVERIO-BROWSE v1 11111111111111111111111111111111 ", StringComparison.Ordinal) && (string?)rules[3] == "@@||example.org^$important");
        // Builds the expected document by copying only the new rules and their count into the
        // snapshot. DeepEquals then fails on any other field the writer touched.
        before["user_rules_settings"]!["rules"] = rules.DeepClone(); before["user_rules_settings"]!["rules_count"] = rules.Count;
        Check("Vollzustand unverändert bis auf Benutzerregeln und abgeleitete Anzahl", JsonNode.DeepEquals(before, p.Settings) && c.Revision == DienstSperren.Revision(p.Settings));
        // The body must have exactly one top-level key holding exactly one key, so the schedule,
        // rules_count and other settings are never resent.
        Check("Minimal-PUT enthält nur user_rules_settings.rules, keinen Schedule und kein rules_count", p.Payload!.AsObject().Count == 1 && p.Payload["user_rules_settings"]!.AsObject().Count == 1 && p.Payload["user_rules_settings"]!["rules"] is JsonArray);
        Check("Vorab-Audit existiert bereits beim PUT; Abschluss verifiziert", auditBeimPut && Directory.GetFiles(path).Length == 2 && string.Join("", Directory.GetFiles(path).Select(File.ReadAllText)).Contains("verifiziert"));
    }
    /// <summary>
    /// Checks expiry handling across new writer instances sharing one audit path, so removal relies
    /// only on what is stored in the rules.
    /// </summary>
    private static async Task AblaufUndNeustart()
    {
        var path = AuditPfad(); using var p = new Provider(); using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        // A foreign rule identical to the exception the writer will add, to prove removal is tied
        // to the marker and not to the rule text.
        var rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray(); rules.Add("@@||example.org^$important");
        p.Settings["user_rules_settings"]!["rules_count"] = rules.Count;
        var foreign = rules.DeepClone();
        await new BrowseAdGuard(api, path).Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
        await new BrowseAdGuard(api, path).Freigeben(new WebsiteFreigabe("22222222222222222222222222222222", "example.org", Jetzt.AddHours(1)), DienstSperren.Revision(p.Settings), true, Jetzt);
        // One tick before Bis the grant is still active, so Ablauf must change nothing. At exactly
        // Bis it counts as expired.
        var early = await new BrowseAdGuard(api, path).Ablauf(DienstSperren.Revision(p.Settings), Jetzt.AddMinutes(15).AddTicks(-1));
        Check("Vor exklusivem Ende keine Entfernung und kein PUT", early.Verifiziert && !early.Geaendert && p.Writes == 2);
        var exact = await new BrowseAdGuard(api, path).Ablauf(DienstSperren.Revision(p.Settings), Jetzt.AddMinutes(15));
        rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray();
        // Expected count is the three foreign lines plus the marker pair of the second grant,
        // whose Bis is one hour later.
        Check("Neuer Adapter entfernt exakt abgelaufenes Markerpaar; parallele Freigabe bleibt", exact.Verifiziert && exact.Geaendert && rules.Count == foreign.AsArray().Count + 2 && !rules.Any(x => ((string)x!).Contains(Id)) && rules.Any(x => ((string)x!).Contains("22222222222222222222222222222222")));
        // Disabling user rules must not stop expiry; the next Ablauf at +1h removes the second
        // pair and leaves enabled false.
        p.Settings["user_rules_settings"]!["enabled"] = false;
        var disabled = await new BrowseAdGuard(api, path).Ablauf(DienstSperren.Revision(p.Settings), Jetzt.AddHours(1));
        Check("Ablauf auch bei deaktivierten Benutzerregeln; fremde identische Ausnahme bleibt", disabled.Verifiziert && JsonNode.DeepEquals(p.Settings["user_rules_settings"]!["rules"], foreign) && p.Settings["user_rules_settings"]!["enabled"]!.GetValue<bool>() == false);
        var noop = await new BrowseAdGuard(api, path).Ablauf(DienstSperren.Revision(p.Settings), Jetzt.AddHours(2));
        // Writes == 4 is two grants plus two removals; the repeat adds none.
        Check("Wiederholter Ablauf ist verifizierter No-op", !noop.Geaendert && p.Writes == 4);
    }
    /// <summary>
    /// A repeated identical grant is idempotent, while reusing the ID for a different domain is a
    /// 409 conflict.
    /// </summary>
    private static async Task Identitaet()
    {
        using var p = new Provider(); using var http = new HttpClient(p); var writer = new BrowseAdGuard(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"), AuditPfad()); var grant = new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15));
        await writer.Freigeben(grant, DienstSperren.Revision(p.Settings), true, Jetzt);
        var same = await writer.Freigeben(grant, DienstSperren.Revision(p.Settings), true, Jetzt);
        Check("Doppelte gleiche Freigabe-ID schreibt keine zweite Dauer-Ausnahme", same.Verifiziert && !same.Geaendert && p.Writes == 1);
        int code = 200; try { await writer.Freigeben(grant with { Domain = "other.example" }, DienstSperren.Revision(p.Settings), true, Jetzt); } catch (DienstFehler ex) { code = ex.StatusCode; }
        Check("Gleiche ID mit anderem Inhalt wird abgewiesen", code == 409 && p.Writes == 1);
    }
    /// <summary>
    /// Checks manual revocation by ID with fresh writer instances, including with user rules
    /// disabled and when repeated.
    /// </summary>
    private static async Task Widerruf()
    {
        var path = AuditPfad(); using var p = new Provider(); using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
        BrowseAdGuard writer() => new(api, path); string rev() => DienstSperren.Revision(p.Settings);
        var rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray(); rules.Add("@@||example.org^$important"); p.Settings["user_rules_settings"]!["rules_count"] = rules.Count;
        var foreign = rules.DeepClone();
        await writer().Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), rev(), true, Jetzt);
        await writer().Freigeben(new WebsiteFreigabe("22222222222222222222222222222222", "example.org", Jetzt.AddHours(1)), rev(), true, Jetzt);
        var selected = await writer().Widerrufen(Id, rev(), true);
        rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray();
        // Reads == 6 because each of the three operations does one initial GET and one readback.
        // Take(3) proves the foreign lines keep their original order at the front.
        Check("Widerruf nach Adapter-Neustart entfernt nur gewählte ID vor Ablauf", selected.Verifiziert && selected.Geaendert && p.Writes == 3 && p.Reads == 6 && rules.Count == foreign.AsArray().Count + 2 && !rules.Any(x => ((string?)x)!.Contains(Id)) && rules.Any(x => ((string?)x)!.Contains("22222222222222222222222222222222")) && JsonNode.DeepEquals(new JsonArray(rules.Take(3).Select(x => x!.DeepClone()).ToArray()), foreign));
        // The expected end state is the current document with enabled false, only the foreign
        // rules and their count. Every other field must stay as it was.
        var expected = p.Settings.DeepClone(); p.Settings["user_rules_settings"]!["enabled"] = false;
        expected["user_rules_settings"]!["enabled"] = false; expected["user_rules_settings"]!["rules"] = foreign.DeepClone(); expected["user_rules_settings"]!["rules_count"] = foreign.AsArray().Count;
        bool auditBeimPut = false; int auditVorher = Directory.GetFiles(path).Length;
        // Two new audit files must appear before the revocation PUT, mirroring the grant path.
        p.AuditVorPut = () => auditBeimPut = Directory.GetFiles(path).Length == auditVorher + 2;
        var disabled = await writer().Widerrufen("22222222222222222222222222222222", rev(), true);
        Check("Widerruf deaktivierter Regeln erhält fremde Regeln und kompletten Restzustand", disabled.Verifiziert && disabled.Geaendert && JsonNode.DeepEquals(p.Settings, expected) && disabled.Revision == rev());
        // Every result file written so far under this path must report verifiziert true.
        Check("Widerruf sendet nur rules und schreibt privates Audit vor PUT", auditBeimPut && p.Payload!.AsObject().Count == 1 && p.Payload["user_rules_settings"]!.AsObject().Count == 1 && p.Payload["user_rules_settings"]!["rules"] is JsonArray && Directory.GetFiles(path, "*-ergebnis.json").All(f => ((bool?)JsonNode.Parse(File.ReadAllText(f))!["verifiziert"]).GetValueOrDefault()));
        int writes = p.Writes, reads = p.Reads, audits = Directory.GetFiles(path).Length;
        var noop = await writer().Widerrufen("22222222222222222222222222222222", rev(), true);
        // A no-op revoke still reads twice to confirm the state, but writes neither a PUT nor an
        // audit file.
        Check("Wiederholter Widerruf: verifizierter No-op mit frischem Vollreadback ohne PUT/Audit", noop.Verifiziert && !noop.Geaendert && p.Writes == writes && p.Reads == reads + 2 && Directory.GetFiles(path).Length == audits && JsonNode.DeepEquals(p.Settings, expected));
        // If either call throws, the group fails in Ausfuehren; reaching the next line is what
        // makes its true result meaningful.
        PrivateStoreFiles.CheckPrivate(path, true, null); foreach (var f in Directory.GetFiles(path)) PrivateStoreFiles.CheckPrivate(f, false, null);
        Check("Widerruf-Audit bleibt privat", true);
    }
    private static async Task WiderrufSchutz()
    {
        // Each mode is one way a revocation must be refused. The loop checks status code, number
        // of PUTs and whether the stored state changed.
        var modes = new[] { "null-id", "bad-id", "uppercase-id", "confirmation", "revision", "null-revision", "stale", "get-failure", "put-failure", "lost-response", "readback-failure", "extra-change", "no-apply", "audit-failure", "orphan", "duplicate", "count", "unknown-field" };
        foreach (var mode in modes)
        {
            using var p = new Provider(); using var http = new HttpClient(p); var vorbereitung = AuditPfad(); var path = AuditPfad(); var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key");
            // The grant is prepared with a separate audit directory, so the revocation's own audit
            // files are the only ones under path.
            await new BrowseAdGuard(api, vorbereitung).Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
            p.Reads = p.Writes = 0;
            var bereich = p.Settings["user_rules_settings"]!;
            // Index 3 is the exception line after [comment, foreign rule, marker], leaving the
            // marker without its partner.
            if (mode == "orphan") bereich["rules"]!.AsArray().RemoveAt(3);
            if (mode == "duplicate") { var a = bereich["rules"]!.AsArray(); a.Add(a[2]!.DeepClone()); a.Add(a[3]!.DeepClone()); }
            // Recomputes the count after the mode's edit, so "orphan" and "duplicate" are not
            // caught by a count mismatch instead.
            bereich["rules_count"] = bereich["rules"]!.AsArray().Count;
            if (mode == "count") bereich["rules_count"] = 999; if (mode == "unknown-field") bereich["future"] = true;
            // Puts a plain file where the audit directory should be, so writing the audit fails
            // before any PUT.
            if (mode == "audit-failure") { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "not-a-directory"); }
            p.Mode = mode; var before = p.Settings.DeepClone();
            string? id = mode switch { "null-id" => null, "bad-id" => "../fremd", "uppercase-id" => "ABCDEF11111111111111111111111111", _ => Id };
            // "stale" is a well-formed revision that does not match the current document, so it
            // must yield 409 rather than 400.
            string? revision = mode switch { "revision" => "broken", "null-revision" => null, "stale" => new string('0', 64), _ => DienstSperren.Revision(p.Settings) };
            var writer = new BrowseAdGuard(api, path);
            int c = await Code(() => writer.Widerrufen(id!, revision!, mode != "confirmation"));
            // Invalid arguments must fail with 400 before any read. Modes that fail after the PUT
            // are unverified, may have changed the document, and must leave exactly one write.
            var sicher = mode is "null-id" or "bad-id" or "uppercase-id" or "confirmation" or "revision" or "null-revision";
            var unverifiziert = mode is "put-failure" or "lost-response" or "readback-failure" or "extra-change" or "no-apply";
            Check("Widerruf " + mode + ": sicher abgelehnt, genau ein Versuch, keine Fremdänderung", c == (sicher ? 400 : mode == "stale" ? 409 : 502) && p.Writes == (unverifiziert ? 1 : 0) && (!sicher || p.Reads == 0) && (unverifiziert || JsonNode.DeepEquals(before, p.Settings)));
            if (unverifiziert)
            {
                // Exactly one result file must exist, and it must say verifiziert false rather
                // than omit the flag.
                var ergebnis = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(path, "*-ergebnis.json").Single()))!;
                Check("Widerruf " + mode + ": Ergebnis ausdrücklich unverifiziert", ergebnis["verifiziert"]?.GetValue<bool>() == false);
            }
            if (mode == "lost-response")
            {
                // The lost PUT was actually applied, so a restart with a fresh revision finds the
                // grant gone. It must confirm this without a second PUT, leaving the two starting
                // rules.
                p.Mode = ""; var retry = await new BrowseAdGuard(api, path).Widerrufen(Id, DienstSperren.Revision(p.Settings), true);
                Check("Nach verlorener Widerruf-Antwort und Neustart: manuell neu geladener Stand ohne zweiten PUT verifiziert", retry.Verifiziert && !retry.Geaendert && p.Writes == 1 && p.Settings["user_rules_settings"]!["rules"]!.AsArray().Count == 2);
            }
        }
        using var missing = new Provider(); using var client = new HttpClient(missing); var audit = AuditPfad();
        var none = await new BrowseAdGuard(new DienstSperrenApi(client, "https://example.invalid", "kind", "fake-key"), audit).Widerrufen(Id, DienstSperren.Revision(missing.Settings), true);
        // An unknown ID on an untouched document reads twice, writes nothing and never creates the
        // audit directory.
        Check("Unbekannte ID: verifizierter No-op ohne Audit oder Provider-PUT", none.Verifiziert && !none.Geaendert && missing.Reads == 2 && missing.Writes == 0 && !Directory.Exists(audit));
    }
    /// <summary>
    /// Maps an outcome to a status: 200 on success, the error's own code for DienstFehler, and -1
    /// for any other exception. An unexpected exception type therefore fails checks expecting 400,
    /// 409 or 502.
    /// </summary>
    private static async Task<int> Code(Func<Task<WebsiteErgebnis>> run) { try { await run(); return 200; } catch (DienstFehler ex) { return ex.StatusCode; } catch { return -1; } }
    /// <summary>
    /// Every malformed grant or argument must give 400 with zero reads and zero writes, so
    /// validation runs before touching the server.
    /// </summary>
    private static async Task Eingaben()
    {
        var grant = new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15));
        var cases = new[] { "null", "id", "confirmation", "revision", "past", "long", "precision", "domain", "wildcard", "tld", "injection", "url", "uppercase", "ip", "endung" };
        foreach (var mode in cases)
        {
            using var provider = new Provider(); using var client = new HttpClient(provider);
            var writer = new BrowseAdGuard(new DienstSperrenApi(client, "https://example.invalid", "kind", "fake-key"), AuditPfad());
            var g = grant; if (mode == "null") g = null!; if (mode == "id") g = g with { Id = "../fremd" };
            // "long" is just over the 26-hour limit. "precision" shifts Bis by one tick, which the
            // whole Unix seconds stored in markers cannot represent.
            if (mode == "past") g = g with { Bis = Jetzt }; if (mode == "long") g = g with { Bis = Jetzt.AddHours(26.0001) }; if (mode == "precision") g = g with { Bis = g.Bis.AddTicks(1) };
            string? bad = mode switch { "domain" => "example.org$client=x", "wildcard" => "*.com", "tld" => "com", "injection" => "example.org\n@@||com^", "url" => "https://example.org", "uppercase" => "Example.org", "ip" => "127.0.0.1", "endung" => "co.uk", _ => null };
            if (bad != null) g = g with { Domain = bad };
            int c = await Code(() => writer.Freigeben(g, mode == "revision" ? "broken" : DienstSperren.Revision(provider.Settings), mode != "confirmation", Jetzt));
            Check("Eingabe " + mode + ": 400 vor jedem Providerzugriff", c == 400 && provider.Writes == 0 && provider.Reads == 0);
        }
        using var ok = new Provider(); using var clientOk = new HttpClient(ok);
        var okWriter = new BrowseAdGuard(new DienstSperrenApi(clientOk, "https://example.invalid", "kind", "fake-key"), AuditPfad());
        // Exactly 26 hours and a punycode domain sit on the accepted side of the same checks.
        var longGrant = new WebsiteFreigabe(Id, "xn--bcher-kva.example", Jetzt.AddHours(26));
        var final = await okWriter.Freigeben(longGrant, DienstSperren.Revision(ok.Settings), true, Jetzt);
        Check("Punycode und exakte obere Befristungsgrenze unterstützt", final.Verifiziert && ok.Writes == 1);
    }
    /// <summary>
    /// Server-side problems and malformed fetched documents must fail with 502 (409 when stale),
    /// with no retry and no rollback.
    /// </summary>
    private static async Task FehlerUndSchema()
    {
        string audit;
        var modes = new[] { "stale", "get-failure", "put-failure", "lost-response", "readback-failure", "extra-change", "no-apply", "disabled", "missing", "null-rule", "object-rule", "long-rule", "multiline", "unknown-field", "count", "count-type", "audit-failure" };
        foreach (var mode in modes)
        {
            using var p = new Provider(); using var http = new HttpClient(p); var path = AuditPfad(); var writer = new BrowseAdGuard(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"), path);
            var us = p.Settings["user_rules_settings"]!;
            if (mode == "disabled") us["enabled"] = false;
            if (mode == "unknown-field") us["future"] = true;
            if (mode == "count") us["rules_count"] = 0;
            if (mode == "count-type") us["rules_count"] = "2";
            // Invalid rule entries go into the foreign slot: null, an object, 1025 characters, or
            // a comment with an embedded line break carrying an extra rule.
            if (mode is "null-rule" or "object-rule" or "long-rule" or "multiline") us["rules"]![0] = mode switch { "null-rule" => null, "object-rule" => new JsonObject(), "long-rule" => (JsonNode)new string('x', 1025), _ => (JsonNode)"! comment\n@@||com^" };
            if (mode == "missing") p.Settings.AsObject().Remove("user_rules_settings");
            if (mode == "audit-failure") { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "not-a-directory"); }
            p.Mode = mode; var before = p.Settings.DeepClone();
            int c = await Code(() => writer.Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), mode == "stale" ? new string('0', 64) : DienstSperren.Revision(p.Settings), true, Jetzt));
            var unverifiziert = mode is "put-failure" or "lost-response" or "readback-failure" or "extra-change" or "no-apply";
            Check("Fehler " + mode + ": sicher abgelehnt, kein Retry/Rollback", c == (mode == "stale" ? 409 : 502) && p.Writes == (unverifiziert ? 1 : 0) && (unverifiziert || JsonNode.DeepEquals(before, p.Settings)));
            if (unverifiziert)
            {
                var ergebnis = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(path, "*-ergebnis.json").Single()))!;
                Check("Fehler " + mode + ": Audit bleibt ausdrücklich unverifiziert", ergebnis["verifiziert"]?.GetValue<bool>() == false);
            }
        }
        // Checks that a grant whose PUT response was lost can still be expired later by a
        // restarted writer.
        using var lost = new Provider { Mode = "lost-response" }; using var client = new HttpClient(lost); audit = AuditPfad(); var api = new DienstSperrenApi(client, "https://example.invalid", "kind", "fake-key");
        await Code(() => new BrowseAdGuard(api, audit).Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(lost.Settings), true, Jetzt));
        lost.Mode = ""; var retry = await new BrowseAdGuard(api, audit).Ablauf(DienstSperren.Revision(lost.Settings), Jetzt.AddMinutes(15));
        // Writes == 2 is the lost grant PUT plus the removal PUT, and the rules return to the two
        // starting lines.
        Check("Verlorene PUT-Antwort: Regel nach Neustart trotzdem entfernbar", retry.Verifiziert && lost.Writes == 2 && lost.Settings["user_rules_settings"]!["rules"]!.AsArray().Count == 2);
    }
    /// <summary>
    /// Builds a marker pair that is already due at Jetzt, then corrupts one part of it. Every
    /// corruption must block the whole Ablauf with 502 and no write.
    /// </summary>
    private static async Task Markerschutz()
    {
        foreach (var mode in new[] { "orphan", "wrong-rule", "bad-id", "bad-time", "overflow", "bad-domain", "duplicate", "unknown-version" })
        {
            using var p = new Provider(); using var http = new HttpClient(p); var rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray();
            var m = "! VELVERIO-BROWSE v1 11111111111111111111111111111111 " + Jetzt.ToUnixTimeSeconds() + " example.org";
            // "overflow" uses a seconds value too large to become a valid time, and "bad-time" a
            // negative one.
            if (mode == "bad-id") m = m.Replace(Id, "not-an-id"); if (mode == "bad-time") m = m.Replace(Jetzt.ToUnixTimeSeconds().ToString(), "-5"); if (mode == "overflow") m = m.Replace(Jetzt.ToUnixTimeSeconds().ToString(), "999999999999");
            if (mode == "bad-domain") m = m.Replace("example.org", "*.com"); if (mode == "unknown-version") m = m.Replace("v1", "v2");
            rules.Add(m);
            if (mode != "orphan") rules.Add(mode == "wrong-rule" ? "@@||fremd.example^$important" : "@@||example.org^$important");
            if (mode == "duplicate") { rules.Add(m); rules.Add("@@||example.org^$important"); }
            p.Settings["user_rules_settings"]!["rules_count"] = rules.Count;
            var before = p.Settings.DeepClone(); var writer = new BrowseAdGuard(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"), AuditPfad());
            int c = await Code(() => writer.Ablauf(DienstSperren.Revision(before), Jetzt));
            // An unknown marker version is skipped rather than treated as an error, so Ablauf
            // succeeds with nothing to do.
            Check("Marker " + mode + ": nichts Fremdes/Unklares verändert", c == (mode == "unknown-version" ? 200 : 502) && p.Writes == 0 && JsonNode.DeepEquals(before, p.Settings));
        }
    }
    /// <summary>
    /// Two grants started together with the same revision on one writer must yield one success and
    /// one 409, with a single PUT.
    /// </summary>
    private static async Task ParallelUndAudit()
    {
        using var p = new Provider(); using var http = new HttpClient(p); var path = AuditPfad();
        // Credential-like fields in the fetched document must not reach the audit files.
        p.Settings["future_credentials"] = new JsonObject { ["api_key"] = "never-persist-secret", ["csrfToken"] = "never-persist-token" };
        var writer = new BrowseAdGuard(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"), path);
        var revision = DienstSperren.Revision(p.Settings);
        var tasks = new[] { Code(() => writer.Freigeben(new WebsiteFreigabe(Id, "example.org", Jetzt.AddMinutes(15)), revision, true, Jetzt)), Code(() => writer.Freigeben(new WebsiteFreigabe("22222222222222222222222222222222", "other.example", Jetzt.AddHours(1)), revision, true, Jetzt)) };
        var r = await Task.WhenAll(tasks);
        // Sorting makes the check independent of which task wins.
        Check("Gleichzeitige Aufträge mit gleicher Revision: genau ein PUT", r.Order().SequenceEqual(new[] { 200, 409 }) && p.Writes == 1);
        var all = string.Join("", Directory.GetFiles(path).Select(File.ReadAllText));
        // Neither the injected credential values nor the request key may appear in any audit file.
        Check("Audit entfernt Credential-Felder, keine Schlüssel/Providerfehlermeldungen", !all.Contains("never-persist") && !all.Contains("fake-key"));
        PrivateStoreFiles.CheckPrivate(path, true, null); foreach (var f in Directory.GetFiles(path)) PrivateStoreFiles.CheckPrivate(f, false, null);
        Check("Auditverzeichnis und Dateien mit privater Eigentümer-ACL", true);
    }
}
