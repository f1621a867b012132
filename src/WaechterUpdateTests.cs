/*
 * Self-test of the update check chain that runs with no network and no real installation: a fake
 * source serves manifest and setup bytes from memory, and a fake system records what would be
 * started. Ausfuehren runs each test group through Gruppe or GruppeAsync, which turn an unexpected
 * exception into one failed check so later groups still run. Every assertion goes through Check,
 * which updates the shared counters. Pruefen is the common harness: it builds the fakes, wires a
 * WaechterUpdater with a fixed clock and a logger, runs one check pass and returns a Lauf holding
 * result, fakes, log and target folder. Payload, Manifest and Sha build signed inputs whose hash
 * and size agree unless a test overrides them.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace FenvaRix;

// Selbsttest der Update-Pruefkette OHNE echtes Internet und OHNE echte Installation:
// Quelle und System sind Attrappen, die Manifest und Datei aus dem Arbeitsspeicher liefern.
[SupportedOSPlatform("windows")]
public static partial class WaechterUpdateTests
{
    /// <summary>
    /// Total number of checks run across all groups; Ausfuehren reports it and treats zero as a
    /// failed run.
    /// </summary>
    private static int count;
    /// <summary>
    /// Number of checks that did not pass; any non-zero value makes Ausfuehren return 1.
    /// </summary>
    private static int failed;
    /// <summary>
    /// Collects every log line and result text from all Pruefen runs, shared between runs and
    /// guarded by a lock because the logger callback may be called from other threads.
    /// </summary>
    private static readonly List<string> Ausgaben = new();

    /// <summary>
    /// Child account handed to the updater options; the valid-update test expects it back in the
    /// setup argument /kind=.
    /// </summary>
    private const string Kind = "Mika";
    /// <summary>
    /// Version the fake installation claims to run; it must stay below Neu so that a valid manifest
    /// is an upgrade.
    /// </summary>
    private const string Aktuell = "0.3.0";
    /// <summary>
    /// Version written into the standard test manifest and payload header.
    /// </summary>
    private const string Neu = "0.4.0";
    private static readonly Uri ManifestUrl = new("https://taltavo.tech/updates/waechter.json");
    /// <summary>
    /// Default download address that Pruefen registers the payload under; it has to pass
    /// AdresseVerwendbar, so it uses https, the allowed host and the .exe ending.
    /// </summary>
    private const string DownloadUrl = "https://taltavo.tech/updates/VELVERIO-Waechter-Setup-0.4.0.exe";

    /// <summary>
    /// Backing fields for the lazily created test keys; null means the key has not been created
    /// yet.
    /// </summary>
    private static ECDsa? schluessel, fremd, zweit, dritt;
    // Created on first use, so a platform without ECDSA fails the groups that sign, not the whole run.
    private static ECDsa Schluessel => schluessel ??= ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static ECDsa Fremd => fremd ??= ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Clock value returned to the updater by the lambda in Pruefen; it is not readonly, so a test
    /// can move time by assigning it.
    /// </summary>
    private static DateTimeOffset Jetzt = DateTimeOffset.UtcNow;

    private static readonly List<ECDsa> GeheimeSchluessel = new();
    /// <summary>
    /// Two further independent P-256 keys, created the same lazy way, so tests can sign with keys
    /// other than Schluessel and Fremd.
    /// </summary>
    private static ECDsa Zweit => zweit ??= ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static ECDsa Dritt => dritt ??= ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Fixed public key in SPKI Base64, paired with the manifest constant below; unlike the
    /// generated keys it is identical on every run.
    /// </summary>
    private const string MacBookSpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE52VJ/mpO2Gj+U8ZKpxyXuygwDd4BhxnQlgGrnrfJKz0qN/IzXKwGbpWaIQPbDwho8oodMrWe2M7/6T02gSgfUw==";
    /// <summary>
    /// Serialized manifest kept as a known pair with the key above; it is pretty-printed and uses
    /// JSON escape sequences, unlike the compact constant further down.
    /// </summary>
    private const string MacTestvektor = "{\n  \"version\": \"0.0.1\",\n  \"url\": \"https://taltavo.tech/updates/VELVERIO-Waechter-Setup-0.0.1.exe\",\n  \"sha256\": \"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\",\n  \"groesse\": 1,\n  \"signatur\": \"GWS3tjhq1iX9Mc2emsuv49iqO0MeOmNmptlezqQLP73wkHbsFg\\u002B7PpMZBHNmKe2LaqkYF\\u002BwNR3\\u002BQYjAE5MwiRQ==\"\n}";
    /// <summary>
    /// Second fixed SPKI public key, paired with the compact manifest constant below.
    /// </summary>
    private const string NotfallSpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETJT7yAe4FCleE+HHL/oVbpL5myGvM1fUoPkC+56hVFm3G7yCOExUu8lGlNmX0TY2cHXRDzQ4KV8ZT8tg3dva/A==";
    private const string NotfallTestvektor = "{\"version\":\"0.5.3\",\"url\":\"https://taltavo.tech/updates/VELVERIO-Waechter-Setup-0.5.3.exe\",\"sha256\":\"576c517c27f2d1e0a064a396fe1064b234c5763c22706900d3f5d5f9aebe514a\",\"groesse\":110063079,\"signatur\":\"gmM34pQ0xa6F7OjoZyIePmqH04zOG9UmPc4f2f2ZuewCxr/DTVfYzovr99V1r/jZvm9hZ4HsbNGuzQyooQZG9g==\"}";

    // ---------- Werkzeugfunktionen ----------
    private static void Check(string name, bool ok)
    {
        // Every call counts, whether it passes or fails, so the summary total equals the number of
        // assertions reached.
        count++;
        if (!ok) failed++;
        // Prints one line per check, with a fixed-width OK or FEHL marker, so the console output
        // lines up.
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>
    /// Asynchronous counterpart of Gruppe; the await inside the try is needed so exceptions from
    /// the task are caught here and not lost.
    /// </summary>
    private static async Task GruppeAsync(string name, Func<Task> a)
    {
        try { await a(); }
        catch (Exception e)
        {
            // An exception ends the rest of the group but is recorded as a single failed check, so
            // the run continues and the exit code is still 1.
            Check($"{name}: unerwartete Ausnahme {e.GetType().Name}: {e.Message}", false);
        }
    }

    /// <summary>
    /// Runs one synchronous group; any checks made before an exception stay counted.
    /// </summary>
    private static void Gruppe(string name, Action a)
    {
        try { a(); }
        catch (Exception e)
        {
            Check($"{name}: unerwartete Ausnahme {e.GetType().Name}: {e.Message}", false);
        }
    }

    /// <summary>
    /// Exports the public half as SubjectPublicKeyInfo DER in Base64, the form the updater's key
    /// list and SignaturGueltig take.
    /// </summary>
    private static string Oeffentlich(ECDsa k) => Convert.ToBase64String(k.ExportSubjectPublicKeyInfo());

    // ---------- Durchlauf ----------
    public static async Task<int> Ausfuehren()
    {
        // Groups run one after another in this order and share the static counters and keys; the
        // final count covers all of them.
        Gruppe("Version und Format", VersionUndFormat);
        Gruppe("Adressen", Adressen);
        Gruppe("Manifest streng", ManifestStreng);
        await GruppeAsync("Gueltiges Update", GueltigesUpdate);
        await GruppeAsync("Abgelehnte Updates", AbgelehnteUpdates);
        await GruppeAsync("Manipulierte Manifeste", ManipulierteManifeste);
        await GruppeAsync("Zweitschluessel", Zweitschluessel);
        await GruppeAsync("MacBook-Schluessel", MacBookSchluessel);
        await GruppeAsync("Notfall-Schluessel", NotfallSchluessel);
        await GruppeAsync("Download", DownloadFehler);
        await GruppeAsync("Download fortsetzen", DownloadFortsetzen);
        await GruppeAsync("Versuchssperre", Versuchssperre);
        await GruppeAsync("HTTP-Quelle", HttpPrüfenAsync);
        Gruppe("Plan und Konfiguration", PlanUndKonfig);
        Gruppe("Dienst-Seite", DienstSeite);
        Gruppe("Setup /update", SetupUpdate);
        Gruppe("Setup /update Verhalten", SetupUpdateVerhalten);
        Gruppe("Setup /update Ueberschreiben scheitert", SetupUeberschreibenScheitert);
        Gruppe("Gesundpruefung Verhalten", SetupGesundVerhalten);
        Gruppe("Setup Lesefehler", SetupLeseFehler);
        Gruppe("ExeVersion Grenzen", ExeVersionGrenzen);
        Gruppe("Gesundpruefung Setup", GesundpruefungSetup);
        Gruppe("Setup prueft Liste", SetupPrueftListe);
        Gruppe("Gesundpruefung Grenzen", GesundGrenzen);
        Gruppe("Erreichbarkeit", ServerPruefung);
        Gruppe("Gesund-Marke Dienst", GesundMarkeDienst);
        await GruppeAsync("Herzschlag angenommen", HerzschlagAngenommenTest);
        await GruppeAsync("Nicht erneut installieren", NichtErneutInstallieren);
        Gruppe("Rueckweg Dienst", RueckwegDienst);
        Gruppe("Echte EXE", EchteExe);
        await GruppeAsync("Werkzeug", Werkzeug);
        Gruppe("Kein Schluessel im Log", KeinSchluesselImLog);

        Console.WriteLine($"Update-Selbsttest: {count - failed}/{count} bestanden");
        // Exit code 0 only when at least one check ran and none failed, so an empty run counts as
        // a failure.
        return count > 0 && failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Builds a fake setup file: an ASCII header line naming the version followed by n random
    /// bytes. For version 0.4.0 the header is 22 bytes, so the default gives 200022 bytes. The
    /// random tail makes each payload's SHA-256 different.
    /// </summary>
    private static byte[] Payload(string version, int n = 200000)
    {
        var kopf = Encoding.ASCII.GetBytes("VV-TEST-VERSION=" + version + "\n");
        var p = new byte[kopf.Length + n];
        kopf.CopyTo(p, 0);
        RandomNumberGenerator.Fill(p.AsSpan(kopf.Length));
        return p;
    }

    /// <summary>
    /// Reads back the version from a Payload-style header. It returns null if the file is missing,
    /// the prefix is absent, or no newline lies within the bytes read.
    /// </summary>
    private static string? Kopfversion(string datei)
    {
        if (!File.Exists(datei)) return null;
        using var f = File.OpenRead(datei);
        // Only up to 64 bytes are examined, so after the 16-character prefix a version plus
        // newline must fit in those bytes.
        var puffer = new byte[64];
        int gelesen = f.Read(puffer);
        string kopf = Encoding.ASCII.GetString(puffer, 0, gelesen);
        int ende;
        // For a header line with version 0.4.0 the newline is at index 21, and Substring(16, 5)
        // yields 0.4.0; 16 is the prefix length.
        return kopf.StartsWith("VV-TEST-VERSION=", StringComparison.Ordinal) && (ende = kopf.IndexOf('\n')) > 0
            ? kopf.Substring(16, ende - 16)
            : null;
    }

    /// <summary>
    /// Lowercase hex, matching the manifest rule that rejects uppercase sha256 values.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));

    /// <summary>
    /// Signs and serializes a manifest, by default with Schluessel and with the payload's real hash
    /// and length; the sha, groesse and key overrides let a test produce a correctly signed
    /// manifest that disagrees with the file or is signed by another key.
    /// </summary>
    private static byte[] Manifest(string version, string url, byte[] payload,
        long? groesse = null, string? sha = null, ECDsa? key = null)
    {
        var m = UpdateManifestFormat.Signieren(key ?? Schluessel, version, url,
            sha ?? Sha(payload), groesse ?? payload.Length);
        return UpdateManifestFormat.Serialisieren(m);
    }

    // Eigener Ordner je Testlauf im Cache, damit Tests nichts gegenseitig wegraeumen.
    private static string Scratch(string name)
    {
        // The eight hex characters from a new GUID make the folder unique per call, so parallel or
        // repeated runs never share or delete each other's files.
        string d = Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hermes", "cache", "scratch", "selftest-update", name + "-" + Guid.NewGuid().ToString("N")[..8] });
        Directory.CreateDirectory(d);
        return d;
    }

    // Ein kompletter Aktualisierungslauf gegen Attrappen. Aktuelle Version frei waehlbar
    // (Standard 0.3.0, Pruefung gegen das Manifest 0.4.0).
    private static async Task<Lauf> Pruefen(byte[] manifest, byte[]? payload,
        string url = DownloadUrl,
        Action<FakeQuelle>? q = null, Action<FakeSystem>? s = null,
        string aktuell = Aktuell, Uri? manifestUrl = null, string? ordner = null,
        string? oeffentlich = null, IReadOnlyList<string>? schluessel = null)
    {
        // Without an explicit folder each run gets a fresh update subfolder, so leftovers from
        // earlier runs cannot influence the result.
        ordner ??= Path.Combine(Scratch("lauf"), "update");
        Uri mUrl = manifestUrl ?? ManifestUrl;
        var quelle = new FakeQuelle();
        // The fake source is keyed by absolute URI text, so the manifest is found only under
        // exactly that form of the address.
        quelle.Dateien[mUrl.AbsoluteUri] = manifest;
        if (payload != null) quelle.Dateien[url] = payload;
        // The hooks run after the default entries are registered, so a test can replace, remove or
        // add downloads and change system behaviour.
        q?.Invoke(quelle);
        var sys = new FakeSystem(ordner);
        s?.Invoke(sys);
        var log = new List<string>();
        // An explicit key list wins over a single oeffentlich key; with neither, the only trusted
        // key is Schluessel's public half.
        IReadOnlyList<string> liste = schluessel ?? [oeffentlich ?? Oeffentlich(Schluessel)];
        var optionen = new UpdateOptionen(mUrl, "taltavo.tech", liste, aktuell, Kind);
        var updater = new WaechterUpdater(optionen, quelle, sys, () => Jetzt, l =>
        {
            log.Add(l);
            lock (Ausgaben) Ausgaben.Add(l);
        });
        // One full check pass; the result text is also added to Ausgaben, so the collected output
        // holds both log lines and final messages.
        var e = await updater.PruefenAsync(CancellationToken.None);
        lock (Ausgaben) Ausgaben.Add(e.Text);
        return new Lauf(e, quelle, sys, log, ordner);
    }

    /// <summary>
    /// True only when nothing was started, no setup file was left under its final name, and no
    /// .part download remains.
    /// </summary>
    private static bool NichtsInstalliert(Lauf l) =>
        l.S.Gestartet.Count == 0 &&
        !File.Exists(Path.Combine(l.Ordner, "VELVERIO-Waechter-Setup.exe")) &&
        (!Directory.Exists(l.Ordner) || !Directory.EnumerateFiles(l.Ordner, "*.part").Any());

    /// <summary>
    /// True when the fake system was never asked for the version of a downloaded file.
    /// </summary>
    private static bool NieAusgefuehrt(Lauf l) => l.S.Abgefragt.Count == 0;

    // ---------- 0.4.0 ----------

    private static void VersionUndFormat()
    {
        // Pinned to the current project version; this line and the production options check must
        // change together with WaechterUpdater.Version.
        Check("Projektversion ist 0.5.6 (Waechter 0.5 + Extra-Zeit + Sperrfenster ohne Browser + Standby/Kinder-Fenster-Wurzel/Download-Fortsetzen + Kinder-Uebersicht/gemeinsame Tageszeit)", WaechterUpdater.Version == "0.5.6");
        // Each pair checks both directions, so an upgrade is offered and the reverse never counts
        // as newer.
        Check("0.5.4 > 0.5.3 > 0.5.2 > 0.5.1 > 0.4.1 (Kinder-PCs mit 0.4.1, 0.5.1, 0.5.2 oder 0.5.3 bekommen 0.5.4 angeboten, kein Downgrade)",
            UpdateManifestFormat.IstNeuer("0.5.4", "0.5.3") && !UpdateManifestFormat.IstNeuer("0.5.3", "0.5.4")
            && UpdateManifestFormat.IstNeuer("0.5.3", "0.5.2")
            && UpdateManifestFormat.IstNeuer("0.5.3", "0.5.1")
            && UpdateManifestFormat.IstNeuer("0.5.3", "0.4.1")
            && UpdateManifestFormat.IstNeuer("0.5.2", "0.5.1")
            && !UpdateManifestFormat.IstNeuer("0.5.2", "0.5.3")
            && !UpdateManifestFormat.IstNeuer("0.5.3", "0.5.3"));
        Check("0.5.1 > 0.5.0 > 0.4.1 (Kinder-PCs mit 0.4.1 oder 0.5.0 bekommen 0.5.1 angeboten, kein Downgrade)",
            UpdateManifestFormat.IstNeuer("0.5.1", "0.5.0")
            && UpdateManifestFormat.IstNeuer("0.5.1", "0.4.1")
            && !UpdateManifestFormat.IstNeuer("0.5.0", "0.5.1"));
        Check("0.5.0 > 0.4.1 (Kinder-PCs mit 0.4.1 bekommen 0.5.0 angeboten, kein Downgrade)",
            UpdateManifestFormat.IstNeuer("0.5.0", "0.4.1")
            && !UpdateManifestFormat.IstNeuer("0.4.1", "0.5.0"));
        Check("0.4.1 > 0.4.0 (Kinder-PCs mit 0.4.0 bekommen 0.4.1 angeboten, kein Downgrade)",
            UpdateManifestFormat.IstNeuer("0.4.1", "0.4.0") && !UpdateManifestFormat.IstNeuer("0.4.0", "0.4.1"));
        Check("0.4.0 > 0.3.1 (Kinder-PCs mit 0.3.1 bekommen 0.4.0 angeboten)", UpdateManifestFormat.IstNeuer("0.4.0", "0.3.1"));
        Check("0.4.0 > 0.3.0", UpdateManifestFormat.IstNeuer("0.4.0", Aktuell));
        Check("0.3.0 = 0.3.0 ist nicht neuer", !UpdateManifestFormat.IstNeuer(Aktuell, Aktuell));
        Check("0.2.9 < 0.3.0 ist nicht neuer (kein Downgrade)", !UpdateManifestFormat.IstNeuer("0.2.9", Aktuell));
        // Component-wise numeric comparison is required: as text, 0.9.0 would sort after 0.10.0
        // because 9 is greater than 1.
        Check("0.10.0 > 0.9.0 (numerisch, nicht als Text)", UpdateManifestFormat.IstNeuer("0.10.0", "0.9.0")
            && !UpdateManifestFormat.IstNeuer("0.9.0", "0.10.0"));
        Check("1.0.0 > 0.99.99", UpdateManifestFormat.IstNeuer("1.0.0", "0.99.99"));
        Check("0.3.1 > 0.3.0 (dritte Stelle zaehlt)", UpdateManifestFormat.IstNeuer("0.3.1", Aktuell));

        // Each rejected sample breaks one rule: two or four parts, a prefix, a leading zero, a
        // suffix, a leading space, an empty string or a trailing newline.
        Check("Versionsformat: nur a.b.c ohne fuehrende Nullen/Zusaetze", UpdateManifestFormat.VersionGueltig(Neu)
            && UpdateManifestFormat.VersionGueltig("10.20.30")
            && !new[] { "0.4", "v0.4.0", "0.4.0.1", "0.04.0", "0.4.0-beta", " 0.4.0", "", "0.4.0\n" }
                .Any(UpdateManifestFormat.VersionGueltig));

        var kanon = UpdateManifestFormat.Kanonisch(Neu, DownloadUrl, new string('a', 64), 123);
        // Expected signed bytes: a fixed prefix line, then compact JSON in the order version, url,
        // sha256, groesse, with no signature field. Any change to this format breaks every
        // existing signature.
        string erwartet = "VELVERIO-Waechter-Update-v1\n{\"version\":\"0.4.0\",\"url\":\"https://taltavo.tech/updates/VELVERIO-Waechter-Setup-0.4.0.exe\"," +
            $"\"sha256\":\"{new string('a', 64)}\"," +
            "\"groesse\":123}";
        Check("Kanonische Bytes: Domaenen-Praefix + feste Feldreihenfolge, ohne Signaturfeld",
            Encoding.UTF8.GetString(kanon) == erwartet);

        var m = UpdateManifestFormat.Signieren(Schluessel, Neu, DownloadUrl, new string('a', 64), 123);
        // P1363 encoding is r and s concatenated, 32 bytes each for P-256, hence 64.
        Check("Signatur: 64 Byte (P1363) und mit dem passenden Schluessel gueltig",
            m.Signatur.Length == 64 && UpdateManifestFormat.SignaturGueltig(m, Oeffentlich(Schluessel)));
        Check("Signatur mit fremdem oeffentlichem Schluessel ungueltig",
            !UpdateManifestFormat.SignaturGueltig(m, Oeffentlich(Fremd)));
        // A short or non-Base64 key string must give false and not throw.
        Check("Kaputter oeffentlicher Schluessel: ungueltig statt Absturz",
            !UpdateManifestFormat.SignaturGueltig(m, "AAAA")
            && !UpdateManifestFormat.SignaturGueltig(m, "kein base64!"));
        using (var andere = ECDsa.Create(ECCurve.NamedCurves.nistP384))
        {
            Check("Nur P-256: Schluessel einer anderen Kurve wird nicht akzeptiert",
                !UpdateManifestFormat.SignaturGueltig(m, Oeffentlich(andere)));
        }

        // brainpoolP256r1 has the same key size as P-256, so this rejection shows the curve itself
        // is checked, not just the length.
        using (var andere = ECDsa.Create(ECCurve.NamedCurves.brainpoolP256r1))
        {
            var fremd = UpdateManifestFormat.Signieren(andere, Neu, DownloadUrl, new string('a', 64), 123);
            Check("Nur P-256: auch eine andere 256-Bit-Kurve (brainpoolP256r1) wird abgelehnt",
                !UpdateManifestFormat.SignaturGueltig(fremd, Oeffentlich(andere))
                && !UpdateManifestFormat.SchluesselGueltig(Oeffentlich(andere)));
        }

        var roh = UpdateManifestFormat.Serialisieren(m);
        var zurueck = UpdateManifestFormat.Parsen(roh);
        // The signature arrays are compared with SequenceEqual because array equality would
        // compare references.
        Check("Serialisieren/Parsen Rundreise", zurueck.Version == m.Version && zurueck.Url == m.Url
            && zurueck.Sha256 == m.Sha256 && zurueck.Groesse == m.Groesse
            && zurueck.Signatur.AsSpan().SequenceEqual(m.Signatur));

        Check("Eingebetteter Produktionsschluessel ist ein gueltiger P-256-Schluessel",
            UpdateManifestFormat.SchluesselGueltig("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaJhGTrBslf6Bzud81iFP50U7Dt1eKgBibNpbzyikx3keucrXBBC7r2hyXF6FPaGgABWIA0//NOw89AwMHJMoag=="));
        // Production options must carry the embedded key checked above, the allowed host and the
        // pinned version.
        var opt = UpdateOptionen.Produktion(new Uri("https://taltavo.tech/updates/waechter.json"), Kind);
        Check("Produktion: Host taltavo.tech, eingebetteter Schluessel, eigene Version",
            opt.ErlaubterHost == "taltavo.tech"
            && opt.OeffentlicherSchluessel == "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaJhGTrBslf6Bzud81iFP50U7Dt1eKgBibNpbzyikx3keucrXBBC7r2hyXF6FPaGgABWIA0//NOw89AwMHJMoag=="
            && opt.AktuelleVersion == "0.5.6" && opt.KindKonto == Kind);
        Check("Standard-Manifest https://taltavo.tech/updates/waechter.json", WaechterUpdater.StandardManifestUrl == "https://taltavo.tech/updates/waechter.json");
    }

    /// <summary>
    /// AdresseVerwendbar takes the address and the required file ending; only https, the exact
    /// lowercase host, the default port, no user info, query or fragment, and a normalized path are
    /// accepted.
    /// </summary>
    private static void Adressen()
    {
        Check("https://taltavo.tech/updates/x.exe erlaubt", WaechterUpdater.AdresseVerwendbar(DownloadUrl, ".exe"));
        Check("http statt https abgelehnt", !WaechterUpdater.AdresseVerwendbar("http://taltavo.tech/updates/x.exe", ".exe"));
        Check("Fremder Host abgelehnt", !WaechterUpdater.AdresseVerwendbar("https://evil.example/updates/x.exe", ".exe"));
        Check("Aehnliche Hosts abgelehnt (Suffix, Praefix, Subdomain, Punkt am Ende)",
            !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech.evil.example/x.exe", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://eviltaltavo.tech/x.exe", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://cdn.taltavo.tech/x.exe", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech./x.exe", ".exe"));
        Check("Anderer Port, Anmeldedaten, Query, Fragment abgelehnt",
            !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech:8443/x.exe", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://a@taltavo.tech/x.exe", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech/x.exe?y=1", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech/x.exe#f", ".exe"));
        Check("Nicht-normalisierte Pfade (..) und falsche Endung abgelehnt",
            !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech/updates/../x.exe", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech/x.msi", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("https://taltavo.tech/x.exe", ".json"));
        Check("Relative/leere Adresse abgelehnt",
            !WaechterUpdater.AdresseVerwendbar("/updates/x.exe", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("", ".exe")
            && !WaechterUpdater.AdresseVerwendbar("file:///C:/x.exe", ".exe"));
        // Uppercase is rejected even though hosts are case-insensitive, so only the canonical
        // spelling passes.
        Check("Grossschreibung im Host: nicht kanonisch -> abgelehnt", !WaechterUpdater.AdresseVerwendbar("https://TALTAVO.TECH/x.exe", ".exe"));
    }

    /// <summary>
    /// Tests Parsen alone: the local Abgelehnt is true only for UpdateAbgelehnt, so any other
    /// exception escapes and fails the whole group through Gruppe.
    /// </summary>
    private static void ManifestStreng()
    {
        static bool Abgelehnt(string json)
        {
            try { UpdateManifestFormat.Parsen(Encoding.UTF8.GetBytes(json)); return false; }
            catch (UpdateAbgelehnt) { return true; }
        }
        // Provides a real Base64 signature of the right length; Kopf inserts it whenever a test
        // passes null for the signature.
        var m0 = UpdateManifestFormat.Signieren(Schluessel, Neu, DownloadUrl, new string('b', 64), 5000);
        string sig = Convert.ToBase64String(m0.Signatur);
        const string UrlJson = "\"" + DownloadUrl + "\"";
        // Assembles manifest JSON from raw fragments in canonical order, so a single field can be
        // made wrong; null sha or signature means the valid default, and zusatz is appended before
        // the closing brace.
        string Kopf(string versionJson, string urlJson, string? shaJson, string groesseJson,
            string? sigJson, string zusatz) =>
            "{\"version\":" + versionJson + ",\"url\":" + urlJson
            + ",\"sha256\":" + (shaJson ?? "\"" + new string('b', 64) + "\"") + ",\"groesse\":" + groesseJson
            + ",\"signatur\":" + (sigJson ?? "\"" + sig + "\"") + zusatz + "}";
        Check("Referenz-Manifest wird gelesen", !Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000", null, "")));
        Check("Zusatzfeld abgelehnt", Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000", null, ",\"x\":1")));
        Check("Doppeltes Feld abgelehnt", Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000", null, ",\"version\":\"9.9.9\"")));
        Check("Fehlende Signatur abgelehnt", Abgelehnt("{\"version\":\"0.4.0\",\"url\":\"" + DownloadUrl + "\",\"sha256\":\"" + new string('b', 64) + "\",\"groesse\":5000}"));
        Check("Groesse als Text abgelehnt", Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "\"5000\"", null, "")));
        // The upper bound tried is 512 MiB plus one byte, 536870913.
        Check("Groesse 0, negativ, Bruch, zu gross abgelehnt",
            Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "0", null, "")) && Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "-1", null, ""))
            && Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000.5", null, "")) && Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, (512L * 1024 * 1024 + 1).ToString(), null, "")));
        Check("sha256 in Grossbuchstaben / zu kurz abgelehnt",
            Abgelehnt(Kopf("\"0.4.0\"", UrlJson, "\"" + new string('B', 64) + "\"", "5000", null, ""))
            && Abgelehnt(Kopf("\"0.4.0\"", UrlJson, "\"" + new string('b', 63) + "\"", "5000", null, "")));
        Check("Version ohne Format abgelehnt", Abgelehnt(Kopf("\"v0.4.0\"", UrlJson, null, "5000", null, ""))
            && Abgelehnt(Kopf("\"0.4\"", UrlJson, null, "5000", null, "")) && Abgelehnt(Kopf("4", UrlJson, null, "5000", null, "")));
        Check("Signatur kein Base64 / falsche Laenge abgelehnt",
            Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000", "\"%%%\"", ""))
            && Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000", "\"" + Convert.ToBase64String(new byte[63]) + "\"", "")));
        // The comment is inserted right after the opening brace of an otherwise valid manifest, so
        // only the comment can cause the rejection.
        Check("Kein JSON / Array / leer / Kommentar abgelehnt", Abgelehnt("{kaputt") && Abgelehnt("[]")
            && Abgelehnt("") && Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000", null, "").Insert(1, "/*x*/")));
        // The 9000-character padding pushes the text past 8 KB; it also adds an unknown field, so
        // this check alone cannot tell which rule rejected it.
        Check("Manifest groesser als 8 KB abgelehnt", Abgelehnt(Kopf("\"0.4.0\"", UrlJson, null, "5000", null,
            ",\"p\":\"" + new string('x', 9000) + "\"")));
    }

    // ---------- Aktualisierung: gueltig ----------
    private static async Task GueltigesUpdate()
    {
        // Payload and manifest share version, hash and size, so every check should pass and the
        // setup should be started.
        var p = Payload(Neu, 200000);
        var lauf = await Pruefen(Manifest(Neu, DownloadUrl, p), p);
        Check($"Gueltiges Update: Setup gestartet ({lauf.E.Art}: {lauf.E.Text})",
            lauf.E.Art == UpdateArt.Gestartet && lauf.E.Version == Neu && lauf.S.Gestartet.Count == 1);
        var (datei, argumente, sha) = lauf.S.Gestartet.FirstOrDefault();
        // The arguments must match exactly and in order, including the child account from the
        // options.
        Check("Setup-Argumente genau /install /quiet /kind=<bisheriges Kind> /update",
            argumente != null && argumente.AsSpan().SequenceEqual(new[] { "/install", "/quiet", "/kind=" + Kind, "/update" }));
        Check("Gestartete Datei liegt im Update-Ordner und hat den sha256 aus dem Manifest",
            datei == Path.Combine(lauf.Ordner, "VELVERIO-Waechter-Setup.exe") && sha == Sha(p));
        // Vorbereitet counts calls where the fake system prepared the update folder.
        Check("Update-Ordner wurde vor dem Download vorbereitet (ACL)", lauf.S.Vorbereitet >= 1);
        // The version query must target the same file that was later started.
        Check("Neue EXE wurde nach ihrer Version gefragt, bevor sie startet",
            lauf.S.Abgefragt.Count == 1 && lauf.S.Abgefragt[0] == datei);
        Check("Keine Teil-Datei bleibt liegen", !Directory.EnumerateFiles(lauf.Ordner, "*.part").Any());
        Check("Protokoll nennt Version und Start", lauf.Log.Any(x => x.Contains(Neu) && x.Contains("gestartet", StringComparison.OrdinalIgnoreCase)));

        // Konfigurierter Manifest-Pfad auf taltavo.tech wird benutzt.
        var alt = new Uri("https://taltavo.tech/beta/kanal-a.json");
        var l2 = await Pruefen(Manifest(Neu, DownloadUrl, p), p, manifestUrl: alt);
        // Only the manifest address changes here; exactly one manifest request shows the
        // configured path was fetched instead of the default one.
        Check("Konfigurierter Manifest-Pfad auf taltavo.tech funktioniert",
            l2.E.Art == UpdateArt.Gestartet && l2.Q.ManifestAufrufe == 1);
    }
}
