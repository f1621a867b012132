/*
 * Collects the fixed limits and timings that the update chain shares: byte caps for the manifest
 * and the installer, a cap on download attempts, and the check, jitter, lockout, pause, window and
 * partial-file-age durations.
 */
namespace FenvaRix;

/// <summary>Feste Adressen, Grenzen und Zeiten der Update-Kette.</summary>
public static class UpdateKonstanten
{
    public const string Host = "taltavo.tech";
    public const string StandardManifest = "https://taltavo.tech/updates/waechter.json";
    public const string UrlBasis = "https://taltavo.tech/updates/";
    public const int MaxManifestBytes = 8192;
    public const long MaxGroesse = 536_870_912L;
    public const int MaxDownloadVersuche = 6;
    /// <summary>
    /// The trailing newline is part of the value, so removing it changes every byte sequence built
    /// from this constant.
    /// </summary>
    public const string Domaene = "VELVERIO-Waechter-Update-v1\n";
    public static readonly TimeSpan Intervall = TimeSpan.FromHours(6);
    public static readonly TimeSpan MaxJitter = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan VersuchSperre = TimeSpan.FromHours(6);
    public static readonly TimeSpan DownloadPause = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan DownloadFenster = TimeSpan.FromHours(24);
    public static readonly TimeSpan TeilDateiMaxAlter = TimeSpan.FromHours(24);
}
