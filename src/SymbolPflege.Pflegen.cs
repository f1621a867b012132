namespace FenvaRix;

public sealed partial class SymbolPflege
{
    /// <summary>
    /// Pflegt die Symbole ausserhalb des Kinderkontos: Eltern-Verknuepfungen in administratorvertrauten
    /// Profilen, Altlast fuer alle Benutzer (nur wenn das Kind sein Gegenstueck hat). Das Profil des
    /// Kindes wird nie angefasst. Vom Setup (<paramref name="wahlfrei"/>) wird dazu die Symboldatei
    /// des Eltern-Webs geschrieben.
    /// </summary>
    public Ergebnis Pflegen(string? kindSid, string kindName, bool wahlfrei)
    {
        var erg = new Ergebnis();
        if (kindSid is null)
        {
            log("WARNUNG Kind-SID unbekannt (Konfiguration fehlt oder ist unlesbar) - in keinem Benutzerprofil etwas angefasst (fail-closed)");
            return erg;
        }
        var (kind, admins) = Einteilen(ProfileLesen(), kindSid, erg);
        if (kind is null)
        {
            erg.KindProfilFehlt = true;
            log($"       Kinderkonto {kindName}: Profil noch nicht vorhanden - der Helfer legt die Symbole bei der ersten Anmeldung an");
        }
        else
        {
            log($"       Kinderkonto {kindName}: Profil {kind.Pfad} wird von Setup und Dienst nie angefasst");
        }
        // The icon file is only needed where a parent shortcut points at it.
        if (wahlfrei && admins.Count > 0)
        {
            var neu = !sys.DateiExistiert(pfade.ElternIcon);
            using var quelle = typeof(SymbolPflege).Assembly.GetManifestResourceStream("FenvaRix." + SymbolOrte.ElternIconDatei)!;
            using var bytes = new MemoryStream();
            quelle.CopyTo(bytes);
            erg.ElternIconNeu = komfort("Eltern-Symbol " + pfade.ElternIcon, () => sys.DateiSchreibenBytes(pfade.ElternIcon, bytes.ToArray())) && neu;
        }
        foreach (var p in admins)
            ElternProfilPflegen(p, erg);
        AlleBenutzerBereinigen(kind, erg);
        return erg;
    }
}
