using System.Text.Json;

namespace FenvaRix;

/// <summary>Zuletzt empfangener Relay-Bericht mit Empfangszeitpunkt.</summary>
public sealed record RelaySchutz(DateTimeOffset? ReceivedAt, JsonElement? Report);
