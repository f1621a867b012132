/*
 * Bundles a switch flag, a list of strings and a hint text.
 */
using System.Collections.Generic;

namespace FenvaRix;

/// <summary>
/// Record equality compares the list by reference, not by contents.
/// </summary>
public sealed record ProKindInfo(bool Eingeschaltet, List<string> Kinder, string Hinweis);
