using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    private static void Installation()
    {
        var f = new WaechterDienstTests.FakeSetup();
        var (code, log) = Setup(f, null, "/install", "/quiet", "/kind=Bratatra");
        Check("Installation Exit 0", code == 0);
        Check("EXE nach Program Files kopiert", f.Dateien.GetValueOrDefault(P.Exe) is "EXE-NEU");
        Check("Dienst: Name, Anzeigename, Beschreibung", f.DienstDef is { Name: "VELVERIOWaechter", Anzeige: "FamilyGuard Wächter", Beschreibung: var b } && b.Contains("Bildschirmzeit") && b.Contains("elterliche"));
        Check("Dienst: Startart automatisch, Neustart nach Fehler, Pfad korrekt in Anfuehrungszeichen",
            f.DienstDef is { Automatisch: true, NeustartBeiFehler: true } d && d.BinPfad == $"\"{P.Exe}\" --waechter-dienst");
        Check("Dienst gestartet", f.DienstLaeuft);

        // Uninstall-Eintrag
        const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter";
        Check("Uninstall-Eintrag: DisplayName, Version, Publisher, InstallLocation",
            f.RegistryWert(key, "DisplayName") as string == "FamilyGuard"
            && f.RegistryWert(key, "DisplayVersion") as string == "0.5.6"
            && f.RegistryWert(key, "Publisher") as string == NeuerOrdner
            && f.RegistryWert(key, "InstallLocation") as string == P.ProgrammOrdner);
        Check("Uninstall-Eintrag: UninstallString und QuietUninstallString",
            f.RegistryWert(key, "UninstallString") as string == $"\"{P.Exe}\" /uninstall"
            && f.RegistryWert(key, "QuietUninstallString") as string == $"\"{P.Exe}\" /uninstall /quiet");
        Check("Uninstall-Eintrag: NoModify/NoRepair = 1, DisplayIcon",
            f.RegistryWert(key, "NoModify") is 1 && f.RegistryWert(key, "NoRepair") is 1
            && f.RegistryWert(key, "DisplayIcon") as string == P.Exe);
        // Kein Run-Eintrag mehr: der Helfer wird vom Dienst pro Kindersitzung gestartet (0.5.5).
        Check("Kein Run-Eintrag fuer den Helfer (HKLM) mehr - der Dienst startet ihn in der Kindersitzung (0.5.5)",
            f.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "VELVERIO Waechter Helfer") == null);

        // Konfiguration, Startregel, Datenordner und Protokoll
        var kfg = WaechterKonfig.Parse(f.Dateien.GetValueOrDefault(P.Konfig) ?? "");
        Check("Konfig mit Kindkonto und SID", kfg is { KindKonto: "Bratatra", KindSid: KindSid });
        var regel = JsonSerializer.Deserialize<ScreenTimePolicy>(f.Dateien.GetValueOrDefault(Path.Combine(P.Kanal, "regel.json")) ?? "null", ScreenTimeJson.Options);
        Check("Startregel als kanal\\regel.json abgelegt (2 Std. Schultag)",
            regel != null && regel.Validate(out _) && regel.School.BudgetMinutes == 120 && regel.Weekend.BudgetMinutes == 180);
        Check("Datenordner geschuetzt (Kind nur lesen)", f.Geschuetzt.Contains(P.Daten));
        // The install log is found by file name under the logs folder, compared
        // case-insensitively. The trailing backslash stops a sibling folder that shares the name
        // prefix from matching.
        var proto = f.Dateien.Where(x => x.Key.StartsWith(P.Logs + "\\", StringComparison.OrdinalIgnoreCase) && x.Key.Contains("install"))
            .Select(x => x.Value).FirstOrDefault() ?? "";
        Check("Protokoll unter ProgramData\\VELVERIO\\logs mit Ergebnis",
            proto.Contains("ERGEBNIS: OK") && proto.Contains("Bratatra") && log.Contains("ERGEBNIS: OK"));
        // This order matters: the service may only start once its files, definition and registry
        // entries exist. Index returns a negative value for a step that never ran.
        Check("Reihenfolge: Dateien, Dienst, Registry, dann Start",
            f.Index("DateiKopieren") < f.Index("DienstEinrichten") && f.Index("DienstEinrichten") < f.Index("RegistryWertSetzen")
            && f.Index("RegistryWertSetzen") < f.Index("DienstStarten"));

        // Update ohne /fresh: gleicher Befehl, EXE getauscht, Regel der Eltern bleibt, Dienst neu gestartet
        var vorhanden = WaechterStartregel.Bratatra();
        // The stored rule is changed on purpose to 99 minutes, not the default 120. If the update
        // kept it, it still reads 99; if the update replaced it with the start rule, it would read
        // 120 again.
        vorhanden.School.BudgetMinutes = 99;
        f.Dateien[Path.Combine(P.Kanal, "regel.json")] = JsonSerializer.Serialize(vorhanden, ScreenTimeJson.Options);
        // A new EXE content on the source side lets the test see that the update copied it again.
        f.Dateien[f.EigeneExe!] = "EXE-V2";
        // Ops is cleared so that Index only sees steps from the update run.
        f.Ops.Clear();
        int code2 = Setup(f, null, "/install", "/quiet", "/kind=Bratatra").Code;
        var nachher = JsonSerializer.Deserialize<ScreenTimePolicy>(f.Dateien[Path.Combine(P.Kanal, "regel.json")]!, ScreenTimeJson.Options);
        Check("Update: Exit 0, neue EXE, Dienst laeuft wieder",
            code2 == 0 && f.Dateien[P.Exe] == "EXE-V2" && f.DienstLaeuft);
        // The service has to be stopped and the helper ended before copying, because a running EXE
        // cannot be overwritten. Both checks also require that the step happened at all (>= 0).
        Check("Update: Dienst gestoppt und Helfer beendet VOR dem Kopieren",
            f.Index("DienstStoppen") >= 0 && f.Index("DienstStoppen") < f.Index("DateiKopieren")
            && f.Index("EigeneProzesseBeenden") >= 0 && f.Index("EigeneProzesseBeenden") < f.Index("DateiKopieren"));
        Check("Update: vorhandene Regel der Eltern bleibt unveraendert", nachher!.School.BudgetMinutes == 99);

        // Aufruf aus dem Programmordner: kein Selbst-Kopieren
        var g = new WaechterDienstTests.FakeSetup();
        // The running EXE is already the installed path, so copying would copy the file onto
        // itself.
        g.EigeneExe = P.Exe;
        g.Dateien[P.Exe] = "EXE-INSTALLIERT";
        g.Ordner.Add(P.ProgrammOrdner);
        int code3 = Setup(g, null, "/install", "/quiet", "/kind=Bratatra").Code;
        Check("Aufruf aus dem Programmordner: kein Selbst-Kopieren, Exit 0",
            code3 == 0 && g.Index("DateiKopieren") < 0 && g.DienstLaeuft);

        // Bestätigung ohne /quiet: Abbruch (Exit 4, keine Änderung) und Zustimmung (installiert)
        var h = new WaechterDienstTests.FakeSetup();
        var nein = new WaechterDienstTests.FakeFrage(false);
        // When the user says no, exactly one question is asked and no operation runs. Exit 4 means
        // the user cancelled.
        Check("Ohne /quiet und ohne Bestaetigung: Exit 4, keine Aenderung",
            Setup(h, nein, "/install", "/kind=Bratatra").Code == 4 && nein.Gefragt == 1 && h.Ops.Count == 0);
        var i = new WaechterDienstTests.FakeSetup();
        var ja = new WaechterDienstTests.FakeFrage(true);
        Check("Ohne /quiet mit Bestaetigung: installiert",
            Setup(i, ja, "/install", "/kind=Bratatra").Code == 0 && ja.Gefragt == 1 && i.DienstLaeuft);
    }

    private static void Installationsfehler()
    {
        // ohne Adminrechte
        var nicht = new WaechterDienstTests.FakeSetup { IstAdmin = false };
        Check("Ohne Adminrechte: Exit 3, keine Aenderung",
            Setup(nicht, null, "/install", "/quiet", "/kind=Bratatra").Code == 3 && nicht.Ops.Count == 0);

        // Konto fehlt: nur Protokoll
        var ohneKonto = new WaechterDienstTests.FakeSetup();
        var (code, log) = Setup(ohneKonto, null, "/install", "/quiet", "/kind=Niemand");
        // NurLogs requires that the failed run wrote nothing but its log, so an unknown account
        // leaves the system untouched.
        Check("Konto fehlt: Exit 10, nur Protokoll geschrieben",
            code == 10 && NurLogs(ohneKonto) && ohneKonto.DienstDef == null && log.Contains("Niemand"));

        // Konto ist Administrator auf diesem Rechner: als Kind geschützt, würde es die Eltern aussperren.
        var alsAdmin = new WaechterDienstTests.FakeSetup();
        // If an administrator account were protected as the child, the parents would lock
        // themselves out. Exit 11 rejects it before any change.
        var (codeAdm, _) = Setup(alsAdmin, null, "/install", "/quiet", "/kind=lorrevio");
        Check("Konto ist Administrator: Exit 11, nur Protokoll geschrieben",
            codeAdm == 11 && NurLogs(alsAdmin) && alsAdmin.DienstDef == null);

        // Dienst kann nicht eingerichtet werden: kein Run-Eintrag, Fehler protokolliert
        var s = new WaechterDienstTests.FakeSetup();
        s.Fehler.Add("DienstEinrichten");
        var (code2, logS) = Setup(s, null, "/install", "/quiet", "/kind=Bratatra");
        // Exit codes 20 to 24 stand for the failing step: copy 20, service 21, registry 22, data
        // folder 23, start 24.
        Check("Dienst einrichten scheitert: Exit 21, kein Run-Eintrag, Fehler protokolliert",
            code2 == 21 && s.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "VELVERIO Waechter Helfer") == null && logS.Contains("FEHLER"));

        // Registry-Eintrag verweigert
        var s2 = new WaechterDienstTests.FakeSetup();
        s2.Fehler.Add("RegistryWertSetzen");
        // A failure while writing the registry comes before the start step, so the service must
        // not be running.
        Check("Registry scheitert: Exit 22, Dienst nicht gestartet",
            Setup(s2, null, "/install", "/quiet", "/kind=Bratatra").Code == 22 && !s2.DienstLaeuft);

        // Dienst startet nicht
        var s3 = new WaechterDienstTests.FakeSetup();
        s3.Fehler.Add("DienstStarten");
        Check("Dienststart scheitert: Exit 24",
            Setup(s3, null, "/install", "/quiet", "/kind=Bratatra").Code == 24);

        // EXE lässt sich nicht kopieren
        var s4 = new WaechterDienstTests.FakeSetup();
        s4.Fehler.Add("DateiKopieren");
        Check("Kopieren scheitert: Exit 20, kein Dienst", Setup(s4, null, "/install", "/quiet", "/kind=Bratatra").Code == 20 && s4.DienstDef == null);

        // Datenordner kann nicht geschützt werden
        var s5 = new WaechterDienstTests.FakeSetup();
        s5.Fehler.Add("DatenOrdnerSchuetzen");
        Check("Datenordner/Startregel scheitert: Exit 23, kein Dienst", Setup(s5, null, "/install", "/quiet", "/kind=Bratatra").Code == 23 && s5.DienstDef == null);

        // /install über einen LAUFENDEN Dienst. Scheitert die Installation, wird der
        // Dienst nicht gestoppt zurückgelassen: er wird wieder gestartet, der Versuch protokolliert
        // (OK bzw. FEHLER), und der Exit-Code des ursprünglichen Installationsfehlers bleibt.
        var lf1 = new WaechterDienstTests.FakeSetup();
        // The first run installs and starts the service, so the second run starts over a service
        // that is already running.
        Setup(lf1, null, "/install", "/quiet", "/kind=Bratatra");
        lf1.Fehler.Add("DateiKopieren");
        // Ops is cleared so the order checks cover only the failed second run.
        lf1.Ops.Clear();
        var (codeLf1, logLf1) = Setup(lf1, null, "/install", "/quiet", "/kind=Bratatra");
        Check("/install ueber laufenden Dienst, Kopieren scheitert: Exit 20, Dienst wieder gestartet und protokolliert",
            codeLf1 == 20 && lf1.DienstLaeuft
            && lf1.Index("DienstStoppen") >= 0 && lf1.Index("DienstStarten") > lf1.Index("DienstStoppen")
            && logLf1.Contains("OK     Dienst wieder gestartet"));
        var lf2 = new WaechterDienstTests.FakeSetup();
        Setup(lf2, null, "/install", "/quiet", "/kind=Bratatra");
        lf2.Fehler.Add("DienstEinrichten");
        lf2.Ops.Clear();
        var codeLf2 = Setup(lf2, null, "/install", "/quiet", "/kind=Bratatra").Code;
        Check("/install ueber laufenden Dienst, Dienst einrichten scheitert: Exit 21, Dienst laeuft wieder",
            codeLf2 == 21 && lf2.DienstLaeuft);
        // Kontrolle zum Test daneben: lief der Dienst vorher NICHT, bleibt er auch im Fehlerfall gestoppt
        // (Zustand wie vorher) - es wird nichts gestartet, das vorher nicht lief.
        var lf3 = new WaechterDienstTests.FakeSetup();
        Setup(lf3, null, "/install", "/quiet", "/kind=Bratatra");
        // A service that was not running before a failed install is left stopped. Only the state
        // from before the run is restored.
        lf3.DienstLaeuft = false;
        lf3.Fehler.Add("DateiKopieren");
        lf3.Ops.Clear();
        var codeLf3 = Setup(lf3, null, "/install", "/quiet", "/kind=Bratatra").Code;
        Check("Kontrolle: Dienst lief vorher NICHT -> nach Fehler auch nicht gestartet (Zustand wie vorher), Exit 20",
            codeLf3 == 20 && !lf3.DienstLaeuft && lf3.Index("DienstStarten") < 0);
        // Scheitert auch der Wiederanlauf, wird das protokolliert - der ursprüngliche Code bleibt.
        var lf4 = new WaechterDienstTests.FakeSetup();
        Setup(lf4, null, "/install", "/quiet", "/kind=Bratatra");
        lf4.Fehler.Add("DateiKopieren");
        lf4.Fehler.Add("DienstStarten");
        lf4.Ops.Clear();
        var (codeLf4, logLf4) = Setup(lf4, null, "/install", "/quiet", "/kind=Bratatra");
        // If the restart fails too, it is logged and the overall result is FEHLER. The exit code
        // still reports the first failure, 20.
        Check("Wiederanlauf scheitert selbst: Exit bleibt 20, FEHLER 'Dienst wieder gestartet' protokolliert",
            codeLf4 == 20 && logLf4.Contains("FEHLER Dienst wieder gestartet") && logLf4.Contains("ERGEBNIS: FEHLER"));
    }

    /// <summary>
    /// Runs one async state read and turns every outcome into a value or an exception, so a test
    /// fails instead of hanging. After 5 s without completion it returns a TimeoutException and
    /// leaves the task running.
    /// </summary>
    private static (string? Wert, Exception? Fehler) Oeffnen(Func<Task<string>> f)
    {
        try
        {
            var t = f();
            if (!t.Wait(5000)) return (null, new TimeoutException());
            return (t.Result, null);
        }
        catch (Exception ex) { return (null, ex is AggregateException a ? a.GetBaseException() : ex); }
    }
    /// <summary>
    /// Runs a service loop through DienstStart.Geschuetzt and records the log lines and the exit
    /// code that would be requested. The exit stays null when no code is set, which is how a
    /// regular stop is told apart from a failure.
    /// </summary>
    private static (int? Exit, List<string> Log, Exception? Fehler) Rahmen(
        Func<CancellationToken, Task> lauf, CancellationToken ct)
    {
        int? code = null;
        var log = new List<string>();
        try
        {
            // The exit code arrives through a callback rather than the return value. On a timeout
            // or an exception, whatever code was captured so far is still returned.
            if (!DienstStart.Geschuetzt(lauf, log.Add, c => code = c, ct).Wait(5000))
                return (code, log, new TimeoutException());
        }
        catch (Exception ex) { return (code, log, ex is AggregateException a ? a.GetBaseException() : ex); }
        return (code, log, null);
    }

    /// <summary>
    /// Ein Ausfall beim Lesen des Zustands (ACL-/IO-Fehler) wird nicht wie "noch nie geschrieben"
    /// behandelt: keine Ausnahme, protokolliert, nach 60 s neu versucht; ein Stopp beendet ohne Ausnahme.
    /// Außerdem endet der Dienstprozess mit Exit 1, wenn die Dienstschleife unerwartet wirft oder ohne
    /// Stopp-Anforderung endet; ein regulärer Stopp setzt keinen Exit-Code.
    /// </summary>
    private static void DienstStartFehler()
    {
        // (1) Die Zugriffsprüfung wirft einen ACL-/IO-Fehler: 60 s warten, neu versuchen, je Versuch ein Logeintrag.
        var z1 = new WaechterDienstTests.LeseVersuche();
        // The fake's lists and counter are reset before each scenario, because the same object z1
        // is reused.
        z1.log = new List<string>(); z1.warte = new List<TimeSpan>(); z1.versuche = 0;
        var (wert1, fehler1) = Oeffnen(z1.AclFehlerLesen);
        // Three attempts with two 60 s waits in between mean that each failed attempt waits
        // exactly once and logs exactly once before the next try.
        Check("Zustand wirft ACL-/IO-Fehler (CheckPrivate): keine Ausnahme, 60 s warten, neu versuchen, je Versuch ein Logeintrag",
            wert1 == "kern" && fehler1 == null && z1.versuche == 3
            && z1.warte.Count == 2 && z1.warte.All(x => x == TimeSpan.FromSeconds(60))
            && z1.log.Count(x => x.Contains("UnauthorizedAccessException")) == 2);
        // (2) Defekter Zustand, auch das Beiseitelegen scheitert: keine Ausnahme, protokolliert, nach 60 s neu.
        z1.log.Clear(); z1.warte.Clear(); z1.versuche = 0;
        var (wert2, fehler2) = Oeffnen(z1.BeiseitelegenScheitert);
        Check("Defekter Zustand, Beiseitelegen scheitert (IOException): keine Ausnahme, protokolliert, nach 60 s neu",
            wert2 == "kern" && fehler2 == null && z1.warte.Count == 1
            && z1.log.Any(x => x.Contains("beiseitelegen") && x.Contains("IOException")));
        // Kontrolle: lässt sich der defekte Zustand beiseitelegen, folgt sofort ein neuer Versuch ohne Wartezeit.
        z1.log.Clear(); z1.warte.Clear(); z1.versuche = 0; z1.gelegt = false;
        var (wert3, fehler3) = Oeffnen(z1.BeiseitegelegtLesen);
        // Only when the broken state could be set aside does the next attempt follow at once.
        // z1.versuche == 2 means the failure and the successful read.
        Check("Kontrolle: defekter Zustand beiseitegelegt -> sofort neu, ohne Wartezeit (wie bisher)",
            wert3 == "kern" && fehler3 == null && z1.gelegt && z1.versuche == 2 && z1.warte.Count == 0
            && z1.log.Any(x => x.Contains("beiseitegelegt")));
        // (3) Der Zustand bleibt defekt: keine heiße Schleife, ein Stopp beendet ohne Ausnahme mit null.
        z1.log.Clear(); z1.warte.Clear(); z1.versuche = 0;
        // StoppVersuch cancels through its own CancellationTokenSource. The finally block disposes
        // it even when the check throws.
        var z2 = new WaechterDienstTests.StoppVersuch { Versuche = z1, cts = new CancellationTokenSource() };
        try
        {
            var (wert4, fehler4) = Oeffnen(z2.DefektBisStopp);
            Check("Zustand bleibt defekt: keine heisse Schleife (je Wartezeit hoechstens 2 Versuche), Stopp beendet ohne Ausnahme mit null",
                wert4 == null && fehler4 == null && z1.warte.Count == 3 && z1.versuche <= 2 * z1.warte.Count);
        }
        finally { z2.cts?.Dispose(); }

        // Wirft die Dienstschleife unerwartet, endet der Prozess mit Exit 1, damit die Wiederherstellung
        // des SCM greift.
        var (exit1, log1, fehler5) = Rahmen(_ => throw new InvalidOperationException("unerwartet"), CancellationToken.None);
        // The service control manager only restarts the service after a non-zero exit. That is why
        // an unexpected exception has to end the process with 1.
        Check("Dienstschleife wirft unerwartet: Prozess-Ende mit Exit 1 (SCM-Wiederherstellung greift nur bei Exit != 0), Log nennt den Typ",
            exit1 == 1 && log1.Any(x => x.Contains("InvalidOperationException")));
        // Endet die Schleife ohne Stopp-Anforderung, ist das ebenfalls ein Fehler: Exit 1.
        var (exit2, log2, fehler6) = Rahmen(_ => Task.CompletedTask, CancellationToken.None);
        // A loop that completes without a stop request would leave a running process that enforces
        // nothing. It is treated as a failure.
        Check("Dienstschleife endet ohne Stopp-Anforderung: ebenfalls Exit 1 (sonst Zombie-Dienst ohne Durchsetzung)",
            exit2 == 1 && log2.Count > 0);
        // Regulärer Stopp: Abbruch, auch mit Folgefehler, setzt keinen Exit-Code.
        using (var cts = new CancellationTokenSource())
        {
            // The token is already cancelled before the run. This way the cancel exception and an
            // IOException thrown after a stop both count as a regular stop.
            cts.Cancel();
            var (exit3, _, _) = Rahmen(t => { t.ThrowIfCancellationRequested(); return Task.CompletedTask; }, cts.Token);
            var (exit4, _, f8) = Rahmen(_ => throw new IOException("beim Beenden"), cts.Token);
            Check("Kontrolle: regulaerer Stopp (Abbruch, auch mit Folgefehler beim Beenden) -> kein Prozess-Ende",
                exit3 == null && exit4 == null && f8 == null);
        }
    }
    private static void Deinstallation()
    {
        var f = new WaechterDienstTests.FakeSetup();
        Setup(f, null, "/install", "/quiet", "/kind=Bratatra");
        // A log file written by another tool is placed in the logs folder to show that
        // uninstalling keeps the whole folder.
        f.Dateien[Path.Combine(P.Logs, "applocker-plan-1.log")] = "fremdes Protokoll";
        // Ops is cleared so that the uninstall order is checked on its own.
        f.Ops.Clear();
        var (code, log) = Setup(f, null, "/uninstall", "/quiet");
        Check("Deinstallation Exit 0", code == 0 && log.Contains("ERGEBNIS: OK"));
        Check("Dienst gestoppt, dann entfernt", f.DienstDef == null && f.Index("DienstStoppen") >= 0 && f.Index("DienstStoppen") < f.Index("DienstLoeschen"));
        // Only processes of this EXE path may be ended, not processes from other programs.
        Check("Helfer-Prozesse (nur eigene EXE) beendet", f.Ops.Any(x => x == $"EigeneProzesseBeenden|{P.Exe}"));
        Check("Run-Eintrag entfernt", f.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "VELVERIO Waechter Helfer") == null);
        Check("Uninstall-Eintrag entfernt", !f.RegistrySchluesselExistiert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter"));
        Check("Programmordner und Waechter-Daten entfernt", !f.Ordner.Contains(P.ProgrammOrdner) && !f.DateiExistiert(P.Exe) && !f.Ordner.Contains(P.Daten) && !f.DateiExistiert(P.Konfig));
        Check("Protokolle (auch fremde, z. B. AppLocker) bleiben erhalten",
            f.DateiExistiert(Path.Combine(P.Logs, "applocker-plan-1.log")) && f.Dateien.Keys.Any(k => k.StartsWith(P.Logs, StringComparison.OrdinalIgnoreCase) && k.Contains("uninstall")));

        // ohne Installation: nichts zu tun, trotzdem 0
        var leer = new WaechterDienstTests.FakeSetup();
        // With nothing installed, the uninstall run is still treated as a success, so a repeated
        // uninstall does not fail.
        Check("Deinstallation ohne Installation: Exit 0", Setup(leer, null, "/uninstall", "/quiet").Code == 0);

        // die laufende EXE liegt im Programmordner: nicht verschoben, nur zum Löschen vorgemerkt
        var selbst = new WaechterDienstTests.FakeSetup();
        Setup(selbst, null, "/install", "/quiet", "/kind=Bratatra");
        // The running EXE cannot be deleted, so it is only marked for removal. Entfernt records
        // that path.
        selbst.EigeneExe = P.Exe;
        Check("Deinstallation aus dem Programmordner: laufende EXE wird verschoben/zum Loeschen vorgemerkt",
            Setup(selbst, null, "/uninstall", "/quiet").Code == 0 && selbst.Entfernt == P.Exe && !selbst.Ordner.Contains(P.ProgrammOrdner));

        // Dienst lässt sich nicht entfernen: weiterentfernen, Exit 30
        var dienst = new WaechterDienstTests.FakeSetup();
        Setup(dienst, null, "/install", "/quiet", "/kind=Bratatra");
        dienst.Fehler.Add("DienstLoeschen");
        int code2 = Setup(dienst, null, "/uninstall", "/quiet").Code;
        // A service that cannot be removed does not stop the uninstall. The remaining steps still
        // run, and exit 30 reports the problem.
        Check("Dienst entfernen scheitert: Exit 30, uebrige Schritte laufen trotzdem",
            code2 == 30 && dienst.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "VELVERIO Waechter Helfer") == null && !dienst.Ordner.Contains(P.ProgrammOrdner));

        // ohne /quiet: Abbruch nach verneinter Frage, nichts entfernt; ohne Adminrechte: Exit 3
        var bleibt = new WaechterDienstTests.FakeSetup();
        Setup(bleibt, null, "/install", "/quiet", "/kind=Bratatra");
        bleibt.Ops.Clear();
        // When the user says no to the uninstall question, nothing runs and the service keeps
        // running.
        Check("Deinstallation ohne /quiet, Abbruch -> Exit 4, nichts entfernt", Setup(bleibt, new WaechterDienstTests.FakeFrage(false), "/uninstall").Code == 4
            && bleibt.Ops.Count == 0 && bleibt.DienstLaeuft);
        var ohneAdmin = new WaechterDienstTests.FakeSetup { IstAdmin = false };
        Check("Deinstallation ohne Adminrechte -> Exit 3", Setup(ohneAdmin, null, "/uninstall", "/quiet").Code == 3 && ohneAdmin.Ops.Count == 0);
    }

    /// <summary>Eine kurze Regel: gleiches Budget an Schul- und Wochenendtagen, der Rechner ist immer erlaubt.</summary>
    private static ScreenTimePolicy KurzRegel(int budget) => new()
    {
        Version = 1,
        TimeZoneId = "Europe/Madrid",
        School = new DayRules { BudgetMinutes = budget },
        Weekend = new DayRules { BudgetMinutes = budget },
        AlwaysAllowed = ["calc.exe"],
    };

    /// <summary>Eine Meldung vom Kindkonto mit laufendem Spiel im Vordergrund, Explorer, Rechner, dem
    /// Setup-Programm und einem fremden Eintrag aus einer anderen Sitzung.</summary>
    private static HelferMeldung KindMeldung(int sitzung = 3) => new(50,
        new WaechterProzess(100, Spiel, sitzung, null),
        0L,
        [new WaechterProzess(100, Spiel, sitzung, null),
            new WaechterProzess(5, "explorer.exe", sitzung, null),
            new WaechterProzess(7, "calc.exe", sitzung, null),
            new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", sitzung, null),
            new WaechterProzess(900, "fremd.exe", 4, null)], null);

    /// <summary>Ein DienstKern über gefälschte Schnittstellen: Sitzungen (Kind in Sitzung 3), Kanal mit
    /// kurzer Regel, Melder und eine stellbare Uhr.</summary>
    private static (DienstKern Kern, Uhr Uhr, WaechterDienstTests.FakeSitzungen Sitzungen, WaechterDienstTests.FakeMelder Melder, WaechterDienstTests.FakeKanal Kanal) NeuerKern(
        int budget = 10, FakeDienstProzesse? dienst = null)
    {
        // The wall clock is fixed to 4 Nov 2026, the same day Genutzt reads from the ledger. The
        // monotonic clock starts at default so Uhr.Weiter moves both clocks forward together.
        var uhr = new Uhr { Wall = L("2026-11-04 15:00"), Mono = default };
        var sitzungen = new FakeSitzungen();
        // Only session 3 belongs to the child. Sessions 1 and 4 use another SID, so actions may
        // only ever target session 3.
        sitzungen.Liste = [new(1, AndereSid, false, false), new(3, KindSid, true, false), new(4, AndereSid, true, false)];
        var melder = new FakeMelder();
        // The rule uses the same budget on school days and weekends, so results do not depend on
        // the weekday of the fixed date.
        var kanal = new FakeKanal { Regel = new PolicyEnvelope(1, KurzRegel(budget)) };
        var kern = new DienstKern(KindKonfig, sitzungen, kanal, melder, null,
            () => uhr.Wall, () => uhr.Mono, dienst ?? new FakeDienstProzesse())
        {
            SperrseitenUrl = app => $"http://127.0.0.1:5999/s/abc/?app={app}",
        };
        return (kern, uhr, sitzungen, melder, kanal);
    }

    /// <summary>Lässt die Uhr in Takten über die Dauer laufen; je Takt eine Kindmeldung (falls Helfer) und
    /// ein Dienst-Takt, am Ende eine weitere Meldung. Liefert alle Aktionen an den Helfer.</summary>
    private static List<HelferAktion> Laufen(DienstKern k, Uhr u, TimeSpan dauer, bool kind = true, int sitzung = 3)
    {
        var alle = new List<HelferAktion>();
        // Loops over whole ticks while the elapsed time is below the duration. A duration that is
        // not a multiple of Waechter.Takt is therefore rounded up to the next tick. A zero
        // duration runs no tick and only sends the final report.
        for (var verstrichen = TimeSpan.Zero; verstrichen < dauer; verstrichen += Waechter.Takt)
        {
            u.Weiter(Waechter.Takt);
            // The report goes in before the service tick, so each tick sees foreground activity
            // that is current.
            if (kind) alle.AddRange(k.Meldung(sitzung, KindMeldung(sitzung)).Aktionen);
            k.Takt();
        }
        // One more report after the last tick picks up actions that only the final tick produced.
        if (kind) alle.AddRange(k.Meldung(sitzung, KindMeldung(sitzung)).Aktionen);
        return alle;
    }

    /// <summary>Die am 4.11.2026 genutzten Sekunden laut Zustand des Wächters.</summary>
    private static long Genutzt(DienstKern k)
        => k.Waechter.Zustand.Ledger.UsedSeconds(new DateOnly(2026, 11, 4));
}
