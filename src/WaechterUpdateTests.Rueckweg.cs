/*
 * Tests for the update path of the guard service. They cover the health marker the service writes,
 * when a heartbeat counts as accepted, the 'do not reinstall' list, cleanup while a health check
 * is pending, the status report to the parents, and how the setup behaves under /update. Each test
 * builds scratch folders or a fake setup system, calls the production classes, and reports each
 * outcome through Check. All tests share the static clock Jetzt. NichtErneutInstallieren moves
 * that clock and restores it in a finally block, so later tests see the original time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenvaRix;

// Automatische Tests für den Update-Weg des Wächter-Dienstes: Manifestprüfung,
// SHA-256, sichere Ablage, Setup-Start, Erst-Neustart-Sonderfall, Versuchszähler,
// Reserveleitung sowie die Verhaltensfälle (Marke gesund / nicht gesund /
// offline) mit angepasster Prüffrist und die Aufräumregel bis zur Gesundmeldung.
public static partial class WaechterUpdateTests
{
    // Marke schreiben (Dienst): Herzschlag angenommen UND Regel geladen. Takt-Fehler
    // (Regel nicht in Kraft) schreibt nichts, spätere Takte denselben Dienststart
    // nicht neu; ohne Update-Ordner (frische Installation) wird nichts angelegt;
    // ein Schreibfehler stoppt den Dienst nicht und wird höchstens einmal
    // protokolliert.
    static void GesundMarkeDienst()
    {
        var basis = Path.Combine(Scratch("marke"), "update");
        Directory.CreateDirectory(basis);
        var datei = Path.Combine(basis, "gesund.json");
        var log = new List<string>();
        var zeit = Jetzt;
        // State "ok" stands for a tick without error. The later cases copy this record with `with`
        // and change only Zustand.
        var gesund = new DienstStatus(
            "ok", Jetzt, 1, Jetzt, 0, 7, false);
        var policy = WaechterStartregel.Bratatra();
        var melder = new GesundMelder(basis, "0.5.0", () => zeit, log.Add);

        // Pruefen needs both an accepted heartbeat and a non-null rule. Either one alone returns
        // false and leaves no file behind.
        Check("Marke: Herzschlag angenommen, aber keine Regel geladen -> keine Marke",
            !melder.Pruefen(true, gesund, null) && !File.Exists(datei));
        Check("Marke: Regel geladen, aber kein angenommener Herzschlag -> keine Marke",
            !melder.Pruefen(false, gesund, policy) && !File.Exists(datei));
        // A state starting with "takt-fehler" and a missing status (null) are both treated as the
        // rule not being in force. The marker file still does not exist after both calls.
        Check("Marke: Takt mit Fehler (Regel nicht in Kraft) bzw. kein Takt -> keine Marke",
            !melder.Pruefen(true, gesund with { Zustand = "takt-fehler:InvalidOperationException" }, policy)
            && !melder.Pruefen(true, null, policy)
            && !File.Exists(datei));

        // This is the first call with both conditions met, so it writes the marker. Marke() reads
        // the marker back, and its time equals Jetzt because zeit has not moved yet.
        Check("Marke: Herzschlag angenommen UND Regel geladen -> Marke mit Version und Zeit, protokolliert",
            melder.Pruefen(true, gesund, policy)
            && melder.Marke() is { } direkt && direkt.Version == "0.5.0" && direkt.Zeit == Jetzt
            && log.Any(x => x.Contains("Gesund-Marke 0.5.0")));
        // The clock moves 5 minutes ahead. If Pruefen wrote again, the marker would read
        // Jetzt+5min. The check expects Pruefen to still return true but the stored time to remain
        // Jetzt.
        zeit = zeit.AddMinutes(5);
        Check("Marke: nur einmal je Dienststart (spaetere Takte schreiben nicht neu)",
            melder.Pruefen(true, gesund, policy) && melder.Marke()?.Zeit == Jetzt);

        // RegelGeladen accepts the state "helfer-fehlt" when a rule is present. It rejects
        // "keine-regel" when the rule is null, so such states decide nothing without a loaded
        // rule.
        Check("Regel geladen: auch der Zustand 'keine-regel'/'helfer-fehlt' eines Takts ohne Fehler zaehlt nur mit Regel",
            UpdateGesundheit.RegelGeladen(gesund with { Zustand = "helfer-fehlt" }, policy)
            && !UpdateGesundheit.RegelGeladen(gesund with { Zustand = "keine-regel" }, null));

        // Only the path is built; the "update" subfolder is never created. The check expects
        // Pruefen to return false and the folder to still be missing afterwards.
        var ohne = Path.Combine(Scratch("marke-ohne"), "update"); // Update-Ordner fehlt noch
        var ohneMelder = new GesundMelder(ohne, "0.5.0", () => zeit, _ => { });
        Check("Marke: ohne Update-Ordner (frische Installation) nichts geschrieben, kein Ordner angelegt (Dateirechte unveraendert)",
            !ohneMelder.Pruefen(true, gesund, policy) && !Directory.Exists(ohne));

        var kaputt = Path.Combine(Scratch("marke-fehler"), "update");
        // A directory named gesund.json occupies the target path, so replacing the marker file
        // must fail.
        Directory.CreateDirectory(Path.Combine(kaputt, "gesund.json")); // Zielname blockiert den Austausch
        var fehler = new List<string>();
        var fehlerMelder = new GesundMelder(kaputt, "0.5.0", () => zeit, fehler.Add);
        // The melder is called twice on purpose. Both calls must return false without throwing,
        // and the "nicht schreibbar" log line must appear exactly once across both.
        var erster = fehlerMelder.Pruefen(true, gesund, policy);
        var zweiter = fehlerMelder.Pruefen(true, gesund, policy);
        // Finding no *.tmp file afterwards shows that the failed write left no temporary file in
        // the folder.
        Check("Marke: Schreibfehler stoppt nichts (keine Ausnahme), einmal protokolliert, keine Restdatei",
            !erster && !zweiter && fehler.Count(x => x.Contains("nicht schreibbar")) == 1
            && !Directory.EnumerateFiles(kaputt, "*.tmp").Any());

        // Parsen returns null for malformed JSON, a version like "v0.5", null input, and text
        // inflated past about 2000 characters. The last clause is a round trip: Json() of a fresh
        // marker parses back with version 0.5.0.
        Check("Marke: kaputt / falsche Version / zu gross wird nicht gelesen",
            GesundMarke.Parsen("{kaputt") is null
            && GesundMarke.Parsen("{\"version\":\"v0.5\",\"zeit\":\"2026-11-13T09:00:00+01:00\"}") is null
            && GesundMarke.Parsen(null) is null
            && GesundMarke.Parsen("{\"version\":\"0.5.0\",\"x\":\"" + new string('x', 2000) + "\"}") is null
            && GesundMarke.Parsen(new GesundMarke("0.5.0", Jetzt).Json())
                is { Version: "0.5.0" });
    }

    // Angenommener Herzschlag bei echter Kopplung: der Relay-Kanal zählt als
    // angenommen nur bei HTTP 200.
    static async Task HerzschlagAngenommenTest()
    {
        // A null relay channel means the device is not paired, so no heartbeat can ever count as
        // accepted.
        Check("Ohne Relay-Kanal (nicht gekoppelt): kein angenommener Herzschlag",
            !UpdateGesundheit.HerzschlagAngenommen(null));

        // The check reads Item1 as the state before sending (false), Item2 as the state after
        // (true), and Item3 as a count that must be 1.
        var angenommen = await HerzschlagPruefen(HttpStatusCode.OK);
        Check($"Relay nimmt den Herzschlag an (HTTP 200): angenommen, vorher nicht ({angenommen})",
            !angenommen.Item1 && angenommen.Item2 && angenommen.Item3 == 1);

        // Both 500 and 400 leave Item2 false, so only HTTP 200 counts as accepted. Item3 is still
        // 1 in each case.
        var fehler = await HerzschlagPruefen(HttpStatusCode.InternalServerError);
        var abgewiesen = await HerzschlagPruefen(HttpStatusCode.BadRequest);
        Check($"Relay weist den Herzschlag ab (HTTP 500 / 400): nicht angenommen ({fehler}, {abgewiesen})",
            !fehler.Item2 && fehler.Item3 == 1 && !abgewiesen.Item2 && abgewiesen.Item3 == 1);
    }

    // Liste 'nicht erneut installieren': gesperrte Version wird dauerhaft übersprungen,
    // höhere Versionen laufen weiter, eine kaputte Liste sperrt nichts.
    static async Task NichtErneutInstallieren()
    {
        var payload = Payload(Neu, 200000);
        var ordner = Path.Combine(Scratch("liste"), "update");
        Directory.CreateDirectory(ordner);
        File.WriteAllText(Path.Combine(ordner, "nicht-installieren.json"),
            UpdateNichtInstallieren.MitEintrag(null, Neu, Jetzt));

        // Pruefen receives this folder as its update folder, so it reads the list written above.
        var gesperrt = await Pruefen(Manifest(Neu, DownloadUrl, payload, null, null, null),
            payload, DownloadUrl, null, null, Aktuell, null, ordner, null, null);
        // A blocked version must not reach the download: file calls stay 0. No versuche.json may
        // be created, so the attempt counter is untouched.
        Check($"Version aus der Liste 'nicht erneut installieren': uebersprungen ({gesperrt.E.Art}: {gesperrt.E.Text}), kein Download, kein Versuch verbraucht",
            gesperrt.E.Art == UpdateArt.Gesperrt
            && gesperrt.E.Text.Contains("nicht erneut installiert")
            && gesperrt.Q.DateiAufrufe == 0
            && NichtsInstalliert(gesperrt)
            && !File.Exists(Path.Combine(ordner, "versuche.json"))
            && gesperrt.Log.Any(x => x.Contains("gesperrt 0.4.0")));

        // Jetzt is shared by all tests. The finally block puts it back even if a check throws, so
        // no shifted clock leaks into other tests.
        var start = Jetzt;
        try
        {
            // 400 days lies far beyond the 6-hour attempt lock, so a block here can only come from
            // the list itself.
            Jetzt = start + TimeSpan.FromDays(400);
            var spaeter = await Pruefen(Manifest(Neu, DownloadUrl, payload, null, null, null),
                payload, DownloadUrl, null, null, Aktuell, null, ordner, null, null);
            Check("Liste gilt dauerhaft (auch nach 400 Tagen), nicht nur 6 h wie die Versuchssperre",
                spaeter.E.Art == UpdateArt.Gesperrt && spaeter.Q.DateiAufrufe == 0 && NichtsInstalliert(spaeter));
        }
        finally
        {
            Jetzt = start;
        }

        const string hoeherUrl = "https://taltavo.tech/updates/VISINVISION-Waechter-Setup-0.5.0.exe";
        var hoeherPayload = Payload("0.5.0", 200000);
        // Version 0.5.0 is not on the list. It must run the whole way through to a started setup,
        // even though 0.4.0 is blocked in the same folder.
        var hoeher = await Pruefen(Manifest("0.5.0", hoeherUrl, hoeherPayload, null, null, null),
            hoeherPayload, hoeherUrl, null, null, Aktuell, null, ordner, null, null);
        Check("Hoehere Version (0.5.0) neben der zurueckgestellten 0.4.0: wird wieder versucht, Setup gestartet",
            hoeher.E.Art == UpdateArt.Gestartet && hoeher.S.Gestartet.Count == 1);

        var kaputt = Path.Combine(Scratch("liste-kaputt"), "update");
        Directory.CreateDirectory(kaputt);
        // The list file holds invalid JSON. It must behave like an empty list rather than blocking
        // everything.
        File.WriteAllText(Path.Combine(kaputt, "nicht-installieren.json"), "{kaputt");
        var trotzKaputt = await Pruefen(Manifest(Neu, DownloadUrl, payload, null, null, null),
            payload, DownloadUrl, null, null, Aktuell, null, kaputt, null, null);
        Check("Kaputte Liste sperrt nie alle Updates: wie leer, Update startet (mit Gesundpruefung)",
            trotzKaputt.E.Art == UpdateArt.Gestartet);

        // MitEintrag takes the existing list text (null means empty) and returns new text with one
        // more entry. Nesting two calls yields a list with 0.5.0 and 0.5.1.
        var zwei = UpdateNichtInstallieren.MitEintrag(
            UpdateNichtInstallieren.MitEintrag(null, "0.5.0", Jetzt), "0.5.1", Jetzt);
        // The lookup is exact per version string. "0.5" does not match the entry "0.5.0", and
        // 0.5.2 is not found.
        Check("Liste: Eintraege bleiben erhalten, Pruefung exakt je Version",
            UpdateNichtInstallieren.Enthaelt(zwei, "0.5.0")
            && UpdateNichtInstallieren.Enthaelt(zwei, "0.5.1")
            && !UpdateNichtInstallieren.Enthaelt(zwei, "0.5.2")
            && !UpdateNichtInstallieren.Enthaelt(zwei, "0.5"));

        // The loop adds 60 entries, 0.0.0 to 0.59.0, each one minute later than the previous. With
        // a cap of 50, the oldest 10 (i = 0 to 9) drop out, so 0.10.0 remains and 0.9.0 is gone.
        var viele = Enumerable.Range(0, 60).Aggregate((string?)null,
            (s, i) => UpdateNichtInstallieren.MitEintrag(s, $"0.{i}.0", Jetzt + TimeSpan.FromMinutes(i)));
        Check("Liste: hoechstens 50 Eintraege, die neuesten bleiben",
            UpdateNichtInstallieren.Lesen(viele).Count == 50
            && UpdateNichtInstallieren.Enthaelt(viele, "0.59.0")
            && UpdateNichtInstallieren.Enthaelt(viele, "0.10.0")
            && !UpdateNichtInstallieren.Enthaelt(viele, "0.9.0"));

        // A key like "v0.5" is not a valid version, so that list has no entries. A valid entry
        // padded with 16384 extra characters is rejected as a whole. Gesperrt on a missing file
        // returns no value.
        Check("Liste: kaputter Text, fehlende Datei, ungueltige Versionen und Uebergroesse werden ignoriert",
            !UpdateNichtInstallieren.Enthaelt("{kaputt", "0.5.0")
            && !UpdateNichtInstallieren.Enthaelt(null, "0.5.0")
            && UpdateNichtInstallieren.Lesen("{\"v0.5\":\"2026-11-13T09:00:00+01:00\"}").Count == 0
            && UpdateNichtInstallieren.Lesen("{\"0.5.0\":\"2026-11-13T09:00:00+01:00\",\"p\":\"" + new string('x', 16384) + "\"}").Count == 0
            && !UpdateNichtInstallieren.Gesperrt(Path.Combine(kaputt, "fehlt.json"), "0.5.0").HasValue);
    }

    // Rückweg: während der Gesundprüfung bleibt die vorherige EXE liegen; der
    // Status meldet Ergebnisse des Setups an die Eltern.
    static void RueckwegDienst()
    {
        // gesundpruefung.json in the folder marks a health check still in progress. Every file
        // only needs to exist, so its content is a placeholder.
        var ordner = Scratch("aufraeumen-pruefung");
        var log = new List<string>();
        foreach (var name in new[] { "VELVERIO-Waechter-Setup.exe", "vorherige.exe", "gesundpruefung.json", "nicht-installieren.json", "gesund.json" })
            File.WriteAllText(Path.Combine(ordner, name), "x");

        // While the check runs, Aufraeumen must keep vorherige.exe as the way back, along with the
        // list and the marker. It removes the setup copy and logs the reason.
        UpdateDienst.Aufraeumen(ordner, log.Add, null);
        Check("Aufraeumen waehrend der Gesundpruefung des Setups: vorherige.exe bleibt (Rueckweg), Liste und Marke bleiben, Setup-Kopie weg",
            File.Exists(Path.Combine(ordner, "vorherige.exe"))
            && File.Exists(Path.Combine(ordner, "nicht-installieren.json"))
            && File.Exists(Path.Combine(ordner, "gesund.json"))
            && !File.Exists(Path.Combine(ordner, "VELVERIO-Waechter-Setup.exe"))
            && log.Any(x => x.Contains("Gesundpruefung")));

        // Deleting the health-check file ends that phase. The second cleanup run is then allowed
        // to remove the previous EXE, while the list still stays.
        File.Delete(Path.Combine(ordner, "gesundpruefung.json"));
        UpdateDienst.Aufraeumen(ordner, log.Add, null);
        Check("Nach der Gesundpruefung: vorherige.exe wird wie bisher entfernt, die Liste bleibt",
            !File.Exists(Path.Combine(ordner, "vorherige.exe"))
            && File.Exists(Path.Combine(ordner, "nicht-installieren.json")));

        // The holder is created with the running version. SetupErgebnis feeds it the result the
        // setup left behind.
        var halter = new UpdateStatusHalter("0.5.0");
        // A successful result maps to Art "installiert" with SetupOk true, and the text is passed
        // through unchanged.
        halter.SetupErgebnis(new UpdateSetupErgebnis("0.5.0", true, 0, Jetzt, "ohne Gesundmeldung, offline"));
        Check("Status: 'ohne Gesundmeldung, offline' geht mit dem Herzschlag an die Eltern (status.waechter.update)",
            halter.Aktuell is { Art: "installiert", SetupOk: true } offline
            && offline.Text.Contains("ohne Gesundmeldung, offline"));

        // A failed result with exit 27 maps to "setup-fehlgeschlagen". Ziel comes from the
        // result's version, and the exit code appears in the text.
        halter.SetupErgebnis(new UpdateSetupErgebnis("0.5.0", false, 27, Jetzt,
            "zurueckgestellt 0.5.0: keine Gesundmeldung binnen 10 Min. (Server erreichbar)"));
        Check("Status: 'zurueckgestellt 0.5.0' im bisherigen Format (setup-fehlgeschlagen, Exit 27), wie es auch 0.4.1 meldet",
            halter.Aktuell is { Art: "setup-fehlgeschlagen", SetupOk: false, Ziel: "0.5.0" } zurueck
            && zurueck.Text.Contains("zurueckgestellt 0.5.0")
            && zurueck.Text.Contains("27"));
    }

    /// <summary>
    /// These are the two parent shortcut paths built by ElternUrl with true and false. The rollback
    /// test expects exactly these to be deleted again.
    /// </summary>
    static string[] ElternVerknuepfungen => new[]
    {
        WaechterDienstTests.ElternUrl(true, "C:\\Users\\Lorrevio"),
        WaechterDienstTests.ElternUrl(false, "C:\\Users\\Lorrevio"),
    };

    /// <summary>
    /// Reads the result file the setup wrote into the fake file dictionary under the Update folder.
    /// Returns null when the setup wrote none, and otherwise deserializes it with
    /// ScreenTimeJson.Options.
    /// </summary>
    static UpdateSetupErgebnis? ErgebnisDatei(WaechterDienstTests.FakeSetup f)
    {
        var text = f.Dateien.GetValueOrDefault(Path.Combine(WaechterDienstTests.P.Update, "ergebnis.json"));
        if (text == null)
            return null;
        return JsonSerializer.Deserialize<UpdateSetupErgebnis>(text, ScreenTimeJson.Options);
    }

    /// <summary>
    /// Runs WaechterSetup against the given system with Jetzt as a fixed clock and a fixed job id.
    /// Returns the exit code and the full protocol text.
    /// </summary>
    static (int, string) SetupMit(ISetupSystem s, params string[] args)
    {
        var ausgabe = new StringWriter();
        var exit = new WaechterSetup(s, WaechterDienstTests.P, ausgabe, () => Jetzt, null, _ => { }, () => "auftrag0001")
            .Ausfuehren(args);
        // Ausgaben is a shared static list, so appends go through this lock.
        lock (Ausgaben)
            Ausgaben.Add(ausgabe.ToString());
        return (exit, ausgabe.ToString());
    }

    // Setup mit /update: Fehlerfälle mit Ergebnisdatei für den Dienst, Protokoll
    // der Versionen, Rückfall bei Fehlern und gesperrte Versionen.
    static void SetupUpdateVerhalten()
    {
        var p = WaechterDienstTests.P;
        // Every failing /update case below expects this version in the result file.
        const string version = "0.5.6";
        const string sid = "S-1-5-21-1111111111-2222222222-3333333333-1003";

        // An empty fake system has nothing installed, so /update must refuse with exit 26. It must
        // still leave a result file so the service learns the reason.
        var leer = new WaechterDienstTests.FakeSetup();
        var (exitLeer, textLeer) = Setup(leer, UpdateArgs);
        Check("/update ohne Installation: Exit 26, Protokoll nennt den Grund, Ergebnisdatei (Ok=false, Exit 26, 'keine bestehende Installation') fuer den Dienst",
            exitLeer == 26
            && textLeer.Contains("FEHLER /update: keine bestehende Installation (Dienst/EXE fehlt). ERGEBNIS: FEHLER (Exit 26)")
            && textLeer.Contains("OK     Update-Ergebnis fuer den Dienst abgelegt")
            && ErgebnisDatei(leer) is { Ok: false, Exit: 26, Text: "keine bestehende Installation", Version: version });

        var anderes = Installiert();
        anderes.Konten["Welrovel"] = new SetupKonto("Welrovel", sid, false);
        // The requested child differs from the installed one. /update refuses to switch and points
        // to a manual /install instead.
        var (exitAnderes, textAnderes) = Setup(anderes, new[] { "/install", "/quiet", "/kind=Welrovel", "/update" });
        Check("/update fuer ein anderes Kind: Exit 26, Protokoll nennt installiertes und angefragtes Kind, Ergebnis 'Kind passt nicht zur Installation'",
            exitAnderes == 26
            && textAnderes.Contains("FEHLER /update: installiert ist 'Bratatra', angefragt 'Welrovel' - Kindwechsel nur per /install von Hand. ERGEBNIS: FEHLER (Exit 26)")
            && ErgebnisDatei(anderes) is { Ok: false, Exit: 26, Text: "Kind passt nicht zur Installation" });

        // A missing config and a corrupt one behave the same way. The installed child shows as
        // '?', and the run ends with exit 26 before the service is stopped or anything is copied.
        var ohneKonfig = Installiert();
        ohneKonfig.Dateien.Remove(WaechterDienstTests.P.Konfig);
        var kaputteKonfig = Installiert();
        kaputteKonfig.Dateien[WaechterDienstTests.P.Konfig] = "{kaputt";
        var (exitOhneKonfig, textOhneKonfig) = Setup(ohneKonfig, UpdateArgs);
        var (exitKaputteKonfig, textKaputteKonfig) = Setup(kaputteKonfig, UpdateArgs);
        Check("/update ohne lesbare Konfig (fehlt / kaputt): Exit 26 mit '?' als installiertem Kind, nichts gestoppt oder kopiert",
            exitOhneKonfig == 26 && exitKaputteKonfig == 26
            && textOhneKonfig.Contains("installiert ist '?'")
            && textKaputteKonfig.Contains("installiert ist '?'")
            && ohneKonfig.Index("DienstStoppen") < 0
            && kaputteKonfig.Index("DateiKopieren") < 0);

        // A child account that does not exist ends with exit 10. A request naming an administrator
        // account ends with exit 11. In both cases the result file states the reason and the
        // service is not stopped.
        var kontoFehlt = Installiert();
        var exitKontoFehlt = Setup(kontoFehlt, new[] { "/install", "/quiet", "/kind=Niemand", "/update" }).Item1;
        var administrator = Installiert();
        var exitAdministrator = Setup(administrator, new[] { "/install", "/quiet", "/kind=Lorrevio", "/update" }).Item1;
        Check("/update: Kindkonto fehlt -> Exit 10, Administrator -> Exit 11; Ergebnisdatei nennt den Grund, nichts gestoppt",
            exitKontoFehlt == 10
            && ErgebnisDatei(kontoFehlt) is { Ok: false, Exit: 10, Text: "Kindkonto fehlt" }
            && exitAdministrator == 11
            && ErgebnisDatei(administrator) is { Ok: false, Exit: 11, Text: "Kindkonto ist Administrator" }
            && kontoFehlt.Index("DienstStoppen") < 0
            && administrator.Index("DienstStoppen") < 0);

        // The result file is written only for /update. A plain installation must leave none.
        var gewoehnlich = Installiert();
        Check("Eine gewoehnliche /install-Installation (ohne /update) schreibt keine Ergebnisdatei fuer den Dienst",
            ErgebnisDatei(gewoehnlich) is null);

        var erfolg = Installiert();
        // This is the success path: no marker was written and no server was reached, so the result
        // text reads "ohne Gesundmeldung, offline". The previous EXE is backed up under the Update
        // folder.
        var (exitErfolg, textErfolg) = Setup(erfolg, UpdateArgs);
        Check("/update: Protokoll nennt alte und neue Version; Ergebnis wird abgelegt und protokolliert; offline ohne Marke -> Ergebnistext 'ohne Gesundmeldung, offline'",
            exitErfolg == 0
            && textErfolg.Contains("Update von 0.2.0 auf " + version + "; Kopplung, Token, Regel und Zaehler bleiben unveraendert")
            && textErfolg.Contains("OK     Update-Ergebnis fuer den Dienst abgelegt")
            && textErfolg.Contains("bisherige EXE gesichert: " + Path.Combine(p.Update, "vorherige.exe"))
            && ErgebnisDatei(erfolg) is { Ok: true, Text: "ohne Gesundmeldung, offline" }
            && textErfolg.Contains("ERGEBNIS: OK (Exit 0), ohne Gesundmeldung, offline"));

        var ohneAnzeige = Installiert();
        // Removing DisplayVersion from the uninstall key makes the old version unknown, so the
        // protocol shows '?'.
        ohneAnzeige.Reg["SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\VELVERIOWaechter"].Remove("DisplayVersion");
        Check("/update ohne bisherige Anzeigeversion: Protokoll zeigt '?'",
            Setup(ohneAnzeige, UpdateArgs).Item2.Contains("Update von ? auf " + version + ";"));

        var nichtAblegbar = Installiert();
        // The fake's write now fails. Storing the result is best effort: the update still ends
        // with exit 0, and only the exception type is logged.
        nichtAblegbar.Fehler.Add("AuftragSchreiben");
        var (exitNichtAblegbar, textNichtAblegbar) = Setup(nichtAblegbar, UpdateArgs);
        Check("/update: Ergebnisdatei nicht ablegbar -> Exit bleibt 0, Protokoll nennt den Ausnahmetyp",
            exitNichtAblegbar == 0
            && textNichtAblegbar.Contains("FEHLER Update-Ergebnis nicht ablegbar: IOException"));

        var ohneKopplung = Installiert();
        // Without the token file the device is not paired. The health check is skipped, with no
        // waiting and no server queries (ServerAbfragen stays 0).
        ohneKopplung.Dateien.Remove(WaechterKopplung.TokenDatei(p));
        var (exitOhneKopplung, textOhneKopplung) = Setup(ohneKopplung, UpdateArgs);
        Check("/update ohne Kopplung: 'Gesundpruefung entfaellt: nicht mit der Familie gekoppelt', weder gewartet noch Erreichbarkeit gefragt",
            exitOhneKopplung == 0
            && textOhneKopplung.Contains("Gesundpruefung entfaellt: nicht mit der Familie gekoppelt (kein Herzschlag moeglich)")
            && !textOhneKopplung.Contains("Gesundpruefung: warte")
            && ohneKopplung.ServerAbfragen == 0);

        var ausProgramm = Installiert();
        // The setup runs from the program folder itself, so there is no EXE to replace. No backup
        // or copy happens, and the file keeps its content "EXE-V2".
        ausProgramm.EigeneExe = p.Exe;
        var (exitAusProgramm, textAusProgramm) = Setup(ausProgramm, UpdateArgs);
        Check("/update aus dem Programmordner (EXE wird nicht ersetzt): keine Sicherung, keine Kopie, 'Gesundpruefung entfaellt: keine Sicherung', Erreichbarkeit nicht gefragt",
            exitAusProgramm == 0
            && textAusProgramm.Contains("Gesundpruefung entfaellt: keine Sicherung der bisherigen Version")
            && !textAusProgramm.Contains("bisherige EXE gesichert")
            && ausProgramm.Index("DateiKopieren") < 0
            && ausProgramm.ServerAbfragen == 0
            && !textAusProgramm.Contains("Gesundpruefung: warte")
            && ausProgramm.Dateien[p.Exe] == "EXE-V2");

        var ausProgrammFehler = Installiert();
        ausProgrammFehler.EigeneExe = p.Exe;
        // The same setup also fails at the service start and ends with exit 24. The rollback has
        // no backup to restore, so it copies nothing back and only resets DisplayVersion to 0.2.0.
        ausProgrammFehler.Fehler.Add("DienstStarten");
        var (exitAusProgrammFehler, textAusProgrammFehler) = Setup(ausProgrammFehler, UpdateArgs);
        Check("/update aus dem Programmordner scheitert beim Dienststart: Exit 24, Rueckfall kopiert KEINE EXE zurueck (es gab nichts zu ersetzen), Anzeigeversion wird zurueckgesetzt",
            exitAusProgrammFehler == 24
            && textAusProgrammFehler.Contains("Rueckfall auf die bisherige Version:")
            && !textAusProgrammFehler.Contains("bisherige EXE zurueckkopiert")
            && textAusProgrammFehler.Contains("OK     DisplayVersion 0.2.0")
            && ausProgrammFehler.Index("DateiKopieren") < 0);

        var eltern = ElternVerknuepfungen;
        var rueckfall = Installiert();
        // The parent shortcuts and two child shortcuts are removed beforehand, so this run creates
        // them anew. KStart stays in place as a shortcut that already existed.
        foreach (var verknuepfung in new[] { WaechterDienstTests.KWeb, WaechterDienstTests.KDesk }.Concat(eltern))
        {
            rueckfall.Dateien.Remove(verknuepfung);
            rueckfall.Verknuepfungen.Remove(verknuepfung);
        }
        rueckfall.Fehler.Add("DienstStarten");
        var (exitRueckfall, textRueckfall) = Setup(rueckfall, UpdateArgs);
        Check("/update scheitert beim Dienststart: Exit 24, Ergebnis (Ok=false, Exit 24, 'Dienst starten'), Protokoll fuehrt Rueckfall und Abschlusszeile",
            exitRueckfall == 24
            && ErgebnisDatei(rueckfall) is { Ok: false, Exit: 24, Text: "Dienst starten" }
            && textRueckfall.Contains("ERGEBNIS: UPDATE FEHLGESCHLAGEN bei 'Dienst starten' (Exit 24), bisherige Version wiederhergestellt")
            && textRueckfall.Contains("OK     bisherige EXE zurueckkopiert")
            && textRueckfall.Contains("OK     DisplayVersion 0.2.0")
            && textRueckfall.Contains("FEHLER Dienst wieder gestartet: IOException: Testfehler DienstStarten"));
        // The rollback deletes every parent shortcut, issues no operation in the child's profile,
        // and leaves the pre-existing start-menu shortcut alone.
        Check("/update-Rueckfall: nur die in diesem Lauf NEU angelegten Verknuepfungen (Eltern-Verknuepfungen im Administratorprofil) werden entfernt, im Profil des Kindes geschieht nichts, das vorhandene Startmenue-Symbol bleibt",
            eltern.All(e => rueckfall.Ops.Contains("DateiLoeschen|" + e))
            && WaechterDienstTests.KindOps(rueckfall).Length == 0
            && !rueckfall.Ops.Contains("DateiLoeschen|" + WaechterDienstTests.KStart)
            && eltern.All(e => textRueckfall.Contains("OK     neue Verknuepfung entfernt: " + e))
            && !textRueckfall.Contains("neue Verknuepfung entfernt: " + WaechterDienstTests.KStart));
        // The protocol order is checked: the health-check file must be ended before the rollback
        // line appears.
        Check("/update-Rueckfall nach vorbereiteter Gesundpruefung: Pruefungsdatei wird beendet (Protokoll + Datei weg), und zwar vor dem Rueckfall",
            textRueckfall.Contains("OK     Gesundpruefung beendet (" + PruefungPfad + " entfernt)")
            && !rueckfall.Dateien.ContainsKey(PruefungPfad)
            && textRueckfall.IndexOf("Gesundpruefung beendet", StringComparison.Ordinal)
                < textRueckfall.IndexOf("Rueckfall auf die bisherige Version", StringComparison.Ordinal));

        // All shortcuts already exist from the previous version. A failed service start must not
        // delete any of them.
        var vorhanden = Installiert();
        vorhanden.Fehler.Add("DienstStarten");
        Setup(vorhanden, UpdateArgs);
        Check("/update-Rueckfall: schon vorhandene Verknuepfungen (aus der Vorversion) werden NIE entfernt",
            !vorhanden.Ops.Contains("DateiLoeschen|" + WaechterDienstTests.KWeb)
            && !vorhanden.Ops.Contains("DateiLoeschen|" + WaechterDienstTests.KStart)
            && !vorhanden.Ops.Contains("DateiLoeschen|" + WaechterDienstTests.KDesk));

        var vorVerknuepfungen = Installiert();
        foreach (var verknuepfung in new[] { WaechterDienstTests.KWeb, WaechterDienstTests.KStart, WaechterDienstTests.KDesk })
        {
            vorVerknuepfungen.Dateien.Remove(verknuepfung);
            vorVerknuepfungen.Verknuepfungen.Remove(verknuepfung);
        }
        // This failure hits service setup, which comes before the shortcuts, and ends with exit
        // 21. No shortcut is deleted, no health check is touched, the EXE is copied back, and the
        // result text names the failed step.
        vorVerknuepfungen.Fehler.Add("DienstEinrichten");
        var (exitVor, textVor) = Setup(vorVerknuepfungen, UpdateArgs);
        Check("/update scheitert VOR den Verknuepfungen (Dienst einrichten): Exit 21, keine Verknuepfung entfernt, keine Gesundpruefung begonnen/beendet, EXE zurueck",
            exitVor == 21
            && !vorVerknuepfungen.Ops.Any(x => x == "DateiLoeschen|" + WaechterDienstTests.KWeb
                || x == "DateiLoeschen|" + WaechterDienstTests.KStart
                || x == "DateiLoeschen|" + WaechterDienstTests.KDesk)
            && !textVor.Contains("Gesundpruefung beendet")
            && textVor.Contains("OK     bisherige EXE zurueckkopiert")
            && vorVerknuepfungen.Dateien[p.Exe] == "EXE-V2"
            && ErgebnisDatei(vorVerknuepfungen)?.Text == "Dienst VELVERIOWaechter (FamilyGuard Wächter), Startart automatisch, Neustart nach Fehler");

        var zurueckgestellt = Installiert();
        // The target version is on the 'do not reinstall' list. /update ends with exit 27, and the
        // service is neither stopped nor copied over, so it keeps running.
        zurueckgestellt.Dateien[ListePfad] = UpdateNichtInstallieren.MitEintrag(null, version, Jetzt);
        var (exitZurueck, textZurueck) = Setup(zurueckgestellt, UpdateArgs);
        Check("/update einer zurueckgestellten Version: Exit 27, Protokoll nennt Grund und weiterlaufende Version, nichts angehalten oder kopiert",
            exitZurueck == 27
            && textZurueck.Contains("FEHLER /update: zurueckgestellt " + version + ": steht in der Liste 'nicht erneut installieren' - nicht erneut installiert; bisherige Version 0.2.0 laeuft unveraendert weiter. ERGEBNIS: NICHT INSTALLIERT (Exit 27)")
            && zurueckgestellt.Index("DienstStoppen") < 0
            && zurueckgestellt.Index("DateiKopieren") < 0
            && zurueckgestellt.DienstLaeuft);
    }
}
