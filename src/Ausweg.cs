/*
 * Holds the data for a block notice. SperrMeldung keeps its texts and builds one dialog string
 * from them, which can end with a question chosen by the request's Art. SperrKontext bundles flags
 * and lists about a block.
 */
namespace FenvaRix;

/// <param name="Art"><see cref="Zeit"/> oder <see cref="Programm"/>.</param>
public sealed record SperrAnfrage(string Art, string Knopf)
{
    public const string Zeit = "zeit";
    public const string Programm = "programm";
}

public sealed record SperrMeldung(
    BlockReason Grund, string Titel, string Satz, string Wieder, string Hinweis,
    SperrAnfrage Anfrage, DateTimeOffset? WiederAb = null)
{
    public const string FrageZeit = "Möchtest du deine Eltern um mehr Zeit bitten?";
    public const string FrageProgramm = "Möchtest du deine Eltern bitten, das Programm freizugeben?";

    public string Dialog()
    {
        List<string> teile = [Satz];
        // Empty or null parts are dropped before joining, so Wieder "" with Hinweis "x" gives "x",
        // and two empty parts add no paragraph.
        string wiederZeile = string.Join(' ', new[] { Wieder, Hinweis }.Where(t => !string.IsNullOrEmpty(t)));
        if (wiederZeile.Length > 0) teile.Add(wiederZeile);
        // Any Art other than Programm, including unknown values, gets the time question.
        if (Anfrage is not null) teile.Add(Anfrage.Art == SperrAnfrage.Programm ? FrageProgramm : FrageZeit);
        // A blank line separates the paragraphs.
        return string.Join("\n\n", teile);
    }
}

public sealed record SperrKontext(
    BlockReason Grund, string Kategorie, bool ProgrammBezug, WiederFrei Wieder,
    bool WiederAllgemein, bool FensterAktiv, bool FensterZuEnde,
    IReadOnlyList<string> WeiterErlaubt, IReadOnlyList<string> WiederArten = null);
