/*
 * Holds one message string as an immutable record with value-based equality.
 */
namespace FenvaRix;

public sealed record AgentMeldung(string Nachricht);
