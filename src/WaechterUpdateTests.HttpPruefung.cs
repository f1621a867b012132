/*
 * Tests the HTTP update source against scripted handler responses, then runs the whole updater
 * over that source. Each case wraps a FakeHandler in a fresh HttpUpdateQuelle and checks whether
 * the call throws, how often the handler was hit and what reached the target stream. The
 * HttpAntworten instance holds the manifest and payload bytes that its responder methods return,
 * so those fields must be set before a case that uses them. Both end-to-end runs serve the
 * manifest and the file from one responder that picks the body by request URL.
 */
namespace FenvaRix;

using System.Net;
using System.Text;

public static partial class WaechterUpdateTests
{
    /// <summary>
    /// Runs every case in order; later cases depend on daten.payload and daten.manifest being set
    /// by earlier lines.
    /// </summary>
    private static async Task HttpPrüfenAsync()
    {
        var daten = new HttpAntworten();
        // The property pattern fails for a null handler as well as for one that follows redirects
        // or keeps cookies.
        Check("Standard-Handler folgt keinen Weiterleitungen, keine Cookies", UpdateHttp.StandardHandler() is { AllowAutoRedirect: false, UseCookies: false });
        daten.manifestJson = Encoding.UTF8.GetBytes("{\"x\":1}");
        using (var quelle = new HttpUpdateQuelle(new FakeHandler(daten.ManifestAntwort)))
        {
            byte[] bytes = await quelle.ManifestLaden(ManifestUrl, CancellationToken.None);
            Check("Manifest 200: Bytes unveraendert", bytes.SequenceEqual(daten.manifestJson));
        }

        // The Location points at another host, so following it would cost a second handler call.
        var umleitung = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.Found)
        {
            Headers =
            {
                Location = new Uri("https://evil.example/w.json"),
            },
        });
        using (var quelle = new HttpUpdateQuelle(umleitung))
        {
            bool fehler = await Wirft(() => quelle.ManifestLaden(ManifestUrl, CancellationToken.None));
            // Aufrufe == 1 shows the redirect target was never requested.
            Check("Weiterleitung (302) wird abgelehnt, nicht verfolgt", fehler && umleitung.Aufrufe == 1);
        }

        // The body is 8193 bytes, one more than 8192.
        var gross = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(new byte[8193]),
        });
        using (var quelle = new HttpUpdateQuelle(gross))
        {
            bool fehler = await Wirft(() => quelle.ManifestLaden(ManifestUrl, CancellationToken.None));
            Check("Manifest > 8 KB wird nicht vollstaendig gelesen, Fehler", fehler);
        }

        var unverschluesselt = new FakeHandler(daten.UnverschluesseltAntwort);
        using (var quelle = new HttpUpdateQuelle(unverschluesselt))
        {
            bool fehler = await Wirft(() => quelle.ManifestLaden(new Uri("http://waechter-updates.example/updates/waechter.json"), CancellationToken.None));
            // Aufrufe == 0 means the plain-http address was refused before any request was sent.
            Check("http-Adresse: kein Aufruf, Fehler", fehler && unverschluesselt.Aufrufe == 0);
        }

        var fehlt = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)
        {
            Content = new StringContent("nicht da"),
        });
        using (var quelle = new HttpUpdateQuelle(fehlt))
        {
            bool fehler = await Wirft(() => quelle.ManifestLaden(ManifestUrl, CancellationToken.None));
            Check("404: Fehler", fehler);
        }

        daten.payload = Payload(Neu, 50000);
        using (var quelle = new HttpUpdateQuelle(new FakeHandler(daten.DateiAntwort)))
        {
            var ms = new MemoryStream();
            await quelle.DateiLaden(new Uri(DownloadUrl), ms, daten.payload.Length, CancellationToken.None);
            Check("Download 200: Datei vollstaendig", ms.ToArray().SequenceEqual(daten.payload));
        }

        using (var quelle = new HttpUpdateQuelle(new FakeHandler(daten.ZuGrosseDateiAntwort)))
        {
            var ms = new MemoryStream();
            // The allowed size is 49999, one below the body length, and ms.Length == 0 confirms
            // that nothing was copied.
            bool fehler = await Wirft(() => quelle.DateiLaden(new Uri(DownloadUrl), ms, daten.payload.Length - 1, CancellationToken.None));
            Check("Content-Length groesser als erlaubt: Fehler vor dem Lesen", fehler && ms.Length == 0L);
        }

        using (var quelle = new HttpUpdateQuelle(new FakeHandler(daten.AbbruchAntwort)))
        {
            bool fehler = await Wirft(() => quelle.DateiLaden(new Uri(DownloadUrl), new MemoryStream(), daten.payload.Length, CancellationToken.None));
            Check("Verbindungsabbruch im Download: Fehler", fehler);
        }

        using (var quelle = new HttpUpdateQuelle(new FakeHandler(daten.OhneLaengeAntwort)))
        {
            var ms = new MemoryStream();
            bool fehler = await Wirft(() => quelle.DateiLaden(new Uri(DownloadUrl), ms, 1000L, CancellationToken.None));
            // With a limit of 1000, up to 1001 bytes may land in the stream before the overrun is
            // noticed.
            Check($"Ohne Content-Length: hoechstens Grenze+1 Bytes gelesen ({ms.Length})", fehler && ms.Length <= 1001L);
        }

        // Each end-to-end run gets its own scratch directory so the two FakeSystem instances do
        // not share files.
        string pfade = Path.Combine(Scratch("http-kette"), "update");
        // The manifest describes the full payload, so a shortened download cannot match it.
        daten.manifest = Manifest(Neu, DownloadUrl, daten.payload, null, null, null);
        var kurzSystem = new FakeSystem(pfade);
        using (var quelle = new HttpUpdateQuelle(new FakeHandler(daten.ZuKurzeAntwort)))
        {
            // The trailing no-op lambda ignores whatever the updater passes to it.
            UpdateErgebnis ergebnis = await new WaechterUpdater(new UpdateOptionen(ManifestUrl, "taltavo.tech", [Oeffentlich(Schluessel)], Aktuell, Kind), quelle, kurzSystem, () => Jetzt, _ => { }).PruefenAsync(CancellationToken.None);
            Check("Echte HTTP-Quelle, Server liefert 100 Byte zu wenig: keine Installation", ergebnis.Art == UpdateArt.Abgelehnt && kurzSystem.Gestartet.Count == 0);
        }

        string pfade2 = Path.Combine(Scratch("http-kette2"), "update");
        var gueltigSystem = new FakeSystem(pfade2);
        using (var quelle = new HttpUpdateQuelle(new FakeHandler(daten.VollstaendigeAntwort)))
        {
            UpdateErgebnis ergebnis = await new WaechterUpdater(new UpdateOptionen(ManifestUrl, "taltavo.tech", [Oeffentlich(Schluessel)], Aktuell, Kind), quelle, gueltigSystem, () => Jetzt, _ => { }).PruefenAsync(CancellationToken.None);
            // Item3 of the started entry must equal the hash of the full payload.
            Check("Echte HTTP-Quelle, gueltiges Update: Setup gestartet", ergebnis.Art == UpdateArt.Gestartet && gueltigSystem.Gestartet.Count == 1 && gueltigSystem.Gestartet[0].Item3 == Sha(daten.payload));
        }
    }

    // ---------------------------------------------------------------
    // Helfer
    private sealed partial class HttpAntworten
    {
        /// <summary>
        /// Sends the payload through a StreamContent over AbbruchStream, unlike the byte-array
        /// responders.
        /// </summary>
        internal System.Net.Http.HttpResponseMessage OhneLaengeAntwort(System.Net.Http.HttpRequestMessage anfrage)
        {
            return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new System.Net.Http.StreamContent(new AbbruchStream(payload, int.MaxValue)),
            }
            ;
        }
        /// <summary>
        /// Requests for the manifest URL get the manifest; any other URL gets the payload without
        /// its last 100 bytes, so 50000 bytes become 49900.
        /// </summary>
        internal System.Net.Http.HttpResponseMessage ZuKurzeAntwort(System.Net.Http.HttpRequestMessage r)
        {
            return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = r.RequestUri.AbsoluteUri == ManifestUrl.AbsoluteUri ? new System.Net.Http.ByteArrayContent(this.manifest) : new System.Net.Http.ByteArrayContent(payload[..^100]),
            }
            ;
        }
        /// <summary>
        /// Uses the same URL routing as ZuKurzeAntwort but returns the payload unshortened.
        /// </summary>
        internal System.Net.Http.HttpResponseMessage VollstaendigeAntwort(System.Net.Http.HttpRequestMessage r)
        {
            return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = r.RequestUri.AbsoluteUri == ManifestUrl.AbsoluteUri ? new System.Net.Http.ByteArrayContent(this.manifest) : new System.Net.Http.ByteArrayContent(payload),
            }
            ;
        }
    }
}
