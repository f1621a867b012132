using System.ComponentModel;

namespace FenvaRix;

public sealed record GruppenMitglied(string Sid, bool IstGruppe = false);

public static class AdminVertrauen
{
    public const string Administratoren = "S-1-5-32-544";

    /// <param name="mitglieder">Mitglieder einer Gruppe per SID; null = Gruppe unlesbar.</param>
    public static bool IstMitglied(string sid, Func<string, IReadOnlyList<GruppenMitglied>> mitglieder,
        int maxTiefe = 6)
    {
        // Nur eine Benutzer-SID kann ein Treffer sein.
        if (!ProfilListe.BenutzerSid(sid)) return false;
        var besucht = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        bool Tief(string gruppe, int tiefe)
        {
            // The visited set stops group cycles; depth 6 means groups nested more than five
            // levels below Administrators are never searched.
            if (tiefe >= maxTiefe || !besucht.Add(gruppe)) return false;
            IReadOnlyList<GruppenMitglied> liste;
            try { liste = mitglieder(gruppe); }
            // Eine Gruppe, die sich nicht lesen laesst, ist kein Treffer.
            catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException) { return false; }
            if (liste is null) return false;
            // Ein Member mit dieser SID: der Nutzer selbst ist in der Gruppe.
            if (liste.Any(m => string.Equals(m.Sid, sid, StringComparison.OrdinalIgnoreCase))) return true;
            // Direct members are checked before any nested group is opened, so a direct hit needs
            // only one lookup.
            return liste.Where(m => m.IstGruppe).Any(m => Tief(m.Sid, tiefe + 1));
        }

        // Starts from the well-known local Administrators group SID.
        return Tief(Administratoren, 0);
    }
}
