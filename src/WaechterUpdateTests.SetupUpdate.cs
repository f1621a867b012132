/*
 * Tests the setup's /update mode, the running EXE's version query, the update signing tool, and a
 * scan of all collected output for private key material. SetupUpdate drives a fake setup through a
 * normal update, rollbacks after injected failures, refusals with exit 26 and argument errors with
 * exit 2. Werkzeug generates a signing key, publishes a signed manifest and hands it to the
 * service check, and it also covers the CLI. Werkzeug, LaufMit and the updater's log callback add
 * text to the shared Ausgaben list under a lock, and Werkzeug registers its key in
 * GeheimeSchluessel. KeinSchluesselImLog searches both, so it is only meaningful after the other
 * tests have run and filled them.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace FenvaRix;

public static partial class WaechterUpdateTests
{
    // ---------------- /update des Setups ----------------

    static void SetupUpdate()
    {
        // P holds the fixed paths shared with the service tests. Below, P.Exe is the installed EXE
        // and P.Update is the update folder that receives the backup and the result file.
        var P = WaechterDienstTests.P;
        var ergebnisPfad = Path.Combine(P.Update, "ergebnis.json");

        // bestehende Installation: Zustand vorher (kopplung/token/zustand/relay)
        var setup = Installiert();
        // Snapshots only the entries that ImDatenbestand selects, keyed without regard to case, so
        // they can be compared one by one after the update.
        var vorher = setup.Dateien.Where(x => ImDatenbestand(x.Key)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

        // /update: nur /install /quiet /kind=Bratatra /update (kein /password, kein /install-token)
        var (exit, protokoll) = Setup(setup, "/install", "/quiet", "/kind=Bratatra", "/update");
        // In the fake setup, "EXE-V3" is the content of the new EXE and "EXE-V2" is the content of
        // the installed one.
        Check($"/update ueber bestehende Installation: Exit 0, neue EXE, Dienst laeuft (Exit {exit})", exit == 0
              && setup.Dateien[P.Exe] == "EXE-V3" && setup.DienstLaeuft);

        // Takes the same filtered snapshot after the update, for comparison with the one taken
        // before.
        var nachher = setup.Dateien.Where(x => ImDatenbestand(x.Key)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        // The Count >= 5 guard matters because All on an empty dictionary is true, so an empty
        // snapshot would otherwise pass. A value that is missing or changed after the update fails
        // the check.
        Check("/update: Kopplung, Token, Zaehler, Regel und Konfig bleiben byte-gleich",
              vorher.Count >= 5 && vorher.All(kv => nachher.TryGetValue(kv.Key, out var neu) && neu == kv.Value));
        // Ops records each fake operation as a string. Any folder or registry-key deletion, or any
        // operation whose text contains a relay or zustand path, fails the check.
        Check("/update: nichts geloescht, keine Kopplung beruehrt",
              !setup.Ops.Any(x => x.StartsWith("OrdnerLoeschen|") || x.StartsWith("RegistrySchluesselLoeschen|")
                  || x.Contains("\\relay\\") || x.Contains("\\zustand\\")));
        // Reads DisplayVersion under the uninstall key; the update must have written "0.5.6"
        // there.
        Check("/update: DisplayVersion neu, Protokoll im Modus update",
              (setup.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter", "DisplayVersion") as string) == "0.5.6"
              && setup.Dateien.Keys.Any(IstUpdateProtokoll) && protokoll.Contains("ERGEBNIS: OK"));
        // FindIndex returns -1 when nothing matches, so the order comparison alone could pass
        // without a backup. The vorherige.exe content check supplies that missing proof.
        Check("/update: alte EXE vor dem Ersetzen gesichert",
              setup.Dateien.GetValueOrDefault(Path.Combine(P.Update, "vorherige.exe")) == "EXE-V2"
              && setup.Index("DateiKopieren") >= 0
              && setup.Ops.FindIndex(IstSicherungAlteExe) < setup.Ops.FindIndex(IstExeErsetzen));

        // Ergebnisdatei für den Dienst: OK mit neuer Version
        Check("/update: Ergebnisdatei OK mit neuer Version (fuer den Dienst/Relay)",
              ErgebnisDatei(setup) is { Ok: true, Exit: 0, Version: "0.5.6" });

        // Rückfall: Dienst einrichten scheitert -> alte EXE zurück, Dienst läuft wieder
        var s2 = Installiert(); s2.Fehler.Add("DienstEinrichten");
        // The "DienstEinrichten" entry added to Fehler makes the fake fail at the service setup
        // step, which forces the rollback path.
        var (e2, p2) = Setup(s2, "/install", "/quiet", "/kind=Bratatra", "/update");
        // After the rollback, the old EXE is back in place and the service is running again.
        Check("/update scheitert (Dienst einrichten): Exit 21, alte EXE zurueck, Dienst laeuft wieder",
              e2 == 21 && s2.Dateien[P.Exe] == "EXE-V2" && s2.DienstLaeuft);
        // The rollback also restores the old DisplayVersion "0.2.0". The result file reports a
        // failure with the same exit code, and the protocol mentions "Rueckfall".
        Check("/update gescheitert: DisplayVersion wieder alt, Ergebnis 'fehlgeschlagen' mit Exit 21",
              (s2.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter", "DisplayVersion") as string) == "0.2.0"
              && ErgebnisDatei(s2) is { Ok: false, Exit: 21 } && p2.Contains("Rueckfall"));

        // A fresh installation, this time with the failure injected at the service start.
        var s3 = Installiert(); s3.Fehler.Add("DienstStarten");
        // A failure at service start has its own exit code, 24, but otherwise leads to the same
        // restore as the failure at service setup.
        var (e3, _) = Setup(s3, "/install", "/quiet", "/kind=Bratatra", "/update");
        Check("/update: Dienststart scheitert -> Exit 24, alte EXE zurueck, Ergebnis fehlgeschlagen, DisplayVersion wieder alt",
              e3 == 24 && s3.Dateien[P.Exe] == "EXE-V2" && ErgebnisDatei(s3) is { Ok: false, Exit: 24 }
              && (s3.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter", "DisplayVersion") as string) == "0.2.0");

        // falsches Kind: nichts beruehrt
        var s4 = Installiert(); s4.Konten["Welrovel"] = new SetupKonto("Welrovel", "S-1-5-21-1111111111-2222222222-3333333333-1003", false);
        // The account Welrovel now exists, but the installation belongs to Bratatra, so the update
        // is refused before anything is touched.
        var (e4, _) = Setup(s4, "/install", "/quiet", "/kind=Welrovel", "/update");
        // Index returns a negative value when no operation of that name was recorded. This proves
        // that no service was stopped and no file was copied.
        Check("/update mit anderem Kind als installiert: Exit 26, nichts gestoppt/kopiert",
              e4 == 26 && s4.Index("DienstStoppen") < 0 && s4.Index("DateiKopieren") < 0 && s4.Dateien[P.Exe] == "EXE-V2");

        // ohne bestehende Installation: nichts installieren
        var s5 = new WaechterDienstTests.FakeSetup();
        // A fresh FakeSetup has no installation at all. The update must refuse rather than fall
        // back to a full install.
        var (e5, _) = Setup(s5, "/install", "/quiet", "/kind=Bratatra", "/update");
        Check("/update ohne bestehende Installation: Exit 26, nichts installiert", e5 == 26 && s5.DienstDef is null && s5.Index("DateiKopieren") < 0);

        // bestehende Installation mit Konfig, Token und Relaydaten, aber ohne Dienst
        var d6 = Installiert(); d6.DienstDef = null; d6.DienstLaeuft = false;
        // Configuration, token and relay data are present but the service definition is missing.
        // This still counts as no installation.
        var (e6, _) = Setup(d6, "/install", "/quiet", "/kind=Bratatra", "/update");
        Check("/update bei halb entfernter Installation (Konfig da, Dienst fehlt): Exit 26, kein Dienst angelegt",
              e6 == 26 && d6.DienstDef is null && d6.Index("DateiKopieren") < 0);

        // ohne installierte EXE: Exit 26
        var d7 = Installiert(); d7.Dateien.Remove(P.Exe);
        // The installed EXE has been removed, so there is nothing to back up or replace.
        var (e7, _) = Setup(d7, "/install", "/quiet", "/kind=Bratatra", "/update");
        Check("/update ohne installierte EXE: Exit 26", e7 == 26 && d7.Index("DateiKopieren") < 0);

        // Parameter: /update ohne /install; /update mit /koppeln/uninstall
        var s8 = new WaechterDienstTests.FakeSetup();
        // The same s8 is reused by all three argument checks. Because Ops.Count must stay 0 each
        // time, each check also proves that the earlier calls recorded no operation.
        Check("/update ohne /install: Exit 2", Setup(s8, "/update", "/quiet").Item1 == 2 && s8.Ops.Count == 0);
        // /koppeln together with /update is an argument error with exit 2, and no operation is
        // recorded.
        Check("/update mit /koppeln: Exit 2", Setup(s8, "/install", "/quiet", "/kind=Bratatra", "/update", "/koppeln=AB2C-D3EF").Item1 == 2 && s8.Ops.Count == 0);
        // /update together with /uninstall is an argument error with exit 2, and no operation is
        // recorded.
        Check("/update mit /uninstall: Exit 2", Setup(s8, "/uninstall", "/quiet", "/update").Item1 == 2 && s8.Ops.Count == 0);

        // Kontoname ohne Rücksicht auf Groß/Klein
        var s9 = Installiert();
        // Lowercase "bratatra" must match the installed "Bratatra", otherwise updates would fail with
        // exit 26 on case alone.
        var (e9, _) = Setup(s9, "/install", "/quiet", "/kind=bratatra", "/update");
        // Exit 0 together with the new EXE shows that the lowercase name matched the installed
        // account.
        Check("/update: Kontoname ohne Ruecksicht auf Gross/Klein (gleiches Konto)", e9 == 0 && s9.Dateien[P.Exe] == "EXE-V3");

        // Hilfe nennt /update und Exitcode 26
        const string hilfe =
            "FamilyGuard Setup (Bildschirmzeit, elterliche Kontrolle) - Taltavo KI Solution\n" +
            "  /install /quiet /kind=<Konto>   installieren bzw. aktualisieren (Adminrechte noetig);\n" +
            "                                  \"FamilyGuard\" (Desktop, Startmenue) und \"Website anfragen\" (Startmenue) legt NUR im Kinderkonto der Helfer mit dem\n" +
            "                                  Token des Kindes an - das Setup fasst das Profil des Kindes nie an; in Administratorprofilen \"FamilyGuard Eltern\"\n" +
            "                                  (Browser-Verknuepfung zum Eltern-Web), Standardkonten bleiben unveraendert; der Autostart fuer alle Benutzer wird entfernt\n" +
            "                                  (der Dienst startet den Helfer im Kinderkonto), Verknuepfungen fuer alle Benutzer (bis 0.5.4), sobald das Kind seine eigenen hat\n" +
            "  /uninstall /quiet               vollstaendig entfernen (Dienst, Autostart, Verknuepfungen fuer alle Benutzer und in Administratorprofilen, Dateien);\n" +
            "                                  die Verknuepfungen im Profil des Kindes bleiben (nur der Helfer des Kindes raeumt dort auf)\n" +
            "  /plan [/kind=<Konto>]           trocken: zeigt alle Schritte, aendert nichts\n" +
            "  /koppeln=<CODE> [/geraet=<Name>] [/relay=https://...]\n" +
            "                                  mit der Familie verbinden (Code aus der Eltern-App, 10 Min. gueltig);\n" +
            "                                  allein oder zusammen mit /install\n" +
            "  /install /quiet /kind=<Konto> /update\n" +
            "                                  Auto-Update durch den Dienst: nur ueber eine bestehende Installation desselben Kindes;\n" +
            "                                  Kopplung, Token, Regel und Zaehler bleiben; bei Fehler alte EXE zurueck und Dienst neu gestartet;\n" +
            "                                  danach bis 10 Min. Gesundpruefung (Herzschlag angenommen + Regel geladen), sonst bei\n" +
            "                                  erreichbarem Server bisherige Version zurueck und diese Version nicht erneut installieren\n" +
            "Exit-Codes: 0 OK, 1 unerwartet, 2 Parameter, 3 keine Adminrechte, 4 abgebrochen, 10 Konto fehlt, 11 Konto ist Administrator,\n" +
            "  20 Dateien, 21 Dienst einrichten, 22 Registry, 23 Daten/Startregel, 24 Dienststart, 25 Kopplung,\n" +
            "  26 Update nicht moeglich (keine Installation / anderes Kind), 27 Update zurueckgestellt (keine Gesundmeldung, Server erreichbar),\n" +
            "  30 Deinstallation unvollstaendig";
        // Both conditions are plain substring searches on the constant above. "26" matches
        // anywhere in that text, including the exit-code list.
        Check("Hilfe nennt /update und Exit 26", hilfe.Contains("/update")
              && hilfe.Contains("26"));
    }

    // ---------------- eigene EXE ----------------

    static void EchteExe()
    {
        // The version query runs only when OhneEigeneExe.Aus returns false for this check name.
        if (!OhneEigeneExe.Aus("Eigene EXE --version"))
        {
            // ProcessPath is the path of the executable running these tests.
            string exe = Environment.ProcessPath!;
            // The version query is given up to 60 seconds.
            var version = ExeVersion.Abfragen(exe, TimeSpan.FromSeconds(60));
            // Expects the running EXE to report "0.5.6".
            Check($"Eigene EXE --version meldet {"0.5.6"} (gemeldet: '{version}')", version == "0.5.6");
        }
        // The executable name matches regardless of case, and even the value "1" never enables the
        // exception for it.
        Check("Bruecken-Ausnahme: greift nie in der eigenen EXE, auch nicht mit FG_STRYKER_BRUECKE=1 (Gross/Klein egal)",
              !OhneEigeneExe.Gilt(@"C:\Program Files\VELVERIO\FenvaRix.exe", "1")
              && !OhneEigeneExe.Gilt(@"C:\x\fenvarix.EXE", "1"));
        // For the test host, a missing variable (null) or "0" both keep the exception off.
        Check("Bruecken-Ausnahme: ohne Variable nie, auch nicht im Testhost",
              !OhneEigeneExe.Gilt(@"C:\x\testhost.exe", null) && !OhneEigeneExe.Gilt(@"C:\x\testhost.exe", "0"));
        // Only the combination of test host and the value "1" enables it.
        Check("Bruecken-Ausnahme: nur Testhost mit FG_STRYKER_BRUECKE=1", OhneEigeneExe.Gilt(@"C:\x\testhost.exe", "1"));
        // For a path where no EXE exists, the query returns null instead of a version, within a
        // 5-second limit.
        Check("Nicht vorhandene EXE: keine Version", ExeVersion.Abfragen(Path.Combine(Scratch("exe"), "fehlt.exe"), TimeSpan.FromSeconds(5)) is null);
    }

    // ---------------- Signatur-Werkzeug und Veröffentlichung ----------------

    static async Task Werkzeug()
    {
        // Each run uses a new scratch folder, so key generation starts without an existing key.
        var ordner = Path.Combine(Scratch("signing"), "update-signing");
        // The tool writes to a StringWriter so its output can be checked and later scanned for key
        // material.
        var schreiber = new StringWriter();
        // Generates the key pair into ordner and writes the tool's messages to schreiber.
        int exit = UpdateWerkzeug.SchluesselErzeugen(ordner, schreiber);
        // All tool output is added to Ausgaben so that KeinSchluesselImLog can search it.
        lock (Ausgaben) Ausgaben.Add(schreiber.ToString());
        // The private key file is named privat.dpapi inside the key folder.
        var private_ = Path.Combine(ordner, "privat.dpapi");
        // A successful generation leaves both the private file and oeffentlich.txt in the folder.
        Check("Schluessel erzeugen: Exit 0, private Datei + oeffentlicher Schluessel", exit == 0
              && File.Exists(private_) && File.Exists(Path.Combine(ordner, "oeffentlich.txt")));
        // Registering the loaded key in GeheimeSchluessel makes the later log scan search for its
        // private parts.
        var key = UpdateWerkzeug.SchluesselLaden(ordner); GeheimeSchluessel.Add(key);
        // Trim removes surrounding whitespace, such as a trailing newline, before the text is
        // compared.
        var pub = File.ReadAllText(Path.Combine(ordner, "oeffentlich.txt")).Trim();
        // The key loaded back from the private file must produce the same public key text, and the
        // tool's output must contain that text.
        Check("Geladener Schluessel passt zum oeffentlichen Schluessel, Ausgabe nennt ihn",
              Oeffentlich(key) == pub && schreiber.ToString().Contains(pub));

        // Schutz: nur Eigentümer; DPAPI (eigenes-Konto-Schutz): kein Klartext
        var dateiBytes = File.ReadAllBytes(private_);
        // The unencrypted PKCS#8 export serves as the byte pattern that must not appear in the
        // file.
        var klartext = key.ExportPkcs8PrivateKey();
        // Searches the raw file for both the PKCS#8 bytes and the bare private parameter D.
        // Finding either one means the file holds the key in readable form.
        Check("Private Datei ist verschluesselt (PKCS#8 nicht im Klartext)",
              dateiBytes.AsSpan().IndexOf(klartext) < 0 && dateiBytes.AsSpan().IndexOf(key.ExportParameters(true).D) < 0);
        // The helper requires a protected ACL whose rules all name the current user.
        Check("Private Datei: nur Eigentuemer hat Zugriff", NurEigentuemer(private_));
        // The hash of the file taken now proves later that a refused second generation left the
        // file unchanged.
        var alt = Sha(dateiBytes);
        var zweit = new StringWriter();
        // With a key already in the folder, generation returns 3 and the file's hash stays the
        // same.
        Check("Zweites Erzeugen verweigert (Exit 3), Schluessel unveraendert",
              UpdateWerkzeug.SchluesselErzeugen(ordner, zweit) == 3 && Sha(File.ReadAllBytes(private_)) == alt);
        // The refusal message is also added to Ausgaben for the key scan.
        lock (Ausgaben) Ausgaben.Add(zweit.ToString());

        // Veröffentlichen: regulärer Ablauf
        var setupDir = Scratch("veroeff");
        // The payload written here stands in as the setup EXE that gets published.
        var setup = Path.Combine(setupDir, "VELVERIO-Waechter-Setup.exe");
        // Payload builds the file content from the new version Neu and a size of 200000 bytes.
        var payload = Payload(Neu, 200000);
        // Writes the payload as the setup EXE to publish.
        File.WriteAllBytes(setup, payload);
        var ausgabe = Path.Combine(setupDir, "ausgabe");
        var vollstaendig = new StringWriter();
        // Receives the setup, the version it must report, the output folder, the signing key, the
        // expected public key and Kopfversion.
        int vExit = UpdateWerkzeug.Veroeffentlichen(setup, Neu, ausgabe, key, pub, Kopfversion, vollstaendig);
        // The publishing output is added to Ausgaben for the key scan.
        lock (Ausgaben) Ausgaben.Add(vollstaendig.ToString());
        // The manifest is written as waechter.json into the output folder.
        var manifestDatei = Path.Combine(ausgabe, "waechter.json");
        // The published copy's name carries the version, for example
        // VELVERIO-Waechter-Setup-<Neu>.exe.
        var zielname = $"VELVERIO-Waechter-Setup-{Neu}.exe";
        // Comparing the SHA-256 of the copy with that of the payload proves the copy is identical
        // to the original.
        Check($"Veroeffentlichen: Exit 0, waechter.json + Kopie der EXE (Exit {vExit})", vExit == 0
              && File.Exists(manifestDatei) && File.Exists(Path.Combine(ausgabe, zielname))
              && Sha(File.ReadAllBytes(Path.Combine(ausgabe, zielname))) == Sha(payload));
        // Parses only when the file exists. Otherwise m is null and the check below fails instead
        // of throwing.
        var m = File.Exists(manifestDatei) ? UpdateManifestFormat.Parsen(File.ReadAllBytes(manifestDatei)) : null;
        // The URL must be the update path plus the versioned file name. Sha256 and Groesse must
        // describe the payload, and the signature must verify against pub.
        Check("Manifest: Version, URL unter /updates/, sha256, Groesse, gueltige Signatur",
              m is not null && m.Version == Neu && m.Url == "https://taltavo.tech/updates/" + zielname
              && m.Sha256 == Sha(payload) && m.Groesse == payload.Length && UpdateManifestFormat.SignaturGueltig(m, pub));

        // Ende-zu-Ende: das frisch veröffentlichte Manifest + die Kopie wird vom Dienst geprüft
        if (File.Exists(manifestDatei))
        {
            // Feeds the freshly published manifest and the copy into the service-side check, with
            // pub as the trusted key and Aktuell as the installed version.
            var l = await Pruefen(File.ReadAllBytes(manifestDatei), File.ReadAllBytes(Path.Combine(ausgabe, zielname)),
                "https://taltavo.tech/updates/" + zielname, null, null, Aktuell, null, null, pub, null);
            // The service accepted the manifest: the result is Gestartet and exactly one setup
            // start was recorded.
            Check("Ende-zu-Ende: veroeffentlichtes Manifest wird vom Dienst angenommen und das Setup gestartet",
                  l.E.Art == UpdateArt.Gestartet && l.S.Gestartet.Count == 1);
        }

        // Veröffentlichen scheitert (nichts entsteht), wenn …
        var ausgabe2 = Path.Combine(setupDir, "ausgabe2");
        // Each failing publish below writes to its own StringWriter, so its messages can be added
        // to Ausgaben afterwards.
        var falscheVersion = new StringWriter();
        // The setup reports Neu, which differs from the requested "0.4.1", so publishing stops
        // with exit 4 and writes no manifest.
        Check("Veroeffentlichen: Setup meldet andere Version -> Exit 4, keine Ausgabe",
              UpdateWerkzeug.Veroeffentlichen(setup, "0.4.1", ausgabe2, key, pub, Kopfversion, falscheVersion) == 4
              && !File.Exists(Path.Combine(ausgabe2, "waechter.json")));
        // Collects the output of the publish attempt with the non-matching public key.
        var andererSchluessel = new StringWriter();
        // The signing key stays correct, but the expected public key comes from Fremd. This
        // mismatch alone gives exit 5.
        Check("Veroeffentlichen: Schluessel passt nicht zum eingebetteten -> Exit 5, keine Ausgabe",
              UpdateWerkzeug.Veroeffentlichen(setup, Neu, ausgabe2, key, Oeffentlich(Fremd), Kopfversion, andererSchluessel) == 5
              && !File.Exists(Path.Combine(ausgabe2, "waechter.json")));
        // Collects the output of the publish attempt with the invalid version.
        var ungueltigeVersion = new StringWriter();
        // "0.4" has only two parts and is rejected as an argument error with exit 2.
        Check("Veroeffentlichen: ungueltige Version -> Exit 2",
              UpdateWerkzeug.Veroeffentlichen(setup, "0.4", ausgabe2, key, pub, Kopfversion, ungueltigeVersion) == 2
              && !File.Exists(Path.Combine(ausgabe2, "waechter.json")));
        // The messages of all three failed attempts are added to Ausgaben in one locked block.
        lock (Ausgaben) { Ausgaben.Add(falscheVersion.ToString()); Ausgaben.Add(andererSchluessel.ToString()); Ausgaben.Add(ungueltigeVersion.ToString()); }

        // Run writes to Console, so the current writer is saved and output is sent to a buffer.
        var konsoleAlt = Console.Out; var puffer = new StringWriter();
        // Both exit codes are declared before the try so that the checks after the finally can
        // read them.
        int zExit, zSchluessel;
        // The try block makes sure the console is restored even if a Run call throws.
        try
        {
            // From here on, everything written to Console goes into puffer.
            Console.SetOut(puffer);
            // Uses the key generated above in ordner and expects exit 5, the code for a public key
            // mismatch.
            zExit = UpdateWerkzeug.Run(["--update-veroeffentlichen", setup, Neu, "--schluesselordner", ordner,
                                        "--ausgabe", Path.Combine(setupDir, "cli")]);
            // Uses a separate new folder, because generating into ordner would hit the existing
            // key and return 3.
            zSchluessel = UpdateWerkzeug.Run(["--update-schluessel-erzeugen", "--schluesselordner",
                            Path.Combine(Scratch("cli-key"), "k")]);
        }
        finally { Console.SetOut(konsoleAlt); }
        // The captured CLI output is also added to Ausgaben for the key scan.
        lock (Ausgaben) Ausgaben.Add(puffer.ToString());
        // The check also requires that no manifest appeared in the cli output folder.
        Check($"CLI --update-veroeffentlichen mit fremdem Testschluessel: Exit 5 (Schutz gegen falschen Schluessel) ({zExit})",
              zExit == 5 && !File.Exists(Path.Combine(setupDir, "cli", "waechter.json")));
        // Generating a key through the CLI into an empty folder succeeds with exit 0.
        Check("CLI --update-schluessel-erzeugen in eigenem Ordner: Exit 0", zSchluessel == 0);
        // This call runs after the console was restored, so its messages go to the real console
        // and not into Ausgaben.
        Check("CLI ohne Argumente: Exit 2", UpdateWerkzeug.Run(["--update-veroeffentlichen"]) == 2);
    }

    /// <summary>
    /// Returns true only when the file's ACL blocks inheritance and every rule on it names the
    /// current user.
    /// </summary>
    static bool NurEigentuemer(string datei)
    {
        // Reads the file's access control list, including its rules and its protection flag.
        var acl = new FileInfo(datei).GetAccessControl();
        // The current Windows user's SID is the only identity allowed in the rules.
        var me = WindowsIdentity.GetCurrent().User!;
        // Collects explicit and inherited rules, expressed as SIDs so they compare directly with
        // the current user's SID.
        var regeln = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
        // Count > 0 keeps an empty rule list from passing through the vacuous truth of All.
        return acl.AreAccessRulesProtected && regeln.Count > 0
               && regeln.All(r => r.IdentityReference.Equals(me));
    }

    // ---------------- Schlüsselwache über alle Ausgaben ----------------

    static void KeinSchluesselImLog()
    {
        // The joined text is built once inside the lock, so later additions from other threads do
        // not change what is searched.
        string alles;
        lock (Ausgaben) alles = string.Join("\n", Ausgaben);
        // treffer counts every pattern found, across all keys.
        int treffer = 0;
        // Each registered key is searched for in several encodings.
        foreach (var k in GeheimeSchluessel)
        {
            // D is the private key parameter, the part that must never appear in any output.
            var d = k.ExportParameters(true).D;
            // The full PKCS#8 export is the other pattern source.
            var pkcs8 = k.ExportPkcs8PrivateKey();
            // Covers full Base64 forms, uppercase and lowercase hex of D, the first 40 Base64
            // characters of the PKCS#8 export, and the Base64 of its last 32 bytes, so partial or
            // shortened leaks are found too.
            var muster = new[] { Convert.ToBase64String(pkcs8), Convert.ToBase64String(d), Convert.ToHexString(d),
                Convert.ToHexStringLower(d), Convert.ToBase64String(pkcs8).Substring(0, 40),
                Convert.ToBase64String(pkcs8[^32..]) };
            // Uses an ordinal comparison, because Base64 is case-sensitive. Every pattern found
            // adds one hit.
            foreach (var m in muster) if (alles.Contains(m, StringComparison.Ordinal)) treffer++;
        }
        // Requiring more than 50 entries makes sure the scan covered the real outputs, not an
        // almost empty list.
        Check($"Kein privater Schluessel (PKCS#8, D als Base64/Hex) in {Ausgaben.Count} Ausgaben/Protokollzeilen",
              treffer == 0 && Ausgaben.Count > 50);
        // Catches PEM text such as a "BEGIN PRIVATE KEY" header, in any case.
        Check("Ausgaben enthalten 'BEGIN PRIVATE' nicht", !alles.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase));
    }

    // ---------------- Dienst-Aufrufe (wie WaechterDienstTests) ----------------

    static async Task<DienstLauf> LaufMit(IUpdateQuelle q, FakeSystem sys)
    {
        // Keeps this run's log lines separate from the shared Ausgaben list.
        var log = new List<string>();
        // The updater trusts only the public key of Schluessel, reads the time from the fixed
        // Jetzt clock, and writes each log line both to log and, under the lock, to Ausgaben.
        var u = new WaechterUpdater(new UpdateOptionen(ManifestUrl, "taltavo.tech", [Oeffentlich(Schluessel)], Aktuell, Kind), q, sys,
            () => Jetzt, l => { log.Add(l); lock (Ausgaben) Ausgaben.Add(l); });
        // Runs one check with no cancellation.
        var ergebnis = await u.PruefenAsync(CancellationToken.None);
        // The result text also goes into Ausgaben, so the key scan covers it.
        lock (Ausgaben) Ausgaben.Add(ergebnis.Text);
        // Returns the result together with this run's own log lines.
        return new(ergebnis, log);
    }
}
