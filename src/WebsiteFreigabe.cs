/*
 * Records for one timed domain exclusion and a change outcome.
 */
namespace FenvaRix;

public sealed record WebsiteFreigabe(string Id, string Domain, DateTimeOffset Bis);
public sealed record WebsiteErgebnis(bool Verifiziert, bool Geaendert, string Revision);
