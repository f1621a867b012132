using System.Security.Cryptography;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Eine Update-Pruefung des Dienstes: signiertes Manifest laden und pruefen, Sperren beachten,
/// Datei laden (mit Fortsetzen), sha256/Groesse/Version pruefen und das Setup mit /update starten.
/// </summary>
public sealed class WaechterUpdater(UpdateOptionen optionen, IUpdateQuelle quelle, IUpdateSystem system,
    Func<DateTimeOffset> jetzt, Action<string> log)
{
    public static string Version => WaechterDienstNamen.Version;
    public static string StandardManifestUrl => UpdateKonstanten.StandardManifest;

    public static bool AdresseVerwendbar(string url, string endung)
    {
        try { UpdateAdresse.Pruefen(url, UpdateKonstanten.Host, endung); return true; }
        catch (UpdateAbgelehnt) { return false; }
    }

    private UpdateErgebnis Ende(UpdateArt art, string version, string text, bool frueh = false)
    {
        // An empty version is left out of the log line.
        log("Update " + art.ToString().ToLowerInvariant() + (version.Length > 0 ? " " + version : "") + ": " + text);
        return new UpdateErgebnis(art, version, text, frueh);
    }

    /// <summary>
    /// A TaskCanceledException without requested cancellation is treated as a transport abort, such
    /// as an HttpClient timeout. Real cancellation propagates.
    /// </summary>
    private static bool Abbruch(Exception e, CancellationToken ct) =>
        e is IOException or HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested);

    public async Task<UpdateErgebnis> PruefenAsync(CancellationToken ct)
    {
        byte[] roh;
        // A manifest that cannot be loaded ends as Fehler and records no attempt.
        try { roh = await quelle.ManifestLaden(optionen.ManifestUrl, ct); }
        catch (UpdateAbgelehnt e) { return Ende(UpdateArt.Fehler, "", "Manifest nicht ladbar: " + e.Message); }
        catch (Exception e) when (Abbruch(e, ct)) { return Ende(UpdateArt.Fehler, "", "Manifest nicht ladbar: " + e.Message); }

        // Format, signature (exactly one trusted key) and address are checked before anything
        // else; a rejection here uses no attempt.
        UpdateManifest m;
        try
        {
            m = UpdateManifestFormat.Parsen(roh);
            if (!UpdateManifestFormat.SignaturGueltig(m, optionen.VertrauenswuerdigeSchluessel))
                throw new UpdateAbgelehnt("Signatur ungueltig");
            UpdateAdresse.Pruefen(m.Url, optionen.ErlaubterHost, ".exe");
        }
        catch (UpdateAbgelehnt e) { return Ende(UpdateArt.Abgelehnt, "", "Manifest abgelehnt: " + e.Message); }

        string v = m.Version, ordner = system.UpdateOrdner;
        if (!UpdateManifestFormat.IstNeuer(v, optionen.AktuelleVersion))
            return Ende(UpdateArt.Aktuell, v, "kein neueres Update (installiert " + optionen.AktuelleVersion + ")");
        // A version that was rolled back is never installed again. This path logs its own line
        // instead of using Ende.
        if (UpdateNichtInstallieren.Gesperrt(Path.Combine(ordner, "nicht-installieren.json"), v) is { } zurueck)
        {
            log("gesperrt " + v + " (zurueckgestellt " + zurueck.ToString("u") + ")");
            return new UpdateErgebnis(UpdateArt.Gesperrt, v, v + " wurde zurueckgestellt und wird nicht erneut installiert");
        }
        var versuche = new UpdateVersuche(Path.Combine(ordner, "versuche.json"));
        var t = jetzt();
        if (versuche.Gesperrt(v, t) is { } letzter)
            return Ende(UpdateArt.Gesperrt, v, "hoechstens ein Versuch je 6 h (letzter " + letzter.ToString("u") + ")");
        var downloads = new UpdateDownloads(Path.Combine(ordner, "downloads.json"));
        var starts = downloads.Im(v, t);
        if (starts.Count >= UpdateKonstanten.MaxDownloadVersuche)
            return Ende(UpdateArt.Gesperrt, v, $"hoechstens {UpdateKonstanten.MaxDownloadVersuche} Download-Versuche je 24 h");
        // Duration() makes a start counted even when the clock was set back.
        if (starts.Count > 0 && (t - starts.Max()).Duration() < UpdateKonstanten.DownloadPause)
            return Ende(UpdateArt.Gesperrt, v, "Download abgebrochen - Pause 30 Min. bis zum Fortsetzen");

        // The start is recorded before loading, so an aborted download still counts toward the
        // limit and the pause.
        system.OrdnerVorbereiten();
        downloads.Merken(v, t);
        var teil = Path.Combine(ordner, v + ".part");
        var uri = new Uri(m.Url);
        try
        {
            // A part file is resumed once; if the result does not match, it is discarded and
            // loaded once more from the start.
            for (int lauf = 0; ; lauf++)
            {
                // Only the first run resumes from an existing part file; the second run always
                // starts at 0.
                long ab = lauf == 0 && File.Exists(teil) ? new FileInfo(teil).Length : 0;
                // A part file as large as or larger than announced is reloaded from 0. For
                // example, with Groesse 1000 and a part of 1000 bytes, ab becomes 0.
                await Laden(uri, teil, ab < m.Groesse ? ab : 0, m.Groesse, ct);
                string? fehler = Pruefen(teil, m);
                if (fehler == null) break;
                File.Delete(teil);
                log("Teil-Datei " + v + " verworfen: " + fehler);
                // A second mismatch is final; it is rejected and counted as an attempt.
                if (lauf > 0) throw new UpdateAbgelehnt(fehler);
            }
        }
        catch (UpdateAbgelehnt e)
        {
            // The bad part file is removed so no later check resumes from it.
            if (File.Exists(teil)) File.Delete(teil);
            versuche.Merken(v, t);
            return Ende(UpdateArt.Abgelehnt, v, "Download abgelehnt: " + e.Message);
        }
        catch (Exception e) when (Abbruch(e, ct))
        {
            // A transport abort keeps the part file for resuming and records no attempt.
            long n = File.Exists(teil) ? new FileInfo(teil).Length : 0;
            return Ende(UpdateArt.Fehler, v, $"Download abgebrochen ({e.Message}); Teil-Datei bleibt {n} Byte", true);
        }

        var exe = Path.Combine(ordner, WaechterDienstNamen.Exe);
        File.Move(teil, exe, overwrite: true);
        // After a complete download the attempt is recorded and the download counter for this
        // version is cleared.
        versuche.Merken(v, t);
        downloads.Entfernen(v);
        var gemeldet = system.VersionAbfragen(exe);
        // The new EXE has to report exactly the manifest version (ordinal comparison); otherwise
        // it is deleted.
        if (!string.Equals(gemeldet, v, StringComparison.Ordinal))
        {
            File.Delete(exe);
            return Ende(UpdateArt.Abgelehnt, v, $"neue EXE meldet Version '{gemeldet ?? "(keine)"}' statt {v}");
        }
        // Only these start errors become Fehler; any other exception propagates.
        try { system.SetupStarten(exe, ["/install", "/quiet", "/kind=" + optionen.KindKonto, "/update"]); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        { return Ende(UpdateArt.Fehler, v, "Setup nicht startbar: " + e.Message); }
        return Ende(UpdateArt.Gestartet, v, "Setup " + v + " gestartet (/update)");
    }

    private async Task Laden(Uri url, string teil, long ab, long groesse, CancellationToken ct)
    {
        FileStream? datei = null;
        try
        {
            await quelle.DateiFortsetzen(url, ab, von =>
            {
                // The source may call beginn more than once, so the previous stream is closed
                // first.
                datei?.Dispose();
                datei = new FileStream(teil, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                // Anything beyond von is cut off, so a source that restarts at 0 overwrites the
                // file from the start.
                datei.SetLength(von);
                datei.Position = von;
                return new Begrenzt(datei, groesse);
            }, groesse, ct);
        }
        finally
        {
            // The flush uses None so bytes already received reach the disk even after
            // cancellation.
            if (datei != null) { await datei.FlushAsync(CancellationToken.None); await datei.DisposeAsync(); }
        }
    }

    private static string? Pruefen(string teil, UpdateManifest m)
    {
        if (!File.Exists(teil) || new FileInfo(teil).Length != m.Groesse)
            return $"Groesse {(File.Exists(teil) ? new FileInfo(teil).Length : 0)} statt {m.Groesse}";
        using var f = File.OpenRead(teil);
        // The hash is compared as lowercase hex, ordinal, so the manifest value has to be
        // lowercase to match.
        return Convert.ToHexStringLower(SHA256.HashData(f)) == m.Sha256 ? null : "sha256 passt nicht zum Manifest";
    }

    /// <summary>Schreibt hoechstens bis zur angekuendigten Groesse; mehr bricht sofort ab.</summary>
    private sealed class Begrenzt(FileStream ziel, long max) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => ziel.Length;
        public override long Position { get => ziel.Position; set => throw new NotSupportedException(); }
        public override void Flush() => ziel.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The check comes before writing, so no byte beyond max reaches the file. For example,
            // max 1000, position 900 and count 200 throws. UpdateAbgelehnt then rejects the
            // download.
            if (ziel.Position + count > max) throw new UpdateAbgelehnt("Server liefert mehr als angekuendigt (" + max + " Byte)");
            ziel.Write(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            if (ziel.Position + buffer.Length > max) throw new UpdateAbgelehnt("Server liefert mehr als angekuendigt (" + max + " Byte)");
            await ziel.WriteAsync(buffer, ct);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    }
}

/// <summary>Download-Starts je Version (downloads.json): hoechstens 6 in 24 h, 30 Min. Pause nach einem Abbruch.</summary>
internal sealed class UpdateDownloads(string datei)
{
    private Dictionary<string, List<DateTimeOffset>> Laden()
    {
        try
        {
            // A file over 16384 bytes or unreadable JSON is treated as empty. Other IO errors
            // propagate.
            if (File.Exists(datei) && new FileInfo(datei).Length <= 16384)
                return JsonSerializer.Deserialize<Dictionary<string, List<DateTimeOffset>>>(File.ReadAllText(datei), ScreenTimeJson.Options) ?? [];
        }
        catch (JsonException) { }
        return [];
    }

    public List<DateTimeOffset> Im(string version, DateTimeOffset jetzt)
        => Laden().GetValueOrDefault(version)?.Where(x => (jetzt - x).Duration() < UpdateKonstanten.DownloadFenster).ToList() ?? [];

    public void Merken(string version, DateTimeOffset jetzt)
    {
        var d = Laden();
        // Starts outside the window are dropped while the new one is added.
        d[version] = [.. Im(version, jetzt), jetzt];
        Speichern(d);
    }

    public void Entfernen(string version)
    {
        var d = Laden();
        if (d.Remove(version)) Speichern(d);
    }

    private void Speichern(Dictionary<string, List<DateTimeOffset>> d)
    {
        // A unique temporary name keeps concurrent writers apart. The finally block removes it if
        // the move did not consume it.
        var neu = datei + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(neu, JsonSerializer.Serialize(d, ScreenTimeJson.Options));
            PrivateStoreFiles.ReplaceByMove(neu, datei);
        }
        finally
        {
            if (File.Exists(neu)) File.Delete(neu);
        }
    }
}
