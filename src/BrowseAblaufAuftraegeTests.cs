/*
 * Tests the journaled expiry job of BrowseAuftraege against the provider fake from
 * BrowseAdGuardTests, which serves as the HttpClient handler and counts reads and writes.
 * Ausfuehren first runs the normal path and then three suites in order: fault and restart modes,
 * rejected inputs, and damaged journal files. Each mode builds its own provider, client, API and
 * temp directories, so no state carries over between cases. Code turns each call's outcome into a
 * status number, and check receives a label with the pass result.
 */
using System.Text.Json.Nodes;
using FenvaRix;

namespace FenvaRix;

internal static class BrowseAblaufAuftraegeTests
{
    /// <summary>
    /// A fixed clock, so every cutoff and grant end below is an exact offset from the same instant.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = DateTimeOffset.Parse("2026-11-05T08:00:00Z");
    private const string AuftragId = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private const string GrantId = "11111111111111111111111111111111";
    private const string FutureId = "22222222222222222222222222222222";
    /// <summary>
    /// Returns a new unique path but does not create it, which lets the input suite check that a
    /// rejected call never created the journal root.
    /// </summary>
    private static string Pfad() => Path.Combine(Path.GetTempPath(), "browse-ablauf-auftraege-tests", Guid.NewGuid().ToString("N"));
    internal static async Task Ausfuehren(Action<string, bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider();
        using var http = new HttpClient(p);
        DienstSperrenApi api = new(http, "https://example.invalid", "kind", "fake-key");
        string root = Pfad(), audit = Pfad();
        // Each call builds a new journal instance, so every read goes back to disk, as after a
        // restart.
        BrowseAuftraege Journal() => new(api, audit, root);
        string Rev() => DienstSperren.Revision(p.Settings);
        var rules = p.Settings["user_rules_settings"]["rules"]!.AsArray();
        rules.Add("@@||example.org^$important");
        p.Settings["user_rules_settings"]!["rules_count"] = rules.Count;
        // Snapshot of the rules before any grant, including the added identical domain rule, to
        // prove later that rules not owned by a grant survive in place.
        var foreign = rules.DeepClone();
        // Both grants go through BrowseAdGuard directly, so the provider has them but the journal
        // has no rows yet; GrantId ends exactly at the cutoff and FutureId one hour later.
        await new BrowseAdGuard(api, Pfad()).Freigeben(new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), Rev(), true, Jetzt);
        await new BrowseAdGuard(api, Pfad()).Freigeben(new WebsiteFreigabe(FutureId, "example.org", Jetzt.AddHours(1)), Rev(), true, Jetzt);

        // Counters reset so the checks below count only the expiry call.
        p.Reads = p.Writes = 0;
        string revision = Rev();
        DateTimeOffset cutoff = Jetzt.AddMinutes(15);
        bool beforePut = false;
        // Runs before the provider PUT and reads the journal file from disk, proving the row was
        // already stored as Ungewiss with no result before the write.
        p.AuditVorPut = () =>
        {
            JsonObject row = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "auftraege.json")))!["Auftraege"]![0]!.AsObject();
            beforePut = (string?)row["Zustand"] == "Ungewiss" && (string?)row["Aktion"] == "Ablauf" && row["Ergebnis"] is null;
            return true;
        };
        WebsiteErgebnis result = await Journal().Ablauf(AuftragId, revision, cutoff);
        WebsiteAuftrag[] rows = Journal().Lesen();
        check("Journal-Ablauf vor PUT ungewiss und nach Vollreadback neustartfest verifiziert", beforePut &&
            rows is [var old] && old == new WebsiteAuftrag(AuftragId, "Ablauf", "", null, revision, cutoff, "Verifiziert", result) &&
            result.Verifiziert && result.Geaendert && p.Reads == 2 && p.Writes == 1);
        rules = p.Settings["user_rules_settings"]!["rules"]!.AsArray();
        // One marker pair stays, so the count is the snapshot plus 2, and the first three rules
        // must equal the snapshot.
        check("Journal-Ablauf entfernt nur abgelaufenes eigenes Markerpaar, nicht fremde identische oder zukünftige Regeln",
            rules.Count == foreign.AsArray().Count + 2 && !rules.Any(x => ((string)x!).Contains(GrantId)) &&
            rules.Any(x => ((string)x!).Contains(FutureId)) && JsonNode.DeepEquals(new JsonArray([.. rules.Take(3).Select(x => x!.DeepClone())]), foreign));
        int reads = p.Reads, writes = p.Writes;
        // Same job ID with a new cutoff and revision must give 409 with no reads or writes, and
        // the stored row stays unchanged.
        int duplikat = await Code(() => Journal().Ablauf(AuftragId, Rev(), cutoff.AddHours(1)));
        check("Ablauf-Auftrags-ID trotz neuem Stichtag/Revision nicht wiederverwendbar; Lesen führt nichts aus", duplikat == 409 && p.Reads == reads && p.Writes == writes && Journal().Lesen().Single() == rows[0]);
        WebsiteErgebnis sonst = await Journal().Ablauf("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", Rev(), cutoff);
        // Nothing is due, so the job needs two reads and no write, and it adds a second journal
        // row.
        check("Neuer Ablaufauftrag ohne fällige Regel: verifizierter Vollreadback ohne PUT", sonst.Verifiziert && !sonst.Geaendert && p.Reads == reads + 2 && p.Writes == writes && Journal().Lesen().Length == 2);
        await FehlerUndNeustart(check);
        await EingabenUndSperre(check);
        await Speicherschutz(check);
    }
    private static async Task FehlerUndNeustart(Action<string, bool> check)
    {
        // Empty mode is the normal path; disabled, orphan, audit-failure and final-save are set up
        // below, and the mode string is also passed to the provider fake.
        foreach (string mode in new[] { "", "future", "disabled", "stale", "get-failure", "put-failure", "lost-response", "readback-failure", "extra-change", "no-apply", "final-save", "audit-failure", "orphan" })
        {
            using var p = new BrowseAdGuardTests.Provider();
            using var http = new HttpClient(p);
            DienstSperrenApi api = new(http, "https://example.invalid", "kind", "fake-key");
            string root = Pfad(), audit = Pfad();
            BrowseAuftraege Journal() => new(api, audit, root);
            string Rev() => DienstSperren.Revision(p.Settings);
            // A grant row under another job ID, which every mode must leave unchanged as history.
            await Journal().Freigeben("cccccccccccccccccccccccccccccccc", new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), Rev(), true, Jetzt);
            WebsiteAuftrag historie = Journal().Lesen().Single();
            // This grant ends at +10 minutes, so a cutoff of +15 covers both grants; the rules are
            // then two base entries followed by two pairs.
            await new BrowseAdGuard(api, Pfad()).Freigeben(new WebsiteFreigabe(FutureId, "other.example", Jetzt.AddMinutes(10)), Rev(), true, Jetzt);
            if (mode == "disabled") p.Settings["user_rules_settings"]!["enabled"] = false;
            if (mode == "orphan")
            {
                // Removing index 5 drops the last rule, so the second pair is incomplete and the
                // count goes from 6 to 5.
                p.Settings["user_rules_settings"]!["rules"]!.AsArray().RemoveAt(5);
                p.Settings["user_rules_settings"]!["rules_count"] = 5;
            }
            if (mode == "audit-failure")
            {
                foreach (string f in Directory.GetFiles(audit)) File.Delete(f);
                Directory.Delete(audit);
                // A plain file now sits where the audit directory was, so audit writes fail.
                File.WriteAllText(audit, "not-a-directory");
            }
            p.Reads = p.Writes = 0;
            p.Mode = mode;
            FileStream? held = null;
            if (mode == "final-save")
                p.AuditVorPut = () => { held = new FileStream(Path.Combine(root, "auftraege.json"), FileMode.Open, FileAccess.Read, FileShare.Read); return true; };
            // Taken after the mode setup, so the expected state keeps changes such as enabled set
            // to false.
            JsonNode before = p.Settings.DeepClone();
            // A revision that does not match the current settings, expected to give 409.
            string revision = mode == "stale" ? new string('0', 64) : Rev();
            DateTimeOffset cutoff = mode == "future" ? Jetzt.AddMinutes(10).AddTicks(-1) : Jetzt.AddMinutes(15);
            int code;
            try { code = await Code(() => Journal().Ablauf(AuftragId, revision, cutoff)); }
            finally { held?.Dispose(); }
            // Only empty, future and disabled succeed; put-failure, lost-response,
            // readback-failure and extra-change give 502, as do get-failure, no-apply,
            // audit-failure and orphan.
            int codeErwartung = mode is "" or "future" or "disabled" ? 200 : mode == "stale" ? 409 : mode == "final-save" ? 503 : 502;
            bool sofortigVerifiziert = mode is "" or "future" or "disabled";
            // Modes that reach the PUT expect exactly one write; future, stale, get-failure,
            // audit-failure and orphan expect none.
            bool geaendertErwartung = mode is "disabled" or "no-apply" or "put-failure" or "lost-response" or "readback-failure" or "extra-change" or "final-save" or "";
            WebsiteAuftrag[] rows = Journal().Lesen();
            int reads = p.Reads, writes = p.Writes;
            check($"Ablauf-Journal {mode}: nur Vollreadback plus Abschluss-Save verifiziert, Historie erhalten",
                code == codeErwartung && rows.Length == 2 && rows[0] == historie &&
                rows[1] == new WebsiteAuftrag(AuftragId, "Ablauf", "", null, revision, cutoff, sofortigVerifiziert ? "Verifiziert" : "Ungewiss", rows[1].Ergebnis) &&
                (rows[1].Ergebnis?.Verifiziert ?? false) == sofortigVerifiziert &&
                writes == (geaendertErwartung ? 1 : 0));
            if (sofortigVerifiziert)
            {
                if (mode != "future")
                {
                    // Indexes are removed from highest to lowest so each removal does not shift
                    // the next; this drops both grant pairs and leaves the two base rules.
                    before["user_rules_settings"]!["rules"]!.AsArray().RemoveAt(5);
                    before["user_rules_settings"]!["rules"]!.AsArray().RemoveAt(4);
                    before["user_rules_settings"]!["rules"]!.AsArray().RemoveAt(3);
                    before["user_rules_settings"]!["rules"]!.AsArray().RemoveAt(2);
                    before["user_rules_settings"]!["rules_count"] = 2;
                }
                // In future mode the cutoff is one tick before the +10 minute grant end, so
                // nothing expires and Geaendert must be false.
                check($"Ablauf-Journal {mode}: exakter Stichtag und vollständiger Restzustand",
                    JsonNode.DeepEquals(before, p.Settings) && rows[1].Ergebnis!.Geaendert == (mode != "future") &&
                    rows[1].Ergebnis!.Revision == Rev());
            }
            // Faults are cleared so that any provider access in the repeat calls would show in the
            // counters.
            p.Mode = "";
            p.AuditVorPut = null;
            int zweiter = await Code(() => Journal().Ablauf(AuftragId, revision, cutoff));
            // Ablauf or Widerrufen with an existing job ID must both give 409, whether the row is
            // Verifiziert or Ungewiss.
            int anderer = await Code(() => Journal().Widerrufen(AuftragId, GrantId, Rev(), true, cutoff));
            check($"Ablauf-Journal {mode}: Neustart/Lesen und doppelte oder andere Aktion ohne Providerzugriff",
                zweiter == 409 && anderer == 409 && p.Reads == reads && p.Writes == writes &&
                Journal().Lesen().SequenceEqual(rows));
            PrivateStoreFiles.CheckPrivate(root, true);
            foreach (string f in Directory.GetFiles(root)) PrivateStoreFiles.CheckPrivate(f);
            // All stored JSON text together must not contain the API key, and no pending-* temp
            // files may remain.
            string text = string.Join("", Directory.GetFiles(root, "*.json").Select(File.ReadAllText));
            check($"Ablauf-Journal {mode}: privat, keine Geheimnisse oder temporären Reste",
                !text.Contains("fake-key") && !text.Contains("sensitive detail") && Directory.GetFiles(root, "pending-*").Length == 0);
        }
    }
    private static async Task EingabenUndSperre(Action<string, bool> check)
    {
        foreach (string mode in new[] { "null-id", "bad-id", "uppercase-id", "null-revision", "bad-revision", "cancel", "lock", "duplicate-cross" })
        {
            using var p = new BrowseAdGuardTests.Provider();
            using var http = new HttpClient(p);
            DienstSperrenApi api = new(http, "https://example.invalid", "kind", "fake-key");
            string root = Pfad();
            var journal = new BrowseAuftraege(api, Pfad(), root);
            // A null ID, a path-like ID and an uppercase variant must all be rejected.
            string? id = mode switch { "null-id" => null, "bad-id" => "../other", "uppercase-id" => AuftragId.ToUpperInvariant(), _ => AuftragId };
            string? revision = mode switch { "null-revision" => null, "bad-revision" => new string('z', 64), _ => DienstSperren.Revision(p.Settings) };
            using var cancel = new CancellationTokenSource();
            // A token that is already cancelled; Code maps the resulting exception to -1.
            if (mode == "cancel") cancel.Cancel();
            FileStream? held = null;
            if (mode == "lock")
            {
                // Lesen creates the root and lock file, so the lock can be opened with
                // FileMode.Open and held during the call, which must give 503.
                journal.Lesen();
                held = PrivateStoreFiles.OpenPrivate(Path.Combine(root, "auftraege.lock"), FileMode.Open);
            }
            // A revoke job under the same ID first, so the expiry job must give 409.
            if (mode == "duplicate-cross") await journal.Widerrufen(AuftragId, GrantId, revision!, true, Jetzt);
            int reads = p.Reads, writes = p.Writes;
            int code;
            try { code = await Code(() => journal.Ablauf(id!, revision!, Jetzt, cancel.Token)); }
            finally { held?.Dispose(); }
            check($"Ablauf-Eingabe {mode}: vor Providerzugriff abgewiesen",
                code == (mode == "lock" ? 503 : mode == "duplicate-cross" ? 409 : mode == "cancel" ? -1 : 400) &&
                p.Reads == reads && p.Writes == writes && (mode is "lock" or "duplicate-cross" || !Directory.Exists(root)));
        }
    }
    private static async Task Speicherschutz(Action<string, bool> check)
    {
        foreach (string mode in new[] { "grant-id", "null-grant-id", "grant", "action", "missing-time", "uncertain-result", "result-missing", "revision", "corrupt-json", "missing-file" })
        {
            using var p = new BrowseAdGuardTests.Provider();
            using var http = new HttpClient(p);
            DienstSperrenApi api = new(http, "https://example.invalid", "kind", "fake-key");
            string root = Pfad(), audit = Pfad();
            BrowseAuftraege Journal() => new(api, audit, root);
            string Rev() => DienstSperren.Revision(p.Settings);
            // A cutoff at the fixed clock gives one valid row to damage.
            await Journal().Ablauf(AuftragId, Rev(), Jetzt);
            string file = Path.Combine(root, "auftraege.json");
            JsonNode document = JsonNode.Parse(File.ReadAllText(file))!;
            JsonObject row = document["Auftraege"]![0]!.AsObject();
            switch (mode)
            {
                case "grant-id": row["FreigabeId"] = GrantId; break;
                case "null-grant-id": row["FreigabeId"] = null; break;
                case "grant": row["Freigabe"] = new JsonObject { ["Id"] = GrantId, ["Domain"] = "example.org", ["Bis"] = Jetzt.AddMinutes(15) }; break;
                case "action": row["Aktion"] = "FutureAction"; break;
                case "missing-time": row.Remove("Zeitpunkt"); break;
                case "uncertain-result": row["Zustand"] = "Ungewiss"; break;
                case "result-missing": row["Ergebnis"] = null; break;
                case "revision": row["Revision"] = "bad"; break;
            }
            // Corrupt mode writes a single opening brace; every other mode writes the edited
            // document back.
            string text = mode == "corrupt-json" ? "{" : document.ToJsonString();
            File.WriteAllText(file, text);
            if (mode == "missing-file") File.Delete(file);
            int readCode = 200;
            // Reading must fail with a 503 DienstFehler; any other exception is not caught and
            // ends the run.
            try { Journal().Lesen(); } catch (DienstFehler e) { readCode = e.StatusCode; }
            int reads = p.Reads, writes = p.Writes;
            int code = await Code(() => Journal().Ablauf("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", Rev(), Jetzt));
            // The file must stay byte-identical or stay missing, so a damaged journal is never
            // replaced with a new one.
            check($"Ablauf-Speicherschutz {mode}: 503 ohne Reset oder Providerzugriff",
                readCode == 503 && code == 503 && p.Reads == reads && p.Writes == writes &&
                (mode == "missing-file" ? !File.Exists(file) : File.ReadAllText(file) == text));
        }
    }
    /// <summary>
    /// Maps success to 200, a DienstFehler to its StatusCode and any other exception, cancellation
    /// included, to -1.
    /// </summary>
    private static async Task<int> Code(Func<Task<WebsiteErgebnis>> action)
    { try { await action(); return 200; } catch (DienstFehler e) { return e.StatusCode; } catch { return -1; } }
}
