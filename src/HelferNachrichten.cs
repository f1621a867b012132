using System.Collections.Generic;

namespace FenvaRix;

/// <summary>Momentaufnahme der Vordergrund-App für den Helfer.</summary>
public sealed record HelferMeldung(
    int Pid,
    WaechterProzess Vordergrund,
    long LeerlaufSekunden,
    List<WaechterProzess> Prozesse,
    string? Frage = null);

/// <summary>Eine Aktion des Dienstes für den Helfer.</summary>
public sealed record HelferAktion(
    string Art,
    string App,
    long RestSekunden = 0,
    string? Url = null,
    int Pid = 0,
    string? Grund = null,
    SperrMeldung? Meldung = null);
