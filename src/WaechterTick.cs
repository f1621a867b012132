namespace FenvaRix;

/// <summary>
/// Steuerung des Wächters: Testmodus, Beschränkung auf einen Prozess und das überwachte Kind.
/// </summary>
public sealed record WaechterOptionen(
    bool Testmodus,
    string? NurProzess,
    string KindId = "kind");

/// <summary>
/// Ergebnis eines Wach-Ticks des <see cref="IWaechterSystem"/>.
/// </summary>
public sealed record WaechterTick(
    DateTimeOffset Zeit,
    bool Manipuliert,
    bool Offline,
    bool Aktiv,
    string? App,
    UsageDecision? Entscheidung,
    IReadOnlyList<string> Beendet);
