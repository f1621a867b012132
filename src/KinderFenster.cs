using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Web.WebView2.Core;

namespace FenvaRix;

/// <summary>
/// Der Start des Kinderfensters: die Pruefung des Aufrufs, die Entscheidung am Dienst
/// und ob ueberhaupt ein Fenster gezeigt wird.
/// </summary>
public static class KinderFensterStart
{
    // Die Ergebnisse als Prozesscodes.
    public const int Ok = 0;
    /// <summary>
    /// Codes 6 and 7 here overlap with the codes of KinderEinstieg, so the meaning of a code
    /// depends on which entry produced it.
    /// </summary>
    public const int Aufruf = 2;
    public const int DienstFehlt = 6;
    public const int Fremd = 7;

    /// <summary>
    /// Fuehrt <paramref name="frage" /> auf dem Threadpool aus und wartet synchron mit
    /// <c>GetAwaiter().GetResult()</c> auf das Ergebnis, ohne einen Kontext des
    /// aufrufenden Fadens mitzunehmen.
    /// </summary>
    public static T OhneFensterKontext<T>(Func<T> frage)
    {
        // Running on the thread pool means an await inside the function does not try to resume on
        // the calling thread's context, which would deadlock when the caller blocks on a window
        // thread.
        return Task.Run(frage).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Folgert aus dem Aufruf und dem Dienst, was zu tun ist. Die Wurzel kommt als
    /// Funktion; was am Ende offen steht, wird gemeldet statt geworfen.
    /// </summary>
    public static Ergebnis Entscheiden(string[] args, string schalter, Func<string?> dienstWurzel)
    {
        // The address is checked for shape before the service is asked, so a malformed call never
        // reaches the service and always ends with code 2, even when the service is down.
        if (args.Length < 2 || args[0] != schalter || KinderFensterAdresse.Wurzel(args[1]) is null)
            return new Ergebnis(Aufruf, null, null, "aufruf");
        // Die Zieladresse wird erst nach einer Antwort des Dienstes geglaubt.
        string? wurzel = dienstWurzel();
        if (wurzel is null) return new Ergebnis(DienstFehlt, null, null, "dienst-nicht-erreichbar");
        // The address is accepted only after it has been matched against the root the service
        // itself reported; a well-formed local address the service did not name ends with code 7.
        string? ziel = KinderFensterAdresse.Freigegeben(args[1], wurzel);
        if (ziel is null) return new Ergebnis(Fremd, null, null, "adresse-nicht-vom-dienst");
        return new Ergebnis(Ok, args[1], ziel, "ok");
    }

    /// <param name="Code">0 = ok, sonst der Grund, warum kein Fenster kommt.</param>
    /// <param name="Url">Die geprueft freigegebene Adresse; Angabe nur bei 0.</param>
    /// <param name="Wurzel">Die freigegebene Adresse aus der Wurzel des Dienstes; Angabe nur bei 0.</param>
    /// <param name="Grund">Der Grund als kurzer Schluessel.</param>
    public sealed record Ergebnis(int Code, string? Url, string? Wurzel, string Grund);
}

/// <summary>
/// Der Einstieg des Kindes: die Frage nach der Kindseite an den Waechter, die Pruefung
/// der Antwort und das Oeffnen des Fensters. Verbindung, Oeffner und Meldung kommen
/// von aussen.
/// </summary>
public static class KinderEinstieg
{
    /// <summary>Der Befehlszeilenschalter des Einstiegs.</summary>
    public const string Schalter = "--bildschirmzeit";

    /// <summary>Die Handlung, die Kindseite zu entdecken (<c>HelferAktion.Art</c>).</summary>
    public const string Frage = "kind-seite";

    /// <summary>Der angezeigte Titel.</summary>
    public const string Titel = "FamilyGuard";

    /// <summary>Der Dateiname der Verknuepfung.</summary>
    public const string VerknuepfungDatei = "FamilyGuard.lnk";

    /// <summary>Der Beschreibungstext der Verknuepfung.</summary>
    public const string Beschreibung = $"{Titel}: deine Zeit, dein Zeitplan, " +
        "Programme und Webseiten anfragen";

    /// <summary>Die Ergebnisse als Prozesscodes 0 und 3 bis 6.</summary>
    public const int Ok = 0;
    /// <summary>
    /// 6 is also KinderFensterStart.DienstFehlt, with a different meaning.
    /// </summary>
    public const int KeinWaechter = 3;
    public const int NichtKind = 4;
    public const int KeineSeite = 5;
    public const int OeffnenFehlgeschlagen = 6;

    /// <summary>Die Meldung, wenn der Waechter nicht antwortet.</summary>
    public const string TextKeinWaechter =
        $"Der {Titel} Wächter antwortet gerade nicht. Darum kann " +
        $"\"{Titel}\" nicht geöffnet werden.\n\nBitte später noch einmal versuchen oder " +
        "den PC neu starten. Hilft das nicht, sag deinen Eltern Bescheid.";

    /// <summary>Die Meldung, wenn das Konto kein Kinderkonto ist.</summary>
    public const string TextNichtKind =
        $"\"{Titel}\" ist nur im Kinderkonto eingerichtet, für das {Titel} " +
        "installiert wurde.";

    /// <summary>Die Meldung, wenn der Waechter keine Seite bereithält.</summary>
    public const string TextKeineSeite =
        $"Die Seite \"{Titel}\" ist gerade nicht verfügbar. Bitte in einer Minute " +
        "noch einmal versuchen.";

    /// <summary>Die Meldung, wenn das Fenster selbst nicht hochkommt.</summary>
    public const string TextOeffnenFehlgeschlagen =
        $"Das Fenster \"{Titel}\" konnte nicht geöffnet werden. Bitte sag " +
        "deinen Eltern Bescheid.";

    /// <summary>Gilt eine Adresse als die des Einstiegs: eine gueltige Wurzel mit genau
    /// "<c>kind</c>" dahinter?</summary>
    public static bool AdresseGueltig(string? url)
    {
        string? wurzel = KinderFensterAdresse.Wurzel(url);
        // Exact equality rules out anything after "kind", such as a query, a fragment or a deeper
        // path, so only the one entry page passes.
        return wurzel is not null && url == wurzel + "kind";
    }

    /// <summary>Die Meldung an den Waechter, die nach der Kindseite fragt.</summary>
    public static HelferMeldung Anfrage()
    {
        return new HelferMeldung(Environment.ProcessId, null, 0L, null, Frage);
    }

    /// <summary>Fragt den Waechter nach der Kindseite und liefert deren Wurzel, oder
    /// <c>null</c>, wenn er nicht antwortet, ablehnt oder keine gueltige Seite nennt.</summary>
    public static string? DienstWurzel(IDienstVerbindung dienst)
    {
        DienstAntwort? a = dienst.Senden(Anfrage());
        if (a is null || !a.Angenommen) return null;
        // Only the first action of kind "kind-seite" counts; null entries and a missing action
        // list both yield null, which then fails the address check.
        string? ziel = a.Aktionen?.FirstOrDefault(x => x?.Art == Frage)?.Url;
        if (!AdresseGueltig(ziel)) return null;
        return KinderFensterAdresse.Wurzel(ziel);
    }

    /// <summary>
    /// Oeffnet <paramref name="fenster" /> mit der geprueften Kindseite. Antwortet der
    /// Waechter nicht, lehnt er ab, nennt er keine gueltige Seite oder scheitert das
    /// Oeffnen, wird der passende Text gemeldet und der zugehoerige Code geliefert.
    /// </summary>
    public static int Ausfuehren(IDienstVerbindung dienst, IFensterOeffner fenster,
        Action<string> melden)
    {
        // The request is sent again here, independently of DienstWurzel, so this path decides on
        // its own fresh answer.
        DienstAntwort? a = dienst.Senden(Anfrage());
        if (a is null) { melden(TextKeinWaechter); return KeinWaechter; }
        if (!a.Angenommen)
        {
            // Only this exact error text from the guard counts as "not a child account"; any other
            // refusal is reported as a missing page, so a reworded text on the service side
            // silently changes the exit code to 5.
            if (a.Fehler == "Sitzung gehoert nicht zum Kinderkonto")
            { melden(TextNichtKind); return NichtKind; }
            melden(TextKeineSeite); return KeineSeite;
        }
        string? ziel = a.Aktionen?.FirstOrDefault(x => x?.Art == Frage)?.Url;
        if (!AdresseGueltig(ziel))
        {
            melden(TextKeineSeite);
            return KeineSeite;
        }
        // The address is not null here because AdresseGueltig rejects null.
        try { fenster.Oeffnen(ziel!); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException
            or FileNotFoundException or ArgumentException)
        {
            melden(TextOeffnenFehlgeschlagen);
            return OeffnenFehlgeschlagen;
        }
        return Ok;
    }
}

/// <summary>
/// Oeffnet das Kinderfenster als eigenen Prozess der Programmdatei. Ohne
/// WebView2-Laufzeit gibt es kein Fenster dieser Art.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class KinderFensterOeffner(string exe, bool selbstbild = false) : IFensterOeffner
{
    /// <summary>Ist eine WebView2-Laufzeit vorhanden? Nur der Erfolg von
    /// <c>GetAvailableBrowserVersionString</c> zaehlt.</summary>
    public static bool Verfuegbar()
    {
        try
        {
            // An empty version string counts as no runtime, just like the listed load failures.
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
        }
        catch (Exception e) when (e is WebView2RuntimeNotFoundException or DllNotFoundException
            or COMException or FileNotFoundException or BadImageFormatException)
        {
            return false;
        }
    }

    /// <summary>Die Startangaben des Kinderfensters, ohne Shell und ohne
    /// Konsolenfenster.</summary>
    public ProcessStartInfo Info(string url)
    {
        // Der Waechter oeffnet einzig seine eigenen Seiten.
        if (KinderFensterAdresse.Wurzel(url) is null)
            throw new ArgumentException(
                "Nur die lokalen Seiten des Waechters duerfen geoeffnet werden.",
                nameof(url));
        // With no shell, the address goes to the program only as an argument and is never resolved
        // as a file or link; ArgumentList passes it as a single argument even when it contains
        // spaces.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("--kinderfenster");
        psi.ArgumentList.Add(url);
        // The extra switch comes after the address, so the address always stays the second
        // argument.
        if (selbstbild)
            psi.ArgumentList.Add("--selbstbild");
        return psi;
    }

    /// <summary>Startet das Fenster, ohne auf dessen Ende zu warten, und schliesst
    /// gleich das Process-Handle.</summary>
    public void Oeffnen(string url)
    {
        // The handle is disposed at once; the child window keeps running, and its exit code is
        // never read.
        using (Process.Start(Info(url))) { }
    }
}
