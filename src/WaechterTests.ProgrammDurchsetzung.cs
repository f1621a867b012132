/*
 * Runs self-checks of program blocking and of the relay app channel against fake system, display
 * and relay doubles, and reports each outcome through Check. ProgrammDurchsetzung builds a fresh
 * watcher for each scenario with MitProgrammen or Neu, starts fake processes, drives time through
 * Tick, Lauf and Vergehen, and then compares kills, block pages and ledger seconds. Each new setup
 * reassigns sys, anz and w, so later checks only see the newest scenario. ProgrammKanal sends real
 * HttpClient calls through a StubRelay handler that records every request, and deletes its
 * temporary roots in finally blocks. WarteBis polls a condition until a deadline.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaRix
{
    // Programm-Sperren als zweiter Filter neben Tageslimit und Schlafenszeit:
    // steht ein Programm auf block, wird es beendet, auch wenn Restzeit da ist.
    // 'allow' hebt kein Limit auf. Faellt der Abruf der Liste aus, sperrt die
    // letzte Liste weiter.
    public static partial class WaechterTests
    {
        // Programm-Sperren: block, Schutzliste, timed, allow, neue Liste zur
        // Laufzeit, Vormerken fuer den Bericht und Abruf-Fehler.
        private static void ProgrammDurchsetzung()
        {
            (FakeSystem sys, var ch, var anz, var w, var _) = MitProgrammen(30, true,
                ("c:\\spiele\\vv-testspiel-ab12.exe", "block", null));
            // Process id 100 is started before the first Tick, so that Tick already sees the game
            // and must end it while the 30-minute limit still has time left.
            sys.Starte(Spiel, 100);
            var tick = w.Tick();
            // The engine is evaluated here without the program list. It must report Allowed with
            // seconds left, which proves that the block in the tick comes from the program list
            // and not from the budget.
            var entscheidung = ScreenTimeEngine.Evaluate(w.Zustand.Regel!, w.Zustand.Ledger,
                w.Zustand.Freigaben, tick.Zeit, Spiel, false, 0);
            Check("block: Programm beendet, Sperrseite mit eigenem Grund Program, obwohl Restzeit da ist",
                  sys.Kills.SequenceEqual(new[] { Spiel })
                  && anz.Sperren.SequenceEqual(new[] { (Spiel, BlockReason.Program) })
                  && tick.Entscheidung is { State: UsageState.Blocked, Reason: BlockReason.Program }
                  && entscheidung.State == UsageState.Allowed
                  && entscheidung.RemainingSeconds > 0);

            // Neustart: sofort wieder beenden, Sperrseite nicht doppelt, keine Zeit gezaehlt.
            sys.Starte(Spiel, 101);
            // Lauf advances the fake clock by one minute in ticks. Two kills with still only one
            // block page means the restart is ended again without a second page. A ledger of zero
            // means blocked time is not counted.
            Lauf(sys, w, TimeSpan.FromMinutes(1));
            Check("block: Neustart sofort wieder beendet, Sperrseite nicht doppelt, keine Zeit gezaehlt",
                  sys.Kills.Count == 2 && anz.Sperren.Count == 1 && w.Zustand.Ledger.UsedSeconds(Tag) == 0);

            // Block gewinnt gegen "Immer erlaubt" und gegen eine Freigabe "Ganzer Tag".
            (sys, ch, anz, w, var _) = MitProgrammen(30, true,
                (FreiProg, "block", null), (Spiel, "block", null));
            // The whole-day grant goes straight into the state before the tick and falls back to
            // Regel(1, 10) when no rule is loaded. The block entries must still win over it.
            w.Zustand.Freigaben.Add(ScreenTimeGrant.UnlimitedToday(w.Zustand.Regel ?? Regel(1, 10), PJetzt, "Eltern"));
            sys.Starte(FreiProg, 200);
            sys.Starte(Spiel, 201);
            w.Tick();
            // Both sides are sorted because the order in which the two processes are ended is not
            // part of the expectation.
            Check("block gewinnt gegen 'Immer erlaubt' und gegen 'Ganzer Tag'-Freigabe",
                  sys.Kills.Order().SequenceEqual(new[] { FreiProg, Spiel }.Order())
                  && anz.Sperren.All(x => x.Grund == BlockReason.Program));

            // Schutzliste: System und der Waechter selbst sind nie Ziel, auch wenn sie
            // in der Liste stehen; ein Spiel daneben wird gesperrt.
            (sys, _, _, w, var _) = MitProgrammen(30, false,
                ("explorer.exe", "block", null), ("c:\\program files\\velverio\\fenvarix.exe", "block", null),
                ("VELVERIO-Waechter-Setup.exe", "block", null), ("svchost.exe", "block", null),
                ("c:\\spiele\\minecraft.exe", "block", null));
            // The process is named "FenvaRix.exe" while the list entry is a full path under
            // program files, so the protected list has to match by file name and ignore the
            // directory and letter case.
            foreach (var prozess in new[] { "explorer.exe", "FenvaRix.exe", "VELVERIO-Waechter-Setup.exe", "svchost.exe", EchtesSpiel })
            {
                // Ids start at 300 plus the current list count, so each fake process gets a
                // distinct id. EchtesSpiel is the only entry that is not protected.
                sys.Liste.Add(new WaechterProzess(sys.Liste.Count + 300, prozess, 2));
            }
            // A single tick must end only EchtesSpiel, even though all five names are on the block
            // list.
            w.Tick();
            Check("Schutzliste (System, Waechter selbst) wird nie gesperrt, auch wenn die Eltern sie sperren",
                  sys.Kills.SequenceEqual(new[] { EchtesSpiel }));

            // "Bis": sperrt genau bei T, mit Grund Program, die Zeit bis T zaehlt normal;
            // 'allow' hebt weder Tages- noch Schlafenszeit auf.
            var schwelle = PJetzt.AddMinutes(10);
            (sys, _, anz, w, var _) = MitProgrammen(30, true,
                (Spiel, "timed", schwelle.ToString("O")));
            sys.Starte(Spiel, 400);
            w.Tick();
            // This runs one Takt short of the threshold, so vorT must still be zero.
            Lauf(sys, w, TimeSpan.FromMinutes(10) - Waechter.Takt);    // bis kurz vor T: laeuft noch
            var vorT = sys.Kills.Count;
            // Vergehen moves the clock by exactly one Takt without ticking, so the next Tick's
            // time equals schwelle exactly.
            sys.Vergehen(Waechter.Takt);                               // T
            var beiT = w.Tick();
            Check("timed bis T: bis kurz vor T laeuft das Programm, genau bei T beendet (Grund Program)",
                  vorT == 0 && beiT.Zeit == schwelle
                  && sys.Kills.SequenceEqual(new[] { Spiel })
                  && anz.Sperren.SequenceEqual(new[] { (Spiel, BlockReason.Program) }));
            // Ten minutes is 600 seconds. The accepted range of 595 to 600 allows up to five
            // seconds lost to tick granularity before the block.
            Check("timed: bis T zaehlt die Zeit normal zum Tageslimit",
                  w.Zustand.Ledger.UsedSeconds(Tag) is >= (10 * 60) - 5 and <= 10 * 60);

            (sys, _, anz, w, var _) = MitProgrammen(0, true,
                (Spiel, "allow", null));
            // With a daily limit of 0 the first tick ends the game with reason Budget, although
            // its entry says allow.
            sys.Starte(Spiel, 500);
            w.Tick();
            Check("allow hebt kein Limit auf: Tageslimit 0 sperrt weiter mit Grund Budget",
                  sys.Kills.SequenceEqual(new[] { Spiel })
                  && anz.Sperren.SequenceEqual(new[] { (Spiel, BlockReason.Budget) }));

            (sys, _, anz, w, var _) = MitProgrammen(30, true,
                (Spiel, "allow", null));
            // Moving the wall clock into the downtime window must give reason Downtime despite the
            // allow entry.
            sys.WallNow = L("2026-11-04 21:30");   // in der Schlafenszeit
            sys.Starte(Spiel, 600);
            w.Tick();
            Check("allow hebt keine Schlafenszeit auf: Auszeit sperrt weiter mit Grund Downtime",
                  sys.Kills.SequenceEqual(new[] { Spiel })
                  && anz.Sperren.SequenceEqual(new[] { (Spiel, BlockReason.Downtime) }));

            // Ohne Programmliste: nichts zusaetzlich gesperrt.
            (sys, _, _, w) = Neu(30, true, null, null);
            // Neu passes null for the list, so w.Programme stays null and only the 30-minute limit
            // applies.
            sys.Starte(Spiel, 700);
            w.Tick();
            Lauf(sys, w, TimeSpan.FromMinutes(1));
            Check("Ohne Programmliste (Programme = null) wie 0.4.1: nichts zusaetzlich gesperrt",
                  sys.Kills.Count == 0 && w.Programme == null);

            // Programm-Sperre schliesst "Noch eine Minute" aus.
            (sys, _, _, w) = Neu(1, true, null, null);
            sys.Starte(Spiel, 800);
            w.Tick();
            // With a one-minute limit, 65 seconds uses up the budget. The status before the list
            // is set must therefore be Budget with one more minute on offer.
            Lauf(sys, w, TimeSpan.FromSeconds(65));
            var vorher = w.Status(Spiel);
            // The list is assigned directly to the watcher after the budget ran out. RelayListe
            // takes four-part tuples, unlike the three-part tuples of MitProgrammen.
            w.Programme = new ProgrammSperren(RelayListe((Spiel, "block", null, null)));
            var nachher = w.Status(Spiel);
            Check("Vorbedingung: Tageslimit aufgebraucht, 'Noch eine Minute' waere ohne Programm-Sperre moeglich",
                  vorher is { Gesperrt: true, Grund: BlockReason.Budget, NochEineMinuteMoeglich: true });
            Check("Sperrseiten-Status: gesperrt mit Grund Program, kein 'Noch eine Minute'",
                  nachher is { Gesperrt: true, Grund: BlockReason.Program, NochEineMinuteMoeglich: false });
            // NochEineMinute must return false and must leave no OneMoreMinute grant behind.
            Check("Noch eine Minute bei Programm-Sperre abgelehnt, keine Freigabe",
                  !w.NochEineMinute(Spiel)
                  && !w.Zustand.Freigaben.Any(g => g.Kind == GrantKind.OneMoreMinute));

            // Neue Liste zur Laufzeit: entsperren und wieder sperren.
            (sys, _, anz, w, var sperren) = MitProgrammen(30, true,
                (Spiel, "block", null));
            sys.Starte(Spiel, 900);
            w.Tick();
            // Setzen swaps the list at runtime through the object returned by MitProgrammen.
            // Process 901 is then started under the allow entry.
            sperren.Setzen(RelayListe((Spiel, "allow", null, null)));
            sys.Starte(Spiel, 901);
            Lauf(sys, w, TimeSpan.FromSeconds(30));
            // After 30 seconds under allow, the count must still show only the first kill, and the
            // fake process list must hold just the restarted process.
            var entsperrt = sys.Kills.Count == 1 && sys.Liste.Count == 1;
            // Switching back to block must end the game at the next tick and show a second Program
            // block page.
            sperren.Setzen(RelayListe((Spiel, "block", null, null)));
            w.Tick();
            Check("Neue Liste zur Laufzeit: entsperrt laeuft das Programm, erneute Sperre beendet es und zeigt die Sperrseite wieder",
                  entsperrt && sys.Kills.Count == 2
                  && anz.Sperren.Count(x => x.Grund == BlockReason.Program) == 2);

            // Vordergrund-Programm fuer den Bericht, der Platzhalter nie.
            (sys, _, _, w, sperren) = MitProgrammen(30, true);
            sys.Starte(Spiel, 1000);
            w.Tick();
            // The foreground is replaced by the placeholder process. The second tick must not
            // record it, so GesehenListe holds only Spiel from the first tick.
            sys.Fg = new WaechterProzess(0, "waechter-helfer-fehlt", 2);
            w.Tick();
            var gesehen = sperren.GesehenListe();
            Check("Vordergrund-Programm wird fuer den Bericht vorgemerkt (Platzhalter 'Helfer fehlt' nie)",
                  gesehen != null && gesehen.Count == 1 && gesehen[0] == Spiel);

            // Abruf-Fehler: die letzte Liste sperrt weiter, das Tageslimit greift weiter.
            (sys, _, anz, w, sperren) = MitProgrammen(1, true,
                ("vv-testspiel-alt.exe", "block", null));
            // The fetch delegate always throws HttpRequestException and the clock is fixed at
            // PJetzt. PruefenAsync returns false on that failure, which is why abrufFehlt negates
            // it.
            var abruf = new ProgrammAbruf(sperren, null,
                (_, _) => throw new HttpRequestException("weg"), null, () => PJetzt, null);
            var abrufFehlt = !abruf.PruefenAsync(w.Zustand.RegelVersion, CancellationToken.None)
                .GetAwaiter().GetResult();
            // Two processes are started: one covered by the old list entry, and Spiel, which is
            // only bound by the one-minute limit.
            sys.Starte("vv-testspiel-alt.exe", 1100);
            sys.Starte(Spiel, 1101);
            w.Tick();
            // After 65 seconds the old list must have ended its entry, and Spiel must have been
            // ended with reason Budget.
            Lauf(sys, w, TimeSpan.FromSeconds(65));
            Check("Abruf-Fehler: letzte Programmliste sperrt weiter UND das Tageslimit greift weiter",
                  abrufFehlt
                  && sys.Kills.Contains("vv-testspiel-alt.exe")
                  && sys.Kills.Contains(Spiel)
                  && anz.Sperren.Contains((Spiel, BlockReason.Budget)));

            (sys, _, _, w, sperren) = MitProgrammen(30, true,
                ("vv-testspiel-alt.exe", "block", null));
            // This repeats the failed fetch with 30 minutes left, so any kill in the first tick
            // can only come from the old list.
            abruf = new ProgrammAbruf(sperren, null,
                (_, _) => throw new HttpRequestException("weg"), null, () => PJetzt, null);
            // The result is ignored here; the check reads abruf.Stand instead, which must start
            // with "fehler:".
            abruf.PruefenAsync(w.Zustand.RegelVersion, CancellationToken.None).GetAwaiter().GetResult();
            sys.Starte("vv-testspiel-alt.exe", 1200);
            w.Tick();
            Check("Abruf-Fehler: letzte Liste sperrt sofort im ersten Takt (Restzeit 30 min), nicht erst ueber das Tageslimit",
                  abruf.Stand.StartsWith("fehler:", StringComparison.Ordinal)
                  && sys.Kills.SequenceEqual(new[] { "vv-testspiel-alt.exe" }));
        }

        // JSON-Antwort des Test-Relays.
        private static HttpResponseMessage JsonAntwort(string json,
            HttpStatusCode code = HttpStatusCode.OK) =>
            new(code)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };

        // Kanal: Abruf (GET api/v1/device/apps) und Melden (POST api/v1/device/apps)
        // mit Geraetetoken, beim Melden nur Pfad = EXE-Name, HTTP-Fehler als
        // Ausnahme. Ist das Geraet ausgetragen, geht keine Anfrage nach draussen.
        private static async Task ProgrammKanal()
        {
            // PRoot supplies a temporary directory for the stored channel state, and the outer
            // finally removes it with PLoeschen.
            var root = PRoot("kanal");
            try
            {
                var relay = new Uri("https://relay.example/");
                // Oeffnen later reads the relay, device and family from this stored state in the
                // same root.
                new RelayKanalStore(root).Speichern(new RelayKanalZustand
                {
                    RelayUrl = relay.AbsoluteUri,
                    DeviceId = "d_0123456789abcdef01234567",
                    FamilyId = "f_0123456789abcdef01234567",
                });
                // Token for the device id in the stored state; the GET must carry it as a Bearer
                // header.
                var tokens = new SpeicherGeraeteToken();
                tokens.Schreiben("d_0123456789abcdef01234567", "vdt_selbsttest-geraet");

                // The stub answers GET with a single blocked app and any other method with an
                // accept count. It records method, path, auth header and body in Anfragen.
                var stub = new StubRelay((r, b) => r.Method == HttpMethod.Get
                    ? JsonAntwort(
                        "{\"apps\":[{\"id\":\"a_1\",\"publisher\":\"x\",\"path\":\"steam.exe\"," +
                        "\"state\":\"block\",\"until\":null}],\"at\":\"2026-11-04T14:00:00Z\"}",
                        HttpStatusCode.OK)
                    : JsonAntwort("{\"accepted\":1,\"added\":1,\"rejected\":0}", HttpStatusCode.OK));
                // The BaseAddress lets relative request paths resolve to /api/v1/device/apps on
                // the stub.
                using var http = new HttpClient(stub) { BaseAddress = relay };
                await using var kanal = RelayPolicyChannel.Oeffnen(
                    new RelayKanalOptionen(relay, root, "kind"), tokens, http);

                var liste = await kanal.HoleProgrammListeAsync(TimeSpan.FromSeconds(5));
                // The pattern [var geholt] requires exactly one recorded request. The answer must
                // parse into a single blocked entry for steam.exe.
                Check("Kanal: GET api/v1/device/apps mit Geraetetoken, Antwort lesbar",
                      stub.Anfragen is [var geholt]
                      && geholt.Weg == "/api/v1/device/apps"
                      && geholt.Methode == HttpMethod.Get
                      && geholt.AuthHeader == "Bearer vdt_selbsttest-geraet"
                      && ProgrammListenFormat.Lesen(liste, PJetzt, out _) is { } gelesen
                      && gelesen.Programme is [var eintrag]
                      && eintrag.Exe == "steam.exe"
                      && eintrag.Zustand == ProgrammZustand.Gesperrt);

                // The reported body is expected to hold "minecraft.exe" for EchtesSpiel, which means
                // that only the file name of each path is sent.
                await kanal.MeldeProgrammeAsync(new[] { "steam.exe", EchtesSpiel },
                    TimeSpan.FromSeconds(5));
                // Anfragen[1] is the POST after the GET. The body is compared as an exact string,
                // so property order, spacing and the shortening of EchtesSpiel to its file name
                // all matter.
                Check("Kanal: POST api/v1/device/apps meldet nur Pfad = EXE-Name (kein Titel, " +
                      "kein Herausgeber, keine Nutzung)",
                      stub.Anfragen.Count == 2
                      && stub.Anfragen[1].Methode == HttpMethod.Post
                      && stub.Anfragen[1].Weg == "/api/v1/device/apps"
                      && stub.Anfragen[1].Rumpf ==
                          "{\"apps\":[{\"path\":\"steam.exe\"},{\"path\":\"minecraft.exe\"}]}");

                // HTTP-Fehler: Ausnahme, der Aufrufer haelt seine Liste.
                var fehler = new StubRelay((r, b) =>
                    JsonAntwort("{\"error\":\"rate_limited\"}", HttpStatusCode.TooManyRequests));
                // Every answer from this stub is 429, so the fetch must throw RelayException with
                // Status 429.
                using var httpFehler = new HttpClient(fehler) { BaseAddress = relay };
                await using var kanalFehler = RelayPolicyChannel.Oeffnen(
                    new RelayKanalOptionen(relay, root, "kind"), tokens, httpFehler);
                bool faellt;
                // If no exception is thrown, faellt stays false and the check fails.
                try { await kanalFehler.HoleProgrammListeAsync(TimeSpan.FromSeconds(5)); faellt = false; }
                catch (RelayException ex) { faellt = ex.Status == 429; }
                Check("Kanal: HTTP-Fehler kommt als Ausnahme (Abruf behaelt dann die letzte Liste)", faellt);

                // Ausgetragenes Geraet: der Abruf wirft IOException, keine Anfrage nach draussen.
                var widerrufen = PRoot("widerrufen");
                try
                {
                    // Same ids as before but marked Widerrufen, in a separate root so the first
                    // state is untouched.
                    new RelayKanalStore(widerrufen).Speichern(new RelayKanalZustand
                    {
                        RelayUrl = relay.AbsoluteUri,
                        DeviceId = "d_0123456789abcdef01234567",
                        FamilyId = "f_0123456789abcdef01234567",
                        Widerrufen = true,
                    });
                    var stub3 = new StubRelay((r, b) => JsonAntwort("{}"));
                    using var http3 = new HttpClient(stub3) { BaseAddress = relay };
                    await using var kanal3 = RelayPolicyChannel.Oeffnen(
                        new RelayKanalOptionen(relay, widerrufen, "kind"), tokens, http3);
                    // An IOException must come before any request; stub3 must record zero
                    // requests.
                    bool wirft;
                    try { await kanal3.HoleProgrammListeAsync(TimeSpan.FromSeconds(5)); wirft = false; }
                    catch (IOException) { wirft = true; }
                    Check("Kanal widerrufen: kein Abruf mit altem Token (IOException), letzte Liste bleibt beim Aufrufer",
                        wirft && stub3.Anfragen.Count == 0);
                }
                finally { PLoeschen(widerrufen); }
            }
            finally { PLoeschen(root); }
        }

        // Warten auf eine Bedingung mit Frist.
        private static async Task<bool> WarteBis(Func<bool> bedingung, int ms)
        {
            // TickCount64 counts milliseconds, so the deadline is ms milliseconds after the call.
            var ende = Environment.TickCount64 + ms;
            while (!bedingung())
            {
                // The deadline is checked only after the condition fails, polling every 20 ms.
                // With ms = 100 that gives about five retries, and a condition met at the last
                // poll still returns true.
                if (Environment.TickCount64 > ende) return false;
                await Task.Delay(20);
            }
            return true;
        }

    }
}
