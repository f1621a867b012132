/*
 * Stores a device id and token pair behind one interface, either in the Windows vault under a
 * target name derived from the data folder or only in memory for tests.
 */
using System.Security.Cryptography;
using System.Text;

namespace FenvaRix;

/// <summary>Das Geraetetoken im Windows-Tresor, gebunden an die Tresor-Gegenstelle
/// eines Datenordners.</summary>
public sealed class TresorGeraeteToken : IGeraeteTokenSpeicher {
    public const string Praefix = "VELVERIO.Relay.Geraet.";

    private readonly string ziel;

    public TresorGeraeteToken(string ziel) => this.ziel = ziel;

    /// <summary>Die Tresor-Gegenstelle des Ordners.</summary>
    public static string ZielFuer(string datenordner) {
        // Full path, trimmed trailing separators and lower case make spellings like "C:\Daten\"
        // and "c:\daten" yield the same target.
        var norm = Path.GetFullPath(datenordner).TrimEnd('\\', '/').ToLowerInvariant();
        // Only the first 8 hash bytes are used, giving 16 hex characters after the prefix.
        var hash = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(norm)), 0, 8);
        return Praefix + hash;
    }

    public string Ziel => ziel;
    public string Beschreibung => "Windows-Tresor " + ziel;
    public (string DeviceId, string Token)? Lesen() {
        // A missing vault entry becomes null.
        return Secrets.ReadWithUser(ziel) is { } v ? (v.Item1, v.Item2) : null;
    }
    public void Schreiben(string deviceId, string token) =>
        Secrets.Write(ziel, deviceId, token);
    public bool Loeschen() => Secrets.Delete(ziel);
}

/// <summary>Das Geraetetoken im Speicher, fuer Tests; beruehrt den Windows-Tresor
/// nicht.</summary>
public sealed class SpeicherGeraeteToken : IGeraeteTokenSpeicher {
    private (string DeviceId, string Token)? wert;
    public string Beschreibung => "Speicher (Test)";
    public (string DeviceId, string Token)? Lesen() => wert;
    public void Schreiben(string deviceId, string token) => wert = (deviceId, token);
    /// <summary>
    /// Reports whether a value existed before clearing it.
    /// </summary>
    public bool Loeschen() { var da = wert is not null; wert = null; return da; }
}
