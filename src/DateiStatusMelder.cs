using System.Text.Json;

namespace FenvaRix;

// StatusMelder des Dienstes, der den aktuellen Zustand im Zustandsordner
// ablegt.
//
// Ablauf je Melden-Aufruf: aktuellen Zustand ins temporaere Schwesterdokument
// schreiben, dann das Dokument in einem Schritt ersetzen. So sieht ein Leser
// nur einen vollstaendigen Zustand. Jeder Zustandswechsel wird genau einmal
// gemeldet.
public sealed class DateiStatusMelder : IDienstStatusMelder
{
    private readonly string ordner;
    private string? zuletzt;

    public DateiStatusMelder(string ordner)
    {
        this.ordner = ordner;
    }

    public event Action<DienstStatus>? Gewechselt;

    public void Melden(DienstStatus s)
    {
        // The file is replaced in one step, so a reader never sees a half-written state document.
        var ziel = Path.Combine(ordner, "dienst-status.json");
        // A fresh random suffix per call keeps two overlapping calls from writing the same
        // temporary file.
        var tmp = ziel + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, ScreenTimeJson.Options));
            File.Move(tmp, ziel, overwrite: true);
        }
        finally
        {
            // The temporary file is left over only if writing or moving failed; deleting it keeps
            // the folder from filling with leftovers.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
        // The event fires only when the state changes, even though the file is rewritten on every
        // call.
        if (zuletzt != s.Zustand)
        {
            zuletzt = s.Zustand;
            Gewechselt?.Invoke(s);
        }
    }
}
