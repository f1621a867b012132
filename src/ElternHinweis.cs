/*
 * Decides, with no output, whether a launch gets a parents' notice. Entscheiden returns a Fall
 * only when a configuration exists, the arguments match one of the child-view forms, and
 * KinderkontoSchranke.Bestimmen returns Wer.Andere; in every other case it returns null.
 */
using System.Collections.Generic;

namespace FenvaRix;

public static class ElternHinweis
{
    public const string Titel = "FamilyGuard";
    public const string Frage = "Eltern-Web jetzt öffnen?";
    public const string Adresse = ElternWeb.Adresse;
    public const int Exit = 4;

    public static string DialogText(string kind) => Text(kind) + "\n\n" + Frage;

    public static string Text(string kind) =>
        $"Dieses Gerät wird für {kind} geschützt. Einstellungen ändern Eltern im Eltern-Web.";

    /// <summary>
    /// Only three shapes are accepted: "--bildschirmzeit" alone, "--kinderfenster" with an address
    /// that KinderFensterAdresse.Wurzel accepts, or that pair followed by "--selbstbild". Null, an
    /// empty list or any other count gives false.
    /// </summary>
    private static bool IstKinderansicht(IReadOnlyList<string>? args) =>
        args is not null
        && args.Count switch
        {
            1 => args[0] == "--bildschirmzeit",
            2 => args[0] == "--kinderfenster" && KinderFensterAdresse.Wurzel(args[1]) is not null,
            3 => args[0] == "--kinderfenster"
                 && args[2] switch
                 {
                     "--selbstbild" => KinderFensterAdresse.Wurzel(args[1]) is not null,
                     _ => false,
                 },
            _ => false,
        };

    // Reine Entscheidung: keine Ausgabe, kein Anzeigen.
    public static Fall? Entscheiden(WaechterKonfig? konfig, string? sid, string name,
        IReadOnlyList<string>? args) =>
        konfig is null || !IstKinderansicht(args)
            ? null
            : KinderkontoSchranke.Bestimmen(konfig, sid, name) != KinderkontoSchranke.Wer.Andere
                ? null
                : new Fall(konfig.KindKonto);

    public sealed record Fall(string Kind);
}
