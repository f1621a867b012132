namespace FenvaRix;

/// <summary>Ein lokales Konto, wie Setup es sieht.</summary>
public sealed record SetupKonto(string Name, string Sid, bool IstAdmin);

/// <summary>Ein eingerichteter Windows-Dienst.</summary>
public sealed record SetupDienst(string Name, bool Laeuft, string BinPfad);

/// <summary>Was Setup fuer den Dienst einrichtet.</summary>
public sealed record DienstDefinition(string Name, string Anzeige, string Beschreibung, string BinPfad,
    bool Automatisch, bool NeustartBeiFehler);

/// <summary>Eine Verknuepfung (.lnk).</summary>
public sealed record SetupVerknuepfung(string Pfad, string Ziel, string Argumente, string Arbeitsordner,
    string Beschreibung, string Symbol);
