using System.Diagnostics;

namespace FenvaRix;

/// <summary>Fragt eine EXE nach ihrer Version (erste Zeile von "--version").</summary>
public static class ExeVersion
{
    /// <summary>Prueft den PE-Kopf (MZ, e_lfanew, "PE\0\0"), damit nur echte Programme gestartet werden.</summary>
    public static bool IstPe(string pfad)
    {
        try
        {
            if (!File.Exists(pfad)) return false;
            using var f = File.OpenRead(pfad);
            var kopf = new byte[64];
            if (f.ReadAtLeast(kopf, 64, false) < 64 || kopf[0] != 'M' || kopf[1] != 'Z') return false;
            long pe = BitConverter.ToInt32(kopf, 0x3C);
            if (pe < 64 || pe > f.Length - 4) return false;
            f.Position = pe;
            var sig = new byte[4];
            return f.ReadAtLeast(sig, 4, false) == 4 && sig[0] == 'P' && sig[1] == 'E' && sig[2] == 0 && sig[3] == 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public static string? Abfragen(string exe, TimeSpan limit)
    {
        if (!IstPe(exe)) return null;
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            psi.ArgumentList.Add("--version");
            using var p = Process.Start(psi);
            if (p == null) return null;
            var lesen = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(limit))
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
                return null;
            }
            var zeile = lesen.Result.Split('\n')[0].Trim();
            return zeile.Length is > 0 and <= 32 ? zeile : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        { return null; }
    }
}

/// <summary>Laeuft der Selbsttest in einem Testhost (Bruecke), gibt es keine eigene Waechter-EXE zum Starten.</summary>
public static class OhneEigeneExe
{
    public static bool Gilt(string? prozessPfad, string? bruecke)
        => bruecke == "1" && string.Equals(Path.GetFileName(prozessPfad), "testhost.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>True (und gemeldet), wenn der Fall ohne eigene EXE entfaellt.</summary>
    public static bool Aus(string fall)
    {
        if (!Gilt(Environment.ProcessPath, Environment.GetEnvironmentVariable("FG_STRYKER_BRUECKE"))) return false;
        Console.WriteLine("AUS  " + fall + " (Testhost ohne eigene EXE)");
        return true;
    }
}
