namespace FenvaRix;

/// <summary>
/// <para>ES: Vista comprimida de un fragmento visible; no modifica el registro.</para>
/// <para>DE: Komprimierte Anzeige eines sichtbaren Zeitabschnitts ohne Eingriff in den Bestand.</para>
/// </summary>
public sealed record KindPlanFenster(string Name, string Von, string Bis, bool UeberMitternacht, IReadOnlyList<string> Arten, bool Erlaubt, string? Art = null, string? WirkVon = null, string? WirkBis = null, bool Entfaellt = false);

/// <summary>
/// <para>ES: Intervalo con comienzo, fin y marca de paso por la medianoche.</para>
/// <para>DE: Zeitspanne mit Beginn, Ende und Kennzeichen für das Überschreiten von Mitternacht.</para>
/// </summary>
public sealed record KindPlanZeit(string Von, string Bis, bool UeberMitternacht);

/// <summary>
/// <para>ES: Tramo enlazado a una actividad.</para>
/// <para>DE: Mit einer Aktivität verbundener Zeitabschnitt.</para>
/// </summary>
public sealed record KindPlanAbschnitt(string Von, string Bis, string Art);
