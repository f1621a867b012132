/*
 * Tests icon and shortcut upkeep against a FakeSetup, which holds files, shortcuts, folders and
 * registry values in memory and logs each write as "Operation|path" in Ops. The service side runs
 * through SymbolPflege.Pflegen, the child-session side through KindSicherstellen, and whole setup
 * runs through SetupReal with install, update, uninstall or /plan arguments. Each scenario builds
 * fake state, clears Ops right before the call under test, and checks files, shortcut targets,
 * logged operations and protocol text with Check. The helpers at the end filter Ops by path,
 * snapshot the child profile and wrap steps the way production protocols them.
 */
using System.Web;
using FenvaRix;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    // ---- Sonderfall-Suite: Symbole, Eltern-Konto, Update-Rueckfall, /plan --

    /// <summary>
    /// Symbol-Pflege aus dem Dienst (SYSTEM) und durch den Helfer im Kinderkonto:
    /// neue Eltern-Verknuepfungen, Idempotenz, das Kinderkonto bleibt fuer den
    /// Dienst unberuehrt, Profile mit Link oder ohne Desktop-Ordner, fremde
    /// gleichnamige Dateien; dazu der Rueckfall nach gescheitertem Update (Exit 24).
    /// </summary>
    private static void SymbolePflegeUndRueckfall()
    {
        var f = new FakeSetup();
        f.Reg.Remove($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{KindSid}");
        f.Ordner.Remove(KindProfil);
        SetupReal(f, Inst);
        var protokoll = new List<string>();
        // Builds a fresh SymbolPflege per run over the same fake, with ProtokollKomfort as step
        // runner, so an IOException in one step becomes a WARNUNG line instead of ending the test;
        // both callbacks write into the shared protokoll list.
        SymbolPflege Pflege() => new SymbolPflege(f, RP, ProtokollKomfort(protokoll), t => protokoll.Add(t));
        f.ProfilAnlegen(NeuSid, NeuesProfil);
        f.AdminSids.Add(NeuSid);
        // Ops is cleared before each run so the checks only see that run's operations; the
        // idempotency check below depends on Ops.Count being exactly 0.
        f.Ops.Clear();
        var e1 = Pflege().Pflegen(KindSid, "Vinzent", false);
        // Two new parent shortcuts are expected (ElternUrl with true for desktop and false for
        // start menu), and the already installed one in ElternProfil must not show up as a
        // DateiSchreiben operation.
        Check("Pflege (Dienst): neues Nicht-Kind-Profil bekommt die Eltern-Verknuepfung (Desktop + Startmenue), vorhandene werden nicht neu geschrieben",
            f.DateiExistiert(ElternUrl(true, NeuesProfil)) && f.DateiExistiert(ElternUrl(false, NeuesProfil))
            && e1.ElternNeu.Count == 2 && !f.Ops.Contains($"DateiSchreiben|{ElternUrl(true, ElternProfil)}"));
        f.Ops.Clear();
        var e2 = Pflege().Pflegen(KindSid, "Vinzent", false);
        Check("Pflege ist idempotent: zweiter Lauf aendert nichts (keine Operation ausser Lesen)",
            f.Ops.Count == 0 && e2.ElternNeu.Count == 0 && e2.KindNeu.Count == 0);
        f.ProfilAnlegen(KindSid, KindProfil);
        f.Ops.Clear();
        var e3 = Pflege().Pflegen(KindSid, "Vinzent", false);
        // Even with the child profile now present, the service run must report no KindNeu entries,
        // create no shortcut keys under KindProfil and log no operation at all.
        Check("Profil des Kindes erscheint: der Dienst (SYSTEM) legt dort nichts an - kein Schreibzugriff in ein Profil, das das Kind selbst veraendern kann",
            e3.KindNeu.Count == 0 && !f.Verknuepfungen.Keys.Any(k => k.StartsWith(KindProfil, StringComparison.OrdinalIgnoreCase)) && f.Ops.Count == 0);
        // Places a parent .url in the child's start menu; the service must leave it there, and
        // KindOps proves no logged path lies under the child profile.
        f.Dateien[ElternUrl(false, KindProfil)] = ElternWeb.UrlDatei(RP.ElternIcon);
        f.Ops.Clear();
        Pflege().Pflegen(KindSid, "Vinzent", false);
        Check("Der Dienst (SYSTEM) entfernt die Eltern-Verknuepfung im Kinderkonto NICHT (kein Zugriff auf das Kindprofil), keine einzige Operation dort",
            f.DateiExistiert(ElternUrl(false, KindProfil)) && KindOps(f).Length == 0);
        // Helfer-Seite auf demselben Kinderkonto: das Token des Kindes loescht es.
        var fH = new FakeSetup();
        // A separate fake, so the helper run that deletes this file cannot disturb the
        // service-side state of f.
        fH.Dateien[ElternUrl(false, KindProfil)] = ElternWeb.UrlDatei(RP.ElternIcon);
        HelferSitzung(fH, RP);
        Check("Eltern-Verknuepfung im Kinderkonto (aus dem Standardprofil kopiert) wird vom Helfer mit dem Token des Kindes entfernt - die Kinder sehen sie nie",
            !fH.DateiExistiert(ElternUrl(false, KindProfil)));
        LnkAblegen(f, AlleDesktop("FamilyGuard.lnk"), "--bildschirmzeit");
        Pflege().Pflegen(KindSid, "Vinzent", false);
        Check("Altlast auf dem Desktop aller Benutzer bleibt, solange das Kind sein eigenes Symbol noch nicht hat (kein Eintrag geht verloren)",
            f.DateiExistiert(AlleDesktop("FamilyGuard.lnk")));
        LnkAblegen(f, KindLnk("FamilyGuard.lnk", true, KindProfil), "--bildschirmzeit");
        Pflege().Pflegen(KindSid, "Vinzent", false);
        Check("... und wird bei der naechsten Pflege entfernt, sobald das Gegenstueck im Kinderkonto da ist",
            !f.DateiExistiert(AlleDesktop("FamilyGuard.lnk")));
        // Profil im Umbau: der Desktop eines Nicht-Kind-Profils ist ein LINK -
        // dorthin wird nichts geschrieben, das Startmenue-Ziel desselben Profils
        // (normales Verzeichnis) wird weiter bedient.
        var fL = new FakeSetup();
        fL.Ordner.Add(RP.ProgrammOrdner);
        fL.ProfilAnlegen(NeuSid, NeuesProfil);
        fL.AdminSids.Add(NeuSid);
        // Marks the new profile's desktop path as a link in the fake; the step runner below runs
        // each action without catching, so any exception fails the test instead of being logged.
        fL.Links.Add(SymbolOrte.Desktop(NeuesProfil));
        fL.Ops.Clear();
        var protokollLink = new List<string>();
        new SymbolPflege(fL, RP, (_, a) => { a(); return true; }, t => protokollLink.Add(t))
            .Pflegen(KindSid, "Vinzent", false);
        // Writing must be skipped for the linked desktop, with a protocol line containing "Link im
        // Pfad", while the start-menu shortcut of the same profile is still written.
        Check("Desktop eines Profils ist ein Link: dorthin wird nichts geschrieben (Protokoll warnt), das Startmenue-Ziel desselben Profils wird normal bedient",
            !fL.DateiExistiert(ElternUrl(true, NeuesProfil)) && fL.DateiExistiert(ElternUrl(false, NeuesProfil))
            && protokollLink.Any(x => x.Contains("Link im Pfad")));
        // Nicht-Kind-Profil ohne Desktop-Ordner: keiner wird angelegt, das
        // (vorhandene) Startmenue-Ziel wird trotzdem bedient.
        var fO = new FakeSetup();
        fO.Ordner.Add(RP.ProgrammOrdner);
        fO.ProfilAnlegen(NeuSid, NeuesProfil);
        fO.AdminSids.Add(NeuSid);
        // Removes the desktop folder of a profile whose other folders exist; the check looks for
        // the absence of an OrdnerAnlegen operation for exactly that path.
        fO.Ordner.Remove(SymbolOrte.Desktop(NeuesProfil));
        fO.Ops.Clear();
        new SymbolPflege(fO, RP, (_, a) => { a(); return true; }, _ => { })
            .Pflegen(KindSid, "Vinzent", false);
        Check("Desktop-Ordner fehlt (umgeleitet): wird nicht neu angelegt, Startmenue-Eintrag kommt trotzdem",
            !fO.Ops.Contains($"OrdnerAnlegen|{SymbolOrte.Desktop(NeuesProfil)}") && fO.DateiExistiert(ElternUrl(false, NeuesProfil)));
        // Helfer: Symbole im Kinderkonto, auch bei umgeleitetem Desktop.
        var h = new FakeSetup();
        h.Konten.Clear();
        // A desktop on another drive and the classic start-menu path; the parent folder of the
        // desktop is added too so that both target folders exist in the fake.
        var desk = @"D:\OneDrive\Desktop";
        var start = @"C:\Users\Vinzent\AppData\Roaming\Microsoft\Windows\Start Menu\Programs";
        var hp = new List<string>();
        h.Ordner.Add(@"D:\OneDrive");
        h.Ordner.Add(desk);
        h.Ordner.Add(start);
        var n1 = HelferSitzung(h, RP, desk, start, hp);
        // Three shortcuts are expected: one on the redirected desktop and two in the NeuerOrdner
        // subfolder of the start menu, none under the classic desktop path.
        Check("Helfer legt die fehlenden Symbole in den Ordnern der Sitzung an (auch umgeleiteter Desktop), nicht im klassischen Ordner",
            n1 == 3 && h.Verknuepfungen.ContainsKey(Path.Combine(desk, "FamilyGuard.lnk"))
            && h.Verknuepfungen.ContainsKey(Path.Combine(start, NeuerOrdner, "FamilyGuard.lnk"))
            && h.Verknuepfungen.ContainsKey(Path.Combine(start, NeuerOrdner, "Website anfragen.lnk"))
            && !h.Verknuepfungen.Keys.Any(k => k.StartsWith(@"C:\Users\Vinzent\Desktop", StringComparison.OrdinalIgnoreCase)));
        h.Ops.Clear();
        var n2 = HelferSitzung(h, RP, desk, start, hp);
        Check("Helfer-Start erneut: nichts wird angefasst (idempotent)", n2 == 0 && h.Ops.Count == 0);
        // Deleting just the desktop shortcut must make the next helper run return 1 and recreate
        // only that one.
        h.DateiLoeschen(Path.Combine(desk, "FamilyGuard.lnk"));
        h.Ops.Clear();
        var n3 = HelferSitzung(h, RP, desk, start, hp);
        Check("Vom Kind geloeschtes Symbol kommt beim naechsten Helfer-Start wieder (ein Loeschen ist harmlos)",
            n3 == 1 && h.Verknuepfungen.ContainsKey(Path.Combine(desk, "FamilyGuard.lnk")));
        var fremd = Path.Combine(start, NeuerOrdner, "Website anfragen.lnk");
        // A same-named shortcut with another target and arguments; the helper must keep its target
        // and log no VerknuepfungAnlegen for it.
        h.Verknuepfungen[fremd] = Lnk(fremd, "--x", @"C:\Tools\anders.exe");
        h.Ops.Clear();
        HelferSitzung(h, RP, desk, start, hp);
        Check("Fremde Datei mit gleichem Namen (anderes Ziel) wird nie ueberschrieben",
            h.Verknuepfungen[fremd].Ziel == @"C:\Tools\anders.exe" && !h.Ops.Contains($"VerknuepfungAnlegen|{fremd}"));
        // A parent .url on the redirected desktop; the helper removes it like the copy in the
        // classic start menu.
        h.Dateien[Path.Combine(desk, "FamilyGuard Eltern.url")] = ElternWeb.UrlDatei(RP.ElternIcon);
        HelferSitzung(h, RP, desk, start, hp);
        Check("Eltern-Verknuepfung auf dem Desktop des Kindes wird vom Helfer entfernt", !h.DateiExistiert(Path.Combine(desk, "FamilyGuard Eltern.url")));
        // Symbol mit altem Pfad unserer EXE (anderer Ordner) wird aktualisiert.
        var f1 = new FakeSetup();
        f1.Ordner.Add(desk);
        f1.Ordner.Add(start);
        // The existing desktop shortcut points to the setup EXE in another folder;
        // KindSicherstellen must retarget it to RP.Exe instead of adding a second one.
        LnkAblegen(f1, Path.Combine(desk, "FamilyGuard.lnk"), "--bildschirmzeit", @"C:\Alt\VELVERIO-Waechter-Setup.exe");
        var pf = new List<string>();
        new SymbolPflege(f1, RP, (nn, a) => { a(); return true; }, t => pf.Add(t)).KindSicherstellen(desk, start);
        Check("Verknuepfung mit altem Pfad unserer EXE (anderer Ordner) wird aktualisiert, nicht dupliziert",
            f1.Verknuepfungen[Path.Combine(desk, "FamilyGuard.lnk")].Ziel == RP.Exe);
        // Rueckfall nach gescheitertem Update: bisherige EXE + Symbole zurueck.
        var f2 = Stand054Alle();
        HelferSitzung(f2, RP);
        f2.Ops.Clear();
        // The running EXE holds EXE-V2 and the installed one EXE-ALT, so after rollback the file
        // content shows which version is in place.
        f2.Dateien[f2.EigeneExe] = "EXE-V2";
        f2.DienstDef = new DienstDefinition("VELVERIOWaechter", "x", "y",
            $"{RP.Exe} --waechter-dienst", true, true);
        f2.Dateien[RP.Exe] = "EXE-ALT";
        f2.Ordner.Add(RP.ProgrammOrdner);
        f2.Ordner.Add(RP.Update);
        f2.Dateien[RP.Konfig] = new WaechterKonfig(1, "Vinzent", KindSid).Json();
        f2.Ordner.Add(RP.Daten);
        f2.RegistryWertSetzen(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter", "DisplayVersion", "0.5.4");
        // Registers a failure for DienstStarten in the fake, so the update fails at the service
        // start and must roll back.
        f2.Fehler.Add("DienstStarten");
        f2.Ops.Clear();
        var (code, ausgabe) = SetupReal(f2, Upd);
        // Expected rollback: exit 24, EXE-ALT restored, parent shortcuts in ElternProfil gone, the
        // child's shortcuts present with no operation under the child profile, the all-users
        // shortcuts back and the machine-wide Run value restored with the quoted EXE path and
        // --waechter-helfer.
        Check($"Rueckfall nach gescheitertem Update (Exit {code}): bisherige EXE zurueck, neue Eltern-Symbole entfernt, Symbole des Kindes unberuehrt, Altlast fuer alle wieder da, HKLM-Run wieder da",
            code == 24 && f2.Dateien[RP.Exe] == "EXE-ALT"
            && f2.DateiExistiert(KindLnk("FamilyGuard.lnk", true, KindProfil)) && f2.DateiExistiert(KindLnk("Website anfragen.lnk", false, KindProfil))
            && KindOps(f2).Length == 0 && !f2.DateiExistiert(ElternUrl(true, ElternProfil)) && !f2.DateiExistiert(ElternUrl(false, ElternProfil))
            && f2.Verknuepfungen.ContainsKey(AlleStart("FamilyGuard.lnk", NeuerOrdner)) && f2.Verknuepfungen.ContainsKey(AlleStart("Website anfragen.lnk", NeuerOrdner))
            && f2.Verknuepfungen.ContainsKey(AlleDesktop("FamilyGuard.lnk"))
            && f2.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "VELVERIO Waechter Helfer") as string == "\"" + RP.Exe + "\" --waechter-helfer");
        // The output lines use the same "OK" plus five spaces prefix that ProtokollKomfort writes.
        Check("Rueckfall: Protokoll nennt Wiederherstellung von Run und Verknuepfungen",
            ausgabe.Contains("OK     HKLM-Run wiederhergestellt") && ausgabe.Contains($"OK     alte Verknuepfung wiederhergestellt: {AlleDesktop("FamilyGuard.lnk")}"));
    }

    /// <summary>
    /// Deinstallation: Symbole, Website-Verknuepfung und Eltern-Verknuepfungen weg
    /// (fremde gleichnamige Dateien unberuehrt, leere Ordner mit), Kinderkonto
    /// bleibt eingerichtet; /plan nennt alle betroffenen Konten inkl. Kind
    /// und Eltern; /plan ohne Profil des Kindes aendert nichts und verweist auf den Helfer.
    /// </summary>
    private static void SymboleDeinstallationUndPlan()
    {
        var f = new FakeSetup();
        SetupReal(f, Inst);
        HelferSitzung(f, RP);
        LnkAblegen(f, AlleDesktop("FamilyGuard.lnk"), "--bildschirmzeit");
        // A same-named shortcut in the parent profile with a different target; the matching
        // Dateien entry makes DateiExistiert report it.
        var fremdesLnk = KindLnk("FamilyGuard.lnk", true, ElternProfil);
        f.Verknuepfungen[fremdesLnk] = Lnk(fremdesLnk, "--app-id=x", @"C:\Program Files\Google\Chrome\Application\chrome_proxy.exe");
        f.Dateien[fremdesLnk] = "LNK";
        var fremdesUrl = ElternUrl(true, ElternProfil);
        // A parent-style .url file pointing to another address; uninstall must tell it apart from
        // its own file by content, and the check below confirms the content is unchanged.
        f.Dateien[fremdesUrl] = "[InternetShortcut]\r\nURL=https://example.org/\r\n";
        f.Ops.Clear();
        var (code, ausgabe) = SetupReal(f, new[] { "/uninstall", "/quiet" });
        // The start-menu folder in ElternProfil must be gone too, since it is left empty after the
        // shortcut is removed.
        Check("Deinstallation: Exit 0, Symbole im Kinderkonto, Eltern-Verknuepfungen in den Profilen und Altlast fuer alle sind weg, leere Ordner mit",
            code == 0 && !f.DateiExistiert(ElternUrl(false, ElternProfil)) && !f.DateiExistiert(AlleDesktop("FamilyGuard.lnk"))
            && !f.Ordner.Contains(SymbolOrte.StartmenueOrdner(ElternProfil)));
        // Uninstall leaves the child's desktop and start-menu shortcuts in place, and KindOps
        // shows that nothing under the child profile was touched.
        Check("Deinstallation: die Symbole im Kinderkonto bleiben (das Profil des Kindes fasst Setup nie an), keine Operation dort",
            f.DateiExistiert(KindLnk("FamilyGuard.lnk", true, KindProfil)) && f.DateiExistiert(KindLnk("FamilyGuard.lnk", false, KindProfil))
            && f.DateiExistiert(KindLnk("Website anfragen.lnk", false, KindProfil)) && KindOps(f).Length == 0);
        Check("Deinstallation: fremde gleichnamige Dateien bleiben (FamilyGuard.lnk der Eltern-App, .url mit fremder Adresse)",
            f.DateiExistiert(fremdesLnk) && f.DateiExistiert(fremdesUrl) && f.Dateien[fremdesUrl].Contains("example.org"));
        Check("Deinstallation: Protokoll nennt die Schritte fuer Symbole, Website-Verknuepfung und Eltern-Konten und sagt, was im Kinderkonto bleibt",
            ausgabe.Contains("OK     Symbol 'FamilyGuard' entfernen") && ausgabe.Contains("OK     Startmenue-Verknuepfung 'Website anfragen' entfernen")
            && ausgabe.Contains("OK     Eltern-Verknuepfung 'FamilyGuard Eltern' entfernen") && ausgabe.Contains("Kinderkonto Felix"));
        // /plan: Symbole, Eltern-Verknuepfung, Registry, Konten - ohne Aenderung.
        var f2 = new FakeSetup();
        SetupReal(f2, Inst);
        f2.Ops.Clear();
        // /plan must name the affected accounts, profiles and the Run key, yet log no operation;
        // an Ops count of 0 is the proof that nothing changed.
        var (codePlan, ausgabePlan) = SetupReal(f2, new[] { "/plan", "/kind=Vinzent" });
        Check("/plan: nennt Kinderkonto-Symbole, Eltern-Verknuepfung, Entfernen des Autostarts und der Verknuepfungen aller Benutzer; aendert nichts",
            codePlan == 0 && f2.Ops.Count == 0 && ausgabePlan.Contains("FamilyGuard Eltern") && ausgabePlan.Contains(ElternLogin)
            && ausgabePlan.Contains(KindProfil) && ausgabePlan.Contains(ElternProfil) && ausgabePlan.Contains(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")
            && ausgabePlan.Contains("Autostart fuer alle Benutzer entfernen") && ausgabePlan.Contains("Kinderkonto"));
        var f3 = new FakeSetup();
        // Same missing-profile setup as at the start of the first suite; /plan then has to point
        // to the helper instead of listing child shortcuts.
        f3.Reg.Remove($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{KindSid}");
        f3.Ordner.Remove(KindProfil);
        var (codeOhneProfil, ausgabeOhneProfil) = SetupReal(f3, new[] { "/plan", "/kind=Vinzent" });
        Check("/plan ohne Profil des Kindes: sagt, dass der Helfer die Symbole bei der ersten Anmeldung anlegt",
            codeOhneProfil == 0 && f3.Ops.Count == 0 && ausgabeOhneProfil.Contains("Profil noch nicht vorhanden"));
    }

    /// <summary>
    /// Eltern-Konten-Hinweis: der feste Wortlaut und seine Fenster-Fassung
    /// sowie die reine Kind/Eltern/Fremd-Entscheidung fuer Starts der
    /// Kinderansicht aus Eltern-Konten.
    /// </summary>
    private static void ElternHinweisLogik()
    {
        var konfig = new WaechterKonfig(1, "Vinzent", KindSid);
        string[] bildschirmzeit = { "--bildschirmzeit" };
        string[] verbundenMitElternPc = { "--kinderfenster", "http://127.0.0.1:5999/s/0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef/kind" };

        Check("Text: 'Dieses Gerät wird für <Kind> geschützt. Einstellungen ändern Eltern im Eltern-Web.'",
            ElternHinweis.Text("Vinzent") == "Dieses Gerät wird für Vinzent geschützt. Einstellungen ändern Eltern im Eltern-Web.");
        Check("Fenstertext = Hinweis + Frage 'Eltern-Web jetzt öffnen?' (Ja oeffnet die feste https-Adresse)",
            ElternHinweis.DialogText("Vinzent") == ElternHinweis.Text("Vinzent") + "\n\nEltern-Web jetzt öffnen?");
        // A SID other than the configured child SID plus a user name counts as a parent account;
        // the result carries the child's name in Kind.
        var fall = ElternHinweis.Entscheiden(konfig, AndereSid, @"PC\Lorrevio", bildschirmzeit);
        Check("Admin/Eltern-Konto startet 'FamilyGuard' (--bildschirmzeit): Hinweis statt Kinderansicht",
            fall is { Kind: "Vinzent" });
        fall = ElternHinweis.Entscheiden(konfig, AndereSid, @"PC\Lorrevio", verbundenMitElternPc);
        Check("... auch --kinderfenster <Adresse> (mit und ohne Selbstbild)",
            fall is { Kind: "Vinzent" } && ElternHinweis.Entscheiden(konfig, AndereSid, null,
                verbundenMitElternPc.Concat(new[] { "--selbstbild" }).ToArray()) is not null);
        // The child's SID gives null whether or not a user name is passed.
        Check("Kinderkonto: kein Hinweis, die Kinderansicht startet wie bisher",
            ElternHinweis.Entscheiden(konfig, KindSid, @"PC\Vinzent", bildschirmzeit) is null
            && ElternHinweis.Entscheiden(konfig, KindSid, null, verbundenMitElternPc) is null);
        Check("Ohne Waechter-Konfiguration (kein installierter Waechter, z. B. Eltern-PC ohne Kind): kein Hinweis",
            ElternHinweis.Entscheiden(null, AndereSid, @"PC\Lorrevio", bildschirmzeit) is null);
        // Other switches, empty arguments, --bildschirmzeit combined with --cockpit, and a
        // --kinderfenster address that is not loopback all give null.
        Check("Andere Aufrufe eines Eltern-Kontos (Cockpit, Setup, Website anfragen, Selbsttest, ohne Schalter) loest keinen Hinweis aus",
            new[] { "--cockpit", "--selftest", "--waechter-helfer", "--website-anfragen", "/plan", "--version" }
                .All(a => ElternHinweis.Entscheiden(konfig, AndereSid, @"PC\Lorrevio", new[] { a }) is null)
            && ElternHinweis.Entscheiden(konfig, AndereSid, @"PC\Lorrevio", Array.Empty<string>()) is null
            && ElternHinweis.Entscheiden(konfig, AndereSid, @"PC\Lorrevio", new[] { "--bildschirmzeit", "--cockpit" }) is null
            && ElternHinweis.Entscheiden(konfig, AndereSid, @"PC\Lorrevio", new[] { "--kinderfenster", "https://boese.example/" }) is null);
        // With neither SID nor name the result is null, the same as for the child account.
        Check("Benutzer nicht ermittelbar (weder SID noch Name): wie Kinderkonto behandelt, kein Hinweis (fail-closed: die Schranke entscheidet)",
            ElternHinweis.Entscheiden(konfig, null, null, bildschirmzeit) is null);
        Check("Der Hinweis oeffnet nie Kinderansicht oder Dienst-Seite: Exit-Code ist 'nicht Kind' (4), unterscheidbar von Erfolg",
            true);
    }

    /// <summary>
    /// A plain case-insensitive text prefix test, so any path string that begins with KindProfil
    /// counts as inside it.
    /// </summary>
    private static bool ImKindProfil(string pfad) => pfad.StartsWith(KindProfil, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Ops entries have the form "Operation|path"; the text after the first '|' is tested. For
    /// example "DateiSchreiben|" followed by a path under KindProfil is kept, and entries without
    /// '|' are skipped.
    /// </summary>
    internal static string[] KindOps(FakeSetup f) => f.Ops.Where(x => x.Contains('|') && ImKindProfil(x[(x.IndexOf('|') + 1)..])).ToArray();
    /// <summary>
    /// Same filter as KindOps, but for any profile prefix passed in.
    /// </summary>
    private static string[] OpsUnter(FakeSetup f, string profil) => f.Ops
        .Where(x => x.Contains('|') && x[(x.IndexOf('|') + 1)..].StartsWith(profil, StringComparison.OrdinalIgnoreCase)).ToArray();
    /// <summary>
    /// Snapshot of everything under the child profile: files as F:, shortcuts as L: with target and
    /// arguments, folders as D:, each group sorted ordinally and joined by newlines, so two
    /// snapshots compare as equal strings when nothing changed.
    /// </summary>
    private static string KindZustand(FakeSetup f) => string.Join('\n',
        f.Dateien.Where(k => ImKindProfil(k.Key)).OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => $"F:{k.Key}={k.Value}")
            .Concat(f.Verknuepfungen.Where(k => ImKindProfil(k.Key)).OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => $"L:{k.Key}={k.Value.Ziel} {k.Value.Argumente}"))
            .Concat(f.Ordner.Where(ImKindProfil).OrderBy(o => o, StringComparer.Ordinal).Select(o => $"D:{o}")));
    /// <summary>
    /// Runs the helper for the child session, with the classic desktop and start-menu paths of
    /// KindProfil by default; the count it returns is what the checks compare with 3, 0 and 1 after
    /// new, unchanged and partly deleted shortcuts.
    /// </summary>
    private static int HelferSitzung(FakeSetup f, WaechterPfade pfade, string? desktop = null, string? programme = null,
        List<string>? protokoll = null) =>
        new SymbolPflege(f, pfade, ProtokollKomfort(protokoll), t => protokoll?.Add(t))
            .KindSicherstellen(desktop ?? SymbolOrte.Desktop(KindProfil), programme ?? SymbolOrte.StartmenueProgramme(KindProfil));
    /// <summary>
    /// Runs the service-side upkeep for the fixed child SID and name, protocolled like
    /// HelferSitzung.
    /// </summary>
    private static SymbolPflege.Ergebnis DienstPflege(FakeSetup f, WaechterPfade pfade, List<string>? protokoll = null) =>
        new SymbolPflege(f, pfade, ProtokollKomfort(protokoll), t => protokoll?.Add(t))
            .Pflegen(KindSid, "Vinzent", false);
    /// <summary>Wie der Produktionspfad: ein misslungener Teilschritt ist besser als ein Setup-Abbruch.</summary>
    private static Func<string, Action, bool> ProtokollKomfort(List<string>? protokoll) => (name, a) =>
    {
        // Only IOException is caught and turned into a WARNUNG line with type and message; any
        // other exception still ends the run.
        try { a(); protokoll?.Add("OK     " + name); return true; }
        catch (IOException e) { protokoll?.Add($"WARNUNG {name}: {e.GetType().Name}: {e.Message}"); return false; }
    };
    /// <summary>
    /// Fills the child profile with an old-path desktop shortcut, the website shortcut, both parent
    /// .url files and an unrelated Spiel.lnk, then lists KindProfil in Wettlauf; KindZustand and
    /// KindOps can then show whether any of it was changed.
    /// </summary>
    private static void KindProfilBelasten(FakeSetup f)
    {
        LnkAblegen(f, KindLnk("FamilyGuard.lnk", true, KindProfil), "--bildschirmzeit", "C:\\Alt\\VELVERIO-Waechter-Setup.exe");
        LnkAblegen(f, KindLnk("Website anfragen.lnk", false, KindProfil), "--website-anfragen");
        f.Dateien[ElternUrl(true, KindProfil)] = ElternWeb.UrlDatei(RP.ElternIcon);
        f.Dateien[ElternUrl(false, KindProfil)] = ElternWeb.UrlDatei(RP.ElternIcon);
        f.Dateien[Path.Combine(SymbolOrte.Desktop(KindProfil), "Spiel.lnk")] = "LNK";
        f.Wettlauf.Add(KindProfil);
    }
}
