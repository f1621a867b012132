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

      private ISetupSystem fgg;
      private WaechterPfade fgh;

      private Func<string, Action, bool> fgi;
      private Action<string> fgj;

      public SymbolPflege(ISetupSystem sys, WaechterPfade pfade, Func<string, Action, bool> komfort, Action<string> log)
      {

        fgg = sys;
        fgh = pfade;
        fgi = komfort;
        fgj = log;
      }



      private string ExeName
      {
        get => "VELVERIO-Waechter-Setup.exe";
      }


      private static bool SidGleich(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

      private static bool PfadGleich(string a, string b) =>
          string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

      /// <summary>
      /// The prefix only counts when it ends at a separator. With root "C:\Users\Kim",
      /// "C:\Users\Kim\Desktop" counts and "C:\Users\Kimberly" does not.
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
        string? ziel;
        try { ziel = fgg.VerknuepfungZiel(pfad); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidCastException or COMException) { ziel = null; }
        return ziel != null
            ? SymbolOrte.DateiName(ziel).Equals(ExeName, StringComparison.OrdinalIgnoreCase)
            : nameGenuegt;
      }

      /// <summary>
      /// Reads at most 4096 bytes. A read error yields Fremd, so the caller treats a file it cannot
      /// read as foreign and never overwrites or deletes it.
      /// </summary>
      private (UrlZustand zustand, string inhalt) UrlPruefen(string pfad)
      {
        try
        {
          if (!fgg.DateiExistiert(pfad))
          {
            return (UrlZustand.Fehlt, null);
          }
          string inhalt = fgg.DateiLesenBegrenzt(pfad, 4096);
          return ElternWeb.IstUnsere(inhalt) ? (UrlZustand.Unsere, inhalt) : (UrlZustand.Fremd, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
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
        if (wurzel != null && fgg.LinkImPfad(wurzel, ordner))
        {
          fgj("WARNUNG Link im Pfad - nichts geschrieben: " + ziel);
          return false;
        }
        if (fgg.OrdnerExistiert(ordner))
        {
          return true;
        }
        string? eltern = Path.GetDirectoryName(ordner);
        bool startmenue = SymbolOrte.DateiName(ordner).Equals("Taltavo KI Solution", StringComparison.OrdinalIgnoreCase);
        if (startmenue && eltern != null && fgg.OrdnerExistiert(eltern))
        {
          return true;   // der letzte Ordner wird beim Anlegen erstellt
        }
        fgj("       Ordner nicht vorhanden (Profil umgeleitet oder unvollstaendig) - uebersprungen: " + ziel);
        return false;
      }

      /// <summary>
      /// Any failure other than OutOfMemoryException counts as "not trusted". In that case no
      /// parent link is written to the account.
      /// </summary>
      private bool AdminVertraut(BenutzerProfil p)
      {
        try
        {
          return fgg.AdminVertraut(p.Sid);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
          fgj($"WARNUNG Administratorpruefung fuer {p.Pfad} nicht moeglich ({ex.GetType().Name}) - nicht vertraut");
          return false;
        }
      }

      /// <summary>Konten einteilen: das Kinderkonto, administratorvertraute Konten und gesperrte Restkonten.</summary>
      private (BenutzerProfil Kind, List<BenutzerProfil> Admins) Einteilen(
          IReadOnlyList<BenutzerProfil> profile, string kindSid, Ergebnis erg)
      {
        BenutzerProfil kind = kindSid == null ? null : profile.FirstOrDefault(p => SidGleich(p.Sid, kindSid));
        var admins = new List<BenutzerProfil>();
        if (kind != null)
        {
          erg.Gesperrt.Add(kind.Pfad);
        }
        foreach (BenutzerProfil p in profile)
        {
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
            fgj($"       Konto {KontoName(p)}: nicht administratorvertraut - Profil {p.Pfad} bleibt unveraendert (keine Eltern-Verknuepfung durch Setup und Dienst)");
          }
        }
        return (kind, admins);
      }

      /// <summary>
      /// If the profile list cannot be read, the result is an empty list, and nothing is then
      /// changed in any account.
      /// </summary>
      private IReadOnlyList<BenutzerProfil> ProfileLesen()
      {
        try { return ProfilListe.Lesen(fgg, null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
          fgj("WARNUNG Benutzerprofile nicht lesbar: " + ex.GetType().Name + ": " + ex.Message);
          return Array.Empty<BenutzerProfil>();
        }
      }


      /// <summary>Legt eine Verknuepfung im Kinderkonto an oder aktualisiert sie (fremde Verknuepfungen werden nie veraendert).</summary>
      private bool Sicherstellen(SetupVerknuepfung v, string text, bool website, Ergebnis erg)
      {
        if (!OrdnerOk(Path.GetDirectoryName(v.Pfad), null, v.Pfad))
        {
          return false;
        }
        bool vorhanden = fgg.DateiExistiert(v.Pfad);
        if (vorhanden)
        {
          string? bisher;
          try { bisher = fgg.VerknuepfungZiel(v.Pfad); }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidCastException or COMException) { bisher = null; }
          if (bisher == null || PfadGleich(bisher, v.Ziel) || !SymbolOrte.DateiName(bisher).Equals(ExeName, StringComparison.OrdinalIgnoreCase))
          {
            return false;
          }
          fgj($"       {v.Pfad} zeigt auf {bisher} - wird auf {v.Ziel} aktualisiert");
        }
        bool ok = fgi($"{text}: {v.Pfad} -> \"{v.Ziel}\" {v.Argumente}", () =>
        {
          string ordner = Path.GetDirectoryName(v.Pfad);
          if (!fgg.OrdnerExistiert(ordner))
          {
            fgg.OrdnerAnlegen(ordner);
          }
          fgg.VerknuepfungAnlegen(v);
        });
        // Only newly created paths are recorded, so the undo step never deletes a shortcut that
        // existed before the run.
        if (ok && !vorhanden)
        {
          (website ? erg.WebsiteNeu : erg.KindNeu).Add(v.Pfad);
        }
        return ok && !vorhanden;
      }

      /// <summary>Legt die Symbole im Kinderkonto an und entfernt dort eigene Eltern-Verknuepfungen. Liefert die Zahl neu angelegter Symbole.</summary>
      public int KindSicherstellen(string desktop, string programme)
      {
        var erg = new Ergebnis();
        string startmenueNeu = Path.Combine(programme, "Taltavo KI Solution");
        foreach (SetupVerknuepfung v in SymbolOrte.KindSymbole(fgh, desktop, startmenueNeu))
        {
          bool website = v.Argumente == "--website-anfragen";
          Sicherstellen(v, website ? "Startmenue-Verknuepfung 'Website anfragen' (Kinderkonto)" : "Symbol 'FamilyGuard' (Kinderkonto)", website, erg);
        }
        string[] ziele = [desktop, System.IO.Path.Combine(programme, "Taltavo KI Solution")];
        // Parent links may not sit in the child account. Only files that pass the content check as
        // our own are deleted.
        foreach (string kinderurl in ziele.Select(o => System.IO.Path.Combine(o, "FamilyGuard Eltern.url")))
        {
          if (EigeneUrl(kinderurl))
            fgi("Eltern-Verknuepfung im Kinderkonto entfernt: " + kinderurl, () => fgg.DateiLoeschen(kinderurl));
        }
        return (erg.KindNeu.Count + erg.WebsiteNeu.Count);
      }



      private void ElternProfilPflegen(BenutzerProfil p, Ergebnis erg)
          {
            string konto = KontoName(p);
            string desktop = SymbolOrte.Desktop(p.Pfad);
            string startmenue = SymbolOrte.StartmenueOrdner(p.Pfad);
            string altStartmenue = SymbolOrte.AlterStartmenueOrdner(p.Pfad);
            // The second value says whether a readable name is enough to treat the file as ours.
            // That is true in the Start menu and false on the Desktop, where an unreadable target
            // leaves the file in place.
            foreach ((string ordner, bool startmenueOrdner) in new[] { (desktop, false), (startmenue, true), (altStartmenue, true) })
            {
              foreach (string datei in new[] { "FamilyGuard.lnk", "Website anfragen.lnk" })
              {
                EntfernenWennEigene(System.IO.Path.Combine(ordner, datei), startmenueOrdner, "Konto " + konto, erg, p.Pfad);
              }
            }
            // The old Start menu folder is removed only if the shortcut removal above left it
            // empty.
            OrdnerAufraeumen(altStartmenue, erg);
            // Eltern-Verknuepfung auf dem Desktop und im Startmenue
            string[] urlZiele =
            [
              System.IO.Path.Combine(desktop, "FamilyGuard Eltern.url"),
              System.IO.Path.Combine(startmenue, "FamilyGuard Eltern.url"),
            ];
            foreach (string url in urlZiele)
            {
              string inhalt = ElternWeb.UrlDatei(fgh.ElternIcon);
              (UrlZustand zustand, string bestehend) = UrlPruefen(url);
              if (zustand == UrlZustand.Fremd)
              {
                continue;   // fremde Datei in einem Benutzerordner - nie ueberschreiben
              }
              // Content that is already identical is not written again, so a repeated run creates
              // no log entry and no undo entry.
              if (zustand == UrlZustand.Unsere && bestehend == inhalt)
              {
                continue;
              }
              if (!OrdnerOk(Path.GetDirectoryName(url), p.Pfad, url))
              {
                continue;
              }
              // Only files that did not exist before go into ElternNeu. Overwritten files of ours
              // are not deleted on undo.
              bool vorhanden = zustand != UrlZustand.Fehlt;
              bool ok = fgi($"Eltern-Verknuepfung 'FamilyGuard Eltern' ({konto}): {url} -> {ElternWeb.Adresse}", () =>
              {
                string ordner = System.IO.Path.GetDirectoryName(url);
                if (!fgg.OrdnerExistiert(ordner))
                {
                  fgg.OrdnerAnlegen(ordner);
                }
                fgg.DateiSchreiben(url, inhalt);
              });
              if (ok && !vorhanden)
              {
                erg.ElternNeu.Add(url);
              }
            }
          }

          private void EntfernenWennEigene(string pfad, bool nameGenuegt, string grund, Ergebnis erg, string wurzel = null)
          {
            if (!fgg.DateiExistiert(pfad))
            {
              return;
            }
            // Checks the link before the ownership check, so a shortcut reached through a linked
            // folder is never opened.
            if (wurzel != null && fgg.LinkImPfad(wurzel, Path.GetDirectoryName(pfad)))
            {
              fgj("WARNUNG Link im Pfad - nichts geloescht: " + pfad);
              return;
            }
            if (!Eigene(pfad, nameGenuegt))
            {
              return;
            }
            // The arguments of the restored entry come from the file name. This record is what
            // lets Zurueck recreate the deleted shortcut.
            var r = new SetupVerknuepfung(pfad, fgh.Exe, pfad.EndsWith("Website anfragen.lnk", StringComparison.OrdinalIgnoreCase) ? "--website-anfragen" : "--bildschirmzeit", fgh.ProgrammOrdner, "", fgh.Exe);
            if (fgi($"alte Verknuepfung entfernt ({grund}): {pfad}", () => fgg.DateiLoeschen(pfad)))
            {
              erg.AltEntfernt.Add(r with { Pfad = pfad });
            }
          }

          private void UrlEntfernen(string pfad, string name, string wurzel)
          {
            if (wurzel != null && fgg.LinkImPfad(wurzel, Path.GetDirectoryName(pfad)))
            {
              fgj("WARNUNG Link im Pfad - nichts geloescht: " + pfad);
              return;
            }
            if (EigeneUrl(pfad))
            {
              fgi($"Eltern-Verknuepfung entfernt ({name}): {pfad}", () => fgg.DateiLoeschen(pfad));
            }
          }

          private void OrdnerAufraeumen(string ordner, Ergebnis erg)
          {
            if (!fgg.OrdnerExistiert(ordner) || !fgg.OrdnerLeer(ordner))
            {
              return;
            }
            if (fgi($"leerer Ordner entfernt: {ordner}", () => fgg.OrdnerLoeschen(ordner)))
            {
              erg.AltOrdnerEntfernt.Add(ordner);
            }
          }

          /// <summary>Hat das Kind die Verknuepfung schon im Startmenue (bei Desktop-Symbolen auch auf dem Desktop)?</summary>
          private bool KindHat(BenutzerProfil kind, string datei, bool desktop)
          {
            // A file reached through a linked folder does not count as present.
            bool Da(string ordner) =>
                !fgg.LinkImPfad(kind.Pfad, ordner) && fgg.DateiExistiert(System.IO.Path.Combine(ordner, datei));
            return Da(SymbolOrte.StartmenueOrdner(kind.Pfad)) || (desktop && Da(SymbolOrte.Desktop(kind.Pfad)));
          }

          /// <summary>
          /// Shared shortcuts that are also the child's own targets are skipped, so the child's
          /// current symbols stay in place.
          /// </summary>
          private void AlleBenutzerBereinigen(BenutzerProfil kind, Ergebnis erg)
          {
            HashSet<string> kindZiele = kind == null ? new HashSet<string>() :
                SymbolOrte.KindSymbole(fgh, kind.Pfad)
                    .Select(v => v.Pfad).ToHashSet(StringComparer.OrdinalIgnoreCase);
            (string Ordner, string Datei, bool Desktop)[] alle =
            {
                (fgh.KindDesktopVerknuepfung, "FamilyGuard.lnk", true),
                (fgh.KindVerknuepfung, "FamilyGuard.lnk", false),
                (fgh.WebsiteVerknuepfung, "Website anfragen.lnk", false),
                (Path.Combine(fgh.AlterStartmenueOrdner, "FamilyGuard.lnk"), "FamilyGuard.lnk", false),
                (Path.Combine(fgh.AlterStartmenueOrdner, "Website anfragen.lnk"), "Website anfragen.lnk", false),
            };
            foreach ((string pfad, string datei, bool desktop) in alle)
            {
              if (kindZiele.Contains(pfad) || !fgg.DateiExistiert(pfad))
              {
                continue;
              }
              // Veraltete Verknuepfungen nur entfernen, wenn das Kind schon einen Nachfolger hat;
              // sonst bleiben sie (der Helfer legt das Gegenstueck an), und der Hinweis erklaert warum.
              if (kind != null && !KindHat(kind, datei, desktop))
              {
                fgj($"       alte Verknuepfung fuer alle Benutzer bleibt (das Gegenstueck im Kinderkonto fehlt, der Helfer legt es an: {System.IO.Path.Combine(SymbolOrte.StartmenueOrdner(kind.Pfad), datei)}): {pfad}");
                continue;
              }
              EntfernenWennEigene(pfad, true, "Benutzer: alle", erg);
            }
            // A shared folder is removed only if none of the child's targets lies inside it. It
            // must also be empty.
            foreach (string ordner in new[] { fgh.StartmenueOrdner, fgh.AlterStartmenueOrdner })
            {
              if (!kindZiele.Any(b => b.StartsWith(ordner, StringComparison.OrdinalIgnoreCase)))
              {
                OrdnerAufraeumen(ordner, erg);
              }
            }
          }

          /// <summary>
          /// Order matters: the new files are deleted first, then the old folders are recreated,
          /// and only then are the old shortcuts restored into those folders. Entries are skipped
          /// when the path is a folder or the file already exists.
          /// </summary>
          public void Zurueck(Ergebnis e) {
            // Paths in the child's profile or in untrusted profiles are never touched, even if listed.
            foreach (string pfad in e.KindNeu.Concat(e.WebsiteNeu).Concat(e.ElternNeu)
                         .Where(o => !fgg.OrdnerExistiert(o) && !e.Gesperrt.Any(g => UnterOderGleich(o, g))))
            {
              fgi("neue Verknuepfung entfernt: " + pfad, () => fgg.DateiLoeschen(pfad));
            }
            if (e.ElternIconNeu)
            {
              fgi("neues Eltern-Symbol entfernt: " + fgh.ElternIcon, () => fgg.DateiLoeschen(fgh.ElternIcon));
            }
            foreach (string ordner in e.AltOrdnerEntfernt.Where(o => !fgg.OrdnerExistiert(o)))
            {
              fgi("alter Ordner wieder angelegt: " + ordner, () => fgg.OrdnerAnlegen(ordner));
            }
            foreach (SetupVerknuepfung? v in e.AltEntfernt.Where(v => !fgg.DateiExistiert(v.Pfad)))
            {
              fgi("alte Verknuepfung wiederhergestellt: " + v.Pfad, () => fgg.VerknuepfungAnlegen(v));
            }
          }

      }
}
