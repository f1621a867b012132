using System.Text.RegularExpressions;

namespace FenvaRix;

// Die Adresslogik des Kinderfensters (Pin auf die Dienstwurzel, Navigationsschranke,
// Erlaubt-Umzug auf about:blank im WebView).
public static class KinderFensterAdresse
{
    // Adresse mit Zugriffspunkt: NUR die lokale Adresse
    // (127.0.0.1, Port 1-65535) mit /s/ und einem 64-Zeichen-Segment in Hex, gefolgt von "/".
    private static readonly Regex Muster = new(
        @"^http://127\.0\.0\.1:([1-9][0-9]{0,4})/s/[0-9a-f]{64}/",
        RegexOptions.CultureInvariant);

    // Die Dienstwurzel aus einer vollen Adresse - null bei allem anderen
    // (fremde Adressen, Steuerzeichen, ueberlange Adressen), Port 1-65535.
    public static string? Wurzel(string url)
    {
        // Checks length and control characters before the regex, so overlong or manipulated input
        // is never matched.
        if (url == null || url.Length > 2048 || url.Any(char.IsControl)) return null;
        Match m = Muster.Match(url);
        // The pattern allows up to five digits, which includes 99999; only the numeric check
        // enforces the maximum of 65535. Leading zeros are already ruled out by [1-9].
        return m.Success && int.TryParse(m.Groups[1].Value, out int port) && port <= 65535
            ? m.Value
            : null;
    }

    // Darf der Browser an dieses Ziel - eine Adresse unter der Dienstwurzel oder about:blank
    // (die Flaeche beim Verlassen)? Ein Port, der nicht der des Dienstes ist, und Fremdes: nein.
    public static bool Erlaubt(string wurzel, string? ziel)
        => ziel != null && (ziel == "about:blank"
            || ziel.StartsWith(wurzel, StringComparison.Ordinal) && Wurzel(ziel) == wurzel);

    // Ist die Adresse des Rahmenfensters noch unser Dienst?
    public static bool RahmenErlaubt(string wurzel, string? ziel)
        => ziel != null && ziel.StartsWith(wurzel, StringComparison.Ordinal) && Wurzel(ziel) == wurzel;

    // Die Dienstwurzel, falls die Adresse des Kinderfensters zum laufenden Dienst passt und die
    // Dienstwurzel selbst gueltig ist - sonst null.
    public static string? Freigegeben(string? url, string? dienstWurzel)
        => dienstWurzel != null && Wurzel(dienstWurzel) == dienstWurzel && Wurzel(url) == dienstWurzel
            ? Wurzel(url)
            : null;
}
