/*
 * Positional records describe local accounts (name, role, salt, hash, iteration count) and group
 * them in a container with a schema number.
 */
using System.Collections.Generic;

namespace FenvaRix;

/// <summary>Ein lokales Konto.</summary>
internal sealed record CockpitKonto(string Name, string Rolle, string Salt, string Hash, int Iterationen);

/// <summary>
/// Pairs a schema number with a mutable list of accounts.
/// </summary>
internal sealed record CockpitKontenDatei(int Schema, List<CockpitKonto> Konten);
