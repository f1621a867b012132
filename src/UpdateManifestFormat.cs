/*
 * Defines the signed update manifest: a strict JSON parser, the byte form that is signed, and
 * ECDSA P-256 checks against one key or a list of keys. Signieren signs the bytes from Kanonisch,
 * and Serialisieren adds the base64 signature as a fifth field. Parsen accepts only an object
 * holding exactly the five known fields, each with a valid value. Every public key goes through
 * OeffentlichLaden, which rejects anything but a P-256 SubjectPublicKeyInfo with no trailing
 * bytes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

public static class UpdateManifestFormat
{
    /// <summary>
    /// Each part is 0 or one to five digits without a leading zero, so it always fits in an int (at
    /// most 99999).
    /// </summary>
    private static readonly Regex VersionMuster = new(@"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z",
        RegexOptions.CultureInvariant);
    private static readonly Regex ShaMuster = new(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
    private static readonly string[] Felder = ["version", "url", "sha256", "groesse", "signatur"];

    public static bool VersionGueltig(string v) => v != null && VersionMuster.IsMatch(v);

    private static Version Lesen(string v)
    {
        if (!VersionGueltig(v))
            throw new UpdateAbgelehnt("Version ungueltig");
        var t = v.Split('.');
        return new Version(int.Parse(t[0]), int.Parse(t[1]), int.Parse(t[2]));
    }

    /// <summary>
    /// Parts compare as numbers, not text: "1.10.0" is newer than "1.9.3". An invalid version
    /// throws UpdateAbgelehnt.
    /// </summary>
    public static bool IstNeuer(string kandidat, string aktuell) => Lesen(kandidat) > Lesen(aktuell);

    /// <summary>
    /// Produces the signed bytes: the domain prefix, then compact JSON of the four fields without
    /// the signature, always in the same field order.
    /// </summary>
    public static byte[] Kanonisch(string version, string url, string sha256, long groesse)
    {
        var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes(UpdateKonstanten.Domaene));
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString(Felder[0], version);
            w.WriteString(Felder[1], url);
            w.WriteString(Felder[2], sha256);
            w.WriteNumber(Felder[3], groesse);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    public static UpdateManifest Signieren(ECDsa privat, string version, string url, string sha256, long groesse)
    {
        var s = privat.SignData(Kanonisch(version, url, sha256, groesse), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new UpdateManifest(version, url, sha256, groesse, s);
    }

    public static byte[] Serialisieren(UpdateManifest m)
    {
        var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString(Felder[0], m.Version);
            w.WriteString(Felder[1], m.Url);
            w.WriteString(Felder[2], m.Sha256);
            w.WriteNumber(Felder[3], m.Groesse);
            w.WriteString(Felder[4], Convert.ToBase64String(m.Signatur));
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    public static UpdateManifest Parsen(byte[] roh)
    {
        if (roh.Length == 0 || roh.Length > UpdateKonstanten.MaxManifestBytes)
            throw new UpdateAbgelehnt("Manifest leer oder groesser als 8 KB");
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(roh, new JsonDocumentOptions
            {
                MaxDepth = 2,
                CommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false,
            });
        }
        catch (JsonException)
        {
            throw new UpdateAbgelehnt("Manifest ist kein gueltiges JSON");
        }
        // The local function Text is called only after the root is known to be an object holding
        // all five fields, so GetProperty finds each name.
        using (doc)
        {
            var r = doc.RootElement;
            string Text(string n)
            {
                var e = r.GetProperty(n);
                if (e.ValueKind != JsonValueKind.String)
                    throw new UpdateAbgelehnt("Manifest: " + n + " ist kein Text");
                return e.GetString()!;
            }
            if (r.ValueKind != JsonValueKind.Object)
                throw new UpdateAbgelehnt("Manifest ist kein JSON-Objekt");
            var namen = new HashSet<string>(StringComparer.Ordinal);
            // Unknown names and repeated names both fail, so a second copy of a field cannot
            // override the first.
            foreach (var p in r.EnumerateObject())
                if (Array.IndexOf(Felder, p.Name) < 0 || !namen.Add(p.Name))
                    throw new UpdateAbgelehnt("Manifest: unbekanntes oder doppeltes Feld");
            // With no unknown or duplicate names, a count of five means every field is present.
            if (namen.Count != Felder.Length)
                throw new UpdateAbgelehnt("Manifest: Feld fehlt");
            string version = Text(Felder[0]);
            if (!VersionGueltig(version))
                throw new UpdateAbgelehnt("Manifest: Version ungueltig");
            string url = Text(Felder[1]);
            if (url.Length > 512 || url.Length == 0)
                throw new UpdateAbgelehnt("Manifest: URL ungueltig");
            string sha256 = Text(Felder[2]);
            if (!ShaMuster.IsMatch(sha256))
                throw new UpdateAbgelehnt("Manifest: sha256 ungueltig");
            var ge = r.GetProperty(Felder[3]);
            // TryGetInt64 rejects fractions and out-of-range numbers, and the size must lie
            // between 1 and MaxGroesse.
            if (ge.ValueKind != JsonValueKind.Number || !ge.TryGetInt64(out var groesse) ||
                groesse < 1 || groesse > UpdateKonstanten.MaxGroesse)
                throw new UpdateAbgelehnt("Manifest: Groesse ungueltig");
            string sig = Text(Felder[4]);
            var sigR = new byte[64];
            // A 64-byte signature (r and s, 32 bytes each) is exactly 88 base64 characters, so any
            // other length is rejected before decoding.
            if (sig.Length != 88 || !Convert.TryFromBase64String(sig, sigR, out var n) || n != 64)
                throw new UpdateAbgelehnt("Manifest: Signatur ungueltig formatiert");
            return new UpdateManifest(version, url, sha256, groesse, sigR);
        }
    }

    private const string P256Oid = "1.2.840.10045.3.1.7";

    private static ECDsa OeffentlichLaden(string spki)
    {
        var daten = Convert.FromBase64String(spki);
        var schluessel = ECDsa.Create();
        try
        {
            schluessel.ImportSubjectPublicKeyInfo(daten, out var n);
            var kurve = schluessel.ExportParameters(false).Curve;
            bool p256 = kurve.IsNamed && (kurve.Oid.Value == P256Oid ||
                kurve.Oid.FriendlyName is "nistP256" or "ECDSA_P256" or "secp256r1");
            // n must equal the input length, so extra bytes after the key structure cause a
            // rejection.
            if (n != daten.Length || schluessel.KeySize != 256 || !p256)
                throw new CryptographicException("nur ECDSA P-256");
            return schluessel;
        }
        catch
        {
            // The key object is disposed on every failure path before the exception goes on.
            schluessel.Dispose();
            throw;
        }
    }

    public static bool SchluesselGueltig(string spki)
    {
        // Turns a key-format failure into false instead of an exception.
        try { using (OeffentlichLaden(spki)) return true; }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException) { return false; }
    }

    public static bool SignaturGueltig(UpdateManifest m, string spki)
    {
        var s = m.Signatur;
        // Length is checked first, so a malformed signature never reaches the key import.
        if (s == null || s.Length != 64) return false;
        try
        {
            using var schluessel = OeffentlichLaden(spki);
            return schluessel.VerifyData(m.SignierteBytes(), m.Signatur, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        { return false; }
    }

    /// <summary>Prueft die eingebettete Schluesselliste: nicht leer, jeder Eintrag ein gueltiger
    /// ECDSA-P-256-SPKI, keiner doppelt. UpdateAbgelehnt statt Fehlsicherheit.</summary>
    public static void SchluessellistePruefen(IReadOnlyList<string> liste)
    {
        if (liste == null || liste.Count <= 0)
            throw new UpdateAbgelehnt("Schluesselliste ungueltig: leer");
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < liste.Count; i++)
        {
            string normiert;
            try
            {
                using var schluessel = OeffentlichLaden(liste[i]);
                // Keys are compared in re-exported form, so two encodings of the same key count as
                // duplicates.
                normiert = Convert.ToBase64String(schluessel.ExportSubjectPublicKeyInfo());
            }
            catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
            {
                // The message uses a 1-based position, so the first entry is "Eintrag 1".
                throw new UpdateAbgelehnt($"Schluesselliste ungueltig: Eintrag {i + 1} ist kein ECDSA-P-256-Schluessel");
            }
            if (!gesehen.Add(normiert))
                throw new UpdateAbgelehnt($"Schluesselliste ungueltig: Eintrag {i + 1} doppelt");
        }
    }

    /// <summary>Genau ein Schluessel der Liste verifiziert die Signatur; mehrere Treffer gelten
    /// als ungueltig.</summary>
    public static bool SignaturGueltig(UpdateManifest m, IReadOnlyList<string> liste)
    {
        SchluessellistePruefen(liste);
        // A list that fails the check throws UpdateAbgelehnt rather than returning false.
        return liste.Count(s => SignaturGueltig(m, s)) == 1;
    }

    public static string Fingerabdruck(string spki)
    {
        // The fingerprint is the first 16 hex characters, that is 8 bytes, of the SHA-256 hash of
        // the decoded key.
        try { return Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(spki)))[..16]; }
        catch (FormatException) { return "ungueltig"; }
    }
}
