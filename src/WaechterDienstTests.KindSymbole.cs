/*
 * Tests for how setup, the helper session and the service maintenance treat shortcuts in user
 * profiles, all run against an in-memory FakeSetup. Each scenario builds a fresh fake, changes its
 * files, folders, registry or admin SIDs, runs one or more phases, and checks the fake's files,
 * its operation log (Ops) and the returned exit code and log text. Ops is cleared between phases,
 * so that the later checks only see what the last phase did. The child profile is compared against
 * a snapshot taken beforehand, and profiles are written only when their SID is trusted through
 * AdminVertrauen. Public legacy shortcuts are removed only when the matching child shortcut
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// <summary>0.5.4 berührt keine Kindkonten mehr.</summary>
    private static void KindProfilNieAngefasst()
    {
        // The child profile is filled before any install, so the install run meets entries that it
        // did not create itself.
        FakeSetup fs = new FakeSetup();
        KindProfilBelasten(fs);
        // String snapshot of the child profile's state. KindUnberuehrtPruefen compares it with the
        // state after the run, so any write, delete or new folder in the child profile fails the
        // check.
        string kindVorher = KindZustand(fs);

        var (e1, _) = SetupReal(fs, Inst);
        // The last argument is the expected exit code. A plain install must return 0 and leave the
        // snapshot unchanged.
        KindUnberuehrtPruefen("/install", fs, kindVorher, e1, 0);

        // The argument true or false to ElternUrl selects one of two locations, so both parent
        // .url files must survive. The old .lnk must still point at its old executable path, which
        // shows install did not even retarget it.
        Check("/install allein legt dem Kind keine Symbole an (das tut nur der Helfer), entfernt aber auch nichts: "
                + "Eltern-.url und alte .lnk im Kindprofil bleiben stehen",
            fs.DateiExistiert(ElternUrl(true, KindProfil))
            && fs.DateiExistiert(ElternUrl(false, KindProfil))
            && fs.Verknuepfungen[KindLnk("FamilyGuard.lnk", true, KindProfil)].Ziel == "C:\\Alt\\VELVERIO-Waechter-Setup.exe");

        // Update scenario: install and a helper session come first, so the child already has
        // current shortcuts before the profile gets its extra entries.
        FakeSetup ff = new FakeSetup();
        SetupReal(ff, Inst);
        HelferSitzung(ff, RP);
        KindProfilBelasten(ff);
        // Gives the setup's own executable new content after install, so the /update run starts
        // from a binary that differs from the one install used.
        ff.Dateien[ff.EigeneExe] = "EXE-V2";
        string ffVorher = KindZustand(ff);
        // The operations are cleared after install and helper setup, so the snapshot check in KindUnberuehrtPruefen
        // only covers operations from the update itself.
        ff.Ops.Clear();
        var (e3, u3) = SetupReal(ff, Upd);
        KindUnberuehrtPruefen("/update", ff, ffVorher, e3, 0);

        // Same preparation as the update scenario, but the service start is made to fail below,
        // which sends /update through its fallback path.
        FakeSetup fg = new FakeSetup();
        SetupReal(fg, Inst);
        HelferSitzung(fg, RP);
        KindProfilBelasten(fg);
        fg.Dateien[fg.EigeneExe] = "EXE-V2";
        // Makes the service start fail during /update so that the fallback path runs. KindUnberuehrtPruefen then
        // expects exit code 24 and still requires the child profile to be unchanged after the
        // rollback.
        fg.Fehler.Add("DienstStarten");
        // The snapshot is taken after the fault is injected. The expected result stays "child
        // profile unchanged", even though the run fails and rolls back.
        string fgVorher = KindZustand(fg);
        fg.Ops.Clear();
        var (e4, u4) = SetupReal(fg, Upd);
        KindUnberuehrtPruefen("/update scheitert, Rueckfall", fg, fgVorher, e4, 24);

        // Uninstall scenario: after install and helper, the child profile's entries must still be
        // there when uninstall has finished.
        FakeSetup fd = new FakeSetup();
        SetupReal(fd, Inst);
        HelferSitzung(fd, RP);
        KindProfilBelasten(fd);
        string fdVorher = KindZustand(fd);
        fd.Ops.Clear();
        var (e5, u5) = SetupReal(fd, new[] { "/uninstall", "/quiet" });
        KindUnberuehrtPruefen("/uninstall", fd, fdVorher, e5, 0);
        // Besides leaving the files alone, the uninstall log has to name the child account and
        // state that its shortcuts stay and are never touched.
        Check("/uninstall: das Protokoll sagt ehrlich, dass die Verknuepfungen im Kindprofil bleiben "
                + "(nur der Helfer mit dem Token des Kindes raeumt dort auf)",
            u5.Contains("Kinderkonto Felix") && u5.Contains("bleiben") && u5.Contains("nie angefasst"));

        // Starts from the Stand054Alle state with public shortcuts for all users. The helper
        // session then creates the child's counterparts, which lets the maintenance remove the
        // public ones.
        FakeSetup fk = Stand054Alle();
        HelferSitzung(fk, RP);
        KindProfilBelasten(fk);
        string fkVorher = KindZustand(fk);
        fk.Ops.Clear();
        // Runs the service maintenance directly, with an empty message list and false as the third
        // argument, instead of a full setup run.
        PflegeMit(fk, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        // No setup run happens here, so both the observed and the expected exit code are passed as
        // 0.
        KindUnberuehrtPruefen("Dienst-Pflege (SYSTEM)", fk, fkVorher, 0, 0);
        // The public desktop and start menu shortcuts must be gone because the child's
        // counterparts exist, while the child profile snapshot still matches.
        Check("Dienst-Pflege: die Altlast fuer alle Benutzer wird entfernt (Gegenstueck des Kindes ist da), "
                + "das Kindprofil bleibt trotzdem unberuehrt",
            !fk.DateiExistiert(AlleStart("FamilyGuard.lnk", NeuerOrdner))
            && !fk.DateiExistiert(AlleDesktop("FamilyGuard.lnk")));

        // Removing the child's classic desktop folder stands for a redirected desktop. Neither
        // install nor maintenance may recreate it.
        FakeSetup fu = new FakeSetup();
        KindProfilBelasten(fu);
        fu.Ordner.Remove(SymbolOrte.Desktop(KindProfil));
        string fuVorher = KindZustand(fu);
        var (e6, _) = SetupReal(fu, Inst);
        PflegeMit(fu, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        KindUnberuehrtPruefen("fehlender Desktop (umgeleitet)", fu, fuVorher, e6, 0);
        // Checks both the folder set and the operation log, so a folder that was created and then
        // deleted again would still fail.
        Check("Fehlender Desktop des Kindes wird nie angelegt (weder als Ordner noch mit Datei)",
            !fu.Ordner.Contains(SymbolOrte.Desktop(KindProfil))
            && !fu.Ops.Contains("OrdnerAnlegen|" + SymbolOrte.Desktop(KindProfil)));

        FakeSetup fj = new FakeSetup();
        KindProfilBelasten(fj);
        // Desktop and start menu as junctions or symlinks: KindUnberuehrtPruefen still requires no change, so writes
        // through a link into the child profile count as changes too.
        fj.Links.Add(SymbolOrte.Desktop(KindProfil));
        fj.Links.Add(SymbolOrte.StartmenueProgramme(KindProfil));
        // Snapshot taken after the links are registered, so the comparison covers the linked
        // folders too.
        string fjVorher = KindZustand(fj);
        var (e7, _) = SetupReal(fj, Inst);
        PflegeMit(fj, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        KindUnberuehrtPruefen("Desktop und Startmenue des Kindes sind Junctions/Symlinks", fj, fjVorher, e7, 0);

        FakeSetup fn = new FakeSetup();
        // Deleting the child's ProfileList registry entry and its profile folders models an
        // account that has never logged on.
        fn.Reg.Remove("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + KindSid);
        fn.Ordner.Remove(KindProfil);
        fn.Ordner.Remove(SymbolOrte.Desktop(KindProfil));
        fn.Ordner.Remove(SymbolOrte.StartmenueProgramme(KindProfil));
        fn.Wettlauf.Add(KindProfil);
        var (e8, u8) = SetupReal(fn, Inst);
        // Install must still return 0, run no operation in the child profile, and log that the
        // helper will create the shortcuts at the first logon.
        Check("Kind noch ohne Profil: nichts angelegt, Protokoll sagt, dass der Helfer die Symbole "
                + "bei der ersten Anmeldung anlegt",
            e8 == 0 && KindOps(fn).Length == 0 && u8.Contains("Profil noch nicht vorhanden"));

        // Helper-only scenario with no install before it: the helper runs with the child's token
        // on a profile that holds parent entries, an old .lnk and a foreign Spiel.lnk.
        FakeSetup fh = new FakeSetup();
        KindProfilBelasten(fh);
        fh.Wettlauf.Clear();
        // HelferSitzung returns the number of shortcuts it created. At least one is expected,
        // because the loaded profile lacks some of the shortcuts.
        int angelegt = HelferSitzung(fh, RP);
        // The old .lnk must now point at RP.Exe, both parent .url files must be removed, and the
        // foreign Spiel.lnk on the child's desktop must remain.
        Check("Helfer (Kind-Token): legt fehlende Symbole an, aktualisiert den alten Pfad unserer EXE, "
                + "entfernt die Eltern-Verknuepfung im Kindprofil, laesst Fremdes",
            angelegt >= 1
            && fh.Verknuepfungen[KindLnk("FamilyGuard.lnk", true, KindProfil)].Ziel == RP.Exe
            && !fh.DateiExistiert(ElternUrl(true, KindProfil))
            && !fh.DateiExistiert(ElternUrl(false, KindProfil))
            && fh.DateiExistiert(System.IO.Path.Combine(SymbolOrte.Desktop(KindProfil), "Spiel.lnk")));
    }

    // ==================================================================
    private static void AdminVertrauenGruppen()
    {
        // Group table keyed by group SID. S-1-5-32-544 is the built-in Administrators group, and
        // here it holds only plain user members.
        var direkt = new Dictionary<string, GruppenMitglied[]>
        {
            ["S-1-5-32-544"] = new[]
            {
                new GruppenMitglied("S-1-5-21-1-2-3-1001"),
                new GruppenMitglied("S-1-5-21-1-2-3-500")
            }
        };
        // Lookup delegate handed to IstMitglied. It returns null for any group that is not in the
        // table, the same way an unreadable group is reported.
        Func<string, IReadOnlyList<GruppenMitglied>?> einfach = g =>
            direkt.TryGetValue(g, out var m) ? m : null;
        // Trace: 1001 is listed directly under 544 and is trusted. 1003 and 1004 appear nowhere in
        // the table, so they are not trusted.
        Check("Administratorvertrauen: direktes Mitglied der Administratoren (S-1-5-32-544) ist vertraut, ein Standardkonto nicht",
            AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1001", einfach)
            && !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1003", einfach)
            && !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1004", einfach));

        // Nested table: 544 contains group 555, 555 contains group 1100, and each level adds one
        // user.
        var verschachtelt = new Dictionary<string, GruppenMitglied[]>
        {
            ["S-1-5-32-544"] = new[]
            {
                new GruppenMitglied("S-1-5-21-1-2-3-1001"),                  // der Admin selbst
                new GruppenMitglied("S-1-5-32-555", IstGruppe: true)            // verschachtelte lokale Gruppe
            },
            ["S-1-5-32-555"] = new[]
            {
                new GruppenMitglied("S-1-5-21-1-2-3-1002"),
                new GruppenMitglied("S-1-5-21-1-2-3-1100", IstGruppe: true)     // verschachtelt aus der Gruppe
            },
            ["S-1-5-21-1-2-3-1100"] = new[] { new GruppenMitglied("S-1-5-21-1-2-3-1003") }
        };
        Func<string, IReadOnlyList<GruppenMitglied>?> rekursiv = g =>
            verschachtelt.TryGetValue(g, out var m) ? m : null;
        // Trace: 1002 is reached via 544 then 555, and 1003 via 544, 555, 1100. 1004 is missing,
        // so IstMitglied has to recurse into members marked IstGruppe.
        Check("Administratorvertrauen: Mitgliedschaft ueber verschachtelte lokale Gruppen (Rekursion) zaehlt",
            AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1002", rekursiv)
            && AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1003", rekursiv)
            && !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1004", rekursiv));

        // Zyklische Gruppenmitgliedschaft darf nicht endlos laufen.
        var zyklus = new Dictionary<string, GruppenMitglied[]>
        {
            ["S-1-5-32-544"] = new[] { new GruppenMitglied("S-1-5-32-555", IstGruppe: true) },
            ["S-1-5-32-555"] = new[]
            {
                new GruppenMitglied("S-1-5-32-544", IstGruppe: true),           // Zyklus
                new GruppenMitglied("S-1-5-21-1-2-3-1100", IstGruppe: true)
            },
            ["S-1-5-21-1-2-3-1100"] = new[] { new GruppenMitglied("S-1-5-32-555", IstGruppe: true) }
        };
        // Counts the delegate calls, so the check can tell whether any group is expanded more than
        // once.
        int aufrufe = 0;
        Func<string, IReadOnlyList<GruppenMitglied>?> zyklisch = g =>
        {
            aufrufe++;
            return zyklus.TryGetValue(g, out var m) ? m : null;
        };
        // The cycle holds three distinct groups (544, 555, 1100), with edges 555 to 544 and 1100
        // to 555. At most three calls means each group is read once, and 1003 is never found.
        Check("Administratorvertrauen: Gruppenzyklus endet (kein Dauerlauf), Ergebnis nicht vertraut",
            !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1003", zyklisch)
            && aufrufe <= 3);

        // Zu tief verschachtelt (> 6) = nicht vertraut (fail-closed).
        var tief = new Dictionary<string, GruppenMitglied[]>
        {
            ["S-1-5-32-544"] = new[] { new GruppenMitglied("S-1-5-32-1000", IstGruppe: true) }
        };
        // Builds a chain: each pass maps 1000+i to 1001+i, so for i from 0 to 11 this gives 1000
        // to 1001 and so on up to 1011 to 1012.
        for (int i = 0; i < 12; i++)
        {
            tief[$"S-1-5-32-{1000 + i}"] =
                new[] { new GruppenMitglied($"S-1-5-32-{1001 + i}", IstGruppe: true) };
        }
        // The user is reached only through 544, then 1000 up to 1012, which is thirteen nested
        // groups below Administrators. That is past the depth limit, so the result must be false.
        tief["S-1-5-32-1012"] = new[] { new GruppenMitglied("S-1-5-21-1-2-3-1003") };
        Func<string, IReadOnlyList<GruppenMitglied>?> tiefFunktion = g =>
            tief.TryGetValue(g, out var m) ? m : null;
        Check("Administratorvertrauen: zu tiefe Verschachtelung (> 6 Stufen) = nicht vertraut (fail-closed)",
            !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1003", tiefFunktion));

        // A null lookup and both exception types must all give false. IstMitglied has to catch the
        // exceptions itself, because otherwise building this argument would throw before Check
        // runs.
        Check("Administratorvertrauen: Administratoren nicht lesbar (null) oder Ausnahme = nicht vertraut",
            !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1001", _ => null)
            && !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1001",
                _ => throw new System.ComponentModel.Win32Exception(5))
            && !AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1001",
                _ => throw new System.UnauthorizedAccessException()));

        // The Administrators SID itself is not one of its own members, and names, an empty string
        // and null are rejected even when the lookup echoes them. The lowercased 1001 must still
        // match, so SID comparison ignores case.
        Check("Administratorvertrauen: nur Benutzer-SIDs (keine Gruppe, kein Name, leer, null), SID-Vergleich ohne Gross-/Kleinschreibung",
            !AdminVertrauen.IstMitglied("S-1-5-32-544", einfach)   // als Id: SID der GRUPPE, nie gleich einer Benutzer-SID
            && !AdminVertrauen.IstMitglied("lorrevio", _ => new[] { new GruppenMitglied("lorrevio") })
            && !AdminVertrauen.IstMitglied("", _ => new[] { new GruppenMitglied("") })
            && !AdminVertrauen.IstMitglied(null, _ => new[] { new GruppenMitglied("x") })
            && AdminVertrauen.IstMitglied("S-1-5-21-1-2-3-1001".ToLowerInvariant(), einfach));
    }

    // ==================================================================
    /// <summary>
    /// Alle privilegierten Aktionen nur im FamilyGuard-Administratorkonto - nicht
    /// im Namen "Lorrevio", im Kindprofil oder in einem Standardkonto. Gemeinsam mit den
    /// Unit-Tests des Administratorvertrauens.
    /// </summary>
    private static void PrivilegierteNurFuerAdmins()
    {
        // --- Setup: Standardkonto unter C:\Users\Olga ----------------------
        FakeSetup fs = new FakeSetup();
        // Adds a second, ordinary profile whose SID is not in the fake's admin SIDs, so it counts
        // as a standard account.
        fs.ProfilAnlegen(NeuSid, NeuesProfil);
        fs.Wettlauf.Add(NeuesProfil);
        // Puts an old .lnk with the --bildschirmzeit argument and a parent .url file into the
        // standard profile. Setup did not create either, and both must survive every phase.
        string kindLnk = KindLnk("FamilyGuard.lnk", true, NeuesProfil);
        LnkAblegen(fs, kindLnk, "--bildschirmzeit");
        string unbestimmt = ElternUrl(false, NeuesProfil);      // unbestimmtes Element im Standardprofil
        fs.Dateien[unbestimmt] = ElternWeb.UrlDatei(RP.ElternIcon);

        // Sorted key=value dump of every file under the standard profile, with a case-insensitive
        // prefix match and ordinal ordering, so the string comparison after install is exact and
        // stable.
        var neuesVor = string.Join("\n", fs.Dateien
            .Where(k => k.Key.StartsWith(NeuesProfil, StringComparison.OrdinalIgnoreCase))
            .OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value));
        var (e, u) = SetupReal(fs, Inst);
        // Requires exit 0, no operation under the standard profile, nothing written through a link
        // (DurchLink empty), a log that names the reason and the profile path, and an identical
        // file dump.
        Check("Standardkonto (nicht administratorvertraut): "
                + "/install aendert dort nichts (keine Operation, Dateien gleich, auch nichts ueber einen Link), "
                + "Protokoll nennt den Grund",
            e == 0
            && OpsUnter(fs, NeuesProfil).Length == 0
            && fs.DurchLink.Count == 0
            && u.Contains("nicht administratorvertraut")
            && u.Contains(NeuesProfil)
            && neuesVor == string.Join("\n", fs.Dateien
                .Where(k => k.Key.StartsWith(NeuesProfil, StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value)));
        // The trusted administrator profile must still get both parent .url files in the same run.
        Check("... das vertraute Eltern-Konto (Lorrevio, Administrator) bekommt seine Verknuepfungen trotzdem",
            fs.DateiExistiert(ElternUrl(true, ElternProfil)) && fs.DateiExistiert(ElternUrl(false, ElternProfil)));

        // Clears the log, so OpsUnter below only sees the maintenance and the uninstall.
        fs.Ops.Clear();
        PflegeMit(fs, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        var (e3, _) = SetupReal(fs, new[] { "/uninstall", "/quiet" });
        // The standard profile keeps its .lnk and .url because nothing there is touched, while the
        // trusted profile's parent .url is removed by uninstall.
        Check("Dienst-Pflege und /uninstall: im Standardkonto weder geschrieben noch geloescht "
                + "(auch die eigene Altkopie bleibt), im vertrauten Konto wird aufgeraeumt",
            e3 == 0
            && OpsUnter(fs, NeuesProfil).Length == 0
            && fs.DateiExistiert(kindLnk)
            && fs.DateiExistiert(unbestimmt) && !fs.DateiExistiert(ElternUrl(true, ElternProfil)));

        // --- Name "Lorrevio", kein Administrator ------------------------------
        FakeSetup fm = new FakeSetup();
        // An empty AdminSids set means the account named Lorrevio is not an administrator. Trust
        // must come from the SID, not the profile name, and without a trusted profile no parental
        // icon file is written either.
        fm.AdminSids.Clear();
        var (e2, u2) = SetupReal(fm, Inst);
        // With no admin SIDs, the profile is not trusted despite its name. The parent icon file at
        // RP.Ops path RP.ElternIcon is not written either, because no trusted profile exists to
        // use it.
        Check("Konto namens 'Lorrevio', aber kein Administrator: nichts geschrieben "
                + "(der Name beweist nichts); ohne vertrautes Profil auch keine Symboldatei",
            e2 == 0
            && OpsUnter(fm, ElternProfil).Length == 0
            && !fm.DateiExistiert(RP.ElternIcon)
            && u2.Contains("nicht administratorvertraut"));

        // --- Anderer Name, aber die Administrator-SID zaehlt ---------------
        FakeSetup fa = new FakeSetup();
        // Creates a differently named profile and makes its SID the only admin SID. Trust follows
        // that SID, and the default parent profile loses it.
        fa.ProfilAnlegen("S-1-5-21-1111111111-2222222222-3333333333-1010",
            "C:\\Users\\Mama");
        fa.AdminSids.Clear();
        fa.AdminSids.Add("S-1-5-21-1111111111-2222222222-3333333333-1010");
        SetupReal(fa, Inst);
        Check("Anderer Name, echter Administrator (SID): vertraut, bekommt die Verknuepfungen; "
                + "das Standardkonto 'Lorrevio' daneben nicht",
            fa.DateiExistiert(ElternUrl(true, "C:\\Users\\Mama"))
            && fa.DateiExistiert(ElternUrl(false, "C:\\Users\\Mama"))
            && OpsUnter(fa, ElternProfil).Length == 0);

        // --- Administratorpruefung scheitert: fail-closed ------------------
        FakeSetup fe = new FakeSetup();
        // Makes the administrator check throw. Install must treat every profile as untrusted,
        // touch neither the parent nor the child profile, and still exit 0 with a message.
        fe.AdminPruefungFehler = true;
        var (e6, u6) = SetupReal(fe, Inst);
        Check("Administratorpruefung scheitert (Ausnahme): kein Profil gilt als vertraut, "
                + "nichts geschrieben, Installation Exit 0 mit Hinweis",
            e6 == 0
            && OpsUnter(fe, ElternProfil).Length == 0
            && KindOps(fe).Length == 0
            && u6.Contains("nicht administratorvertraut"));

        // --- Rueckfall (SymbolPflege.Zurueck): nur vertraute Profile -------
        FakeSetup fr = new FakeSetup();
        fr.ProfilAnlegen(NeuSid, NeuesProfil);          // Kindprofil + Standardkonto vorhanden
        KindProfilBelasten(fr);                         // eigenes .url, alte .lnk gehoeren dem Kindprofil
        fr.Wettlauf.Clear();
        fr.Dateien[unbestimmt] = ElternWeb.UrlDatei(RP.ElternIcon);   // unbestimmtes Element im Standardkonto
        // Runs the maintenance with true as the third argument and keeps the result object, whose
        // ElternNeu and KindNeu lists Zurueck uses to decide what to remove.
        var pr = PflegeMit(fr, new List<string>());
        var frErgebnis = pr.Pflegen(KindSid, "Bratatra", true);
        string ubKind = ElternUrl(true, KindProfil);            // gehoert dem Kindprofil
        string ubLorrevio = ElternUrl(true, ElternProfil);         // Konto des Administrators
        // Adds paths that lie outside trusted profiles: one in the child profile, one in the
        // standard account, and a KindNeu entry. Only the path in the administrator profile, added
        // last, may be deleted by Zurueck.
        frErgebnis.ElternNeu.Add(ubKind);
        frErgebnis.ElternNeu.Add(unbestimmt);
        frErgebnis.KindNeu.Add(KindLnk("Website anfragen.lnk", false, KindProfil));
        frErgebnis.ElternNeu.Add(ubLorrevio);
        // Clears the log, so KindOps and OpsUnter only see the operations of the rollback.
        fr.Ops.Clear();
        pr.Zurueck(frErgebnis);
        Check("Rueckfall (SymbolPflege.Zurueck): nur Pfade in vertrauten Profilen werden entfernt - "
                + "Kindprofil und Standardkonto bleiben, auch wenn sie in der Liste stehen",
            KindOps(fr).Length == 0
            && OpsUnter(fr, NeuesProfil).Length == 0
            && fr.DateiExistiert(ubKind) && fr.DateiExistiert(unbestimmt)
            && !fr.DateiExistiert(ubLorrevio));
    }

    // ==================================================================
    /// <summary>
    /// Gegenstück-Regel: ohne das Kind-Symbol am selben Ort bleibt die öffentliche
    /// Altlast stehen. Sie verschwindet erst, wenn der Helfer im Kindprofil fertig
    /// ist - nie davor.
    /// </summary>
    private static void GegenstueckNachweis()
    {
        // 1) Ohne Kindsymbole bleibt die oeffentliche Verknuepfung bestehen.
        FakeSetup fg = Stand054Alle();
        // Removes the child's classic desktop and adds a desktop folder on drive D:, so the
        // child's desktop shortcut can only sit in that redirected folder.
        fg.Ordner.Remove(SymbolOrte.Desktop(KindProfil));
        string oneDriveDesktop = "D:\\OneDrive\\Desktop";
        fg.Ordner.Add("D:\\OneDrive");
        fg.Ordner.Add(oneDriveDesktop);
        // Install alone creates no child shortcuts, so the public entries have no counterpart and
        // must all stay.
        var (e1, _) = SetupReal(fg, Inst);
        Check("Setup allein: ohne Kindsymbole bleibt die oeffentliche Altlast "
                + "(das Kind verliert keinen Eintrag), im Kindprofil geschah nichts",
            e1 == 0
            && fg.DateiExistiert(AlleDesktop("FamilyGuard.lnk"))
            && fg.DateiExistiert(AlleStart("FamilyGuard.lnk", NeuerOrdner))
            && fg.DateiExistiert(AlleStart("Website anfragen.lnk", NeuerOrdner))
            && KindOps(fg).Length == 0);

        // 2) Nach der Helfer-Sitzung raeumt der Dienst die oeffentliche Altlast ab.
        int e2n = HelferSitzung(fg, RP, oneDriveDesktop, SymbolOrte.StartmenueProgramme(KindProfil), null);
        fg.Ops.Clear();
        PflegeMit(fg, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        // The counterparts now exist, so the maintenance removes all three public entries, while
        // the classic child desktop folder is still not created.
        Check("OneDrive-Desktop + fehlender klassischer Desktop: nach der Kindpflege (Helfer) raeumt der Dienst "
                + "das oeffentliche Symbol ab - es bleibt nicht fuer immer",
            e2n == 3
            && !fg.DateiExistiert(AlleDesktop("FamilyGuard.lnk"))
            && !fg.DateiExistiert(AlleStart("FamilyGuard.lnk", NeuerOrdner))
            && !fg.DateiExistiert(AlleStart("Website anfragen.lnk", NeuerOrdner))
            && !fg.Ordner.Contains(SymbolOrte.Desktop(KindProfil))
            && KindOps(fg).Length == 0);

        // 3) Fehlt der Nachweis, bleibt die oeffentliche Altlast - das Protokoll nennt den Grund.
        FakeSetup fn = Stand054Alle();
        // No helper session ran, so the child's start menu is empty. The collected messages must
        // mention the missing counterpart.
        fn.Ordner.Remove(SymbolOrte.Desktop(KindProfil));
        var meldungen = new List<string>();
        PflegeMit(fn, meldungen)
            .Pflegen(KindSid, "Bratatra", false);
        Check("Kein Kindsymbol (Startmenue des Kindes leer): die oeffentlichen Verknuepfungen bleiben, "
                + "das Protokoll nennt das fehlende Gegenstueck",
            fn.DateiExistiert(AlleDesktop("FamilyGuard.lnk")) && fn.DateiExistiert(AlleStart("FamilyGuard.lnk", NeuerOrdner))
            && meldungen.Any(x => x.Contains("Gegenstueck")));

        // 4) Ein Junction/Symlink als Startmenue-Ordner zaehlt nicht als Nachweis.
        FakeSetup fj = Stand054Alle();
        HelferSitzung(fj, RP);
        // Marking the child's start menu as a link after the helper has filled it leaves the files
        // present, but they no longer count as a counterpart.
        fj.Links.Add(SymbolOrte.StartmenueProgramme(KindProfil));
        fj.Ops.Clear();
        PflegeMit(fj, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        Check("Das Startmenue des Kindes ist ein Link: gilt nicht als Nachweis, die oeffentlichen "
                + "Startmenue-Eintraege bleiben (das Desktop-Symbol hat seinen klassischen Kind-Desktop als Gegenstueck)",
            fj.DateiExistiert(AlleStart("FamilyGuard.lnk", NeuerOrdner)) && fj.DateiExistiert(AlleStart("Website anfragen.lnk", NeuerOrdner))
            && !fj.DateiExistiert(AlleDesktop("FamilyGuard.lnk")));

        // 4 b) Der Nachweis gilt paarweise: fehlt im Startmenue des Kindes die
        //    Web-Verknuepfung, bleibt nur die oeffentliche Web-Verknuepfung stehen.
        //    Das Desktop-Symbol hat seinen eigenen klassischen Kind-Desktop als Gegenstueck.
        FakeSetup fp = Stand054Alle();
        HelferSitzung(fp, RP);
        // KWeb is removed from both the file table and the shortcut table, so neither view of the
        // fake shows the child's 'Website anfragen'.
        fp.Dateien.Remove(KWeb); fp.Verknuepfungen.Remove(KWeb);
        PflegeMit(fp, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        Check("Jede oeffentliche Verknuepfung braucht ihr eigenes Gegenstueck: ohne 'Website anfragen' des "
                + "Kindes bleibt nur die oeffentliche 'Website anfragen', FamilyGuard (Desktop + Startmenue) geht",
            fp.DateiExistiert(AlleStart("Website anfragen.lnk", NeuerOrdner))
            && !fp.DateiExistiert(AlleStart("FamilyGuard.lnk", NeuerOrdner)) && !fp.DateiExistiert(AlleDesktop("FamilyGuard.lnk")));

        // 5) Klassischer Kind-Desktop zaehlt als Gegenstueck (Robustheit).
        FakeSetup fq = Stand054Alle();
        // Only the classic child desktop holds the symbol. That covers the public desktop entry,
        // but not the public start menu entry.
        LnkAblegen(fq, KindLnk("FamilyGuard.lnk", true, KindProfil), "--bildschirmzeit");
        PflegeMit(fq, new List<string>()).Pflegen(KindSid, "Bratatra", false);
        Check("Klassischer Kind-Desktop mit dem Symbol gilt weiter als Gegenstueck - "
                + "nur fuer das oeffentliche Desktop-Symbol, die Startmenue-Eintraege brauchen ihr eigenes",
            !fq.DateiExistiert(AlleDesktop("FamilyGuard.lnk")) && fq.DateiExistiert(AlleStart("FamilyGuard.lnk", NeuerOrdner)));
    }

    // ==================================================================
    /// <summary>
    /// "/plan prueft den Ist-Zustand
    /// der Kinder-Verknuepfungen einzeln" und "/uninstall zeigt jeden Schritt einzeln".
    /// </summary>
    private static void PlanUndDeinstallation()
    {
        // --- /plan: nur gelesen, jede Verknuepfung einzeln -----------------
        FakeSetup fl = new FakeSetup();
        // Fresh fake with the child given on the command line. An empty Ops list proves /plan only
        // reads, and each of the three child shortcuts is reported on its own as not present.
        var (e1, u1) = SetupReal(fl, new[] { "/plan", "/kind=Bratatra" });
        Check("/plan prueft den Ist-Zustand der Kinder-Verknuepfungen einzeln (nur gelesen): "
                + "Startmenue 'Website anfragen' und 'FamilyGuard', Desktop-Symbol - frisch: nicht vorhanden",
            e1 == 0 && fl.Ops.Count == 0
            && u1.Contains("Startmenue-Verknuepfung " + KWeb + ": nicht vorhanden")
            && u1.Contains("Startmenue-Verknuepfung " + KStart + ": nicht vorhanden")
            && u1.Contains("Desktop-Symbol " + KDesk + ": nicht vorhanden"));

        FakeSetup fv = new FakeSetup();
        SetupReal(fv, Inst);
        HelferSitzung(fv, RP);
        fv.Ops.Clear();
        // Item2 of the returned pair is the log text. This /plan omits /kind, so the child has to
        // come from the installed configuration.
        string plan2 = SetupReal(fv, new[] { "/plan" }).Item2;
        Check("/plan auf installiertem System (auch ohne /kind: das Kind steht in der Konfiguration): "
                + "die Kinder-Verknuepfungen sind 'vorhanden', nichts geaendert",
            fv.Ops.Count == 0
            && plan2.Contains("Startmenue-Verknuepfung " + KWeb + ": vorhanden")
            && plan2.Contains("Startmenue-Verknuepfung " + KStart + ": vorhanden")
            && plan2.Contains("Desktop-Symbol " + KDesk + ": vorhanden"));

        // The plan must list step 4a for the shortcuts and say that the child's profile is never
        // touched.
        Check("/plan nennt als Deinstall-Schritt 4a die Verknuepfungen "
                + "und sagt, dass das Profil des Kindes nie angefasst wird",
            plan2.Contains("4a. Startmenue-Verknuepfung") && plan2.Contains("Profil des Kindes")
            && plan2.Contains("nie"));

        // /plan nennt je Profil die Rolle (Kinderkonto - nur der Helfer,
        // Administrator - Eltern-Verknuepfung, Standardkonto - unveraendert).
        fl.Ordner.Add(NeuesProfil);
        // Reuses the first fake with an added standard profile. The plan then has to give each
        // profile its role: child (helper only), administrator and standard account.
        fl.ProfilAnlegen(NeuSid, NeuesProfil);
        string plan3 = SetupReal(fl, new[] { "/plan", "/kind=Bratatra" }).Item2;
        Check("/plan nennt je Profil die Rolle: Kinderkonto (nur der Helfer), Administrator (Eltern-Verknuepfung), "
                + "Standardkonto (unveraendert)",
            plan3.Contains(KindProfil) && plan3.Contains("Helfer")
            && plan3.Contains("C:\\Users\\Lorrevio: Eltern-Konto")
            && plan3.Contains("C:\\Users\\Olga: Standardkonto")
            && plan3.Contains("nicht administratorvertraut"));

        // --- Deinstallation mit eigenen Schritten --------------------------
        FakeSetup fm = new FakeSetup();
        SetupReal(fm, Inst);
        HelferSitzung(fm, RP);
        fm.Ops.Clear();
        var (e3, u3) = SetupReal(fm, new[] { "/uninstall", "/quiet" });
        // Matches exact log lines. The spacing after OK is part of the expected text, so a changed
        // column layout in the log breaks these checks.
        Check("/uninstall: eigene Schritte 'Symbol FamilyGuard entfernen', "
                + "'Startmenue-Verknuepfung Website anfragen entfernen' "
                + "und 'Eltern-Verknuepfung entfernen' stehen einzeln als OK im Protokoll",
            e3 == 0
            && u3.Contains("OK     Symbol 'FamilyGuard' entfernen")
            && u3.Contains("OK     Startmenue-Verknuepfung 'Website anfragen' entfernen")
            && u3.Contains("OK     Eltern-Verknuepfung 'FamilyGuard Eltern' entfernen"));
        Check("/uninstall: Eltern-Verknuepfung im Administratorprofil weg, "
                + "Kinder-Verknuepfungen im Kindprofil bleiben",
            !fm.DateiExistiert(ElternUrl(true, ElternProfil)) && fm.DateiExistiert(KDesk)
            && fm.DateiExistiert(KStart) && fm.DateiExistiert(KWeb));

        // --- Deinstallation ohne lesbare Konfiguration: fail-closed --------
        FakeSetup fd = new FakeSetup();
        // Deleting the configuration file after install leaves the child's SID unknown. Uninstall
        // must then touch no user profile at all and still exit 0.
        SetupReal(fd, Inst);
        fd.Dateien.Remove(RP.Konfig);
        fd.Ops.Clear();
        var (e6, u6) = SetupReal(fd, new[] { "/uninstall", "/quiet" });
        Check("/uninstall ohne lesbare Konfiguration (Kind-SID unbekannt): "
                + "fail-closed, in keinem Benutzerprofil etwas angefasst, Protokoll nennt den Grund, Exit 0",
            e6 == 0
            && OpsUnter(fd, ElternProfil).Length == 0
            && KindOps(fd).Length == 0
            && u6.Contains("Kind-SID unbekannt"));

        // Scratch-Wache: alles ausserhalb des Scratch scheitert hart.
        ScratchStartmenue wache = new ScratchStartmenue(new FakeSetup(), new WindowsSetupSystem(null), Scratch("wache"));
        // Stays false unless the guard throws InvalidOperationException. Any other exception type
        // would escape this test.
        bool loeschenScheitert = false;
        // The path lies in the parent profile, outside the scratch directory given to
        // ScratchStartmenue.
        try { wache.DateiLoeschen(ElternUrl(true, ElternProfil)); }
        catch (System.InvalidOperationException) { loeschenScheitert = true; }
        Check("Scratch-Wache: DateiLoeschen ausserhalb des Scratch scheitert hart "
                + "(InvalidOperationException) statt still im Fake zu verschwinden", loeschenScheitert);
        bool anlegenScheitert = false;
        // Creating a shortcut at the child's start menu path, which is also outside the scratch
        // directory, must fail the same way as deleting does.
        try { wache.VerknuepfungAnlegen(new SetupVerknuepfung(KStart, RP.Exe, "", "", "", RP.Exe)); }
        catch (System.InvalidOperationException) { anlegenScheitert = true; }
        Check("Scratch-Wache: auch VerknuepfungAnlegen ausserhalb des Scratch scheitert hart", anlegenScheitert);
    }
}
