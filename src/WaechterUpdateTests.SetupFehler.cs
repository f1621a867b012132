/*
 * Tests for the setup and update routine of the guard service. They cover the health check after
 * an update, unreadable files, failed overwrites with their fallback, and fakes for the update
 * source and system. Each scenario builds a fresh installed fake with Installiert(), runs setup
 * with arguments and asserts through Check on the exit code, the log text, the fake's file
 * contents and its recorded operations. Path constants and helpers come from WaechterDienstTests
 * through the static import. The helpers at the end drive a range-resumed download and a relay
 * heartbeat through fake HTTP handlers, and they return what was observed rather than asserting.
 */
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using static FenvaRix.WaechterDienstTests;

namespace FenvaRix;

public static partial class WaechterUpdateTests
{
    /// <summary>
    /// Runs the health check after an update through five outcomes. The marker arrives in time; no
    /// marker with the server reachable, which rolls back with Exit 27; no marker offline, which
    /// keeps the new version; the reachability probe throws; and the restore copy fails, both on
    /// its own and together with the shortcut cleanup.
    /// </summary>
    static void SetupGesundVerhalten()
    {
        var p = P;
        const string version = "0.5.6";
        var setup = Installiert();
        // Der Lauf bekommt eine eigene Uhr; ab 20 Sekunden auf dieser Uhr legt der Schreiber
        // eine Erfolgsmarke der neuen Version ab.
        var lauf = UpdateMitUhr(setup, seit => { if (seit >= TimeSpan.FromSeconds(20)) MarkeAblegen(setup, version, null); });
        // The expectation fixes the reported time at 30 s even though the marker is written at 20
        // s. The final negated check makes sure the OK result line carries no trailing note such
        // as the offline hint.
        Check("Gesundpruefung: Marke nach 20 s -> Protokoll nennt Hoechstdauer und Version, 'Gesundmeldung ... nach 30 s', beendet die Pruefung; Abschluss ohne Zusatz",
            lauf.Ausgabe.Contains($"Gesundpruefung: warte bis 10 Min. auf die Gesundmeldung von {version} (Herzschlag vom Relay angenommen, Regel geladen)")
            && lauf.Ausgabe.Contains($"OK     Gesundmeldung von {version} nach 30 s")
            && lauf.Ausgabe.Contains($"OK     Gesundpruefung beendet ({PruefungPfad} entfernt)")
            && lauf.Ausgabe.Contains("ERGEBNIS: OK (Exit 0)")
            && !lauf.Ausgabe.Contains("(Exit 0),"));

        // The clock callback is null, so no marker ever appears. With Server set, the missing
        // marker must lead to a rollback.
        var server = Installiert(); server.Server = true;
        var zurueck = UpdateMitUhr(server, null);
        Check("Gesundpruefung: keine Marke, Server erreichbar -> Protokoll: FEHLER ..., Liste, Anhalten, Abschlusszeile 'ZURUECKGESTELLT' (Exit 27)",
            zurueck.Ausgabe.Contains($"FEHLER keine Gesundmeldung von {version} binnen 10 Min., Server erreichbar - bisherige Version wird zurueckgestellt")
            && zurueck.Ausgabe.Contains($"OK     {version} in die Liste 'nicht erneut installieren' ({ListePfad})")
            && zurueck.Ausgabe.Contains("OK     neue Version angehalten (Dienst stoppen, eigene Helfer beenden)")
            && zurueck.Ausgabe.Contains($"ERGEBNIS: UPDATE ZURUECKGESTELLT: zurueckgestellt {version}: keine Gesundmeldung binnen 10 Min. (Server erreichbar) (Exit 27)"));

        // Server keeps its default here, and the expected text shows that this counts as
        // unreachable. A missing marker then only produces a warning.
        var offline = Installiert();
        var weiter = UpdateMitUhr(offline, null);
        Check("Gesundpruefung: keine Marke, Server nicht erreichbar -> WARNUNG im Protokoll, Abschlusszeile traegt den Hinweis 'ohne Gesundmeldung, offline'",
            weiter.Ausgabe.Contains($"WARNUNG keine Gesundmeldung von {version} binnen 10 Min., Server nicht erreichbar - neue Version bleibt (kein Zurueckstellen wegen Netzstoerung)")
            && weiter.Ausgabe.Contains("ERGEBNIS: OK (Exit 0), ohne Gesundmeldung, offline"));

        var pruefausfall = Installiert();
        pruefausfall.Server = true;
        // Fehler holds the names of fake operations that should throw. "ServerErreichbar" makes
        // the reachability probe fail, and the expected text shows it fails with IOException.
        pruefausfall.Fehler.Add("ServerErreichbar");
        Check("Gesundpruefung: Erreichbarkeitspruefung wirft -> WARNUNG mit Ausnahmetyp, gilt als offline",
            UpdateMitUhr(pruefausfall, null).Ausgabe.Contains("WARNUNG Erreichbarkeit nicht pruefbar (IOException) - gilt als offline"));

        // Zurueckstellen scheitert, obwohl der Server erreichbar ist: die bisherige EXE kommt nicht
        // zurueck (Kopieren schlaegt fehl). Der Abschluss darf dann nicht 'ZURUECKGESTELLT' sagen,
        // sondern NICHT ZURUECKGESTELLT; Exit bleibt 27.
        var fehlkopie = Installiert();
        fehlkopie.Server = true;
        // The fault is added from the clock callback, that is, only after the update copy has
        // already succeeded. As a result only the later restore copy fails.
        var zurueckgestellt = UpdateMitUhr(fehlkopie, _ => fehlkopie.Fehler.Add("DateiKopieren"));
        Check("Gesundpruefung: Zurueckkopieren scheitert -> Abschlusszeile 'NICHT ZURUECKGESTELLT' mit Begruendung, Exit bleibt 27",
            zurueckgestellt.Exit == 27
            && zurueckgestellt.Ausgabe.Contains(
                $"ERGEBNIS: UPDATE NICHT ZURUECKGESTELLT: Zurueckstellen von {version} fehlgeschlagen (bisherige EXE nicht wiederhergestellt) - {version} laeuft weiter (Exit 27)"));

        // In diesem Lauf neu angelegte Verknuepfungen: beim Zurueckstellen werden sie entfernt,
        // wenn die bisherige EXE zurueckgeholt ist; scheitert das Zurueckkopieren, bleiben sie.
        // Im Kindprofil wird nie etwas geloescht.
        var mitRueckkopie = Installiert();
        mitRueckkopie.Server = true;
        // Removing the shortcuts first makes the run create them anew, so they count as created in
        // this run and are candidates for removal on rollback.
        OhneLinks(mitRueckkopie);
        var wieder = UpdateMitUhr(mitRueckkopie, null);
        var ohneRueckkopie = Installiert();
        ohneRueckkopie.Server = true;
        OhneLinks(ohneRueckkopie);
        var bleiben = UpdateMitUhr(ohneRueckkopie, _ => ohneRueckkopie.Fehler.Add("DateiKopieren"));
        // The log check uses elternLinks[0], so this list must not be empty.
        var elternLinks = ElternVerknuepfungen;
        Check("Zurueckstellen: in diesem Lauf neu angelegte Verknuepfungen werden entfernt, wenn die EXE zurueckgeholt ist - sonst bleiben sie (EXE-Rueckkopie gescheitert); im Kindprofil nie eine Operation",
            wieder.Exit == 27
            && elternLinks.All(l => mitRueckkopie.Ops.Contains($"DateiLoeschen|{l}"))
            && wieder.Ausgabe.Contains($"OK     neue Verknuepfung entfernt: {elternLinks[0]}")
            && bleiben.Exit == 27
            && !elternLinks.Any(l => ohneRueckkopie.Ops.Contains($"DateiLoeschen|{l}"))
            && bleiben.Ausgabe.Contains("FEHLER bisherige EXE zurueckkopiert: IOException: Testfehler DateiKopieren")
            && KindOps(mitRueckkopie).Length == 0 && KindOps(ohneRueckkopie).Length == 0);

        // Removes each shortcut from both the file table and the shortcut table. Otherwise the
        // fake would still report it as present.
        void OhneLinks(FakeSetup t)
        {
            foreach (var link in new[] { KWeb, KStart, KDesk }.Concat(ElternVerknuepfungen))
            {
                t.Dateien.Remove(link);
                t.Verknuepfungen.Remove(link);
            }
        }
    }

    /// <summary>
    /// Each case wraps an installed fake in LeseFehlerSetup. Its selector returns the exception to
    /// throw for a path, or null to leave that read alone. Every file is tried once with
    /// IOException and once with UnauthorizedAccessException.
    /// </summary>
    static void SetupLeseFehler()
    {
        var p = P;

        var blockiert = Installiert();
        var bl = new LeseFehlerSetup(blockiert, pfad => pfad == ListePfad ? new IOException("gesperrt") : null);
        // Exit 0 and content "EXE-V3" show the update went through, and Gelesen proves the blocked
        // list was actually read rather than skipped.
        var (r, _) = SetupMit(bl, UpdateArgs);
        Check("Setup: unlesbare Liste 'nicht erneut installieren' (IOException) sperrt nie das Update - Exit 0, neue EXE",
            r == 0 && bl.Gelesen.Contains(ListePfad) && blockiert.Dateien[p.Exe] == "EXE-V3");

        var blockiert2 = Installiert();
        var bl2 = new LeseFehlerSetup(blockiert2, pfad => pfad == ListePfad ? new UnauthorizedAccessException("kein Zugriff") : null);
        Check("Setup: dasselbe mit UnauthorizedAccessException",
            SetupMit(bl2, UpdateArgs).Item1 == 0 && blockiert2.Dateien[p.Exe] == "EXE-V3");

        var kaputt = Installiert();
        var kap = new LeseFehlerSetup(kaputt, pfad => pfad == p.Konfig ? new IOException("gesperrt") : null);
        var (r2, m2) = SetupMit(kap, UpdateArgs);
        // Index returns a negative value when no "DienstStoppen" operation was recorded. So an
        // unreadable config must abort before the service is touched.
        Check("Setup: unlesbare Konfig bei /update (IOException) -> Exit 26 mit '?' statt Absturz, nichts gestoppt",
            r2 == 26 && m2.Contains("installiert ist '?'") && kaputt.Index("DienstStoppen") < 0);

        var kaputt2 = Installiert();
        var kap2 = new LeseFehlerSetup(kaputt2, pfad => pfad == p.Konfig ? new UnauthorizedAccessException("kein Zugriff") : null);
        Check("Setup: dasselbe mit UnauthorizedAccessException",
            SetupMit(kap2, UpdateArgs).Item1 == 26);

        var kanalGesperrt = Installiert();
        var kg = new LeseFehlerSetup(kanalGesperrt, pfad => pfad == RelayKanalPfad ? new IOException("gesperrt") : null);
        var (r3, m3) = SetupMit(kg, UpdateArgs);

        var kanalWeg = Installiert();
        var kw = new LeseFehlerSetup(kanalWeg, pfad => pfad == RelayKanalPfad ? new UnauthorizedAccessException("kein Zugriff") : null);
        // ServerAbfragen staying at 0 shows that an unreadable relay channel state skips the
        // reachability probe entirely.
        Check("Setup: unlesbarer Relay-Kanalstand (IOException / UnauthorizedAccessException) -> gilt als nicht gekoppelt, keine Gesundpruefung, Update gelingt",
            r3 == 0 && m3.Contains("Gesundpruefung entfaellt: nicht mit der Familie gekoppelt")
            && SetupMit(kw, UpdateArgs).Item1 == 0
            && kanalGesperrt.ServerAbfragen == 0 && kanalWeg.ServerAbfragen == 0);

        var markeGesperrt = Installiert(); markeGesperrt.Server = true;
        var mg = new LeseFehlerSetup(markeGesperrt, pfad => pfad == MarkePfad ? new IOException("gesperrt") : null);
        var (r4, m4) = SetupMit(mg, UpdateArgs);

        var markeWeg = Installiert(); markeWeg.Server = true;
        var mw = new LeseFehlerSetup(markeWeg, pfad => pfad == MarkePfad ? new UnauthorizedAccessException("kein Zugriff") : null);
        Check("Setup: unlesbare Gesund-Marke (IOException / UnauthorizedAccessException) zaehlt nicht gesund - kein Absturz, Server erreichbar -> zurueckgestellt (Exit 27)",
            r4 == 27 && mg.Gelesen.Contains(MarkePfad) && m4.Contains("UPDATE ZURUECKGESTELLT")
            && SetupMit(mw, UpdateArgs).Item1 == 27);

        // Unlesbare Konfig bei /koppeln: der Auftrag nimmt statt '?' die neutrale Bezeichnung
        // 'Kinders PC'.
        var kopplungOhneKonfig = Installiert();
        // Dienstantwort simulates the service's answer to a pairing order; here it reports success
        // for the order's Id.
        kopplungOhneKonfig.Dienstantwort = a => new KoppelErgebnis(a.Id, true, Jetzt, "d_0123456789abcdef01234567", null);
        var blk1 = new LeseFehlerSetup(kopplungOhneKonfig, pfad => pfad == p.Konfig ? new IOException("gesperrt") : null);
        var blk1r = SetupMit(blk1, ["/koppeln=AB2C-D3EF", "/quiet"]);
        var kopplungKonfigWeg = Installiert();
        kopplungKonfigWeg.Dienstantwort = kopplungOhneKonfig.Dienstantwort;
        var blk2 = new LeseFehlerSetup(kopplungKonfigWeg,
            pfad => pfad == p.Konfig ? new UnauthorizedAccessException("kein Zugriff") : null);
        var blk2r = SetupMit(blk2, ["/koppeln=AB2C-D3EF", "/quiet"]);
        Check("Setup /koppeln: unlesbare Konfig (IOException / UnauthorizedAccessException) -> Kopplung laeuft mit dem neutralen Namen 'Kinders PC'",
            blk1r.Item1 == 0 && blk2r.Item1 == 0
            && KoppelAuftragLesen(kopplungOhneKonfig)!.Geraet == "Kinders PC"
            && KoppelAuftragLesen(kopplungKonfigWeg)!.Geraet == "Kinders PC");

        // Ergebnisdatei beim ersten Lesen gesperrt (IOException): beim naechsten Versuch gelesen.
        var kopplungErgebnisGesperrt = Installiert();
        // Only the first read of the result file fails because the counter equals 1 only then.
        // Later reads pass, and a final count of at least 2 proves a retry happened.
        var gesperrtZaehler = 0;
        var kopplungEg = new LeseFehlerSetup(kopplungErgebnisGesperrt,
            pfad => { if (pfad == WaechterKopplung.ErgebnisDatei(p) && ++gesperrtZaehler == 1) return new IOException("gesperrt"); return null; });
        kopplungErgebnisGesperrt.Dienstantwort = a => new KoppelErgebnis(a.Id, true, Jetzt, "d_0123456789abcdef01234567", null);
        var egr = SetupMit(kopplungEg, ["/koppeln=AB2C-D3EF", "/quiet"]);
        Check("Setup /koppeln: Ergebnisdatei beim ersten Lesen gesperrt (IOException) -> ignoriert, beim naechsten Versuch gelesen, Kopplung gelingt",
            egr.Item1 == 0 && gesperrtZaehler >= 2 && egr.Item2.Contains("ERGEBNIS: OK (Exit 0)"));
    }

    /// <summary>
    /// Covers failures while replacing the program file. These are a half-written target, a failing
    /// restore, a failing backup copy and a later step failing. The success path and a fresh
    /// /install are included for contrast.
    /// </summary>
    static void SetupUeberschreibenScheitert()
    {
        var p = P;
        const string version = "0.5.6";

        // 1) Ueberschreiben scheitert: eine halb kopierte EXE liegt auf dem Ziel.
        var kopierScheitert = Installiert();
        // HalbKopieren names a copy target that is left with "EXE-HALB" while the copy throws. The
        // backup "vorherige.exe" must still hold "EXE-V2" afterwards.
        kopierScheitert.HalbKopieren = p.Exe;
        var (r, m) = Setup(kopierScheitert, UpdateArgs);
        Check($"Kopieren scheitert mitten im Ueberschreiben (Ziel schon 'EXE-HALB'): Rueckfall kopiert die gesicherte EXE zurueck - bisherige EXE steht wieder da ({kopierScheitert.Dateien[p.Exe]})",
            kopierScheitert.Dateien[p.Exe] == "EXE-V2"
            && kopierScheitert.Dateien[Path.Combine(p.Update, "vorherige.exe")] == "EXE-V2");
        Check("Kopieren scheitert: Exit 20 (Dateien), Protokoll nennt den Fehler, den Rueckfall und das ehrliche Ergebnis",
            r == 20 && m.Contains($"FEHLER Programm nach {p.Exe}: IOException: Testfehler halb kopiert")
            && m.Contains("Rueckfall auf die bisherige Version:")
            && m.Contains("OK     bisherige EXE zurueckkopiert")
            && m.Contains($"(Exit {20}), bisherige Version wiederhergestellt"));
        Check("Kopieren scheitert: Anzeigeversion zurueck, Dienst wieder gestartet, Ergebnis fuer den Dienst (Ok=false, Exit 20)",
            Anzeigeversion(kopierScheitert) == "0.2.0" && kopierScheitert.DienstLaeuft
            && ErgebnisDatei(kopierScheitert) is { Ok: false, Exit: 20, Text: { } t } && t.StartsWith("Programm nach "));
        Check($"Kopieren scheitert: die neue Version wurde nie als installiert eingetragen (kein Dienst-Neustart mit halber EXE, Version {version} nicht in der Registry)",
            Anzeigeversion(kopierScheitert) != version && !m.Contains("OK     Dienst starten"));

        // 2) Sowohl Ueberschreiben als auch der Rueckfall scheitern: ehrlich FEHLER, Version bleibt.
        var beides = Installiert();
        beides.HalbKopieren = p.Exe;
        // Makes the restore copy fail too, so the target stays half-written. The expected text
        // then switches to an incomplete fallback.
        beides.RueckkopierenScheitert = true;
        var (r2, m2) = Setup(beides, UpdateArgs);
        Check("Zurueckkopieren scheitert ebenfalls: Protokoll sagt 'FEHLER bisherige EXE zurueckkopiert', NICHT 'bisherige Version wiederhergestellt', Anzeigeversion bleibt unangetastet",
            r2 == 20 && m2.Contains("FEHLER bisherige EXE zurueckkopiert: IOException: Testfehler Rueckkopieren")
            && !m2.Contains("bisherige Version wiederhergestellt")
            && m2.Contains("RUECKFALL UNVOLLSTAENDIG")
            && Anzeigeversion(beides) == "0.2.0" && beides.Dateien[p.Exe] == "EXE-HALB");
        Check("Zurueckkopieren scheitert: Ergebnis fuer den Dienst nennt den unvollstaendigen Rueckfall (Ok=false, Exit 20), der Dienst wird trotzdem wieder gestartet",
            ErgebnisDatei(beides) is { Ok: false, Exit: 20, Text: { } t2 } && t2.Contains("Rueckfall unvollstaendig")
            && beides.Ops.Contains("DienstStarten|VELVERIOWaechter"));

        // 3) Die Sicherungs-Kopie selbst scheitert: die EXE blieb unberuehrt, Exit 20, kein
        //    Zurueckkopieren versucht.
        var sicherungScheitert = Installiert();
        // The DateiKopieren fault is active from the start. The very first copy, the backup,
        // fails, so the program file is never overwritten and no restore is attempted.
        sicherungScheitert.Fehler.Add("DateiKopieren");
        var (r3, m3) = Setup(sicherungScheitert, UpdateArgs);
        Check("Sicherung scheitert (erste Kopie): Exit 20, die bisherige EXE blieb unberuehrt, kein Zurueckkopieren noetig und keins versucht",
            r3 == 20 && sicherungScheitert.Dateien[p.Exe] == "EXE-V2"
            && !m3.Contains("bisherige EXE zurueckkopiert")
            && m3.Contains("bisherige Version wiederhergestellt"));

        // 4) Erfolgspfad unveraendert.
        var gut = Installiert();
        var (r4, m4) = Setup(gut, UpdateArgs);
        Check("Erfolgreiches /update unveraendert: Exit 0, neue EXE (V3) installiert, kein Rueckfall",
            r4 == 0 && gut.Dateien[p.Exe] == "EXE-V3" && !m4.Contains("Rueckfall"));

        // 5) Folgeschritt scheitert nach dem Kopieren (Dienst starten): Rueckfall greift ebenso,
        //    die bisherige EXE wird zurueckgeholt.
        var startScheitert = Installiert();
        // A failing service start comes after the copy and yields Exit 24. The fallback must still
        // restore "EXE-V2".
        startScheitert.Fehler.Add("DienstStarten");
        var (r5, m5) = Setup(startScheitert, UpdateArgs);
        Check("Fehler in einem spaeteren Schritt (Dienst starten): weiter Rueckfall mit zurueckkopierter EXE, 'bisherige Version wiederhergestellt'",
            r5 == 24 && startScheitert.Dateien[p.Exe] == "EXE-V2"
            && m5.Contains("OK     bisherige EXE zurueckkopiert") && m5.Contains("bisherige Version wiederhergestellt"));

        // 6) Scheitern bei einer frischen /install-Kopie (nicht /update): kein Sicherungs-Rueckfall
        //    (es gibt keine), Exit 20 wie bisher.
        var frischScheitert = Installiert();
        frischScheitert.HalbKopieren = p.Exe;
        // With /install there is no backup to fall back on, so only Exit 20 and the absence of
        // fallback text are expected.
        var (r6, m6) = Setup(frischScheitert, ["/install", "/quiet", "/kind=Bratatra"]);
        Check("Frische /install-Kopie scheitert (kein /update): kein Rueckfall auf eine Sicherung (es gibt keine), Exit 20",
            r6 == 20 && !m6.Contains("Rueckfall auf die bisherige Version"));
    }

    /// <summary>
    /// Turns the validator's UpdateAbgelehnt into false and a clean pass into true. Any other
    /// exception propagates to the caller. The allowed file extension defaults to ".exe".
    /// </summary>
    internal static bool AdresseErlaubt(string u, string endung = ".exe")
    {
        try
        {
            UpdateAdresse.Pruefen(u, "waechter-updates.example", endung);
            return true;
        }
        catch (UpdateAbgelehnt)
        {
            return false;
        }
    }

    /// <summary>
    /// In-memory update source keyed by absolute URI with ordinal comparison. A missing key throws
    /// HttpRequestException("404") from both load methods.
    /// </summary>
    private sealed class FakeQuelle : IUpdateQuelle
    {
        public Dictionary<string, byte[]> Dateien = new(StringComparer.Ordinal);
        public int AbbruchNachBytes = -1; // bricht die Verbindung nach so vielen Datenbytes ab (-1: nie)
        public int NurBytes = -1;         // liefert nur diesen Teil der Datei (-1: alles)
        /// <summary>
        /// Both call counters are incremented before any failure, so failed calls are counted as
        /// well.
        /// </summary>
        public int ManifestAufrufe;
        public int DateiAufrufe;
        public Exception? ManifestFehler;
        /// <summary>
        /// Total of the bytes delivered in the normal path. The abort path writes bytes without
        /// adding them here.
        /// </summary>
        public long Angenommen;

        public Task<byte[]> ManifestLaden(Uri url, CancellationToken ct)
        {
            ManifestAufrufe++;
            // ManifestFehler takes precedence over any stored content.
            if (ManifestFehler != null) throw ManifestFehler;
            return Dateien.TryGetValue(url.AbsoluteUri, out var inhalt)
                ? Task.FromResult(inhalt) : throw new HttpRequestException("404");
        }

        public async Task DateiLaden(Uri url, Stream ziel, long maxBytes, CancellationToken ct)
        {
            DateiAufrufe++;
            if (!Dateien.TryGetValue(url.AbsoluteUri, out var inhalt)) throw new HttpRequestException("404");
            // AbbruchNachBytes and NurBytes must not exceed the file length, or AsMemory throws
            // ArgumentOutOfRangeException instead of the intended result.
            if (AbbruchNachBytes >= 0)
            {
                await ziel.WriteAsync(inhalt.AsMemory(0, AbbruchNachBytes), ct);
                throw new IOException("Verbindung abgebrochen");
            }
            var ende = NurBytes >= 0 ? NurBytes : inhalt.Length;
            // Writes in blocks of 65536 bytes. For example, NurBytes 100000 gives blocks of 65536
            // and 34464, and Angenommen ends at 100000.
            for (var pos = 0; pos < ende; pos += 65536)
            {
                var n = Math.Min(65536, ende - pos);
                await ziel.WriteAsync(inhalt.AsMemory(pos, n), ct);
                Angenommen += n;
            }
        }
    }
    /// <summary>
    /// Records how the updater drives the system: folder preparations, version queries and setup
    /// launches. It creates the update folder on disk when asked.
    /// </summary>
    private sealed class FakeSystem : IUpdateSystem
    {
        string ordner;
        public int Vorbereitet;
        public List<(string Exe, string[] Args, string Sha)> Gestartet;
        public List<string> Abgefragt;
        public Func<string, string>? Version;

        public FakeSystem(string ordner) { this.ordner = ordner; Gestartet = []; Abgefragt = []; }

        public string UpdateOrdner => ordner;
        public void OrdnerVorbereiten() { Vorbereitet++; Directory.CreateDirectory(ordner); }
        /// <summary>
        /// Version overrides the answer when set; otherwise Kopfversion reads the version from the
        /// file itself.
        /// </summary>
        public string VersionAbfragen(string exe) { Abgefragt.Add(exe); return Version == null ? Kopfversion(exe) : Version(exe); }
        /// <summary>
        /// The args are copied and the file bytes are hashed at launch time. Tests can therefore
        /// tell which content was started even if the file changes afterwards.
        /// </summary>
        public void SetupStarten(string exe, IReadOnlyList<string> args) => Gestartet.Add((exe, args.ToArray(), Sha(File.ReadAllBytes(exe))));
    }

    private sealed partial record Lauf(
        UpdateErgebnis E,
        FakeQuelle Q,
        FakeSystem S,
        List<string> Log,
        string Ordner);

    // ---------------------------------------------------------------------
    // Fortsetzung per Range: laedt ueber HttpUpdateQuelle.DateiFortsetzen mit
    // einem Fake-Haendler und liefert die gesendeten Range-Koepfe, den vom
    // Server gemeldeten Startwert, die geschriebenen Bytes und ob ein Fehler
    // (UpdateAbgelehnt, HttpRequestException, IOException) auftrat.
    // ---------------------------------------------------------------------

    internal static async Task<(List<string> Anfragen, long Beginn, byte[] Datei, bool Fehler)> FortsetzenLaden(
        Func<HttpRequestMessage, HttpResponseMessage> f, long ab, long max)
    {
        var anfragen = new List<string>();
        // Stays -1 if the source never calls the stream factory, for example when the request
        // fails before any data.
        long beginn = -1;
        var ms = new MemoryStream();
        var fehler = false;
        using var quelle = new HttpUpdateQuelle(new FakeHandler(r =>
        {
            // Records every request's Range header; a request without one is recorded as null.
            anfragen.Add(r.Headers.Range?.ToString());
            return f(r);
        }));
        try
        {
            // The factory receives the start offset the source settled on, stores it in beginn and
            // hands back the memory stream that collects the written bytes.
            await quelle.DateiFortsetzen(new Uri(DownloadUrl), ab,
                v => { beginn = v; return ms; }, max, CancellationToken.None);
        }
        catch (Exception ex) when (ex is UpdateAbgelehnt or HttpRequestException or IOException)
        {
            fehler = true;
        }
        return (anfragen, beginn, ms.ToArray(), fehler);
    }

    // ---------------------------------------------------------------------
    // Herzschlag ueber den Relay-Kanal: liefert, ob der Herzschlag vor und
    // nach einem Zyklus als angenommen gilt, und die Zahl der Anfragen an
    // /heartbeat.
    // ---------------------------------------------------------------------

    internal static async Task<(bool Vorher, bool Nachher, int Anforderungen)> HerzschlagPruefen(HttpStatusCode herzschlag)
    {
        var scratch = Scratch("herzschlag");
        var relayPfad = Path.Combine(scratch, "relay");
        // The address is never contacted, because the HttpClient passed to the channel sends
        // everything through the fake handler.
        var adresse = new Uri("http://127.0.0.1:9/");
        // Stores a channel state with relay address and ids, so the channel opens as an already
        // paired device.
        new RelayKanalStore(relayPfad).Speichern(new RelayKanalZustand
        {
            RelayUrl = adresse.AbsoluteUri,
            DeviceId = "d_0123456789abcdef01234567", FamilyId = "f_" + new string('0', 24),
        });
        var tokens = new SpeicherGeraeteToken();
        // Stores the device token under the same device id that the channel state carries.
        tokens.Schreiben("d_0123456789abcdef01234567", "vdt_test-token-rueckfall");
        var anforderungen = 0;
        var handler = new FakeHandler(r =>
        {
            if (!r.RequestUri!.AbsolutePath.EndsWith("/heartbeat", StringComparison.Ordinal))
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            anforderungen++;
            return new HttpResponseMessage(herzschlag)
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json"),
            };
        });
        // Der Haendler beantwortet /heartbeat mit dem vorgegebenen Status, alles andere mit 204.
        await using var datenzugriff = RelayPolicyChannel.Oeffnen(
            new RelayKanalOptionen(adresse, relayPfad, "kind"), tokens,
            new HttpClient(handler) { BaseAddress = adresse });
        // Sampled before any cycle has run. The second sample after one cycle shows whether the
        // handler's status changed the result.
        var vorher = UpdateGesundheit.HerzschlagAngenommen(datenzugriff);
        await datenzugriff.EinZyklusAsync(CancellationToken.None);
        return (vorher, UpdateGesundheit.HerzschlagAngenommen(datenzugriff), anforderungen);
    }

}
