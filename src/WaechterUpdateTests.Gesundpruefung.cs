/*
 * Built-in checks for the setup update path against fake systems. Each case builds an installed
 * fake with Installiert, runs an update through UpdateMitUhr, and then asserts exit code, files,
 * operation order, result and log text with Check. UpdateMitUhr's optional callback receives the
 * elapsed time on each clock step, so a case can drop a health marker or inject failures at a
 * chosen moment. The cases cover the ten-minute health check and its rollback with exit 27, the
 * 'do not reinstall' list, file size limits, and ServerErreichbar against an embedded HTTP
 * handler.
 */
namespace FenvaRix;

// Eingebaute Prüfungen für Auto-Update, Gesundpruefung und WindowsSetupSystem.ServerErreichbar().

public static partial class WaechterUpdateTests
{
    // Setup-Seite: Anzeigeversion zurueck bei Zurueckstellen, Zehnminuten-Gesundpruefung
    // (Marke, Erreichbarkeit, Zurueckstellen).
    static void GesundpruefungSetup()
    {
        // P is taken from WaechterDienstTests and supplies the paths used throughout, such as
        // P.Exe for the program and P.Update for the update folder.
        var P = WaechterDienstTests.P;
        const string neu = "0.5.6";
        const string dienst = "VELVERIOWaechter";

        // The timings asserted here underlie every elapsed-time expectation below: 600 s at most,
        // polled in 15 s steps, so there are 40 polls.
        Check("Gesundpruefung: Hoechstdauer 10 Min., Abfrage alle 15 s",
            UpdateGesundheit.MaxWartezeit == TimeSpan.FromMinutes(10) && UpdateGesundheit.Abfrage == TimeSpan.FromSeconds(15));

        // Returns the position of the last occurrence of an operation in the fake's log, or -1 if
        // it never ran. This lets the order checks look at the rollback steps, which come after
        // the install steps with the same names.
        int Letzter(WaechterDienstTests.FakeSetup cd, string op) => cd.Ops.FindLastIndex(x => x == op);

        // These two fakes are assigned in cases 1 and 3 and kept outside their blocks. The
        // check-file test further down can then assert that the check file was removed after the
        // finished and offline outcomes as well.
        WaechterDienstTests.FakeSetup fertig, offline;

        { // Fall 1: fertig wie heute - Marke ab 20 s, gesehen bei der Abfrage nach 30 s
            // Assigns the same fake to both f and fertig.
            var f = fertig = Installiert();
            var l = UpdateMitUhr(f, seit =>
            {
                // The marker first exists from 20 s on. The poll at 15 s misses it and the poll at
                // 30 s sees it, which is why the expected wait is exactly 30 s.
                if (seit >= TimeSpan.FromSeconds(20)) MarkeAblegen(f, neu);   // neuer Dienst meldet sich gesund
            });
            // A successful health report must leave the new EXE in place and the display version
            // at the new value. The result must be Ok with a null text, and the log must show a
            // health report and no rollback.
            Check($"Marke der neuen Version: fertig wie heute (Exit {l.Exit}, gewartet {l.Gewartet.TotalSeconds} s), gesehen bei der naechsten Abfrage nach 30 s",
                l.Exit == 0 && f.Dateien[P.Exe] == "EXE-V3" && f.DienstLaeuft && Anzeigeversion(f) == neu && l.Gewartet == TimeSpan.FromSeconds(30)
                && l.Ergebnis is { Ok: true, Exit: 0, Text: null } && l.Ausgabe.Contains("Gesundmeldung") && !l.Ausgabe.Contains("Rueckfall"));
            // With a marker in time, reachability is never queried and the list file is never
            // created.
            Check("Marke der neuen Version: Erreichbarkeit nicht gefragt, nichts in der Liste 'nicht erneut installieren'",
                f.ServerAbfragen == 0 && !f.Dateien.ContainsKey(ListePfad));
        }
        { // Fall 2: keine Marke, Server erreichbar - zurueckgestellt wie bei einem erkannten Absturz
            var f = Installiert();
            // Setting Server makes the fake report the server as reachable. The missing marker is
            // therefore blamed on the new version and not on the network.
            f.Server = true;
            var l = UpdateMitUhr(f);       // keine Marke, kein Token
            Check($"Keine Marke binnen 10 Min., Server erreichbar: zurueckgestellt (Exit {l.Exit}), alte EXE und Anzeigeversion zurueck, Dienst laeuft",
                l.Exit == 27 && f.Dateien[P.Exe] == "EXE-V2" && f.DienstLaeuft && Anzeigeversion(f) == "0.2.0");
            // The full maximum wait runs out first. Only then is reachability asked, and only
            // once.
            Check($"Zurueckgestellt: genau 10 Min. gewartet ({l.Gewartet.TotalSeconds} s), danach Erreichbarkeit genau einmal gefragt",
                l.Gewartet == UpdateGesundheit.MaxWartezeit && f.ServerAbfragen == 1);
            // The first service start belongs to the new version. The rollback must stop the
            // service and end the helper processes after that start and before the EXE is copied
            // back, then start the service again after the copy.
            Check("Zurueckgestellt: neue Version erst angehalten (Dienst stoppen, Helfer beenden), dann EXE zurueck, dann Dienst gestartet",
                Letzter(f, "DienstStoppen|" + dienst) > f.Ops.FindIndex(x => x == "DienstStarten|" + dienst)
                && Letzter(f, "DienstStoppen|" + dienst) < Letzter(f, "DateiKopieren|" + P.Exe)
                && Letzter(f, "EigeneProzesseBeenden|" + P.Exe) > f.Ops.FindIndex(x => x == "DienstStarten|" + dienst)
                && Letzter(f, "EigeneProzesseBeenden|" + P.Exe) < Letzter(f, "DateiKopieren|" + P.Exe)
                && Letzter(f, "DienstStarten|" + dienst) > Letzter(f, "DateiKopieren|" + P.Exe));
            // The deferred result keeps Ok=false and exit 27. Its text names the deferred version,
            // so the service side can report it.
            Check("Zurueckgestellt: Ergebnis fuer den Dienst 'zurueckgestellt " + neu + "' im bisherigen Format (Ok=false, Exit 27)",
                l.Ergebnis is { Ok: false, Exit: 27 } e && e.Version == neu && e.Text is { } et && et.Contains("zurueckgestellt " + neu));
            // A rollback also adds the version to the block list, so a later update run will not
            // install it again.
            Check("Zurueckgestellt: Version steht in der Liste 'nicht erneut installieren'",
                UpdateNichtInstallieren.Enthaelt(f.Dateien.GetValueOrDefault(ListePfad), neu));
        }
        { // Fall 3: keine Marke, Server nicht erreichbar - neue Version bleibt wie heute
            // Server stays false here, so the missing marker is put down to the network and the
            // new version keeps running.
            var f = offline = Installiert();
            var l = UpdateMitUhr(f);
            // Offline still waits the full 600 s and asks once. It then keeps the new version
            // instead of rolling back.
            Check($"Keine Marke, Server nicht erreichbar: neue Version bleibt (Exit {l.Exit}), kein Zurueckstellen wegen Netzstoerung",
                l.Exit == 0 && f.Dateien[P.Exe] == "EXE-V3" && f.DienstLaeuft && Anzeigeversion(f) == neu
                && !l.Ausgabe.Contains("Rueckfall") && l.Gewartet == UpdateGesundheit.MaxWartezeit && f.ServerAbfragen == 1);
            // The offline outcome is Ok with exit 0 and its own text, and the version stays off
            // the block list.
            Check("Offline: Ergebnis 'ohne Gesundmeldung, offline' (Ok, Exit 0), Version nicht in der Liste",
                l.Ergebnis is { Ok: true, Exit: 0, Text: "ohne Gesundmeldung, offline" }
                && !UpdateNichtInstallieren.Enthaelt(f.Dateien.GetValueOrDefault(ListePfad), neu));
        }
        { // Erreichbarkeitspruefung wirft - offline, kein Absturz, kein Zurueckstellen
            var f = Installiert();
            f.Server = true;
            // Adding "ServerErreichbar" to Fehler makes that query fail. A failed query must count
            // as offline rather than reachable, even though Server is true.
            f.Fehler.Add("ServerErreichbar");
            var l = UpdateMitUhr(f);
            Check("Erreichbarkeitspruefung wirft: gilt als offline - neue Version bleibt, kein Zurueckstellen, kein Absturz",
                l.Exit == 0 && f.Dateien[P.Exe] == "EXE-V3" && l.Ergebnis is { Ok: true, Text: "ohne Gesundmeldung, offline" });
        }
        { // Marke einer anderen Version zaehlt nicht
            var f = Installiert();
            f.Server = true;
            // On every clock step the marker names the old version 0.2.0. Only a marker that
            // matches the new version counts, so this ends in rollback.
            var l = UpdateMitUhr(f, _ => MarkeAblegen(f, "0.2.0"));   // alte Version landet auf der Marke
            Check("Marke einer anderen Version (bisherige 0.2.0) zaehlt nicht: zurueckgestellt",
                l.Exit == 27 && f.Dateien[P.Exe] == "EXE-V2");
        }
        { // eine alte Marke derselben Version wird vor dem Start entfernt
            var f = Installiert();
            f.Server = true;
            // Writes a marker for the new version dated three days earlier, before the update
            // starts. Setup must delete it before starting the service, or it would look like a
            // fresh health report.
            MarkeAblegen(f, neu, Jetzt - TimeSpan.FromDays(3));   // alte Marke liegt schon da
            var l = UpdateMitUhr(f);
            // The delete must appear in the operation log and come before the first service start.
            var idxLoesch = f.Ops.FindIndex(x => x == "DateiLoeschen|" + MarkePfad);
            Check("Alte Marke derselben Version (von frueher) wird vor dem Dienststart entfernt und zaehlt nicht: zurueckgestellt",
                l.Exit == 27 && idxLoesch >= 0 && idxLoesch < f.Ops.FindIndex(x => x == "DienstStarten|" + dienst));
        }
        { // kaputte Marke: zaehlt nicht, kein Absturz
            var f = Installiert();
            f.Server = true;
            // Overwrites the marker with malformed JSON on each step. It must be ignored without
            // an exception, so the run rolls back.
            var l = UpdateMitUhr(f, _ => f.Dateien[MarkePfad] = "{kaputt");
            Check("Kaputte Marke zaehlt nicht (kein Absturz): zurueckgestellt",
                l.Exit == 27);
        }
        { // Grenzen: Marke genau bei 10:00 zaehlt noch
            var f = Installiert();
            f.Server = true;
            // The marker appears only at exactly 600 s, which is the 40th poll. The limit is
            // inclusive, so the update finishes and reachability is never asked.
            var l = UpdateMitUhr(f, seit => { if (seit >= UpdateGesundheit.MaxWartezeit) MarkeAblegen(f, neu); });
            Check("Grenze: Marke genau bei 10:00 Min. zaehlt noch -> fertig, nicht zurueckgestellt, Erreichbarkeit nicht gefragt",
                l.Exit == 0 && f.Dateien[P.Exe] == "EXE-V3" && l.Gewartet == UpdateGesundheit.MaxWartezeit && f.ServerAbfragen == 0);
        }
        { // Grenzen: Marke erst nach 10:00 - zurueckgestellt, keine Wartezeit ueber die Hoechstdauer
            var f = Installiert();
            f.Server = true;
            // The marker would appear only after 600 s. The wait stops at the limit and never runs
            // past it, so the marker is never seen.
            var l = UpdateMitUhr(f, seit => { if (seit > UpdateGesundheit.MaxWartezeit) MarkeAblegen(f, neu); });
            Check("Grenze: Marke erst nach 10:00 Min. -> zurueckgestellt, keine Wartezeit ueber die Hoechstdauer hinaus",
                l.Exit == 27 && f.Dateien[P.Exe] == "EXE-V2" && l.Gewartet == UpdateGesundheit.MaxWartezeit);
        }
        { // Pruefungsdatei und Sicherung liegen waehrend der Pruefung, die Pruefungsdatei ist nach jedem Ausgang weg
            var f = Installiert();
            f.Server = true;
            bool liegt = false, sicherung = false;
            // The |= keeps a record of whether the check file and the backup vorherige.exe existed
            // at any step during the wait, even though the check file is gone by the end.
            UpdateMitUhr(f, _ => { liegt |= f.Dateien.ContainsKey(PruefungPfad); sicherung |= f.Dateien.ContainsKey(Path.Combine(P.Update, "vorherige.exe")); });
            // Also uses the fertig and offline fakes from cases 1 and 3, so all three outcomes are
            // covered for the removal of the check file.
            Check("Waehrend der Gesundpruefung liegen update\\gesundpruefung.json und vorherige.exe; nach jedem Ausgang ist die Pruefungsdatei weg",
                liegt && sicherung && !f.Dateien.ContainsKey(PruefungPfad) && !fertig.Dateien.ContainsKey(PruefungPfad) && !offline.Dateien.ContainsKey(PruefungPfad));
        }
        { // Rueckfall scheitert (Zurueckkopieren) - neue Version laeuft weiter, Version trotzdem gesperrt
            var f = Installiert();
            f.Server = true;
            // Copy failures are switched on only from the first clock step, after the install copy
            // has already run. Only the rollback copy back to the old EXE fails.
            var l = UpdateMitUhr(f, _ => f.Fehler.Add("DateiKopieren"));
            // A failed rollback keeps the new EXE and display version. It still reports Ok=false
            // with exit 27 and a 'fehlgeschlagen' text, and it still blocks the version.
            Check("Zurueckkopieren scheitert: neue Version laeuft weiter, Anzeigeversion bleibt neu, Ergebnis 'fehlgeschlagen', Version trotzdem in der Liste",
                l.Exit == 27 && f.Dateien[P.Exe] == "EXE-V3" && f.DienstLaeuft && Anzeigeversion(f) == neu
                && l.Ergebnis is { Ok: false } r && r.Text is { } rt && rt.Contains("fehlgeschlagen")
                && UpdateNichtInstallieren.Enthaelt(f.Dateien.GetValueOrDefault(ListePfad), neu));
        }
        { // ohne Token, widerrufenes Geraet, unlesbarer Kanalstand: keine Gesundpruefung, Update bleibt wie heute
            var ohneToken = Installiert();
            ohneToken.Server = true;
            // Without the pairing token file, the device counts as not paired.
            ohneToken.Dateien.Remove(WaechterKopplung.TokenDatei(P));
            var lOhneToken = UpdateMitUhr(ohneToken);
            var widerrufen = Installiert();
            widerrufen.Server = true;
            // A channel state that marks the device as revoked.
            widerrufen.Dateien[RelayKanalPfad] = "{\"deviceId\":\"d_0123456789abcdef01234567\",\"widerrufen\":true}";
            var lWiderrufen = UpdateMitUhr(widerrufen);
            var kaputt = Installiert();
            kaputt.Server = true;
            kaputt.Dateien[RelayKanalPfad] = "{kaputt";
            var lKaputt = UpdateMitUhr(kaputt);
            // Each tuple pairs a run result (Item1) with its fake (Item2). None of the three may
            // wait or query the server, and each must keep the new EXE.
            Check("Nicht gekoppelt / widerrufen / Kanalstand kaputt: keine Gesundpruefung (nicht gewartet, nicht gefragt), neue Version bleibt wie heute",
                new[] { (lOhneToken, ohneToken), (lWiderrufen, widerrufen), (lKaputt, kaputt) }.All(x =>
                    x.Item1.Exit == 0 && x.Item1.Gewartet == TimeSpan.Zero && x.Item2.ServerAbfragen == 0 && x.Item2.Dateien[P.Exe] == "EXE-V3"
                    && x.Item1.Ausgabe.Contains("Gesundpruefung entfaellt") && !x.Item1.Ausgabe.Contains("Rueckfall")));
        }
        // Checks that setup and RelayKanalStore point at the same file name, so the revoked flag
        // written by one is read by the other.
        Check("Relay-Kanalstand: Setup liest dieselbe Datei wie RelayKanalStore",
            Path.GetFileName(new RelayKanalStore(Path.Combine(Scratch("kanalname"), "relay"), null).Datei) == "relay-kanal.json"
            && RelayKanalPfad == Path.Combine(WaechterKopplung.RelayDaten(P), "relay-kanal.json"));
        // The help text must document exit code 27.
        Check("Hilfe nennt Exit 27 (Update zurueckgestellt)", WaechterSetup.Hilfe.Contains("27 Update zurueckgestellt"));
    }

    // Rollout-Schutz im Setup - eine Version aus der Liste wird gar nicht
    // angefasst (kein Dienst angehalten, keine Datei kopiert), bisherige Version laeuft weiter.
    static void SetupPrueftListe()
    {
        var P = WaechterDienstTests.P;
        const string neu = "0.5.6";
        var f = Installiert();
        f.Server = true;
        // Builds a list containing only the new version, starting from no existing content.
        f.Dateien[ListePfad] = UpdateNichtInstallieren.MitEintrag(null, neu, Jetzt);
        var l = UpdateMitUhr(f);
        // Index below 0 means the operation never ran. A listed version is refused before any
        // service stop, file copy or registry write, and without a health check.
        Check($"Setup /update einer Version aus der Liste 'nicht erneut installieren': Exit 27 ({l.Exit}), nichts angehalten oder kopiert, bisherige Version laeuft weiter",
            l.Exit == 27 && f.Index("DienstStoppen") < 0 && f.Index("DateiKopieren") < 0 && f.Index("RegistryWertSetzen") < 0
            && f.Dateien[P.Exe] == "EXE-V2" && f.DienstLaeuft && l.Gewartet == TimeSpan.Zero && f.ServerAbfragen == 0);
        Check("Setup mit Version aus der Liste: Ergebnis 'nicht erneut installiert' fuer Dienst und Relay (Ok=false, Exit 27)",
            l.Ergebnis is { Ok: false, Exit: 27 } e && e.Version == neu && e.Text is { } et && et.Contains("nicht erneut installiert"));
        { // eine Liste mit NUR einer anderen Version stoert Setup nicht
            var g = Installiert();
            // Server is left unset here, and only 0.0.9 is blocked, so 0.5.6 must install
            // normally.
            g.Dateien[ListePfad] = UpdateNichtInstallieren.MitEintrag(null, "0.0.9", Jetzt);
            var k = UpdateMitUhr(g);
            Check("Setup: Liste mit nur einer anderen Version stoert nicht, Update laeuft normal",
                k.Exit == 0 && g.Dateien[P.Exe] == "EXE-V3");
        }
    }

    // Grenzen der Gesundpruefung, Marke ohne alte Version, Dateigroessen, Status-Text der Marke.
    static void GesundGrenzen()
    {
        var P = WaechterDienstTests.P;
        const string neu = "0.5.6";
        { // Setup-Lauf, der nicht aus dem Updateordner kommt: keine alte Version -> keine Pruefung
            var f = Installiert();
            f.Server = true;
            // When setup runs from the program folder itself, there is no backup of the previous
            // version to fall back to. The health check is then skipped and no check file is
            // written.
            f.EigeneExe = P.Exe;          // Setup laeuft aus dem Programmordner
            var l = UpdateMitUhr(f);
            Check("Ohne Sicherung der bisherigen Version (Setup laeuft aus dem Programmordner): keine Gesundpruefung, nicht gewartet",
                l.Exit == 0 && l.Gewartet == TimeSpan.Zero && f.ServerAbfragen == 0 && l.Ausgabe.Contains("keine Sicherung") && !f.Dateien.ContainsKey(PruefungPfad));
        }
        { // Kanalstand ohne Geraet oder ganz ohne Datei: nicht gekoppelt
            var f = Installiert();
            f.Server = true;
            // A channel state with no deviceId counts as not paired, the same as a missing file.
            f.Dateien[RelayKanalPfad] = "{\"widerrufen\":false}";
            var l = UpdateMitUhr(f);
            var g = Installiert();
            g.Server = true;
            g.Dateien.Remove(RelayKanalPfad);
            var l2 = UpdateMitUhr(g);
            Check("Kanalstand ohne Geraet oder ganz ohne Datei: keine Gesundpruefung (nicht gekoppelt), Exit 0",
                l.Exit == 0 && l.Gewartet == TimeSpan.Zero && l.Ausgabe.Contains("nicht mit der Familie gekoppelt")
                && l2.Exit == 0 && l2.Gewartet == TimeSpan.Zero && l2.Ausgabe.Contains("nicht mit der Familie gekoppelt"));
        }

        // Drops the closing brace, pads with spaces and puts the brace back, so the total length
        // is exactly laenge. For example, a 36-character string padded to 40 gets 4 spaces. A
        // laenge shorter than the input makes new string throw. For ASCII content, the character
        // count equals the UTF-8 byte count.
        static string Auf(string json, int laenge)     // das JSON auf genau dieses Byte auspolstern
        {
            // Leerzeichen vor der abschliessenden Klammer: JSON-Leerraum ist wie bei JsonSerializer erlaubt
            return json[..^1] + new string(' ', laenge - json.Length) + "}";
        }
        { // Gesundpruefung endet an der Marke: das Protokoll nennt die Gesundmeldung samt Laufzeit
            var f = Installiert();
            // The marker appears from 31 s on. Polls at 15 s and 30 s miss it and the 45 s poll
            // sees it, so the log must say 45 s.
            var l = UpdateMitUhr(f, seit => { if (seit >= TimeSpan.FromSeconds(31)) MarkeAblegen(f, neu); });
            Check("Protokoll: 'Gesundmeldung von " + neu + " nach 45 s' (Marke ab 31 s, Abfrage alle 15 s)",
                l.Exit == 0 && l.Ausgabe.Contains("Gesundmeldung von " + neu + " nach 45 s"));
        }
        { // Grenzen der Dateigroessen: genau der Deckel wird gelesen, ein Byte mehr nicht
            var eine = "{\"0.5.0\":\"2026-11-13T09:00:00+01:00\"}";
            // A 16384-character list is parsed with its one entry. At 16385 characters, parsing
            // yields an empty list instead of a partial read.
            Check("Liste: genau 16 KB werden gelesen, 1 Byte mehr nicht",
                UpdateNichtInstallieren.Lesen(Auf(eine, 16 * 1024)).Count == 1
                && UpdateNichtInstallieren.Lesen(Auf(eine, 16 * 1024 + 1)).Count == 0);
            var ordner = Scratch("liste-grenze");
            var datei = Path.Combine(ordner, "genau.json");
            // File.WriteAllText writes UTF-8 without a BOM by default, so each file's size in
            // bytes equals its ASCII length.
            File.WriteAllText(datei, Auf(eine, 16 * 1024));
            var zuGross = Path.Combine(ordner, "zu-gross.json");
            File.WriteAllText(zuGross, Auf(eine, 16 * 1024 + 1));
            // The same limit holds when reading from disk: the exact-size file blocks 0.5.0, and
            // the oversized file is treated as if nothing were blocked.
            Check("Pruefkette: Listendatei genau 16 KB gilt, 1 Byte mehr wird nicht gelesen (nicht gesperrt)",
                UpdateNichtInstallieren.Gesperrt(datei, "0.5.0") is {} && UpdateNichtInstallieren.Gesperrt(zuGross, "0.5.0") == null);

            // The marker limit is 1024 characters. Padding its own JSON to 1024 still parses,
            // while 1025 gives null.
            var marke = new GesundMarke("0.5.0", Jetzt).Json();
            Check("Marke: genau 1 KB wird gelesen, 1 Byte mehr nicht",
                GesundMarke.Parsen(Auf(marke, 1024)) is { Version: "0.5.0" } && GesundMarke.Parsen(Auf(marke, 1025)) == null);

            var hinweise = new List<string>();
            // The update path points into a scratch folder that is not created here. hinweise
            // collects every log hint the reporter emits.
            var melder = new GesundMelder(Path.Combine(Scratch("marke-ohne2"), "update"), "0.5.0", () => Jetzt, hinweise.Add);
            var status = new DienstStatus("ok", Jetzt, 1, Jetzt, 0L, 7, false);
            // Pruefen is called twice with the same status. The missing update folder must be
            // logged only once, not on every call.
            melder.Pruefen(true, status, WaechterStartregel.Bratatra());
            melder.Pruefen(true, status, WaechterStartregel.Bratatra());
            Check("Marke ohne Update-Ordner: einmal entschieden und protokolliert, nicht in jedem Takt",
                hinweise.Count(x => x.Contains("kein Update-Ordner")) == 1 && hinweise.Count == 1);

            var halter = new UpdateStatusHalter("0.5.0");
            // An empty hint text must produce the plain status 'Setup 0.5.0 OK' without a trailing
            // suffix.
            halter.SetupErgebnis(new UpdateSetupErgebnis("0.5.0", true, 0, Jetzt, ""));
            Check("Status: leerer Hinweis ergibt genau 'Setup 0.5.0 OK' (wie bisher)", halter.Aktuell?.Text == "Setup 0.5.0 OK");
        }
    }

    // WindowsSetupSystem.ServerErreichbar: Verhalten gegen den eingebetteten Handler.
    static void ServerPruefung()
    {
        // Each call builds a new WindowsSetupSystem whose HTTP handler answers through d, and
        // returns the ServerErreichbar result.
        bool Mit(Func<HttpRequestMessage, HttpResponseMessage> d)
            => new WindowsSetupSystem(() => new FakeHandler(d)).ServerErreichbar();
        {
            Uri? gefragt = null; HttpMethod? methode = null;
            // The handler records the request, so the check can confirm a GET to the healthz URL.
            // The && only reads gefragt after Mit has run.
            Check("Erreichbar: GET https://cockpit-server.example/healthz liefert 200",
                Mit(r => { gefragt = r.RequestUri; methode = r.Method; return new(System.Net.HttpStatusCode.OK); })
                && gefragt?.AbsoluteUri == "https://cockpit-server.example/healthz" && methode == HttpMethod.Get);
            // Of the status codes tried, only 200 counts. Other success codes such as 204 fail,
            // and a 302 to another host is not followed.
            Check("Nicht erreichbar: 503, 204 und eine Weiterleitung (302, nicht verfolgt) zaehlen nicht als erreichbar",
                !Mit(_ => new(System.Net.HttpStatusCode.ServiceUnavailable)) && !Mit(_ => new(System.Net.HttpStatusCode.NoContent))
                && !Mit(_ => { var w = new HttpResponseMessage(System.Net.HttpStatusCode.Found);
                               w.Headers.Location = new Uri("https://evil.example/healthz"); return w; }));
            // Both a connection error and a timeout, thrown as TaskCanceledException, must produce
            // false rather than an exception.
            Check("Netzfehler (keine Verbindung, Zeitlimit): nicht erreichbar, keine Ausnahme",
                !Mit(_ => throw new HttpRequestException("offline")) && !Mit(_ => throw new TaskCanceledException("Zeitlimit")));
        }
    }
}
