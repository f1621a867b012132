using System.Text.Json;

namespace FenvaRix;

/// <summary>Ergebnis eines Setup-Laufs mit /update, abgelegt als update\ergebnis.json fuer den Dienst.</summary>
public sealed record UpdateSetupErgebnis(string Version, bool Ok, int Exit, DateTimeOffset Zeit, string? Text = null);

/// <summary>Gesund-Marke: die laufende Version hat einen angenommenen Herzschlag und eine geladene Regel.</summary>
public sealed record GesundMarke(string Version, DateTimeOffset Zeit)
{
    public string Json() => JsonSerializer.Serialize(this, ScreenTimeJson.Options);

    /// <summary>Hoechstens 1 KB, gueltige a.b.c-Version; sonst null.</summary>
    public static GesundMarke? Parsen(string? json)
    {
        // The length is checked in characters before parsing, so longer input is never
        // deserialized.
        if (json == null || json.Length > 1024) return null;
        try
        {
            var m = JsonSerializer.Deserialize<GesundMarke>(json, ScreenTimeJson.Options);
            // Deserialize returns null for the JSON literal null, which is rejected the same way
            // as an invalid version.
            return m != null && UpdateManifestFormat.VersionGueltig(m.Version) ? m : null;
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>Regeln der Gesundpruefung nach einem /update.</summary>
public static class UpdateGesundheit
{
    public static readonly TimeSpan MaxWartezeit = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan Abfrage = TimeSpan.FromSeconds(15);

    /// <summary>Ein Takt ohne Fehler mit vorhandener Regel.</summary>
    public static bool RegelGeladen(DienstStatus? status, ScreenTimePolicy? regel)
        => status != null && regel != null && !status.Zustand.StartsWith("takt-fehler", StringComparison.Ordinal);

    /// <summary>Der Relay hat einen Herzschlag dieses Dienststarts angenommen.</summary>
    public static bool HerzschlagAngenommen(RelayPolicyChannel? kanal) => kanal?.LetzterHerzschlag != null;
}

/// <summary>Schreibt die Gesund-Marke (update\gesund.json) einmal je Dienststart.</summary>
public sealed class GesundMelder(string updateOrdner, string version, Func<DateTimeOffset> jetzt, Action<string> log)
{
    private readonly string datei = Path.Combine(updateOrdner, "gesund.json");
    private bool geschrieben, ohneOrdner, fehlerGemeldet;

    public bool Pruefen(bool herzschlagAngenommen, DienstStatus? status, ScreenTimePolicy? regel)
    {
        // After one success, every later call returns true without touching the disk.
        if (geschrieben) return true;
        // ohneOrdner stays set, so the missing folder is logged once and a folder created later
        // goes unnoticed until the next start.
        if (ohneOrdner || !herzschlagAngenommen || !UpdateGesundheit.RegelGeladen(status, regel)) return false;
        // The folder belongs to setup (ACL); a fresh install without one gets no marker.
        if (!Directory.Exists(updateOrdner))
        {
            ohneOrdner = true;
            log("Gesund-Marke: kein Update-Ordner (" + updateOrdner + ") - keine Marke");
            return false;
        }
        // The marker is written to a unique temporary file first, so a failed write leaves the
        // existing gesund.json untouched.
        var neu = datei + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(neu, new GesundMarke(version, jetzt()).Json());
            PrivateStoreFiles.ReplaceByMove(neu, datei);
            geschrieben = true;
            log("Gesund-Marke " + version + " geschrieben");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A write failure is logged only once per start. Later calls still retry and return
            // false quietly.
            if (!fehlerGemeldet) log("Gesund-Marke " + version + " nicht schreibbar (" + e.GetType().Name + ")");
            fehlerGemeldet = true;
            return false;
        }
        finally
        {
            // The temporary file remains only when the move did not happen. Delete errors are
            // ignored.
            try { if (File.Exists(neu)) File.Delete(neu); } catch (IOException) { }
        }
    }

    public GesundMarke? Marke()
    {
        // A missing, unreadable or invalid marker all give null.
        try { return File.Exists(datei) ? GesundMarke.Parsen(File.ReadAllText(datei)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>Liste 'nicht erneut installieren' (update\nicht-installieren.json): Version -> Zeitpunkt.</summary>
public static class UpdateNichtInstallieren
{
    private const int MaxZeichen = 16384, MaxEintraege = 50;

    public static IReadOnlyDictionary<string, DateTimeOffset> Lesen(string? json)
    {
        // A broken or oversized list counts as empty, so it never blocks every update.
        if (json == null || json.Length > MaxZeichen) return new Dictionary<string, DateTimeOffset>();
        try
        {
            var d = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(json, ScreenTimeJson.Options);
            // Entries whose key is not a valid version are dropped, and the rest are kept.
            return (d ?? []).Where(x => UpdateManifestFormat.VersionGueltig(x.Key)).ToDictionary(x => x.Key, x => x.Value);
        }
        catch (JsonException) { return new Dictionary<string, DateTimeOffset>(); }
    }

    /// <summary>
    /// A broken list counts as empty, so the version is then not blocked.
    /// </summary>
    public static bool Enthaelt(string? json, string version) => Lesen(json).ContainsKey(version);

    public static string MitEintrag(string? json, string version, DateTimeOffset zeit)
    {
        var d = Lesen(json).ToDictionary(x => x.Key, x => x.Value);
        // Adding a version that is already listed overwrites its time.
        d[version] = zeit;
        // Keeps the 50 entries with the latest times. With 50 entries, adding one drops the
        // oldest, which can be the new entry itself if its time is older than all the others.
        return JsonSerializer.Serialize(d.OrderByDescending(x => x.Value).Take(MaxEintraege).ToDictionary(x => x.Key, x => x.Value),
            ScreenTimeJson.Options);
    }

    public static DateTimeOffset? Gesperrt(string datei, string version)
    {
        try
        {
            // The file length in bytes is compared with MaxZeichen, so a file over 16384 bytes is
            // never read.
            if (!File.Exists(datei) || new FileInfo(datei).Length > MaxZeichen) return null;
            // Null means not blocked. Otherwise it is the time the version was recorded.
            return Lesen(File.ReadAllText(datei)).TryGetValue(version, out var t) ? t : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
