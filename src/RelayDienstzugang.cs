/*
 * Checks, stores and verifies the relay cockpit service token. RelayDienstzugang holds the format
 * check and the user-facing message texts. TresorDienstzugang keeps the token through Secrets
 * under a fixed target, and SpeicherDienstzugang is an in-memory variant behind a lock.
 * RelayElternCli reads the token either from hidden console input or from the store, has the relay
 * test it, and prints the rated result. In setup mode it stores the token only after the relay
 * answers Ok.
 */
using System.Text.RegularExpressions;

namespace FenvaRix;

public static partial class RelayDienstzugang
{
    public const string TresorZiel = "VISINCLOUD.Relay.Cockpit";
    public const string TresorBenutzer = "VISINCLOUD-Cockpit";
    public const string HinweisUebergang = "Übergang - bitte Dienstzugang einrichten";
    public const string HinweisUngueltig = "Dienstzugang ungültig (vom Relay abgelehnt: widerrufen oder unbekannt). Bitte im Eltern-Web als Superadmin einen neuen Cockpit-Dienstzugang ausstellen und im Cockpit unter Superadmin › Relay-Dienstzugang hinterlegen. Kein Rückfall auf das Familienpasswort.";
    public const string HinweisFormat = "Dienstzugang ungültig: Der Eintrag VISINCLOUD.Relay.Cockpit hat nicht das Format vct_… Bitte im Cockpit unter Superadmin › Relay-Dienstzugang neu hinterlegen.";
    public const string HinweisNurSuperadmin = "Gerät entfernen ist mit dem Cockpit-Dienstzugang nicht erlaubt (Relay: nur Superadmin). Bitte im Eltern-Web als Superadmin entfernen.";
    public const string HinweisLegacyAus = "Der Familienpasswort-Login ist im Relay abgeschaltet. Bitte Dienstzugang einrichten (Superadmin › Relay-Dienstzugang).";

    /// <summary>
    /// The pattern is "vct_" followed by exactly 43 letters, digits, underscores or hyphens. It is
    /// anchored with \A and \z, so a trailing newline also fails.
    /// </summary>
    [GeneratedRegex(@"\Avct_[A-Za-z0-9_-]{43}\z")]
    private static partial Regex Muster();

    /// <summary>
    /// 47 is "vct_" (4) plus 43. Null fails before the regex runs.
    /// </summary>
    public static bool IstFormat(string token) => token != null && token.Length == 47 && Muster().IsMatch(token);
}

public sealed class TresorDienstzugang(string ziel = RelayDienstzugang.TresorZiel) : IDienstzugangSpeicher
{
    public string Ziel { get; } = ziel;
    /// <summary>
    /// Off Windows this returns null, which Run reports as no token in the store.
    /// </summary>
    public string? Lesen() => OperatingSystem.IsWindows() ? Secrets.ReadWithUser(Ziel)?.Item2 : null;

    public void Schreiben(string token)
    {
        // Rejects a wrong format before anything is written.
        if (!RelayDienstzugang.IstFormat(token)) throw new ArgumentException("Dienstzugang hat nicht das Format vct_…");
        Secrets.Write(Ziel, RelayDienstzugang.TresorBenutzer, token);
    }

    /// <summary>
    /// Off Windows this returns false without calling Secrets.
    /// </summary>
    public bool Loeschen() => OperatingSystem.IsWindows() && Secrets.Delete(Ziel);
}

/// <summary>Variante des Tresors im Speicher.</summary>
public sealed class SpeicherDienstzugang(string? start = null) : IDienstzugangSpeicher
{
    private readonly Lock sync = new();
    private string? token = start;
    public string? Lesen() { lock (sync) return token; }
    public void Schreiben(string t) { lock (sync) token = t; }
    /// <summary>
    /// Reports whether a token existed before clearing it.
    /// </summary>
    public bool Loeschen() { lock (sync) { var vorhanden = token != null; token = null; return vorhanden; } }
}

public sealed record DienstzugangTest(DienstzugangErgebnis Ergebnis, string? Akteur = null, string? FamilyId = null, int? RetryAfter = null);

public static class RelayElternCli
{
    /// <summary>
    /// Returns the argument after flag n, or null if the flag is missing or is the last argument.
    /// </summary>
    private static string? Arg(string[] a, string n) { var i = Array.IndexOf(a, n); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }

    /// <summary>
    /// <c>--relay-eltern-einrichten</c>: der Cockpit-Dienstzugang wird verdeckt eingegeben, beim Relay
    /// geprueft und nur bei Rolle cockpit im Windows-Tresor hinterlegt. <c>--relay-eltern-pruefen</c>:
    /// der hinterlegte Dienstzugang wird erneut geprueft. Rueckgabe: 0 ok, 1 nicht ok, 2 Aufruf.
    /// </summary>
    public static async Task<int> Run(string[] args)
    {
        Uri relay;
        // Pruefen signals a bad endpoint with ArgumentException, which becomes exit code 2.
        try { relay = RelayEndpoint.Pruefen(Arg(args, "--relay") ?? RelayEndpoint.Live, args.Contains("--relay-test-loopback")); }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
        var tresor = new TresorDienstzugang();
        bool einrichten = args.Contains("--relay-eltern-einrichten");
        // Verdeckt never returns null, so the null case below only comes from an empty store.
        string? token = einrichten ? Verdeckt("Cockpit-Dienstzugang (vct_…, Eingabe verdeckt): ").Trim() : tresor.Lesen();
        if (token is null)
        {
            Console.Error.WriteLine($"Kein Dienstzugang im Tresor ({tresor.Ziel}). Einrichten mit --relay-eltern-einrichten.");
            return 1;
        }
        // The credential callback yields an empty pair, so only the given token is tested.
        var test = await new VorschauHost.FamilyRelay(relay, () => ("", ""), "Befehlszeile").DienstzugangTesten(token, CancellationToken.None);
        var (text, _, _) = CockpitSuperadmin.Bewerten(test);
        Console.WriteLine(text);
        // Any result other than Ok exits with 1 before the store is written, so setup never keeps
        // a rejected token.
        if (test.Ergebnis != DienstzugangErgebnis.Ok) return 1;
        if (einrichten)
        {
            tresor.Schreiben(token);
            Console.WriteLine($"Im Windows-Tresor hinterlegt ({tresor.Ziel}).");
        }
        return 0;
    }

    private static string Verdeckt(string prompt)
    {
        Console.Write(prompt);
        var sb = new System.Text.StringBuilder();
        // Keys are not echoed. Backspace drops the last character, other control keys are ignored,
        // and Enter ends input.
        while (true) { var k = Console.ReadKey(intercept: true); if (k.Key == ConsoleKey.Enter) break; if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; } if (!char.IsControl(k.KeyChar)) sb.Append(k.KeyChar); }
        Console.WriteLine();
        return sb.ToString();
    }
}
