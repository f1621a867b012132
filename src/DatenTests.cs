/*
 * Self-test for the data backup layer. Ausfuehren takes a fresh root folder from
 * CockpitAuthTests.NeuerOrdner, runs seven scenario groups in separate subfolders, and deletes the
 * folder afterwards. The groups cover backup naming and retention, reason validation and blocked
 * targets, fallback of the person, account and AdGuard stores on corrupt files, the daily backup
 * service and its host registration, and restore when the newest copy is unreadable. Each group
 * drives its own DatenSicherung with a TestUhr, so timestamps and due checks follow the advanced
 * fake clock rather than real time. Every assertion goes through Check, which updates the shared
 * static counters.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FenvaRix;

/// <summary>Selbsttest der Daten-Grundlagen: eigene Sicherung, Aufbewahrung, Rückfall bei
/// kaputten Daten, Tagessicherung per Dienst, Migrations-Sicherung.</summary>
public static class DatenTests
{
    /// <summary>
    /// Counters shared by all scenarios; Check increments them and Ausfuehren resets them at the
    /// start, so a second run in the same process starts from zero.
    /// </summary>
    private static int count;
    private static int failed;

    /// <summary>
    /// Runs one predicate. Any exception except OutOfMemoryException is printed and counted as a
    /// failure, so a broken check does not stop the later scenarios. Both prefixes "OK  " and
    /// "FEHL" are four characters wide, so the names line up.
    /// </summary>
    private static void Check(string name, Func<bool> f)
    {
        bool ok;
        try { ok = f(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Console.WriteLine("     " + e.GetType().Name + ": " + e.Message); ok = false; }
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    public static int Ausfuehren()
    {
        count = failed = 0;
        // Absolute root; every scenario places its data and backup folders underneath it, so the
        // single recursive delete below removes them all.
        string wurzel = Path.GetFullPath(CockpitAuthTests.NeuerOrdner("daten"));
        try
        {
            Grundlagen(wurzel);
            SicherungGrenzen(wurzel);
            Personen(wurzel);
            Konten(wurzel);
            Dienst(wurzel);
            Cockpit(wurzel);
            NeuesteUnlesbar(wurzel);
        }
        finally
        {
            // Cleanup errors such as a locked file are swallowed so they cannot change the
            // reported result or hide it behind an exception.
            try { Directory.Delete(wurzel, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Console.WriteLine($"Daten-Selbsttest: {count - failed}/{count} bestanden");
        // Process-style exit code: 0 only when no check failed, otherwise 1.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>Neueste Sicherung auf dem Datenträger unlesbar (ACL-Verweigerung), älterer
    /// Bestand intakt: das Wiederherstellen spielt den neuesten <i>lesbaren</i> Bestand zurück.</summary>
    private static void NeuesteUnlesbar(string wurzel)
    {
        var uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.Parse("2026-11-07T08:00:00Z"));
        string daten = Path.Combine(wurzel, "u");
        PrivateStoreFiles.PrepareDirectory(daten);
        string datei = Path.Combine(daten, "probe.json");
        var sicherung = new DatenSicherung(Path.Combine(wurzel, "u-sich"), uhr);
        File.WriteAllText(datei, """{"a":"alt"}""");
        sicherung.Sichern(datei, "taeglich");
        // Advancing five minutes gives the second copy a later timestamp in its name, so it
        // becomes the newest backup.
        uhr.Vor(TimeSpan.FromMinutes(5));
        File.WriteAllText(datei, """{"a":"neu"}""");
        // Sichern returns null only for a missing source; the file was just written, so the path
        // is present.
        string neueste = sicherung.Sichern(datei, "taeglich")!;
        // The ACL part only runs on Windows; on other systems this scenario records no check at
        // all, so the total count differs by platform.
        if (!OperatingSystem.IsWindows()) return;
        // On a file, FileSystemRights.ListDirectory has the same value as ReadData, so this deny
        // rule makes the newest backup's content unreadable for the current user.
        var verweigerung = new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,
            FileSystemRights.ListDirectory, AccessControlType.Deny);
        var info = new FileInfo(neueste);
        FileSecurity security = info.GetAccessControl();
        security.AddAccessRule(verweigerung);
        info.SetAccessControl(security);
        // Invalid content in the live file makes it visible afterwards whether a restore actually
        // happened.
        File.WriteAllText(datei, "kaputt");
        Exception? raus = null;
        bool ok;
        try
        {
            // The validator accepts anything starting with '{'. Both backups pass it, so getting
            // the older "alt" content back proves the unreadable newest copy was skipped and not
            // treated as fatal.
            ok = sicherung.Wiederherstellen(datei, b => Encoding.UTF8.GetString(b).StartsWith('{'));
        }
        catch (Exception e) when (e is not OutOfMemoryException) { raus = e; ok = false; }
        finally { security = info.GetAccessControl(); security.RemoveAccessRule(verweigerung); info.SetAccessControl(security); }
        // The check name includes the exception type, or "keine Ausnahme", so a failure shows why
        // it happened.
        Check($"Neueste Sicherung unlesbar ({raus?.GetType().Name ?? "keine Ausnahme"}): "
            + "naechstaeltere intakte Sicherung zurueckgespielt", () => raus is null && ok
            && File.ReadAllText(datei) == """{"a":"alt"}""");
    }
    private static void Grundlagen(string wurzel)
    {
        var uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        string daten = Path.Combine(wurzel, "g");
        PrivateStoreFiles.PrepareDirectory(daten);
        string datei = Path.Combine(daten, "probe.json");
        File.WriteAllText(datei, """{"a":1}""");
        var sicherung = new DatenSicherung(Path.Combine(wurzel, "g-sich"), uhr);

        // Kopie mit gleichem Inhalt und Prüfsumme.
        string? kopie = sicherung.Sichern(datei, "taeglich");
        Check("Sichern: Kopie mit gleichem Inhalt und SHA-256-Datei", () =>
            kopie is not null && File.ReadAllText(kopie) == """{"a":1}""" && File.Exists(kopie + ".sha256"));
        // The clock stands at 2026-11-06T12:00:00Z, so the name must start with 20261106-120000;
        // the time in the name is taken from the injected clock.
        Check("Sichern: Name enthaelt Zeitstempel und Grund", () =>
            Path.GetFileName(kopie)!.StartsWith("20261106-120000") && kopie!.Contains("taeglich"));
        // A missing source yields null, not an exception, and no copy is made.
        Check("Sichern: fehlende Quelle -> keine Sicherung, keine Ausnahme", () =>
            sicherung.Sichern(Path.Combine(daten, "gibtsnicht.json"), "taeglich") is null);

        // Taeglichkeit.
        Check("Taeglich: direkt nach Sicherung nicht faellig, nach 23 h nicht, nach 25 h faellig", () =>
        {
            // a is checked right after the backup, b at +23 h, and the last call at +25 h. Only
            // the last one may be due, which puts the daily threshold between 23 and 25 hours.
            bool a = sicherung.TaeglichFaellig(datei);
            uhr.Vor(TimeSpan.FromHours(23));
            bool b = sicherung.TaeglichFaellig(datei);
            uhr.Vor(TimeSpan.FromHours(2));
            return !a && !b && sicherung.TaeglichFaellig(datei);
        });

        // Aufbewahrung: hoechstens 14 je Datei, die juengsten bleiben.
        for (int i = 0; i < 20; i++)
        {
            // Each pass advances one minute so every copy gets a distinct timestamp. Together with
            // the earlier {"a":1} copy this makes 21 backups; retention keeps 14, namely a=19 down
            // to a=6.
            uhr.Vor(TimeSpan.FromMinutes(1));
            File.WriteAllText(datei, $"{{\"a\":{i}}}");
            sicherung.Sichern(datei, "taeglich");
        }
        // The list is ordered newest first, so index 0 holds a=19 and index 13 holds a=6.
        IReadOnlyList<string> liste = sicherung.Sicherungen(datei);
        Check("Aufbewahrung: hoechstens 14 Sicherungen je Datei", () => liste.Count == 14);
        Check("Aufbewahrung: die juengsten bleiben (neueste zuerst)", () =>
            File.ReadAllText(liste[0]) == """{"a":19}""" && File.ReadAllText(liste[13]) == """{"a":6}""");
        // One .sha256 per remaining copy: pruning deletes each checksum file together with its
        // copy.
        Check("Aufbewahrung: SHA-Dateien der geloeschten Sicherungen mit entfernt", () =>
            Directory.GetFiles(Path.GetDirectoryName(liste[0])!, "*.sha256").Length == 14);

        // Migrations-Sicherung.
        uhr.Vor(TimeSpan.FromMinutes(1));
        // The reason string is built from both versions (1, 2 → "vor-migration-1-2"). This copy
        // also counts toward the cap, so the total stays at 14.
        string? vm = sicherung.VorMigration(datei, 1, 2);
        Check("Vor Migration: eigene Sicherung mit Grund vor-migration-1-2", () =>
            vm is not null && vm.Contains("vor-migration-1-2") && sicherung.Sicherungen(datei).Count == 14);
        Check("Sicherungsordner privat (nur eigenes Konto)", () =>
        {
            // CheckPrivate signals a violation by throwing, which Check counts as a failure; the
            // lambda itself only returns true.
            PrivateStoreFiles.CheckPrivate(Path.Combine(wurzel, "g-sich"), true);
            return true;
        });
    }

    /// <summary>Grenzen/Sicherheit: Grund-Format, Lage der Kopien unter dem Sicherungsziel,
    /// nicht beschreibbares Ziel.</summary>
    private static void SicherungGrenzen(string wurzel)
    {
        var uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        string daten = Path.Combine(wurzel, "grenz");
        PrivateStoreFiles.PrepareDirectory(daten);
        string datei = Path.Combine(daten, "probe.json");
        File.WriteAllText(datei, """{"a":1}""");
        string ziel = Path.Combine(wurzel, "grenz-sich");
        var sicherung = new DatenSicherung(ziel, uhr);

        // Grund: erlaubt bis 40 Zeichen, darüber abgelehnt.
        Check("Sichern: Grund mit genau 40 Zeichen erlaubt", () =>
        {
            // The reason is appended right before the source's ".json" extension, which the copy
            // keeps.
            string? kopie = sicherung.Sichern(datei, new string('a', 40));
            return kopie is not null && Path.GetFileName(kopie).EndsWith(new string('a', 40) + ".json", StringComparison.Ordinal);
        });
        Check("Sichern: Grund mit 41 Zeichen -> ArgumentException", () =>
            WirftArg(() => sicherung.Sichern(datei, new string('a', 41))));
        // Pfad-Injektion / Sonderzeichen: abgelehnt, nichts angelegt.
        int vorher = Directory.GetFileSystemEntries(wurzel, "*", SearchOption.AllDirectories).Length;
        // Each case covers a different attack or format issue: traversal, both separator kinds,
        // drive colon, dot, space, empty, non-ASCII and NUL. The entry count under the root must
        // not change, so a reason has to be rejected before any folder or file is created.
        foreach (string boese in new[] { "..\\boese", "../boese", "a/b", "a\\b", "c:x", "x.json", "x y", "", "ä", "x\0" })
        {
            // The NUL character is replaced so the check name stays printable on the console.
            Check("Sichern: Grund mit Pfad-/Sonderzeichen abgelehnt (" + boese.Replace("\0", "\\0") + "), nichts angelegt", () =>
                WirftArg(() => sicherung.Sichern(datei, boese))
                && Directory.GetFileSystemEntries(wurzel, "*", SearchOption.AllDirectories).Length == vorher);
        }
        // The separator is appended before the prefix test so that a sibling folder such as
        // "grenz-sich2" cannot pass as lying inside the target.
        Check("Sichern: Kopien liegen nur im eigenen Ordner der Datei unter dem Sicherungsziel", () =>
            sicherung.Sicherungen(datei).All(k =>
            {
                string voll = Path.GetFullPath(k);
                return voll.StartsWith(Path.GetFullPath(ziel) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }));

        // Nicht beschreibbares Ziel: die direkte Verwendung wirft, die Quelle bleibt unverändert;
        // der Dienst meldet eine Warnung, kein Absturz.
        string blockiert = Path.Combine(wurzel, "grenz-blockiert");
        // A plain file occupies the path where the backup folder would go, so creating that folder
        // fails.
        File.WriteAllText(blockiert, "keine Ablage");
        var blockierteSicherung = new DatenSicherung(blockiert, uhr);
        Check("Sichern: Ziel nicht beschreibbar (Datei statt Ordner) -> IOException/UnauthorizedAccess, Quelle unveraendert", () =>
        {
            // Reaching return false means Sichern did not throw, which counts as a failure.
            try { blockierteSicherung.Sichern(datei, "taeglich"); return false; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { return File.ReadAllText(datei) == """{"a":1}"""; }
        });
        var warnungen = new List<string>();
        Check("Sicherungsdienst: nicht beschreibbares Ziel -> Warnung mit Dateiname, keine Ausnahme", () =>
        {
            // The service catches the write error and reports it through the callback exactly
            // once, naming the affected file.
            new DatenSicherungsDienst(blockierteSicherung, () => [datei], uhr, warnungen.Add).Lauf();
            return warnungen.Count == 1 && warnungen[0].Contains("probe.json");
        });
    }

    /// <summary>
    /// True only for ArgumentException and its subclasses; any other exception propagates to Check
    /// and counts as a failure.
    /// </summary>
    private static bool WirftArg(Action a)
    {
        try { a(); return false; } catch (ArgumentException) { return true; }
    }

    // ------------------------------------------------------------------
    // Personen
    // ------------------------------------------------------------------

    private static void Personen(string wurzel)
    {
        string root = Path.Combine(wurzel, "personen");
        var uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        var sicherung = new DatenSicherung(Path.Combine(wurzel, "p-sich"), uhr);
        var warnungen = new List<string>();
        Konfig k = CockpitAuthTests.TestKonfig();
        var store = new PersonenJsonStore(root, k, sicherung: sicherung, warnen: warnungen.Add);
        FamilieDaten daten = store.Lesen();
        // The revision just read is passed as the expected revision; after adding "Oma" the store
        // is at revision 2.
        daten = store.Aendern(new PersonenAenderung("hinzufuegen", null, "Oma", "Eltern", daten.Revision, true));
        string datei = Path.Combine(root, "personen.json");
        sicherung.Sichern(datei, "taeglich"); // sichert Revision 2 mit Oma.
        // Datei kaputtmachen (abgebrochenes Schreiben).
        uhr.Vor(TimeSpan.FromMinutes(5));
        // Truncating and then writing invalid JSON imitates an aborted save.
        using (var f = new FileStream(datei, FileMode.Truncate, FileAccess.Write)) f.Write(Encoding.UTF8.GetBytes("{kaputt"));

        FamilieDaten? geladen = null;
        Check("Kaputte Datei: Laden faellt auf letzte gute Sicherung zurueck", () =>
        {
            geladen = store.Lesen();
            return geladen is { Revision: 2 } && geladen.Personen.Any(p => p.Name == "Oma");
        });
        Check("Kaputte Datei: als .kaputt-<zeit> beiseitegelegt, nicht geloescht", () =>
            Directory.GetFiles(root, "personen.json.kaputt-*").Length == 1);
        Check("Kaputte Datei: Warnung gemeldet", () =>
            warnungen.Any(w => w.Contains("personen.json") && w.Contains("Sicherung")));
        // After the fallback, a change against revision 2 must succeed and raise the revision to
        // 3, proving the restored file is writable.
        Check("Nach Rueckfall: Datei wieder gueltig und schreibbar", () =>
            store.Aendern(new PersonenAenderung("hinzufuegen", null, "Opa", "Eltern", 2, true)).Revision == 3);

        // Ohne letzte gute Sicherung: bleibt beim bisherigen Fehler (503), kein Ersatz geraten.
        foreach (string s in sicherung.Sicherungen(datei))
            File.WriteAllText(s, """{"manipuliert":true}"""); // SHA passt nicht mehr -> nicht nutzbar
        // "[]" is valid JSON but not a person document. With every backup's checksum now
        // mismatched, loading must fail with 503 and must not create an empty store.
        using (var f = new FileStream(datei, FileMode.Truncate, FileAccess.Write)) f.Write(Encoding.UTF8.GetBytes("[]"));
        Check("Ohne gueltige Sicherung (SHA passt nicht): Fehler 503 wie bisher, kein Neuanlegen", () =>
        {
            try
            {
                store.Lesen();
                return false;
            }
            catch (PersonenFehler e) { return e.StatusCode == 503; }
        });
        Check("Ohne Sicherungsdienst: Verhalten unveraendert (503)", () =>
        {
            try
            {
                // A store built without a backup object sees the same broken file and must keep
                // the plain 503 behaviour.
                new PersonenJsonStore(root, k).Lesen();
                return false;
            }
            catch (PersonenFehler e) { return e.StatusCode == 503; }
        });
    }

    // ------------------------------------------------------------------
    // Konten
    // ------------------------------------------------------------------

    private static void Konten(string wurzel)
    {
        string ordner = Path.Combine(wurzel, "konten");
        var uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        var sicherung = new DatenSicherung(Path.Combine(wurzel, "k-sich"), uhr);
        var auth = new CockpitAuth(ordner, uhr, sicherung);
        string code = File.ReadAllText(auth.EinrichtungscodePfad).Trim();
        // The later login uses the lowercase spelling "musterkonto", so this check also relies on
        // account names matching regardless of case.
        auth.Einrichten(code, "Musterkonto", "Super-Test-Passwort-1");
        // The backup is taken after setup, so a good copy containing the account exists before
        // konten.dat is corrupted.
        sicherung.Sichern(Path.Combine(ordner, "konten.dat"), "taeglich");
        // Kaputte Konten-Datei.
        using (var f = new FileStream(Path.Combine(ordner, "konten.dat"), FileMode.Truncate, FileAccess.Write))
            f.Write([1, 2, 3, 4]);
        var warnungen = new List<string>();
        Check("Konten kaputt: Rueckfall auf Sicherung, Anmeldung weiter moeglich", () =>
        {
            // The new instance reads konten.dat when it is created. It must fall back to the
            // backup, still accept the password, and report exactly one warning.
            var neu = new CockpitAuth(ordner, uhr, sicherung, warnen: warnungen.Add);
            return neu is { Eingerichtet: true } && neu.Pruefen("musterkonto", "Super-Test-Passwort-1")
                && warnungen.Count == 1;
        });
    }

    // ------------------------------------------------------------------
    // Cockpit-Host + Dienst
    // ------------------------------------------------------------------

    private static void Cockpit(string wurzel)
    {
        CockpitAuth auth = new CockpitAuth(Path.Combine(wurzel, "c-auth"), TimeProvider.System,
            iterationen: 1000);
        WebApplication app = CockpitHost.Erstellen(new CockpitStart(0, true, CockpitAuthTests.TestKonfig(),
            auth, Path.Combine(wurzel, "c-daten")));
        // Exactly one DatenSicherungsDienst must be among the hosted services. Only registration
        // is checked; the app is never started.
        Check("Cockpit: Sicherungsdienst ist registriert", () =>
            app.Services.GetServices<IHostedService>().OfType<DatenSicherungsDienst>().Count() == 1);
        // Disposed synchronously because this test method is not async.
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    // ------------------------------------------------------------------
    // Dienst-Lauf
    // ------------------------------------------------------------------

    private static void Dienst(string wurzel)
    {
        var uhr = new CockpitAuthTests.TestUhr(DateTimeOffset.Parse("2026-11-06T12:00:00Z"));
        string daten = Path.Combine(wurzel, "dienst");
        PrivateStoreFiles.PrepareDirectory(daten);
        string datei = Path.Combine(daten, "x.json");
        File.WriteAllText(datei, "{}");
        var sicherung = new DatenSicherung(Path.Combine(wurzel, "d-sich"), uhr);
        // The list also contains a file that does not exist; a run must skip it without failing.
        var dienst = new DatenSicherungsDienst(sicherung, () => [datei, Path.Combine(daten, "fehlt.json")], uhr);
        dienst.Lauf();
        Check("Dienst: erster Lauf sichert vorhandene Dateien, fehlende werden uebersprungen", () =>
            sicherung.Sicherungen(datei).Count == 1);
        // The clock has not moved, so this run is not due and adds nothing.
        dienst.Lauf();
        Check("Dienst: zweiter Lauf am selben Tag sichert nicht erneut", () =>
            sicherung.Sicherungen(datei).Count == 1);
        // +25 h passes the daily threshold shown in Grundlagen, so this run creates the second
        // copy.
        uhr.Vor(TimeSpan.FromHours(25));
        dienst.Lauf();
        Check("Dienst: nach 25 h neue Tagessicherung", () =>
            sicherung.Sicherungen(datei).Count == 2);

        // soll.json gehört zum Tages-Paket. Dateiliste des Cockpit-Start +
        // Sicherungslauf.
        string cdaten = Path.Combine(wurzel, "cockpit-p8");
        var soll = new AdGuardSoll(AdGuardVerwaltung.SollOrdner(Path.Combine(cdaten, "adguard")));
        PrivateStoreFiles.PrepareDirectory(Path.GetDirectoryName(soll.Datei)!);
        File.WriteAllText(soll.Datei, "{}");
        string web = Path.Combine(cdaten, "website", "journal");
        PrivateStoreFiles.PrepareDirectory(web);
        File.WriteAllText(Path.Combine(web, "auftraege.json"), "{}");
        // The list is built from the data root plus the explicit person and account paths. Journal
        // and soll.json must be included without being passed in.
        var sicherungsDateien = CockpitHost.SicherungsDateien(cdaten, Path.Combine(cdaten, "personen", "personen.json"), Path.Combine(cdaten, "konten.dat")).ToList();
        Check("Dateiliste enthaelt Personen, Konten, Website-Journal und AdGuard-Soll (soll.json)", () =>
            sicherungsDateien.Contains(soll.Datei) && sicherungsDateien.Contains(Path.Combine(cdaten, "personen", "personen.json"))
            && sicherungsDateien.Contains(Path.Combine(cdaten, "konten.dat")) && sicherungsDateien.Contains(Path.Combine(web, "auftraege.json")));
        var cockpitSicherung = new DatenSicherung(Path.Combine(wurzel, "p8-sich"), uhr);
        // The file list is passed as a function, so the service works out the set of files at run
        // time rather than at construction.
        new DatenSicherungsDienst(cockpitSicherung, () => CockpitHost.SicherungsDateien(cdaten, Path.Combine(cdaten, "personen", "personen.json"), Path.Combine(cdaten, "konten.dat")),
            uhr).Lauf();
        Check("Tageslauf sichert soll.json (AdGuard-Soll) mit", () =>
            cockpitSicherung.Sicherungen(soll.Datei).Count == 1);

        // Soll-Lesesicht: eine kaputte Datei ohne gute Sicherung darf NIE wie „keine Listen“/
        // „alles aus“ gelesen werden.
        string sollOrdner = Path.Combine(wurzel, "soll-rueckfall");
        var sollSich = new DatenSicherung(Path.Combine(wurzel, "soll-sich"), uhr);
        var warnungen = new List<string>();
        var gut = new AdGuardSoll(sollOrdner, sollSich, warnungen.Add);
        gut.SchalterSetzen("protection_enabled", true);
        gut.EintragSetzen(new ListenEintrag("a1", ListenArt.Sperre, "example.org"));
        sollSich.Sichern(gut.Datei, "taeglich");
        // Truncated JSON in the middle of an entry simulates an interrupted write of soll.json.
        File.WriteAllText(gut.Datei, """{"schema":1,"eintraege":[{"id":""");
        Check("Soll: kaputte soll.json -> letzte gute Sicherung geladen, Warnung, kaputte Datei aufbewahrt", () =>
        {
            // A fresh instance must load the last good copy with its entry and switch, warn about
            // soll.json, and keep the broken file as a .kaputt-* copy.
            var lesen = new AdGuardSoll(sollOrdner, sollSich, warnungen.Add).Lesen();
            return lesen.Vorhanden && lesen.Eintraege.Single().Domain == "example.org"
                && lesen.Schalter["protection_enabled"]
                && warnungen.Any(w => w.Contains("soll.json"))
                && Directory.GetFiles(Path.GetDirectoryName(gut.Datei)!, "soll.json.kaputt-*").Length == 1;
        });
        File.WriteAllText(gut.Datei, """{"schema":2}"""); // unbekanntes Neu-Schema
        // Its backup folder is new and empty, so no good copy exists to fall back on.
        var ohneGute = new AdGuardSoll(Path.Combine(wurzel, "soll-ohne"), new DatenSicherung(Path.Combine(wurzel, "soll-sich-leer"), uhr));
        PrivateStoreFiles.PrepareDirectory(Path.GetDirectoryName(ohneGute.Datei)!);
        // Valid JSON but with eintraege set to null; without a backup this must raise
        // InvalidDataException instead of being read as an empty list.
        File.WriteAllText(ohneGute.Datei, """{"schema":1,"eintraege":null}""");
        Check("Soll: kaputte soll.json ohne gute Sicherung -> InvalidDataException (nie stillschweigend leer/falsch)", () =>
        {
            try { ohneGute.Lesen(); return false; }
            catch (InvalidDataException) { return true; }
        });
    }
}
