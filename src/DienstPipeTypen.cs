namespace FenvaRix;

/// <summary>Antwort des Dienstes auf eine Meldung oder Frage des Helfers (eine JSON-Zeile ueber die Pipe).</summary>
public sealed record DienstAntwort(bool Angenommen, string? Fehler, List<HelferAktion>? Aktionen);

/// <summary>Zustand des Dienstes nach einem Takt (dienst-status.json).</summary>
public sealed record DienstStatus(string Zustand, DateTimeOffset Zeit, int? Sitzung,
    DateTimeOffset? LetzteHelferMeldung, long UnueberwachtSekundenHeute, int RegelVersion, bool Offline);

/// <summary>Was der Helferschutz zuletzt festgestellt hat: Zustand ok/verzug/fehlt/kein-kind und Tageszaehler.</summary>
public sealed record HelferSchutzStatus(string Zustand, DateTimeOffset? FehltSeit, int Luecken,
    long LueckeSekundenHeute, int NeustartsHeute, DateTimeOffset? LetzteLuecke, string? StartFehler);

/// <summary>Eine Windows-Sitzung; BenutzerSid ist null, wenn niemand angemeldet ist.</summary>
public sealed record WtsSitzung(int Id, string? BenutzerSid, bool Aktiv, bool Gesperrt = false);
