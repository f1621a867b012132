/*
 * Declares immutable positional records whose values are almost all preformatted strings, plus a
 * few flags. A generic wrapper pairs a read-only list of entries with a status text, a note and an
 * optional UTC timestamp.
 */
using System;
using System.Collections.Generic;

namespace FenvaRix
{
    public sealed record Action1UpdateSicht(string Name, string Kb, string Hersteller, string Schweregrad, bool Kritisch, string Veroeffentlicht, string Freigabe, string Cve, string SlaFrist);
    public sealed record Action1SchwachstelleSicht(string Cve, string Cvss, string CisaKev, bool Kritisch, string Veroeffentlicht, string Behebung, string Frist, IReadOnlyList<string> Software);
    /// <summary>
    /// StandUtc is nullable, so a list can carry a Stand text without any known timestamp.
    /// </summary>
    public sealed record Action1Liste<T>(string Stand, string Hinweis, DateTimeOffset? StandUtc, IReadOnlyList<T> Eintraege);
    public sealed record Action1Hinweis(string Art, string Text);
    public sealed record Action1AmpelSicht(string Ampel, string Text);
    public sealed record Action1Aktion(string Id, string Titel, string Status, string Grund, string Voraussetzung);
}
