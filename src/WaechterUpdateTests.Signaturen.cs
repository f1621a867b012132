using System.Net;
using System.Text;
using System.Text.Json;
using static FenvaRix.WaechterSignaturTests;

namespace FenvaRix;

// Signaturgruppen der Update-Pruefkette und die Testhelfer der Update-Selbsttests.
public static partial class WaechterUpdateTests
{
    /// <summary>
    /// A validly signed manifest whose download address points to another host must be rejected
    /// before any file request is made.
    /// </summary>
    private static async Task AbgelehnteUpdates()
    {
        var p = Payload(Neu);
        const string boese = "https://evil.example/updates/VELVERIO-Waechter-Setup-0.4.0.exe";
        var host = await Pruefen(Manifest(Neu, boese, p), p, boese);
        Check("Gueltig signiert, aber Download von fremdem Host: abgelehnt, kein Download",
            host.E.Art == UpdateArt.Abgelehnt && host.Q.DateiAufrufe == 0 && NichtsInstalliert(host));
        // The same version as the installed one counts as up to date, so no download happens.
        var gleich = await Pruefen(Manifest(Aktuell, DownloadUrl, p), p);
        Check("Gleiche Version: aktuell, kein Download",
            gleich.E.Art == UpdateArt.Aktuell && gleich.Q.DateiAufrufe == 0 && NichtsInstalliert(gleich));
    }

    private static async Task ManipulierteManifeste()
    {
        var p = Payload(Neu);
        var echt = Manifest(Neu, DownloadUrl, p);
        // The version field is changed after signing while the old signature is kept, so the
        // signature check has to fail.
        var l = await Pruefen(Veraendert(echt, "version", "0.9.0"), p);
        Check("Nach dem Signieren veraendertes Feld version: abgelehnt, kein Download",
            l.E.Art == UpdateArt.Abgelehnt && l.Q.DateiAufrufe == 0 && NichtsInstalliert(l));
    }

    private static async Task Zweitschluessel()
    {
        var p = Payload(Neu);
        IReadOnlyList<string> liste = [Oeffentlich(Schluessel), Oeffentlich(Zweit)];
        // The manifest is signed with the second key in the list; a match on any listed key must
        // be accepted.
        var zweit = await Pruefen(Manifest(Neu, DownloadUrl, p, key: Zweit), p, schluessel: liste);
        Check("Manifest mit dem Zweitschluessel der Liste: angenommen, Setup gestartet",
            zweit.E.Art == UpdateArt.Gestartet && zweit.S.Gestartet.Count == 1);
        // The list names the signing key twice; the test expects rejection, so a duplicated entry
        // must not pass.
        var doppelt = await Pruefen(Manifest(Neu, DownloadUrl, p, key: Zweit), p,
            schluessel: [Oeffentlich(Zweit), Oeffentlich(Zweit)]);
        Check("Liste mit doppeltem Schluessel: abgelehnt statt Fehlsicherheit",
            doppelt.E.Art == UpdateArt.Abgelehnt && doppelt.Q.DateiAufrufe == 0);
    }

    private static Task MacBookSchluessel()
    {
        IReadOnlyList<string> prod = WaechterUpdateSchluessel.Vertrauenswuerdig;
        // A fixed test vector must verify both against the single MacBook key and against the full
        // production list.
        var tv = UpdateManifestFormat.Parsen(Encoding.UTF8.GetBytes(MacTestvektor));
        Check("MacBook: echter Testvektor gilt mit dem MacBook-Schluessel und mit der Produktionsliste",
            UpdateManifestFormat.SignaturGueltig(tv, MacBookSpki) && UpdateManifestFormat.SignaturGueltig(tv, prod));
        return Task.CompletedTask;
    }

    // ---------- Helfer ----------

    private sealed record DienstLauf(UpdateErgebnis E, List<string> Log);

    private sealed record GesundLauf(int Exit, string Ausgabe, TimeSpan Gewartet, UpdateSetupErgebnis? Ergebnis);

    /// <summary>
    /// These must match the arguments the updater passes to the setup, with "Bratatra" as the kind
    /// account.
    /// </summary>
    private static string[] UpdateArgs => ["/install", "/quiet", "/kind=Bratatra", "/update"];
    private static string MarkePfad => Path.Combine(WaechterDienstTests.P.Update, "gesund.json");
    private static string PruefungPfad => Path.Combine(WaechterDienstTests.P.Update, "gesundpruefung.json");
    private static string ListePfad => Path.Combine(WaechterDienstTests.P.Update, "nicht-installieren.json");
    private static string RelayKanalPfad => Path.Combine(WaechterKopplung.RelayDaten(WaechterDienstTests.P), "relay-kanal.json");

    /// <summary>Familiendaten, die ein /update nie aendern darf: Kopplung, Token, Zaehler, Regel, Konfig.</summary>
    private static bool ImDatenbestand(string pfad)
    {
        var p = WaechterDienstTests.P;
        // The config file is matched exactly. Directories are matched by prefix plus a backslash,
        // so a sibling folder whose name merely starts the same does not count. Case is ignored as
        // for Windows paths.
        return string.Equals(pfad, p.Konfig, StringComparison.OrdinalIgnoreCase)
            || new[] { WaechterKopplung.RelayDaten(p), p.Zustand, p.Kanal }
                .Any(o => pfad.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IstUpdateProtokoll(string pfad) =>
        pfad.StartsWith(Path.Combine(WaechterDienstTests.P.Logs, "waechter-setup-update-"), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The fake records operations as "DateiKopieren|" plus the target path, so only a copy to
    /// vorherige.exe matches.
    /// </summary>
    private static bool IstSicherungAlteExe(string op) =>
        string.Equals(op, "DateiKopieren|" + Path.Combine(WaechterDienstTests.P.Update, "vorherige.exe"), StringComparison.OrdinalIgnoreCase);
    private static bool IstExeErsetzen(string op) =>
        string.Equals(op, "DateiKopieren|" + WaechterDienstTests.P.Exe, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This returns null when the fake never wrote the order file.
    /// </summary>
    private static KoppelAuftrag? KoppelAuftragLesen(WaechterDienstTests.FakeSetup f) =>
        f.Dateien.GetValueOrDefault(WaechterKopplung.AuftragDatei(WaechterDienstTests.P)) is { } j
            ? JsonSerializer.Deserialize<KoppelAuftrag>(j, ScreenTimeJson.Options) : null;

    /// <summary>Quelle mit Range-Unterstuetzung (abschaltbar), die nach AbbruchNach Bytes je Aufruf abreissen kann.</summary>
    private sealed class FortsetzQuelle(byte[] manifest, byte[] datei) : IUpdateQuelle
    {
        public int AbbruchNach = -1;
        public bool Range = true;
        public bool ImmerAbbrechen;
        public int DateiAufrufe;
        public List<long> Anfragen = [];
        public long Geliefert;

        public Task<byte[]> ManifestLaden(Uri url, CancellationToken ct) => Task.FromResult(manifest);

        /// <summary>
        /// A plain download is a resume from offset 0.
        /// </summary>
        public Task DateiLaden(Uri url, Stream ziel, long maxBytes, CancellationToken ct)
            => DateiFortsetzen(url, 0, _ => ziel, maxBytes, ct);

        public async Task DateiFortsetzen(Uri url, long ab, Func<long, Stream> beginn, long maxBytes, CancellationToken ct)
        {
            DateiAufrufe++;
            Anfragen.Add(ab);
            // Without Range support the fake always starts at 0, and the caller gets beginn(0) so
            // it can truncate what it already had.
            long von = Range ? ab : 0;
            var ziel = beginn(von);
            // The first call (or every call with ImmerAbbrechen) breaks after AbbruchNach bytes.
            bool abbrechen = AbbruchNach >= 0 && (ImmerAbbrechen || DateiAufrufe == 1);
            // For example, with AbbruchNach 1000 and von 0, bytes 0..999 are delivered and then
            // the call throws.
            long ende = abbrechen ? Math.Min(datei.Length, von + AbbruchNach) : datei.Length;
            // The data is written in 64 KiB blocks, so a limit in the target stream can trip
            // partway through.
            for (long pos = von; pos < ende; pos += 65536)
            {
                int n = (int)Math.Min(65536, ende - pos);
                await ziel.WriteAsync(datei.AsMemory((int)pos, n), ct);
                Geliefert += n;
            }
            // The exception comes after the partial bytes, so the caller keeps a part file to
            // resume.
            if (abbrechen) throw new IOException("Verbindung abgebrochen");
        }
    }

    private sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> antwort) : HttpMessageHandler
    {
        public int Aufrufe;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Aufrufe++;
            var a = antwort(r);
            // The code under test may read the request from the response, as a real handler would
            // set it.
            a.RequestMessage = r;
            return Task.FromResult(a);
        }
    }

    /// <summary>Liefert die Daten ohne Laengenangabe und reisst nach einer Zahl von Bytes ab.</summary>
    private sealed class AbbruchStream(byte[] daten, int nach) : Stream
    {
        private int pos;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => pos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once nach bytes are delivered, the next read throws, but only if data remain. With
            // nach at or beyond the length the stream simply ends.
            if (pos >= nach && pos < daten.Length) throw new IOException("Verbindung abgebrochen");
            // For example, with 10 bytes and nach 4, at most 4 bytes come out, and the following
            // read throws.
            int n = Math.Min(count, Math.Min(daten.Length, nach) - pos);
            if (n <= 0) return 0;
            Array.Copy(daten, pos, buffer, offset, n);
            pos += n;
            return n;
        }
    }

    private sealed partial class HttpAntworten
    {
        internal byte[] manifestJson = [], payload = [], manifest = [];

        internal HttpResponseMessage ManifestAntwort(HttpRequestMessage r) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(manifestJson) };
        internal HttpResponseMessage UnverschluesseltAntwort(HttpRequestMessage r) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(manifestJson) };
        internal HttpResponseMessage DateiAntwort(HttpRequestMessage r) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(payload) };
        internal HttpResponseMessage ZuGrosseDateiAntwort(HttpRequestMessage r) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(payload) };
        /// <summary>
        /// The response breaks after half of the payload.
        /// </summary>
        internal HttpResponseMessage AbbruchAntwort(HttpRequestMessage r) => new(HttpStatusCode.OK) { Content = new StreamContent(new AbbruchStream(payload, payload.Length / 2)) };
    }

    /// <summary>Setup-System, das beim Lesen einzelner Dateien eine Ausnahme wirft; alles andere geht an das Fake.</summary>
    private sealed class LeseFehlerSetup(WaechterDienstTests.FakeSetup f, Func<string, Exception?> fehler) : ISetupSystem
    {
        public List<string> Gelesen = [];

        private string? Lesen(string pfad, Func<string?> lesen)
        {
            // The path is recorded before a fault is thrown, so tests can also see reads that
            // failed.
            Gelesen.Add(pfad);
            if (fehler(pfad) is { } e) throw e;
            return lesen();
        }

        public string? DateiLesen(string pfad) => Lesen(pfad, () => f.DateiLesen(pfad));
        public string? DateiLesenBegrenzt(string pfad, int maxBytes) => Lesen(pfad, () => f.DateiLesenBegrenzt(pfad, maxBytes));
        public bool IstAdmin => f.IstAdmin;
        public string EigeneExe => f.EigeneExe;
        public SetupKonto Konto(string name) => f.Konto(name);
        public bool DateiExistiert(string pfad) => f.DateiExistiert(pfad);
        public bool OrdnerExistiert(string pfad) => f.OrdnerExistiert(pfad);
        public void OrdnerAnlegen(string pfad) => f.OrdnerAnlegen(pfad);
        public void DatenOrdnerSchuetzen(string pfad) => f.DatenOrdnerSchuetzen(pfad);
        public void DateiKopieren(string von, string nach) => f.DateiKopieren(von, nach);
        public void DateiSchreiben(string pfad, string inhalt) => f.DateiSchreiben(pfad, inhalt);
        public void DateiAnhaengen(string pfad, string text) => f.DateiAnhaengen(pfad, text);
        public void OrdnerLoeschen(string pfad) => f.OrdnerLoeschen(pfad);
        public void LaufendeExeEntfernen(string exe) => f.LaufendeExeEntfernen(exe);
        public SetupDienst Dienst(string name) => f.Dienst(name)!;
        public void DienstEinrichten(DienstDefinition d) => f.DienstEinrichten(d);
        public void DienstStarten(string name) => f.DienstStarten(name);
        public void DienstStoppen(string name) => f.DienstStoppen(name);
        public void DienstLoeschen(string name) => f.DienstLoeschen(name);
        public int EigeneProzesseBeenden(string exe) => f.EigeneProzesseBeenden(exe);
        public object? RegistryWert(string schluessel, string name) => f.RegistryWert(schluessel, name);
        public bool RegistrySchluesselExistiert(string schluessel) => f.RegistrySchluesselExistiert(schluessel);
        public void RegistryWertSetzen(string schluessel, string name, object wert) => f.RegistryWertSetzen(schluessel, name, wert);
        public void RegistryWertLoeschen(string schluessel, string name) => f.RegistryWertLoeschen(schluessel, name);
        public void RegistrySchluesselLoeschen(string schluessel) => f.RegistrySchluesselLoeschen(schluessel);
        public void AuftragSchreiben(string pfad, string inhalt) => f.AuftragSchreiben(pfad, inhalt);
        public void VerknuepfungAnlegen(SetupVerknuepfung v) => f.VerknuepfungAnlegen(v);
        public void DateiLoeschen(string pfad) => f.DateiLoeschen(pfad);
        public bool OrdnerLeer(string pfad) => f.OrdnerLeer(pfad);
        public bool ServerErreichbar() => f.ServerErreichbar();
        public IReadOnlyList<string> RegistryUnterschluessel(string schluessel) => f.RegistryUnterschluessel(schluessel);
        public void DateiSchreibenBytes(string pfad, byte[] inhalt) => f.DateiSchreibenBytes(pfad, inhalt);
        public string? VerknuepfungZiel(string pfad) => f.VerknuepfungZiel(pfad);
        public bool LinkImPfad(string wurzel, string pfad) => f.LinkImPfad(wurzel, pfad);
        public bool AdminVertraut(string sid) => f.AdminVertraut(sid);
    }
}

/// <summary>Hilfen der Signaturgruppen: ein signiertes Manifest nachtraeglich veraendern.</summary>
internal static class WaechterSignaturTests
{
    /// <summary>Setzt ein Feld des serialisierten Manifests neu; die Signatur bleibt die alte.</summary>
    internal static byte[] Veraendert(byte[] manifest, string feld, object wert)
    {
        // Only the named field is replaced; the old signature field stays as it was.
        var json = System.Text.Json.Nodes.JsonNode.Parse(manifest)!.AsObject();
        json[feld] = JsonSerializer.SerializeToNode(wert);
        return Encoding.UTF8.GetBytes(json.ToJsonString());
    }
}
