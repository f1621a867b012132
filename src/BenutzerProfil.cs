/*
 * Builds, from a profile folder, the desktop and Start menu paths where shortcuts go, and
 * describes those shortcuts. The profile overload of KindSymbole derives both folders and passes
 * them to the explicit-folder overload. That overload returns three entries, each starting the
 * same executable from the program folder, with that executable as its icon.
 */
namespace FenvaRix;

public sealed record BenutzerProfil(string Sid, string Pfad);

public static class SymbolOrte
{
    public const string ElternDatei = "FamilyGuard Eltern.url";
    public const string ElternIconDatei = "FamilyGuard-Eltern.ico";

    public static string Desktop(string profil) => Path.Combine(profil, "Desktop");

    public static string StartmenueProgramme(string profil) =>
        Path.Combine(profil, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs");

    public static string StartmenueOrdner(string profil) =>
        Path.Combine(StartmenueProgramme(profil), "Taltavo KI Solution");

    public static string AlterStartmenueOrdner(string profil) =>
        Path.Combine(StartmenueProgramme(profil), "VELVERIO");

    public static IReadOnlyList<SetupVerknuepfung> KindSymbole(WaechterPfade pfade, string profil) =>
        KindSymbole(pfade, Desktop(profil), StartmenueOrdner(profil));

    /// <summary>
    /// Two entries, one on the desktop and one in the Start menu folder, share one command-line
    /// switch; the third, only in the Start menu folder, passes another.
    /// </summary>
    public static IReadOnlyList<SetupVerknuepfung> KindSymbole(
        WaechterPfade pfade, string desktop, string startmenueOrdner) =>
        [
            new(Path.Combine(desktop, "FamilyGuard.lnk"), pfade.Exe, "--bildschirmzeit", pfade.ProgrammOrdner,
                "FamilyGuard: deine Zeit, dein Zeitplan, Programme und Webseiten anfragen", pfade.Exe),
            new(Path.Combine(startmenueOrdner, "FamilyGuard.lnk"), pfade.Exe, "--bildschirmzeit", pfade.ProgrammOrdner,
                "FamilyGuard: deine Zeit, dein Zeitplan, Programme und Webseiten anfragen", pfade.Exe),
            new(Path.Combine(startmenueOrdner, "Website anfragen.lnk"), pfade.Exe, "--website-anfragen", pfade.ProgrammOrdner,
                "Gesperrte Website bei den Eltern anfragen (FamilyGuard)", pfade.Exe),
        ];

    /// <summary>
    /// Keeps everything after the last backslash or slash, so "C:\Users\Kind" gives "Kind". Without
    /// a separator the whole string is returned; a trailing separator or null gives "".
    /// </summary>
    public static string DateiName(string pfad) =>
        pfad?[(pfad.LastIndexOfAny(['\\', '/']) + 1)..] ?? "";
}
