using System.ComponentModel;
using System.Runtime.Versioning;

namespace FenvaRix;

/// <summary>
/// Der Einstieg "Website anfragen" des Kindes: fragt den Waechter-Dienst ueber seine Pipe nach
/// der Seite <c>website-seite</c>, prueft die Antwort und oeffnet nur die Adresse der Sperrseite
/// (<c>http://127.0.0.1:&lt;port&gt;/s/&lt;64 hex&gt;/web</c>). Geschwister von <see cref="KinderEinstieg"/>.
/// </summary>
public static class WebsiteEinstieg
{
    /// <summary>Die Frage an den Waechter (<c>HelferAktion.Art</c>).</summary>
    public const string Frage = "website-seite";

    public const string Titel = "Website anfragen";

    public const string TextKeinWaechter =
        $"Der {KinderEinstieg.Titel} Wächter antwortet gerade nicht. Darum kann " +
        $"\"{Titel}\" nicht geöffnet werden.\n\nBitte später noch einmal versuchen oder " +
        "den PC neu starten. Hilft das nicht, sag deinen Eltern Bescheid.";

    public const string TextNichtKind =
        $"\"{Titel}\" ist nur im Kinderkonto eingerichtet, für das {KinderEinstieg.Titel} " +
        "installiert wurde.";

    public const string TextKeineSeite =
        $"Die Seite \"{Titel}\" ist gerade nicht verfügbar. Bitte in einer Minute " +
        "noch einmal versuchen.";

    /// <summary>Das Ergebnis der Frage: Code wie bei <see cref="KinderEinstieg"/>, die
    /// gepruefte Adresse nur bei 0, sonst die Meldung fuer das Kind.</summary>
    public sealed record Antwort(int Code, string? Url, string? Meldung);

    /// <summary>Nur die eigene Adresse: eine gueltige Wurzel mit genau "<c>web</c>" dahinter.</summary>
    public static bool AdresseGueltig(string? url)
    {
        string? wurzel = KinderFensterAdresse.Wurzel(url!);
        return wurzel is not null && url == wurzel + "web";
    }

    /// <summary>Die Meldung an den Waechter, die nach der Seite fragt, ohne Prozessliste.</summary>
    public static HelferMeldung Anfrage() => new(Environment.ProcessId, null, 0L, null, Frage);

    /// <summary>Fragt den Waechter und prueft seine Antwort.</summary>
    public static Antwort Ermitteln(IDienstVerbindung dienst)
    {
        DienstAntwort? a = dienst.Senden(Anfrage());
        if (a is null) return new(KinderEinstieg.KeinWaechter, null, TextKeinWaechter);
        if (!a.Angenommen)
            return a.Fehler == "Sitzung gehoert nicht zum Kinderkonto"
                ? new(KinderEinstieg.NichtKind, null, TextNichtKind)
                : new(KinderEinstieg.KeineSeite, null, TextKeineSeite);
        string? ziel = a.Aktionen?.FirstOrDefault(x => x?.Art == Frage)?.Url;
        return AdresseGueltig(ziel)
            ? new(KinderEinstieg.Ok, ziel, null)
            : new(KinderEinstieg.KeineSeite, null, TextKeineSeite);
    }

    /// <summary>Oeffnet die gepruefte Seite; sonst wird der passende Text gemeldet und sein Code
    /// geliefert. Scheitert der Browser, nennt die Meldung die Adresse zum Selbst-Oeffnen.</summary>
    public static int Ausfuehren(IDienstVerbindung dienst, IFensterOeffner fenster, Action<string> melden)
    {
        Antwort a = Ermitteln(dienst);
        if (a.Code != KinderEinstieg.Ok) { melden(a.Meldung!); return a.Code; }
        try { fenster.Oeffnen(a.Url!); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException
            or FileNotFoundException or ArgumentException)
        {
            melden($"Der Browser konnte \"{Titel}\" nicht öffnen. Bitte im Browser diese Adresse öffnen: {a.Url}");
            return KinderEinstieg.OeffnenFehlgeschlagen;
        }
        return KinderEinstieg.Ok;
    }

    /// <summary>Der Einstieg der EXE (<c>--website-anfragen</c>): fragt den Dienst in Sitzung 0 und
    /// oeffnet den Standardbrowser; Meldungen gehen auf die Konsole.</summary>
    [SupportedOSPlatform("windows")]
    public static int Starten()
        => Ausfuehren(new PipeDienstVerbindung(WaechterDienstNamen.Pipe, s => s == 0, TimeSpan.FromSeconds(5)),
            new StandardBrowser(), Console.WriteLine);
}

/// <summary>Oeffnet die Sperrseite "Website anfragen" im Standardbrowser, nie eine andere Adresse.</summary>
public sealed class StandardBrowser : IFensterOeffner
{
    public void Oeffnen(string url)
    {
        if (!WebsiteEinstieg.AdresseGueltig(url))
            throw new ArgumentException("Nur die lokale Seite \"Website anfragen\" darf geöffnet werden.", nameof(url));
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}
