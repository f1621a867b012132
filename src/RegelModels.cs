/*
 * Declares three immutable positional records that only carry values; being records, they compare
 * by value, and trailing parameters with defaults may be omitted at construction.
 */
using System.Collections.Generic;

namespace FenvaRix;

/// <summary>
/// Parameters after RestSekunden default to null or false, so six arguments suffice to build one.
/// </summary>
public sealed record SperrStatus(
	string App,
	bool Gesperrt,
	BlockReason Grund,
	bool NochEineMinuteMoeglich,
	bool AnfrageOffen,
	long RestSekunden,
	RequestStatus? AnfrageStatus = null,
	bool ZustimmungWirkt = false,

	WiederFrei? WiederFrei = null,

	SperrMeldung? Meldung = null);

/// <summary>
/// BudgetMinuten and AnfrageStatus are nullable yet have no default, so every construction must
/// pass them.
/// </summary>
public sealed record KindUebersicht(
	bool Regel,
	bool Gesperrt,
	BlockReason Grund,

	long RestSekunden,
	long GenutztSekunden,
	int? BudgetMinuten,

	bool AnfrageOffen,
	RequestStatus? AnfrageStatus,
	int ExtraMinuten = 0,
	bool ZustimmungWirkt = false,

	long AndereSekunden = 0,
	string? Name = null,
	KindFenster? Fenster = null,
	bool Zeitplan = false,
	WiederFrei? WiederFrei = null,
	IReadOnlyList<KindArt>? Arten = null,
	KindVerbindung? Verbindung = null,

	bool AnfrageVorgemerkt = false,
	long? EigeneSekunden = null,
	string? AndereStand = null,
	SperrMeldung? Meldung = null);

/// <summary>
/// Von and Bis stay plain strings; nothing here parses or checks them.
/// </summary>
public sealed record KindFenster(string Name, string Von, string Bis);
