namespace FenvaRix;

/// <summary>Aktueller Zustand beider Listen plus Pro-Kind-Meldung.</summary>
public sealed record ListenStand(string ServerName,
                                 string Revision,
                                 bool RegelnAktiv,
                                 int FremdeRegeln,
                                 List<ListenEintragAnzeige> Sperrliste,
                                 List<ListenEintragAnzeige> Freigabeliste,
                                 ProKindInfo ProKind,
                                 bool AblaufAktiv,
                                 string AblaufZustand,
                                 string Geltung,
                                 string Hinweis);

/// <summary>Eine einzelne Listenänderung oder der Ablauf.</summary>
public sealed record ListenAenderung(string Aktion,
                                     string? Art,
                                     string? Domain,
                                     string? Id = null,
                                     string? Kind = null,
                                     int? Dauer = null,
                                     string Revision = "",
                                     bool Bestaetigt = false);

/// <summary>Rückgabe einer Listenänderung: verifizierter Zustand plus Erfolgsmeldung.</summary>
public sealed record ListenErgebnis(bool Verifiziert, bool Geaendert, string Nachricht, ListenStand? Stand);
