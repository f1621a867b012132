/*
 * Tests how the service core starts the helper for the first time, how it ignores sessions that do
 * not belong to the child account, and how it answers notification-area status requests.
 * ErstStartKern wires a DienstKern to fakes: a clock, a session list, a policy channel, a process
 * source and a starter that records each call. It returns them bundled in a HelferschutzLauf
 * together with a getter and setter for one shared flag that decides whether the helper process is
 * visible. The checks then advance the fake clock through OhneHelfer or Laufen and inspect the
 * recorded starts, the HelferSchutz state and the reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FenvaRix;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// <summary>
    /// The budget flows into KurzRegel, and helferDa only sets the starting value of the shared
    /// flag. By default there are three sessions: sessions 1 and 4 use AndereSid and session 3 uses
    /// KindSid, so a start may only target session 3.
    /// </summary>
    private static HelferschutzLauf ErstStartKern(TimeSpan? ersterStart, bool helferDa = false, List<WtsSitzung>? sitzungen = null, int budget = 10)
    {
        var u = new Uhr { Wall = L("2026-11-04 15:00") };
        var s = new FakeSitzungen
        {
            Liste = sitzungen ?? new List<WtsSitzung>
            {
                new WtsSitzung(1, AndereSid, false, false),
                new WtsSitzung(3, KindSid, true, false),
                new WtsSitzung(4, AndereSid, true, false),
            },
        };
        var m = new FakeMelder();
        var kanal = new FakeKanal { Regel = new PolicyEnvelope(1, KurzRegel(budget)) };
        // The Quelle lambda and both delegates handed to HelferschutzLauf capture this local.
        // Calling HelferSetzen therefore changes what the process source returns on its next
        // query, without rebuilding the core.
        bool da = helferDa;
        // While the flag is false, the process with pid 50 is filtered out of the child report, so
        // the core sees the helper as missing. Only processes of the queried session are returned.
        var p = new FakeDienstProzesse
        {
            Quelle = sz => KindMeldung(sz).Prozesse.Where(x => x.SessionId == sz && (da || x.Pid != 50)).ToList(),
        };
        // The starter takes its timestamp from the fake mono clock, so Item2 of each recorded call
        // is mono time. The first-start check subtracts five hours from it before comparing.
        var st = new FakeStarter { Mono = () => u.Mono };
        var k = new DienstKern(KindKonfig, s, kanal, m, null, () => u.Wall, () => u.Mono, p, null, st, null)
        {
            SperrseitenUrl = app => "http://127.0.0.1:5999/s/abc/?app=" + app,
        };
        // Only overrides ErsterStartNach when given. The check without a value relies on the
        // untouched default being HelferStartFrist.
        if (ersterStart is { } erster)
        {
            k.ErsterStartNach = erster;
        }
        return new HelferschutzLauf(k, u, s, m, p, st, () => da, x => da = x);
    }

    private static void HelferErsterStart()
    {
        // The first start must come at least one tick after logon, stay strictly before the gap
        // threshold HelferStartFrist, and wait no more than 10 s.
        Check($"Konstanten: erster Start {DienstKern.HelferErsterStart.TotalSeconds} s liegt vor der Luecken-Zaehlung ({DienstKern.HelferStartFrist.TotalSeconds} s) und ist mindestens ein Takt",
            DienstKern.HelferErsterStart >= Waechter.Takt && DienstKern.HelferErsterStart < DienstKern.HelferStartFrist && DienstKern.HelferErsterStart <= TimeSpan.FromSeconds(10));
        var ohne = ErstStartKern(null);
        Check("Ohne Angabe bleibt das bisherige Verhalten (erster Start erst nach HelferStartFrist)", ohne.Kern.ErsterStartNach == DienstKern.HelferStartFrist);

        var lauf = ErstStartKern(DienstKern.HelferErsterStart);
        // After 4 s the start is still pending. The state is 'verzug', no start call has been made
        // and no gap has been counted.
        OhneHelfer(lauf, TimeSpan.FromSeconds(4));
        Check($"Anmeldung: nach 4 s noch kein Start (erst nach {DienstKern.HelferErsterStart.TotalSeconds} s), Zustand 'verzug' - kein Ereignis ({lauf.Starter.Aufrufe.Count} Aufrufe)",
            lauf.Starter.Aufrufe.Count == 0 && lauf.Kern.HelferSchutz is { Zustand: "verzug", Luecken: 0 });
        // After 4 + 11 = 15 s exactly one start must have happened, and it must be in session 3.
        OhneHelfer(lauf, TimeSpan.FromSeconds(11));
        Check($"Anmeldung: Helfer wird nach {DienstKern.HelferErsterStart.TotalSeconds} s ({lauf.Starter.Aufrufe.Count} Aufruf, Sitzung {(lauf.Starter.Aufrufe.Count > 0 ? lauf.Starter.Aufrufe[0].Item1 : -1)}) in der Sitzung des Kindes gestartet, nicht in einer anderen",
            lauf.Starter.Aufrufe.Count == 1 && lauf.Starter.Aufrufe[0].Item1 == 3 && lauf.Starter.Aufrufe[0].Item2 - TimeSpan.FromHours(5) >= DienstKern.HelferErsterStart);
        Check("Anmeldung: der Start zaehlt als Neustart, aber noch nicht als Luecke (Ereignis erst nach 60 s)",
            lauf.Kern.HelferSchutz is { Luecken: 0, NeustartsHeute: 1 });

        lauf.HelferSetzen(true);
        Laufen(lauf.Kern, lauf.Uhr, TimeSpan.FromSeconds(90), true, 3);
        Check($"Helfer meldet sich nach dem Start: Zustand ok, kein Ereignis, genau ein Start ({lauf.Starter.Aufrufe.Count}), Status 'ok'",
            lauf.Kern.HelferSchutz is { Zustand: "ok", Luecken: 0, FehltSeit: null } && lauf.Starter.Aufrufe.Count == 1 && lauf.Melder.Liste.Last().Zustand == "ok");

        var scheitert = ErstStartKern(DienstKern.HelferErsterStart);
        // With Ergebnis false every start attempt fails, so the core has to retry without counting
        // a restart.
        scheitert.Starter.Ergebnis = false;
        OhneHelfer(scheitert, TimeSpan.FromSeconds(40));
        // Zip with Skip(1) pairs neighbouring calls and yields their time differences.
        // DefaultIfEmpty stops Min from throwing when fewer than two calls were made.
        var abstand = scheitert.Starter.Aufrufe
            .Zip(scheitert.Starter.Aufrufe.Skip(1), (x, y) => y.Item2 - x.Item2)
            .DefaultIfEmpty(TimeSpan.Zero)
            .Min();
        Check($"Start scheitert: Wiederholung mit Abstand >= {DienstKern.HelferNeustartAbstand.TotalSeconds} s ({scheitert.Starter.Aufrufe.Count} Versuche in 40 s, kleinster Abstand {abstand.TotalSeconds} s), keine heisse Schleife",
            scheitert.Starter.Aufrufe.Count == 2 && abstand >= DienstKern.HelferNeustartAbstand && scheitert.Kern.HelferSchutz.NeustartsHeute == 0);

        var luecke = ErstStartKern(DienstKern.HelferErsterStart);
        // A total of 55 + 15 = 70 s without the helper crosses the gap threshold exactly once.
        // That yields Luecken 1 and the state 'fehlt'.
        OhneHelfer(luecke, TimeSpan.FromSeconds(55));
        Check($"55 s ohne Helfer: noch kein Ereignis ({luecke.Kern.HelferSchutz.Luecken})", luecke.Kern.HelferSchutz.Luecken == 0);
        OhneHelfer(luecke, TimeSpan.FromSeconds(15));
        Check($"70 s ohne Helfer: genau ein Ereignis (Luecken {luecke.Kern.HelferSchutz.Luecken}), Zustand {luecke.Kern.HelferSchutz.Zustand}",
            luecke.Kern.HelferSchutz is { Luecken: 1, Zustand: "fehlt" });

        // Here the helper is present from the start and then disappears. Any restart that follows
        // must still target session 3 only.
        var beendet = ErstStartKern(DienstKern.HelferErsterStart, true);
        Laufen(beendet.Kern, beendet.Uhr, TimeSpan.FromSeconds(30), true, 3);
        beendet.HelferSetzen(false);
        OhneHelfer(beendet, TimeSpan.FromSeconds(15));
        Check($"Helfer beendet: Neustart nach dem Verzug von {DienstKern.HelferNeustartVerzug.TotalSeconds} s wie bisher ({beendet.Starter.Aufrufe.Count} Aufrufe)",
            beendet.Starter.Aufrufe.Count >= 1 && beendet.Starter.Aufrufe.All(x => x.Item1 == 3));
    }

    private static void NichtKindNieGezaehlt()
    {
        // Only sessions that are not the child's are logged on, and the budget is 1.
        var admin = ErstStartKern(DienstKern.HelferErsterStart, false, new List<WtsSitzung>
        {
            new WtsSitzung(1, AndereSid, false, false),
            new WtsSitzung(4, AndereSid, true, false),
        }, 1);
        // This baseline of used time must stay unchanged across the whole admin run.
        long vorher = Genutzt(admin.Kern);
        var antwort = admin.Kern.Meldung(4, KindMeldung(4));
        Check("Meldung aus dem Admin-Konto wird abgelehnt ('" + antwort.Fehler + "'), ohne Auftraege",
            antwort is { Angenommen: false, Fehler: "Sitzung gehoert nicht zum Kinderkonto", Aktionen.Count: 0 });

        var zustaende = new List<string>();
        int auftraege = 0;
        // Each of the 40 rounds advances the clock by one tick, runs Takt and sends a report from
        // session 4. Every job returned by those reports is added to the count.
        for (int i = 0; i < 40; i++)
        {
            admin.Uhr.Weiter(Waechter.Takt);
            zustaende.Add(admin.Kern.Takt().Zustand);
            auftraege += admin.Kern.Meldung(4, KindMeldung(4)).Aktionen.Count;
        }
        Check("Nur ein Admin angemeldet (200 s): Zustand immer 'kind-nicht-angemeldet' (" + string.Join(",", zustaende.Distinct()) + ")",
            zustaende.All(z => z == "kind-nicht-angemeldet"));
        Check($"Admin wird nie gezaehlt (genutzt {Genutzt(admin.Kern) - vorher} s), nie gesperrt (kein Beenden, kein Sperrfenster, {auftraege} Auftraege), nie als Luecke gemeldet",
            Genutzt(admin.Kern) == vorher && auftraege == 0 && admin.Prozesse.Beendet.Count == 0 && admin.Kern.HelferSchutz is { Zustand: "kein-kind", Luecken: 0 });
        Check($"Fuer ein Admin-Konto wird nie ein Helfer gestartet ({admin.Starter.Aufrufe.Count} Starts)", admin.Starter.Aufrufe.Count == 0);

        // This run uses the default sessions, so the child and the admin are logged on together,
        // and the helper is visible.
        var beide = ErstStartKern(DienstKern.HelferErsterStart, true, null, 1);
        Laufen(beide.Kern, beide.Uhr, TimeSpan.FromSeconds(40), true, 3);
        // Clearing the list drops terminations from the first 40 s, so the check only sees the
        // second window.
        beide.Prozesse.Beendet.Clear();
        Laufen(beide.Kern, beide.Uhr, TimeSpan.FromSeconds(40), true, 3);
        Check("Kind und Admin gleichzeitig: beendet wird nur in der Sitzung des Kindes", beide.Prozesse.Beendet.All(x => x.Item3 == 3));

        // Session 3 belongs to the child but has its last flag set, which the check treats as a
        // locked session. Session 4 uses another SID.
        var gesperrt = ErstStartKern(DienstKern.HelferErsterStart, false, new List<WtsSitzung>
        {
            new WtsSitzung(3, KindSid, true, true),
            new WtsSitzung(4, AndereSid, true, false),
        }, 10);
        OhneHelfer(gesperrt, TimeSpan.FromSeconds(60));
        Check($"Gesperrte Kindersitzung: kein Helfer-Start, kein Ereignis ({gesperrt.Starter.Aufrufe.Count} Starts)",
            gesperrt.Starter.Aufrufe.Count == 0 && gesperrt.Kern.HelferSchutz.Luecken == 0);
    }

    private static void InfobereichDienst()
    {
        // After two minutes of child activity, a status request from session 3 must return exactly
        // what the watcher's own overview reports.
        var (kern, uhr, _, _, _) = NeuerKern(10, null);
        Laufen(kern, uhr, TimeSpan.FromMinutes(2), true, 3);
        var antwort = kern.Meldung(3, Infobereich.Anfrage());
        var stand = Infobereich.AusAntwort(antwort);
        Check("Dienst Infobereich: Kindersitzung bekommt den Stand der Kinder-Uebersicht (" + Infobereich.Text(stand) + ")",
            antwort.Angenommen && stand is not null && stand == kern.Waechter.InfobereichStand() && stand.RestSekunden == kern.Waechter.Uebersicht().RestSekunden && !stand.Gesperrt);

        var fremd = kern.Meldung(4, Infobereich.Anfrage());
        Check("Dienst Infobereich: andere Sitzung (nicht das Kinderkonto) -> abgelehnt, kein Stand",
            !fremd.Angenommen && fremd.Fehler == "Sitzung gehoert nicht zum Kinderkonto" && Infobereich.AusAntwort(fremd) is null);

        // With a budget of 1, twenty rounds of child report plus Takt push the core into the
        // locked state.
        var (sperrKern, sperrUhr, _, _, _) = NeuerKern(1, null);
        for (int i = 0; i < 20; i++)
        {
            sperrUhr.Weiter(Waechter.Takt);
            sperrKern.Meldung(3, KindMeldung(3));
            sperrKern.Takt();
        }
        // The question is answered with a single action carrying the locked status. The pending
        // kill of pid 100 must still be delivered with the next ordinary report.
        var frage = sperrKern.Meldung(3, Infobereich.Anfrage());
        var naechste = sperrKern.Meldung(3, KindMeldung(3));
        Check("Dienst Infobereich: Frage liefert nur den Stand (gesperrt) und laesst offene Auftraege fuer die naechste Meldung liegen",
            Infobereich.AusAntwort(frage) is { Gesperrt: true } && frage.Aktionen.Count == 1 && naechste.Aktionen.Any(x => x.Art == "beenden" && x.Pid == 100));

        var sys = new FakeHelferSys();
        var dienst = new FakeDienst();
        var helfer = new HelferKern(sys, dienst, new FakeErinnerung(), null, null);
        // Every helper tick receives this service answer, which orders pid 100 to be terminated.
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
        {
            new HelferAktion("beenden", Spiel, 0, null, 100, null, null),
        });
        // Both callbacks throw on purpose, one with a Win32Exception and one with an
        // InvalidOperationException. The test then checks that InfobereichTakt.Nach contains these
        // failures.
        var takt = new InfobereichTakt(dienst,
            _ => throw new Win32Exception(1400),
            () => throw new InvalidOperationException("weg"),
            _ => { });
        Exception? fehler = null;
        // Any exception other than OutOfMemoryException that escapes the three ticks is caught
        // here and makes the check fail. Each tick must also kill pid 100 again, for three kills
        // in total.
        try
        {
            for (int i = 0; i < 3; i++)
            {
                takt.Nach(helfer.Takt());
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            fehler = ex;
        }
        Check("Helfer Infobereich: kaputtes Symbol beendet/blockiert den Helfer nicht, gesperrtes Spiel wird weiter beendet (" + (fehler?.GetType().Name ?? "keine Ausnahme") + ")",
            fehler == null && sys.Kills.Count(p => p == 100) == 3);
    }

    /// <summary>
    /// Builds a child report for the given session whose process list holds the game, explorer, a
    /// browser and a setup process with pid 50.
    /// </summary>
    private static HelferMeldung BrowserMeldung(int sitzung = 3)
    {
        return new HelferMeldung(50, new WaechterProzess(100, Spiel, sitzung, null), 0, new List<WaechterProzess>
        {
            new WaechterProzess(100, Spiel, sitzung, null),
            new WaechterProzess(5, "explorer.exe", sitzung, null),
            new WaechterProzess(200, "brave.exe", sitzung, null),
            new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", sitzung, null),
        }, null);
    }
}
