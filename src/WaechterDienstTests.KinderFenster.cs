/*
 * Tests two parts of the child-facing side. KinderFenster runs one chained scenario. First,
 * DienstKern exhausts a short budget and orders terminate and lock-page actions. Next, it accepts,
 * deduplicates and later forwards a more-time request. HelferKern then reacts to lock-page actions
 * with its own window or with a yes/no question, KinderEinstieg opens the child start page, and
 * Setup creates, keeps or removes the child shortcuts on install, update, rollback, uninstall and
 * plan. KinderFensterInfo checks the start info that KinderFensterOeffner builds and which URLs it
 * refuses. State is shared within KinderFenster: the same service core, clock and recording
 * objects carry over, so the order of steps fixes the expected counts.
 */
#nullable disable annotations
using System.Runtime.Versioning;
using FenvaRix;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// <summary>
    /// The steps build on each other: d, uhr, kanal and the helper-side recorders keep their
    /// contents, so inserting or reordering a step shifts the counts that later checks compare
    /// against.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static void KinderFenster()
    {
        // Wall time starts at a fixed weekday afternoon, so the configured schedule is evaluated
        // at a known moment; it only moves forward through uhr.Weiter.
        var uhr = new Uhr { Wall = L("2026-11-04 15:00") };          // Mittwoch
        // Session 3 belongs to KindSid and session 4 to AndereSid; every "foreign session" check
        // below relies on session 4 not being the child account.
        var sitzungen = new FakeSitzungen
        {
            Liste = new() { new WtsSitzung(3, KindSid, true), new WtsSitzung(4, AndereSid, true) },
        };
        // kanal records what is sent on to the parents; its rule comes from KurzRegel(1), which
        // the three-minute loop below is expected to run out.
        var kanal = new ZaehlKanal { Regel = new(1, KurzRegel(1)) };
        // Dienstprozesse liefern die Browser.
        DienstKern d = new(KindKonfig, sitzungen, kanal, new FakeMelder(), null, () => uhr.Wall, () => uhr.Mono,
            new FakeDienstProzesse { Quelle = sitz => BrowserMeldung(sitz).Prozesse });
        // Every lock-page URL is built by this delegate, so the lock-page check below can require
        // this exact prefix on each one.
        d.SperrseitenUrl = app => "http://127.0.0.1:5999/s/abc/?app=" + app;

        // 3 Minuten Spiel: das Budget ist aufgebraucht -> beenden.
        var aktionen = new List<HelferAktion>();
        // Each pass advances the clock by one Waechter.Takt, reports the browser processes of
        // session 3 and then runs a tick, so there are 3 minutes divided by Takt passes; actions
        // from every report are collected so the checks see the whole history, not just the last
        // reply.
        for (var t = TimeSpan.Zero; t < TimeSpan.FromMinutes(3); t += Waechter.Takt)
        {
            uhr.Weiter(Waechter.Takt);
            aktionen.AddRange(d.Meldung(3, BrowserMeldung()).Aktionen);
            d.Takt();
        }
        // One more report after the final tick picks up the actions that tick decided on.
        aktionen.AddRange(d.Meldung(3, BrowserMeldung()).Aktionen);
        Check("Gesamtlimit aufgebraucht: Spiel UND Browser werden beendet (darum darf die Sperrseite nie im Browser laufen)",
            aktionen.Any(a => a.Art == "beenden" && a.App == Spiel)
            && aktionen.Any(a => a.Art == "beenden" && a.App == "brave.exe"));
        // Spiel UND Browser bekommen je eine Sperrseite - mit Grund und lokaler Adresse.
        var sperrseiten = aktionen.Where(a => a.Art == "sperrseite").ToList();
        // All lock-page actions, not just some, must carry the reason "Budget" and the local
        // prefix.
        Check("Sperrseiten-Auftrag nennt den Grund (Budget) und die lokale Adresse",
            sperrseiten.Count > 0 && sperrseiten.All(a => a.Grund == "Budget" && a.Url.StartsWith("http://127.0.0.1:5999/s/abc/", StringComparison.Ordinal)));
        // Bleibt ein gesperrtes Programm ueber mehrere Takte weiterlaufen (hier dieselbe PID), wird seine
        // Sperrseite nur einmal angeordnet.
        Check("Weiterlaufendes gesperrtes Programm (gleiche PID): Sperrseite je Programm nur einmal, nicht alle 30 s",
            sperrseiten.Count(a => a.App == Spiel) == 1 && sperrseiten.Count(a => a.App == "brave.exe") == 1);

        // "Mehr Zeit": nur aus dem Kinderkonto annehmen; die Anfrage liegt sofort im Zustand.
        var bitteImSpiel = new HelferMeldung(50, null, 0, null, "mehr-zeit:minecraft.exe");
        // The request from session 4 must be refused before anything is stored, so the pending
        // list is still empty afterwards.
        Check("Mehr-Zeit-Bitte aus fremder Sitzung abgelehnt, nichts angelegt",
            d.Meldung(4, bitteImSpiel) is { Angenommen: false, Fehler: "Sitzung gehoert nicht zum Kinderkonto" }
            && d.Waechter.Zustand.Anfragen.Items.Count == 0);
        // The same message from session 3 is accepted and echoed back as a single "mehr-zeit"
        // action naming the app.
        var antwort = d.Meldung(3, bitteImSpiel);
        Check("Mehr-Zeit-Bitte aus der Kindersitzung angenommen, Antwort nennt die Bitte",
            antwort is { Angenommen: true } && antwort.Aktionen.Single() is { Art: "mehr-zeit", App: Spiel });
        Check("Mehr-Zeit-Bitte liegt sofort im Zustand (offen, Grund Budget, App)",
            d.Waechter.Zustand.Anfragen.Items.Single() is { Status: RequestStatus.Pending, Reason: BlockReason.Budget, App: Spiel });
        // The reply is built without touching the channel; zero requests on kanal shows that
        // forwarding waits for the tick.
        Check("Mehr-Zeit-Bitte: KEIN Netzaufruf in der Pipe-Antwort (ein langsames Relay darf Pipe und Takt nicht blockieren)",
            kanal.Anfragen.Count == 0);
        // Repeating the identical request is matched against the pending entry, so the stored
        // count stays at one and still nothing is sent.
        d.Meldung(3, bitteImSpiel);
        Check("Zweite Bitte legt keine zweite Anfrage an", d.Waechter.Zustand.Anfragen.Items.Count == 1 && kanal.Anfragen.Count == 0);
        // Der NAECHSTE Takt meldet sie genau einmal an die Eltern.
        d.Meldung(3, BrowserMeldung());
        // Forwarding happens in Takt, not in Meldung: only after this tick does exactly one
        // request reach kanal.
        d.Takt();
        Check("Der naechste Takt meldet die Bitte genau einmal an die Eltern", kanal.Anfragen.Count == 1 && kanal.Anfragen[0].App == Spiel);
        // Another clock step and tick must not resend, so a forwarded request has to stay marked
        // as already reported.
        uhr.Weiter(Waechter.Takt);
        d.Meldung(3, BrowserMeldung());
        d.Takt();
        Check("Weitere Takte melden dieselbe Bitte nicht erneut", kanal.Anfragen.Count == 1);
        // Both a name containing a line break and an empty name after the prefix are refused.
        Check("Mehr-Zeit-Bitte mit ungueltigem Programmnamen abgelehnt",
            !d.Meldung(3, new HelferMeldung(50, null, 0, null, "mehr-zeit:a\nb")).Angenommen
            && !d.Meldung(3, new HelferMeldung(50, null, 0, null, "mehr-zeit:")).Angenommen);

        // Any question text without a known prefix is refused with "Frage unbekannt".
        var unbekannt = d.Meldung(3, new HelferMeldung(50, null, 0, null, "irgendwas"));
        Check("Unbekannte Frage bleibt abgelehnt", unbekannt is { Angenommen: false, Fehler: "Frage unbekannt" });

        // Kind-Helfer: sperrseite-Auftraege und die Ja/Nein-Frage nach mehr Zeit.
        var sys = new FakeHelferSys();
        // sys, dienst, erinnerung and fenster are shared by several HelferKern instances below;
        // their recorded lists (Urls, GestellteFragen, Hinweise, Gesendet) keep growing, which is
        // why later checks compare against counts captured earlier.
        var dienst = new FakeDienst();
        var erinnerung = new FrageErinnerung();
        var fenster = new FakeFenster();
        const string Seite = "http://127.0.0.1:5999/s/abc/?app=minecraft.exe";

        var mit = new HelferKern(sys, dienst, erinnerung, fenster);
        // dienst.Antwort is the reply every HelferKern.Takt receives; it stays set until replaced,
        // so the following ticks see the same lock-page action again.
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
            { new("sperrseite", Spiel, 0, Seite, 0, BlockReason.Budget.ToString()) });
        var ergebnis = mit.Takt();
        Check("sperrseite + eigenes Fenster vorhanden -> Seite dort geoeffnet, keine Frage",
            fenster.Urls.SequenceEqual(new[] { Seite }) && erinnerung.GestellteFragen.Count == 0
            && ergebnis.Erledigt.Contains("sperrseite"));

        // Built without a window, this helper answers the same lock-page action with a yes/no
        // question; fenster.Urls staying at one shows it opened nothing itself.
        var ohne = new HelferKern(sys, dienst, erinnerung);
        ergebnis = ohne.Takt();
        Check("sperrseite ohne eigenes Fenster -> Ja/Nein-Frage 'Eltern um mehr Zeit bitten?' mit Grund, ohne .exe",
            erinnerung.GestellteFragen.Count == 1 && erinnerung.GestellteFragen[0].Contains("aufgebraucht")
            && erinnerung.GestellteFragen[0].Contains("mehr Zeit") && !erinnerung.GestellteFragen[0].Contains(".exe")
            && fenster.Urls.Count == 1 && ergebnis.Erledigt.Contains("sperrseite-hinweis"));

        // Ja -> die Bitte geht selbst als Frage "mehr-zeit:<App>" an den Dienst.
        var gesendet = dienst.Gesendet.Count;
        // Gesendet records each message the helper sends; for the check to pass, the question must
        // have been answered yes and the last message must be the request itself.
        var bitte = dienst.Gesendet.Last();
        Check("Antwort Ja -> Bitte geht als Frage 'mehr-zeit:<Programm>' an den Dienst (ohne Prozessliste)",
            bitte?.Frage == "mehr-zeit:minecraft.exe" && bitte.Prozesse is null);
        Check("Dienst nimmt an -> Hinweis 'Bitte wurde geschickt'",
            erinnerung.Hinweise.Count == 1 && erinnerung.Hinweise[0].Contains("geschickt"));

        // Nein -> keine Bitte, kein Hinweis.
        erinnerung.Antwort = false;
        // With "no", the tick sends only its regular report: the earlier count plus one and a null
        // Frage show that no request followed.
        ohne.Takt();
        Check("Antwort Nein -> nichts gesendet ausser der normalen Meldung, kein Hinweis",
            dienst.Gesendet.Count == gesendet + 1 && dienst.Gesendet.Last()!.Frage is null && erinnerung.Hinweise.Count == 1);

        // Die Frage bleibt offen; die Antwort kommt erst, wenn der Dienst nicht mehr erreichbar ist.
        erinnerung.Antwort = null;
        // With a null answer the question stays open, and erinnerung.Offen keeps the callback that
        // answers it later.
        ohne.Takt();                                  // Frage liegt offen
        // Clearing the reply before the callback runs means the request gets no answer from the
        // service, which must produce a second notice saying it did not arrive.
        dienst.Antwort = null;                        // Dienst nicht erreichbar
        erinnerung.Offen!();                          // Antwort kommt erst jetzt
        Check("Dienst antwortet nicht -> Hinweis, dass die Bitte NICHT ankam",
            erinnerung.Hinweise.Count == 2 && erinnerung.Hinweise[1].Contains("nicht"));
        // Each following lock-page action asks a new question; the reason string taken from
        // BlockReason picks the wording, as the Downtime and Paused checks show.
        erinnerung.Antwort = false;                   // naechste Sperrung -> neue Frage
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
            { new("sperrseite", Spiel, 0, Seite, 0, BlockReason.Downtime.ToString()) });
        ohne.Takt();
        Check("Grund Schlafenszeit steht im Text",
            erinnerung.GestellteFragen.Last().Contains("Schlafenszeit"));
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
            { new("sperrseite", Spiel, 0, Seite, 0, BlockReason.Paused.ToString()) });
        ohne.Takt();
        Check("Grund Auszeit steht im Text", erinnerung.GestellteFragen.Last().Contains("Auszeit"));
        // Alter Dienst ohne Grund -> neutraler Text.
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
            { new("sperrseite", Spiel, 0, Seite) });
        // This action is built without the last two arguments, so it carries no reason; the
        // question falls back to neutral wording that still offers to ask for more time.
        ohne.Takt();
        Check("Ohne Grund (aelterer Dienst): neutraler Text mit der Frage",
            erinnerung.GestellteFragen.Last().Contains("gesperrt") && erinnerung.GestellteFragen.Last().Contains("mehr Zeit"));
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
            { new("sperrseite", Spiel, 0, "https://boese.example/", 0, BlockReason.Budget.ToString()) });
        // A lock-page URL outside the local prefix is refused as "sperrseite-abgelehnt"; the
        // question count captured here must not change.
        var fragenVorher = erinnerung.GestellteFragen.Count;
        var abgelehnt = ohne.Takt();
        Check("Fremde Adresse bleibt abgelehnt (kein Fenster, keine Frage)",
            abgelehnt.Erledigt.Contains("sperrseite-abgelehnt") && erinnerung.GestellteFragen.Count == fragenVorher);

        // Eigenes Fenster laesst sich nicht oeffnen -> Ja/Nein-Frage statt gar nichts.
        var wirftFenster = new WirftFenster();
        // WirftFenster throws when asked to open; the helper must catch that after exactly one
        // attempt and fall back to the question.
        var mitFenster = new HelferKern(sys, dienst, erinnerung, wirftFenster);
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
            { new("sperrseite", Spiel, 0, Seite, 0, BlockReason.Budget.ToString()) });
        fragenVorher = erinnerung.GestellteFragen.Count;
        var hinweis = mitFenster.Takt();
        Check("Eigenes Fenster laesst sich nicht oeffnen (Ausnahme): Ja/Nein-Frage statt gar nichts",
            wirftFenster.Versuche == 1 && erinnerung.GestellteFragen.Count == fragenVorher + 1 && hinweis.Erledigt.Contains("sperrseite-hinweis"));

        // Kinder-Einstieg ueber den Waechter-Dienst: der Dienst liefert die Seitenadresse, der
        // Einstieg oeffnet genau diese Adresse im Kinder-Fenster.
        var kindSeite = "http://127.0.0.1:5999/s/" + new string('a', 64) + "/kind";
        // The child page URL uses a 64-character lowercase token, the form KinderFensterInfo below
        // shows the opener accepts.
        d.KindSeitenUrl = () => kindSeite;
        // KinderEinstieg.Anfrage builds the question the entry point sends; from session 3 the
        // reply must hold one "kind-seite" action with exactly the configured URL.
        var einstieg = d.Meldung(3, KinderEinstieg.Anfrage());
        Check("Frage 'kind-seite' aus der Kind-Sitzung: genau eine Antwort mit der Startseite",
            einstieg is { Angenommen: true } && einstieg.Aktionen.Single() is { Art: "kind-seite" } startseite
            && startseite.Url == kindSeite);
        Check("Frage 'kind-seite' aus fremder Sitzung abgelehnt",
            d.Meldung(4, KinderEinstieg.Anfrage())
                is { Angenommen: false, Fehler: "Sitzung gehoert nicht zum Kinderkonto" });
        d.KindSeitenUrl = () => "";                   // keine laufende Seite -> kein Oeffnen
        Check("Frage 'kind-seite' ohne laufende Seite: 'Seite nicht verfuegbar'",
            d.Meldung(3, KinderEinstieg.Anfrage()) is { Angenommen: false, Fehler: "Seite nicht verfuegbar" });

        // Ausfuehren returns a code that the checks below trace: 0 after opening the URL, 3 when
        // the service gives no reply, 5 for a URL outside the local form, 4 when the service
        // refuses for the wrong account; user messages go through the passed callback.
        var vonDienst = new FakeDienst
            { Antwort = new DienstAntwort(true, null, new() { new("kind-seite", "", 0, kindSeite) }) };
        var kFenster = new FakeFenster();
        var meldungen = new List<string>();
        Check("Einstieg 'Bildschirmzeit': Startseite im Kinder-Fenster geoeffnet, keine Meldung",
            KinderEinstieg.Ausfuehren(vonDienst, kFenster, meldungen.Add) == 0
            && kFenster.Urls.SequenceEqual(new[] { kindSeite }) && meldungen.Count == 0);
        vonDienst.Antwort = null;
        Check("Einstieg ohne Waechter-Dienst: verstaendliche Meldung, nichts geoeffnet",
            KinderEinstieg.Ausfuehren(vonDienst, kFenster, meldungen.Add) == 3
            && kFenster.Urls.Count == 1 && meldungen.Count == 1 && meldungen[0].Contains("Wächter"));
        // kFenster.Urls stays at one across these calls, so neither the no-reply case nor the
        // foreign URL opened anything.
        vonDienst.Antwort = new DienstAntwort(true, null, new() { new("kind-seite", "", 0, "https://boese.example/kind") });
        Check("Einstieg oeffnet nie eine fremde Adresse",
            KinderEinstieg.Ausfuehren(vonDienst, kFenster, meldungen.Add) == 5 && kFenster.Urls.Count == 1);
        vonDienst.Antwort = new DienstAntwort(false, "Sitzung gehoert nicht zum Kinderkonto", new());
        Check("Einstieg in einem anderen Konto: Hinweis 'nur im Kinderkonto'",
            KinderEinstieg.Ausfuehren(vonDienst, kFenster, meldungen.Add) == 4
            && meldungen.Last().Contains("Kinderkonto"));

        // Install legt beide Symbole im Kinderkonto an: im Startmenue und auf dem Desktop.
        var install = new FakeSetup();
        // Setup runs the installer with the child profile's folder name; HelferSitzung then runs
        // the helper in that profile, and it is the helper's log, not the setup log, that records
        // the shortcut.
        var (code, _) = Setup(install, null, new[] { "/install", "/quiet", $"/kind={Path.GetFileName(KindProfil)}" });
        var helferProtokoll = new List<string>();
        HelferSitzung(install, P, null, null, helferProtokoll);
        var verStart = install.Verknuepfungen.GetValueOrDefault(KStart);
        var verDesk = install.Verknuepfungen.GetValueOrDefault(KDesk);
        // Both shortcuts must target P.Exe with "--bildschirmzeit" and lie in the child's Start
        // menu folder and Desktop, while the all-users locations stay untouched.
        Check("Install: Symbol 'FamilyGuard' im Startmenue UND auf dem Desktop des Kinderkontos, Ziel Waechter-EXE mit --bildschirmzeit",
            code == 0 && verStart is not null && verStart.Argumente == "--bildschirmzeit"
            && verDesk is not null && verDesk.Argumente == "--bildschirmzeit"
            && verStart.Ziel == P.Exe && verDesk.Ziel == P.Exe
            && KStart == Path.Combine(SymbolOrte.StartmenueOrdner(KindProfil), "FamilyGuard.lnk")
            && KDesk == Path.Combine(KindProfil, "Desktop", "FamilyGuard.lnk")
            && !install.Verknuepfungen.ContainsKey(P.KindVerknuepfung) && !install.Verknuepfungen.ContainsKey(P.KindDesktopVerknuepfung));
        // The all-users paths stay defined so that uninstall can still find and remove shortcuts
        // placed there.
        Check("Pfade fuer alle Benutzer (bis 0.5.4) bleiben als Altlast-Orte erhalten: Startmenue 'Taltavo KI Solution\\FamilyGuard.lnk', oeffentlicher Desktop",
            P.KindVerknuepfung == Path.Combine(P.StartmenueOrdner, "FamilyGuard.lnk")
            && P.KindDesktopVerknuepfung == @"C:\Users\Public\Desktop\FamilyGuard.lnk");
        // kindLog only feeds the label of the next check and falls back to "-" when no log line
        // mentions the word.
        var kindLog = SetupLog(install, "install").Split('\n').FirstOrDefault(z => z.Contains("Bildschirmzeit")) ?? "-";
        Check($"Install: Symbol 'FamilyGuard' steht im Protokoll des Helfers ({kindLog.Trim()})",
            helferProtokoll.Any(x => x.Contains("Symbol 'FamilyGuard'") && x.Contains(KDesk))
            && !SetupLog(install, "install").Contains("Symbol 'FamilyGuard' ("));

        // /update an einer bestehenden Installation, deren Symbole noch fehlen.
        var update = Installiert();
        // Removing both entries from Dateien and Verknuepfungen gives an installation without
        // shortcuts; the running exe's content is set to differ from the installed one so the
        // update has a new binary to install.
        update.Dateien.Remove(KStart);
        update.Dateien.Remove(KDesk);
        update.Verknuepfungen.Remove(KStart);
        update.Verknuepfungen.Remove(KDesk);
        update.Dateien[update.EigeneExe] = "EXE-V2";   // die NEUE Version liegt im laufenden Prozess
        var (codeUp, _) = Setup(update, null, new[] { "/install", "/quiet", $"/kind={Path.GetFileName(KindProfil)}", "/update" });
        HelferSitzung(update, P);
        Check("/update von 0.5.1 (ohne Symbol): Exit 0, beide Symbole angelegt",
            codeUp == 0 && update.Verknuepfungen.ContainsKey(KStart) && update.Verknuepfungen.ContainsKey(KDesk));

        // Update-Versuch, der scheitert: Rueckfall entfernt die neuen Symbole wieder
        // (alte EXE kennt den Schalter nicht) - Start und Desktop zusammen.
        var gescheitert = Installiert();
        gescheitert.Dateien.Remove(KStart);
        gescheitert.Dateien.Remove(KDesk);
        gescheitert.Verknuepfungen.Remove(KStart);
        gescheitert.Verknuepfungen.Remove(KDesk);
        gescheitert.Dateien[gescheitert.EigeneExe] = "EXE-V2";   // die NEUE Version liegt im laufenden Prozess
        // Adding "DienstStarten" to Fehler makes that step fail; the run must then exit with 24,
        // put back the previously installed exe content and leave no shortcuts and no operations
        // in the child profile.
        gescheitert.Fehler.Add("DienstStarten");    // Dienststart scheitert
        var (codeX, _) = Setup(gescheitert, null, new[] { "/install", "/quiet", $"/kind={Path.GetFileName(KindProfil)}", "/update" });
        Check("Update scheitert: Rueckfall entfernt die neuen Symbole (alte EXE kennt den Schalter nicht)",
            codeX == 24 && !gescheitert.DateiExistiert(KStart) && !gescheitert.DateiExistiert(KDesk)
            && gescheitert.Dateien[P.Exe] == "EXE-NEU" && KindOps(gescheitert).Length == 0);

        // Deinstallation entfernt beide Symbole fuer alle Benutzer; die im Kinderkonto bleiben.
        var deinstallation = Installiert();
        // All-users shortcuts are placed in addition to the child-profile ones that Installiert
        // provides, and Ops is cleared so KindOps sees only what uninstall does.
        LnkAblegen(deinstallation, P.KindVerknuepfung, "--bildschirmzeit", P.Exe);
        LnkAblegen(deinstallation, P.KindDesktopVerknuepfung, "--bildschirmzeit", P.Exe);
        deinstallation.Ops.Clear();
        // Uninstall must remove only the all-users shortcuts, keep the child-profile ones and
        // perform no operation inside the child profile.
        var (codeD, _) = Setup(deinstallation, null, new[] { "/uninstall", "/quiet" });
        Check("Deinstallation: beide Symbole entfernt",
            codeD == 0 && !deinstallation.DateiExistiert(P.KindVerknuepfung) && !deinstallation.DateiExistiert(P.KindDesktopVerknuepfung)
            && deinstallation.DateiExistiert(KStart) && deinstallation.DateiExistiert(KDesk) && KindOps(deinstallation).Length == 0);

        // /plan simuliert beide Schritte, aendert nichts.
        var plan = new FakeSetup();
        // "/plan" must record no operations yet name the child profile path, the desktop shortcut
        // and its argument in the returned text.
        var (codeP, textP) = Setup(plan, null, new[] { "/plan", $"/kind={Path.GetFileName(KindProfil)}" });
        Check("/plan nennt das Symbol 'FamilyGuard', aendert nichts",
            codeP == 0 && plan.Ops.Count == 0 && textP.Contains(KDesk) && textP.Contains("--bildschirmzeit"));
        Check("/plan nennt das Symbol 'FamilyGuard' im Kinderkonto (Schritt 7a, Helfer), aendert nichts",
            codeP == 0 && plan.Ops.Count == 0 && textP.Contains(KindProfil)
            && textP.Contains("Symbol 'FamilyGuard'") && textP.Contains("--bildschirmzeit"));

        // Erinnerung ohne eigene Umsetzung -> Hinweisfenster.
        var nurAnzeige = new FakeErinnerung();
        // Fragen is called through IErinnerung because FakeErinnerung has no Fragen of its own;
        // the interface's version shows the text as a notice and never runs the yes callback.
        var ja = false;
        ((IErinnerung)nurAnzeige).Fragen("T", "Text", () => ja = true);
        Check("Fragen ohne eigene Umsetzung faellt auf das Hinweisfenster zurueck",
            nurAnzeige.Liste.Count == 1 && nurAnzeige.Liste[0].Item2 == "Text" && !ja);
    }

    /// <summary>
    /// Checks KinderFensterOeffner directly: the start info built for a valid local URL and the
    /// refusal of every other URL.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static void KinderFensterInfo()
    {
        const string Exe = @"C:\Program Files\VELVERIO\VELVERIO-Waechter-Setup.exe";
        var token = new string('a', 64);
        var gut = "http://127.0.0.1:5999/s/" + token + "/";
        // The second constructor argument decides whether "--selbstbild" is appended; false here
        // yields exactly two arguments.
        var info = new KinderFensterOeffner(Exe, false).Info(gut);
        // The exe is started directly, without shell and console window, and the URL is its own
        // ArgumentList entry, so it needs no quoting.
        Check("Kinder-Fenster Info: lokale Waechter-Adresse -> Start der Waechter-EXE ohne Shell und ohne Konsolenfenster, Argumente genau '--kinderfenster <url>'",
            info.FileName == Exe && !info.UseShellExecute && info.CreateNoWindow
            && info.ArgumentList.SequenceEqual(new[] { "--kinderfenster", gut }));
        var selbst = new KinderFensterOeffner(Exe, true).Info(gut);
        Check("Kinder-Fenster Info: mit Selbstbild-Schalter (Geraetepruefung) kommt '--selbstbild' als dritte Angabe dazu, sonst nie",
            selbst.ArgumentList.SequenceEqual(new[] { "--kinderfenster", gut, "--selbstbild" })
            && info.ArgumentList.Count == 2);
        // A port at the upper bound and a query string below the token path are accepted and
        // passed on unchanged.
        var mitAbfrage = "http://127.0.0.1:65535/s/" + token + "/?app=minecraft.exe";
        Check("Kinder-Fenster Info: Adresse mit Port 65535 und Abfrageteil unterhalb der Wurzel wird angenommen und unveraendert uebergeben (Url steht als EIN Argument)",
            new KinderFensterOeffner(Exe, false).Info(mitAbfrage).ArgumentList[1] == mitAbfrage);
        // Each entry breaks one rule: another host, the name localhost instead of the loopback IP,
        // https, ports 0 and 65536, a 63-character or uppercase token, a missing or wrong path, a
        // newline, a length over 2048 characters, an empty string, other schemes, and a leading
        // space.
        var fremd = new[]
        {
            "http://evil.example/s/" + token + "/",
            "http://localhost:5999/s/" + token + "/",
            "https://127.0.0.1:5999/s/" + token + "/",
            "http://127.0.0.1:0/s/" + token + "/",
            "http://127.0.0.1:65536/s/" + token + "/",
            "http://127.0.0.1:5999/s/" + new string('a', 63) + "/",
            "http://127.0.0.1:5999/s/" + new string('A', 64) + "/",
            "http://127.0.0.1:5999/",
            "http://127.0.0.1:5999/x/" + token + "/",
            "http://127.0.0.1:5999/s/" + token + "\n/",
            "http://127.0.0.1:5999/s/" + token + "/" + new string('x', 2048),
            "",
            "file:///C:/Windows/win.ini",
            "about:blank",
            " http://127.0.0.1:5999/s/" + token + "/",
        };
        // A rejection counts only as an ArgumentException with ParamName "url" and the fixed
        // message prefix; any entry that is accepted makes All return false.
        Check("Kinder-Fenster Info: fremde, nicht-lokale oder fehlerhafte Adressen (anderer Host, https, Port 0/65536, kurzer/grosser Token, falscher Pfad, Steuerzeichen, > 2048 Zeichen, leer, file:, about:, Leerzeichen vorn) -> ArgumentException 'url'",
            fremd.All(u => { try { new KinderFensterOeffner(Exe, false).Info(u); return false; }
                            catch (ArgumentException e) { return e.ParamName == "url"
                                && e.Message.StartsWith("Nur die lokalen Seiten des Waechters duerfen geoeffnet werden."); } }));
        // Oeffnen must validate before it starts a process, so a foreign URL throws without
        // launching anything.
        Check("Kinder-Fenster Info: eine abgelehnte Adresse startet nie einen Prozess - Oeffnen wirft ArgumentException, bevor irgendetwas gestartet wird",
            new Func<bool>(() => { try { new KinderFensterOeffner(Exe, false).Oeffnen("http://evil.example/"); return false; }
                                   catch (ArgumentException) { return true; } })());
    }
}
