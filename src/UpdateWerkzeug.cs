/*
 * Command-line tool for the update signing key and for publishing a signed update. Run parses the
 * arguments and starts exactly one mode. Key creation makes a P-256 ECDSA pair, stores the PKCS#8
 * private key DPAPI-encrypted with fixed entropy, and writes the base64 SubjectPublicKeyInfo.
 * Publishing loads that key through SchluesselLaden and passes it to Veroeffentlichen.
 * Veroeffentlichen checks the key against the embedded public key and the setup version. It then
 * signs the manifest, copies the EXE under a versioned name and verifies both outputs again. Each
 * failure maps to one of the exit codes listed in Hilfe.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace FenvaRix;

// Schluessel-Helfer und Veroeffentlichung. Der Privatschluessel spricht
// ausschliesslich DPAPI an - kein AES-Fallback, bei Ausnahme kein Schluessel.
[SupportedOSPlatform("windows")]
public static class UpdateWerkzeug
{
    public const string PrivatDatei = "privat.dpapi", OeffentlichDatei = "oeffentlich.txt", ManifestDatei = "waechter.json";
    /// <summary>
    /// Extra DPAPI entropy used for both encryption and decryption; changing these bytes makes an
    /// existing privat.dpapi unreadable.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("VELVERIO.Waechter.Update.Signatur.v1");

    private static string Basis => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERIO");
    public static string StandardSchluesselOrdner => Path.Combine(Basis, "update-signing");
    // Je Fassung: der Dateiname traegt die Ziel-Version.
    public static string SetupName(string version) => "VELVERIO-Waechter-Setup-" + version + ".exe";
    public static string StandardAusgabe(string version) => Path.Combine(Basis, "update-ausgabe", version);

    /// <summary>
    /// Printed on every parameter error; its exit code list matches the return values of Run,
    /// SchluesselErzeugen and Veroeffentlichen.
    /// </summary>
    public const string Hilfe =
@"FamilyGuard Wächter - Update-Werkzeug (nur auf Bernds PC)
  --update-schluessel-erzeugen [--schluesselordner <Ordner>]
        einmalig: Signaturschluessel erzeugen (Standard %LOCALAPPDATA%\VELVERIO\update-signing)
  --update-veroeffentlichen <VELVERIO-Waechter-Setup.exe> <Version> [--ausgabe <Ordner>] [--schluesselordner <Ordner>]
        waechter.json signieren und die EXE als VELVERIO-Waechter-Setup-<Version>.exe in den Ausgabeordner kopieren
        (Standard %LOCALAPPDATA%\VELVERIO\update-ausgabe\<Version>)
Exit: 0 OK, 2 Parameter, 3 Schluessel existiert schon/fehlt/unlesbar, 4 Setup meldet andere Version,
      5 Schluessel passt nicht zum in dieser EXE eingebetteten, 6 Datei-Fehler
";

    public static int Run(string[] args)
    {
        bool schluessel = false, veroeff = false;
        string? ordner = null, ausgabe = null;
        var positional = new List<string>();
        // An option missing its value falls through to default, where its "--" prefix causes the
        // help text and exit 2; for example "--update-veroeffentlichen a.exe 0.4.0" leaves two
        // positionals.
        for (int i = 0; i < args.Length; i++) switch (args[i])
        {
            case "--update-schluessel-erzeugen": schluessel = true; break;
            case "--update-veroeffentlichen": veroeff = true; break;
            case "--schluesselordner" when i + 1 < args.Length: ordner = args[++i]; break;
            case "--ausgabe" when i + 1 < args.Length: ausgabe = args[++i]; break;
            default:
                if (args[i].StartsWith("--", StringComparison.Ordinal)) { Console.Write(Hilfe); return 2; }
                positional.Add(args[i]); break;
        }
        // Both modes or no mode is a parameter error.
        if (schluessel == veroeff) { Console.Write(Hilfe); return 2; }
        ordner = Path.GetFullPath(ordner ?? StandardSchluesselOrdner);
        if (schluessel)
        {
            if (positional.Count != 0) { Console.Write(Hilfe); return 2; }
            return SchluesselErzeugen(ordner, Console.Out);
        }
        if (positional.Count != 2) { Console.Write(Hilfe); return 2; }
        if (!UpdateManifestFormat.VersionGueltig(positional[1]))
        { Console.WriteLine("FEHLER: Version muss a.b.c sein (z. B. 0.4.0). (Exit 2)"); return 2; }
        ECDsa privat;
        // Every load failure, including a missing file, a failed DPAPI decrypt or a wrong key
        // size, becomes exit 3.
        try { privat = SchluesselLaden(ordner); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { Console.WriteLine($"FEHLER: Signaturschluessel in {ordner} nicht lesbar ({ex.GetType().Name}). Einmalig: FenvaRix.exe --update-schluessel-erzeugen (Exit 3)"); return 3; }
        // Disposes the private key once publishing returns, whatever the exit code.
        using (privat)
            return Veroeffentlichen(Path.GetFullPath(positional[0]), positional[1],
                Path.GetFullPath(ausgabe ?? StandardAusgabe(positional[1])), privat, WaechterUpdateSchluessel.Oeffentlich,
                e => ExeVersion.Abfragen(e, TimeSpan.FromSeconds(60)), Console.Out);
    }

    // Legt ECDSA P-256 an: Privatschluessel verschluesselt (DPAPI, aktuelles Windows-Konto)
    // in privat.dpapi, der oeffentliche Schluessel als oeffentlich.txt.
    public static int SchluesselErzeugen(string ordner, TextWriter aus)
    {
        string privatPfad = Path.Combine(ordner, PrivatDatei);
        // Refuses an existing key with exit 3, because a new key would no longer match the public
        // key embedded on client PCs.
        if (File.Exists(privatPfad))
        {
            aus.WriteLine("FEHLER: Es gibt bereits einen Signaturschluessel (" + privatPfad + "). Er wird nicht ueberschrieben - sonst lehnen alle Kinder-PCs neue Updates ab. (Exit 3)");
            return 3;
        }
        try
        {
            PrivateStoreFiles.PrepareDirectory(ordner, null);
            using var pair = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            byte[] pkcs8 = pair.ExportPkcs8PrivateKey();
            byte[] blob;
            // The plaintext PKCS#8 bytes are zeroed even when encryption throws.
            try { blob = Dpapi.Verschluesseln(pkcs8, Entropie, false); }
            finally { CryptographicOperations.ZeroMemory(pkcs8); }
            // CreateNew throws if the file appeared after the Exists check, and that case ends as
            // exit 6.
            using (var f = PrivateStoreFiles.OpenPrivate(privatPfad, FileMode.CreateNew, null))
            { f.Write(blob); f.Flush(flushToDisk: true); }
            string oeff = Convert.ToBase64String(pair.ExportSubjectPublicKeyInfo());
            File.WriteAllText(Path.Combine(ordner, OeffentlichDatei), oeff + Environment.NewLine);
            aus.WriteLine("Signaturschluessel erzeugt (ECDSA P-256).");
            aus.WriteLine("  privat (DPAPI, nur dieses Windows-Konto): " + privatPfad);
            aus.WriteLine("  oeffentlich: " + Path.Combine(ordner, OeffentlichDatei));
            // The public key is printed in full so it can be embedded in
            // WaechterUpdateSchluessel.Oeffentlich before building.
            aus.WriteLine("  Fingerabdruck: " + UpdateManifestFormat.Fingerabdruck(oeff));
            aus.WriteLine("Oeffentlicher Schluessel (in WaechterUpdateSchluessel.Oeffentlich eintragen, dann neu bauen):");
            aus.WriteLine(oeff);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                       or InvalidOperationException or System.ComponentModel.Win32Exception)
        { aus.WriteLine("FEHLER: Schluessel nicht anlegbar (" + ex.GetType().Name + "). (Exit 6)"); return 6; }
    }

    public static ECDsa SchluesselLaden(string ordner)
    {
        string privatPfad = Path.Combine(ordner, PrivatDatei);
        // Validates the private file before reading; its exceptions propagate to the caller like
        // the ones below.
        PrivateStoreFiles.CheckPrivate(privatPfad, false, null);
        byte[] blob = File.ReadAllBytes(privatPfad);
        // Accepts only 1 to 4096 bytes before passing anything to DPAPI.
        if (blob.Length > 4096 || blob.Length == 0) throw new CryptographicException("Schluesseldatei ungueltig");
        byte[] pkcs8 = Dpapi.Entschluesseln(blob, Entropie);
        try
        {
            var ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);
                // Rejects any imported EC key whose size is not 256 bits; the catch disposes the
                // half-built object before rethrowing.
                if (ecdsa.KeySize != 256) throw new CryptographicException("kein P-256-Schluessel");
                return ecdsa;
            }
            catch { ecdsa.Dispose(); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    // Testbare Kernlogik des Veroeffentlichen-Modus.
    // Prueft Schluessel-Fingerabdruck und Setup-Version, signiert, kopiert die EXE
    // mit versionsgebundenem Namen und prueft Kopie und Manifest erneut.
    public static int Veroeffentlichen(string setup, string version, string ausgabe, ECDsa privat,
                                       string erwartet, Func<string, string?> versionAbfrage, TextWriter aus)
    {
        if (!UpdateManifestFormat.VersionGueltig(version))
        { aus.WriteLine("FEHLER: Version muss a.b.c sein (z. B. 0.4.0). (Exit 2)"); return 2; }
        if (!File.Exists(setup)) { aus.WriteLine("FEHLER: " + setup + " nicht gefunden. (Exit 6)"); return 6; }
        string oeff = Convert.ToBase64String(privat.ExportSubjectPublicKeyInfo());
        // Compares the exact base64 public key with the embedded one, so a foreign key stops with
        // exit 5 before any file is touched.
        if (!string.Equals(oeff, erwartet, StringComparison.Ordinal))
        {
            aus.WriteLine($"FEHLER: Der Signaturschluessel (Fingerabdruck {UpdateManifestFormat.Fingerabdruck(oeff)}) passt nicht zum eingebetteten " +
                $"({UpdateManifestFormat.Fingerabdruck(erwartet)}). Die Kinder-PCs wuerden dieses Update ablehnen. (Exit 5)");
            return 5;
        }
        string? gemeldet = versionAbfrage(setup);
        // The version reported by the setup must equal the argument exactly; null prints as
        // "(keine)" and gives exit 4.
        if (!string.Equals(gemeldet, version, StringComparison.Ordinal))
        { aus.WriteLine($"FEHLER: {Path.GetFileName(setup)} meldet Version '{gemeldet ?? "(keine)"}' statt {version}. (Exit 4)"); return 4; }
        try
        {
            string name = SetupName(version), url = UpdateKonstanten.UrlBasis + name;
            // Checks the download URL against the update host and the .exe extension before
            // anything is written.
            UpdateAdresse.Pruefen(url, UpdateKonstanten.Host, ".exe");
            long groesse; byte[] hash;
            // Size and hash come from one open stream, so both describe the same file content.
            using (var f = File.OpenRead(setup)) { groesse = f.Length; hash = SHA256.HashData(f); }
            if (groesse < 1 || groesse > UpdateKonstanten.MaxGroesse)
            { aus.WriteLine("FEHLER: Setup-Groesse ausserhalb 1 Byte bis 512 MB. (Exit 6)"); return 6; }
            string hex = Convert.ToHexStringLower(hash);
            var manifest = UpdateManifestFormat.Signieren(privat, version, url, hex, groesse);
            // Verifies the fresh signature with the embedded key, so nothing is written for a
            // manifest clients would reject.
            if (!UpdateManifestFormat.SignaturGueltig(manifest, erwartet))
            { aus.WriteLine("FEHLER: Signatur laesst sich mit dem eingebetteten Schluessel nicht pruefen. (Exit 5)"); return 5; }
            Directory.CreateDirectory(ausgabe);
            string ziel = Path.Combine(ausgabe, name);
            File.Copy(setup, ziel, overwrite: true);
            // Re-hashes the copy and compares it with the source hash; a mismatch returns 6 and
            // leaves the copy in place.
            using (var f = File.OpenRead(ziel))
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(f), hash))
                { aus.WriteLine("FEHLER: Kopie weicht ab. (Exit 6)"); return 6; }
            string manifestPfad = Path.Combine(ausgabe, ManifestDatei);
            File.WriteAllBytes(manifestPfad, UpdateManifestFormat.Serialisieren(manifest));
            // Re-parses the written manifest; on any mismatch the file is deleted so no unverified
            // manifest remains.
            var erneut = UpdateManifestFormat.Parsen(File.ReadAllBytes(manifestPfad));
            if (!UpdateManifestFormat.SignaturGueltig(erneut, erwartet) || erneut.Sha256 != hex || erneut.Groesse != groesse)
            { File.Delete(manifestPfad); aus.WriteLine("FEHLER: Selbstpruefung des Manifests fehlgeschlagen. (Exit 6)"); return 6; }
            aus.WriteLine($"Update {version} vorbereitet (Schluessel {UpdateManifestFormat.Fingerabdruck(oeff)}):");
            aus.WriteLine("  " + ziel);
            aus.WriteLine("  " + manifestPfad);
            aus.WriteLine($"  sha256 {hex}, {groesse} Byte");
            // Upload order matters: the EXE goes first, so a client that already sees the new
            // manifest can download the file it names.
            aus.WriteLine($"Hochladen nach {UpdateKonstanten.UrlBasis} - zuerst {name}, zuletzt {ManifestDatei} (Kinder-PCs pruefen alle 6 h).");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateAbgelehnt or CryptographicException)
        { aus.WriteLine($"FEHLER: {ex.GetType().Name}: {ex.Message} (Exit 6)"); return 6; }
    }
}
