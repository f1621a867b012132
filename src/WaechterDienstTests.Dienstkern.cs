/*
 * Tests how the service core keeps counting time and enforcing limits, and how it survives errors,
 * using fakes: a clock that is stepped by hand, a session list, a status reporter and a channel
 * that can be made to throw. Each scenario builds a fresh core and drives it by stepping the
 * clock, sending helper reports and running ticks, then checks the returned helper actions and the
 * last reported status. The error tests inject exceptions into a tick or a relay cycle and check
 * that the loop goes on and records the failure instead of passing the exception up. The setup
 * helper runs a quiet install and clears the recorded operations so later checks see only their
 * own effects.
 */
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// <summary>
    /// Takt-Fehlerhoheit: eine unerwartete Ausnahme im Abrechnungstakt wird gefangen, gemeldet
    /// und der Takt laeuft weiter, bis der Fehler verschwindet.
    /// </summary>
    private static void TaktFehler()
    {
        // The argument is the daily budget in minutes, as the 8-minute core later shows: its usage
        // stops at about 480 s.
        var (kern, uhr, _, melder, kanal) = NeuerKern(1);
        // Thirty seconds of use before the fault, so the budget is already half spent when the
        // channel starts throwing.
        Laufen(kern, uhr, TimeSpan.FromSeconds(30), kind: true, sitzung: 3);
        // From here on every channel call throws, until Wirft is reset to null.
        kanal.Wirft = new ArgumentException("unerwartet");
        Exception? exc = null;
        List<HelferAktion> weiter;
        try
        {
            // One tick interval, one report and one tick: the tick is where an unhandled exception
            // would surface.
            uhr.Weiter(Waechter.Takt);
            kern.Meldung(3, KindMeldung(3));
            kern.Takt();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            exc = e;
        }

        // The exception's type name goes into the message so a failing run shows what escaped.
        Check($"Takt wirft bei unerwarteter Ausnahme nicht ({exc?.GetType().Name ?? "keine"})", exc is null);
        // The status is the fixed prefix takt-fehler: followed by the exception's type name.
        Check("Takt-Fehler wird als Zustand gemeldet (takt-fehler:ArgumentException)",
            melder.Liste.LastOrDefault()?.Zustand == "takt-fehler:ArgumentException");
        // Starts empty so the later Any check still has a list if Laufen throws.
        weiter = [];
        try
        {
            // Two more minutes with the fault still active: together with the first 30 s this
            // passes the 1-minute budget.
            weiter = Laufen(kern, uhr, TimeSpan.FromMinutes(2), kind: true, sitzung: 3);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            exc = e;
        }
        Check("Fehler haelt an: weitere Takte werfen nicht", exc is null);
        Check("Fehler haelt an: Budget 1 Min. ueberschritten -> gesperrte App wird trotzdem beendet",
            weiter.Any(a => a is { Art: "beenden", App: Spiel }));
        // Clearing the fault and running 10 s gives at least one normal tick whose status replaces
        // the error status.
        kanal.Wirft = null;
        Laufen(kern, uhr, TimeSpan.FromSeconds(10), kind: true, sitzung: 3);
        var naechster = melder.Liste.LastOrDefault()?.Zustand;
        Check("Nach dem Fehler: Zustand wieder normal (nicht takt-fehler)",
            naechster is not null && !naechster.StartsWith("takt-fehler", StringComparison.Ordinal));
    }

    /// <summary>
    /// Relay-Schleifen-Fehlerhoheit: eine unerwartete Ausnahme im Relay-Zyklus wird gefangen,
    /// im Log als interner-fehler protokolliert und die Schleife laeuft weiter (Wartezeit
    /// MaxWartezeit). Der Abbruch beendet die Schleife; ein defekter Log-Aufruf schlaegt nicht durch.
    /// </summary>
    private static void RelaySchleifeFehler()
    {
        // Five unrelated exception types, so the check does not depend on how one particular type
        // is handled.
        Exception[] faelle = [new ArgumentException("x"), new NullReferenceException(), new FormatException(),
            new InvalidDataException(), new KeyNotFoundException()];
        foreach (var fall in faelle)
        {
            var logs = new List<string>();
            TimeSpan? ergebnis = null;
            Exception? exc = null;
            try
            {
                // The cycle returns an already faulted task, and every log entry is serialized to
                // JSON so the check can search it as text.
                ergebnis = RelayPolicyChannel.ZyklusSicher(
                    () => Task.FromException<TimeSpan>(fall),
                    eintrag => logs.Add(JsonSerializer.Serialize(eintrag)),
                    CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                exc = e;
            }

            // The expected wait is MaxWartezeit, and the log text must name both interner-fehler
            // and the exception type.
            Check($"Relay-Zyklus mit {fall.GetType().Name}: Schleife laeuft weiter (Wartezeit 5 Min., interner-fehler protokolliert)",
                exc is null && ergebnis == RelayPolicyChannel.MaxWartezeit
                    && logs.Any(l => l.Contains("interner-fehler") && l.Contains(fall.GetType().Name)));
        }
        // Gegenprobe: der Abbruch beendet die Schleife.
        using (var cts = new CancellationTokenSource())
        {
            // The token is cancelled before the call and the exception carries the same token, so
            // this counts as a shutdown rather than an internal error, and null ends the loop.
            cts.Cancel();
            TimeSpan? ergebnis = RelayPolicyChannel.ZyklusSicher(
                () => Task.FromException<TimeSpan>(new OperationCanceledException(cts.Token)),
                _ => { }, cts.Token).GetAwaiter().GetResult();
            Check("Gegenprobe: Abbruch (Token gesetzt) beendet die Schleife (null)", ergebnis is null);
        }
        // Gegenprobe: ein normaler Zyklus liefert seine Wartezeit.
        {
            // A successful cycle passes its own 3 s wait through unchanged.
            var ergebnis = RelayPolicyChannel.ZyklusSicher(
                () => Task.FromResult(TimeSpan.FromSeconds(3)), _ => { }, CancellationToken.None)
                .GetAwaiter().GetResult();
            Check("Gegenprobe: normaler Zyklus liefert seine Wartezeit", ergebnis == TimeSpan.FromSeconds(3));
        }
        // Log-Aufruf: InvalidOperationException aus dem Log-Aufruf schlaegt nicht durch.
        Exception? logEx = null;
        // Starts as true, so the later !ok check passes only if LogSicher really returned false.
        bool ok = true;
        try
        {
            // The log delegate itself throws, which LogSicher must absorb and report as false.
            ok = RelayPolicyChannel.LogSicher(_ => throw new InvalidOperationException("Log kaputt"), new { Wert = "x" });
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            logEx = e;
        }
        Check("Log-Aufruf wirft InvalidOperationException: schlaegt nicht durch, meldet false",
            logEx is null && !ok);
        Check("Gegenprobe: funktionierender Log meldet true", RelayPolicyChannel.LogSicher(_ => { }, new { Wert = "x" }));
    }

    private static void Dienstkern()
    {
        // Budget of 10 minutes. The entry at index 1 of the session list holds the child's session
        // 3, as the later replacements of that entry show.
        var (kern, uhr, sit, melder, _) = NeuerKern(10);
        var info = "Meldung aus Sitzung eines anderen Kontos abgelehnt";
        // Session 4 must get neither acceptance nor any actions.
        var fremd = kern.Meldung(4, KindMeldung(4));
        Check(info, fremd is { Angenommen: false, Aktionen.Count: 0 });
        Check("Meldung aus unbekannter Sitzung abgelehnt", !kern.Meldung(9, KindMeldung(9)).Angenommen);
        Check("Meldung aus Kind-Sitzung angenommen", kern.Meldung(3, KindMeldung(3)).Angenommen);
        // Zu viele Prozesse oder keine Prozessliste: abgelehnt.
        var voll = new HelferMeldung(50, null,
            0, Enumerable.Range(1, 4097)
                .Select(i => new WaechterProzess(i, "x.exe", 3)).ToList());
        // 4097 process entries must be rejected like a report with no process list at all.
        Check("Meldung mit zu vielen Prozessen abgelehnt", !kern.Meldung(3, voll).Angenommen);
        Check("Meldung ohne Prozessliste abgelehnt", !kern.Meldung(3,
            new HelferMeldung(50, null, 0, null)).Angenommen);
        kern.Takt();
        // 2 Minuten aktiv gemeldet: der Dienst rechnet die Zeit.
        Laufen(kern, uhr, TimeSpan.FromMinutes(2), kind: true, sitzung: 3);
        var vor = Genutzt(kern);
        // Two minutes of reports should count as 120 s; the 115 to 125 window allows for one 5-s
        // interval either way.
        Check($"Kind aktiv, Helfer meldet: 2 Min. gezaehlt ({vor} s)", vor is >= 115 and <= 125);
        Check("Status ok mit Sitzung 3 und Regelversion 1",
            melder.Liste.LastOrDefault() is { Zustand: "ok", Sitzung: 3, RegelVersion: 1 });
        // Gesperrte Sitzung: hoechstens das begonnene 5-s-Intervall.
        sit.Liste[1] = new WtsSitzung(3, KindSid, Aktiv: true, Gesperrt: true);
        var gesperrtStart = Genutzt(kern);
        Laufen(kern, uhr, TimeSpan.FromMinutes(1), kind: true, sitzung: 3);
        Check("Gesperrte Sitzung (WTS): hoechstens das laufende 5-s-Intervall gezaehlt, Status gesperrt",
            Genutzt(kern) - gesperrtStart <= 5 && melder.Liste.Last().Zustand == "gesperrt");
        // Helfer verstummt: der Dienst rechnet die Zeit weiter als genutzt.
        sit.Liste[1] = new WtsSitzung(3, KindSid, Aktiv: true, Gesperrt: false);
        var einsamStart = Genutzt(kern);
        // kind: false sends no helper reports for 40 s, yet at least 35 s must still be counted.
        var erz = Laufen(kern, uhr, TimeSpan.FromSeconds(40), kind: false, sitzung: 3);
        Check($"Helfer fehlt: Zeit zaehlt ueber die Helfer-Frist hinaus weiter als genutzt ({Genutzt(kern) - einsamStart} s), Status 'helfer-fehlt'",
            Genutzt(kern) - einsamStart >= 35 && melder.Liste.Last().Zustand == "helfer-fehlt");
        var weiterStart = Genutzt(kern);
        Laufen(kern, uhr, TimeSpan.FromSeconds(30), kind: false, sitzung: 3);
        Check($"Helfer fehlt laenger: Abrechnung laeuft weiter ({Genutzt(kern) - weiterStart} s)",
            Genutzt(kern) - weiterStart >= 25);
        // About 70 s passed without reports, but only 45 to 55 s are expected as unmonitored, so
        // time before the helper deadline is not counted.
        var unueberwacht = melder.Liste.Last().UnueberwachtSekundenHeute;
        Check($"Helfer fehlt: unueberwachte Zeit wird gemeldet ({melder.Liste.Last().UnueberwachtSekundenHeute} s)",
            unueberwacht is >= 45 and <= 55);
        // Even with usage still running, nothing is terminated while the helper was missing.
        var sperrseiteFehlt = kern.Meldung(3, KindMeldung(3)).Aktionen;
        Check("Helfer fehlt: nichts wird erzwungen (keine Beenden-Auftraege)",
            !sperrseiteFehlt.Any(a => a.Art == "beenden"));
        // Sitzung nicht angemeldet: ehrlicher Status.
        sit.Liste.RemoveAt(1);
        Laufen(kern, uhr, TimeSpan.FromSeconds(10), kind: false, sitzung: 3);
        Check("Kind nicht angemeldet: Status 'kind-nicht-angemeldet'",
            melder.Liste.Last().Zustand == "kind-nicht-angemeldet");
        Check("Nach Abmeldung: Meldung aus alter Sitzung abgelehnt", !kern.Meldung(3, KindMeldung(3)).Angenommen);
        // Warnungen: genau einmal je Schwelle.
        var (kern2, uhr2, _, melder2, _) = NeuerKern(8);
        kern2.Takt();
        // After 2:30 of use there are 5:30 left, so no warning has been crossed yet.
        var frueh = Laufen(kern2, uhr2, TimeSpan.FromMinutes(2) + TimeSpan.FromSeconds(30), kind: true, sitzung: 3);
        Check("Vor 3 Min. Restzeit noch keine Erinnerung", !frueh.Any(a => a.Art.StartsWith("warnung", StringComparison.Ordinal)));
        // Now 3:30 used and 4:30 left: the 5-minute threshold is crossed, so warnung5 appears once
        // with 240 to 300 s left.
        var fuenf = Laufen(kern2, uhr2, TimeSpan.FromMinutes(1), kind: true, sitzung: 3);
        Check("5 Minuten vor Ende: genau eine Erinnerung warnung5 fuer die App",
            fuenf.Count(a => a.Art == "warnung5") == 1 && fuenf.First(a => a.Art == "warnung5").App == Spiel
                && fuenf.First(a => a.Art == "warnung5").RestSekunden is > 240 and <= 300);
        // At 7:30 used, 30 s are left: warnung1 fires once and warnung5 must not repeat.
        var eins = Laufen(kern2, uhr2, TimeSpan.FromMinutes(4), kind: true, sitzung: 3);
        Check("1 Minute vor Ende: genau eine Erinnerung warnung1",
            eins.Count(a => a.Art == "warnung1") == 1 && eins.Count(a => a.Art == "warnung5") == 0);
        // Zeitende: genau diese App wird gesperrt und beendet.
        var ende = Laufen(kern2, uhr2, TimeSpan.FromSeconds(75), kind: true, sitzung: 3);
        var sperren = ende.Where(a => a.Art == "sperrseite").ToList();
        var beenden = ende.Where(a => a.Art == "beenden").ToList();
        Check("Zeitende: Sperrseite einmal mit URL des Dienstes",
            sperren.Count == 1 && sperren[0].App == Spiel && sperren[0].Url is "http://127.0.0.1:5999/s/abc/?app=minecraft.exe");
        Check("Zeitende: Beenden-Auftrag fuer die gesperrte App (PID 100)",
            beenden.Count >= 1 && beenden.All(a => a.Pid == 100 && a.App == Spiel));
        // These PIDs must never receive a termination order.
        Check("Nie beendet: Explorer, Immer-erlaubt (calc), Helfer selbst, Prozess anderer Sitzung",
            !ende.Any(a => a.Art == "beenden" && a.Pid is 5 or 7 or 50 or 900));
        Check($"Abgerechnet genau bis zum Limit ({Genutzt(kern2)} s)", Genutzt(kern2) is >= 470 and <= 485);
        Check("Status meldet Regelversion und ok",
            melder2.Liste.Last() is { Zustand: "ok", RegelVersion: 1 });
        // Sitzungswechsel: keine fremden Auftraege nach dem Wechsel.
        var (kern3, uhr3, sit3, _, _) = NeuerKern(1, new FakeDienstProzesse
        {
            Quelle = sz => KindMeldung(sz).Prozesse.Where(p => p.SessionId == sz)
                .Select(p => sz == 3 ? p : p with { Pid = p.Pid + 1000 }).ToList(),
        });
        // The process source shifts PIDs by 1000 for every session except 3, so PID 100 exists
        // only in session 3.
        kern3.Takt();
        uhr3.Weiter(TimeSpan.FromSeconds(5));
        kern3.Meldung(3, KindMeldung(3));
        kern3.Takt();
        // Minecraft (PID 100) der Sitzung 3 wird gesperrt und beendet.
        for (var i = 0; i < 14; i++)
        {
            uhr3.Weiter(TimeSpan.FromSeconds(5));
            kern3.Meldung(3, KindMeldung(3));
            kern3.Takt();
        }
        // Wechsel zu Sitzung 6.
        sit3.Liste[1] = new WtsSitzung(6, KindSid, Aktiv: true, Gesperrt: false);
        uhr3.Weiter(TimeSpan.FromSeconds(5));
        // A tick before the report, so the switch to session 6 is noticed before that session asks
        // for orders.
        kern3.Takt();
        var nachWechsel = kern3.Meldung(6, KindMeldung(6));
        Check("Sitzungswechsel: alte Auftraege verworfen, keine fremde PID an neue Sitzung",
            nachWechsel.Angenommen && !nachWechsel.Aktionen.Any(a => a.Art == "beenden" && a.Pid == 100));
        // Zwei Kind-Sitzungen: getrennte Abrechnung, keine Vermischung.
        var (kern4, uhr4, sit4, _, _) = NeuerKern(1);
        sit4.Liste.Add(new WtsSitzung(6, KindSid, Aktiv: true, Gesperrt: false));
        kern4.Takt();
        for (var i = 0; i < 15; i++)
        {
            uhr4.Weiter(TimeSpan.FromSeconds(5));
            kern4.Meldung(3, KindMeldung(3));
            kern4.Takt();
        }
        var fuer6 = kern4.Meldung(6, KindMeldung(6));
        Check("Zwei Kind-Sitzungen: Auftraege der Sitzung 3 gehen nicht an Sitzung 6",
            fuer6.Angenommen && !fuer6.Aktionen.Any(a => a.Art == "beenden" && a.Pid == 100));
        // Nicht schreibbarer Zustand: der Takt laeuft weiter.
        var (kern5, uhr5, _, melder5, _) = NeuerKern(10);
        // Kaputt makes status writing fail, and the tick must still complete.
        melder5.Kaputt = true;
        kern5.Meldung(3, KindMeldung(3));
        var schreibefehlerOk = true;
        try
        {
            uhr5.Weiter(TimeSpan.FromSeconds(5));
            kern5.Takt();
        }
        catch
        {
            schreibefehlerOk = false;
        }
        Check("Statusdatei nicht schreibbar: Takt laeuft weiter", schreibefehlerOk);
    }

    private static FakeSetup Installiert()
    {
        var f = new FakeSetup();
        // A quiet install with one child. A non-zero exit code stops the test setup instead of
        // giving misleading later checks.
        var installiert = Setup(f, null, ["/install", "/quiet", "/kind=Jonas"]).Code;
        if (installiert != 0)
        {
            throw new InvalidOperationException("Testvorbereitung: Installation " + installiert);
        }
        HelferSitzung(f, P);
        // Clearing the recorded operations lets each test see only the operations it caused
        // itself.
        f.Ops.Clear();
        return f;
    }

    /// <summary>Der vom Dienst geschriebene Auftrag, sonst null.</summary>
    private static KoppelAuftrag? Auftrag(FakeSetup f) =>
        f.Dateien.GetValueOrDefault(WaechterKopplung.AuftragDatei(P)) is { } j
            ? JsonSerializer.Deserialize<KoppelAuftrag>(j, ScreenTimeJson.Options)
            : null;
}
