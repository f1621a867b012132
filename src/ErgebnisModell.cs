namespace FenvaRix;

/// <summary>Eine Prüfung im Cockpit.</summary>
/// <param name="Titel">Anzeigename der Prüfung im Cockpit.</param>
/// <param name="Ampel">Rot/Gelb/Grün-Ergebnis.</param>
/// <param name="Text">Erklärung oder Maßnahme in knapper Form.</param>
/// <param name="Pflicht">True, wenn die Prüfung in die Gesamtampel eingeht.</param>
/// <param name="Zeit">Zeitpunkt des Teilstands, falls vorhanden.</param>
public sealed record Pruefung(
    string Titel,
    Ampel Ampel,
    string Text,
    bool Pflicht = false,
    DateTimeOffset? Zeit = null);

/// <summary>Ein Kind oder elterliches Gerät mit seinen Prüfungen und der Tageszusammenfassung.</summary>
public sealed record KindStatus(
    string Name,
    Ampel Gesamt,
    string Zusammenfassung,
    List<Pruefung> Pruefungen,
    int? SperrenHeute = null,
    string? ZuletztAktiv = null);

/// <summary>Gesamtstatus des Cockpits.</summary>
public sealed record CockpitStatus(
    DateTimeOffset Zeit,
    bool Testmodus,
    Pruefung Server,
    List<KindStatus> Kinder,
    List<string> Hinweise,
    List<KindStatus>? Eltern = null);
