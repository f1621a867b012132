namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// Pfad der Eltern-Verknüpfung im Desktop- oder Startmenü-Ordner eines Profils.
    internal static string ElternUrl(bool desktop, string profil) => Path.Combine(
        desktop ? SymbolOrte.Desktop(profil) : SymbolOrte.StartmenueOrdner(profil),
        SymbolOrte.ElternDatei);

    /// Altstand mit Symbolen für alle Benutzer: FamilyGuard im Startmenü und auf dem
    /// Desktop, 'Website anfragen' im Startmenü, dazu der HKLM-Run-Eintrag des Helfers.
    /// Die Bereinigung geht hiervon aus.
    static FakeSetup Stand054Alle()
    {
        var f = new FakeSetup();
        f.Ordner.Add(RP.Daten);
        LnkAblegen(f, AlleStart(KinderEinstieg.VerknuepfungDatei), "--bildschirmzeit");
        LnkAblegen(f, AlleStart("Website anfragen.lnk"), "--website-anfragen");
        LnkAblegen(f, AlleDesktop(KinderEinstieg.VerknuepfungDatei), "--bildschirmzeit");
        f.RegistryWertSetzen("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
            "VELVERIO Waechter Helfer", "\"" + RP.Exe + "\" --waechter-helfer");
        // Clear the preparation steps so later checks only see operations made by the code under
        // test.
        f.Ops.Clear();
        return f;
    }

    static void SymboleOrteUndEltern()
    {
        // Zuerst die Ortspläne selbst, ohne einen Dateisystemzugriff - wenn die wackeln,
        // sind alle anderen Symbol-Prüfungen Makulatur.
        Check("Orte: Desktop und Startmenue-Ordner im Benutzerprofil (Programs\\"
                + NeuerOrdner + "), alter Ordner VELVERIO",
            SymbolOrte.Desktop(KindProfil) == Path.Combine(KindProfil, "Desktop")
                && SymbolOrte.StartmenueOrdner(KindProfil) == Path.Combine(KindProfil,
                    "AppData", "Roaming", "Microsoft", "Windows", "Start Menu",
                    "Programs", NeuerOrdner)
                && SymbolOrte.AlterStartmenueOrdner(KindProfil) == Path.Combine(
                    SymbolOrte.StartmenueProgramme(KindProfil), "VELVERIO"));
        Check("Namen: 'FamilyGuard Eltern.url', Symboldatei 'FamilyGuard-Eltern.ico' im "
                + "Programmordner",
            RP.ElternIcon == Path.Combine(RP.ProgrammOrdner, "FamilyGuard-Eltern.ico"));

        // Die Eltern-Verknüpfung ist eine .url-Datei mit Eltern-Symbol.
        string url = ElternWeb.UrlDatei(RP.ElternIcon);
        // RemoveEmptyEntries drops the trailing empty entry after the final CRLF, so the file has
        // exactly four non-empty lines: header, URL, IconFile and IconIndex.
        var zeilen = url.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Check("Eltern-Verknuepfung: Internetverknuepfung auf " + ElternWeb.Adresse
                + " mit dem Eltern-Symbol",
            zeilen[0] == "[InternetShortcut]" && zeilen.Contains("URL=" + ElternWeb.Adresse)
                && zeilen.Contains("IconFile=" + RP.ElternIcon) && zeilen.Contains("IconIndex=0")
                && zeilen.Length == 4);
        // Each rejected text is one way a file under the parent link's name can differ from ours:
        // another address, null, empty, not an INI, a command target, or a second URL line that
        // follows our address; only a file passing this check may be deleted or overwritten.
        Check("Eltern-Verknuepfung ist unsere: erkennt die eigene Datei, nicht fremde "
                + "(andere Adresse, leer, kaputt, Befehl)",
            ElternWeb.IstUnsere(url) && !ElternWeb.IstUnsere(null) && !ElternWeb.IstUnsere("")
                && !ElternWeb.IstUnsere("[InternetShortcut]\r\nURL=https://example.org/\r\n")
                && !ElternWeb.IstUnsere("kaputt")
                && !ElternWeb.IstUnsere(
                    "[InternetShortcut]\r\nURL=file:///C:/Windows/System32/cmd.exe\r\n")
                && !ElternWeb.IstUnsere(
                    "[InternetShortcut]\r\nURL=https://portal.example/\r\nURL=https://example.org/\r\n"));

        // Kinder-Symbole: EXE als Ziel UND Symbol je Speicherort, eigener Profilorder
        var symbole = SymbolOrte.KindSymbole(RP, KindProfil);
        // Target and icon are both the EXE, and the working folder is the program folder, so a
        // shortcut does not depend on the current directory.
        Check("Kinder-Symbole: Desktop 'FamilyGuard', Startmenue 'FamilyGuard' und "
                + "'Website anfragen' im Profil des Kindes, Ziel EXE im Programmordner, EXE als "
                + "Symbol",
            symbole.Count == 3 && symbole.All(v => v.Ziel == RP.Exe && v.Symbol == RP.Exe
                && v.Arbeitsordner == RP.ProgrammOrdner)
            && symbole.Any(v => v.Pfad == KindLnk(KinderEinstieg.VerknuepfungDatei, true) && v.Argumente == "--bildschirmzeit")
            && symbole.Any(v => v.Pfad == KindLnk(KinderEinstieg.VerknuepfungDatei, false) && v.Argumente == "--bildschirmzeit")
            && symbole.Any(v => v.Pfad == KindLnk("Website anfragen.lnk", false) && v.Argumente == "--website-anfragen"));

        // Profilliste - reiner Fake, keine echte Registry anfassen.
        var f = new FakeSetup();
        void ProfilAnlegenRoh(string sid, string pfad, bool ordner)
        {
            f.Reg[ProfilListe.ProfilSchluessel + "\\" + sid] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [ProfilListe.ProfilPfadWert] = pfad,
            };
            if (ordner) f.Ordner.Add(pfad);
        }
        // Dienstkonto, Profil ohne Ordner, defaultuser0, Entra-Konto und zweiter
        // Elternteil; dazu ein Eintrag ohne Pfad.
        ProfilAnlegenRoh("S-1-5-18", @"C:\Windows\system32\config\systemprofile", true);
        // Profile whose folder no longer exists; it must be skipped even though the registry lists
        // it.
        ProfilAnlegenRoh("S-1-5-21-1111111111-2222222222-3333333333-500", @"C:\Users\Verschwunden", false);
        // Setup profile defaultuser0 has a user SID and a folder, yet it is excluded by name.
        ProfilAnlegenRoh("S-1-5-21-1111111111-2222222222-3333333333-1005", @"C:\Users\defaultuser0", true);
        // An Entra account uses an S-1-12-1 SID and must count as a real user.
        ProfilAnlegenRoh("S-1-12-1-111-222-333-444", @"C:\Users\Azure", true);
        // The stored path contains an environment variable; the expander passed to Lesen turns it
        // into NeuesProfil, which is what the check compares against.
        ProfilAnlegenRoh(NeuSid, @"%SystemDrive%\Users\Olga", true);
        f.Ordner.Add(NeuesProfil);
        // Entry without a ProfileImagePath value; it must be skipped instead of throwing.
        f.Reg[ProfilListe.ProfilSchluessel + "\\S-1-5-21-1111111111-2222222222-3333333333-1007"] =
            new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // The replacement stands in for environment expansion so the test does not depend on the
        // machine running it.
        var profile = ProfilListe.Lesen(f, s => s.Replace("%SystemDrive%", "C:"));
        var sids = profile.Select(p => p.Sid).ToList();
        Check($"Profilliste: Kind, Eltern, Azure und Maren ({sids.Count});"
                + " nicht: Dienstprofile (S-1-5-18), fehlender Ordner, defaultuser0, Eintrag ohne Pfad",
            sids.Count == 4 && sids.Contains(KindSid) && sids.Contains(AndereSid)
                && sids.Contains("S-1-12-1-111-222-333-444") && sids.Contains(NeuSid)
                && profile.First(p => p.Sid == NeuSid).Pfad == NeuesProfil);
        // Reading the profile list must record no operations, so it never writes to the registry.
        Check("Profilliste liest nur (keine Aenderung)", f.Ops.Count == 0);

        // The trailing backslash case makes sure a value that only starts with a user SID is
        // rejected, because it could be used as a registry subkey path.
        Check("Benutzer-SIDs: lokale/Microsoft-Konten (S-1-5-21-...) und Entra-Konten (S-1-12-1-...); nichts anderes",
            ProfilListe.BenutzerSid(KindSid) && ProfilListe.BenutzerSid("S-1-12-1-1-2-3-4")
                && !ProfilListe.BenutzerSid("S-1-5-18") && !ProfilListe.BenutzerSid("S-1-5-32-544")
                && !ProfilListe.BenutzerSid("") && !ProfilListe.BenutzerSid(null)
                && !ProfilListe.BenutzerSid(@"S-1-5-21-1-2-3-4\x"));
    }

    /// <summary>Installation: Desktop- und Startmenü-Symbole im EIGENEN Profil des Kindes,
    /// die Eltern-Verknüpfung auf Desktop und im Startmenü des Elternteils mit Eltern-Symbol.</summary>
    static void SymboleInstallation()
    {
        var f = new FakeSetup();
        var erg = SetupReal(f, Inst);

        var protokoll = new List<string>();
        // Child shortcuts are created in the helper's session inside the child's profile, so the
        // check reads the helper log and not the setup log.
        HelferSitzung(f, RP, null, null, protokoll);

        Check("Install: Exit 0", erg.Code == 0);
        // KINDERKONTO: Symbole im Desktop UND Startmenü des Kinderkontos,
        // der Startmenü-Eintrag "Website anfragen" mit eigenem Argument.
        var kindOrte = new[]
        {
            KindLnk(KinderEinstieg.VerknuepfungDatei, true), KindLnk(KinderEinstieg.VerknuepfungDatei, false), KindLnk("Website anfragen.lnk", false),
        };
        Check("Install: Kinderkonto hat 'FamilyGuard' auf dem Desktop und im Startmenue sowie "
                + "'Website anfragen' im Startmenue - im EIGENEN Profil",
            kindOrte.All(f.Verknuepfungen.ContainsKey)
            && f.Verknuepfungen[kindOrte[0]].Argumente == "--bildschirmzeit"
            && f.Verknuepfungen[kindOrte[2]].Argumente == "--website-anfragen");
        // Nothing may be written under the all-users roots; the check also covers created folders
        // and recorded operations, not just the shortcuts.
        Check("Install: NICHTS im Startmenue/Desktop aller Benutzer (weder Ordner noch "
                + "Verknuepfung)",
            !f.Verknuepfungen.Keys.Any(k => k.StartsWith(RP.StartmenueWurzel, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(RP.DesktopWurzel, StringComparison.OrdinalIgnoreCase))
            && !f.Ordner.Contains(RP.StartmenueOrdner)
            && !f.Ops.Any(x => x.Contains(RP.StartmenueWurzel) || x.Contains(RP.DesktopWurzel)));
        // Der Helfer startet nicht aus einem HKLM-Run-Eintrag, sondern der Dienst startet
        // ihn in der Kindersitzung.
        Check("Install: kein HKLM-Run-Eintrag fuer den Helfer (der Dienst startet ihn in "
                + "der Kindersitzung)",
            f.RegistryWert("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "VELVERIO Waechter Helfer")
                is null);

        // ELTERNTEIL: auf dem Desktop und im Startmenü je eine .url mit Eltern-Symbol
        var elternOrte = new[] { ElternUrl(true, ElternProfil), ElternUrl(false, ElternProfil) };
        Check("Install: Eltern-Konto (Lorrevio) bekommt 'FamilyGuard Eltern' auf dem Desktop"
                + " und im Startmenue, Inhalt = Eltern-Web mit Eltern-Symbol",
            elternOrte.All(p => f.Dateien.GetValueOrDefault(p) == ElternWeb.UrlDatei(RP.ElternIcon))
            && f.DateiExistiert(RP.ElternIcon));
        Check("Install: Das Kinderkonto sieht KEINE Eltern-Verknuepfung, das Eltern-Konto "
                + "KEINE Kinder-Symbole",
            !f.DateiExistiert(ElternUrl(true, KindProfil)) && !f.DateiExistiert(ElternUrl(false, KindProfil))
            && !f.Verknuepfungen.Keys.Any(k => k.StartsWith(ElternProfil, StringComparison.OrdinalIgnoreCase)));
        Check("Install: Protokoll nennt Kinderkonto-Symbole und Eltern-Verknuepfung je mit Pfad",
            protokoll.Any(x => x.StartsWith("OK     Symbol 'FamilyGuard' (Kinderkonto): " + kindOrte[0]))
            && erg.Ausgabe.Contains("OK     Eltern-Verknuepfung 'FamilyGuard Eltern' (Lorrevio): " + elternOrte[0])
            && erg.Ausgabe.Contains("OK     Eltern-Symbol " + RP.ElternIcon));

        // UPDATE über vorhandene Symbole: die Symboldatei wird aufgefrischt, die
        // Verknüpfungen und die .url bleiben, wo sie sind.
        f.Dateien[f.EigeneExe] = "EXE-V2";
        // Clear so the update assertions only inspect the second run.
        f.Ops.Clear();
        Check("Update ueber vorhandene Symbole: Exit 0, keine Verknuepfung und keine "
                + "Eltern-Datei neu geschrieben (nur die Symboldatei wird aufgefrischt)",
            SetupReal(f, Upd).Code == 0
            && !f.Ops.Any(x => x.StartsWith("VerknuepfungAnlegen|"))
            && !f.Ops.Any(x => x.StartsWith("DateiSchreiben|") && x.EndsWith(".url", StringComparison.Ordinal))
            && !f.Ops.Any(x => x.StartsWith("DateiLoeschen|") && x.Contains("Users")));
    }

    /// <summary>Der Abriss: alte Symbole weg, Rücksicht auf fremde.</summary>
    static void SymboleBereinigung()
    {
        // Altstand: Symbole für alle Benutzer
        var f = Stand054Alle();
        // dazu Kinder-Symbole im Profil des Elternteils
        LnkAblegen(f, KindLnk(KinderEinstieg.VerknuepfungDatei, true, ElternProfil), "--bildschirmzeit");
        LnkAblegen(f, KindLnk("Website anfragen.lnk", false, ElternProfil), "--website-anfragen");
        // der alte Ordnername VELVERIO bleibt Altlast: sein Inhalt geht, der Ordner auch
        LnkAblegen(f, Path.Combine(SymbolOrte.AlterStartmenueOrdner(ElternProfil), KinderEinstieg.VerknuepfungDatei), "--bildschirmzeit");
        // Old folder name VELVERIO under all users; its content and then the empty folder must go.
        LnkAblegen(f, AlleStart(KinderEinstieg.VerknuepfungDatei, "VELVERIO"), "--bildschirmzeit");
        // gleichnamige Verknüpfung einer fremden App mit EIGENEM Ziel bleibt unangetastet
        var fremd = KindLnk(KinderEinstieg.VerknuepfungDatei, true, NeuesProfil);
        f.ProfilAnlegen(NeuSid, NeuesProfil); f.AdminSids.Add(NeuSid);
        // zweiter Elternteil: bekommt die Eltern-Verknüpfung, der gleichnamige Eintrag
        // mit fremdem Ziel bleibt unberührt
        LnkAblegen(f, fremd, "--profile-directory=Default --app-id=abc",
            @"C:\Program Files\Google\Chrome\Application\chrome_proxy.exe");
        var fremdStart = AlleStart("Andere Verknuepfung.lnk", NeuerOrdner);
        // A foreign file in our new start menu folder; because of it the folder itself must remain
        // after cleanup.
        f.Dateien[fremdStart] = "LNK";
        // fremde .url unter dem Symbolnamen: gleichnamig, aber andere Adresse - bleibt
        var alteElternUrl = ElternUrl(true, NeuesProfil);
        // Same name as our parent link but another address, so IstUnsere rejects it and the setup
        // must neither delete nor overwrite it.
        f.Dateien[alteElternUrl] = "[InternetShortcut]\r\nURL=https://example.org/\r\n";
        // Same reason: only operations done by the run itself are checked.
        f.Ops.Clear();

        var erg = SetupReal(f, Inst);
        HelferSitzung(f, RP, null, null, null);
        var protokoll = new List<string>();
        DienstPflege(f, RP, protokoll);

        Check("Bereinigung: Exit 0", erg.Code == 0);
        // Leftovers are removed everywhere, but a folder is only deleted once it is empty.
        Check("Bereinigung: Verknuepfungen und Desktop aller Benutzer (auch alter Ordner VELVERIO) sind weg; fremde Datei im Ordner bleibt, Ordner bleibt deshalb",
            !f.DateiExistiert(AlleStart(KinderEinstieg.VerknuepfungDatei))
            && !f.DateiExistiert(AlleStart("Website anfragen.lnk"))
            && !f.DateiExistiert(AlleDesktop(KinderEinstieg.VerknuepfungDatei))
            && !f.DateiExistiert(AlleStart(KinderEinstieg.VerknuepfungDatei, "VELVERIO"))
            && !f.Ordner.Contains(Path.Combine(RP.StartmenueWurzel, "VELVERIO"))
            && f.DateiExistiert(fremdStart) && f.Ordner.Contains(RP.StartmenueOrdner));
        // der Run-Eintrag ist HKLM, der Rest des Schlüssels bleibt
        Check("Bereinigung: HKLM-Run entfernt, der Rest des Run-Schluessels unberuehrt",
            f.RegistryWert("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
                "VELVERIO Waechter Helfer") is null
            && f.Ops.Contains("RegistryWertLoeschen|SOFTWARE\\Microsoft\\Windows\\CurrentVersion"
                + "\\Run\\VELVERIO Waechter Helfer")
            && !f.Ops.Any(x => x.StartsWith("RegistrySchluesselLoeschen|") && x.Contains("Run")));
        // unsere alten Kopien liegen in FREMDEN Profilen (Desktop, Startmenü, alter Ordner):
        // je Elternprofil kommt die Eltern-Verknüpfung dazu.
        Check("Bereinigung: unsere alten Kopien in fremden Profilen (Desktop, Startmenue, "
                + "alter Ordner) weg, an ihrer Stelle die Eltern-Verknuepfung",
            !f.DateiExistiert(KindLnk(KinderEinstieg.VerknuepfungDatei, true, ElternProfil))
            && !f.DateiExistiert(KindLnk("Website anfragen.lnk", false, ElternProfil))
            && !f.DateiExistiert(Path.Combine(SymbolOrte.AlterStartmenueOrdner(ElternProfil), KinderEinstieg.VerknuepfungDatei))
            && !f.Ordner.Contains(SymbolOrte.AlterStartmenueOrdner(ElternProfil))
            && f.DateiExistiert(ElternUrl(true, ElternProfil)));
        // FamilyGuard.lnk mit fremdem Ziel bleibt; "FamilyGuard Eltern.url" mit anderer Adresse bleibt
        Check("Bereinigung: gleichnamige FREMDE Dateien bleiben (FamilyGuard.lnk der "
                + "Eltern-App mit anderem Ziel, fremde .url mit anderer Adresse)",
            f.DateiExistiert(fremd) && f.Verknuepfungen[fremd].Ziel.EndsWith("chrome_proxy.exe", StringComparison.Ordinal)
            && f.Dateien[alteElternUrl].Contains("example.org")
            && !f.Ops.Contains("DateiLoeschen|" + fremd) && !f.Ops.Contains("DateiSchreiben|" + alteElternUrl));
        // Protokoll: Kind im eigenen Profil, jede entfernte Altlast genannt
        Check("Bereinigung: Kind hat seine Symbole in seinem Profil, Protokoll nennt "
                + "jede entfernte Altlast",
            f.DateiExistiert(KindLnk(KinderEinstieg.VerknuepfungDatei, true, KindProfil))
            && protokoll.Any(x => x.StartsWith("OK     alte Verknuepfung entfernt"))
            && protokoll.Any(x => x.Contains(AlleDesktop(KinderEinstieg.VerknuepfungDatei))));
        // Maren's desktop holds a foreign file under our name, so only her start menu gets the
        // parent link; her desktop file stays untouched.
        Check("Mehrere Eltern-Profile: Maren bekommt den Eintrag im Startmenue, die "
            + "fremde Desktop-Datei bleibt unangetastet",
            f.Dateien.GetValueOrDefault(ElternUrl(false, NeuesProfil)) == ElternWeb.UrlDatei(RP.ElternIcon));

        // KIND OHNE PROFIL: noch nie angemeldet - keine Kinder-Symbole, das Protokoll sagt,
        // wann sie kommen, die Altlast ist trotzdem weg und die Eltern-Verknüpfung da.
        var leer = Stand054Alle();
        // Removing the registry entry and the folder simulates a child who has never logged on.
        leer.Reg.Remove(ProfilListe.ProfilSchluessel + "\\" + KindSid);
        leer.Ordner.Remove(KindProfil);
        var leerErg = SetupReal(leer, Inst);
        Check("Kind hat noch nie angemeldet (kein Profil): Exit 0, keine Kinder-Symbole "
                + "angelegt, Protokoll sagt wann sie kommen, Altlast fuer alle trotzdem weg",
            leerErg.Code == 0
            && !leer.Verknuepfungen.Keys.Any(k => k.StartsWith(KindProfil, StringComparison.OrdinalIgnoreCase))
            && leerErg.Ausgabe.Contains("Profil noch nicht vorhanden") && leerErg.Ausgabe.Contains("Helfer")
            && !leer.DateiExistiert(AlleStart(KinderEinstieg.VerknuepfungDatei)) && !leer.DateiExistiert(AlleDesktop(KinderEinstieg.VerknuepfungDatei))
            && leer.DateiExistiert(ElternUrl(true, ElternProfil)));

        // NEUE KINDER-SYMBOLE SCHEITERN: das Anlegen der Verknüpfungen schlägt fehl - die
        // alten Verknüpfungen für alle Benutzer bleiben, damit das Kind keinen Eintrag
        // verliert, und der Dienst scheitert nicht.
        var kaputt = Stand054Alle();
        // Every shortcut creation fails here, so the old all-users shortcuts must survive;
        // deleting them first would leave the child with no entry at all.
        kaputt.Fehler.Add("VerknuepfungAnlegen");
        var sErg = SetupReal(kaputt, Inst);
        var sProtokoll = new List<string>();
        HelferSitzung(kaputt, RP, null, null, sProtokoll);
        DienstPflege(kaputt, RP, null);
        // Shortcut failure is only a warning: exit stays 0, and the old all-users links remain
        // until a later maintenance run succeeds.
        Check("Neue Kinder-Symbole scheitern: Exit 0 mit WARNUNG, die alten "
                + "Verknuepfungen fuer alle bleiben (das Kind verliert keinen Eintrag), spaeter "
                + "raeumt die Pflege ab",
            sErg.Code == 0 && sProtokoll.Any(x => x.StartsWith("WARNUNG Symbol 'FamilyGuard'"))
            && kaputt.DateiExistiert(AlleStart(KinderEinstieg.VerknuepfungDatei))
            && kaputt.DateiExistiert(AlleDesktop(KinderEinstieg.VerknuepfungDatei)));

        // EINZELFEHLER: die Symboldatei des Elternteils lässt sich nicht schreiben -
        // Warnung, der Rest läuft, Dienst scheitert nicht
        var efehl = new FakeSetup();
        // A single failed write of the parent icon must not stop the rest of the setup or the
        // service.
        efehl.Fehler.Add("DateiSchreibenBytes");
        var eErg = SetupReal(efehl, Inst);
        Check("Eltern-Symboldatei nicht schreibbar: Exit 0, WARNUNG im Protokoll, "
                + "Dienst laeuft",
            eErg.Code == 0 && eErg.Ausgabe.Contains("WARNUNG Eltern-Symbol") && efehl.DienstLaeuft);
    }

}
