using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting;

namespace FenvaRix;

/// <summary>
/// Mitgelaufene Sicherung der Daten-Dateien – bewusst nicht Lernverlauf-speziell, sondern für jede
/// Datei, die wir besitzen und die nur lokal lebt (die Regel für die Lernverlaufs-Datei gilt
/// ausdrücklich als Vorlage für andere Dateien dieser Art).
///
/// Wir sichern, die Eltern stellen zurück – nie automatisch
/// („Wiederherstellung ist Elternsache und nichts anderes“). Sichtbar: die Sicherung nimmt einen
/// fertigen Stand, nie ein Zwischenergebnis; ein Rücknehmen kann man selbst wieder zurücknehmen,
/// weil die beschädigte Datei ausdrücklich als „.kaputt-…“ aufbewahrt wird.
///
/// Version und Komponente stehen nie in dieser Datei – die Datei-Form bringt beides schon mit.
/// </summary>
public sealed class DatenSicherung
{
    private TimeProvider uhr;
    private int aufbewahrung;

    private readonly string wurzel;
    private readonly Lock sync = new();

    public DatenSicherung(string wurzel, TimeProvider uhr, int aufbewahrung = 14)
    {
        this.uhr = uhr;
        this.aufbewahrung = aufbewahrung;
        this.wurzel = Path.GetFullPath(wurzel);
    }

    public static string StandardOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTAVO-FamilyGuard", "sicherungen");

    /// <summary>
    /// Der Ordner einer bestimmten Datei besteht aus ihrem Dateinamen plus einem kurzen Fingerabdruck
    /// des vollen Pfads. Zwei Geräte-Arten, die beide „kind1.json“ heißen, dürfen nicht denselben
    /// Ordner teilen.
    /// </summary>
    private string Ordner(string datei)
    {
        var voll = Path.GetFullPath(datei);
        // First 8 hex chars of SHA-256 over the lower-cased full path, so the same file under
        // different casing maps to one folder while equal names in different folders get separate
        // ones.
        var marke = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(voll.ToLowerInvariant())))[..8];
        return Path.Combine(wurzel, Path.GetFileNameWithoutExtension(voll) + "-" + marke);
    }

    /// <summary>
    /// Der aus dem Dateinamen abgelesene Zeitstempel – nicht der Dateisystem-, sondern der unseres
    /// eigenen Schreibens. Eine manipulierte Dateiuhr allein soll nicht die „tägliche“
    /// Sicherung fälschlich als frisch erscheinen lassen.
    /// </summary>
    private static bool ZeitAus(string pfad, out DateTimeOffset t)
    {
        var name = Path.GetFileName(pfad);
        var z = default(DateTime);
        // Only names starting with a 19-character stamp like 20240102-030405-678 count; files
        // without it are ignored by listing, pruning and restore.
        var ok = name.Length > 19 && DateTime.TryParseExact(name[..19], "yyyyMMdd-HHmmss-fff",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out z);
        t = ok ? new DateTimeOffset(z, TimeSpan.Zero) : default;
        return ok;
    }

    /// <summary>Absteigend: die neueste erste.</summary>
    public IReadOnlyList<string> Sicherungen(string datei) =>
        !Directory.Exists(Ordner(datei))
            ? []
            : Directory.GetFiles(Ordner(datei), "*.json")
                .Where(f => ZeitAus(f, out _))
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)
                .ToList();

    /// <summary>
    /// Nimmt die Sicherung für <paramref name="datei"/>. Gibt es die Datei nicht (z. B. im Testbetrieb,
    /// wo der Geräte-Datenordner angelegt, aber noch niemand gefragt hat), ist das keine Panne der
    /// Sicherung und auch kein Fehler: es gibt nichts zu sichern.
    /// </summary>
    public string? Sichern(string datei, string grund)
    {
        if (!File.Exists(datei))
        {
            return null;
        }
        // grund becomes part of the file name: 1–40 ASCII letters, digits or hyphens only, so it
        // cannot add path separators.
        if (grund.Length > 40 || grund.Length == 0 || grund.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
        {
            throw new ArgumentException("Ungueltiger Grund.", nameof(grund));
        }
        using (sync.EnterScope())
        {
            PrivateStoreFiles.PrepareDirectory(wurzel);
            var ordner = Ordner(datei);
            PrivateStoreFiles.PrepareDirectory(ordner);
            var inhalt = File.ReadAllBytes(datei);
            var stempel = uhr.GetUtcNow().UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            var pfad = Path.Combine(ordner, $"{stempel}-{grund}.json");
            // Two backups within the same millisecond get -1, -2 … suffixes instead of
            // overwriting.
            for (var k = 1; File.Exists(pfad); k++)
            {
                pfad = Path.Combine(ordner, $"{stempel}-{grund}-{k}.json");
            }
            // CreateNew plus flush to disk before writing the checksum, so a checksum file only
            // exists for fully written data.
            using (var f = PrivateStoreFiles.OpenPrivate(pfad, FileMode.CreateNew))
            {
                f.Write(inhalt);
                f.Flush(true);
            }
            using (var f = PrivateStoreFiles.OpenPrivate(pfad + ".sha256", FileMode.CreateNew))
            {
                f.Write(Encoding.ASCII.GetBytes(Convert.ToHexStringLower(SHA256.HashData(inhalt))));
                f.Flush(true);
            }
            // Keeps the newest aufbewahrung files (default 14); older backups and their checksums
            // are deleted, including the one just written if the clock went backwards.
            foreach (var alt in Sicherungen(datei).Skip(aufbewahrung))
            {
                File.Delete(alt);
                File.Delete(alt + ".sha256");
            }
            return pfad;
        }
    }

    /// <summary>„Verschieben von von auf nach“ – der Migrations-Pfad.</summary>
    public string? VorMigration(string datei, int von, int nach) =>
        Sichern(datei, $"vor-migration-{von}-{nach}");

    /// <summary>Fällig, wenn es keine Sicherung gibt oder die neueste mindestens 24 Stunden alt ist.</summary>
    public bool TaeglichFaellig(string datei)
    {
        var neueste = Sicherungen(datei).FirstOrDefault();
        // A name whose stamp cannot be parsed counts as due; a backup with a future stamp keeps it
        // not due until 24 hours after that stamp.
        return neueste is null || !ZeitAus(neueste, out var wann) || uhr.GetUtcNow() - wann >= TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Für den Geräte-Spiegel (DienstSpiegel) – kein Anspruch auf alle denkbaren Ursachen, eine
    /// nicht mehr lesbare Datei wird als vollständige gewertet und beiseitegelegt.
    /// </summary>
    internal bool Wiederherstellen(string datei, Func<byte[], bool> gueltig, Action<string>? warnung = null)
    {
        using (sync.EnterScope())
        {
            // Tries newest first and takes the first backup whose checksum file exists, matches,
            // and passes gueltig; unreadable candidates are skipped.
            foreach (var kandidat in Sicherungen(datei))
            {
                byte[] inhalt;
                string pruefsumme;
                try
                {
                    inhalt = File.ReadAllBytes(kandidat);
                    pruefsumme = File.ReadAllText(kandidat + ".sha256").Trim();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                if (!string.Equals(pruefsumme, Convert.ToHexStringLower(SHA256.HashData(inhalt)), StringComparison.Ordinal))
                {
                    continue;
                }
                if (!gueltig(inhalt))
                {
                    continue;
                }
                var zielOrdner = Path.GetDirectoryName(Path.GetFullPath(datei))!;
                var kaputt = datei + ".kaputt-" + uhr.GetUtcNow().UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                // The current file is moved aside, not deleted, so the restore can itself be
                // undone.
                if (File.Exists(datei))
                {
                    File.Move(datei, kaputt);
                }
                // Written to a temp file in the target folder first, so datei is replaced by a
                // move and never seen half-written.
                var kopie = Path.Combine(zielOrdner, "wiederherstellen-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (var f = PrivateStoreFiles.OpenPrivate(kopie, FileMode.CreateNew))
                {
                    f.Write(inhalt);
                    f.Flush(true);
                }
                PrivateStoreFiles.ReplaceByMove(kopie, datei);
                warnung?.Invoke($"{Path.GetFileName(datei)} war beschädigt – Sicherung {Path.GetFileName(kandidat)} zurückgespielt, beschädigte Datei als {Path.GetFileName(kaputt)} aufbewahrt.");
                return true;
            }
            // false means no usable backup; datei is then left untouched.
            return false;
        }
    }
}

/// <summary>
/// Hält die tägliche Sicherung der Eltern-Daten von einer Stelle aus lebendig – ohne die
/// Solo/Eltern-Trennung anzutasten und ohne an irgendeiner Stelle die Filter zu berühren.
/// Jede Sicherung ist einzeln abgegrenzt: ist eine Sicherung beschädigt, bricht sie nur ab, alle
/// übrigen laufen weiter.
/// </summary>
public sealed class DatenSicherungsDienst(
    DatenSicherung sicherung,
    Func<IEnumerable<string>> dateien,
    TimeProvider uhr,
    Action<string>? warnung = null) : BackgroundService
{
    private DatenSicherung sicherung = sicherung;
    private Func<IEnumerable<string>> dateien = dateien;
    private TimeProvider uhr = uhr;
    private Action<string>? warnung = warnung;

    public void Lauf()
    {
        foreach (var datei in dateien())
        {
            try
            {
                // Each file is handled on its own; a failure is only reported and the loop goes on
                // with the next file.
                if (File.Exists(datei) && sicherung.TaeglichFaellig(datei))
                {
                    sicherung.Sichern(datei, "taeglich");
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                warnung?.Invoke($"Sicherung von {Path.GetFileName(datei)} fehlgeschlagen: {e.GetType().Name}");
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            Lauf();
            try
            {
                // Checks hourly; the 24-hour rule in TaeglichFaellig decides whether anything is
                // written.
                await Task.Delay(TimeSpan.FromHours(1), uhr, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
