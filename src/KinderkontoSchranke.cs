using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;

namespace FenvaRix;

/// <summary>
/// Schranke fuer das Kinderkonto: auf einem PC mit Waechter darf das Kinderkonto nur die
/// Kinderformen starten (Helfer, Symbol, Website anfragen, Kinderfenster, --version);
/// jeder andere Aufruf endet mit "Das ist nur für Eltern." und Exit 45. Alle anderen
/// Konten (und PCs ohne Waechter) laufen wie bisher.
/// </summary>
public static class KinderkontoSchranke
{
    public const int Exit = 45;
    public const string Text = "Das ist nur für Eltern.";

    public enum Wer { KeinWaechter, Kind, Andere }

    /// <summary>
    /// Ohne Konfiguration kein Waechter. Die SID entscheidet vor dem Namen; der Name zaehlt ohne
    /// Rechnerteil ("PC\Name") und ohne Schreibweise. Ist weder SID noch Name bekannt, gilt das
    /// Konto als Kinderkonto.
    /// </summary>
    public static Wer Bestimmen(WaechterKonfig? k, string? sid, string? name)
    {
        if (k is null) return Wer.KeinWaechter;
        if (!string.IsNullOrWhiteSpace(sid))
            return string.Equals(sid, k.KindSid, StringComparison.OrdinalIgnoreCase) ? Wer.Kind : Wer.Andere;
        if (!string.IsNullOrWhiteSpace(name))
        {
            var kurz = name[(name.LastIndexOf('\\') + 1)..];
            return string.Equals(kurz, k.KindKonto, StringComparison.OrdinalIgnoreCase) ? Wer.Kind : Wer.Andere;
        }
        return Wer.Kind;
    }

    /// <summary>Genau die sieben Aufrufe, die das Kinderkonto braucht.</summary>
    public static bool KinderAufruf(string[] args) => args.Length switch
    {
        1 => args[0] is "--version" or "--waechter-helfer" or KinderEinstieg.Schalter or "--website-anfragen",
        2 => args[0] == "--waechter-helfer" ? args[1] == "--versteckt"
            : args[0] == "--kinderfenster" && KinderFensterAdresse.Wurzel(args[1]) is not null,
        3 => args[0] == "--kinderfenster" && KinderFensterAdresse.Wurzel(args[1]) is not null && args[2] == "--selbstbild",
        _ => false,
    };

    public static bool Erlaubt(WaechterKonfig? k, string? sid, string? name, string[] args) =>
        Bestimmen(k, sid, name) != Wer.Kind || KinderAufruf(args);

    /// <summary>Null = weiter; sonst der Exit-Code fuer das Kinderkonto.</summary>
    [SupportedOSPlatform("windows")]
    public static int? Pruefen(string[] args)
    {
        var konfig = WaechterKonfig.Lesen(WaechterPfade.Standard().Konfig);
        if (konfig is null) return null;
        string? sid = null, name = null;
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            sid = id.User?.Value;
            name = id.Name;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException) { }
        if (Erlaubt(konfig, sid, name, args)) return null;
        try { Console.Error.WriteLine(Text); } catch (IOException) { }
        return Exit;
    }
}
