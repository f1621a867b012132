using System.ComponentModel;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// <summary>
    /// Schutzhelfer-Tests: ohne Helfer meldet der naechste Takt 'helfer-fehlt', die Zeit zaehlt als
    /// genutzt, der Dienst startet den Helfer in der Kindersitzung neu (hoechstens 3, Abstand >= 30 s)
    /// und zaehlt ein Ereignis, das nach der Rueckkehr des Helfers bleibt und im Relay-Heartbeat steht;
    /// ohne Helfer beendet der Dienst das gesperrte Spiel selbst; eine gesperrte Sitzung und eine
    /// Abmeldung zaehlen nicht; ein nie gestarteter Helfer wird nach der Frist einmal gestartet; ein
    /// scheiternder Neustart wird mit Grund gemeldet. Dazu die Helfer-Ampel.
    /// </summary>
    private static void Helferschutz()
    {
        // --- Vollschutz mit Helfer ---------------------------------------------------------
        var voll = HelferschutzKern(10, helfer: true);
        Laufen(voll.Kern, voll.Uhr, TimeSpan.FromMinutes(1), kind: true);            // anmelden + vollen Schutz setzen
        Check("Vorbedingung: ehrlicher Helfer - Status ok, kein Neustart, kein Ereignis",
            voll.Melder.Liste.Last().Zustand == "ok" && voll.Starter.Aufrufe.Count == 0 &&
            voll.Kern.HelferSchutz is { Zustand: "ok", Luecken: 0 });
        voll.HelferSetzen(false);                                               // Helfer beendet
        var ereignisse = OhneHelfer(voll, Waechter.Takt);                       // ein Takt ohne Helfer
        Check($"Helfer beendet (PID fehlt in der Dienst-Prozessliste) - der naechste Takt meldet 'helfer-fehlt' ({ereignisse[0]})",
            ereignisse[0] == "helfer-fehlt");

        var gen0 = Genutzt(voll.Kern);
        OhneHelfer(voll, TimeSpan.FromSeconds(60));                             // weitere 60 s Wall-Clock
        // The window allows plus or minus 5 s around the 60 s of wall clock, because ticks do not
        // line up exactly with the start and end of the gap.
        Check($"60 s ohne Helfer zaehlen als genutzt ({Genutzt(voll.Kern) - gen0} s)",
            Genutzt(voll.Kern) - gen0 is >= 55 and <= 65);
        // Session 3 is the child's session set up by the fixture. Every restart must target it and
        // never session 0 or any other session.
        Check($"Dienst startet den Helfer in der Kindersitzung neu ({voll.Starter.Aufrufe.Count}x, Sitzungen {string.Join(",", voll.Starter.Aufrufe.Select(x => x.Session).Distinct())})",
            voll.Starter.Aufrufe.Count >= 1 && voll.Starter.Aufrufe.All(x => x.Session == 3));
        // In a gap of about 65 s, restarts spaced at least 30 s apart fit at roughly 0, 30 and 60
        // s, so two or three are accepted and a fourth would break the spacing rule.
        Check($"In 65 s Luecke hoechstens 3 Neustarts (Abstand 30 s) - {voll.Starter.Aufrufe.Count}",
            voll.Starter.Aufrufe.Count is >= 2 and <= 3);
        // The gaps between consecutive restart times. With fewer than two calls DefaultIfEmpty
        // yields the limit itself, so the minimum alone cannot fail; the next check therefore also
        // requires at least two calls.
        var abstand = voll.Starter.Aufrufe.Zip(voll.Starter.Aufrufe.Skip(1), (x, y) => y.At - x.At).DefaultIfEmpty(DienstKern.HelferNeustartAbstand).Min();
        Check($"Abstand zwischen Neustarts >= 30 s ({abstand.TotalSeconds} s)",
            voll.Starter.Aufrufe.Count >= 2 && abstand >= DienstKern.HelferNeustartAbstand);
        var hs = voll.Kern.HelferSchutz;
        // The event is counted once per outage, however many restarts happen during it.
        // LueckeSekundenHeute must already cover most of the 60 s.
        Check($"Ereignis gezaehlt (Zustand {hs.Zustand}, Luecken {hs.Luecken}, Neustarts {hs.NeustartsHeute}, seit {hs.FehltSeit:HH:mm:ss})",
            hs is { Zustand: "fehlt", Luecken: 1, FehltSeit: not null, LetzteLuecke: not null } &&
            hs.NeustartsHeute >= 1 && hs.LueckeSekundenHeute >= 55);

        voll.HelferSetzen(true);                                                // Helfer wieder gestartet
        Laufen(voll.Kern, voll.Uhr, TimeSpan.FromSeconds(20), kind: true);
        // The helper coming back clears FehltSeit and returns the state to ok, but the gap count
        // for the day must stay at 1.
        Check($"Helfer wieder da - Zustand ok, das Ereignis bleibt fuer heute stehen (Luecken {voll.Kern.HelferSchutz.Luecken})",
            voll.Kern.HelferSchutz is { Zustand: "ok", Luecken: 1, FehltSeit: null } &&
            voll.Melder.Liste.Last().Zustand == "ok");
        // Relay-Heartbeat: das Helfer-Feld traegt die Luecken
        var json = JsonSerializer.Serialize(new UpdateStatusHalter("0.4.0") { Helfer = () => voll.Kern.HelferSchutz }.Heartbeat(), ScreenTimeJson.Options);
        // The heartbeat carries a helfer object with a numeric luecken. The dashboard reads it
        // from there, so a renamed or string-typed field fails this check.
        Check($"Relay-Heartbeat traegt status.waechter.helfer mit den Luecken ({json})",
            JsonDocument.Parse(json).RootElement.TryGetProperty("helfer", out var h) &&
            h.ValueKind == JsonValueKind.Object && h.TryGetProperty("luecken", out var luecken) && luecken.GetInt32() == 1);

        // --- Immer erlaubt: der Dienst beendet das gesperrte Spiel selbst ------------------
        var harsch = HelferschutzKern(budget: 1, helfer: true);
        Laufen(harsch.Kern, harsch.Uhr, TimeSpan.FromSeconds(30), kind: true);       // Budget weg, Kind gesperrt
        harsch.HelferSetzen(false);
        // Kills from the login phase are cleared so that only kills made while the helper is
        // missing are checked.
        harsch.Prozesse.Beendet.Clear();
        OhneHelfer(harsch, TimeSpan.FromSeconds(75));
        Check($"Ohne Helfer wird das Budget verbraucht und das gesperrte Spiel vom Dienst selbst beendet ({string.Join(";", harsch.Prozesse.Beendet)})",
            harsch.Prozesse.Beendet.Contains((100, Spiel, 3)));
        // Every kill must be exactly the blocked game in the child's session. Any other process or
        // session in the list fails this check.
        Check("Dienst beendet ohne Helfer nie Schutzliste, Immer erlaubt oder Helfer-EXE",
            harsch.Prozesse.Beendet.All(x => x is (100, Spiel, 3)));

        // --- Gegenproben: die Sperre bleibt der Regler -------------------------------------
        var aus = HelferschutzKern(budget: 10, helfer: true);
        Laufen(aus.Kern, aus.Uhr, TimeSpan.FromSeconds(20), kind: true);
        // The child's session is replaced by a locked one at the same index. A locked session must
        // neither use budget nor count as an outage.
        aus.Sitzungen.Liste[1] = new WtsSitzung(3, KindSid, Aktiv: true, Gesperrt: true);  // Sitzung gesperrt
        aus.HelferSetzen(false);
        var gen1 = Genutzt(aus.Kern);
        OhneHelfer(aus, TimeSpan.FromSeconds(60));
        // 5 s of slack allows for the tick that was already running when the lock took effect.
        Check($"Gegenprobe: gesperrte Sitzung ohne Helfer zaehlt nicht ({Genutzt(aus.Kern) - gen1} s), kein Ereignis",
            Genutzt(aus.Kern) - gen1 <= 5 && aus.Kern.HelferSchutz.Luecken == 0);

        var weg = HelferschutzKern(budget: 10, helfer: true);
        Laufen(weg.Kern, weg.Uhr, TimeSpan.FromSeconds(30), kind: true);             // Helfer noch da
        weg.HelferSetzen(false);
        // 5 s stays under the 10 s grace, so no event exists yet when the logout comes.
        OhneHelfer(weg, TimeSpan.FromSeconds(5));                               // Luecke unter der Frist
        // Removing the session entry stands for logout. After that the state is 'kein-kind' and no
        // restart or event may follow.
        weg.Sitzungen.Liste.RemoveAt(1);                                                // Abmeldung vor Ablauf
        OhneHelfer(weg, TimeSpan.FromSeconds(60));
        var abgemeldet = weg.Kern.HelferSchutz;
        Check($"Abmeldung - kein Ereignis, kein Neustart (Luecken {abgemeldet.Luecken}, Neustarts {weg.Starter.Aufrufe.Count}, Zustand {abgemeldet.Zustand})",
            abgemeldet is { Luecken: 0, Zustand: "kein-kind" } && weg.Starter.Aufrufe.Count == 0);

        var keinKind = HelferschutzKern(budget: 10, helfer: false);              // Helfer fehlt von Anfang an
        // 40 s stays under the 60 s start deadline for a fresh login, so a late helper is not an
        // outage.
        OhneHelfer(keinKind, TimeSpan.FromSeconds(40));                         // 40 s nach der Anmeldung
        keinKind.HelferSetzen(true);                                            // Helfer kommt nach
        Laufen(keinKind.Kern, keinKind.Uhr, TimeSpan.FromSeconds(30), kind: true);
        Check($"Helfer kommt bei der Anmeldung nach 40 s - kein Ereignis, kein Neustart (Luecken {keinKind.Kern.HelferSchutz.Luecken}, Neustarts {keinKind.Starter.Aufrufe.Count})",
            keinKind.Kern.HelferSchutz.Luecken == 0 && keinKind.Starter.Aufrufe.Count == 0);

        var nieDa = HelferschutzKern(budget: 10, helfer: false);                 // der Helfer startet im Test nie
        OhneHelfer(nieDa, TimeSpan.FromSeconds(70));                            // Anmeldung + 70 s
        // The check treats five hours as the start of the fake clock, so At minus five hours is
        // the time since login. A helper that never appeared must not be restarted before
        // HelferStartFrist; with 70 s run that gives exactly one start.
        Check($"Nie ein Helfer in der Sitzung - nach 60 s Neustart und Ereignis (Neustarts {nieDa.Starter.Aufrufe.Count}, Luecken {nieDa.Kern.HelferSchutz.Luecken})",
            nieDa.Starter.Aufrufe.Count == 1 &&
            nieDa.Starter.Aufrufe[0].At - TimeSpan.FromHours(5) >= DienstKern.HelferStartFrist &&
            nieDa.Kern.HelferSchutz.Luecken == 1);
        // Ein scheiternder Neustart bleibt 'helfer-fehlt' und wird mit Grund gemeldet
        var neustartScheitert = HelferschutzKern(budget: 10, helfer: true);
        Laufen(neustartScheitert.Kern, neustartScheitert.Uhr, TimeSpan.FromSeconds(20), kind: true);
        // The starter throws Win32Exception(5). The tick must catch it and report the type name as
        // StartFehler instead of failing the tick.
        neustartScheitert.Starter.Wirft = new Win32Exception(5);                              // Neustart scheitert
        neustartScheitert.HelferSetzen(false);
        var meldungen = OhneHelfer(neustartScheitert, TimeSpan.FromSeconds(30));
        Check($"Neustart scheitert (Win32Exception) - Zustand bleibt 'helfer-fehlt', kein takt-fehler ({string.Join(",", meldungen.Distinct())})",
            neustartScheitert.Starter.Aufrufe.Count >= 1 && meldungen.All(x => x == "helfer-fehlt") &&
            neustartScheitert.Kern.HelferSchutz.NeustartsHeute == 0);
        Check($"Grund des gescheiterten Neustarts wird gemeldet ({neustartScheitert.Kern.HelferSchutz.StartFehler})",
            neustartScheitert.Kern.HelferSchutz.StartFehler == nameof(Win32Exception));
        // Ampel: Luecken sind Rot, und Rot macht die Gesamtampel rot (loest die Benachrichtigung aus);
        // ohne Ereignis gruen, bei alter Waechterversion Grau ohne Pflicht, offline nicht gruen
        var zweiLuecken = SchutzAmpel.HelferPruefung(
            RelayGeraetMit(new HelferSchutzStatus("ok", null, 2, 40, 2, DateTimeOffset.UtcNow.AddMinutes(-30), null), true), true, null);
        Check($"Ampel: 2 Luecken heute - Rot mit Anzahl ({zweiLuecken.Ampel}: {zweiLuecken.Text})",
            zweiLuecken.Ampel == Ampel.Rot && zweiLuecken.Text.Contains('2') && !zweiLuecken.Pflicht);
        Check("Ampel: Rot macht die Gesamtampel rot (loest die vorhandene Benachrichtigung ampel-rot aus)",
            AmpelRegel.Gesamt(new[] { new Pruefung("x", Ampel.Gruen, "", true, null), zweiLuecken }) == Ampel.Rot);
        var fehltGerade = SchutzAmpel.HelferPruefung(
            RelayGeraetMit(new HelferSchutzStatus("fehlt", DateTimeOffset.UtcNow.AddMinutes(-3), 1, 180, 3, DateTimeOffset.UtcNow.AddMinutes(-3), null), true), true, null);
        Check($"Ampel: Helfer fehlt gerade - Rot ({fehltGerade.Ampel}: {fehltGerade.Text})",
            fehltGerade.Ampel == Ampel.Rot);
        var keineLuecke = SchutzAmpel.HelferPruefung(
            RelayGeraetMit(new HelferSchutzStatus("ok", null, 0, 0, 0, null, null), true), true, null);
        Check($"Ampel Gegenprobe: keine Luecke - Gruen ({keineLuecke.Ampel})",
            keineLuecke.Ampel == Ampel.Gruen);
        var ohneFeld = SchutzAmpel.HelferPruefung(RelayGeraetMit(null, false), true, null);
        Check($"Ampel: aelterer Waechter ohne Feld - Grau, keine Pflicht ({ohneFeld.Ampel})",
            ohneFeld is { Ampel: Ampel.Grau, Pflicht: false });
        var offline = SchutzAmpel.HelferPruefung(
            RelayGeraetMit(new HelferSchutzStatus("ok", null, 0, 0, 0, null, null), true), false, null);
        // A device that is offline cannot vouch for its helper, so even a clean status comes out
        // grey.
        Check($"Ampel: Geraet offline - nicht Gruen ({offline.Ampel})",
            offline.Ampel == Ampel.Grau);
        // An anonymous object with a string where a number belongs stands for malformed relay
        // data. It must never be rated green.
        var unplausibel = SchutzAmpel.HelferPruefung(RelayGeraetMit(new { Zustand = "ok", Luecken = "viele" }, true), true, null);
        Check($"Ampel: unplausibles Feld (Relay-Daten untrusted) - nicht Gruen ({unplausibel.Ampel})",
            unplausibel.Ampel != Ampel.Gruen);
    }

    /// <summary>
    /// Robustheit des Helferschutzes: der Helfer-Start in der Kindersitzung (nur mit der Umgebung des
    /// Kindes, Umgebung und Token werden immer freigegeben, ohne Token, Kindersitzung oder EXE kein
    /// Start); Luecke, Neustarts, Neustart-Abstand und Budget ueber Mitternacht; der Zustand
    /// 'verzug' vor dem Ereignis und die Ampel dazu.
    /// </summary>
    private static void HelferschutzRobustheit()
    {
        // Ohne Umgebung des Kindes kein Start; Gegenprobe: eigene EXE, gestartet mit der
        // Umgebung des Kindes; Prozess-, Token- und Fehlstart geben Umgebung und Token frei, und ohne
        // Kindersitzung oder ohne EXE kommt es nicht zum Token
        var halter = Path.Combine(Path.GetTempPath(), $"fg-hs-review-{Environment.ProcessId}.exe");
        // A two-byte file is written so the EXE path exists on disk. Only its presence matters,
        // since the native layer is faked.
        File.WriteAllBytes(halter, [0x4D, 0x5A]);
        try
        {
            var umgebungFehl = new FakeStartNativ { UmgebungOk = false };
            // If the child's environment cannot be built, the start must fail. Falling back to the
            // service's own SYSTEM environment is not allowed.
            var umgebungFehlGestartet = new HelferStarterWindows(halter, umgebungFehl).Starten(3);
            Check($"Umgebung des Kindes nicht erstellbar - kein Start mit SYSTEM-Umgebung ({string.Join(",", umgebungFehl.Log)})",
                !umgebungFehlGestartet && umgebungFehl.Gestartet is null);
            Check("Umgebung nicht erstellbar - Token trotzdem freigegeben",
                umgebungFehl.Log.Contains("token-frei 11"));

            var fake = new FakeStartNativ();
            var gestartet = new HelferStarterWindows(halter, fake).Starten(3);
            // Only the service's own EXE may be started, with the helper switches and the child's
            // environment handle (22 in the fake).
            Check($"Gegenprobe: Start mit der Umgebung des Kindes, nur die eigene EXE ({fake.Gestartet})",
                gestartet &&
                fake.Gestartet is { } g && g.Umgebung == (IntPtr)22 && g.EigeneExe == halter && g.Args == $"\"{halter}\" --waechter-helfer --versteckt");
            // The fake's handles are 11 for the token and 22 for the environment. Both must be
            // released on success and on every failure path.
            Check($"Gegenprobe: Umgebung und Token nach dem Start freigegeben ({string.Join(",", fake.Log)})",
                fake.Log.Contains("umgebung-frei 22") && fake.Log.Contains("token-frei 11"));

            var prozFehl = new FakeStartNativ { ProzessOk = false };
            Check($"Prozessstart scheitert - false, Umgebung und Token freigegeben ({string.Join(",", prozFehl.Log)})",
                new HelferStarterWindows(halter, prozFehl).Starten(3) is false &&
                prozFehl.Log.Contains("umgebung-frei 22") && prozFehl.Log.Contains("token-frei 11"));

            var ohneToken = new FakeStartNativ { TokenOk = false };
            Check("Kein Token der Kindersitzung - kein Start",
                new HelferStarterWindows(halter, ohneToken).Starten(3) is false && ohneToken.Gestartet is null);

            var ohneZiel = new FakeStartNativ();
            // Session 0 or a missing EXE must be rejected before any native call, so the log stays
            // empty.
            Check("Sitzung 0 (Dienste) oder EXE fehlt - kein Token-Aufruf",
                new HelferStarterWindows(halter, ohneZiel).Starten(0) is false &&
                new HelferStarterWindows(halter + ".fehlt", ohneZiel).Starten(3) is false && ohneZiel.Log.Count == 0);
        }
        finally { File.Delete(halter); }

        // Neustart-Sperre und Luecke ueber Mitternacht
        var vor = HelferschutzKern(10, helfer: true);
        vor.Uhr.Wall = L("2026-11-04 23:58:30");
        // Login just before midnight, so the gap that follows crosses into the next day.
        Laufen(vor.Kern, vor.Uhr, TimeSpan.FromSeconds(30), kind: true);             // 23:58:30 anmelden, Vollschutz
        vor.HelferSetzen(false);
        OhneHelfer(vor, TimeSpan.FromSeconds(50));                              // 23:59:50 - Luecke vor Mitternacht
        var vorher = vor.Kern.HelferSchutz;
        OhneHelfer(vor, TimeSpan.FromSeconds(40));                              // 00:00:30 - weiter weg ueber Mitternacht
        var nachher = vor.Kern.HelferSchutz;
        Check($"Vorbedingung: Luecke vor Mitternacht gezaehlt (Luecken {vorher.Luecken}, {vor.Uhr.Wall:HH:mm:ss})",
            vorher is { Zustand: "fehlt", Luecken: 1 } && vorher.LueckeSekundenHeute >= 40);
        // At midnight the counters reset, but a gap still open then is counted again as one event
        // for the new day.
        Check($"Andauernde Luecke zaehlt am neuen Tag wieder als Ereignis (Luecken {nachher.Luecken}, Zustand {nachher.Zustand})",
            nachher is { Zustand: "fehlt", Luecken: 1 } && nachher.FehltSeit is not null);
        // Only the roughly 30 s after midnight count for the new day, with 5 s of tick slack
        // either way.
        Check($"Sekunden ohne Helfer beginnen am neuen Tag bei 0 ({nachher.LueckeSekundenHeute} s seit 00:00)",
            nachher.LueckeSekundenHeute is >= 25 and <= 35);
        // Restarts from before midnight are not carried over, so at most one remains after 00:00.
        Check($"Neustarts heute nur die nach Mitternacht ({nachher.NeustartsHeute})",
            nachher.NeustartsHeute is >= 0 and <= 1);
        // Neustart-Abstand >= 30 s ueber Mitternacht
        var aufrufe = vor.Starter.Aufrufe;                                           // (Session, At) je Neustart
        // The spacing check runs on all calls across midnight. The day reset must not reset the
        // restart spacing.
        var abstand = aufrufe.Zip(aufrufe.Skip(1), (x, y) => y.At - x.At).DefaultIfEmpty(DienstKern.HelferNeustartAbstand).Min();
        Check($"Neustart-Abstand 30 s gilt ueber Mitternacht ({aufrufe.Count} Neustarts, min. {abstand.TotalSeconds} s)",
            aufrufe.Count >= 2 && abstand >= DienstKern.HelferNeustartAbstand);
        // Budget am neuen Datum: die Zeit nach Mitternacht zaehlt fuer den neuen Tag als genutzt
        Check($"Zeit nach Mitternacht zaehlt fuer den neuen Tag als genutzt ({vor.Kern.Waechter.Zustand.Ledger.UsedSeconds(new DateOnly(2026, 11, 5))} s)",
            vor.Kern.Waechter.Zustand.Ledger.UsedSeconds(new DateOnly(2026, 11, 5)) >= 25);

        // andauernder Ausfall: zwei Luecken vor Mitternacht, die zweite dauert ueber Mitternacht an
        // => gestern 2 Luecken, am neuen Tag 1
        var lauf = HelferschutzKern(10, helfer: true);
        lauf.Uhr.Wall = L("2026-11-04 23:57:00");
        Laufen(lauf.Kern, lauf.Uhr, TimeSpan.FromSeconds(20), kind: true);
        lauf.HelferSetzen(false);
        OhneHelfer(lauf, TimeSpan.FromSeconds(20));                             // 23:57:40, erste Luecke
        lauf.HelferSetzen(true);
        Laufen(lauf.Kern, lauf.Uhr, TimeSpan.FromSeconds(20), kind: true);           // 23:58:00, Helfer wieder da
        lauf.HelferSetzen(false);
        // 110 s after 23:58:00 is 23:59:50. The second gap is counted before midnight and is still
        // open.
        OhneHelfer(lauf, TimeSpan.FromSeconds(110));                            // 23:59:50 - Luecke seit 23:58:00
        var zwei = lauf.Kern.HelferSchutz.Luecken;
        OhneHelfer(lauf, TimeSpan.FromSeconds(40));                             // 00:00:30 - die Luecke ueberquert Mitternacht
        // The day before ends with two gaps. The new day starts with only the gap that is still
        // open.
        Check($"Zwei Luecken gestern ({zwei}), am neuen Tag nur die andauernde ({lauf.Kern.HelferSchutz.Luecken}, {lauf.Uhr.Wall:dd. HH:mm:ss})",
            zwei == 2 && lauf.Kern.HelferSchutz is { Zustand: "fehlt", Luecken: 1 });

        // --- 'verzug' vor dem Ereignis ----------------------------------------------------
        // eine kurze Luecke bleibt 'verzug' ohne Ereignis, erst nach der Verzugszeit 'fehlt' mit Ereignis
        var ausfall = HelferschutzKern(10, helfer: true);
        Laufen(ausfall.Kern, ausfall.Uhr, TimeSpan.FromSeconds(20), kind: true);     // anmelden, Baseline
        ausfall.HelferSetzen(false);
        OhneHelfer(ausfall, TimeSpan.FromSeconds(5));                           // Luecke unter der Frist
        // FehltSeit is already set during 'verzug', so the time counted later runs from the true
        // start of the gap.
        Check($"Innerhalb der Verzugszeit (10 s) Zustand 'verzug', noch kein Ereignis ({ausfall.Kern.HelferSchutz.Zustand}, Luecken {ausfall.Kern.HelferSchutz.Luecken})",
            ausfall.Kern.HelferSchutz is { Zustand: "verzug", Luecken: 0, FehltSeit: not null });
        // 5 s plus 10 s makes 15 s, which passes the 10 s grace, so the state moves to 'fehlt' and
        // one event is counted.
        OhneHelfer(ausfall, TimeSpan.FromSeconds(10));                          // 15 s seit der Luecke >= Verzugszeit
        Check($"Nach der Verzugszeit 'fehlt' mit Ereignis ({ausfall.Kern.HelferSchutz.Zustand}, Luecken {ausfall.Kern.HelferSchutz.Luecken})",
            ausfall.Kern.HelferSchutz is { Zustand: "fehlt", Luecken: 1 });
        // Anmeldung, Helfer noch nicht da (40 s < 60 s): 'verzug', kein Ereignis
        var spaet = HelferschutzKern(10, helfer: false);
        OhneHelfer(spaet, TimeSpan.FromSeconds(40));
        Check($"Anmeldung, Helfer noch nicht da (40 s < 60 s) - 'verzug' ({spaet.Kern.HelferSchutz.Zustand})",
            spaet.Kern.HelferSchutz is { Zustand: "verzug", Luecken: 0 });
        // Ampel: 'verzug' Gelb (keine Pflicht), 'fehlt' Rot, 'verzug' nach einem Ausfall Rot,
        // unbekannter Zustand (untrusted Relay) Grau
        var v = DateTimeOffset.UtcNow;
        var fehlt = SchutzAmpel.HelferPruefung(GeraetMitHelfer(new HelferSchutzStatus("fehlt", v.AddSeconds(-15), 0, 15, 0, null, null)), true, v);
        // 'fehlt' is red even with zero counted gaps, so a current outage shows before it is
        // counted.
        Check($"Ampel: 'fehlt' ist Rot, auch kurz nach Beginn und ohne gezaehlte Luecke (fail-closed) ({fehlt.Ampel}: {fehlt.Text})",
            fehlt.Ampel == Ampel.Rot);
        var verzug = SchutzAmpel.HelferPruefung(GeraetMitHelfer(new HelferSchutzStatus("verzug", v.AddSeconds(-5), 0, 5, 0, null, null)), true, v);
        Check($"Ampel: 'verzug' (Anmeldung/Neustart laeuft) ist Gelb, keine Pflicht ({verzug.Ampel}: {verzug.Text})",
            verzug.Ampel == Ampel.Gelb && !verzug.Pflicht);
        var verzugNachAusfall = SchutzAmpel.HelferPruefung(GeraetMitHelfer(new HelferSchutzStatus("verzug", v.AddSeconds(-5), 1, 70, 1, v.AddMinutes(-20), null)), true, v);
        // A gap already counted today keeps a later 'verzug' red instead of yellow.
        Check($"Ampel: 'verzug' nach einem Ausfall heute bleibt Rot ({verzugNachAusfall.Ampel})",
            verzugNachAusfall.Ampel == Ampel.Rot);
        var unbekannt = SchutzAmpel.HelferPruefung(GeraetMitHelfer(new HelferSchutzStatus("bald", v, 0, 0, 0, null, null)), true, v);
        Check($"Ampel: unbekannter Zustand (Relay-Daten untrusted) - Grau ({unbekannt.Ampel})",
            unbekannt.Ampel == Ampel.Grau);

        // A device whose status JSON carries a newer watchdog version with the given helper
        // status, serialized the way the relay stores it.
        RelayGeraet GeraetMitHelfer(HelferSchutzStatus helfer) =>
            new RelayGeraet("dev-h1", "Jonas-PC", "windows", DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow, true, false, null,
                "0.1.0", 2, 2, "applied",
                JsonSerializer.SerializeToElement(new { Waechter = new { Version = "0.4.1", Helfer = helfer } }, ScreenTimeJson.Options), null);
    }
}
