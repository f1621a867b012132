/*
 * Immutable record of an assignment: kind, name and a cockpit-device flag.
 */
namespace FenvaRix;

public sealed record Action1Zuordnung(
    string Art,
    string Name,
    bool CockpitGeraet);
