/*
 * Declares Geraet, a sealed positional record whose instances compare by value.
 */
namespace FenvaRix;

/// <summary>
/// All four properties are init-only strings set through the constructor.
/// </summary>
public sealed record Geraet(string Id, string Name, string Typ, string ServerId);
