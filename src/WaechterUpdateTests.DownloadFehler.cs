/*
 * Tests how the watcher's self-update copes with failed downloads and repeated attempts, and
 * checks the check schedule, the update source setting, the service-side status, cleanup and
 * folder permissions, plus helpers that run the setup against fakes. Most update tests call
 * Pruefen with a manifest, the payload, the download URL and optionally a callback that configures
 * the fake server; they then read the result's E, S, Q and Ordner members and pass the outcome to
 * Check. The static clock Jetzt is shared by all tests, and Versuchssperre moves it forward and
 * must restore it. Setup output goes into the shared Ausgaben list under a lock.
 */
using FenvaRix;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using static FenvaRix.WaechterDienstTests;
using static FenvaRix.WaechterSignaturTests;

namespace FenvaRix;

public static partial class WaechterUpdateTests
{
    /// <summary>
    /// Download-Fehler: abgeschnittener oder abgebrochener Download, unerreichbares Manifest,
    /// Server liefert mehr als angekuendigt.
    /// </summary>
    private static async Task DownloadFehler()
    {
        // The manifest is built from these same bytes, so size and hash match and only the fake
        // transport is changed in each case.
        var bytes = Payload(Neu);
        // The server sends only half of the payload and then ends the stream normally. The
        // expected result is Abgelehnt, not Fehler, so the short file counts as invalid content
        // rather than a transport failure.
        var halb = await Pruefen(Manifest(Neu, DownloadUrl, bytes), bytes, DownloadUrl, q => q.NurBytes = bytes.Length / 2);
        Check("Abgeschnittener Download (halbe Datei, sauberes Ende): abgelehnt, Teil-Datei geloescht",
            halb.E.Art == UpdateArt.Abgelehnt && NichtsInstalliert(halb) && NieAusgefuehrt(halb));

        // The connection breaks after 1,000 bytes, which should be a Fehler. The check also
        // requires the .part file named after the version to remain, so a later attempt can
        // resume.
        var b = await Pruefen(Manifest(Neu, DownloadUrl, bytes), bytes, DownloadUrl, q => q.AbbruchNachBytes = 1_000);
        Check("Abbruch mitten im Download: Fehler, nichts installiert, keine Setup-Datei, nichts ausgefuehrt; Teil-Datei BLEIBT zum Fortsetzen (vorher geloescht)",
            b.E.Art == UpdateArt.Fehler && b.S.Gestartet.Count == 0
            && !File.Exists(Path.Combine(b.Ordner, "VELVERIO-Waechter-Setup.exe"))
            && File.Exists(Path.Combine(b.Ordner, Neu + ".part"))
            && NieAusgefuehrt(b));

        // DateiAufrufe == 0 in the check proves that no file download starts once the manifest
        // request throws.
        var c = await Pruefen(Manifest(Neu, DownloadUrl, bytes), bytes, DownloadUrl, q => q.ManifestFehler = new HttpRequestException("offline"));
        Check("Manifest nicht erreichbar: Fehler, nichts passiert",
            c.E.Art == UpdateArt.Fehler && c.Q.DateiAufrufe == 0 && NichtsInstalliert(c));

        // Server liefert mehr als angekuendigt -> abgebrochen, nichts installiert.
        var gross = Payload(Neu, 200_000);
        // The manifest announces the size and hash of only the first 1,000 bytes while the server
        // offers 200,000. Angenommen <= 1,000 shows that reading stops at the announced length and
        // does not take the whole stream.
        var manifestKlein = Manifest(Neu, DownloadUrl, gross[..1_000]);
        var d = await Pruefen(manifestKlein, gross, DownloadUrl);
        Check($"Server liefert mehr als angekuendigt: sofort abgebrochen (angenommen {d.Q.Angenommen} von {gross.Length} Byte), abgelehnt",
            d.E.Art == UpdateArt.Abgelehnt && NichtsInstalliert(d) && d.Q.Angenommen <= 1_000 && NieAusgefuehrt(d));

        // "   at " is the prefix of stack frames in .NET exception text. All four results from
        // this test are searched for it.
        Check("Fehlertexte enthalten keinen Stacktrace",
            !new[] { halb, b, c, d }.Any(x => x.E.Text.Contains("   at ")));
    }

    /// <summary>
    /// Versuchssperre je Ziel-Version: hoechstens ein Versuch je 6 h, auch nach erfolgreichem Start;
    /// andere Version davon unberuehrt, unsigniertes Manifest verbraucht keinen Versuch.
    /// </summary>
    private static async Task Versuchssperre()
    {
        // Every call uses the same folder, so the attempt records written by one call are seen by
        // the next. The lock depends on this.
        var ordner = Path.Combine(Scratch("sperre"), "update");
        var bytes = Payload(Neu);
        var start = Jetzt;
        try
        {
            // This signed manifest is rejected, yet the next call is Gesperrt, so a rejected
            // attempt with a valid signature still uses up the version's attempt.
            var eins = await Pruefen(Manifest(Neu, DownloadUrl, bytes, sha: Sha(Payload(Neu))), bytes, DownloadUrl, ordner: ordner);
            // One second before the 6-hour mark, the version must still be locked.
            Jetzt = start + TimeSpan.FromHours(6) - TimeSpan.FromSeconds(1);
            var gleiche = await Pruefen(Manifest(Neu, DownloadUrl, bytes), bytes, DownloadUrl, ordner: ordner);
            Check("Zweiter Versuch fuer dieselbe Version innerhalb 6 h: gesperrt, kein Download",
                eins.E.Art == UpdateArt.Abgelehnt && gleiche.E.Art == UpdateArt.Gesperrt
                && gleiche.Q.DateiAufrufe == 0 && NichtsInstalliert(gleiche));

            // At exactly 6 hours the lock has expired, so it covers the interval from start up to,
            // but not including, start plus 6 h.
            Jetzt = start + TimeSpan.FromHours(6);
            var nachFrist = await Pruefen(Manifest(Neu, DownloadUrl, bytes), bytes, DownloadUrl, ordner: ordner);
            Check("Nach 6 h: neuer Versuch, gueltiges Update startet",
                nachFrist.E.Art == UpdateArt.Gestartet && nachFrist.S.Gestartet.Count == 1);

            // Erfolgreicher Start sperrt die Version ebenfalls 6 h.
            Jetzt = start + TimeSpan.FromHours(7);
            var danach = await Pruefen(Manifest(Neu, DownloadUrl, bytes), bytes, DownloadUrl, ordner: ordner);
            Check("Nach erfolgreichem Start: kein zweiter Start derselben Version binnen 6 h",
                danach.E.Art == UpdateArt.Gesperrt && danach.S.Gestartet.Count == 0);

            var andere = Payload("0.5.0");
            // Version 0.5.0 has its own URL and payload, but it uses the same folder. It still
            // starts, so the lock applies to one target version only.
            var ander = await Pruefen(Manifest("0.5.0", "https://taltavo.tech/updates/VELVERIO-Waechter-Setup-0.5.0.exe", andere), andere, "https://taltavo.tech/updates/VELVERIO-Waechter-Setup-0.5.0.exe", ordner: ordner);
            Check("Andere (neuere) Version ist nicht gesperrt", ander.E.Art == UpdateArt.Gestartet);

            // The manifest is signed with Fremd. It runs in a fresh scratch folder so the lock
            // already set for Neu in the first folder does not affect it.
            var fremd = await Pruefen(Manifest(Neu, DownloadUrl, bytes, null, null, Fremd), bytes, DownloadUrl, ordner: Path.Combine(Scratch("sperre2"), "update"));
            Jetzt += TimeSpan.FromMinutes(1);
            var fremdOrdner = Path.GetDirectoryName(fremd.Ordner);
            // The folder is taken from the parent of fremd.Ordner, so the valid attempt sees
            // whatever record the rejected one left behind. An empty string is used if there is no
            // parent.
            var gueltig = await Pruefen(Manifest(Neu, DownloadUrl, bytes), bytes, DownloadUrl, ordner: fremdOrdner != null ? Path.Combine(fremdOrdner, "update") : "");
            Check("Unsigniertes Manifest verbraucht keinen Versuch (gueltiges kurz danach startet)",
                fremd.E.Art == UpdateArt.Abgelehnt && gueltig.E.Art == UpdateArt.Gestartet);
        }
        finally
        {
            // Jetzt is static and shared, so it is reset even if a check throws.
            Jetzt = start;
        }
    }

    /// <summary>
    /// Returns true only for UpdateAbgelehnt, HttpRequestException or IOException. Returns false if
    /// the action completes, and any other exception propagates to the caller.
    /// </summary>
    private static async Task<bool> Wirft(Func<Task> aktion)
    {
        try
        {
            await aktion();
            return false;
        }
        catch (Exception ex) when (ex is UpdateAbgelehnt or HttpRequestException or IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Pruefplan, Versuchssperre, Update-Quelle und Update-Ordner.
    /// </summary>
    private static void PlanUndKonfig()
    {
        // Seed 42 makes the 2,000 samples the same on every run, so the printed min and max are
        // repeatable.
        var zufall = new Random(42);
        var ersteStarts = Enumerable.Range(0, 2_000).Select(_ => UpdatePlan.ErsteWartezeit(zufall)).ToList();
        var folgeChecks = Enumerable.Range(0, 2_000).Select(_ => UpdatePlan.NaechsteWartezeit(zufall)).ToList();
        Check($"Erste Pruefung kurz nach Dienststart (1-5 Min., {ersteStarts.Min().TotalSeconds}-{ersteStarts.Max().TotalSeconds} s)",
            ersteStarts.All(x => x >= TimeSpan.FromMinutes(1) && x < TimeSpan.FromMinutes(5)));
        // Requiring more than 100 distinct values among 2,000 rules out a constant delay that
        // would still fall inside the range.
        Check("Danach alle 6 h plus Jitter 0-30 Min.",
            folgeChecks.All(x => x >= TimeSpan.FromHours(6) && x < TimeSpan.FromHours(6.5))
            && folgeChecks.Distinct().Count() > 100);
        Check("Versuchssperre genau 6 h", UpdateKonstanten.VersuchSperre == TimeSpan.FromHours(6));

        var quelle = Scratch("quelle");
        var pfad = Path.Combine(quelle, "update-quelle.txt");
        var ueber = new List<string>();
        // ueber collects log lines and is shared by every Lesen call below, so its count adds up
        // across cases.
        Check("Ohne Datei: Standard-Manifest", UpdateQuelleKonfig.Lesen(pfad, ueber.Add)?.AbsoluteUri == "https://taltavo.tech/updates/waechter.json");
        // The trailing CRLF must be ignored for the URL to be accepted.
        File.WriteAllText(pfad, "https://taltavo.tech/beta/waechter.json\r\n");
        Check("Eigener Pfad auf taltavo.tech wird uebernommen",
            UpdateQuelleKonfig.Lesen(pfad, ueber.Add)?.AbsoluteUri == "https://taltavo.tech/beta/waechter.json");
        File.WriteAllText(pfad, "http://taltavo.tech/updates/waechter.json");
        Check("Konfigurierte http-Adresse: keine Pruefung (null) und protokolliert",
            UpdateQuelleKonfig.Lesen(pfad, ueber.Add) is null && ueber.Count > 0);
        File.WriteAllText(pfad, "https://evil.example/updates/waechter.json");
        Check("Konfigurierter fremder Host: keine Pruefung", UpdateQuelleKonfig.Lesen(pfad, ueber.Add) is null);
        File.WriteAllText(pfad, "https://taltavo.tech/updates/waechter.exe");
        Check("Konfigurierte Adresse ohne .json: keine Pruefung", UpdateQuelleKonfig.Lesen(pfad, ueber.Add) is null);
        // The line is 21 + 2,000 + 5 = 2,026 characters long and still a valid https .json address
        // on the right host, so only a length limit can reject it.
        File.WriteAllText(pfad, "https://taltavo.tech/" + new string('a', 2_000) + ".json");
        Check("Uebergrosse Konfigurationsdatei: keine Pruefung", UpdateQuelleKonfig.Lesen(pfad, ueber.Add) is null);

        var p = WaechterDienstTests.P;
        Check("Update-Ordner unter ProgramData\\VELVERIO\\waechter\\update",
            p.Update == @"C:\ProgramData\VELVERIO\waechter\update" &&
            p.UpdateQuelle == @"C:\ProgramData\VELVERIO\waechter\update-quelle.txt");
    }

    /// <summary>
    /// Dienststatus: Version und letztes Update-Ereignis, Setup-Ergebnis, Update-Ordner-Bereinigung und Ordner-ACL.
    /// </summary>
    private static void DienstSeite()
    {
        var ordner = Scratch("dienst");
        var log = new List<string>();
        // The status starts out knowing only the running version Neu.
        var status = new UpdateStatusHalter(Neu);

        // Setup-Ergebnis lesen, in den Status heben, Datei weg. Ungueltig: verworfen.
        File.WriteAllText(Path.Combine(ordner, "ergebnis.json"), JsonSerializer.Serialize(
            new UpdateSetupErgebnis(Neu, true, 0, Jetzt), ScreenTimeJson.Options));
        // Reads ergebnis.json from the folder, logs it, moves it into the status and deletes the
        // file.
        UpdateDienst.SetupErgebnisUebernehmen(ordner, status, log.Add);
        Check("Setup-Ergebnis wird protokolliert und als Status uebernommen, Datei danach entfernt",
            log.Any(x => x.Contains(Neu) && x.Contains("OK"))
            && status.Aktuell is { SetupOk: true } && !File.Exists(Path.Combine(ordner, "ergebnis.json")));

        // A failed setup with exit code 21 and a named step. The status must now show target 0.5.0
        // with SetupOk false.
        File.WriteAllText(Path.Combine(ordner, "ergebnis.json"), JsonSerializer.Serialize(
            new UpdateSetupErgebnis("0.5.0", false, 21, Jetzt, "Dienst einrichten"), ScreenTimeJson.Options));
        UpdateDienst.SetupErgebnisUebernehmen(ordner, status, log.Add);
        Check("Fehlgeschlagenes Setup: Status fehlgeschlagen mit Exit-Code",
            status.Aktuell is { SetupOk: false, Ziel: "0.5.0" } && log.Any(x => x.Contains("0.5.0") && x.Contains("21")));

        // Malformed JSON must still be deleted, so a broken file is not read again on every start.
        File.WriteAllText(Path.Combine(ordner, "ergebnis.json"), "{kaputt");
        UpdateDienst.SetupErgebnisUebernehmen(ordner, status, log.Add);
        Check("Defektes Ergebnis: verworfen, kein Absturz", !File.Exists(Path.Combine(ordner, "ergebnis.json")));

        // The long message tests that the heartbeat stays under 1,024 characters even with a large
        // event text.
        status.Setzen(new UpdateErgebnis(UpdateArt.Abgelehnt, "0.6.0", "Signatur ungueltig " + new string('x', 500), false), Jetzt);
        // Serializing as object uses the runtime type, so every property of the heartbeat is
        // written.
        var herzschlagJson = JsonSerializer.Serialize<object>(status.Heartbeat(), ScreenTimeJson.Options);
        Check($"Heartbeat-Status: Version + letztes Update-Ereignis, klein ({herzschlagJson.Length} Zeichen < 1024)",
            herzschlagJson.Contains($"\"waechterVersion\":\"{Neu}\"") && herzschlagJson.Contains("abgelehnt") && herzschlagJson.Contains("0.6.0")
            && herzschlagJson.Length < 1024);

        // Bereinigung: Setup, Teil-Dateien, Sicherung der alten EXE weg.
        foreach (var testdatei in new[] { "VELVERIO-Waechter-Setup.exe", "0.4.0.part", "vorherige.exe", "versuche.json" })
            File.WriteAllText(Path.Combine(ordner, testdatei), "x");
        // versuche.json must survive cleanup because it stores the attempt records the lock
        // depends on.
        UpdateDienst.Aufraeumen(ordner, log.Add);
        Check("Aufraeumen: Setup, Teil-Datei, Sicherung weg; Versuchsprotokoll bleibt",
            !File.Exists(Path.Combine(ordner, "VELVERIO-Waechter-Setup.exe"))
            && !File.Exists(Path.Combine(ordner, "0.4.0.part"))
            && !File.Exists(Path.Combine(ordner, "vorherige.exe"))
            && File.Exists(Path.Combine(ordner, "versuche.json")));

        var sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var adm = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var acl = UpdateAcl.Erzeugen();
        // Both explicit and inherited rules are requested, so the count of 2 together with the
        // protected flag means nothing is inherited from the parent folder.
        var regeln = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<System.Security.AccessControl.FileSystemAccessRule>().ToList();
        Check("Update-Ordner-ACL: geschuetzt, nur SYSTEM und Administratoren (Vollzugriff), Kind/Benutzer ohne Zugriff",
            acl.AreAccessRulesProtected && regeln.Count == 2 && regeln.All(x => x.AccessControlType == System.Security.AccessControl.AccessControlType.Allow && (x.FileSystemRights & System.Security.AccessControl.FileSystemRights.FullControl) == System.Security.AccessControl.FileSystemRights.FullControl)
            && regeln.Any(x => x.IdentityReference.Equals(sys))
            && regeln.Any(x => x.IdentityReference.Equals(adm)));
    }

    /// <summary>
    /// Fuehrt das Setup mit Attrappen aus und liefert Exit-Code und Konsolenausgabe.
    /// </summary>
    private static (int Exit, string Konsole) Setup(FakeSetup f, params string[] args)
    {
        var konsole = new StringWriter();
        // The fakes, the test clock and a fixed job id make the setup run repeatable. The null
        // argument and the empty callback are passed as they stand.
        var exit = new WaechterSetup(f, WaechterDienstTests.P, konsole, () => Jetzt, null, _ => { }, () => "auftrag0001")
            .Ausfuehren(args);
        // Setup-Druckzeilen duerfen parallele Pruefungen nicht vertauschen.
        lock (Ausgaben)
            Ausgaben.Add(konsole.ToString());
        // Returns the exit code together with the captured text, so callers can check either one.
        return (exit, konsole.ToString());
    }

    /// <summary>Schon installierter Dienst - die Grundlage der Setup-Regeln.</summary>
    private static FakeSetup Installiert()
    {
        // Builds an installed state: a quiet install first, then the fake registry, folders and
        // files are adjusted by hand.
        var p = WaechterDienstTests.P;
        var f = new FakeSetup();
        f.Dateien[f.EigeneExe] = "EXE-V2";
        // The install runs before the data files are seeded, so it only sees the EXE.
        Setup(f, "/install", "/quiet", "/kind=Bratatra");
        // Overrides the recorded installed version with 0.2.0 after the install.
        f.Reg[@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter"]["DisplayVersion"] = "0.2.0";
        f.Ordner.Add(Path.Combine(p.Daten, "relay"));
        f.Ordner.Add(p.Zustand);
        f.Ordner.Add(p.Update);
        f.Dateien[Path.Combine(p.Daten, "relay", "geraet.bin")] = "DPAPI-TOKEN";
        f.Dateien[Path.Combine(p.Daten, "relay", "relay-kanal.json")] = "{\"deviceId\":\"d_0123456789abcdef01234567\"}";
        f.Dateien[Path.Combine(p.Zustand, "waechter-zustand.json")] = "{\"regelVersion\":7}";
        f.Dateien[Path.Combine(p.Kanal, "regel.json")] = "{\"version\":7,\"eltern\":true}";
        // Das Setup der Zielversion liegt im Update-Ordner, wie nach einem echten Update.
        f.EigeneExe = Path.Combine(p.Update, "VELVERIO-Waechter-Setup.exe");
        // The next Setup call runs from the update folder with the newer EXE content, like a
        // self-update.
        f.Dateien[f.EigeneExe] = "EXE-V3";
        // Clears the operations recorded during preparation, so checks only see what the setup
        // under test does.
        f.Ops.Clear();
        return f;
    }
}
