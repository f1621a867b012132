/*
 * Immutable record bundling seven hardware properties, each kept as a string.
 */
namespace FenvaRix;

public sealed record Action1Hardware(
    string Hersteller,
    string Cpu,
    string CpuKerne,
    string Ram,
    string Datentraeger,
    string Grafik,
    string Architektur);
