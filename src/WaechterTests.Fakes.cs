/*
 * Test doubles and small helper objects for the watcher tests. The watcher under test calls the
 * interfaces implemented here, and most fakes answer with fixed data or write each call into a
 * public list or counter that the test reads afterwards. HerzschlagRelay stands in for the HTTP
 * transport: it answers only the heartbeat path and keeps each heartbeat body it receives.
 * Pruefhilfen, SchutzFilter, AnfrageFilter and the similar classes hold named predicates and setup
 * routines, and their public fields must be assigned before their methods are called.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FenvaRix;

public static partial class WaechterTests
{
    private sealed partial class SanftSystem : IWaechterSystem
    {
        /// <summary>
        /// Throws before any lookup when Wirft is set, so nothing is written to Gefragt. An entry
        /// must match both pid and name, and HatFenster must be exactly true, so null counts as no
        /// window. For example, pid 7 with HatFenster null returns false and is not recorded. A
        /// matching close is always recorded and returns true, but the entry is removed only when
        /// its name is in SchliesstSich, so a process can ignore the request and still be reported
        /// as asked.
        /// </summary>
        public bool Schliessen(int pid, string expectedName)
        {
            if (Wirft)
            {
                throw new InvalidOperationException("Fensteraufzaehlung kaputt");
            }
            var ziel = S.Liste.FirstOrDefault(x => x.Pid == pid && x.Name == expectedName);
            if (ziel == null || ziel.HatFenster != true)
            {
                return false;
            }
            Gefragt.Add((pid, expectedName));
            if (SchliesstSich.Contains(expectedName))
            {
                S.Liste.Remove(ziel);
                // Clears the foreground entry when it pointed at the removed process, so later
                // reads of S.Fg never refer to an entry that is no longer in the list.
                if (S.Fg?.Pid == pid)
                {
                    S.Fg = null;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Counts calls to the two-argument Sperrseite overload and records calls to the three-argument
    /// one, so a test can tell which overload was used. Warnings are ignored.
    /// </summary>
    private sealed class MeldungAnzeige : IWaechterAnzeige
    {
        public int ZweiArg;
        public List<(string App, BlockReason Grund, SperrMeldung Meldung)> Sperren = new();

        public void Warnung(UsageWarning warnung, string app, long restSekunden)
        {
        }

        public void Sperrseite(string app, BlockReason grund) => ZweiArg++;

        public void Sperrseite(string app, BlockReason grund, SperrMeldung meldung)
            => Sperren.Add((app, grund, meldung));
    }

    /// <summary>Antwortet auf den Herzschlag mit einer per Test setzbaren Zeit.</summary>
    private sealed class HerzschlagRelay : HttpMessageHandler
    {
        /// <summary>
        /// Default heartbeat reply. Tests overwrite it to change the server time the client
        /// receives.
        /// </summary>
        public string Antwort = "{\"serverTime\":\"2026-11-04T14:00:00Z\",\"rulesVersion\":0}";
        public readonly List<string> Herzschlaege = new();

        /// <summary>
        /// Any path other than the heartbeat gets 204 with no body and is not recorded. The leading
        /// slash is trimmed so that "/api/v1/device/heartbeat" matches. A request without content
        /// is stored as an empty string. The lock serialises appends from sends that overlap.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri!.AbsolutePath.TrimStart('/') != "api/v1/device/heartbeat")
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            var inhalt = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (Herzschlaege)
            {
                Herzschlaege.Add(inhalt);
            }
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Antwort, Encoding.UTF8, "application/json"),
            };
        }
    }

    /// <summary>
    /// Stamps each warning with the injected clock's value at the moment of the call, so a test can
    /// check when each warning fired and not only its order.
    /// </summary>
    private sealed class W15Anzeige : IWaechterAnzeige
    {
        public readonly List<(UsageWarning Warnung, string App, long RestSekunden, DateTimeOffset Uhr)> Liste;
        public readonly List<(string App, BlockReason Grund)> Sperren;
        private Func<DateTimeOffset> jetzt;

        public W15Anzeige(Func<DateTimeOffset> uhr)
        {
            Liste = new List<(UsageWarning Warnung, string App, long RestSekunden, DateTimeOffset Uhr)>();
            Sperren = new List<(string App, BlockReason Grund)>();
            jetzt = uhr;
        }

        public void Warnung(UsageWarning warnung, string app, long restSekunden)
            => Liste.Add((warnung, app, restSekunden, jetzt()));

        public void Sperrseite(string app, BlockReason grund) => Sperren.Add((app, grund));

        public int Zahl(UsageWarning w) => Liste.Count(x => x.Warnung == w);
        /// <summary>
        /// Compares the full ordered sequence exactly. If [A, B] was recorded, Folge(A) and
        /// Folge(B, A) are both false.
        /// </summary>
        public bool Folge(params UsageWarning[] w) => Liste.Select(x => x.Warnung).SequenceEqual(w);
        /// <summary>
        /// The cast to a nullable tuple makes FirstOrDefault return null when no such warning
        /// exists, instead of a default tuple whose fields could pass for a real entry.
        /// </summary>
        public (UsageWarning Warnung, string App, long RestSekunden, DateTimeOffset Uhr)? Erste(UsageWarning w)
            => Liste.Where(x => x.Warnung == w).Select(x => ((UsageWarning Warnung, string App, long RestSekunden, DateTimeOffset Uhr)?)x).FirstOrDefault();
    }

    private sealed class W15Sitzungen : ISitzungen
    {
        /// <summary>
        /// Reports one session with id 3 and builds a new array on every call.
        /// </summary>
        public IReadOnlyList<WtsSitzung> Alle() => new[] { new WtsSitzung(3, "S-1-5-21-1111111111-2222222222-3333333333-1001", true, false) };
    }

    private sealed class W15Melder : IDienstStatusMelder
    {
        public void Melden(DienstStatus s)
        {
        }
    }

    private sealed class W15Prozesse : IDienstProzesse
    {
        /// <summary>
        /// Returns the same two processes, pids 100 and 50, tagged with whatever session was asked
        /// for. Beenden reports success without changing anything, so the next call returns both
        /// processes again.
        /// </summary>
        public IReadOnlyList<WaechterProzess> Sitzung(int sitzung) => new WaechterProzess[]
        {
            new WaechterProzess(100, EchtesSpiel, sitzung),
            new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", sitzung),
        };
        public bool Beenden(int pid, string erwarteterName, int sitzung) => true;
    }

    private sealed class W15Dienst : IDienstVerbindung
    {
        /// <summary>
        /// Returned unchanged for every message whatever its content, and stays default until a
        /// test sets it.
        /// </summary>
        public DienstAntwort Antwort;
        public DienstAntwort Senden(HelferMeldung m) => Antwort;
    }

    private sealed class W15Erinnerung : IErinnerung
    {
        public readonly List<string> Texte = new();
        /// <summary>
        /// Only the text is kept. The title is dropped.
        /// </summary>
        public void Zeigen(string titel, string text) => Texte.Add(text);
    }

    private sealed class Pruefhilfen
    {
        /// <summary>
        /// Builds two independent setups, each passing one minute of simulated time before the
        /// decision. The first pairs a budget block with an extra-minutes grant, the second pairs a
        /// downtime block with an allow-for grant. The result is true as soon as either request has
        /// left Pending in any way. BeideGenehmigt is stricter.
        /// </summary>
        internal bool IrgendeineEntschieden(int m)
        {
            var (sys, kanal, _, w) = Neu(1, true, null, null);
            w.Tick();
            var anfrage = AnfrageFuerSpiel(w, sys.WallNow, BlockReason.Budget);
            sys.Vergehen(TimeSpan.FromMinutes(1));
            kanal.Entscheidungen.Add(Genehmigt(anfrage, sys.WallNow, ScreenTimeGrant.ExtraMinutes(w.Zustand.Regel, sys.WallNow, m, "Eltern")));
            w.Tick();

            var (sys2, kanal2, _, w2) = Neu(30, true, null, null);
            w2.Tick();
            var anfrage2 = AnfrageFuerSpiel(w2, sys2.WallNow, BlockReason.Downtime);
            sys2.Vergehen(TimeSpan.FromMinutes(1));
            kanal2.Entscheidungen.Add(Genehmigt(anfrage2, sys2.WallNow, ScreenTimeGrant.AllowFor(sys2.WallNow, m, "Eltern")));
            w2.Tick();

            return anfrage.Status != RequestStatus.Pending || anfrage2.Status != RequestStatus.Pending;
        }

        internal bool BeideGenehmigt(int m)
        {
            var (sys, kanal, _, w) = Neu(1, true, null, null);
            w.Tick();
            var anfrage = AnfrageFuerSpiel(w, sys.WallNow, BlockReason.Budget);
            sys.Vergehen(TimeSpan.FromMinutes(1));
            // Snapshot taken before the decision, so the difference below measures only the grant.
            // With m = 15 the remaining budget must grow by exactly 900 seconds.
            long vorher = RestSekunden(w, sys);
            var grant = ScreenTimeGrant.ExtraMinutes(w.Zustand.Regel, sys.WallNow, m, "Eltern");
            kanal.Entscheidungen.Add(Genehmigt(anfrage, sys.WallNow, grant));
            w.Tick();

            var (sys2, kanal2, _, w2) = Neu(30, true, null, null);
            w2.Tick();
            var anfrage2 = AnfrageFuerSpiel(w2, sys2.WallNow, BlockReason.Downtime);
            sys2.Vergehen(TimeSpan.FromMinutes(1));
            kanal2.Entscheidungen.Add(Genehmigt(anfrage2, sys2.WallNow, ScreenTimeGrant.AllowFor(sys2.WallNow, m, "Eltern")));
            w2.Tick();

            return anfrage.Status == RequestStatus.Approved
                && RestSekunden(w, sys) - vorher == m * 60
                && anfrage2.Status == RequestStatus.Approved;
        }

        /// <summary>
        /// Task.Yield makes the exception come from the awaited continuation, so callers receive a
        /// faulted task instead of an exception at the call itself.
        /// </summary>
        internal async Task<JsonElement?> WirftAsynchron()
        {
            await Task.Yield();
            throw new HttpRequestException("asynchron");
        }

        /// <summary>
        /// Both overloads ignore their arguments and return an already completed task with null.
        /// </summary>
        internal Task<JsonElement?> OhneAntwort1(TimeSpan z, CancellationToken ct) =>
            Task.FromResult<JsonElement?>(null);

        internal Task<JsonElement?> OhneAntwort2(TimeSpan z, CancellationToken ct) =>
            Task.FromResult<JsonElement?>(null);

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison, so only the exact spelling of
        /// EchtesSpiel matches.
        /// </summary>
        internal bool IstSpielName1(string k) => k == EchtesSpiel;

        internal bool IstSpielProzess1(WaechterProzess p) => p.Name == EchtesSpiel;

        internal bool IstSpielProzess2(WaechterProzess p) => p.Name == EchtesSpiel;

        internal bool IstSpielName2(string k) => k == EchtesSpiel;

        internal bool IstSpielName3(string k) => k == EchtesSpiel;

        /// <summary>
        /// Four processes, all in session 2 with a window. Because the helpers compare names
        /// case-sensitively, these lowercase spellings are what the protection checks see.
        /// </summary>
        internal void StarteGeschuetzte(FakeSystem f)
        {
            f.Starte("explorer.exe", 10, 2, true);
            f.Starte("calc.exe", 11, 2, true);
            f.Starte("velverio-waechter-setup.exe", 12, 2, true);
            f.Starte("fenvarix.exe", 4242, 2, true);
        }

        internal bool IstSpielName4(string k) => k == EchtesSpiel;

        internal bool IstSpielName5(string k) => k == EchtesSpiel;

        internal bool IstSpielName6(string k) => k == EchtesSpiel;

        internal bool IstSpielName7(string k) => k == EchtesSpiel;

        /// <summary>
        /// Both processes are in session 2. Only notizen.exe has a window.
        /// </summary>
        internal void StarteNotizenUndUpdater(FakeSystem f)
        {
            f.Starte("notizen.exe", 20, 2, true);
            f.Starte("updater.exe", 21, 2, false);
        }

        internal bool IstSpielProzess3(WaechterProzess p) => p.Name == EchtesSpiel;

        internal bool IstSpielName8(string k) => k == EchtesSpiel;

        internal bool IstNotizen(string k) => k == "notizen.exe";

        /// <summary>
        /// Starts the same name twice with pids 301 and 302, passing false and then null as the
        /// last argument.
        /// </summary>
        internal void StarteSpielZweimal(FakeSystem f)
        {
            f.Starte(EchtesSpiel, 301, 2, false);
            f.Starte(EchtesSpiel, 302, 2, null);
        }

        internal bool IstSpielProzess4(WaechterProzess p) => p.Name == EchtesSpiel;

        /// <summary>
        /// Matches by pid alone. IstPid300Erneut below is identical.
        /// </summary>
        internal bool IstPid300(WaechterProzess p) => p.Pid == 300;

        internal bool IstPid303(WaechterProzess p) => p.Pid == 303;

        internal bool IstSpielProzess5(WaechterProzess p) => p.Name == EchtesSpiel;

        internal bool IstSpielName9(string k) => k == EchtesSpiel;

        internal bool IstSpielProzess6(WaechterProzess p) => p.Name == EchtesSpiel;

        internal void StarteSpielOhneFenster(FakeSystem f)
        {
            f.Starte(EchtesSpiel, 301, 2, false);
        }

        internal bool IstSpielName10(string k) => k == EchtesSpiel;

        internal void StarteAndere(FakeSystem f)
        {
            f.Starte("anders.exe", 301, 2, true);
        }

        internal bool IstPid300Erneut(WaechterProzess p) => p.Pid == 300;

        /// <summary>
        /// Matches the bare text anywhere, so it also matches "relay-andere-geraete-ungueltig". The
        /// quoted variants below need the closing quote right after the name, so
        /// "\"relay-andere-geraete\"" does not match "\"relay-andere-geraete-ungueltig\"".
        /// </summary>
        internal bool NenntAndereGeraete(string l) =>
            l.Contains("relay-andere-geraete", StringComparison.Ordinal);

        internal bool NenntAndereGeraeteSchluessel1(string l) =>
            l.Contains("\"relay-andere-geraete\"", StringComparison.Ordinal);

        internal bool NenntAndereGeraeteSchluessel2(string l) =>
            l.Contains("\"relay-andere-geraete\"", StringComparison.Ordinal);

        internal bool NenntUngueltigeGeraete1(string l) =>
            l.Contains("\"relay-andere-geraete-ungueltig\"", StringComparison.Ordinal);

        internal bool NenntAndereGeraeteSchluessel3(string l) =>
            l.Contains("\"relay-andere-geraete\"", StringComparison.Ordinal);

        internal bool NenntUngueltigeGeraete2(string x) =>
            x.Contains("\"relay-andere-geraete-ungueltig\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// geschuetzt must be set before either method runs. Matching is an exact, case-sensitive
    /// comparison of the name only.
    /// </summary>
    private sealed class SchutzFilter
    {
        public string[] geschuetzt;

        internal bool IstGeschuetzt((int Pid, string Name) g) => geschuetzt.Contains(g.Name);

        internal bool IstGeschuetzterProzess(WaechterProzess p) => geschuetzt.Contains(p.Name);
    }

    private sealed class StatusAbruf
    {
        public string wurzel;

        /// <summary>
        /// Uses a fresh relay on each call, so its list holds only this cycle's heartbeats. It
        /// reports 300 for Tag, runs one cycle, and parses the "status" property from the last
        /// body. It throws if no heartbeat was sent or the property is missing. Clone returns an
        /// element that does not depend on the parsed document.
        /// </summary>
        internal async Task<JsonElement> StatusNachZyklusAsync(string kindId, string unterordner)
        {
            var relay = new HerzschlagRelay();
            // await using disposes the channel when the method ends, after the status has been
            // read.
            await using var k = HerzschlagKanal(Path.Combine(wurzel, unterordner), relay, new List<string>(), kindId);
            k.MeldeNutzung(Tag, 300L);
            await k.EinZyklusAsync(CancellationToken.None);
            var letzter = relay.Herzschlaege[^1];
            var doc = JsonDocument.Parse(letzter).RootElement.GetProperty("status");
            return doc.Clone();
        }
    }

    private sealed class StoreStart
    {
        public string root;

        /// <summary>
        /// The result is discarded, so only the effects of the construction with a store at root,
        /// or any exception it throws, matter.
        /// </summary>
        internal void NeuMitStore()
        {
            Neu(10, true, new WaechterStore(root, null), null);
        }
    }

    private sealed class AnfrageFilter
    {
        /// <summary>
        /// Compares by Id only, so a request object with the same Id but a different status still
        /// matches.
        /// </summary>
        public ScreenTimeRequest pending;

        internal bool IstOffen(ScreenTimeRequest r) => r.Id == pending.Id;
    }

    private sealed partial class GrantUmgebung
    {
        /// <summary>
        /// State shared by the partial class's other members, set by the test before use.
        /// </summary>
        public string dir;
        public FakeSystem sys;
        public ScreenTimeGrant grant;
    }
}
