using System.Security.Cryptography;

namespace FenvaRix;

/// <summary>
/// Ein Update wurde abgelehnt; die Nachricht nennt den Grund.
/// </summary>
public sealed class UpdateAbgelehnt(string grund) : Exception(grund);

/// <summary>
/// Das Manifest eines Updates: welche Version unter welcher Adresse mit welchem Fingerabdruck und welcher Groesse liegt, und die Signatur dazu.
/// </summary>
/// <param name="Version">Zielversion</param>
/// <param name="Url">Adresse des Installers</param>
/// <param name="Sha256">SHA-256-Fingerabdruck</param>
/// <param name="Groesse">Groesse in Bytes</param>
/// <param name="Signatur">Signatur ueber die kanonischen Manifestbytes</param>
public sealed record UpdateManifest(string Version, string Url, string Sha256, long Groesse, byte[] Signatur)
{
    /// <summary>
    /// Die signierten Bytes in kanonischer Form.
    /// </summary>
    public byte[] SignierteBytes() => UpdateManifestFormat.Kanonisch(Version, Url, Sha256, Groesse);
}
