/*
 * Test scaffolding shared by the WaechterTests partial class: fixed time-zone, date and instant
 * values, a table of command lines paired with whether they may start the child program, small
 * builders for requests, decisions, policies and HTTP posts, and hand-driven fakes for the system,
 * policy channel, display, window opener, info area, service connection and HTTP relay. The fakes
 * record calls in public lists so tests can assert on what the code under test did, and public
 * flags such as Offline, BestaetigungFehler and Wirft make calls throw. FakeSystem owns the clock:
 * Vergehen and Schlafen both move wall and monotonic time, and only Schlafen grows the sleep total
 * that WachZeit subtracts. SanftSystem and VerbindungsKanal wrap other fakes and forward to them,
 * so state set on the wrapped fake shows through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaRix
{
    public static partial class WaechterTests
    {
        // ----- der Rahmen -----

        private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
        private static readonly DateOnly Tag = new(2026, 11, 4);                    // ein Mittwoch

        /// <summary>
        /// Loopback address on port 5999 with a 64-hex-character segment after /s/ and ending in
        /// /kind; the table below accepts it after --kinderfenster, while a non-loopback host with
        /// the same segment but no /kind is listed as rejected. The table also lists case changes,
        /// a leading space, reordered flags, repeated flags and extra trailing flags as rejected,
        /// so acceptance depends on exact spelling and order.
        /// </summary>
        private const string KindUrl =
            "http://127.0.0.1:5999/s/0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef/kind";

        /// <summary>Kommandozeilen und ob sie das Kinderprogramm starten.</summary>
        private static readonly (string[] Wahl, bool Erlaubt)[] KkTabelle =
        {
            (new[] { "--version" }, true),
            (new[] { "--waechter-helfer" }, true),
            (new[] { "--waechter-helfer", "--versteckt" }, true),
            (new[] { "--bildschirmzeit" }, true),
            (new[] { "--website-anfragen" }, true),
            (new[] { "--kinderfenster", KindUrl }, true),
            (new[] { "--kinderfenster", KindUrl, "--selbstbild" }, true),
            (Array.Empty<string>(), false),
            (new[] { "--produkt-version" }, false),
            (new[] { "--selftest" }, false),
            (new[] { "--selftest-release" }, false),
            (new[] { "--selftest-auth" }, false),
            (new[] { "--selftest-ampel" }, false),
            (new[] { "--selftest-betrieb" }, false),
            (new[] { "--selftest-daten" }, false),
            (new[] { "--selftest-log" }, false),
            (new[] { "--selftest-ui" }, false),
            (new[] { "--selftest-schutzstatus" }, false),
            (new[] { "--selftest-telegram" }, false),
            (new[] { "--selftest-dienstzugang" }, false),
            (new[] { "--selftest-update" }, false),
            (new[] { "--selftest-dienst" }, false),
            (new[] { "--selftest-screentime" }, false),
            (new[] { "--selftest-screentime", "--serve-ui" }, false),
            (new[] { "--selftest-relay" }, false),
            (new[] { "--selftest-website" }, false),
            (new[] { "--selftest-cockpit" }, false),
            (new[] { "--selftest-waechter" }, false),
            (new[] { "--selftest-browse-adguard" }, false),
            (new[] { "--selftest-browse" }, false),
            (new[] { "--selftest-action1-lesen" }, false),
            (new[] { "--selftest-action1" }, false),
            (new[] { "--selftest-adguard" }, false),
            (new[] { "--selftest-product" }, false),
            (new[] { "--selftest-konten" }, false),
            (new[] { "--selftest-konten", "--serve-ui" }, false),
            (new[] { "--selftest-personen" }, false),
            (new[] { "--selftest-agent" }, false),
            (new[] { "--selftest-dienste" }, false),
            (new[] { "--selftest-adguard-w2" }, false),
            (new[] { "--schutzstatus-probe" }, false),
            (new[] { "--waechter-erinnerung-probe" }, false),
            (new[] { "--action1-pruefen" }, false),
            (new[] { "--cockpit" }, false),
            (new[] { "--cockpit", "--port", "5077" }, false),
            (new[] { "--cockpit", "--test" }, false),
            (new[] { "--vorschau" }, false),
            (new[] { "--waechter" }, false),
            (new[] { "--waechter-dienst" }, false),
            (new[] { "--waechter-koppeln" }, false),
            (new[] { "--waechter-entkoppeln" }, false),
            (new[] { "--relay-eltern-pruefen" }, false),
            (new[] { "--relay-eltern-einrichten" }, false),
            (new[] { "--update-schluessel-erzeugen" }, false),
            (new[] { "--update-veroeffentlichen" }, false),
            (new[] { "--konten" }, false),
            (new[] { "--owner-setup" }, false),
            (new[] { "--data-dir", "x" }, false),
            (new[] { "--legacy" }, false),
            (new[] { "--test" }, false),
            (new[] { "--once" }, false),
            (new[] { "--setup" }, false),
            (new[] { "--agent-" }, false),
            (new[] { "--agent-status" }, false),
            (new[] { "/install" }, false),
            (new[] { "/uninstall" }, false),
            (new[] { "/plan" }, false),
            (new[] { "/quiet" }, false),
            (new[] { "/update" }, false),
            (new[] { "/install", "/quiet", "/kind=Mika" }, false),
            (new[] { "/install", "/quiet", "/kind=Mika", "/update" }, false),
            (new[] { "/install", "/quiet", "/kind=Mika", "/koppeln=ABCD-1234" }, false),
            (new[] { "/install", "/geraet=PC", "/relay=https://x" }, false),
            (new[] { "/kind=", "/koppeln=", "/geraet=", "/relay=" }, false),
            (new[] { "/uninstall", "/quiet" }, false),
            (new[] { "/INSTALL" }, false),
            (new[] { "--neu-unbekannt" }, false),
            (new[] { "irgendwas" }, false),
            (new[] { "--BILDSCHIRMZEIT" }, false),
            (new[] { " --bildschirmzeit" }, false),
            (new[] { "--bildschirmzeit", "--selftest" }, false),
            (new[] { "--website-anfragen", "--cockpit" }, false),
            (new[] { "--version", "--cockpit" }, false),
            (new[] { "--waechter-helfer", "--cockpit" }, false),
            (new[] { "--waechter-helfer", "--versteckt", "--selftest-auth" }, false),
            (new[] { "--versteckt", "--waechter-helfer" }, false),
            (new[] { "--waechter-helfer", "--versteckt", "--versteckt" }, false),
            (new[] { "--kinderfenster" }, false),
            (new[] { "--kinderfenster", "--cockpit" }, false),
            (new[] { "--kinderfenster", KindUrl, "--selftest-auth" }, false),
            (new[] { "--kinderfenster", "http://example.org/s/0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef/" }, false),
            (new[] { "--kinderfenster", KindUrl, "--selbstbild", "--cockpit" }, false),
            (new[] { "--kinderfenster", KindUrl, "--cockpit" }, false),
        };

        /// <summary>Alle IL-Befehle nach ihrem Code.</summary>
        private static readonly Dictionary<short, OpCode> IlCodes = typeof(OpCodes)
            .GetFields(BindingFlags.Static | BindingFlags.Public)
            .Select(f => (OpCode)f.GetValue(null)!)
            .GroupBy(o => o.Value)
            .ToDictionary(g => g.Key, g => g.First());

        /// <summary>
        /// Fixed instant on the same calendar day as Tag, so tests built on both agree about which
        /// day is today.
        /// </summary>
        private static readonly DateTimeOffset PJetzt = L("2026-11-04 15:00");

        private static readonly TimeSpan SanftFrist = TimeSpan.FromSeconds(10);

        // ----- Helfer -----

        internal static string FreigabenJson(params ScreenTimeGrant[] grants) =>
            JsonSerializer.Serialize(grants, ScreenTimeJson.Options);

        /// <summary>
        /// Overwrites entscheidungen.json in root with a one-element array, using the same
        /// ScreenTimeJson options as FreigabenJson so the file matches the format the code under
        /// test reads; a second call replaces the first decision rather than adding to it.
        /// </summary>
        private static void SchreibeEntscheidung(string root, DateTimeOffset am, ScreenTimeRequest r, RequestStatus status, ScreenTimeGrant? grant) =>
            File.WriteAllText(Path.Combine(root, "entscheidungen.json"),
                JsonSerializer.Serialize(new[] { new AnfrageEntscheidung(r.Id, "kind", status, am, "Lorrevio", grant) }, ScreenTimeJson.Options));

        /// <summary>
        /// Goes through the watcher's own request store, so the new request is part of w.Zustand
        /// and not a detached object; the app is always Spiel.
        /// </summary>
        internal static ScreenTimeRequest AnfrageFuerSpiel(Waechter w, DateTimeOffset am, BlockReason grund) =>
            w.Zustand.Anfragen.Create("kind", grund, Spiel, "bitte", am);

        /// <summary>
        /// Only builds the approved decision; nothing is stored, so the caller must deliver it, for
        /// example by adding it to a FakeChannel's Entscheidungen list.
        /// </summary>
        internal static AnfrageEntscheidung Genehmigt(ScreenTimeRequest r, DateTimeOffset am, ScreenTimeGrant g) =>
            new(r.Id, "kind", RequestStatus.Approved, am, "Eltern", g);

        /// <summary>
        /// Evaluates the watcher's current policy, ledger and grants at the fake system's wall time
        /// for Spiel, with the last two arguments fixed at false and 0, and returns only
        /// RemainingSeconds.
        /// </summary>
        private static long RestSekunden(Waechter w, FakeSystem s) =>
            ScreenTimeEngine.Evaluate(w.Zustand.Regel, w.Zustand.Ledger, w.Zustand.Freigaben, s.WallNow, Spiel, false, 0).RemainingSeconds;

        private static string? Farbe(string css, string name, bool dunkel)
        {
            // Matches only the exact spacing-free form "@media
            // (prefers-color-scheme:dark){:root{...}}"; a dark block with spaces or another
            // selector is not collected.
            var dunkleBloecke = Regex.Matches(css, @"@media \(prefers-color-scheme:dark\)\{:root\{([^}]*)\}\}")
                .Select(t => t.Groups[1].Value);
            // Dark: all dark block bodies are joined, so the first block defining the name wins.
            // Light: dark blocks are cut out of the whole sheet so their values cannot be found;
            // the lazy pattern stops at the first "}}" and does not cross another "@".
            var quelle = dunkel
                ? string.Join(";", dunkleBloecke)
                : Regex.Replace(css, @"@media \(prefers-color-scheme:dark\)\{[^@]*?\}\}", "");
            // The name goes into the pattern unescaped and no space is allowed after the colon;
            // short forms like #fff or non-hex values give null.
            var m = Regex.Match(quelle, "--" + name + ":(#[0-9a-fA-F]{6})");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// True only if e has every listed property; an empty list gives true. TryGetProperty
        /// throws if e is not a JSON object.
        /// </summary>
        internal static bool HatAlle(JsonElement e, params string[] namen) =>
            namen.All(n => e.TryGetProperty(n, out _));

        /// <summary>
        /// Plans from a fixed instant two weeks after Tag, also a Wednesday, and takes index 0,
        /// which throws on an empty plan.
        /// </summary>
        internal static KindPlanTag ErsterPlanTag(ScreenTimePolicy r) =>
            KinderWoche.Plan(r, L("2026-11-18 12:00"))[0];

        /// <summary>
        /// Each day becomes its first two Wochentag characters, then Kurz, then "*" if it is today,
        /// joined by spaces; e.g. Montag with Kurz "2h" marked today gives "Mo2h*". A Wochentag
        /// shorter than two characters throws.
        /// </summary>
        internal static string PlanKurz(IReadOnlyList<KindPlanTag> w) =>
            string.Join(" ", w.Select(t => t.Wochentag.Substring(0, 2) + t.Kurz + (t.Heute ? "*" : "")));

        /// <summary>
        /// basis and pfad are concatenated with no separator added. The Origin header is always
        /// set; X-Waechter: 1 is added only when kopf is true, so a test can send a request without
        /// it.
        /// </summary>
        private static HttpRequestMessage PostAnfrage(string basis, string origin, string pfad, string json, bool kopf = true)
        {
            var anfrage = new HttpRequestMessage(HttpMethod.Post, basis + pfad)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            anfrage.Headers.Add("Origin", origin);
            if (kopf)
                anfrage.Headers.Add("X-Waechter", "1");
            return anfrage;
        }

        /// <summary>
        /// Same shape as PostAnfrage with the path fixed to kind/programm, the X-Waechter header
        /// always present and Origin always the loopback address on the given port.
        /// </summary>
        private static HttpRequestMessage KindProgrammAnfrage(string basis, int port, string json)
        {
            var anfrage = new HttpRequestMessage(HttpMethod.Post, basis + "kind/programm")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            anfrage.Headers.Add("Origin", $"http://127.0.0.1:{port}");
            anfrage.Headers.Add("X-Waechter", "1");
            return anfrage;
        }

        /// <summary>
        /// Stored in w's request store like AnfrageFuerSpiel, but by default a Program block for
        /// steam.exe with a fixed note text.
        /// </summary>
        internal static ScreenTimeRequest KindAnfrage(Waechter w, DateTimeOffset am, BlockReason grund = BlockReason.Program, string app = "steam.exe") =>
            w.Zustand.Anfragen.Create("kind", grund, app, "geheime Notiz fuer Mama", am);

        /// <summary>
        /// Same as Genehmigt except the grant may be left out, giving an approval with a null
        /// grant.
        /// </summary>
        internal static AnfrageEntscheidung Bewilligt(ScreenTimeRequest r, DateTimeOffset am, ScreenTimeGrant? g = null) =>
            new(r.Id, "kind", RequestStatus.Approved, am, "Eltern", g);

        /// <summary>
        /// Weekday window Frueh from 04:00 to 10:00 covering the passed names; duplicate names
        /// collapse in the set and no names give an empty set.
        /// </summary>
        internal static ScreenTimePolicy FruehRegel(params string[] montag)
        {
            var regel = ZeitplanRegel(600, false, new[]
            {
                new ScheduleWindow("Frueh", new TimeOnly(4, 0), new TimeOnly(10, 0), new HashSet<string>(montag))
            });
            // Replaces the weekend schedule with one window whose start, 22:00, is later than its
            // end, 06:00, so the policy carries a window spanning midnight for Spiele.
            regel.Weekend.Schedule = new List<ScheduleWindow>
            {
                new ScheduleWindow("Nacht", new TimeOnly(22, 0), new TimeOnly(6, 0), new HashSet<string> { "Spiele" })
            };
            return regel;
        }

        // ----- die Faelschungen -----

        private sealed class FakeSystem : IWaechterSystem
        {
            /// <summary>
            /// Returned by Foreground; Starte sets it and Kill clears it when the killed pid is the
            /// foreground one.
            /// </summary>
            public WaechterProzess? Fg;
            public TimeSpan IdleZeit;
            public bool Gesperrt;
            /// <summary>
            /// Total sleep so far; only Schlafen grows it, and WachZeit subtracts it from
            /// Monotonic.
            /// </summary>
            public TimeSpan Schlaf;
            public List<WaechterProzess> Liste = new();
            public List<string> Kills = new();

            public DateTimeOffset WallNow { get; set; }
            /// <summary>
            /// Starts at one hour, not zero. Example: Vergehen(10 min) then Schlafen(5 min) gives
            /// Monotonic 1:15, Schlaf 0:05, WachZeit 1:10.
            /// </summary>
            public TimeSpan Monotonic { get; set; } = TimeSpan.FromHours(1);
            public int OwnSessionId => 2;
            public int OwnPid => 4242;
            public TimeSpan WachZeit => Monotonic - Schlaf;

            public WaechterProzess? Foreground() => Fg;
            public TimeSpan Idle() => IdleZeit;
            public bool SessionLocked() => Gesperrt;
            /// <summary>
            /// Returns a copy, so a caller that kills while iterating the result is not iterating
            /// the list Kill edits.
            /// </summary>
            public IReadOnlyList<WaechterProzess> Processes() => Liste.ToList();

            /// <summary>
            /// Both pid and name must match, the name case-sensitively; on a mismatch nothing
            /// changes and false is returned.
            /// </summary>
            public bool Kill(int pid, string expectedName)
            {
                var p = Liste.FirstOrDefault(x => x.Pid == pid && x.Name == expectedName);
                if (p is null)
                    return false;
                Liste.Remove(p);
                // Names are kept in kill order, so tests can check both which processes were
                // killed and in what order.
                Kills.Add(p.Name);
                if (Fg?.Pid == pid)
                    Fg = null;
                return true;
            }

            public void Vergehen(TimeSpan d)
            {
                WallNow += d;
                Monotonic += d;
            }

            public void Schlafen(TimeSpan d)
            {
                WallNow += d;
                Monotonic += d;
                Schlaf += d;
            }

            /// <summary>
            /// Adds the process and makes it foreground. The default pid is always 100, so two
            /// starts without a pid share it, and Kill then removes the first entry with that pid
            /// and name.
            /// </summary>
            public WaechterProzess Starte(string name, int pid = 100, int session = 2, bool? fenster = null)
            {
                var p = new WaechterProzess(pid, name, session, fenster);
                Liste.Add(p);
                Fg = p;
                return p;
            }
        }

        sealed class FakeChannel : IPolicyChannel
        {
            public List<ScreenTimeGrant> Freigaben = new();
            /// <summary>
            /// Rule versions passed to BestaetigeRegel, in call order.
            /// </summary>
            public List<int> Bestaetigt = new();
            public List<ScreenTimeRequest> Anfragen = new();
            public List<AnfrageEntscheidung> Entscheidungen = new();
            public PolicyEnvelope? Regel;
            public bool Offline;
            public bool BestaetigungFehler;
            /// <summary>
            /// One entry per successful MeldeNutzung call, in order; a call that throws adds
            /// nothing.
            /// </summary>
            public List<(DateOnly tag, long sekunden)> Nutzung = new();
            public AndereGeraete? Andere;

            /// <summary>
            /// With Offline set, every fetch and report throws IOException; BestaetigeRegel ignores
            /// Offline and throws only when BestaetigungFehler is set, so acknowledgement failures
            /// can be tested on their own.
            /// </summary>
            public PolicyEnvelope HoleRegel() => Offline ? throw new IOException("offline") : Regel;
            public IReadOnlyList<ScreenTimeGrant> HoleFreigaben() => Offline ? throw new IOException("offline") : Freigaben;
            public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen() => Offline ? throw new IOException("offline") : Entscheidungen;
            public void BestaetigeRegel(int version)
            {
                if (BestaetigungFehler) throw new IOException("ack offline");
                Bestaetigt.Add(version);
            }
            public void MeldeNutzung(DateOnly tag, long sekunden)
            {
                if (Offline) throw new IOException("offline");
                Nutzung.Add((tag, sekunden));
            }
            public void MeldeAnfrage(ScreenTimeRequest anfrage)
            {
                if (Offline) throw new IOException("offline");
                Anfragen.Add(anfrage);
            }
            public AndereGeraete HoleAndereGeraete() => Offline ? throw new IOException("offline") : Andere!;
        }

        sealed class FakeAnzeige : IWaechterAnzeige
        {
            public List<(UsageWarning Warnung, string App)> Warnungen = new();
            public List<(string App, BlockReason Grund)> Sperren = new();
            /// <summary>
            /// restSekunden is not kept; only the warning kind and the app are recorded.
            /// </summary>
            public void Warnung(UsageWarning warnung, string app, long restSekunden) => Warnungen.Add((warnung, app));
            public void Sperrseite(string app, BlockReason grund) => Sperren.Add((app, grund));
        }

        sealed class FakeFenster : IFensterOeffner
        {
            public List<string> Urls = new();
            /// <summary>
            /// Only records the URL; nothing is opened.
            /// </summary>
            public void Oeffnen(string url) => Urls.Add(url);
        }

        /// <summary>
        /// Forwards every IPolicyChannel call to the wrapped FakeChannel, so its data and Offline
        /// flag apply here too, and adds a settable connection state and per-request delivery
        /// flags.
        /// </summary>
        sealed class VerbindungsKanal : IPolicyChannel
        {
            private readonly FakeChannel f;
            public KanalVerbindung Stand;
            public Dictionary<string, bool> Uebermittelt = new();
            public VerbindungsKanal(FakeChannel f) { this.f = f; }
            public PolicyEnvelope HoleRegel() => f.HoleRegel();
            public IReadOnlyList<ScreenTimeGrant> HoleFreigaben() => f.HoleFreigaben();
            public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen() => f.HoleEntscheidungen();
            public void BestaetigeRegel(int version) => f.BestaetigeRegel(version);
            public void MeldeNutzung(DateOnly tag, long sekunden) => f.MeldeNutzung(tag, sekunden);
            public void MeldeAnfrage(ScreenTimeRequest anfrage) => f.MeldeAnfrage(anfrage);
            // der Bericht geht ueber denselben Kanal
            public AndereGeraete HoleAndereGeraete() => f.HoleAndereGeraete();
            public KanalVerbindung Verbindung() => Stand;
            /// <summary>
            /// An id with no entry gives null, which tests can tell apart from an explicit false.
            /// </summary>
            public bool? AnfrageUebermittelt(string anfrageId) =>
                Uebermittelt.TryGetValue(anfrageId, out var u) ? u : null;
        }

        /// <summary>
        /// Records each request body, or "" when there is no content, and answers every request
        /// with status 200 and the same fixed approved JSON, whatever the method or path.
        /// </summary>
        private sealed class DreissigMinutenRelay : HttpMessageHandler
        {
            public readonly List<string> Rumpf = new();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
            {
                Rumpf.Add(r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct));
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(
                        "{\"requestId\":\"r_0123456789abcdef01234567\",\"deviceId\":\"d_0123456789abcdef01234567\",\"type\":\"more-time\",\"createdAt\":\"2026-11-04T14:00:00Z\",\"state\":\"approved\"}",
                        Encoding.UTF8, "application/json")
                };
            }
        }

        private sealed class FakeInfobereich : IInfobereich
        {
            public readonly List<string> Aufrufe = new();
            public bool AnmeldenOk = true;
            public bool TextOk = true;
            public Exception? Wirft;

            /// <summary>
            /// Each call is logged before Wirft is checked, so Aufrufe also lists attempts that
            /// threw; a set Wirft takes precedence over AnmeldenOk and TextOk.
            /// </summary>
            public bool Anmelden(string text)
            {
                Aufrufe.Add("anmelden:" + text);
                if (Wirft is not null) throw Wirft;
                return AnmeldenOk;
            }

            public bool TextSetzen(string text)
            {
                Aufrufe.Add("text:" + text);
                if (Wirft is not null) throw Wirft;
                return TextOk;
            }

            public void Entfernen()
            {
                Aufrufe.Add("entfernen");
                if (Wirft is not null) throw Wirft;
            }
        }

        private sealed class FakeVerbindung : IDienstVerbindung
        {
            private readonly Func<HelferMeldung, DienstAntwort> antwort;
            public readonly List<HelferMeldung> Gefragt = new();
            public FakeVerbindung(Func<HelferMeldung, DienstAntwort> antwort) { this.antwort = antwort; }

            /// <summary>
            /// The message is recorded before the delegate runs, so it stays in Gefragt even if the
            /// delegate throws.
            /// </summary>
            public DienstAntwort Senden(HelferMeldung m)
            {
                Gefragt.Add(m);
                return antwort(m);
            }
        }

        private sealed class StubRelay : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, string, HttpResponseMessage> antwort;
            public List<(HttpMethod Methode, string Weg, string? AuthHeader, string Rumpf)> Anfragen = new();
            public StubRelay(Func<HttpRequestMessage, string, HttpResponseMessage> antwort) { this.antwort = antwort; }

            /// <summary>
            /// Reads the body once and passes it to the delegate along with the request. Only
            /// AbsolutePath is recorded, so query strings are not part of Weg, and AuthHeader is
            /// null when no Authorization header was sent.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var rumpf = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
                Anfragen.Add((request.Method, request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString(), rumpf));
                return antwort(request, rumpf);
            }
        }

        private sealed partial class SanftSystem : IWaechterSystem
        {
            /// <summary>
            /// All IWaechterSystem members below forward to this FakeSystem, so time moved or
            /// processes started on S are seen through the wrapper.
            /// </summary>
            public readonly FakeSystem S;
            public readonly List<(int, string)> Gefragt = new();
            /// <summary>
            /// Process names in this set are compared ignoring case.
            /// </summary>
            public readonly HashSet<string> SchliesstSich = new(StringComparer.OrdinalIgnoreCase);
            public bool Wirft;

            public SanftSystem(FakeSystem s) { S = s; }

            public DateTimeOffset WallNow => S.WallNow;
            public TimeSpan Monotonic => S.Monotonic;
            public TimeSpan WachZeit => S.WachZeit;
            public int OwnSessionId => S.OwnSessionId;
            public int OwnPid => S.OwnPid;
            public WaechterProzess? Foreground() => S.Foreground();
            public TimeSpan Idle() => S.Idle();
            public bool SessionLocked() => S.SessionLocked();
            public IReadOnlyList<WaechterProzess> Processes() => S.Processes();
            public bool Kill(int pid, string expectedName) => S.Kill(pid, expectedName);
        }
    }
}
