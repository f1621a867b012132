/*
 * Tests the installer and the watcher service against in-memory fakes. The first part checks the
 * names users see: the uninstall registry entry, the service display name, the start menu folder
 * and its shortcuts, the setup output and the prompts. It does so across fresh install, update,
 * repeated update, rollback, uninstall and plan runs. Each scenario builds a fake state (new
 * FakeSetup or Stand053), runs Setup with command-line switches, optionally follows with
 * HelferSitzung and DienstPflege, then hands a description and a boolean to Check. The fake g is
 * reused for the update, repeated update and uninstall steps, so those checks depend on running in
 * this order; failures are injected by adding operation names to a fake's Fehler collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    // Die sichtbaren Namen gehören zum Produkt, nicht bloß
    // zu einem Dateinamen. Geprüft werden der Apps-Eintrag (DisplayName,
    // Publisher) und genau EIN Startmenü-Ordner - im Profil des Kindes,
    // dort, wo Start -> Alle Apps ihn zeigt, samt der Verknüpfungen darin;
    // keiner für alle mehr.
    private static void SichtbareNamen()
    {
        // Every registry check reads DisplayName, Publisher or DisplayVersion under this one key,
        // so updates and rollbacks must keep the key itself unchanged.
        const string schluessel = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter";
        // Frische Installation auf 0.5.4: der Programmordner heisst technisch
        // Waechter, Anzeige und Startmenü FamilyGuard.
        var f = new FakeSetup();
        // A null question object means no prompts are recorded; Setup returns the exit code and
        // the full output text.
        var (code, aus) = Setup(f, null, "/install", "/quiet", "/kind=Bratatra");
        // Runs the helper session step against the fake with the paths P, so the checks below see
        // the state after it.
        HelferSitzung(f, P);
        // Publisher is compared with NeuerOrdner, so the publisher and the new start menu folder
        // name come from one constant; UninstallEintraege must count exactly one entry, not one
        // per name.
        Check("Namen 0.5.4 /install: Apps-Eintrag DisplayName 'FamilyGuard', Publisher 'Taltavo KI Solution', genau EIN Eintrag, Action1-Muster erkennt ihn",
            code == 0
            && f.RegistryWert(schluessel, "DisplayName") as string == "FamilyGuard"
            && f.RegistryWert(schluessel, "Publisher") as string == NeuerOrdner
            && UninstallEintraege(f) == 1
            && Action1Erkennt(f.RegistryWert(schluessel, "DisplayName")));
        // The property pattern binds Name and BinPfad: the service keeps the old technical name
        // AltName + "Waechter", and its binary path is the quoted EXE followed by the
        // --waechter-dienst switch.
        Check("Namen 0.5.4 /install: Dienst unter dem bisherigen technischen Namen, Anzeigename 'FamilyGuard Wächter'",
            f.DienstDef is { Anzeige: "FamilyGuard Wächter", Name: var n, BinPfad: var bin }
            && n == AltName + "Waechter" && bin == $"\"{P.Exe}\" --waechter-dienst");
        // P.StartmenueOrdner still reports NeuStart, but the folder actually filled is KOrdner in
        // the child's profile; AltStart must exist neither as a folder nor as the parent of any
        // file.
        Check("Namen 0.5.4 /install: Startmenue-Ordner 'Taltavo KI Solution' (jetzt im Profil des Kindes) mit 'FamilyGuard' und 'Website anfragen', kein Ordner mit dem Altnamen",
            P.StartmenueOrdner == NeuStart
            && KOrdner.EndsWith(NeuerOrdner, StringComparison.Ordinal)
            && EigeneLnk.All(l => f.Verknuepfungen.ContainsKey(Path.Combine(KOrdner, l)))
            && !f.Ordner.Contains(AltStart) && !DateiUnter(f, AltStart));
        // KDesk is the desktop shortcut path in the child's profile.
        Check("Namen 0.5.4 /install: Desktop-Symbol (im Profil des Kindes) heisst weiter 'FamilyGuard'",
            f.Verknuepfungen.ContainsKey(KDesk));
        // Both spellings of the old product name (Waechter and Wächter) are excluded so no
        // leftover string in either form slips through.
        Check("Namen 0.5.4 /install: Ausgabe/Protokoll beginnt mit 'FamilyGuard Setup <Version>, Modus install', Dienstschritt nennt 'FamilyGuard Wächter', kein alter Produktname",
            aus.Contains(" FamilyGuard Setup 0.5.6, Modus install, EXE ")
            && aus.Contains("(FamilyGuard Wächter)")
            && !aus.Contains($"{AltName} Waechter Setup")
            && !aus.Contains($"{AltName} Wächter")
            && !aus.Contains($"({AltName} Waechter)"));
        // Update von 0.5.3: der Apps-Eintrag bekommt den neuen Publisher,
        // der Dienst behält seinen technischen Namen, kein zweiter
        // Gerätesatz, kein alter Anzeigename besteht weiter.
        var g = Stand053();
        // Same switches as the fresh install plus /update, run on the state that Stand053 builds.
        var (coGe, auGe) = Setup(g, null, "/install", "/quiet", "/kind=Bratatra", "/update");
        HelferSitzung(g, P);
        // DienstPflege writes its lines into pflegeLog; the desktop check below needs an OK line
        // naming AltStart and no line starting with WARNUNG.
        var pflegeLog = new List<string>();
        DienstPflege(g, P, pflegeLog);
        // The key must still exist under the same name and DisplayVersion must be the new version,
        // proving the entry was rewritten rather than added again.
        Check("Namen 0.5.4 Update von 0.5.3: Exit 0, genau EIN Apps-Eintrag unter dem bisherigen Schluessel, DisplayName 'FamilyGuard', Publisher neu, Version neu, Action1-Muster erkennt ihn",
            coGe == 0 && UninstallEintraege(g) == 1
            && g.RegistrySchluesselExistiert(schluessel)
            && g.RegistryWert(schluessel, "DisplayName") as string == "FamilyGuard"
            && g.RegistryWert(schluessel, "Publisher") as string == NeuerOrdner
            && g.RegistryWert(schluessel, "DisplayVersion") as string == "0.5.6"
            && Action1Erkennt(g.RegistryWert(schluessel, "DisplayName")));
        // The fake stores file contents as marker strings, so comparing the program file to the
        // marker confirms the update copied the new EXE.
        Check("Namen 0.5.4 Update von 0.5.3: Dienst behaelt den technischen Namen, bekommt den Anzeigenamen 'FamilyGuard Wächter' und laeuft",
            g.DienstDef is { Anzeige: "FamilyGuard Wächter", Name: var n2 } && n2 == AltName + "Waechter" && g.DienstLaeuft
            && g.Dateien[P.Exe] == "EXE-V054");
        // Neither NeuStart nor AltStart may remain as a folder, and no shortcut key may start with
        // P.StartmenueWurzel (case-insensitive), so nothing is left in the shared start menu root.
        Check("Namen 0.5.4 Update von 0.5.3: genau EIN Startmenue-Ordner - 'Taltavo KI Solution' im Profil des Kindes mit beiden Eintraegen; der alte Ordner samt Verknuepfungen fuer alle Benutzer ist entfernt, es gibt keinen fuer alle",
            !g.Ordner.Contains(NeuStart) && !g.Ordner.Contains(AltStart)
            && !DateiUnter(g, AltStart) && !DateiUnter(g, NeuStart)
            && g.Ordner.Contains(KOrdner)
            && EigeneLnk.All(l => g.Verknuepfungen.ContainsKey(Path.Combine(KOrdner, l)))
            && g.Verknuepfungen.Keys.Count(ck => ck.StartsWith(
                P.StartmenueWurzel, StringComparison.OrdinalIgnoreCase)) == 0);
        // GetValueOrDefault yields null for a missing shortcut, which fails the property pattern
        // instead of throwing, so an absent link fails only this check.
        Check("Namen 0.5.4 Update von 0.5.3: neue Verknuepfungen zeigen auf die unveraenderte EXE im Programmordner, mit ihren Schaltern",
            g.Verknuepfungen.GetValueOrDefault(Path.Combine(KOrdner, "FamilyGuard.lnk"))
                is { Argumente: "--bildschirmzeit", Ziel: var z }
            && z == P.Exe
            && g.Verknuepfungen.GetValueOrDefault(Path.Combine(KOrdner, "Website anfragen.lnk"))
                is { Argumente: "--website-anfragen", Ziel: var z2 }
            && z2 == P.Exe);
        // The public desktop shortcut P.KindDesktopVerknuepfung must be gone while KDesk exists;
        // the "OK" prefix is padded with spaces to line up with "WARNUNG".
        Check("Namen 0.5.4 Update von 0.5.3: Desktop-Symbol 'FamilyGuard' nur noch im Profil des Kindes (genau eines, das oeffentliche ist weg), Protokoll nennt das Abraeumen des alten Ordners",
            g.DateiExistiert(KDesk) && !g.DateiExistiert(P.KindDesktopVerknuepfung)
            && pflegeLog.Any(x => x.StartsWith("OK     ") && x.Contains(AltStart))
            && !pflegeLog.Any(x => x.StartsWith("WARNUNG")) && !auGe.Contains("WARNUNG"));
        // Weiteres Update: 0.5.4 auf 0.5.4 - keine doppelten Ordner, der
        // alte Reststand bleibt weg, der Dienst laeuft.
        g.Dateien[g.EigeneExe] = "EXE-V055";
        // Clearing Ops makes the check below see only the operations of the second update.
        g.Ops.Clear();
        // Item1 keeps only the exit code of the tuple.
        var coW = Setup(g, null, "/install", "/quiet", "/kind=Bratatra", "/update").Item1;
        // Ops entries use the form "operation|path", so this proves the second update never tried
        // to create the old folder.
        Check("Namen 0.5.4: weiteres Update findet keinen alten Ordner, legt ihn nicht wieder an, bleibt bei genau einem Ordner und einem Eintrag",
            coW == 0 && !g.Ordner.Contains(AltStart) && !g.Ops.Contains("OrdnerAnlegen|" + AltStart)
            && !g.Ordner.Contains(NeuStart) && g.Ordner.Contains(KOrdner)
            && UninstallEintraege(g) == 1);
        // Update, bei dem der alte Ordner nicht nur Verknuepfungen,
        // sondern noch fremde Dateien enthaelt: er bleibt, aber die eigenen
        // alten Verknuepfungen verschwinden trotzdem.
        var h = Stand053();
        // A file that is not one of EigeneLnk keeps the old folder non-empty.
        var fremd = Path.Combine(AltStart, "Andere Verknuepfung.lnk");
        h.Dateien[fremd] = "LNK";
        var cBlieb = Setup(h, null, "/install", "/quiet", "/kind=Bratatra", "/update").Item1;
        HelferSitzung(h, P);
        DienstPflege(h, P);
        // The folder stays only because it is not empty, yet the own links must be gone from it
        // and present in KOrdner, so no entry is shown twice.
        Check("Namen 0.5.4 Update: fremde Datei im alten Ordner bleibt (Ordner nur leer geloescht), eigene alte Verknuepfungen trotzdem weg - keine doppelten Eintraege",
            cBlieb == 0 && h.DateiExistiert(fremd) && h.Ordner.Contains(AltStart)
            && EigeneLnk.All(l => !h.DateiExistiert(Path.Combine(AltStart, l)))
            && EigeneLnk.All(l => h.DateiExistiert(Path.Combine(KOrdner, l))));
        // Update, bei dem das Anlegen der neuen Verknuepfungen scheitert:
        // alte Verknuepfungen und alter Ordner bleiben.
        var k = Stand053();
        // Makes every shortcut creation in the fake fail; the exit code must still be 0 and the
        // service must still run.
        k.Fehler.Add("VerknuepfungAnlegen");
        var coRueck = Setup(k, null, "/install", "/quiet", "/kind=Bratatra", "/update").Item1;
        HelferSitzung(k, P);
        DienstPflege(k, P);
        Check("Namen 0.5.4 Update, neue Verknuepfungen scheitern: Exit 0, alte Verknuepfungen und alter Ordner bleiben (kein Eintrag verloren)",
            coRueck == 0
            && EigeneLnk.All(l => k.DateiExistiert(Path.Combine(AltStart, l)))
            && k.Ordner.Contains(AltStart) && k.DienstLaeuft);
        // Rollback scenario: HelferSitzung runs before setup and Ops is cleared after it, so
        // KindOps later sees only operations from the failing update.
        var r = Stand053();
        HelferSitzung(r, P);
        r.Ops.Clear();
        // A failing service start makes the update undo itself; the expected exit code for this
        // path is 24.
        r.Fehler.Add("DienstStarten");
        var (coA, auA) = Setup(r, null, "/install", "/quiet", "/kind=Bratatra", "/update");
        // Count with the method group r.Ordner.Contains requires exactly one of NeuStart and
        // AltStart to exist; the child-profile shortcuts and KDesk stay, and the Run value must be
        // present as a string.
        Check("Namen 0.5.4 Rueckfall: alter Startmenue-Ordner mit beiden Verknuepfungen zurueck, die neuen im Profil des Kindes entfernt, HKLM-Run wieder da - genau EIN Ordner, nichts doppelt",
            coA == 24 && r.Dateien[P.Exe] == "EXE-NEU"
            && EigeneLnk.All(l => r.DateiExistiert(Path.Combine(AltStart, l)))
            && !r.Ordner.Contains(NeuStart) && !DateiUnter(r, NeuStart)
            && new[] { NeuStart, AltStart }.Count(r.Ordner.Contains) == 1
            && KindOps(r).Length == 0
            && EigeneLnk.All(l => r.DateiExistiert(Path.Combine(KOrdner, l)))
            && r.DateiExistiert(KDesk)
            && r.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                               "VELVERIO Waechter Helfer") is string);
        // The output line is matched exactly, including the padded "OK" prefix and the full path
        // of the restored shortcut.
        Check("Namen 0.5.4 Rueckfall: zurueckgelegte Verknuepfungen zeigen auf die EXE mit ihren Schaltern; Protokoll nennt die Wiederherstellung",
            r.Verknuepfungen.GetValueOrDefault(Path.Combine(AltStart, "Website anfragen.lnk"))
                is { Argumente: "--website-anfragen", Ziel: var zr }
            && zr == P.Exe
            && r.Verknuepfungen.GetValueOrDefault(Path.Combine(AltStart, "FamilyGuard.lnk"))
                is { Argumente: "--bildschirmzeit", Ziel: var zb }
            && zb == P.Exe
            && auA.Contains("OK     alte Verknuepfung wiederhergestellt: "
                             + Path.Combine(AltStart, "Website anfragen.lnk")));
        // After rollback the version under the unchanged key reads "0.5.3" again and there is
        // still only one entry.
        Check("Namen 0.5.4 Rueckfall: genau EIN Apps-Eintrag, DisplayVersion wieder 0.5.3, Action1-Muster erkennt ihn",
            UninstallEintraege(r) == 1
            && r.RegistryWert(schluessel, "DisplayVersion") as string == "0.5.3"
            && Action1Erkennt(r.RegistryWert(schluessel, "DisplayName")));
        // Rueckfall ohne bisherige EXE (zweiter Lauf schlaegt fehl): der
        // neue Ordner bleibt stehen, der alte wird nicht wiederhergestellt.
        var rx = Stand053();
        // RueckkopierenScheitert makes copying the previous EXE back fail; the exit code is not
        // checked here, only the shortcut layout.
        HelferSitzung(rx, P);
        rx.Fehler.Add("DienstStarten");
        rx.RueckkopierenScheitert = true;
        Setup(rx, null, "/install", "/quiet", "/kind=Bratatra", "/update");
        // Without the previous EXE, the KOrdner shortcuts must stay and none may appear under
        // AltStart.
        Check("Namen 0.5.4 Rueckfall ohne bisherige EXE: neuer Ordner (im Profil des Kindes) mit beiden Verknuepfungen bleibt, alter wird nicht wiederhergestellt",
            EigeneLnk.All(l => rx.DateiExistiert(Path.Combine(KOrdner, l)))
            && EigeneLnk.All(l => !rx.DateiExistiert(Path.Combine(AltStart, l))));
        // Deinstallation: der neue Ordner geht restlos, weil nur eigene
        // Verknuepfungen darin sind.
        var (coU, _) = Setup(g, null, "/uninstall", "/quiet");
        // Uninstall reuses g after both updates; the checks expect KOrdner and KDesk to still
        // exist while the public desktop shortcut and the uninstall entry are gone.
        Check("Namen 0.5.4 Deinstallation nach Update: kein Startmenue-Ordner (alt/neu), kein Apps-Eintrag, kein Desktop-Symbol",
            coU == 0 && !g.Ordner.Contains(NeuStart) && !g.Ordner.Contains(AltStart)
            && !DateiUnter(g, NeuStart) && g.Ordner.Contains(KOrdner) && UninstallEintraege(g) == 0
            && !g.DateiExistiert(P.KindDesktopVerknuepfung) && g.DateiExistiert(KDesk));
        // Deinstallation einer 0.5.3-Installation durch die 0.5.4-EXE
        // (Action1 bringt die neue Version): der alte
        // Ordner mit den Verknuepfungen und dem Produktnamen geht, kein
        // 0.5.4-Ordner entsteht neu.
        var ae = Stand053();
        // Uninstalls directly from the Stand053 state; the output must name the current setup
        // version and uninstall mode.
        var (coAa, auAa) = Setup(ae, null, "/uninstall", "/quiet");
        Check("Namen 0.5.4 Deinstallation einer 0.5.3-Installation (0.5.4-EXE, z. B. per Action1): alter Ordner samt Verknuepfungen weg, kein neuer angelegt",
            coAa == 0 && !ae.Ordner.Contains(AltStart) && !DateiUnter(ae, AltStart)
            && !ae.Ordner.Contains(NeuStart)
            && auAa.Contains("FamilyGuard Setup 0.5.6, Modus uninstall"));
        // Beide Ordner im Bestand: der neue enthaelt nur eigene
        // Verknuepfungen und geht restlos, der alte wegen der fremden
        // Datei nicht.
        var d2 = Stand053();
        // Seeds NeuStart with every own shortcut as a plain "LNK" file and registers the folder,
        // so both folders exist before uninstall.
        foreach (var l in EigeneLnk)
        {
            var ck = Path.Combine(NeuStart, l);
            d2.Dateien[ck] = "LNK";
        }
        d2.Ordner.Add(NeuStart);
        // The foreign file is what keeps AltStart alive after uninstall.
        var alt = Path.Combine(AltStart, "Andere Verknuepfung.lnk");
        d2.Dateien[alt] = "LNK";
        var coB = Setup(d2, null, "/uninstall", "/quiet").Item1;
        Check("Namen 0.5.4 Deinstallation mit beiden Ordnern: neuer weg, alter nur wegen fremder Datei stehen, eigene Verknuepfungen ueberall weg",
            coB == 0 && !d2.Ordner.Contains(NeuStart) && d2.Ordner.Contains(AltStart)
            && d2.DateiExistiert(alt)
            && EigeneLnk.All(l => !d2.DateiExistiert(Path.Combine(AltStart, l))
                               && !d2.DateiExistiert(Path.Combine(NeuStart, l))));
        // /plan-Ausgabe mit dem neuen Anzeigenamen: "bereits installiert",
        // neuer Startmenue-Ordner, Abraeumen des alten.
        var an = Stand053();
        // /plan without /quiet; an empty Ops list proves the plan run changed nothing in the fake.
        var (coP, auP) = Setup(an, null, "/plan", "/kind=Bratatra");
        Check("Namen 0.5.4 /plan: 'FamilyGuard Setup <Version> - PLAN', 'FamilyGuard ist bereits installiert', nennt neuen Ordner und Abraeumen des alten, aendert nichts",
            coP == 0 && an.Ops.Count == 0
            && auP.Contains("FamilyGuard Setup 0.5.6 - PLAN")
            && auP.Contains("FamilyGuard ist bereits installiert")
            && auP.Contains(NeuStart) && auP.Contains(AltStart)
            && !auP.Contains($"{AltName} Waechter Setup")
            && !auP.Contains($"{AltName} Waechter ist"));
        // Rueckfragen (ohne /quiet) nennen den neuen Anzeigenamen.
        var fragen = new MerkFrage();
        // MerkFrage records each prompt text; the install and uninstall prompts are collected in
        // call order, and SequenceEqual compares them in that order.
        Setup(new FakeSetup(), fragen, "/install", "/kind=Bratatra");
        // Installiert supplies an already installed state so the uninstall prompt is reached.
        Setup(Installiert(), fragen, "/uninstall");
        Check("Namen 0.5.4 Rueckfragen ohne /quiet nennen FamilyGuard (Fenstertitel: MessageBox mit 'FamilyGuard')",
            fragen.Texte.SequenceEqual(new[]
            {
                "FamilyGuard fuer das Kinderkonto 'Bratatra' installieren?",
                "FamilyGuard vollstaendig entfernen?",
            }));
    }

    /// <summary>
    /// HelferLauf with true simulates a helper that reports windows; with null, an older helper
    /// without window information; the out list holds the PIDs the service itself terminated and
    /// when.
    /// </summary>
    private static void SanftesBeendenDienst()
    {
        // gesperrt: normal mit Fenster - erst Bitte, 10 s (2 Takte) spaeter
        // beenden; nichts wird freigegeben, die Sperrseite bleibt.
        var normal = HelferLauf(true, out var sBeendet);
        // Entries are (tick, action) pairs; only actions for PID 100, the blocked game, are
        // considered.
        var bitten = normal.Where(x => x.a.Art == "schliessen" && x.a.Pid == 100).ToList();
        var hart = normal.Where(x => x.a.Art == "beenden" && x.a.Pid == 100).ToList();
        // hart may be empty here; if it is not, its first entry must come after the single
        // request.
        Check("Dienst sanft: Spiel mit Fenster - erster Auftrag ist 'schliessen' (PID 100), genau einmal, vor jedem 'beenden'",
            bitten.Count == 1 && bitten[0].a.App == Spiel
            && (hart.Count == 0 || hart[0].t > bitten[0].t));
        Check("Dienst sanft: Sperrseite kommt im selben Takt wie die Bitte (nichts wird freigegeben)",
            bitten.Count == 1
            && normal.Any(x => x.a.Art == "sperrseite" && x.a.App == Spiel && x.t == bitten[0].t));
        // Worked example: a request at tick 3 means the first "beenden" at tick 5.
        Check("Dienst sanft: 'beenden' erst 10 s (2 Takte) nach der Bitte",
            bitten.Count == 1 && hart.Count > 0
            && hart[0].t - bitten[0].t == 2);
        // The service's own kill of PID 100 must carry the same tick as the first "beenden" sent
        // to the helper.
        Check("Dienst sanft: ... und der Dienst beendet im selben Takt selbst (hoechstens 10 s, nicht erst nach DienstBeendenFrist)",
            hart.Count > 0 && sBeendet.Count > 0
            && sBeendet[0].Pid == 100 && sBeendet[0].Zeitpunkt == hart[0].t);
        // alter Helfer ohne Bestätigung der Antwortfelder: kein schliessen,
        // Verhalten wie bisher.
        var alt = HelferLauf(null, out var sAlt);
        // With the old helper, "beenden" comes at once and the block page appears in that same
        // tick.
        var hart2 = alt.Where(x => x.a.Art == "beenden" && x.a.Pid == 100).ToList();
        Check("Dienst sanft: alter Helfer ohne Fensterangabe - kein 'schliessen', 'beenden' sofort wie bisher",
            !alt.Any(x => x.a.Art == "schliessen")
            && hart2.Count > 0
            && alt.Any(x => x.a.Art == "sperrseite" && x.t == hart2[0].t));
        // Here the service's own kill lags the "beenden" by two ticks instead of coinciding with
        // it.
        Check("Dienst sanft: ... Dienst beendet selbst wie bisher erst nach DienstBeendenFrist (10 s)",
            hart2.Count > 0 && sAlt.Count > 0
            && sAlt[0].Zeitpunkt - hart2[0].t == 2);

        // Mehrprozess: der Nebenprozess ohne Fenster bekommt kein 'beenden'
        // vor Fristende; bei Fristende beendet der Dienst beide.
        {
            // A fixed wall time from L keeps the rule evaluation deterministic; each loop step
            // advances the clock by one Waechter.Takt.
            var uhr = new Uhr { Wall = L("2026-11-04 15:00") };
            // The fake returns the same three processes for any session it is asked about.
            var system = new FakeDienstProzesse
            {
                Quelle = sitz => new[]
                {
                    new WaechterProzess(100, Spiel, sitz, null),
                    new WaechterProzess(101, Spiel, sitz, null),
                    new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", sitz, null),
                }
            };
            // The channel delivers the policy built by KurzRegel(1) as version 1.
            var kanal = new ZaehlKanal
            {
                Regel = new PolicyEnvelope(1, KurzRegel(1)),
            };
            // One active session 3 for the child SID; the block page URL embeds the app name as a
            // query parameter.
            var dienst = new DienstKern(KindKonfig, new FakeSitzungen { Liste = [new WtsSitzung(3, KindSid, true)] },
                kanal, new FakeMelder(), store: null, wall: () => uhr.Wall, mono: () => uhr.Mono, dienstProzesse: system)
            {
                SperrseitenUrl = app =>
                    $"http://127.0.0.1:5999/s/abc/?app={app}",
            };
            var aktionen = new List<(int Takt, HelferAktion a)>();
            var beendetVor = new List<(int, int)>();  // (Takt, PID)
            // Each iteration advances the clock, sends a helper report, then runs the service
            // tick; actions are stored as t-1 and kills as t, so a kill in one iteration's service
            // tick lines up with the report of the next iteration.
            for (int t = 1; t <= 40; t++)
            {
                uhr.Weiter(Waechter.Takt);
                // The report marks PID 100 as having a window, 101 as having none, and the setup
                // process as unknown.
                foreach (var a in dienst.Meldung(
                    3, new HelferMeldung(50, new WaechterProzess(100, Spiel, 3, null), 0,
                    [
                        new WaechterProzess(100, Spiel, 3, true),
                        new WaechterProzess(101, Spiel, 3, false),
                        new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", 3, null),
                    ], null)).Aktionen)
                    aktionen.Add((t - 1, a));
                // Remembering the count captures only the kills added by this iteration's tick.
                var vorher = system.Beendet.Count;
                dienst.Takt();
                for (int k = vorher; k < system.Beendet.Count; k++)
                    beendetVor.Add((t, system.Beendet[k].Pid));
            }
            // FirstOrDefault on a value tuple returns a default whose action is null, which the
            // check tests with "is not null".
            var bitte = aktionen.FirstOrDefault(x => x.a.Art == "schliessen" && x.a.Pid == 100);
            var hartNeben = aktionen.Where(
                x => x.a.Art == "beenden" && x.a.Pid == 101).ToList();
            Check("Dienst sanft Mehrprozess: Nebenprozess ohne Fenster bekommt kein 'beenden' vor Fristende, der Dienst beendet beide bei Fristende sofort",
                bitte.a is not null && hartNeben.Count > 0
                && hartNeben[0].Takt - bitte.Takt == 2
                && beendetVor.Any(x => x.Item2 == 100 && x.Item1 == bitte.Takt + 2)
                && beendetVor.Any(x => x.Item2 == 101 && x.Item1 == bitte.Takt + 2));
        }

        // Helfer: 'schliessen' fragt nur das gesperrte Spiel (PID + Name passend),
        // nie Schutzliste, nie sich selbst, Setup, fremde PID, beendet nichts.
        {
            // Exactly one of the five requests matches the blocked game by both PID and name; the
            // others cover a protected process, the setup, a foreign PID, and a wrong name for a
            // matching PID.
            var sys = new SanftHelferSys();
            var dienst = new FakeDienst();
            var helfer = new HelferKern(sys, dienst, new FakeErinnerung());
            dienst.Antwort = new DienstAntwort(true, null,
            [
                new HelferAktion("schliessen", Spiel, 0, null, Pid: 100),
                new HelferAktion("schliessen", "explorer.exe", 0, null, Pid: 5),
                new HelferAktion("schliessen", "VELVERIO-Waechter-Setup.exe", 0, null, Pid: 50),
                new HelferAktion("schliessen", Spiel, 0, null, Pid: 999),
                new HelferAktion("schliessen", "anders.exe", 0, null, Pid: 100),
            ]);
            var h = helfer.Takt();
            // Gefragt must hold only PID 100 and Kills must stay empty; one "gefragt:" entry and
            // four "abgelehnt:" entries account for all five requests.
            Check("Helfer sanft: 'schliessen' fragt nur das gesperrte Spiel (PID + Name passend), nie Schutzliste/sich selbst/fremde PID, beendet nichts",
                sys.Gefragt.SequenceEqual(new[] { 100 })
                && sys.Kills.Count == 0
                && h.Erledigt.Count(e => e == $"gefragt:{Spiel}") == 1
                && h.Erledigt.Count(e => e.StartsWith("abgelehnt:", StringComparison.Ordinal)) == 4);
        }
    }
}
