/*
 * Runs a diagnostic command line that never produces the production response format. Depending on
 * the arguments it does one of four things: prints the encoded script, evaluates a saved
 * PowerShell output file, evaluates a saved AppLocker XML, or collects a full protection report
 * from the Windows sources and validates it. Flags are checked in a fixed order, so the first
 * matching one wins. The first three branches always return 0, while the collection branch returns
 * 1 when validation reports an error.
 */
using System.Text.Json;
using System.Text;
using System.Runtime.Versioning;

namespace FenvaRix;

// Probe-Aufrufe (--skript-kodiert/--ausgabe/--xml/--kind-sid):
// menschlich lesbarer Block, niemals das Produktions-Antwortformat — Exit 0 bei Erfolg.
[SupportedOSPlatform("windows")]
public static class SchutzProbeCli
{
    static string Arg(string[] a, string n)
    {
        int i = Array.IndexOf(a, n);
        // Returns null when the flag is absent or is the last argument, so a trailing "--xml" with
        // no path falls through to the next branch.
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    public static int Run(string[] args)
    {
        if (args.Contains("--skript-kodiert")) { Console.WriteLine(SchutzSkript.Kodiert()); return 0; }

        string ausgabe = Arg(args, "--ausgabe");
        if (ausgabe != null)
        {
            // Dieselbe Auswertungsstrecke wie unter dem Gerätekonto (Rohausgabe wird
            // ausgewertet, niemals roh ins Antwortfeld).
            SchutzPsDaten d = SchutzSkript.Lesen(File.ReadAllText(ausgabe));
            // The with expression keeps every other field but replaces the XML body by its length
            // and the first 16 uppercase hex characters of its SHA-256, which keeps the printed
            // block short.
            SchutzPsDaten zeig = d with { AppLockerXml = d.AppLockerXml == null
                ? null : $"<{d.AppLockerXml.Length} Zeichen, sha16 {AppLockerAuswertung.Sha256(d.AppLockerXml)[..16].ToUpperInvariant()}>" };
            Console.WriteLine(JsonSerializer.Serialize(zeig, SchutzJson.Options));
            return 0;
        }

        // Reine Auswertung einer gespeicherten AppLocker-XML — kein Aufruf auf dem Gerät nötig.
        string xml = Arg(args, "--xml");
        if (xml != null)
        {
            (Dictionary<string, SchutzSammlung> sammlungen, List<string> zweigStufen, string hash) =
                AppLockerAuswertung.Auswerten(File.ReadAllText(xml));
            Console.WriteLine(JsonSerializer.Serialize(
                new { sammlungen, zweigStufen, sha256 = hash, sha16 = hash[..16].ToUpperInvariant() }, SchutzJson.Options));
            return 0;
        }

        // Without --kind-sid a fixed SID is used.
        string sid = Arg(args, "--kind-sid") ?? "S-1-5-21-0-0-0-1001";
        WaechterKonfig testkonfig = new WaechterKonfig(1, "probe", sid);
        // Die Probe sammelt mit denselben Quellen wie die Produktion.
        WaechterPfade pfade = WaechterPfade.Standard();
        // The clocks are passed as delegates, and DeviceId is overwritten on the collected report
        // before it is serialized.
        SchutzBericht bericht = SchutzSammler.Sammeln(new WindowsSchutzQuellen(pfade.DatenWurzel),
            testkonfig, WaechterDienstNamen.Version, () => DateTimeOffset.UtcNow, () => TimeSpan.FromMilliseconds(Environment.TickCount64)) with
        { DeviceId = "d_000000000000000000000000" };
        JsonElement e = SchutzJson.Element(bericht);
        Console.WriteLine(e.GetRawText());

        // Validation runs on the same element that was just printed; the creation time it returns
        // is not used here.
        string fehler = SchutzPruefung.Pruefen(e, out DateTimeOffset erstellt);
        Console.WriteLine(fehler == null ? $"PRUEFUNG ok ({Encoding.UTF8.GetByteCount(e.GetRawText())} Byte)" : "PRUEFUNG FEHLER " + fehler);
        return fehler == null ? 0 : 1;
    }
}
