/*
 * Declares a positional record of three strings: Akteur, Aktion and Ziel.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
namespace FenvaRix;

public sealed record AdGuardAudit(string Akteur, string Aktion, string Ziel);
