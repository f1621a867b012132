namespace FenvaRix;

/// <summary>Ist-Zustand eines einzelnen Schalters.</summary>
public sealed record SchutzSchalter(string Feld, string Titel, bool Ist);

/// <summary>Eine Zeile im Zeitplan-Raster: pro Tag ja/nein + Pausen-Zeiten.</summary>
public sealed record ZeitplanTag(string Tag, bool? Aktiv, List<string> Pausen);

/// <summary>Der Zeitplan, wie er der Oberfläche angezeigt wird.</summary>
public sealed record ZeitplanAnzeige(bool Lesbar, List<ZeitplanTag> Tage, string Hinweis);

/// <summary>Zustand der Server-Kategorien.</summary>
public sealed record KategorienInfo(bool Verfuegbar, string Hinweis);

/// <summary>Gesamtstand der Kinderschutz-Ansicht.</summary>
public sealed record KinderschutzStand(
    string ServerName,
    string Revision,
    bool Hauptschalter,
    List<SchutzSchalter> Schalter,
    ZeitplanAnzeige Zeitplan,
    KategorienInfo Kategorien,
    string Geltung,
    bool BestaetigungNoetig,
    string Hinweis);

/// <summary>Eine gewünschte Änderung an einem Schalter.</summary>
public sealed record SchalterAenderung(string Feld, bool? Wert, string Revision, bool Bestaetigung = false);
