/*
 * Runs the setup entry point against a FakeSetup and checks, through exit codes, console text,
 * recorded operations and written files, how command-line switches are validated and how the setup
 * log is produced. Each scenario builds its own fake, calls Setup with an optional question
 * recorder and an argument list, and then passes one boolean to Check together with a readable
 * description. Rejected runs must leave the fake's Ops list empty. SetupProtokoll reads log
 * content back out of the fake's file map so that several checks can look at every log of one mode
 * together.
 */
namespace FenvaRix;

public static partial class WaechterDienstTests
{
    // Setup/Deinstallation-Asserts.

    /// Alle angehaengten Zeilen der Setup-Protokolle eines Modus.
    private static string SetupProtokoll(FakeSetup f, string modus)
    {
        // Joins the contents of all matching files with newlines and returns an empty string when
        // none match. The path must lie under the log folder followed by a backslash, and the file
        // name must begin with the mode prefix including its trailing hyphen, so a koppeln log
        // never counts as install. Both tests ignore case.
        return string.Join(
            "\n",
            f.Dateien
                .Where(kv => kv.Key.StartsWith($"{P.Logs}\\", StringComparison.OrdinalIgnoreCase)
                             && Path.GetFileName(kv.Key).StartsWith($"waechter-setup-{modus}-", StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value));
    }

    /// <summary>
    /// Covers the parameter checks that end with exit 2, the missing-admin case with exit 3, and
    /// the confirmation question that ends with exit 4 on a no, plus the two ways the question is
    /// skipped.
    /// </summary>
    private static void SetupParameterVerhalten()
    {
        // Unbekanntes Argument (auch mit Gleichheitszeichen): Fehlertext nennt den Grund VOR der
        // Hilfe, Exit 2 - nichts am System wird angefasst.
        var f = new FakeSetup();
        // Every argument before /force is valid, so the check shows that one unknown switch is
        // enough to reject the whole command line.
        var r = Setup(f, null, "/install", "/quiet", "/kind=Bratatra", "/force");
        // The raw string literal removes the indentation of its closing quotes, so the expected
        // help text starts at column zero. The same text is repeated in four checks here, and a
        // change to the help output has to be copied into all four.
        Check("Pareto Setup: unbekanntes Argument -> Exit 2, Text nennt es, danach die Hilfe, keine Aenderung",
            r.Code == 2
            && r.Ausgabe.Contains("Unbekanntes Argument: /force")
            && r.Ausgabe.Contains("""
                FamilyGuard Setup (Bildschirmzeit, elterliche Kontrolle) - Taltavo KI Solution
                  /install /quiet /kind=<Konto>   installieren bzw. aktualisieren (Adminrechte noetig);
                                                  "FamilyGuard" (Desktop, Startmenue) und "Website anfragen" (Startmenue) legt NUR im Kinderkonto der Helfer mit dem
                                                  Token des Kindes an - das Setup fasst das Profil des Kindes nie an; in Administratorprofilen "FamilyGuard Eltern"
                                                  (Browser-Verknuepfung zum Eltern-Web), Standardkonten bleiben unveraendert; der Autostart fuer alle Benutzer wird entfernt
                                                  (der Dienst startet den Helfer im Kinderkonto), Verknuepfungen fuer alle Benutzer (bis 0.5.4), sobald das Kind seine eigenen hat
                  /uninstall /quiet               vollstaendig entfernen (Dienst, Autostart, Verknuepfungen fuer alle Benutzer und in Administratorprofilen, Dateien);
                                                  die Verknuepfungen im Profil des Kindes bleiben (nur der Helfer des Kindes raeumt dort auf)
                  /plan [/kind=<Konto>]           trocken: zeigt alle Schritte, aendert nichts
                  /koppeln=<CODE> [/geraet=<Name>] [/relay=https://...]
                                                  mit der Familie verbinden (Code aus der Eltern-App, 10 Min. gueltig);
                                                  allein oder zusammen mit /install
                  /install /quiet /kind=<Konto> /update
                                                  Auto-Update durch den Dienst: nur ueber eine bestehende Installation desselben Kindes;
                                                  Kopplung, Token, Regel und Zaehler bleiben; bei Fehler alte EXE zurueck und Dienst neu gestartet;
                                                  danach bis 10 Min. Gesundpruefung (Herzschlag angenommen + Regel geladen), sonst bei
                                                  erreichbarem Server bisherige Version zurueck und diese Version nicht erneut installieren
                Exit-Codes: 0 OK, 1 unerwartet, 2 Parameter, 3 keine Adminrechte, 4 abgebrochen, 10 Konto fehlt, 11 Konto ist Administrator,
                  20 Dateien, 21 Dienst einrichten, 22 Registry, 23 Daten/Startregel, 24 Dienststart, 25 Kopplung,
                  26 Update nicht moeglich (keine Installation / anderes Kind), 27 Update zurueckgestellt (keine Gesundmeldung, Server erreichbar),
                  30 Deinstallation unvollstaendig
                """)
            && f.Ops.Count == 0);

        // Schalterkombinationen / Paar-Pflichten: je eigener Fehlertext vor dem HILFE-Block.
        (string[] Argumente, string Grund)[] faelle =
        [
            (["/koppeln=ABCD"], "Kopplungscode hat ein falsches Format"),
            (["/koppeln=ABCD-EFGH", "/geraet= x"], "Geraetename ungueltig"),
            (["/install", "/quiet", "/kind=Bratatra", "/geraet=Pc"], "/geraet und /relay nur zusammen mit /koppeln"),
            (["/install", "/quiet", "/kind=Bratatra", "/relay=https://relay.example/"], "/geraet und /relay nur zusammen mit /koppeln"),
            (["/update", "/quiet"], "/update nur zusammen mit /install"),
            (["/install", "/quiet", "/kind=Bratatra", "/update", "/plan"], "/update nur zusammen mit /install"),
            (["/uninstall", "/quiet", "/update"], "/update nur zusammen mit /install"),
            (["/koppeln=ABCD-EFGH", "/relay=http://127.0.0.1:8080/"], "Relay-Adresse ungueltig"),
            (["/koppeln=ABCD-EFGH", "/relay=ftp://relay.example/"], "Relay-Adresse ungueltig"),
            (["/plan", "/kind=..\\x"], "Kontoname ungueltig"),
            (["/koppeln=ABCD-EFGH", "/uninstall", "/quiet"], "/koppeln passt nicht zu /uninstall"),
            (["/install", "/quiet"], "/kind=<Konto> fehlt oder ist ungueltig"),
        ];
        // Each tuple holds one command line and the reason text expected after "FEHLER: ". Going
        // by the cases, /koppeln wants a code in the four-dash-four form, a device name with a
        // leading space is refused, /relay accepts only https, and /update needs /install but not
        // /plan.
        foreach (var (argumente, grund) in faelle)
        {
            // A new fake for each case means Ops.Count == 0 proves that this one command line
            // changed nothing.
            var fall = new FakeSetup();
            var ergebnis = Setup(fall, null, argumente);
            // The check description includes the joined arguments, so a failure names the command
            // line that caused it.
            Check($"Pareto Setup: {string.Join(' ', argumente)} -> Exit 2 mit Grund '{grund}' und Hilfe, keine Aenderung",
                ergebnis.Code == 2
                && ergebnis.Ausgabe.Contains("FEHLER: " + grund)
                && ergebnis.Ausgabe.Contains("""
                    FamilyGuard Setup (Bildschirmzeit, elterliche Kontrolle) - Taltavo KI Solution
                      /install /quiet /kind=<Konto>   installieren bzw. aktualisieren (Adminrechte noetig);
                                                      "FamilyGuard" (Desktop, Startmenue) und "Website anfragen" (Startmenue) legt NUR im Kinderkonto der Helfer mit dem
                                                      Token des Kindes an - das Setup fasst das Profil des Kindes nie an; in Administratorprofilen "FamilyGuard Eltern"
                                                      (Browser-Verknuepfung zum Eltern-Web), Standardkonten bleiben unveraendert; der Autostart fuer alle Benutzer wird entfernt
                                                      (der Dienst startet den Helfer im Kinderkonto), Verknuepfungen fuer alle Benutzer (bis 0.5.4), sobald das Kind seine eigenen hat
                      /uninstall /quiet               vollstaendig entfernen (Dienst, Autostart, Verknuepfungen fuer alle Benutzer und in Administratorprofilen, Dateien);
                                                      die Verknuepfungen im Profil des Kindes bleiben (nur der Helfer des Kindes raeumt dort auf)
                      /plan [/kind=<Konto>]           trocken: zeigt alle Schritte, aendert nichts
                      /koppeln=<CODE> [/geraet=<Name>] [/relay=https://...]
                                                      mit der Familie verbinden (Code aus der Eltern-App, 10 Min. gueltig);
                                                      allein oder zusammen mit /install
                      /install /quiet /kind=<Konto> /update
                                                      Auto-Update durch den Dienst: nur ueber eine bestehende Installation desselben Kindes;
                                                      Kopplung, Token, Regel und Zaehler bleiben; bei Fehler alte EXE zurueck und Dienst neu gestartet;
                                                      danach bis 10 Min. Gesundpruefung (Herzschlag angenommen + Regel geladen), sonst bei
                                                      erreichbarem Server bisherige Version zurueck und diese Version nicht erneut installieren
                    Exit-Codes: 0 OK, 1 unerwartet, 2 Parameter, 3 keine Adminrechte, 4 abgebrochen, 10 Konto fehlt, 11 Konto ist Administrator,
                      20 Dateien, 21 Dienst einrichten, 22 Registry, 23 Daten/Startregel, 24 Dienststart, 25 Kopplung,
                      26 Update nicht moeglich (keine Installation / anderes Kind), 27 Update zurueckgestellt (keine Gesundmeldung, Server erreichbar),
                      30 Deinstallation unvollstaendig
                    """)
                && fall.Ops.Count == 0);
        }

        // Kollisionen, die Paar-Pflichten NICHT abfangen: /install + /uninstall und ein Aufruf ganz
        // ohne Schalter zeigen nur die Hilfe - kein FEHLER-Grund, Exit 2.
        var kollision = new FakeSetup();
        // Both runs share one fake, so the Ops.Count check at the end covers the two runs
        // together.
        var installUninstall = Setup(kollision, null, "/install", "/uninstall", "/quiet", "/kind=Bratatra");
        // The empty collection expression calls Setup with no arguments at all.
        var ohneSchalter = Setup(kollision, null, []);
        // The negative FEHLER checks separate this path from the cases above: here the help text
        // comes out with no reason line before it.
        Check("Pareto Setup: /install zusammen mit /uninstall bzw. gar kein Schalter -> nur die Hilfe (kein FEHLER-Grund), Exit 2",
            installUninstall.Code == 2 && ohneSchalter.Code == 2
            && installUninstall.Ausgabe.Contains("""
                FamilyGuard Setup (Bildschirmzeit, elterliche Kontrolle) - Taltavo KI Solution
                  /install /quiet /kind=<Konto>   installieren bzw. aktualisieren (Adminrechte noetig);
                                                  "FamilyGuard" (Desktop, Startmenue) und "Website anfragen" (Startmenue) legt NUR im Kinderkonto der Helfer mit dem
                                                  Token des Kindes an - das Setup fasst das Profil des Kindes nie an; in Administratorprofilen "FamilyGuard Eltern"
                                                  (Browser-Verknuepfung zum Eltern-Web), Standardkonten bleiben unveraendert; der Autostart fuer alle Benutzer wird entfernt
                                                  (der Dienst startet den Helfer im Kinderkonto), Verknuepfungen fuer alle Benutzer (bis 0.5.4), sobald das Kind seine eigenen hat
                  /uninstall /quiet               vollstaendig entfernen (Dienst, Autostart, Verknuepfungen fuer alle Benutzer und in Administratorprofilen, Dateien);
                                                  die Verknuepfungen im Profil des Kindes bleiben (nur der Helfer des Kindes raeumt dort auf)
                  /plan [/kind=<Konto>]           trocken: zeigt alle Schritte, aendert nichts
                  /koppeln=<CODE> [/geraet=<Name>] [/relay=https://...]
                                                  mit der Familie verbinden (Code aus der Eltern-App, 10 Min. gueltig);
                                                  allein oder zusammen mit /install
                  /install /quiet /kind=<Konto> /update
                                                  Auto-Update durch den Dienst: nur ueber eine bestehende Installation desselben Kindes;
                                                  Kopplung, Token, Regel und Zaehler bleiben; bei Fehler alte EXE zurueck und Dienst neu gestartet;
                                                  danach bis 10 Min. Gesundpruefung (Herzschlag angenommen + Regel geladen), sonst bei
                                                  erreichbarem Server bisherige Version zurueck und diese Version nicht erneut installieren
                Exit-Codes: 0 OK, 1 unerwartet, 2 Parameter, 3 keine Adminrechte, 4 abgebrochen, 10 Konto fehlt, 11 Konto ist Administrator,
                  20 Dateien, 21 Dienst einrichten, 22 Registry, 23 Daten/Startregel, 24 Dienststart, 25 Kopplung,
                  26 Update nicht moeglich (keine Installation / anderes Kind), 27 Update zurueckgestellt (keine Gesundmeldung, Server erreichbar),
                  30 Deinstallation unvollstaendig
                """)
            && ohneSchalter.Ausgabe.Contains("""
                FamilyGuard Setup (Bildschirmzeit, elterliche Kontrolle) - Taltavo KI Solution
                  /install /quiet /kind=<Konto>   installieren bzw. aktualisieren (Adminrechte noetig);
                                                  "FamilyGuard" (Desktop, Startmenue) und "Website anfragen" (Startmenue) legt NUR im Kinderkonto der Helfer mit dem
                                                  Token des Kindes an - das Setup fasst das Profil des Kindes nie an; in Administratorprofilen "FamilyGuard Eltern"
                                                  (Browser-Verknuepfung zum Eltern-Web), Standardkonten bleiben unveraendert; der Autostart fuer alle Benutzer wird entfernt
                                                  (der Dienst startet den Helfer im Kinderkonto), Verknuepfungen fuer alle Benutzer (bis 0.5.4), sobald das Kind seine eigenen hat
                  /uninstall /quiet               vollstaendig entfernen (Dienst, Autostart, Verknuepfungen fuer alle Benutzer und in Administratorprofilen, Dateien);
                                                  die Verknuepfungen im Profil des Kindes bleiben (nur der Helfer des Kindes raeumt dort auf)
                  /plan [/kind=<Konto>]           trocken: zeigt alle Schritte, aendert nichts
                  /koppeln=<CODE> [/geraet=<Name>] [/relay=https://...]
                                                  mit der Familie verbinden (Code aus der Eltern-App, 10 Min. gueltig);
                                                  allein oder zusammen mit /install
                  /install /quiet /kind=<Konto> /update
                                                  Auto-Update durch den Dienst: nur ueber eine bestehende Installation desselben Kindes;
                                                  Kopplung, Token, Regel und Zaehler bleiben; bei Fehler alte EXE zurueck und Dienst neu gestartet;
                                                  danach bis 10 Min. Gesundpruefung (Herzschlag angenommen + Regel geladen), sonst bei
                                                  erreichbarem Server bisherige Version zurueck und diese Version nicht erneut installieren
                Exit-Codes: 0 OK, 1 unerwartet, 2 Parameter, 3 keine Adminrechte, 4 abgebrochen, 10 Konto fehlt, 11 Konto ist Administrator,
                  20 Dateien, 21 Dienst einrichten, 22 Registry, 23 Daten/Startregel, 24 Dienststart, 25 Kopplung,
                  26 Update nicht moeglich (keine Installation / anderes Kind), 27 Update zurueckgestellt (keine Gesundmeldung, Server erreichbar),
                  30 Deinstallation unvollstaendig
                """)
            && !installUninstall.Ausgabe.Contains("FEHLER") && !ohneSchalter.Ausgabe.Contains("FEHLER")
            && kollision.Ops.Count == 0);

        // Adminrechte fehlen: Exit 3 mit Klartext, ohne eine einzige Aenderung.
        var ohneAdmin = new FakeSetup { IstAdmin = false };
        // The arguments are otherwise valid, so the admin check is the only thing that can fail.
        var keineRechte = Setup(ohneAdmin, null, "/install", "/quiet", "/kind=Bratatra");
        // The message must name both the cause and the exit code in brackets.
        Check("Pareto Setup: ohne Adminrechte -> Exit 3, Meldung nennt Adminrechte und Exit 3, keine Aenderung",
            keineRechte.Code == 3 && keineRechte.Ausgabe.Contains("FEHLER: Adminrechte fehlen")
            && keineRechte.Ausgabe.Contains("(Exit 3)") && ohneAdmin.Ops.Count == 0);

        // Rueckfrage (ohne /quiet) NUR bei /install, /uninstall, reinem /koppeln: die Schlussfrage
        // nennt, wen das Setup betrifft. "Nein" beendet ohne Aenderung mit Exit 4 "Abgebrochen.".
        var frageNein = new FrageProtokoll(false);
        // This fake is reused for all three no-answer runs, so each later Ops.Count check also
        // covers the earlier runs.
        var neinAdmin = new FakeSetup();
        // The recorder is built with false, and the test expects that answer to abort the run. No
        // /quiet is given, so the question has to be asked.
        var abgebrochen = Setup(neinAdmin, frageNein, "/install", "/kind=Bratatra");
        // The list pattern with a single element requires exactly one question, and that question
        // must name the quoted account and the action.
        Check("Pareto Setup: Rueckfrage bei /install nennt das Kinderkonto; 'Nein' -> Exit 4 und 'Abgebrochen. (Exit 4)', nichts geaendert",
            abgebrochen.Code == 4
            && frageNein.Texte is [var fragetext]
            && fragetext.Contains("'Bratatra'") && fragetext.Contains("installieren")
            && abgebrochen.Ausgabe.Contains("Abgebrochen. (Exit 4)")
            && neinAdmin.Ops.Count == 0);
        var frageUninstall = new FrageProtokoll(false);
        // A plain /uninstall needs no /kind, and only the exit code is used here.
        var uninstallAbbruch = Setup(neinAdmin, frageUninstall, "/uninstall").Code;
        // The same single-element pattern checks that uninstall asks one question of its own.
        Check("Pareto Setup: Rueckfrage bei /uninstall fragt nach dem vollstaendigen Entfernen; 'Nein' -> Exit 4, nichts geaendert",
            uninstallAbbruch == 4 && frageUninstall.Texte is [var uninstallTxt] && uninstallTxt.Contains("vollstaendig entfernen")
            && neinAdmin.Ops.Count == 0);
        var fragekl = new FrageProtokoll(false);
        // /koppeln on its own, without /install, is the third case that asks before running.
        var koppelAbbruch = Setup(neinAdmin, fragekl, "/koppeln=ABCD-EFGH").Code;
        // The question text must say what connecting does.
        Check("Pareto Setup: Rueckfrage bei reinem /koppeln fragt nach dem Verbinden mit der Familie; 'Nein' -> Exit 4, nichts geaendert",
            koppelAbbruch == 4 && fragekl.Texte is [var klTxt] && klTxt.Contains("mit der Familie verbinden")
            && neinAdmin.Ops.Count == 0);
        // /quiet (auch in Grossbuchstaben) fragt nie nach - selbst bei einer Rueckfrage mit "Nein".
        var frageLeise = new FrageProtokoll(false);
        // A new fake here lets DienstLaeuft show the result of this run alone.
        var quietAdmin = new FakeSetup();
        // Switch names are given in capitals to prove they are matched without regard to case,
        // while the account name keeps its spelling.
        var quietLauf = Setup(quietAdmin, frageLeise, "/INSTALL", "/QUIET", "/KIND=Bratatra");
        // An empty Texte list shows the recorder was never asked, and a running service shows the
        // installation went all the way through.
        Check("Pareto Setup: /quiet (auch gross geschrieben) fragt nie nach - selbst bei einer Rueckfrage mit 'Nein' wird installiert",
            quietLauf.Code == 0 && frageLeise.Texte.Count == 0 && quietAdmin.DienstLaeuft);
        // Ohne /quiet, aber ohne Rueckfrage-Objekt (kein Dialog moeglich): die Rueckfrage entfaellt,
        // das Setup laeuft durch.
        var ohneFrage = new FakeSetup();
        // A null recorder with no /quiet is the case where no dialog is available.
        var ohneQuietleiseLauf = Setup(ohneFrage, null, "/install", "/kind=Bratatra");
        // Exit 0 together with a running service shows that the missing question object did not
        // stop the run.
        Check("Pareto Setup: ohne /quiet, aber ohne Rueckfrage-Objekt (kein Dialog moeglich) -> keine Rueckfrage, es laeuft durch",
            ohneQuietleiseLauf.Code == 0 && ohneFrage.DienstLaeuft);
    }

    /// <summary>
    /// Checks the name, content, ordering and failure handling of the setup log file, mostly by
    /// reading the fake's Dateien map and Ops list after a run.
    /// </summary>
    private static void SetupProtokollVerhalten()
    {
        // Datei: Zeitstempel + Modus (install); erste Zeile mit lokalem Zeitstempel (Offset), Version,
        // Modus, EXE; DatenWurzel und logs getrennt angelegt; Datei identisch zur Konsolenausgabe.
        var install = new FakeSetup();
        // A quiet install for a valid account is the baseline run whose log the next checks
        // inspect.
        var installRes = Setup(install, null, "/install", "/quiet", "/kind=Bratatra");
        // The time part of the expected name is written out literally, so it must match the time
        // the FakeSetup run produces.
        var installDatei = Path.Combine(P.Logs, "waechter-setup-install-20261105-180000.log");
        // Operations are recorded as "name|path" strings, which is why exact strings are searched
        // for here.
        Check("Pareto Setup Protokoll: Datei waechter-setup-install-<Zeit>.log im Logordner; DatenWurzel und logs werden angelegt",
            installRes.Code == 0 && install.Dateien.ContainsKey(installDatei)
            && install.Ops.Contains($"OrdnerAnlegen|{P.DatenWurzel}") && install.Ops.Contains($"OrdnerAnlegen|{P.Logs}"));
        // With an empty default, a missing log makes the following checks fail instead of
        // throwing.
        var installLog = install.Dateien.GetValueOrDefault(installDatei, "");
        // The equality check requires the whole file to match the console output exactly, not just
        // to contain the header line.
        Check("Pareto Setup Protokoll: erste Zeile mit Zeitstempel (Offset), Version, Modus und EXE; Datei und Konsolenausgabe sind identisch",
            installLog.Contains($"+01:00 FamilyGuard Setup 0.5.6, Modus install, EXE {install.EigeneExe}")
            && installLog == installRes.Ausgabe);
        // The negative check rules out anything following the exit code on the final result line.
        Check("Pareto Setup Protokoll: Kindzeile mit Konto und SID, Schlusszeile ohne Zusatz",
            installLog.Contains("Kind: Bratatra SID=S-1-5-21-1111111111-2222222222-3333333333-1001")
            && installLog.Contains(
                "Der Dienst startet den Helfer in der Sitzung von Bratatra (sofort, wenn sie angemeldet ist, sonst bei der Anmeldung). ERGEBNIS: OK (Exit 0)")
            && !installLog.Contains("(Exit 0),"));
        // Jeder ausgefuehrte Schritt steht als "OK     <Schritt>" im Protokoll, in der Reihenfolge.
        List<string> schritte =
        [
            $"Laufende Version anhalten (Dienst stoppen, eigene Helfer beenden)", $"Programm nach {P.Exe}",
            $"Daten, Konfiguration und Startregel unter {P.Daten}", DienstSchritt,
            "Eintrag in Apps/Programme und Features",
            "kein Autostart-Eintrag fuer alle Benutzer (der Dienst startet den Helfer in der Sitzung des Kindes)",
            "Dienst starten",
        ];
        // Zip with Skip(1) pairs each step with the next one, giving six pairs for seven steps.
        // Every pair must have a smaller first-occurrence index for its first element. The All
        // check before it makes sure no IndexOf returns -1, which would otherwise pass the
        // comparison by accident.
        Check("Pareto Setup Protokoll: jeder Installationsschritt steht als 'OK     <Schritt>' im Protokoll, in der Reihenfolge der Ausfuehrung",
            schritte.All(s => installLog.Contains($"OK     {s}"))
            && schritte.Zip(schritte.Skip(1)).All(p => installLog.IndexOf($"OK     {p.First}", StringComparison.Ordinal)
                < installLog.IndexOf($"OK     {p.Second}", StringComparison.Ordinal)));

        // DatenWurzel/logs bereits vorhanden (Fake): vorhandene Ordner werden nicht erneut angelegt,
        // Protokoll trotzdem geschrieben.
        var vorhandeneOrdner = new FakeSetup();
        // Adding the folders to Ordner beforehand makes the fake treat them as already present.
        vorhandeneOrdner.Ordner.Add(P.DatenWurzel);
        // Both the data root and the log folder are pre-seeded, so neither should be created.
        vorhandeneOrdner.Ordner.Add(P.Logs);
        // The result is not used here, and the next check looks only at operations and the log.
        Setup(vorhandeneOrdner, null, "/install", "/quiet", "/kind=Bratatra");
        // SetupProtokoll merges every install log, so the result line counts wherever it was
        // written.
        Check("Pareto Setup Protokoll: vorhandene Ordner DatenWurzel/logs werden nicht erneut angelegt, Protokoll trotzdem geschrieben",
            !vorhandeneOrdner.Ops.Contains($"OrdnerAnlegen|{P.DatenWurzel}")
            && !vorhandeneOrdner.Ops.Contains($"OrdnerAnlegen|{P.Logs}")
            && SetupProtokoll(vorhandeneOrdner, "install").Contains("ERGEBNIS: OK"));

        // Modus im Dateinamen: Deinstallation und separat ausgefuehrtes /koppeln auf Bestandsinstallation
        // (eigene Datei `koppeln`); bei /install + /koppeln bleibt es EIN Protokoll (install).
        var paketInstall = new FakeSetup();
        // The install and uninstall run on the same fake, so the uninstall removes a real
        // installation and both logs end up in one file map.
        Setup(paketInstall, null, "/install", "/quiet", "/kind=Bratatra");
        // The mode filter in SetupProtokoll tells the two logs apart inside that shared map.
        Setup(paketInstall, null, "/uninstall", "/quiet");
        // The service reply echoes the request's Id back, so the pairing reply matches the request
        // that was sent.
        var allein = new FakeSetup { Dienstantwort = a => new KoppelErgebnis(a.Id, true, SetupZeit, "d_0123456789abcdef01234567", null) };
        // Installing and pairing in one call is expected to write only an install log.
        Setup(allein, null, "/install", "/quiet", "/kind=Bratatra", "/koppeln=AB2C-D3EF");
        // Starting from the state that Installiert() returns gives the pure pairing run an
        // existing installation to work on.
        var reinerKoppler = Installiert();
        // The same successful reply as above means only the form of the call differs between the
        // two pairing runs.
        reinerKoppler.Dienstantwort = a => new KoppelErgebnis(a.Id, true, SetupZeit, "d_0123456789abcdef01234567", null);
        // /quiet skips the question that a pure /koppeln would otherwise ask.
        Setup(reinerKoppler, null, "/koppeln=AB2C-D3EF", "/quiet");
        // An empty string from SetupProtokoll means no koppeln file was written at all. The
        // pairing result instead shows up in the install log as "Gekoppelt als".
        Check("Pareto Setup Protokoll: Modus im Dateinamen - uninstall, reines koppeln; bei /install + /koppeln nur EIN Protokoll (install), kein zweites 'koppeln'",
            SetupProtokoll(paketInstall, "uninstall").Contains("Modus uninstall")
            && SetupProtokoll(reinerKoppler, "koppeln").Contains("Modus koppeln")
            && SetupProtokoll(allein, "koppeln") == "" && SetupProtokoll(allein, "install").Contains("Gekoppelt als"));

        // Protokollordner nicht anlegbar: WARNUNG auf der Konsole, kein Protokollversuch; die
        // Deinstallation (ohne Vorbedingung) laeuft normal mit Exit 0.
        var ohne = new FakeSetup();
        // Listing an operation name in Fehler makes the fake fail that operation, and the expected
        // message "Testfehler OrdnerAnlegen" comes from that failure.
        ohne.Fehler.Add("OrdnerAnlegen");
        // Folder creation fails for this run, so the test can check whether the uninstall still
        // finishes.
        var ohneRes = Setup(ohne, null, "/uninstall", "/quiet");
        // This prefix test has no trailing backslash and is wider than the one in SetupProtokoll,
        // so any path starting with the log folder path counts. The Ops check shows that no append
        // was even attempted.
        Check("Pareto Setup Protokoll: Logordner nicht anlegbar -> WARNUNG auf der Konsole, kein Protokollversuch, Deinstallation laeuft trotzdem (Exit 0)",
            ohneRes.Code == 0 && ohneRes.Ausgabe.Contains("WARNUNG: Protokollordner nicht anlegbar: Testfehler OrdnerAnlegen")
            && ohneRes.Ausgabe.Contains("ERGEBNIS: OK (Exit 0)")
            && !ohne.Dateien.Keys.Any(x => x.StartsWith(P.Logs, StringComparison.OrdinalIgnoreCase))
            && !ohne.Ops.Any(x => x.StartsWith("DateiAnhaengen|")));

        // Schreibfehler auf die Protokolldatei bricht die Installation NIE ab.
        var hakt = new FakeSetup();
        // Here only appends fail, so the log folder exists but every write to the file is refused.
        hakt.Fehler.Add("DateiAnhaengen");
        var haktRes = Setup(hakt, null, "/install", "/quiet", "/kind=Bratatra");
        // A running service and the result line on the console show that the install finished and
        // printed normally despite the failed writes.
        Check("Pareto Setup Protokoll: Schreibfehler im Protokoll bricht die Installation nie ab (Exit 0, Konsole zeigt weiter alles)",
            haktRes.Code == 0 && hakt.DienstLaeuft && haktRes.Ausgabe.Contains("ERGEBNIS: OK (Exit 0)"));
    }
}
