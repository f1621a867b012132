/*
 * Runs one Action1 check from the command line and reports it through the exit code. It reads
 * cockpit.json from the working directory only to map serial numbers to parents and children. It
 * then builds the real service from the credential store, never in test mode, and runs a single
 * read. Next it prints a status line, one block per device and the throttle usage. Service
 * warnings go to stderr.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>--action1-pruefen: Action1 aus dem Tresor, eine Runde, Ausgabe, Exit-Code.</summary>
public static class Action1Pruefen
{
    public static async Task<int> Run(string[] args)
    {
        // cockpit.json direkt lesen, nur für die Zuordnung von Kindern und Seriennummern.
        var konfig = new Konfig();
        var pfad = Path.Combine(Environment.CurrentDirectory, "cockpit.json");
        if (File.Exists(pfad))
        {
            try
            {
                var o = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
                // Comments in the file are skipped and property names match case-insensitively; a
                // file holding just null falls back to an empty configuration.
                konfig = JsonSerializer.Deserialize<Konfig>(File.ReadAllText(pfad), o) ?? new Konfig();
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                // Only the exception type is printed, and the run continues with an empty
                // configuration, so devices appear without any assignment.
                Console.Error.WriteLine("cockpit.json nicht lesbar: " + e.GetType().Name);
            }
        }
        var dienst = Action1Dienst.FuerCockpit(konfig, false, m => Console.Error.WriteLine("WARNUNG " + m));
        var u = await dienst.Lesen(default);
        Console.WriteLine($"Action1: {u.Status}" + (u.Hinweis != null ? " – " + u.Hinweis : "") + $"  (abgerufen {u.AbgerufenUtc:yyyy-MM-dd HH:mm:ss} UTC)");
        foreach (var g in u.Geraete)
        {
            var kind = g.Zuordnung is { } z ? z.Art + ":" + z.Name : "-";
            // The ID is cut to at most eight characters, so a five-character ID is printed whole
            // rather than throwing.
            Console.WriteLine($"- {g.Id[..Math.Min(8, g.Id.Length)]} {g.Name} SN {g.Seriennummer} | {g.Status} ({g.StatusRoh}) | Kontakt {g.LetzterKontaktUtc:yyyy-MM-dd HH:mm} UTC | {g.OsName} {g.OsVersion} Build {g.Build} | Zuordnung {kind}");
            Console.WriteLine($"    Updates {g.Updates.Stand} {g.Updates.Eintraege.Count} (krit {g.Updates.Eintraege.Count(x => x.Kritisch)}, Schweregrade {string.Join("/", g.Updates.Eintraege.Select(x => x.Schweregrad).Distinct())})"
                + $" | Schwachstellen {g.Schwachstellen.Stand} {g.Schwachstellen.Eintraege.Count} (krit {g.Schwachstellen.Eintraege.Count(x => x.Kritisch)})"
                + $" | Zusammenfassung U {g.Zusammenfassung.UpdatesKritisch}/{g.Zusammenfassung.UpdatesSonstige} S {g.Zusammenfassung.SchwachstellenKritisch}/{g.Zusammenfassung.SchwachstellenSonstige} | Ampel {g.UpdatesAmpel.Ampel}");
            foreach (var h in g.Hinweise) Console.WriteLine("    Hinweis " + h.Art);
        }
        if (u.Diagnose is { } d) Console.WriteLine($"Anfragen letzte Minute: {d.AnfragenLetzteMinute}/{d.MaxProMinute}");
        // Only a live or cached state counts as success; "nicht-erreichbar" or any other status
        // yields exit code 1.
        return u.Status is "live" or "cache" ? 0 : 1;
    }
}
