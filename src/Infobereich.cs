using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Der Zustand, aus dem der Wächter Text und Aktion baut.
/// </summary>
/// <param name="Regel">Gibt es eine Zeitregel für dieses Konto?</param>
/// <param name="Gesperrt">Gerade gesperrt?</param>
/// <param name="Grund">Aus welchem Grund.</param>
/// <param name="RestSekunden">Die Zeit, die noch bliebe.</param>
/// <param name="OhneLimit">Heute kein Limit.</param>
/// <param name="Bis">Der Satz hinter "gesperrt, wieder ab" — fertig formuliert im Dienst.</param>
public sealed record InfobereichStand(
    bool Regel,
    bool Gesperrt,
    BlockReason Grund,
    long RestSekunden,
    bool OhneLimit,
    string? Bis = null);

/// <summary>
/// Das Symbol im Infobereich: Text, Menue und der Austausch mit dem Wächter.
/// </summary>
public static class Infobereich
{
    public const string Frage = "infobereich";

    /// <summary>
    /// Longer texts are cut to this length, the last kept place holding the ellipsis.
    /// </summary>
    public const int MaxText = 127;
    public const string Name = "FamilyGuard";

    /// <summary>
    /// Built from the two constants below; the Ereignis mapping sends everything that is not
    /// MenueWebsite to the own-time view.
    /// </summary>
    public static readonly IReadOnlyList<string> Menue = [MenueMeineZeit, MenueWebsite];
    public const string MenueMeineZeit = "Meine Zeit anzeigen";
    public const string MenueWebsite = "Website anfragen";

    public static string Text(InfobereichStand? s) => Begrenzen("FamilyGuard - " + (s switch
    {
        null => "keine Verbindung zum Wächter",
        not { Regel: true } => "noch keine Zeitregel",
        { Gesperrt: true, Bis: { } bis } when Uhrzeit.IsMatch(bis) =>
            "gesperrt, wieder ab " + bis + Klammer(s.Grund),
        { Gesperrt: true } => "gerade gesperrt" + Klammer(s.Grund),
        { OhneLimit: true } => "heute kein Zeitlimit",
        _ => "noch " + Dauer(s.RestSekunden),
    }));

    private static string Klammer(BlockReason grund) => grund switch
    {
        BlockReason.Budget => " (Tageszeit aufgebraucht)",
        BlockReason.Category => " (Zeit für diese Programme aufgebraucht)",
        BlockReason.Downtime => " (Schlafenszeit)",
        BlockReason.Paused => " (Auszeit von deinen Eltern)",
        BlockReason.Schedule => " (jetzt keine Bildschirmzeit)",
        BlockReason.Program => " (Programm gesperrt)",
        _ => "",
    };

    /// <summary>
    /// Minuten nehmen, erst dann auf Stunden: zwei Rechnungen gaeben
    /// einmal 120 Min und einmal 2:00 Std fuer dieselbe Stunde.
    /// </summary>
    public static string Dauer(long sekunden)
    {
        // Rounds to whole minutes first: 89 s give 1 Min, 29 s give 0 and so "weniger als 1 Min",
        // and negative values count as 0.
        var min = (long)Math.Round(Math.Max(0, sekunden) / 60.0, MidpointRounding.AwayFromZero);
        // Example: 7260 s round to 121 min, giving "2 Std 1 Min"; 7170 s round to 120 min, giving
        // "2 Std".
        if (min / 60 is var std and > 0)
            return min % 60 > 0 ? $"{std} Std {min % 60} Min" : $"{std} Std";
        return min <= 0 ? "weniger als 1 Min" : $"{min} Min";
    }

    public static string Begrenzen(string text)
        => text.Length <= MaxText ? text : text[..(MaxText - 1)] + "…";

    public static HelferMeldung Anfrage() =>
        new(
            Environment.ProcessId,
            null,
            0,
            null,
            Infobereich.Frage);

    /// <summary>
    /// Sends the stand as the Grund code that AusAntwort reads back, for example "gesperrt:Budget";
    /// Bis goes in the field AusAntwort reads as App.
    /// </summary>
    public static HelferAktion Aktion(InfobereichStand s) =>
        new(
            Infobereich.Frage,
            s.Bis ?? "",
            s.RestSekunden,
            null,
            0,
            !s.Regel ? "ohne-regel"
                : s.Gesperrt ? "gesperrt:" + s.Grund
                : s.OhneLimit ? "ohne-limit"
                : "frei",
            null);

    /// <summary>Null, wo aus der Antwort nichts zu lesen ist — der Helfer zeigt
    /// dann "keine Verbindung", er rechnet nichts aus.</summary>
    public static InfobereichStand? AusAntwort(DienstAntwort? a)
    {
        if (a is not { Angenommen: true }) return null;
        // Only the first action of kind Frage counts; null entries are skipped, not treated as a
        // failure.
        if (a.Aktionen?.FirstOrDefault(x => x != null && x.Art == Frage) is not { } h) return null;

        // Die Formulierung wird nur mit der Form geglaubt, sonst fertigt der Helfer selbst:
        // im Infobereich muss eine Uhrzeit stehen, kein Satz mit "wieder".
        var uhr = h.App is { } satz && Uhrzeit.IsMatch(satz) ? satz : null;
        return h.Grund switch
        {
            "ohne-regel" => new InfobereichStand(Regel: false, Gesperrt: false, Grund: BlockReason.None, RestSekunden: 0, OhneLimit: false),
            "frei" => new InfobereichStand(Regel: true, Gesperrt: false, Grund: BlockReason.None, RestSekunden: h.RestSekunden, OhneLimit: false),
            "ohne-limit" => new InfobereichStand(Regel: true, Gesperrt: false, Grund: BlockReason.None, RestSekunden: h.RestSekunden, OhneLimit: true),
            string g when g.StartsWith("gesperrt:", StringComparison.Ordinal)
                && Enum.TryParse<BlockReason>(g["gesperrt:".Length..], out var grund)
                && Enum.IsDefined(grund) && !g.Any(char.IsDigit) =>
                new InfobereichStand(Regel: true, Gesperrt: true, Grund: grund,
                    RestSekunden: h.RestSekunden, OhneLimit: false, Bis: uhr),
            _ => null,
        };
    }

    // Nur eine Uhrzeit darf der Wächter in den Text legen, davor wahlweise
    // "morgen" oder ein Wochentag, dieser auch mit Datum.
    private static readonly Regex Uhrzeit = new(
        @"^(?:(?:morgen|(?:Montag|Dienstag|Mittwoch|Donnerstag|Freitag|Samstag|Sonntag)(?:, (?:0[1-9]|[12][0-9]|3[01])\.(?:0[1-9]|1[0-2])\.)?) )?(?:[01][0-9]|2[0-3]):[0-5][0-9]\z",
        RegexOptions.CultureInvariant);
}

/// <param name="dienst">Der Abfragepfad des Helfers.</param>
/// <param name="zeigen">Setzt den Text des Symbols.</param>
/// <param name="verbergen">Entfernt das Symbol.</param>
/// <param name="log">Was einer Exception sagt, geht nicht verloren.</param>
public sealed class InfobereichTakt(
    IDienstVerbindung dienst, Action<string> zeigen, Action verbergen, Action<string> log)
{
    /// <summary>Nach jedem Helfertakt das Symbol auffrischen.</summary>
    public void Nach(HelferTaktErgebnis r)
    {
        try
        {
            var a = r.DienstErreichbar ? dienst.Senden(Infobereich.Anfrage()) : null;

            // Sitzung eines fremden Kontos: kein Symbol.
            if (a is not null && !a.Angenommen && a.Fehler == DienstKern.FehlerNichtKind)
            { verbergen(); return; }

            // With the service unreachable, a is null and the text reads "keine Verbindung zum
            // Wächter" rather than hiding the icon.
            zeigen(Infobereich.Text(Infobereich.AusAntwort(a)));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            try { log("infobereich: takt-fehler " + e.GetType().Name); }
            catch (Exception e2) when (e2 is not OutOfMemoryException) { Console.Error.WriteLine("infobereich: Protokoll (" + e2.GetType().Name + ")"); }
        }
    }
}
