using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>Gerätetoken dienstweit auf diesem PC. DPAPI-Maschinenumfang (CRYPTPROTECT_LOCAL_MACHINE + fester Zusatzschlüssel) — Benutzerprofilteile genügen nicht, das SYSTEM-Konto hat kein interaktives Profil; die Datei liegt im PrivateStore. Verliert das Token die Gegenstelle, stellt nur eine neue Kopplung ein neues aus.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiGeraeteToken(string datei, IReadOnlyCollection<SecurityIdentifier>? zusatz = null) : IGeraeteTokenSpeicher
{
    /// <summary>Fester öffentlicher Zusatzschlüssel: er schützt nicht gegen Angreifer, die den PrivateStore lesen können — dieser Schutz ist das NTFS-Recht. Er trennt den Kanal von DPAPI-Fremdanwendungen.</summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("VELVERIO.Waechter.Relay.Geraet.v1");

    private string datei = datei;
    private IReadOnlyCollection<SecurityIdentifier>? zusatz = zusatz;

    /// <summary>Dienstweit unter ProgramData — Benutzerkontexte müssen das Token weder lesen noch abändern.</summary>
    public string Datei => datei;
    public string Beschreibung => "DPAPI-Datei " + datei;

    public (string DeviceId, string Token)? Lesen()
    {
        if (!File.Exists(datei))
        {
            return null;
        }

        PrivateStoreFiles.CheckPrivate(datei, false, zusatz);
        var blob = File.ReadAllBytes(datei);
        // A zero-byte or oversized file is treated as corrupt rather than handed to DPAPI; the
        // 8192-byte cap bounds what gets read and decrypted.
        if (blob.Length > 8192 || blob.Length == 0)
        {
            // Lesegrenze wie bei Beleg/Identität: kein Riesenblob durch manipulierten Rest
            throw new InvalidDataException("Tokendatei ungueltig");
        }
        // Decryption needs no machine flag because the blob itself records its scope. A wrong
        // entropy or a blob from another machine makes this throw a Win32Exception.
        var klar = Dpapi.Entschluesseln(blob, Entropie);
        try
        {
            // A missing or empty DeviceId or Token counts as corrupt, so callers never get a
            // half-filled pair.
            var inhalt = JsonSerializer.Deserialize<Inhalt>(klar, ScreenTimeJson.Options);
            return inhalt is { DeviceId.Length: > 0, Token.Length: > 0 }
                ? (inhalt.DeviceId, inhalt.Token)
                : throw new InvalidDataException("Tokendatei unvollstaendig");
        }
        finally
        {
            // The plaintext holds the token, so it is wiped whether parsing succeeds or throws.
            Array.Clear(klar);
        }
    }

    public void Schreiben(string deviceId, string token)
    {
        var ordner = Path.GetDirectoryName(Path.GetFullPath(datei))!;
        // The directory must exist with its restricted permissions before the temporary file is
        // created inside it.
        PrivateStoreFiles.PrepareDirectory(ordner, zusatz);
        var klartext = JsonSerializer.SerializeToUtf8Bytes(new Inhalt(deviceId, token), ScreenTimeJson.Options);
        byte[] blob;
        // The plaintext is cleared even if encryption fails, so the token does not stay in the
        // array.
        try { blob = Dpapi.Verschluesseln(klartext, Entropie); }
        finally { Array.Clear(klartext); }
        // A unique name together with CreateNew means a leftover or planted file is never reused.
        var tmp = Path.Combine(ordner, "geraet." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = PrivateStoreFiles.OpenPrivate(tmp, FileMode.CreateNew, zusatz))
            {
                stream.Write(blob);
                // The data is flushed to disk before the move, so a crash cannot leave an empty
                // token file in place of the old one.
                stream.Flush(flushToDisk: true);
            }
            PrivateStoreFiles.ReplaceByMove(tmp, datei);
            // The target is checked again after the move, so a file that ended up with the wrong
            // permissions makes this throw instead of looking saved.
            PrivateStoreFiles.CheckPrivate(datei, false, zusatz);
        }
        finally { if (File.Exists(tmp)) { File.Delete(tmp); } }
    }

    public bool Loeschen()
    {
        if (!File.Exists(datei))
        {
            return false;
        }
        File.Delete(datei);
        return true;
    }

    private sealed record Inhalt(string DeviceId, string Token);
}
