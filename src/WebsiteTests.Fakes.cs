/*
 * Test doubles for the website-request tests. FakeRelay implements IWebsiteRelay with in-memory
 * request, device and report lists, plus switches that make reads or reports throw. Umgebung wires
 * that relay, a fake HTTP provider, a clock starting at T0 and paths from Ordner into
 * WebsiteUmsetzung instances. A report sent through Melden is written back onto the matching
 * request, so later reads of that request carry it. FakeKanalLog collects serialized entries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using FenvaRix;

namespace FenvaRix;

public static partial class WebsiteTests
{
    internal sealed partial record TestRelay;

    internal sealed record TestGeraet(
        string DeviceId,
        RelayPolicyChannel Kanal,
        Waechter Waechter,
        FakeSystem Sys,
        FakeKanalLog Log,
        string Daten,
        SpeicherGeraeteToken Token);

    internal sealed class FakeKanalLog
    {
        public readonly List<string> Zeilen = new();

        public void Add(object o)
        {
            // The lock stops concurrent Add calls from corrupting the list.
            lock (Zeilen)
                Zeilen.Add(JsonSerializer.Serialize(o, ScreenTimeJson.Options));
        }
    }

    internal sealed class FakeRelay : IWebsiteRelay
    {
        public const string Geraet = "d_00000000000000000000000a";

        /// <summary>
        /// The counter is static, so ids stay distinct across every FakeRelay instance in the
        /// process.
        /// </summary>
        private static int zaehler;

        public bool MeldenFehler;
        public bool LesenFehler;
        public int Lesungen;

        public readonly List<RelayAnfrage> Anfragen = new();
        public readonly List<RelayGeraet> GeraeteListe = new();
        public readonly List<(string requestId, string result, string detail)> Meldungen = new();

        public FakeRelay()
        {
            GeraeteListe.Add(new RelayGeraet(Geraet, "Testkinds PC", "windows", T0.AddDays(-1), T0, true, false,
                null, "0.1.0", 1L, 1L, "applied", null, null));
        }

        public Task<IReadOnlyList<RelayAnfrage>> Genehmigte(CancellationToken ct)
        {
            // The count goes up before the failure check, so reads that throw are counted too.
            Lesungen++;
            if (LesenFehler)
                throw new HttpRequestException("Fake: Relay nicht erreichbar");
            // Only requests in state "approved" come back, as a copied list.
            return Task.FromResult<IReadOnlyList<RelayAnfrage>>(Anfragen.Where(a => a.State == "approved").ToList());
        }

        public Task<IReadOnlyList<RelayGeraet>> Geraete(CancellationToken ct)
            => Task.FromResult<IReadOnlyList<RelayGeraet>>(GeraeteListe.ToList());

        public Task Melden(string requestId, string result, string detail, CancellationToken ct)
        {
            if (MeldenFehler)
                throw new HttpRequestException("Fake: Meldung verloren");
            Meldungen.Add((requestId, result, detail));
            // The record is replaced by a copy carrying the fulfillment, so a later Genehmigte
            // call still returns it with the report attached. Unknown ids are only kept in
            // Meldungen.
            var index = Anfragen.FindIndex(a => a.RequestId == requestId);
            if (index >= 0)
                Anfragen[index] = Anfragen[index] with { Fulfillment = new RelayFulfillment(result, detail, DateTimeOffset.UtcNow) };
            return Task.CompletedTask;
        }

        /// <summary>
        /// x24 pads the counter to 24 hex digits, so a counter value of 26 gives "r_" plus 22 zeros
        /// and "1a".
        /// </summary>
        public static string Rid() => "r_" + Interlocked.Increment(ref zaehler).ToString("x24");

        public string Neu(string domain, string option, DateTimeOffset entschieden, string? entscheidungsDomain = null,
            string geraet = Geraet, string state = "approved", object? payloadErsatz = null, object? anfrageErsatz = null)
        {
            var rid = Rid();
            var inhalt = new WebsiteAnfrageInhalt(Guid.NewGuid().ToString("N"), "testkind", domain, "bitte", entschieden.AddMinutes(-5));
            // payloadErsatz replaces the whole decision payload. anfrageErsatz replaces only the
            // serialized request body, and inhalt still supplies CreatedAt.
            var entscheidung = payloadErsatz ?? AppEntscheidung(inhalt, option, entschieden, entscheidungsDomain);
            // The decision verdict is "approved" only when state is "approved"; any other state
            // gives "denied".
            Anfragen.Add(new RelayAnfrage(rid, geraet, "Testkinds PC", "website", J(anfrageErsatz ?? inhalt), inhalt.CreatedAt, state,
                new RelayDecision(state == "approved" ? "approved" : "denied", J(entscheidung), entschieden), null));
            return rid;
        }

        public (string result, string detail)? Meldung(string rid)
        {
            var meldung = Meldungen.LastOrDefault(m => m.requestId == rid);
            // With no match, LastOrDefault returns a default tuple whose requestId is null, and
            // that is the not-found signal. If a request was reported more than once, the last
            // report wins.
            if (meldung.requestId == null)
                return null;
            return (meldung.result, meldung.detail);
        }
    }

    internal sealed class Umgebung : IDisposable
    {
        public readonly HttpClient Http;
        public readonly DienstSperrenApi Api;
        public readonly BrowseAdGuardTests.Provider Provider = new();
        public readonly FakeRelay Relay = new();
        public readonly BrowseAblaufWorkerTests.Uhr Uhr = new(T0);
        public readonly string Audit = Ordner("audit");
        public readonly string Journal = Ordner("journal");
        public readonly string Ledger = Ordner("ledger");

        public Umgebung()
        {
            Http = new HttpClient(Provider);
            Api = new DienstSperrenApi(Http, "https://example.invalid", "kind", "fake-key");
        }

        /// <summary>
        /// Every instance shares the relay, API, clock, audit and journal paths. Pass a ledger path
        /// to give one instance its own ledger.
        /// </summary>
        public WebsiteUmsetzung Neu(string? ledger = null)
            => new(Relay, Api, new BrowseAuftraege(Api, Audit, Journal, null), new BrowseDauerhaft(Api, Audit),
                new WebsiteUmsetzungStore(ledger ?? Ledger), Uhr, null);

        public BrowseAuftraege JournalLesen() => new(Api, Audit, Journal, null);

        public List<string> Regeln
            => Provider.Settings["user_rules_settings"]!["rules"]!.AsArray().Select(x => (string)x!).ToList();

        public void Dispose()
        {
            Http.Dispose();
            Provider.Dispose();
        }
    }
}
