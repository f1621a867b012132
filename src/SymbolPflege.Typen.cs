/*
 * Removes one kind of entry: the child shortcut, the "Website anfragen" shortcut or the parents'
 * URL file. It works on the desktop, start menu folder and old start menu folder of each target
 * profile, then on the machine-wide paths in pfade, and collects the outcome in one Ergebnis.
 * Profiles are read once and split by Einteilen into the child's profile and the list of target
 * profiles.
 */
using System.Collections.Generic;
using System.IO;

namespace FenvaRix;

public sealed partial class SymbolPflege
{
    /// <summary>
    /// Filled by the removal helpers during a single Entfernen call. The lists start empty, so
    /// callers can read them without null checks.
    /// </summary>
    public sealed class Ergebnis
    {
        public bool ElternIconNeu;
        public bool KindProfilFehlt;
        public List<string> KindNeu = new();
        public List<string> WebsiteNeu = new();
        public List<string> ElternNeu = new();
        public List<SetupVerknuepfung> AltEntfernt = new();
        public List<string> AltOrdnerEntfernt = new();
        public List<string> Gesperrt = new();
    }

    public enum Art
    {
        // Kinderkonto-Symbol (FamilyGuard.lnk).
        Symbol,
        // Verknuepfung "Website anfragen".
        Website,
        // Eltern-Weblink (FamilyGuard Eltern.url).
        Eltern,
    }

    private enum UrlZustand
    {
        Fehlt,
        Fremd,
        Unsere,
    }

    public Ergebnis Entfernen(string? kindSid, string kindName, Art art)
    {
        Ergebnis e = new();
        // Einteilen receives e as well, so the result may already hold entries before any file is
        // touched.
        var (kindProfil, zielProfile) = Einteilen(ProfileLesen(), kindSid, e);
        if (art == Art.Symbol)
        {
            // Das Profil des Kindes bleibt unangetastet (fail-closed bei unbekannter SID).
            if (kindSid is null)
            {
                log("WARNUNG Kind-SID unbekannt (Konfiguration fehlt oder ist unlesbar) - in keinem Benutzerprofil etwas angefasst (fail-closed)");
            }
            else if (kindProfil is null)
            {
                log("       Kinderkonto " + kindName + ": Profil nicht vorhanden - dort ist nichts zu entfernen");
            }
            else
            {
                log($"       Kinderkonto {kindName}: Verknuepfungen im Profil {kindProfil.Pfad} bleiben bestehen (zeigen nach der Deinstallation ins Leere) - das Profil des Kindes wird von Setup und Dienst nie angefasst, nur der Helfer mit dem Token des Kindes raeumt dort auf");
            }
        }
        foreach (BenutzerProfil p in zielProfile)
        {
            string konto = KontoName(p);
            string desktop = SymbolOrte.Desktop(p.Pfad);
            string startmenue = SymbolOrte.StartmenueOrdner(p.Pfad);
            string alt = SymbolOrte.AlterStartmenueOrdner(p.Pfad);
            // Each target profile goes through the same three folders. The flag is false only for
            // the desktop and true for both start menu folders.
            foreach ((string Ordner, bool Scm) ziel in new (string, bool)[] { (desktop, false), (startmenue, true), (alt, true) })
            {
                if (art == Art.Symbol)
                {
                    EntfernenWennEigene(Path.Combine(ziel.Ordner, "FamilyGuard.lnk"), ziel.Scm,
                        "Konto " + konto, e, p.Pfad);
                }
                else if (art == Art.Website)
                {
                    EntfernenWennEigene(Path.Combine(ziel.Ordner, "Website anfragen.lnk"), ziel.Scm,
                        "Konto " + konto, e, p.Pfad);
                }
                else
                {
                    UrlEntfernen(Path.Combine(ziel.Ordner, SymbolOrte.ElternDatei), konto, p.Pfad);
                }
            }
            // The start menu folders are tidied only after the URL files in them have been
            // removed. The desktop folder is never tidied.
            if (art == Art.Eltern)
            {
                OrdnerAufraeumen(startmenue, e);
                OrdnerAufraeumen(alt, e);
            }
        }
        if (art == Art.Symbol)
        {
            foreach (string pfad in new[] { pfade.KindDesktopVerknuepfung, pfade.KindVerknuepfung,
                Path.Combine(pfade.AlterStartmenueOrdner, "FamilyGuard.lnk") })
            {
                // Machine-wide paths are passed with a null profile path and the label "Benutzer:
                // alle". For Symbol these are the child desktop shortcut, the start menu shortcut
                // and the copy in the old start menu folder.
                EntfernenWennEigene(pfad, true, "Benutzer: alle", e, null);
            }
        }
        if (art == Art.Website)
        {
            foreach (string pfad in new[] { pfade.WebsiteVerknuepfung,
                Path.Combine(pfade.AlterStartmenueOrdner, "Website anfragen.lnk") })
            {
                EntfernenWennEigene(pfad, true, "Benutzer: alle", e, null);
            }
        }
        // For Eltern, only the two machine-wide start menu folders are tidied. No machine-wide URL
        // file is removed here.
        if (art == Art.Eltern)
        {
            foreach (string ordner in new[] { pfade.StartmenueOrdner, pfade.AlterStartmenueOrdner })
            {
                OrdnerAufraeumen(ordner, e);
            }
        }
        return e;
    }
}
