/*
 * Pairs a Domain string with an int Anzahl and a string Grund as one immutable value.
 */
namespace FenvaRix;

/// <summary>
/// Being a record, two instances are equal when all three values match.
/// </summary>
public sealed record TopDomain(string Domain, int Anzahl, string Grund);
