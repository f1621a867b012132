using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace FenvaRix;

/// <summary>Wann der Dienst nach Updates fragt.</summary>
public static class UpdatePlan
{
    /// <summary>1 bis 5 Minuten nach dem Dienststart.</summary>
    public static TimeSpan ErsteWartezeit(Random r) => TimeSpan.FromMinutes(1 + 4 * r.NextDouble());

    /// <summary>Alle 6 h plus 0 bis 30 Minuten Jitter.</summary>
    public static TimeSpan NaechsteWartezeit(Random r) => UpdateKonstanten.Intervall + UpdateKonstanten.MaxJitter * r.NextDouble();

    /// <summary>Nach einem abgebrochenen Download: Pause plus 0 bis 2 Minuten, sonst wie bisher.</summary>
    public static TimeSpan WartezeitNach(UpdateErgebnis? e, Random r) => e is { FruehWiederholen: true }
        ? UpdateKonstanten.DownloadPause + TimeSpan.FromMinutes(2) * r.NextDouble()
        : NaechsteWartezeit(r);
}

/// <summary>Manifest-Adresse aus update-quelle.txt (erste Zeile), sonst das Standard-Manifest.</summary>
public static class UpdateQuelleKonfig
{
    /// <summary>Null = keine Update-Pruefung (ungueltige oder unlesbare Konfiguration).</summary>
    public static Uri? Lesen(string pfad, Action<string> log)
    {
        try
        {
            // A missing file is not an error and selects the built-in manifest. A file that is
            // present but unusable disables checks by returning null.
            if (!File.Exists(pfad)) return new Uri(UpdateKonstanten.StandardManifest);
            // The size is checked before anything is read, so a file over 1024 bytes is never
            // loaded, even though only its first line would count.
            if (new FileInfo(pfad).Length > 1024)
            {
                log("Update-Quelle " + pfad + " zu gross - keine Update-Pruefung");
                return null;
            }
            // Only the first line is used, trimmed. An empty file gives an empty string, which
            // Pruefen judges like any other line.
            var zeile = File.ReadLines(pfad).FirstOrDefault()?.Trim() ?? "";
            // A rejected address arrives as UpdateAbgelehnt and ends in the first catch, so no
            // check runs.
            return UpdateAdresse.Pruefen(zeile, UpdateKonstanten.Host, ".json");
        }
        catch (UpdateAbgelehnt e) { log("Update-Quelle " + pfad + " ungueltig (" + e.Message + ") - keine Update-Pruefung"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { log("Update-Quelle " + pfad + " nicht lesbar (" + e.GetType().Name + ") - keine Update-Pruefung"); }
        // Reached only after a logged failure. Exception types other than the two caught ones
        // propagate to the caller.
        return null;
    }
}

/// <summary>Letztes Update-Ereignis fuer den Herzschlag (status.waechter.update).</summary>
public sealed record UpdateStatus(string Art, string Ziel, bool? SetupOk, string Text, DateTimeOffset Zeit);

/// <summary>Haelt Version, letztes Update-Ereignis und Helferschutz fuer den Relay-Herzschlag.</summary>
public sealed class UpdateStatusHalter(string version)
{
    private const int MaxText = 200;
    private readonly object sync = new();
    private UpdateStatus? aktuell, letztesSetup;

    public Func<HelferSchutzStatus>? Helfer { get; init; }

    public UpdateStatus? Aktuell { get { lock (sync) return aktuell; } }

    /// <summary>
    /// MaxText is 200, so a 250-character text becomes its first 200 characters plus "…", 201
    /// characters in all.
    /// </summary>
    private static string Kurz(string s) => s.Length <= MaxText ? s : s[..MaxText] + "…";

    public void Setzen(UpdateErgebnis e, DateTimeOffset zeit)
    {
        // Only the current event is replaced. letztesSetup stays, so the heartbeat keeps showing
        // the last setup result after later checks.
        lock (sync) aktuell = new UpdateStatus(e.Art.ToString().ToLowerInvariant(), e.Version, null, Kurz(e.Text), zeit);
    }

    public void SetupErgebnis(UpdateSetupErgebnis e)
    {
        var text = e.Ok
            ? "Setup " + e.Version + " OK" + (string.IsNullOrEmpty(e.Text) ? "" : ", " + e.Text)
            : "Setup " + e.Version + " fehlgeschlagen (Exit " + e.Exit + ")" + (string.IsNullOrEmpty(e.Text) ? "" : ": " + e.Text);
        // Both fields are set under one lock, and Heartbeat reads them under the same lock, so it
        // always sees them as one pair.
        lock (sync) aktuell = letztesSetup = new UpdateStatus(e.Ok ? "installiert" : "setup-fehlgeschlagen", e.Version, e.Ok, Kurz(text), e.Zeit);
    }

    /// <summary>Klein (Texte gekuerzt), als RelayKanalOptionen.StatusZusatz.</summary>
    public object Heartbeat()
    {
        UpdateStatus? u, l;
        // The records are immutable, so copying the two references under the lock is enough to
        // build the object outside it.
        lock (sync) (u, l) = (aktuell, letztesSetup);
        // Helfer runs outside the lock, so a slow delegate does not hold up Setzen or
        // SetupErgebnis.
        return new { waechterVersion = version, update = u, letztesSetup = l, helfer = Helfer?.Invoke() };
    }
}

/// <summary>Dienstseite des Updates: Setup-Ergebnis uebernehmen, Update-Ordner aufraeumen, Pruefschleife.</summary>
public static class UpdateDienst
{
    public static void SetupErgebnisUebernehmen(string ordner, UpdateStatusHalter status, Action<string> log)
    {
        var datei = Path.Combine(ordner, "ergebnis.json");
        if (!File.Exists(datei)) return;
        try
        {
            // A file over 4096 bytes is not parsed and counts as invalid.
            var e = new FileInfo(datei).Length <= 4096
                ? JsonSerializer.Deserialize<UpdateSetupErgebnis>(File.ReadAllText(datei), ScreenTimeJson.Options)
                : null;
            // A null result, which JSON "null" also gives, or an invalid version rejects the whole
            // result.
            if (e != null && UpdateManifestFormat.VersionGueltig(e.Version))
            {
                status.SetupErgebnis(e);
                log("Setup-Ergebnis: " + status.Aktuell?.Text);
            }
            else log("Setup-Ergebnis ungueltig - verworfen");
        }
        catch (JsonException) { log("Setup-Ergebnis defekt - verworfen"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log("Setup-Ergebnis nicht lesbar (" + e.GetType().Name + ")"); }
        finally
        {
            // The file is deleted in every case, so a result is taken over at most once and a
            // broken file is not reported on every round. A failed delete is ignored, and the file
            // is simply read again next round.
            try { File.Delete(datei); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Entfernt die Setup-Kopie, Teil-Dateien (mit Frist: nur aeltere) und die Sicherung der alten EXE,
    /// solange keine Gesundpruefung laeuft. Versuche, Liste und Marke bleiben.</summary>
    public static void Aufraeumen(string ordner, Action<string> log, DateTimeOffset? teilFrist = null)
    {
        if (!Directory.Exists(ordner)) return;
        var weg = new List<string> { Path.Combine(ordner, WaechterDienstNamen.Exe) };
        // With teilFrist, only .part files last written before that instant are removed. Without
        // it, all of them go.
        weg.AddRange(Directory.EnumerateFiles(ordner, "*.part")
            .Where(f => teilFrist == null || File.GetLastWriteTimeUtc(f) < teilFrist.Value.UtcDateTime));
        // vorherige.exe is kept for as long as gesundpruefung.json exists.
        if (File.Exists(Path.Combine(ordner, "gesundpruefung.json")))
            log("Aufraeumen: vorherige.exe bleibt (Gesundpruefung des Setups laeuft)");
        else weg.Add(Path.Combine(ordner, "vorherige.exe"));
        // Each deletion fails on its own, so one locked file does not stop the rest.
        foreach (var f in weg.Where(File.Exists))
        {
            try { File.Delete(f); log("Aufraeumen: " + Path.GetFileName(f) + " entfernt"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { log("Aufraeumen: " + Path.GetFileName(f) + " nicht entfernbar (" + e.GetType().Name + ")"); }
        }
    }

    /// <summary>
    /// Update-Schleife des Dienstes: vor jeder Pruefung Setup-Ergebnis uebernehmen und aufraeumen; die erste
    /// Pruefung 1-5 Min. nach dem Start, danach nach UpdatePlan. Endet mit ct.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static async Task LaufAsync(WaechterPfade p, string kindKonto, UpdateStatusHalter status, Action<string> log, CancellationToken ct)
    {
        var zufall = new Random();
        var warte = UpdatePlan.ErsteWartezeit(zufall);
        while (true)
        {
            // Taking over the result and tidying up happen before the wait, so a setup result is
            // reported soon after a service start, not only after the first check.
            SetupErgebnisUebernehmen(p.Update, status, log);
            Aufraeumen(p.Update, log, DateTimeOffset.UtcNow - UpdateKonstanten.TeilDateiMaxAlter);
            // Cancellation throws here, and that is the only way out of the loop.
            await Task.Delay(warte, ct);
            // Stays null when no check ran (no manifest or a file error), and WartezeitNach then
            // uses the normal interval.
            UpdateErgebnis? e = null;
            try
            {
                if (UpdateQuelleKonfig.Lesen(p.UpdateQuelle, log) is { } manifest)
                {
                    // A new HTTP source for each check, disposed when the check ends.
                    using var quelle = new HttpUpdateQuelle(UpdateHttp.StandardHandler());
                    e = await new WaechterUpdater(UpdateOptionen.Produktion(manifest, kindKonto), quelle,
                        new WindowsUpdateSystem(p.Update), () => DateTimeOffset.Now, log).PruefenAsync(ct);
                    status.Setzen(e, DateTimeOffset.Now);
                }
            }
            // A file error in the update folder ends this check, not the service's update loop.
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            { log("Update-Pruefung: " + x.GetType().Name + ": " + x.Message); }
            // After an aborted download the wait is DownloadPause plus 0 to 2 minutes. Otherwise
            // it is Intervall plus 0 to MaxJitter.
            warte = UpdatePlan.WartezeitNach(e, zufall);
        }
    }
}

/// <summary>Rechte des Update-Ordners: geschuetzt, nur SYSTEM und Administratoren.</summary>
[SupportedOSPlatform("windows")]
public static class UpdateAcl
{
    public static DirectorySecurity Erzeugen()
    {
        var s = new DirectorySecurity();
        // Protected with inherited rules neither kept nor copied, so only the two entries below
        // apply.
        s.SetAccessRuleProtection(true, false);
        // Full control for both, inherited by subfolders and files.
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            s.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        return s;
    }
}

/// <summary>Das echte System fuer den Updater: Update-Ordner mit ACL, Versionsabfrage, Setup-Start.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateSystem(string ordner) : IUpdateSystem
{
    public string UpdateOrdner => ordner;

    public void OrdnerVorbereiten()
    {
        var d = new DirectoryInfo(ordner);
        // An existing folder also has its ACL replaced, so a folder created earlier with other
        // rights ends up in the same state.
        if (d.Exists) d.SetAccessControl(UpdateAcl.Erzeugen());
        else d.Create(UpdateAcl.Erzeugen());
    }

    public string? VersionAbfragen(string exe) => ExeVersion.Abfragen(exe, TimeSpan.FromSeconds(60));

    public void SetupStarten(string exe, IReadOnlyList<string> args)
    {
        // No shell, with the update folder as working directory. ArgumentList passes each argument
        // as its own item.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = ordner };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // A null from Process.Start becomes an exception. The handle is released at once and the
        // setup is not waited for.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Setup nicht gestartet");
    }
}
