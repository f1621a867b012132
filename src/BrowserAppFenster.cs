namespace FenvaRix;

/// <summary>Öffnet die lokale Begründungsseite in einem eigenen Brave-/Edge-App-Fenster mit eigenem Profil.</summary>
public sealed class BrowserAppFenster(string browser, string profil, Func<System.Diagnostics.ProcessStartInfo, bool>?
 starter = null) : IFensterOeffner
{
    public System.Diagnostics.ProcessStartInfo Info(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var ziel) || ziel.Scheme != Uri.UriSchemeHttp
            || ziel.Host != "127.0.0.1" || ziel.IsDefaultPort || !ziel.AbsolutePath.StartsWith("/s/", StringComparison.Ordinal)
            || url.Any(ch => ch is ' ' or '"' or '\'' || char.IsControl(ch))) throw new ArgumentException("Nur die lokale Sperrseite darf geöffnet werden.", nameof(url));
        // Starts the executable directly, not through the shell.
        var start = new System.Diagnostics.ProcessStartInfo(browser) { UseShellExecute = false };
        // Ohne Browser-Erststart, Standardbrowser-Meldung, Sync und Shell.
        foreach (var arg in new[] { "--app=" + url, "--user-data-dir=" + profil,
            "--no-first-run", "--no-default-browser-check", "--disable-sync" })
            start.ArgumentList.Add(arg);
        return start;
    }

    public void Oeffnen(string url)
    {
        try
        {
            var start = Info(url);
            if (starter is not null) starter(start);
            else System.Diagnostics.Process.Start(start)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException)
        {
            // Only the exception type name is logged. Exception types other than the three caught
            // ones propagate to the caller.
            WaechterCli.Log(new { aktion = "sperrseite-fenster-fehler", grund = ex.GetType().Name });
        }
    }

    /// <summary>Sucht Brave, sonst Microsoft Edge als vorinstallierten Fallback.</summary>
    public static string? Finden()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string lok = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] kandidaten =
        {
            Path.Combine(pf, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
            Path.Combine(lok, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
        };
        // List order sets the preference: machine-wide Brave, per-user Brave, then both Edge
        // paths. Returns null when none of them exists.
        return kandidaten.FirstOrDefault(File.Exists);
    }
}
