/*
 * Maintains this program's shortcuts across user profiles. It creates the FamilyGuard and 'Website
 * anfragen' shortcuts in the child account and removes its own parent .url files there. It removes
 * outdated own .lnk files and writes the parent .url file into a given profile. It can also undo
 * changes recorded in an Ergebnis. Every file or folder change is passed to the komfort callback
 * with a log text, and it is recorded only when komfort returns true. Before deleting or
 * overwriting, the code decides ownership: .lnk files by the file name of their target, .url files
 * through ElternWeb.IstUnsere.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace FenvaRix
{
    // =================================================================
    //  Symbolpflege - alle Benutzer
    // =================================================================

  public sealed partial class SymbolPflege
    {

      private ISetupSystem sys;
      private WaechterPfade pfade;

      /// <summary>
      /// Receives a log description and the action that performs the change. Its bool result
      /// decides whether the change is counted in the Ergebnis and, in Zurueck, is simply ignored.
      /// </summary>
      private Func<string, Action, bool> komfort;
      private Action<string> log;

      public SymbolPflege(ISetupSystem sys, WaechterPfade pfade, Func<string, Action, bool> komfort, Action<string> log)
      {

        this.sys = sys;
        this.pfade = pfade;
        this.komfort = komfort;
        this.log = log;
      }



      private string ExeName
      {
        get => WaechterDienstNamen.Exe;
      }


      private static bool SidGleich(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

      private static bool PfadGleich(string a, string b) =>
          string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

      /// <summary>
      /// Checks for a real path-segment boundary and not just a text prefix. With wurzel
      /// "C:\Users\Kind\", w becomes "C:\Users\Kind". The path "C:\Users\Kind\Desktop" matches
      /// because the next character is '\'. The path "C:\Users\Kinder" fails because the next
      /// character is 'e'.
      /// </summary>
      private static bool UnterOderGleich(string pfad, string wurzel)
      {
        string w = wurzel.TrimEnd('\\', '/');
        bool praefix = pfad.StartsWith(w, StringComparison.OrdinalIgnoreCase);
        bool grenze = praefix && (pfad.Length == w.Length || pfad[w.Length] == '\\' || pfad[w.Length] == '/');
        return praefix && grenze;
      }

      private static string KontoName(BenutzerProfil p) => SymbolOrte.DateiName(p.Pfad.TrimEnd('\\', '/'));

      /// <summary>Zeigt die Verknuepfung auf den eigenen Waechter? Geprueft am Dateinamen des Ziels;
      /// ist das Ziel nicht lesbar, entscheidet nameGenuegt.</summary>
      internal bool Eigene(string pfad, bool nameGenuegt)
      {
        // When the target cannot be read (I/O, access, cast or COM failure), the caller's
        // nameGenuegt decides instead. Callers pass true where the file name alone is enough to
        // claim the shortcut.
        string? ziel;
        try { ziel = sys.VerknuepfungZiel(pfad); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidCastException or COMException) { ziel = null; }
        // Only the target's file name is compared with the service executable name, so a shortcut
        // to that exe name in any folder counts as its own.
        return ziel != null
            ? SymbolOrte.DateiName(ziel).Equals(ExeName, StringComparison.OrdinalIgnoreCase)
            : nameGenuegt;
      }

      private (UrlZustand zustand, string inhalt) UrlPruefen(string pfad)
      {
        try
        {
          // A missing file is reported as Fehlt, and callers then create it rather than treat it
          // as foreign.
          if (!sys.DateiExistiert(pfad))
          {
            return (UrlZustand.Fehlt, null);
          }
          // Only a bounded prefix of at most 4096 is read before ElternWeb.IstUnsere judges
          // ownership. The content is returned only for own files so callers can compare it with
          // the wanted content.
          string inhalt = sys.DateiLesenBegrenzt(pfad, 4096);
          return ElternWeb.IstUnsere(inhalt) ? (UrlZustand.Unsere, inhalt) : (UrlZustand.Fremd, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          // Unreadable files are classed as foreign, which keeps every caller from overwriting or
          // deleting them.
          return (UrlZustand.Fremd, null);
        }
      }
      private bool EigeneUrl(string pfad) => UrlPruefen(pfad).zustand == UrlZustand.Unsere;

      /// <summary>
      /// wurzel is null for child shortcuts, and the link check is then skipped. A missing folder
      /// is allowed only when it is the "Taltavo KI Solution" Start menu folder and its parent
      /// exists, because the write step creates that last level.
      /// </summary>
      private bool OrdnerOk(string ordner, string wurzel, string ziel)
      {
        // The link check runs only when a root is given. It stops any write when a link lies
        // between the profile root and the target folder.
        if (wurzel != null && sys.LinkImPfad(wurzel, ordner))
        {
          log("WARNUNG Link im Pfad - nichts geschrieben: " + ziel);
          return false;
        }
        if (sys.OrdnerExistiert(ordner))
        {
          return true;
        }
        // The fallback for a missing folder. For example, ...\Programs\Taltavo KI Solution is
        // accepted when ...\Programs exists. Any other missing folder, such as a redirected
        // Desktop, makes the caller skip the file.
        string? eltern = Path.GetDirectoryName(ordner);
        bool startmenue = SymbolOrte.DateiName(ordner).Equals("Taltavo KI Solution", StringComparison.OrdinalIgnoreCase);
        if (startmenue && eltern != null && sys.OrdnerExistiert(eltern))
        {
          return true;   // der letzte Ordner wird beim Anlegen erstellt
        }
        log("       Ordner nicht vorhanden (Profil umgeleitet oder unvollstaendig) - uebersprungen: " + ziel);
        return false;
      }

      private bool AdminVertraut(BenutzerProfil p)
      {
        try
        {
          // Any failure other than OutOfMemoryException counts as not trusted, so an account is
          // never placed in the admin list after a failed check.
          return sys.AdminVertraut(p.Sid);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
          log($"WARNUNG Administratorpruefung fuer {p.Pfad} nicht moeglich ({ex.GetType().Name}) - nicht vertraut");
          return false;
        }
      }

      /// <summary>Konten einteilen: das Kinderkonto, administratorvertraute Konten und gesperrte Restkonten.</summary>
      private (BenutzerProfil Kind, List<BenutzerProfil> Admins) Einteilen(
          IReadOnlyList<BenutzerProfil> profile, string kindSid, Ergebnis erg)
      {
        // With no child SID, kind stays null. The loop below then adds no admins and puts every
        // profile into Gesperrt without logging.
        BenutzerProfil kind = kindSid == null ? null : profile.FirstOrDefault(p => SidGleich(p.Sid, kindSid));
        var admins = new List<BenutzerProfil>();
        if (kind != null)
        {
          // The child's own profile is always locked, so rollback never deletes inside it.
          erg.Gesperrt.Add(kind.Pfad);
        }
        foreach (BenutzerProfil p in profile)
        {
          // Skips the child's profile, matched by reference or by the same path. This catches
          // duplicate list entries for the same folder.
          if (kind != null && (ReferenceEquals(p, kind) || PfadGleich(p.Pfad, kind.Pfad)))
          {
            continue;
          }
          if (kindSid != null && AdminVertraut(p))
          {
            admins.Add(p);
            continue;
          }
          erg.Gesperrt.Add(p.Pfad);
          if (kindSid != null)
          {
            log($"       Konto {KontoName(p)}: nicht administratorvertraut - Profil {p.Pfad} bleibt unveraendert (keine Eltern-Verknuepfung durch Setup und Dienst)");
          }
        }
        return (kind, admins);
      }

      private IReadOnlyList<BenutzerProfil> ProfileLesen()
      {
        // When the profile list cannot be read, an empty list is returned, so callers simply find
        // no profiles to process.
        try { return ProfilListe.Lesen(sys, null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
          log("WARNUNG Benutzerprofile nicht lesbar: " + ex.GetType().Name + ": " + ex.Message);
          return Array.Empty<BenutzerProfil>();
        }
      }


      /// <summary>Legt eine Verknuepfung im Kinderkonto an oder aktualisiert sie (fremde Verknuepfungen werden nie veraendert).</summary>
      private bool Sicherstellen(SetupVerknuepfung v, string text, bool website, Ergebnis erg)
      {
        // The root is null here, so only the folder existence rule from OrdnerOk applies and no
        // link check is made.
        if (!OrdnerOk(Path.GetDirectoryName(v.Pfad), null, v.Pfad))
        {
          return false;
        }
        bool vorhanden = sys.DateiExistiert(v.Pfad);
        if (vorhanden)
        {
          string? bisher;
          try { bisher = sys.VerknuepfungZiel(v.Pfad); }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidCastException or COMException) { bisher = null; }
          // An existing shortcut is left untouched if its target is unreadable, if it already
          // points to v.Ziel, or if its target is some other program. Only an own shortcut with a
          // different exe path is rewritten.
          if (bisher == null || PfadGleich(bisher, v.Ziel) || !SymbolOrte.DateiName(bisher).Equals(ExeName, StringComparison.OrdinalIgnoreCase))
          {
            return false;
          }
          log($"       {v.Pfad} zeigt auf {bisher} - wird auf {v.Ziel} aktualisiert");
        }
        bool ok = komfort($"{text}: {v.Pfad} -> \"{v.Ziel}\" {v.Argumente}", () =>
        {
          string ordner = Path.GetDirectoryName(v.Pfad);
          // Creates only the last missing folder level, matching the one case that OrdnerOk lets
          // through.
          if (!sys.OrdnerExistiert(ordner))
          {
            sys.OrdnerAnlegen(ordner);
          }
          sys.VerknuepfungAnlegen(v);
        });
        // Only newly created files are recorded, so rollback never deletes a shortcut that existed
        // before and was only updated.
        if (ok && !vorhanden)
        {
          (website ? erg.WebsiteNeu : erg.KindNeu).Add(v.Pfad);
        }
        return ok && !vorhanden;
      }

      /// <summary>Legt die Symbole im Kinderkonto an und entfernt dort eigene Eltern-Verknuepfungen. Liefert die Zahl neu angelegter Symbole.</summary>
      public int KindSicherstellen(string desktop, string programme)
      {
        // This Ergebnis stays local and serves only to count new shortcuts. Nothing recorded here
        // is available to Zurueck.
        var erg = new Ergebnis();
        string startmenueNeu = Path.Combine(programme, "Taltavo KI Solution");
        foreach (SetupVerknuepfung v in SymbolOrte.KindSymbole(pfade, desktop, startmenueNeu))
        {
          // Website shortcuts are recognised by their argument and counted in WebsiteNeu instead
          // of KindNeu.
          bool website = v.Argumente == "--website-anfragen";
          Sicherstellen(v, website ? "Startmenue-Verknuepfung 'Website anfragen' (Kinderkonto)" : "Symbol 'FamilyGuard' (Kinderkonto)", website, erg);
        }
        string[] ziele = [desktop, startmenueNeu];
        foreach (string kinderurl in ziele.Select(o => System.IO.Path.Combine(o, SymbolOrte.ElternDatei)))
        {
          // Only .url files recognised as own are deleted. Foreign or unreadable ones stay in
          // place.
          if (EigeneUrl(kinderurl))
            komfort("Eltern-Verknuepfung im Kinderkonto entfernt: " + kinderurl, () => sys.DateiLoeschen(kinderurl));
        }
        return (erg.KindNeu.Count + erg.WebsiteNeu.Count);
      }



      private void ElternProfilPflegen(BenutzerProfil p, Ergebnis erg)
          {
            string konto = KontoName(p);
            string desktop = SymbolOrte.Desktop(p.Pfad);
            string startmenue = SymbolOrte.StartmenueOrdner(p.Pfad);
            string altStartmenue = SymbolOrte.AlterStartmenueOrdner(p.Pfad);
            // For each of the three folders, own FamilyGuard.lnk and 'Website anfragen.lnk' files
            // are removed. The start-menu folders pass true, so an unreadable target still counts
            // as own there, while the desktop requires a readable target.
            foreach ((string ordner, bool startmenueOrdner) in new[] { (desktop, false), (startmenue, true), (altStartmenue, true) })
            {
              foreach (string datei in new[] { "FamilyGuard.lnk", "Website anfragen.lnk" })
              {
                EntfernenWennEigene(System.IO.Path.Combine(ordner, datei), startmenueOrdner, "Konto " + konto, erg, p.Pfad);
              }
            }
            // Runs after the removals above, so the old start-menu folder can be empty by now and
            // be deleted.
            OrdnerAufraeumen(altStartmenue, erg);
            // Eltern-Verknuepfung auf dem Desktop und im Startmenue
            string[] urlZiele =
            [
              System.IO.Path.Combine(desktop, SymbolOrte.ElternDatei),
              System.IO.Path.Combine(startmenue, SymbolOrte.ElternDatei),
            ];
            foreach (string url in urlZiele)
            {
              string inhalt = ElternWeb.UrlDatei(pfade.ElternIcon);
              (UrlZustand zustand, string bestehend) = UrlPruefen(url);
              if (zustand == UrlZustand.Fremd)
              {
                continue;   // fremde Datei in einem Benutzerordner - nie ueberschreiben
              }
              // An own file whose content already matches is skipped, so nothing is rewritten and
              // nothing is counted.
              if (zustand == UrlZustand.Unsere && bestehend == inhalt)
              {
                continue;
              }
              if (!OrdnerOk(Path.GetDirectoryName(url), p.Pfad, url))
              {
                continue;
              }
              // Both Unsere with different content and Fehlt reach this point. Only Fehlt counts
              // as new, so rewritten files are not deleted on rollback.
              bool vorhanden = zustand != UrlZustand.Fehlt;
              bool ok = komfort($"Eltern-Verknuepfung 'FamilyGuard Eltern' ({konto}): {url} -> {ElternWeb.Adresse}", () =>
              {
                string ordner = System.IO.Path.GetDirectoryName(url);
                if (!sys.OrdnerExistiert(ordner))
                {
                  sys.OrdnerAnlegen(ordner);
                }
                sys.DateiSchreiben(url, inhalt);
              });
              if (ok && !vorhanden)
              {
                erg.ElternNeu.Add(url);
              }
            }
          }

          private void EntfernenWennEigene(string pfad, bool nameGenuegt, string grund, Ergebnis erg, string wurzel = null)
          {
            // Checks existence, then links in the path when a root is given, then ownership,
            // before anything is deleted.
            if (!sys.DateiExistiert(pfad))
            {
              return;
            }
            if (wurzel != null && sys.LinkImPfad(wurzel, Path.GetDirectoryName(pfad)))
            {
              log("WARNUNG Link im Pfad - nichts geloescht: " + pfad);
              return;
            }
            if (!Eigene(pfad, nameGenuegt))
            {
              return;
            }
            // Builds a record of the shortcut so Zurueck can recreate it. The argument is chosen
            // from the file name: '--website-anfragen' for 'Website anfragen.lnk', and
            // '--bildschirmzeit' otherwise.
            var r = new SetupVerknuepfung(pfad, pfade.Exe, pfad.EndsWith("Website anfragen.lnk", StringComparison.OrdinalIgnoreCase) ? "--website-anfragen" : "--bildschirmzeit", pfade.ProgrammOrdner, "", pfade.Exe);
            if (komfort($"alte Verknuepfung entfernt ({grund}): {pfad}", () => sys.DateiLoeschen(pfad)))
            {
              erg.AltEntfernt.Add(r);
            }
          }

          private void UrlEntfernen(string pfad, string name, string wurzel)
          {
            if (wurzel != null && sys.LinkImPfad(wurzel, Path.GetDirectoryName(pfad)))
            {
              log("WARNUNG Link im Pfad - nichts geloescht: " + pfad);
              return;
            }
            if (EigeneUrl(pfad))
            {
              komfort($"Eltern-Verknuepfung entfernt ({name}): {pfad}", () => sys.DateiLoeschen(pfad));
            }
          }

          private void OrdnerAufraeumen(string ordner, Ergebnis erg)
          {
            // Only an existing, empty folder is removed and recorded, so Zurueck can later
            // recreate it.
            if (!sys.OrdnerExistiert(ordner) || !sys.OrdnerLeer(ordner))
            {
              return;
            }
            if (komfort($"leerer Ordner entfernt: {ordner}", () => sys.OrdnerLoeschen(ordner)))
            {
              erg.AltOrdnerEntfernt.Add(ordner);
            }
          }

          /// <summary>Hat das Kind die Verknuepfung schon im Startmenue (bei Desktop-Symbolen auch auf dem Desktop)?</summary>
          private bool KindHat(BenutzerProfil kind, string datei, bool desktop)
          {
            // A file counts only when no link lies in the path from the child's profile root to
            // its folder.
            bool Da(string ordner) =>
                !sys.LinkImPfad(kind.Pfad, ordner) && sys.DateiExistiert(System.IO.Path.Combine(ordner, datei));
            return Da(SymbolOrte.StartmenueOrdner(kind.Pfad)) || (desktop && Da(SymbolOrte.Desktop(kind.Pfad)));
          }

          private void AlleBenutzerBereinigen(BenutzerProfil kind, Ergebnis erg)
          {
            // The paths the child's own symbols use. Entries in the all-users list that coincide
            // with them are never treated as outdated.
            HashSet<string> kindZiele = kind == null ? new HashSet<string>() :
                SymbolOrte.KindSymbole(pfade, kind.Pfad)
                    .Select(v => v.Pfad).ToHashSet(StringComparer.OrdinalIgnoreCase);
            (string Ordner, string Datei, bool Desktop)[] alle =
            {
                (pfade.KindDesktopVerknuepfung, "FamilyGuard.lnk", true),
                (pfade.KindVerknuepfung, "FamilyGuard.lnk", false),
                (pfade.WebsiteVerknuepfung, "Website anfragen.lnk", false),
                (Path.Combine(pfade.AlterStartmenueOrdner, "FamilyGuard.lnk"), "FamilyGuard.lnk", false),
                (Path.Combine(pfade.AlterStartmenueOrdner, "Website anfragen.lnk"), "Website anfragen.lnk", false),
            };
            foreach ((string pfad, string datei, bool desktop) in alle)
            {
              if (kindZiele.Contains(pfad) || !sys.DateiExistiert(pfad))
              {
                continue;
              }
              // Veraltete Verknuepfungen nur entfernen, wenn das Kind schon einen Nachfolger hat;
              // sonst bleiben sie (der Helfer legt das Gegenstueck an), und der Hinweis erklaert warum.
              if (kind != null && !KindHat(kind, datei, desktop))
              {
                log($"       alte Verknuepfung fuer alle Benutzer bleibt (das Gegenstueck im Kinderkonto fehlt, der Helfer legt es an: {System.IO.Path.Combine(SymbolOrte.StartmenueOrdner(kind.Pfad), datei)}): {pfad}");
                continue;
              }
              EntfernenWennEigene(pfad, true, "Benutzer: alle", erg);
            }
            foreach (string ordner in new[] { pfade.StartmenueOrdner, pfade.AlterStartmenueOrdner })
            {
              // A start-menu folder is cleaned up only when no child symbol path starts with it,
              // and only if it is empty.
              if (!kindZiele.Any(b => b.StartsWith(ordner, StringComparison.OrdinalIgnoreCase)))
              {
                OrdnerAufraeumen(ordner, erg);
              }
            }
          }

          public void Zurueck(Ergebnis e) {
            // Paths in the child's profile or in untrusted profiles are never touched, even if listed.
            foreach (string pfad in e.KindNeu.Concat(e.WebsiteNeu).Concat(e.ElternNeu)
                         .Where(o => !sys.OrdnerExistiert(o) && !e.Gesperrt.Any(g => UnterOderGleich(o, g))))
            {
              komfort("neue Verknuepfung entfernt: " + pfad, () => sys.DateiLoeschen(pfad));
            }
            if (e.ElternIconNeu)
            {
              komfort("neues Eltern-Symbol entfernt: " + pfade.ElternIcon, () => sys.DateiLoeschen(pfade.ElternIcon));
            }
            // Recreates removed folders before the old shortcuts below are restored into them.
            foreach (string ordner in e.AltOrdnerEntfernt.Where(o => !sys.OrdnerExistiert(o)))
            {
              komfort("alter Ordner wieder angelegt: " + ordner, () => sys.OrdnerAnlegen(ordner));
            }
            foreach (SetupVerknuepfung? v in e.AltEntfernt.Where(v => !sys.DateiExistiert(v.Pfad)))
            {
              komfort("alte Verknuepfung wiederhergestellt: " + v.Pfad, () => sys.VerknuepfungAnlegen(v));
            }
          }

      }
}
