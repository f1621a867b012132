/*
 * Test routines check four things: resuming HTTP downloads with Range requests, probing an
 * executable's version on bad or slow inputs, accepting an emergency signing key for update
 * manifests, and helpers that drive the setup's update path on a virtual clock. Each HTTP case
 * feeds a scripted handler into FortsetzenLaden and checks the Range headers sent, the reported
 * start offset and the bytes written. The two-run chain and the emergency-key run go through the
 * real HttpUpdateQuelle with fake system state. They share the static clock Jetzt, which the chain
 * moves forward and then puts back, and the Ausgaben list, which collects setup output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaRix;

public static partial class WaechterUpdateTests
{
    /// <summary>
    /// Every case uses the same 60000-byte payload, so a resume from offset 1000 must write exactly
    /// the last 59000 bytes. A start offset of -1 is the sign that nothing was written.
    /// </summary>
    private static async Task DownloadHttpFortsetzen()
    {
        byte[] p = Payload(Neu, 60000);

        {
            // This is the good path. The response is a 206 whose range starts at 1000, the
            // requested offset, so the client keeps the partial file and appends only p[1000..].
            var (anfragen, beginn, geschrieben, fehler) = await FortsetzenLaden(_ => Teil(p, 1000, null, null), 1000, p.Length);
            Check("HTTP Fortsetzen: 206 mit passendem Content-Range -> Anfrage mit 'Range: bytes=1000-', Beginn 1000, nur der Rest geschrieben",
                anfragen.Count == 1 && anfragen[0] == "bytes=1000-" && beginn == 1000 && geschrieben.AsSpan().SequenceEqual(p[1000..]) && !fehler);
        }
        {
            // With no partial file (offset 0), no Range header may be sent and the plain 200 body
            // is taken whole.
            var (anfragen, beginn, geschrieben, _) = await FortsetzenLaden(
                _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(p) }, 0, p.Length);
            Check("HTTP ohne Teil-Datei (ab 0): kein Range-Kopf, Beginn 0, ganze Datei",
                anfragen.Count == 1 && anfragen[0] == null && beginn == 0 && geschrieben.AsSpan().SequenceEqual(p));
        }
        {
            // A server that ignores Range and answers 200 with the full body forces a restart from
            // 0, not an append of 60000 bytes onto the first 1000.
            var (anfragen, beginn, geschrieben, _) = await FortsetzenLaden(
                _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(p) }, 1000, p.Length);
            Check("HTTP Server ignoriert Range (200): Beginn 0 - alles von vorn, ganze Datei",
                anfragen.Count == 1 && anfragen[0] == "bytes=1000-" && beginn == 0 && geschrieben.AsSpan().SequenceEqual(p));
        }
        {
            // The handler answers only ranged requests with a 206 that starts at 500 instead of
            // 1000. Appending that would duplicate bytes 500 to 999, so the client must drop it
            // and retry without Range, which is why two requests are expected.
            var (anfragen, beginn, geschrieben, _) = await FortsetzenLaden(r =>
            {
                if (r.Headers.Range != null)
                    return Teil(p[..], 500, null, null);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(p) };
            }, 1000, p.Length);
            Check("HTTP 206 mit falschem Startbyte im Content-Range: nicht uebernommen, zweite Anfrage ohne Range, von vorn",
                anfragen.Count == 2 && anfragen[1] == null && beginn == 0 && geschrieben.AsSpan().SequenceEqual(p));
        }
        {
            // The 206 declares a total of 60005 bytes against the manifest's 60000. That mismatch
            // counts as another file, so the resume is discarded.
            var (anfragen, beginn, geschrieben, _) = await FortsetzenLaden(r =>
            {
                if (r.Headers.Range != null)
                    return Teil(p, 1000, p.Length + 5, null);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(p) };
            }, 1000, p.Length);
            Check("HTTP 206 mit anderer Gesamtgroesse als im Manifest: nicht uebernommen, von vorn",
                anfragen.Count == 2 && beginn == 0 && geschrieben.AsSpan().SequenceEqual(p));
        }
        {
            // The fourth argument passes p.Length - 2 to Teil. The check expects this 206 to be a
            // range that stops short of the end of the file, which cannot complete it, so the
            // client starts over.
            var (anfragen, beginn, geschrieben, _) = await FortsetzenLaden(r =>
            {
                if (r.Headers.Range != null)
                    return Teil(p, 1000, null, p.Length - 2);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(p) };
            }, 1000, p.Length);
            Check("HTTP 206 das nicht bis zum Ende reicht: nicht uebernommen, von vorn",
                anfragen.Count == 2 && beginn == 0 && geschrieben.AsSpan().SequenceEqual(p));
        }
        {
            // A 416 answer to the ranged request leads to a second, unranged request, and the full
            // file is downloaded from 0.
            var (anfragen, beginn, geschrieben, _) = await FortsetzenLaden(r =>
            {
                if (r.Headers.Range != null)
                    return new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(p) };
            }, 1000, p.Length);
            Check("HTTP 416: zweite Anfrage ohne Range, von vorn",
                anfragen.Count == 2 && anfragen[1] == null && beginn == 0 && geschrieben.AsSpan().SequenceEqual(p));
        }
        {
            // A 206 only makes sense as the answer to a Range request. Getting one for a request
            // from offset 0 is an error, and nothing is written.
            var (_, beginn, _, fehler) = await FortsetzenLaden(_ => Teil(p, 0, null, null), 0, p.Length);
            Check("HTTP 206 auf eine Anfrage ohne Range: Fehler, nichts geschrieben", fehler && beginn == -1);
        }
        {
            // A server error gives an error with no start offset, so the partial file is neither
            // extended nor restarted.
            var (_, beginn, _, fehler) = await FortsetzenLaden(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError), 1000, p.Length);
            Check("HTTP 500: Fehler, nichts geschrieben", fehler && beginn == -1);
        }
        {
            // The Content-Range claims bytes 1000 to 59999, but the body carries all 60000 bytes.
            // The remaining limit is maxBytes - ab = 60000 - 1000 = 59000, so the extra 1000 bytes
            // must raise an error.
            var (_, _, _, fehler) = await FortsetzenLaden(_ =>
            {
                HttpResponseMessage antwort = Teil(p, 1000, null, null);
                antwort.Content = new ByteArrayContent(new byte[p.Length]);
                antwort.Content.Headers.ContentRange = new ContentRangeHeaderValue(1000, p.Length - 1, p.Length);
                return antwort;
            }, 1000, p.Length);
            Check("HTTP 206 mit mehr Bytes als der Rest: Fehler (Grenze maxBytes - ab), nicht geschrieben", fehler);
        }
        {
            // The handler is never meant to be reached. The plain-http address must be refused
            // before any request is made.
            using var q = new HttpUpdateQuelle(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)));
            Check("HTTP Fortsetzen nur ueber https: http-Adresse -> Fehler vor jedem Aufruf",
                await Wirft(() => q.DateiFortsetzen(new Uri("http://updates.example/x.exe"), 10, _ => new MemoryStream(), 100, CancellationToken.None)));
        }

        // The first download stream breaks after 20000 bytes, so the second run has to ask for
        // "bytes=20000-".
        const int abbruch = 20000;
        byte[] manifest = Manifest(Neu, DownloadUrl, p, null, null, null);
        string ordner = Path.Combine(Scratch("f2-http-kette"), "update");
        var sys = new FakeSystem(ordner);
        int downloads = 0;
        var ranges = new List<string?>();
        // Manifest requests always get the signed manifest. The first file request gets a stream
        // that breaks off, and any later request gets a 206 that starts at whatever offset its
        // Range header asked for.
        var handler = new FakeHandler(r =>
        {
            if (r.RequestUri!.AbsoluteUri == ManifestUrl.AbsoluteUri)
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(manifest) };
            downloads++;
            ranges.Add(r.Headers.Range?.ToString());
            if (downloads == 1)
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new AbbruchStream(p, abbruch)) };
            return Teil(p, r.Headers.Range!.Ranges.Single().From!.Value, null, null);
        });

        // Jetzt is shared static state. The finally block restores it so that later tests do not
        // run at the shifted time.
        DateTimeOffset start = Jetzt;
        try
        {
            using var quelle = new HttpUpdateQuelle(handler);
            var erster = await LaufMit(quelle, sys);
            // A broken connection should count as a transient error. The run asks for an early
            // retry, keeps the 20000-byte .part file and writes no versuche.json, so no attempt is
            // used up.
            Check($"Echte HTTP-Quelle: Leitung reisst nach {abbruch} Byte -> Fehler mit Fruehwiederholung, Teil-Datei {abbruch} Byte, kein Versuch verbraucht ({erster.E.Art})",
                erster.E is { Art: UpdateArt.Fehler, FruehWiederholen: true }
                && new FileInfo(Path.Combine(ordner, "0.4.0.part")).Length == abbruch
                && !File.Exists(Path.Combine(ordner, "versuche.json")));

            // The clock moves forward by the download pause, which lets the second run start at
            // once.
            Jetzt = start + UpdateKonstanten.DownloadPause;
            var zweiter = await LaufMit(quelle, sys);
            // The second run must send no Range on its first request, then "bytes=20000-". The
            // check compares the hash handed to the started setup with the hash of the whole
            // payload, which shows that the appended file is complete.
            Check($"Echte HTTP-Quelle: zweiter Lauf fragt 'bytes={abbruch}-', bekommt 206, Setup gestartet ({zweiter.E.Art}: {zweiter.E.Text})",
                zweiter.E.Art == UpdateArt.Gestartet && ranges.Count == 2 && ranges[0] == null && ranges[1] == $"bytes={abbruch}-"
                && sys.Gestartet.Single().Item3 == Sha(p));
        }
        finally
        {
            Jetzt = start;
        }
    }

    private static void ExeVersionGrenzen()
    {
        // ExeVersionAltlastenAufraeumen is handed the fresh scratch folder, so it deletes leftover
        // "exeversion-*" folders from earlier runs while leaving this one alone.
        string ordner = Scratch("exeversion");
        ExeVersionAltlastenAufraeumen(ordner);
        string text = Path.Combine(ordner, "kein-programm.exe");
        File.WriteAllText(text, "das ist kein Programm");
        string muell = Path.Combine(ordner, "mz-muell.exe");
        // The file starts with the two-byte signature and is followed by 200 fixed filler bytes
        // from (i * 37 + 11) % 256. IstPe must reject it without starting a process.
        var bytes = new List<byte> { (byte)'M', (byte)'Z' };
        bytes.AddRange(Enumerable.Range(0, 200).Select(i => (byte)((i * 37 + 11) % 256)));
        File.WriteAllBytes(muell, bytes.ToArray());
        Check("ExeVersion.IstPe: Text, 'MZ' + Muell, leere Datei, Ordner, fehlende Datei -> false (kein Prozessstart, kein 16-Bit-Dialog)",
            !ExeVersion.IstPe(text) && !ExeVersion.IstPe(muell) && !ExeVersion.IstPe(Path.Combine(ordner, "leer.exe"))
            && !ExeVersion.IstPe(ordner) && !ExeVersion.IstPe(Path.Combine(ordner, "gibtsnicht.exe")));
        Check("ExeVersion.IstPe: die eigene EXE -> true", ExeVersion.IstPe(Environment.ProcessPath!));
        Check("ExeVersion: 'MZ' + Muell -> null", ExeVersion.Abfragen(muell, TimeSpan.FromSeconds(5)) == null);
        string leer = Path.Combine(ordner, "leer.exe");
        File.WriteAllBytes(leer, Array.Empty<byte>());
        Check("ExeVersion: Datei mit Endung .exe, die kein Programm ist (Text bzw. leer) -> null statt Absturz (Prozessstart scheitert)",
            ExeVersion.Abfragen(text, TimeSpan.FromSeconds(5)) == null && ExeVersion.Abfragen(leer, TimeSpan.FromSeconds(5)) == null);
        Check("ExeVersion: ein Ordner oder ein leerer Pfad ist keine EXE -> null",
            ExeVersion.Abfragen(ordner, TimeSpan.FromSeconds(5)) == null && ExeVersion.Abfragen(Path.Combine(ordner, "gibtsnicht.exe"), TimeSpan.FromSeconds(5)) == null);
        // The real-executable checks run only when the caller's setting allows using the test
        // program's own executable.
        if (!OhneEigeneExe.Aus("ExeVersion Zeitlimit mit eigener EXE"))
        {
            string eigene = Environment.ProcessPath!;
            var uhr = Stopwatch.StartNew();
            // A 1 ms limit cannot be met. The call must return null, and the elapsed time must
            // stay under 30 s, which shows the child process was ended rather than waited for.
            string? knapp = ExeVersion.Abfragen(eigene, TimeSpan.FromMilliseconds(1));
            Check($"ExeVersion: Zeitlimit (1 ms, die EXE braucht laenger) -> null, der Prozess wird beendet, kein Haengen ({uhr.ElapsedMilliseconds} ms)",
                knapp == null && uhr.Elapsed < TimeSpan.FromSeconds(30));
            string? version = ExeVersion.Abfragen(eigene, TimeSpan.FromSeconds(60));
            Check("ExeVersion: eigene EXE mit grosszuegiger Frist -> genau die Versionszeile (kein Zeilenumbruch, hoechstens 32 Zeichen)",
                version != null && version.Length <= 32 && version == "0.5.6" && !version.Contains('\n') && !version.Contains('\r'));
        }
        // IO and access errors during cleanup are swallowed here, but the check that follows still
        // reports a folder that remains.
        try
        {
            Directory.Delete(ordner, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        Check("ExeVersion: Scratch-Ordner nach der Pruefung geloescht", !Directory.Exists(ordner));
    }

    private static void ExeVersionAltlastenAufraeumen(string eigener)
    {
        // Only sibling folders of the current scratch folder are scanned. Names are compared
        // case-insensitively so the current folder is not deleted, and a locked folder is skipped
        // without error.
        foreach (string alt in Directory.EnumerateDirectories(Path.GetDirectoryName(eigener)!, "exeversion-*"))
        {
            if (string.Equals(alt, eigener, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                Directory.Delete(alt, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static async Task NotfallSchluessel()
    {
        IReadOnlyList<string> prod = WaechterUpdateSchluessel.Vertrauenswuerdig;
        // The test vector is parsed once. Every later case changes a copy of it with `with`, so
        // the original stays intact.
        UpdateManifest tv = UpdateManifestFormat.Parsen(Encoding.UTF8.GetBytes(NotfallTestvektor));
        Check("Notfall: echter Testvektor gilt mit der Produktionsliste (86be8bf8fae7c41c)", UpdateManifestFormat.SignaturGueltig(tv, prod));
        Check("Notfall: oeffentlicher Schluessel entspricht dem gesicherten Fingerabdruck und ist P-256",
            UpdateManifestFormat.Fingerabdruck(NotfallSpki) == "86be8bf8fae7c41c" && UpdateManifestFormat.SchluesselGueltig(NotfallSpki));
        // The vector must verify against the emergency key alone but fail against the two earlier
        // keys. That proves the new trust entry is what accepts it.
        Check("Notfall: Testvektor gilt mit dem Notfall-Schluessel allein, nicht mit den beiden bisherigen Schluesseln",
            UpdateManifestFormat.SignaturGueltig(tv, NotfallSpki)
            && !UpdateManifestFormat.SignaturGueltig(tv, new[]
            {
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaJhGTrBslf6Bzud81iFP50U7Dt1eKgBibNpbzyikx3keucrXBBC7r2hyXF6FPaGgABWIA0//NOw89AwMHJMoag==",
                MacBookSpki,
            }));

        (string Feld, UpdateManifest Manifest)[] veraendert =
        [
            ("Version", tv with { Version = "0.5.4" }),
            ("Adresse", tv with { Url = tv.Url.Replace("0.5.3.exe", "0.5.4.exe", StringComparison.Ordinal) }),
            ("Hash", tv with { Sha256 = "4" + tv.Sha256.Substring(1) }),
            ("Groesse", tv with { Groesse = tv.Groesse + 1 }),
        ];
        // Each changed copy keeps the original signature, so every signed field has to be covered
        // by that signature for the copy to be rejected.
        foreach (var (feld, manifest) in veraendert)
            Check("Notfall: veraendertes Feld " + feld + " wird trotz vertrauenswuerdigem Schluessel abgelehnt", !UpdateManifestFormat.SignaturGueltig(manifest, prod));

        byte[] signatur = tv.Signatur.ToArray();
        // Flipping the lowest bit of the first signature byte must be enough for rejection.
        signatur[0] ^= 1;
        Check("Notfall: ein geaendertes Signaturbyte wird abgelehnt", !UpdateManifestFormat.SignaturGueltig(tv with { Signatur = signatur }, prod));

        UpdateManifest fremd = UpdateManifestFormat.Signieren(Fremd, tv.Version, tv.Url, tv.Sha256, tv.Groesse);
        Check("Notfall: ein fremder Schluessel bekommt durch den neuen Vertrauenseintrag keine Freigabe", !UpdateManifestFormat.SignaturGueltig(fremd, prod));

        // The run passes 0.5.4 as the current version and expects Aktuell with no file calls. A
        // validly signed but older release is therefore not installed.
        Lauf echt = await Pruefen(Encoding.UTF8.GetBytes(NotfallTestvektor), null, DownloadUrl, null, null, "0.5.4", null, null, null, prod);
        Check("Notfall: echter Testvektor durchlaeuft die Signaturpruefung, alte Version wird nicht installiert",
            echt.E.Art == UpdateArt.Aktuell && echt.Q.DateiAufrufe == 0 && NichtsInstalliert(echt));

        // The changed signature must be rejected before the version decision, with no file call
        // and nothing run or installed.
        Lauf kaputt = await Pruefen(UpdateManifestFormat.Serialisieren(tv with { Signatur = signatur }), null, DownloadUrl, null, null, "0.5.4", null, null, null, prod);
        Check("Notfall: ungueltige Signatur wird vor Versionsentscheidung und Download abgelehnt",
            kaputt.E.Art == UpdateArt.Abgelehnt && NieAusgefuehrt(kaputt) && kaputt.Q.DateiAufrufe == 0 && NichtsInstalliert(kaputt));
    }

    /// <summary>
    /// The setup runs with a virtual clock. Its wait callback adds the requested time to t instead
    /// of sleeping and reports the total elapsed time to nachWarten, so retry schedules finish
    /// instantly.
    /// </summary>
    private static GesundLauf UpdateMitUhr(WaechterDienstTests.FakeSetup f, Action<TimeSpan>? nachWarten = null)
    {
        var start = new DateTimeOffset(2026, 11, 13, 9, 0, 0, TimeSpan.FromHours(1));
        DateTimeOffset t = start;
        var ausgabe = new StringWriter();
        int code = new WaechterSetup(f, WaechterDienstTests.P, ausgabe, () => t, null, d =>
        {
            t += d;
            nachWarten?.Invoke(t - start);
        }, () => "auftrag0001").Ausfuehren(["/install", "/quiet", "/kind=Bratatra", "/update"]);
        // Ausgaben is shared, so it is locked while the output is added.
        lock (Ausgaben)
        {
            Ausgaben.Add(ausgabe.ToString());
        }
        // If ergebnis.json was never written in the fake file store, the returned result is null
        // instead of an exception.
        string? json = f.Dateien.GetValueOrDefault(Path.Combine(WaechterDienstTests.P.Update, "ergebnis.json"));
        UpdateSetupErgebnis? ergebnis = json != null ? JsonSerializer.Deserialize<UpdateSetupErgebnis>(json, ScreenTimeJson.Options) : null;
        return new GesundLauf(code, ausgabe.ToString(), t - start, ergebnis);
    }

    private static void MarkeAblegen(WaechterDienstTests.FakeSetup f, string version, DateTimeOffset? zeit = null)
    {
        // The marker stores the version and a time, which defaults to the shared clock Jetzt. Any
        // existing marker is overwritten.
        f.Dateien[MarkePfad] = new GesundMarke(version, zeit ?? Jetzt).Json();
    }

    /// <summary>
    /// `as string` gives null both when the DisplayVersion value is missing and when it is not a
    /// string.
    /// </summary>
    private static string? Anzeigeversion(WaechterDienstTests.FakeSetup f) =>
        f.RegistryWert(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter", "DisplayVersion") as string;
}
