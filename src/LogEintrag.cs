namespace FenvaRix;

/// <summary>Ein Eintrag im Protokoll.</summary>
public sealed record LogEintrag(DateTimeOffset Zeit, string Domain, string Status, string Kategorie);
