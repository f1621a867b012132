using System;

namespace FenvaRix;

/// <summary>
/// Anzeigefassung eines Regeltexts.
/// </summary>
public sealed record ListenEintrag(string? Id, ListenArt Art, string Domain, string? Kind = null, DateTimeOffset? Bis = null);

/// <summary>
/// Anzeigezeile mit Geltung. „Regel" ist der genaue Regeltext.
/// </summary>
public sealed record ListenEintragAnzeige(string Id, string Art, string Domain, string Geltung, string Kind, DateTimeOffset? Bis, string Regel);
