/*
 * Nullable counts and status texts, so a missing count differs from zero.
 */
namespace FenvaRix;

public sealed record Action1Zusammenfassung(
    long? UpdatesKritisch,
    long? UpdatesSonstige,
    long? SchwachstellenKritisch,
    long? SchwachstellenSonstige,
    string? UpdateStatus,
    string? SchwachstellenStatus);
