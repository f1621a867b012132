/*
 * Lists user profiles from the registry profile list, whose subkey names are SIDs. Only
 * user-shaped SIDs with a usable, existing profile folder are kept. All registry and folder access
 * goes through ISetupSystem.
 */
using System.Text.RegularExpressions;

namespace FenvaRix;

public static class ProfilListe
{
    public const string ProfilSchluessel = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    public const string ProfilPfadWert = "ProfileImagePath";

    /// <summary>
    /// Needs the prefix S-1-5-21 or S-1-12-1 plus three to five dash groups of 1–10 digits, so
    /// S-1-5-21-1-2-3-1001 matches and S-1-5-18 does not.
    /// </summary>
    private static readonly Regex Benutzer = new(
        @"^S-1-(5-21|12-1)(-\d{1,10}){3,5}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool BenutzerSid(string sid) => sid is not null && Benutzer.IsMatch(sid);

    public static IReadOnlyList<BenutzerProfil> Lesen(
        ISetupSystem sys, Func<string, string> expandieren = null)
    {
        expandieren ??= Environment.ExpandEnvironmentVariables;
        var ergebnis = new List<BenutzerProfil>();
        foreach (var sid in sys.RegistryUnterschluessel(ProfilSchluessel))
        {
            if (!BenutzerSid(sid)) continue;
            if (sys.RegistryWert($@"{ProfilSchluessel}\{sid}", ProfilPfadWert) is not string roh) continue;
            if (string.IsNullOrWhiteSpace(roh)) continue;
            // Checked again after expansion and trimming, since the result can still be empty.
            var pfad = expandieren(roh).Trim();
            if (pfad.Length == 0) continue;
            // Steuerzeichen, '..' und der reservierte Name DefaultUser0 sind nie ein Kind-Profil.
            if (pfad.Any(char.IsControl)) continue;
            if (pfad.Contains("..", StringComparison.Ordinal)) continue;
            // Trailing separators are cut first; otherwise DateiName would return "" and the check
            // would never match.
            if (SymbolOrte.DateiName(pfad.TrimEnd('\\', '/')).Equals("defaultuser0", StringComparison.OrdinalIgnoreCase)) continue;
            // Der Profilordner muss da sein.
            if (!sys.OrdnerExistiert(pfad)) continue;
            ergebnis.Add(new BenutzerProfil(sid, pfad));
        }
        return ergebnis;
    }
}
