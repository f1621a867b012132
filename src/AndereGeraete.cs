namespace FenvaRix;

/// <summary>Angabe der Nutzungszeit an anderen Geraeten fuer einen Nutzungstag.</summary>
public sealed record AndereGeraete(DateOnly Tag, long Sekunden, int Geraete);
