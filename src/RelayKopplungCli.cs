/*
 * Handles the command line for pairing this device with a relay or for removing only the local
 * pairing, and maps each outcome to an exit code. Both paths require --testmodus and an absolute
 * --datenordner, and a token store derived from that folder is handed to RelayPolicyChannel. Usage
 * errors return 2, and relay or network failures return 5.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Kopplungs- und Entkopplungspfad der Dienst-CLI (SPEC/relay-policy-channel.md).
/// </summary>
public static class RelayKopplungCli
{
    private static string? Arg(string[] a, string name)
    {
        // Returns the token after the first occurrence of name, or null if the flag is absent or
        // last; for example, {"--relay","x"} with "--relay" gives "x".
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    /// <summary>Rückgabe: 0 ok, 2 Aufruf, 5 Kopplung fehlgeschlagen.</summary>
    public static async Task<int> Run(string[] args)
    {
        bool koppeln = Array.Exists(args, x => x == "--waechter-koppeln");
        string? dataDir = Arg(args, "--datenordner");
        if (!Array.Exists(args, x => x == "--testmodus") || dataDir is null || !Path.IsPathFullyQualified(dataDir))
        {
            Console.Error.WriteLine("Aufruf: --waechter-koppeln <Code> --relay https://relay.example " +
                "--testmodus --datenordner <absoluter Ordner> [--geraetename <Name>]");
            Console.Error.WriteLine("        --waechter-entkoppeln --testmodus --datenordner <absoluter Ordner>" +
                "   (löscht nur lokale Kopplung)");
            Console.Error.WriteLine("Produktivbetrieb (Dienst, DPAPI-Datei unter ProgramData) ist in diesem " +
                "Entwicklungsstand nicht freigegeben.");
            return 2;
        }

        var tokens = new TresorGeraeteToken(TresorGeraeteToken.ZielFuer(dataDir));
        // Without --waechter-koppeln, any argument set that passes the check above removes the
        // local pairing.
        if (!koppeln)
        {
            var (gefunden, widerrufen) = RelayPolicyChannel.LokalEntkoppeln(dataDir, tokens);
            WaechterCli.Log(new { ereignis = "entkoppelt", gefunden, widerrufen });
            return 0;
        }

        Uri relay;
        // Falls back to the live endpoint when --relay is missing; an endpoint that fails
        // validation counts as a usage error.
        try { relay = RelayEndpoint.Pruefen(Arg(args, "--relay") ?? RelayEndpoint.Live, args.Contains("--relay-test-loopback")); }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
        string? code = Arg(args, "--waechter-koppeln");
        // A following flag, as in "--waechter-koppeln --relay", means the code itself was omitted.
        if (code is null || code.StartsWith("--", StringComparison.Ordinal))
        {
            Console.Error.WriteLine("Kopplungscode fehlt."); return 2;
        }
        string name = Arg(args, "--geraetename") ?? Environment.MachineName;
        try
        {
            RelayPolicyChannel.KopplungErgebnis r =
                await RelayPolicyChannel.Koppeln(relay, dataDir, code, name, tokens);
            WaechterCli.Log(new { ereignis = "gekoppelt", relay = relay.Host, geraet = r.DeviceId,
                familie = r.FamilyId, credential = tokens.Beschreibung });
            return 0;
        }
        catch (RelayException ex)
        {
            // An expired or unknown code gets its own message; other relay rejections show the
            // HTTP status and the relay's error code.
            Console.Error.WriteLine(ex.Code == "invalid_or_expired_code"
                ? "Kopplungscode ungültig oder abgelaufen."
                : $"Kopplung abgelehnt: HTTP {ex.Status} ({ex.Code}).");
            return 5;
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or JsonException
                                    or InvalidOperationException or ArgumentException)
        {
            // Network and timeout failures print a generic unreachable message, while the other
            // listed exceptions print their own text.
            Console.Error.WriteLine("Kopplung fehlgeschlagen: " + (ex is HttpRequestException or TimeoutException
                ? "Relay nicht erreichbar." : ex.Message));
            return 5;
        }
    }
}
