namespace FenvaRix;

/// <summary>Ein Server mit Schutzstatus.</summary>
public sealed record Server(string Id, string Name, int Geraete, bool Kindersicherung, bool Erwachsene,
                     bool SafeSearch, bool YouTube, int GesperrteDienste, bool Schutz);
