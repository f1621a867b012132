namespace FenvaRix;

/// <summary>
/// Was gemeldet werden kann - eine feste Liste.
/// </summary>
public enum EreignisArt { Test, AmpelRot, WaechterOffline, WebsiteAnfrage, FreigabeAbgelaufen, SicherungFehler, Action1Kritisch }

/// <summary>
/// Kennung, Titel und Beschreibung je Ereignisart für die Einstellungen. Feststehende Texte.
/// </summary>
public static class EreignisArten
{
    /// <summary>
    /// Every value without its own case, including Test, maps to "test".
    /// </summary>
    public static string Id(EreignisArt a) => a switch
    {
        EreignisArt.AmpelRot => "ampel-rot",
        EreignisArt.WaechterOffline => "waechter-offline",
        EreignisArt.WebsiteAnfrage => "website-anfrage",
        EreignisArt.FreigabeAbgelaufen => "freigabe-abgelaufen",
        EreignisArt.SicherungFehler => "sicherung-fehler",
        EreignisArt.Action1Kritisch => "action1-kritisch",
        _ => "test",
    };

    /// <summary>
    /// Test falls to the default title.
    /// </summary>
    public static string Titel(EreignisArt a) => a switch
    {
        EreignisArt.AmpelRot => "Schutzampel eines Kindes wird rot",
        EreignisArt.WaechterOffline => "Wächter/Gerät länger als 60 Minuten offline",
        EreignisArt.WebsiteAnfrage => "Neue Website-Anfrage eines Kindes",
        EreignisArt.FreigabeAbgelaufen => "Befristete Website-Freigabe abgelaufen",
        EreignisArt.SicherungFehler => "Datensicherung oder Integritätsprüfung fehlgeschlagen",
        EreignisArt.Action1Kritisch => "Action1: kritisches Update offen",
        _ => "Testnachricht",
    };

    /// <summary>
    /// Test has no entry in the settings and gets an empty description.
    /// </summary>
    public static string Beschreibung(EreignisArt a) => a switch
    {
        EreignisArt.AmpelRot => "Rot, mit Grund. Kommt auch nachts. Einmal „wieder grün“, sobald die Ampel grün ist.",
        EreignisArt.WaechterOffline => "Kein Lebenszeichen über das Relay. Einmal „wieder online“, sobald es sich meldet.",
        EreignisArt.WebsiteAnfrage => "Nur „<Kind> fragt eine Website an – im Eltern-Web entscheiden.“ Die Domain wird nur mit dem Schalter oben mitgeschickt.",
        EreignisArt.FreigabeAbgelaufen => "Je Freigabe einmal, ohne Domain.",
        EreignisArt.SicherungFehler => "Rot. Details nur im Cockpit-Log.",
        EreignisArt.Action1Kritisch => "Kritische fehlende Updates je Familiengerät (Zuordnung per Seriennummer), aus dem letzten Action1-Stand. Einmal „keine kritischen Updates mehr“.",
        _ => "",
    };

    /// <summary>
    /// Only the switchable kinds are searched, so "test" never parses. On failure art is set to
    /// Test and false is returned.
    /// </summary>
    public static bool TryParse(string id, out EreignisArt art)
    {
        foreach (var a in Schaltbar) if (Id(a) == id) { art = a; return true; }
        art = EreignisArt.Test;
        return false;
    }

    /// <summary>Die schaltbaren Arten; die Prüfmeldung nicht.</summary>
    public static readonly EreignisArt[] Schaltbar =
    [
        EreignisArt.AmpelRot, EreignisArt.WaechterOffline, EreignisArt.WebsiteAnfrage,
        EreignisArt.FreigabeAbgelaufen, EreignisArt.SicherungFehler, EreignisArt.Action1Kritisch,
    ];
}

/// <summary>Ein zu meldendes Ereignis mit Art, Schlüssel, Farbe und Nachrichtentext.</summary>
public sealed record Ereignis(EreignisArt Art, string Schluessel, bool Rot, string Text, bool Einmalig = false);

/// <summary>Erholungszeile eines einmaligen Ereignisses.</summary>
public sealed record Erholung(EreignisArt Art, string Schluessel, string Text);

/// <summary>
/// Ergebnis des Meldevorgangs.
/// </summary>
public sealed record MeldeErgebnis(string Ergebnis);

/// <summary>
/// Ergebnis einer Nachricht. Der Code ist fest (ok/token-fehlt/token-format/chat-format/
/// gesperrt/api/429/http-NNN/netz).
/// </summary>
public sealed record SendeErgebnis(bool Ok, string Code, int Versuche);

/// <summary>Ersatz ohne eingerichteten Bot: sendet nie und meldet "token-fehlt".</summary>
public sealed class KeinTelegram : ITelegramSender
{
    /// <summary>
    /// Without a bot nothing is ever sent, so there is no block either.
    /// </summary>
    public bool Eingerichtet => false;
    /// <summary>
    /// default is the earliest possible time, so any current time is already past it.
    /// </summary>
    public System.DateTimeOffset GesperrtBis => default;
    public System.Threading.Tasks.Task<SendeErgebnis> Senden(string chatId, string text, System.Threading.CancellationToken ct)
        => System.Threading.Tasks.Task.FromResult(new SendeErgebnis(false, "token-fehlt", 0));
}

/// <summary>Versand einer Nachricht über einen Bot.</summary>
public interface ITelegramSender
{
    /// <summary>Ob ein Bot eingerichtet ist (gültiges Token-Format).</summary>
    bool Eingerichtet { get; }

    /// <summary>
    /// Bis wann der Bot nach einem 429 nicht senden darf.
    /// </summary>
    System.DateTimeOffset GesperrtBis { get; }

    /// <summary>Die Nachricht senden.</summary>
    System.Threading.Tasks.Task<SendeErgebnis> Senden(string chatId, string text, System.Threading.CancellationToken ct);
}
