namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// <summary>Verknüpfung 'Website anfragen' im Startmenü des Kinderkontos:
    ///  Einrichtung (install / update / Verknüpfung scheitert), Rückfall, /plan und Deinstallation.</summary>
    private static void EinstiegSetup()
    {
        var pfadeStandard = WaechterPfade.Standard();
        var allgemeinStartmenue = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        Check("Pfad: Startmenue fuer alle Benutzer (CommonPrograms\\" + NeuerOrdner + "\\Website anfragen.lnk)",
            pfadeStandard.StartmenueOrdner == Path.Combine(allgemeinStartmenue, NeuerOrdner)
            && pfadeStandard.WebsiteVerknuepfung == Path.Combine(allgemeinStartmenue, NeuerOrdner, "Website anfragen.lnk")
            && allgemeinStartmenue.Contains("ProgramData", StringComparison.OrdinalIgnoreCase));
        // Tests-Pfade ohne Startmenü-Wurzel zeigen nie ins echte Startmenü.
        var pfadeScratch = new WaechterPfade(@"C:\x\prog", @"C:\x\daten", null, null);
        Check("Pfade ohne Startmenue-Wurzel (Tests) zeigen nie ins echte Startmenue",
            !pfadeScratch.StartmenueOrdner.StartsWith(allgemeinStartmenue, StringComparison.OrdinalIgnoreCase)
            && pfadeScratch.StartmenueOrdner.StartsWith(@"C:\x\daten\", StringComparison.OrdinalIgnoreCase));

        var setup = new FakeSetup();
        var (code, output) = Setup(setup, null, "/install", "/quiet", "/kind=Bratatra");
        // Das Setup selbst fasst das Profil des Kindes nie an; die Symbole legt der Helfer in der Kindersitzung an.
        Check("Install: das Setup selbst legt keine Verknuepfung an (nie VerknuepfungAnlegen, im Profil des Kindes keine Operation) - das tut der Helfer in der Kindersitzung",
            code == 0 && setup.Index("VerknuepfungAnlegen") < 0 && KindOps(setup).Length == 0);
        HelferSitzung(setup, P);
        var sitzungVerk = setup.Verknuepfungen.GetValueOrDefault(KWeb);
        Check("Install: Verknuepfung 'Website anfragen' im Startmenue des Kinderkontos (nicht mehr fuer alle Benutzer) angelegt",
            code == 0 && sitzungVerk is not null
            && setup.Ordner.Contains(KOrdner) && !setup.Verknuepfungen.ContainsKey(P.WebsiteVerknuepfung));
        Check("Install: Ziel = EXE im Programmordner (AppLocker-Pfadregel) mit --website-anfragen, Arbeitsordner und Symbol",
            sitzungVerk is not null && sitzungVerk.Argumente == "--website-anfragen" && sitzungVerk.Ziel == P.Exe
            && sitzungVerk.Ziel.StartsWith(@"C:\Program Files\", StringComparison.OrdinalIgnoreCase)
            && sitzungVerk.Arbeitsordner == P.ProgrammOrdner && sitzungVerk.Symbol == P.Exe && sitzungVerk.Beschreibung.Contains("Website"));
        Check("Install: Verknuepfung erst nach dem Kopieren der EXE und nach dem Dienststart (der Dienst startet den Helfer, der sie anlegt)",
            setup.Index("VerknuepfungAnlegen") > setup.Index("DateiKopieren")
            && setup.Index("DienstStarten") >= 0 && setup.Index("VerknuepfungAnlegen") > setup.Index("DienstStarten"));
        // Die Symbole legt der Helfer in der Kindersitzung an:
        // das Protokoll des Setups nennt das Profil des Kindes als von Setup und Dienst unberührt.
        Check("Install: Protokoll des Setups nennt das Profil des Kindes als unberuehrt (die Symbole legt der Helfer an), keinen Verknuepfungs-Schritt",
            SetupLog(setup, "install").Contains("Kinderkonto Bratatra: Profil " + KindProfil + " wird von Setup und Dienst nie angefasst")
            && !SetupLog(setup, "install").Contains("OK     Startmenue-Verknuepfung 'Website anfragen'")
            && output.Contains(KindProfil));

        // /update auf eine Version ohne Verknuepfung: legt sie auch an.
        var upgrade = Installiert();
        upgrade.Dateien.Remove(KWeb);
        upgrade.Verknuepfungen.Clear();
        upgrade.Dateien[upgrade.EigeneExe] = "EXE-V2";
        var (codeUpgrade, _) = Setup(upgrade, null, "/install", "/quiet", "/kind=Bratatra", "/update");
        HelferSitzung(upgrade, P);
        Check("/update von einer Version ohne Verknuepfung: Exit 0, Verknuepfung angelegt",
            codeUpgrade == 0 && upgrade.Verknuepfungen.ContainsKey(KWeb) && upgrade.Dateien[P.Exe] == "EXE-V2");

        // Verknuepfung scheitert bei frischer Installation: Exit 0, Dienst laeuft, WARNUNG im Protokoll.
        var schiefErstens = new FakeSetup();
        schiefErstens.Fehler.Add("VerknuepfungAnlegen");
        var (codeErstens, outErstens) = Setup(schiefErstens, null, "/install", "/quiet", "/kind=Bratatra");
        var warnungenErstens = new List<string>();
        HelferSitzung(schiefErstens, P, null, null, warnungenErstens);
        Check("Verknuepfung scheitert bei /install: Exit 0, Dienst laeuft, WARNUNG protokolliert",
            codeErstens == 0 && schiefErstens.DienstLaeuft
            && outErstens.Contains("ERGEBNIS: OK (Exit 0)")
            && warnungenErstens.Any(x => x.StartsWith("WARNUNG Startmenue-Verknuepfung")));

        // Verknuepfung scheitert bei einem Update auf eine System mit Verknuepfung: neue EXE bleibt, kein Rueckfall.
        var schiefZweitens = Installiert();
        schiefZweitens.Dateien[schiefZweitens.EigeneExe] = "EXE-V2";
        schiefZweitens.Fehler.Add("VerknuepfungAnlegen");
        var (codeZweitens, outZweitens) = Setup(schiefZweitens, null, "/install", "/quiet", "/kind=Bratatra", "/update");
        Check("Verknuepfung scheitert bei /update: Exit 0, neue EXE bleibt, kein Rueckfall",
            codeZweitens == 0 && schiefZweitens.Dateien[P.Exe] == "EXE-V2" && schiefZweitens.DienstLaeuft
            && !outZweitens.Contains("Rueckfall"));

        // Update scheitert und Rueckfall auf eine Vorversion ohne Verknuepfung: die Verknuepfung wird entfernt -
        // sie zeigt sonst auf eine EXE, die den Schalter nicht kennt.
        var rueckfall = Installiert();
        rueckfall.Dateien.Remove(KWeb);
        rueckfall.Verknuepfungen.Clear();
        rueckfall.Dateien[rueckfall.EigeneExe] = "EXE-V2";
        rueckfall.Fehler.Add("DienstStarten");
        var (codeRueckfall, _) = Setup(rueckfall, null, "/install", "/quiet", "/kind=Bratatra", "/update");
        Check("Update scheitert, Vorversion ohne Verknuepfung: Rueckfall entfernt die neue Verknuepfung (alte EXE kennt den Schalter nicht)",
            codeRueckfall == 24 && !rueckfall.DateiExistiert(KWeb)
            && rueckfall.Dateien[P.Exe] == "EXE-NEU");
        // Das Setup fasst das Profil des Kindes nie an, also darf dort nie eine einzige Operation laufen - auch beim Rueckfall nicht.
        Check("Update scheitert (Dienststart): Setup und Rueckfall legen im Profil des Kindes nichts an und entfernen dort nichts (keine einzige Operation)",
            KindOps(rueckfall).Length == 0);

        // Update scheitert und Rueckfall auf eine Vorversion mit Verknuepfung: Verknuepfung bleibt.
        var rueckfallMitVerk = Installiert();
        rueckfallMitVerk.Dateien[rueckfallMitVerk.EigeneExe] = "EXE-V2";
        rueckfallMitVerk.Fehler.Add("DienstStarten");
        var (codeMitVerk, _) = Setup(rueckfallMitVerk, null, "/install", "/quiet", "/kind=Bratatra", "/update");
        Check("Update scheitert, Vorversion mit Verknuepfung: Verknuepfung bleibt",
            codeMitVerk == 24 && rueckfallMitVerk.DateiExistiert(KWeb));

        // /plan: die Verknuepfung 'vorhanden'/'nicht vorhanden' mit Ziel und Schalter nennt der Plan, ohne etwas zu aendern.
        var plan = new FakeSetup();
        var (codePlan, outPlan) = Setup(plan, null, "/plan", "/kind=Bratatra");
        Check("/plan nennt die Startmenue-Verknuepfung mit Ziel und Schalter, aendert nichts",
            codePlan == 0 && plan.Ops.Count == 0 && outPlan.Contains(KWeb) && outPlan.Contains("--website-anfragen")
            && outPlan.Contains("Startmenue-Verknuepfung " + KWeb + ": nicht vorhanden")
            && outPlan.Contains("4a. Startmenue-Verknuepfung"));
        Check("/plan nennt die Verknuepfungen des Kinderkontos, die Altlast fuer alle Benutzer und den Schritt 7a (Helfer), aendert nichts",
            codePlan == 0 && plan.Ops.Count == 0
            && outPlan.Contains(KindProfil) && outPlan.Contains("Verknuepfungen fuer alle Benutzer (bis 0.5.4, Startmenue und Desktop aller Benutzer): nicht vorhanden")
            && outPlan.Contains("7a. Kinderkonto"));
        var planUpdate = Installiert();
        var outPlanUpdate = Setup(planUpdate, null, "/plan").Ausgabe;
        Check("/plan auf installiertem System: Verknuepfung 'vorhanden', nichts geaendert",
            outPlanUpdate.Contains("Startmenue-Verknuepfung " + KWeb + ": vorhanden") && planUpdate.Ops.Count == 0);
        Check("/plan auf installiertem System: keine Verknuepfungen fuer alle Benutzer mehr, nichts geaendert",
            outPlanUpdate.Contains("Verknuepfungen fuer alle Benutzer (bis 0.5.4, Startmenue und Desktop aller Benutzer): nicht vorhanden") && planUpdate.Ops.Count == 0);

        // Deinstallation: Verknuepfung und leerer Startmenue-Ordner entfernt.
        var ohne = Installiert();
        LnkAblegen(ohne, P.WebsiteVerknuepfung, "--website-anfragen", P.Exe);
        ohne.Ops.Clear();
        var (codeOhne, _) = Setup(ohne, null, "/uninstall", "/quiet");
        Check("Deinstallation: Verknuepfung und leerer Startmenue-Ordner entfernt",
            codeOhne == 0 && !ohne.DateiExistiert(P.WebsiteVerknuepfung) && !ohne.Ordner.Contains(P.StartmenueOrdner));
        // Produkt-Symbole im Profil des Kindes fasst das Setup nicht an - dort raeumt nur der Helfer mit dem Token des Kindes auf.
        Check("Deinstallation: die Verknuepfungen im Kinderkonto bleiben, im Profil des Kindes keine Operation (nur der Helfer mit dem Token des Kindes raeumt dort auf)",
            ohne.DateiExistiert(KWeb) && ohne.DateiExistiert(KStart) && ohne.DateiExistiert(KDesk)
            && KindOps(ohne).Length == 0);
        // Ein leerer Startmenue-Ordner wird entfernt, ein noch gefuellter bleibt unangetastet.
        var gefuellt = Installiert();
        var fremde = Path.Combine(P.StartmenueOrdner, "Andere Verknuepfung.lnk");
        gefuellt.Dateien[fremde] = "LNK";
        LnkAblegen(gefuellt, P.WebsiteVerknuepfung, "--website-anfragen", P.Exe);
        gefuellt.Dateien[fremde] = "LNK";
        Setup(gefuellt, null, "/uninstall", "/quiet");
        Check("Deinstallation: fremde Datei im Startmenue-Ordner bleibt (Ordner nur leer geloescht)",
            !gefuellt.DateiExistiert(P.WebsiteVerknuepfung) && gefuellt.DateiExistiert(fremde)
            && gefuellt.Ordner.Contains(P.StartmenueOrdner));

        // Verknuepfung scheitert bei /uninstall (Datei nicht loeschbar): Exit 30, andere Schritte laufen, Dienst weg.
        var defekt = Installiert();
        defekt.Fehler.Add("DateiLoeschen");
        var (codeDefekt, _) = Setup(defekt, null, "/uninstall", "/quiet");
        Check("Verknuepfung nicht loeschbar: Exit 30, uebrige Schritte laufen",
            codeDefekt == 30 && defekt.DienstDef is null
            && !defekt.Ordner.Contains(P.ProgrammOrdner));

        // Idempotent: /uninstall ohne Installation/Verknuepfung ist Exit 0.
        var leer = new FakeSetup();
        Check("Deinstallation ohne Installation/Verknuepfung: Exit 0",
            Setup(leer, null, "/uninstall", "/quiet").Code == 0);
    }

    /// <summary>Echter Dateisystemweg: WindowsSetupSystem legt eine richtige .lnk-Datei an, liest Ziel und Schalter
    ///  wieder zurueck, legt sie idempotent neu an (ersetzt) und entfernt sie wieder. Zusätzlich
    ///  das Setup-Verhalten am echten Dateisystem (Scratch-Startmenue): /install legt selbst keine Verknüpfung an
    ///  (das tut der Helfer), /uninstall lässt das Profil des Kindes unberührt.</summary>
    private static void EinstiegVerknuepfungEcht()
    {
        var echtVorhanden = Directory.Exists(WaechterPfade.Standard().StartmenueOrdner);
        var temp = Scratch("lnk");
        var system = new WindowsSetupSystem();
        var ordner = Path.Combine(temp, "VELVERIO");
        Directory.CreateDirectory(ordner);
        var pfad = Path.Combine(ordner, "Website anfragen.lnk");
        var exe = Environment.ProcessPath!;
        var exeOrdner = Path.GetDirectoryName(exe)!;

        system.VerknuepfungAnlegen(new SetupVerknuepfung(pfad, exe, "--website-anfragen", exeOrdner,
            "Gesperrte Website bei den Eltern anfragen (FamilyGuard)", exe));
        var gelesen = WindowsSetupSystem.VerknuepfungLesen(pfad);
        Check("Echte .lnk (Scratch): Ziel, Schalter, Arbeitsordner, Beschreibung, Symbol zurueckgelesen",
            File.Exists(pfad) && string.Equals(gelesen.Ziel, exe, StringComparison.OrdinalIgnoreCase)
            && gelesen.Argumente == "--website-anfragen"
            && string.Equals(gelesen.Arbeitsordner, exeOrdner, StringComparison.OrdinalIgnoreCase)
            && gelesen.Beschreibung == "Gesperrte Website bei den Eltern anfragen (FamilyGuard)"
            && string.Equals(gelesen.Symbol, exe, StringComparison.OrdinalIgnoreCase));

        // Idempotent: zweiter Lauf ueberschreibt, eine Datei nur.
        system.VerknuepfungAnlegen(new SetupVerknuepfung(pfad, exe, "--anders", exeOrdner, "x", exe));
        Check("Echte .lnk: erneutes Anlegen ersetzt die Verknuepfung",
            WindowsSetupSystem.VerknuepfungLesen(pfad).Argumente == "--anders"
            && Directory.GetFiles(ordner).Length == 1);

        // OrdnerLeer sieht die Verknuepfung; nach dem Loeschen ist der Ordner leer.
        Check("Echt: Ordner mit Verknuepfung ist nicht leer", !system.OrdnerLeer(ordner));
        system.DateiLoeschen(pfad);
        Check("Echt: Verknuepfung geloescht, Ordner danach leer",
            !File.Exists(pfad) && system.OrdnerLeer(ordner));

        // Anlegen ohne vorhandenen Ordner scheitert (das Setup legt ihn vorher an).
        bool fehlt;
        try
        {
            system.VerknuepfungAnlegen(new SetupVerknuepfung(Path.Combine(temp, "fehlt", "a.lnk"),
                exe, "", exeOrdner, "", exe));
            fehlt = false;
        }
        catch (DirectoryNotFoundException)
        {
            fehlt = true;
        }
        Check("Echt: fehlender Ordner -> DirectoryNotFoundException (Setup legt ihn vorher an)", fehlt);

        // Echt am Dateisystem: Install und Uninstall - die Verknüpfung im Profil des Kindes entsteht
        // erst in der Kindersitzung (Helfer), hier am Scratch-Startmenü des Kinderkontos.
        var startStamm = Path.Combine(temp, "Programs");
        var pfade = P with { StartmenueWurzel = startStamm };
        var profil = Path.Combine(temp, "Users", "Bratatra");
        Directory.CreateDirectory(SymbolOrte.Desktop(profil));
        Directory.CreateDirectory(SymbolOrte.StartmenueProgramme(profil));
        var setup = new FakeSetup();
        setup.ProfilAnlegen(KindSid, profil);
        // Das zweite Profil (...-1002) entfernen.
        setup.Reg.Remove(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-21-1111111111-2222222222-3333333333-1002");
        var adapter = new ScratchStartmenue(setup, system, temp);
        var start = Path.Combine(SymbolOrte.StartmenueOrdner(profil), "Website anfragen.lnk");
        var output = new StringWriter();
        var code = new WaechterSetup(adapter, pfade, output, () => SetupZeit, null, _ => { }, () => "auftrag0001").Ausfuehren(["/install", "/quiet", "/kind=Bratatra"]);
        var vorhanden = File.Exists(start);
        var sitzungAdapter = new SymbolPflege(adapter, pfade, (_, aktion) => { aktion(); return true; }, _ => { });
        sitzungAdapter.KindSicherstellen(SymbolOrte.Desktop(profil), SymbolOrte.StartmenueProgramme(profil));
        var lesenKind = File.Exists(start) ? WindowsSetupSystem.VerknuepfungLesen(start) : null;
        Check("Setup /install (Scratch-Startmenue): echte .lnk mit Ziel Program Files\\VELVERIO\\...Setup.exe --website-anfragen",
            code == 0 && !vorhanden
            && lesenKind is not null && string.Equals(lesenKind.Ziel, pfade.Exe, StringComparison.OrdinalIgnoreCase)
            && lesenKind.Argumente == "--website-anfragen");

        var code2 = new WaechterSetup(adapter, pfade, output, () => SetupZeit, null, _ => { }, () => "auftrag0002").Ausfuehren(["/uninstall", "/quiet"]);
        Check("Setup /uninstall (Scratch-Profil des Kindes): die echte .lnk und der Ordner 'Taltavo KI Solution' bleiben - das Setup fasst das Profil des Kindes nie an (der harte Wachposten laesst jedes Loeschen ausserhalb des Scratch scheitern)",
            code2 == 0 && File.Exists(start)
            && Directory.Exists(SymbolOrte.StartmenueOrdner(profil)));

        Check("Echtes Startmenue dieses PCs unveraendert (Ordner 'Taltavo KI Solution' " + (echtVorhanden ? "vorhanden" : "nicht vorhanden") + ")",
            Directory.Exists(WaechterPfade.Standard().StartmenueOrdner) == echtVorhanden);
    }

    /// <summary>Die Frage der Kind-Sitzung nach der Seite am Waechter-Dienst: DienstKern.Meldung prueft, ob die
    ///  Sitzung zum Kinderkonto gehoert, und antwortet nur dann mit genau einer Aktion mit der Seitenadresse;
    ///  fehlende oder fremde Adressen werden nie herausgegeben, die Nutzung wird weiter gezaehlt.</summary>
    private static void EinstiegDienstkern()
    {
        var (kern, uhr, _, melder, _) = NeuerKern(10);
        kern.WebsiteSeitenUrl = () => GueltigeWebUrl;
        var a1 = kern.Meldung(3, WebsiteEinstieg.Anfrage());
        Check("Frage 'website-seite' aus der Kind-Sitzung: genau eine Antwort mit der Seitenadresse",
            a1 is not null && a1.Angenommen && a1.Aktionen.Count == 1
            && a1.Aktionen[0] is { Art: "website-seite", Url: GueltigeWebUrl });
        var a2 = kern.Meldung(4, WebsiteEinstieg.Anfrage());
        Check("Frage aus der Sitzung eines anderen Kontos: abgelehnt ohne Adresse",
            a2 is not null && !a2.Angenommen && a2.Fehler == "Sitzung gehoert nicht zum Kinderkonto"
            && a2.Aktionen is { Count: 0 });
        Check("Frage aus unbekannter Sitzung: abgelehnt", (a2 = kern.Meldung(9, WebsiteEinstieg.Anfrage())) is not null
            && !a2.Angenommen && a2.Fehler == "Sitzung gehoert nicht zum Kinderkonto");
        Check("Unbekannte Frage: abgelehnt, keine Aktionen", (a2 = kern.Meldung(3, WebsiteEinstieg.Anfrage() with { Frage = "token" })) is not null
            && !a2.Angenommen && a2.Aktionen is { Count: 0 });
        // Keine gültige Adresse im Dienst (Seite noch nicht gestartet): die Anfrage wird abgelehnt.
        kern.WebsiteSeitenUrl = () => "";
        Check("Seite (noch) nicht gestartet: abgelehnt 'Seite nicht verfuegbar'",
            (a2 = kern.Meldung(3, WebsiteEinstieg.Anfrage())) is not null
            && !a2.Angenommen && a2.Fehler == "Seite nicht verfuegbar");
        kern.WebsiteSeitenUrl = () => "https://boese.example/web";
        Check("Fremde Adresse im Dienst wird nie herausgegeben",
            (a2 = kern.Meldung(3, WebsiteEinstieg.Anfrage())) is not null
            && !a2.Angenommen && a2.Aktionen is { Count: 0 });
        kern.WebsiteSeitenUrl = () => GueltigeWebUrl;
        // Fragen zwischen Helfer-Meldungen halten die Nutzung laufend.
        kern.Takt();
        kern.Meldung(3, KindMeldung(3));
        kern.Takt();
        var nutzungVorher = Genutzt(kern);
        for (var i = 0; i < 3; i++)
        {
            uhr.Weiter(Waechter.Takt);
            kern.Meldung(3, WebsiteEinstieg.Anfrage());
            kern.Takt();
        }
        Check($"Fragen zwischen Helfer-Meldungen: Nutzung wird weiter gezaehlt ({Genutzt(kern) - nutzungVorher} s), Status ok",
            Genutzt(kern) - nutzungVorher >= 10 && melder.Liste.Last().Zustand == "ok");
        // Nur Fragen und kein Helfer: Helfer-fehlt nach der Frist.
        for (var i = 0; i < 8; i++)
        {
            uhr.Weiter(Waechter.Takt);
            kern.Meldung(3, WebsiteEinstieg.Anfrage());
            kern.Takt();
        }
        Check("Nur Fragen, kein Helfer: nach der Frist 'helfer-fehlt' (Frage zaehlt nicht als Helfer)",
            melder.Liste.Last().Zustand == "helfer-fehlt");
        // Offene Beenden-Auftraege bleiben durch die Fragen unangetastet und gehen an die naechste Helfer-Meldung.
        var (k2, u2, _, _, _) = NeuerKern(1);
        k2.WebsiteSeitenUrl = () => GueltigeWebUrl;
        k2.Takt();
        for (var i = 0; i < 15; i++)
        {
            u2.Weiter(TimeSpan.FromSeconds(5));
            k2.Meldung(3, KindMeldung(3));
            k2.Takt();
        }
        var frage = k2.Meldung(3, WebsiteEinstieg.Anfrage());
        var beenden = k2.Meldung(3, KindMeldung(3));
        Check("Frage liefert nur die Adresse; offene Beenden-Auftraege gehen danach an den Helfer",
            frage.Aktionen.All(x => x.Art == "website-seite")
            && beenden.Aktionen.Any(x => x is { Art: "beenden", Pid: 100 }));
    }
}
