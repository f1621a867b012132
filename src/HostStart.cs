using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>
/// Fehlerdarstellung des Hosts: Exit-Code 3 bei belegtem Port und die gebundenen Adressen.
/// </summary>
public static class HostStart
{
    public const int PortBelegt = 3;

    /// <summary>Startet den Host. Belegter Port -&gt; kurze Erklaerung + <see cref="PortBelegt"/> statt Ausnahme.</summary>
    public static async Task<int> Starten(WebApplication app, int port, TextWriter fehler)
    {
        try
        {
            // Binding happens inside StartAsync, so a busy port surfaces here as an exception and
            // not later.
            await app.StartAsync();
            return 0;
        }
        catch (IOException e) when (e.InnerException is AddressInUseException
            || e.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
            || e.Message.Contains("bind", StringComparison.OrdinalIgnoreCase))
        {
            fehler.WriteLine(
                $"Port {port} ist belegt oder nicht bindbar (127.0.0.1/[::1]). Läuft das Cockpit schon? Dann dieses Fenster schließen; sonst den anderen Prozess beenden. Exit-Code {PortBelegt}.");
            return PortBelegt;
        }
    }

    /// <summary>Adressen, an die der Host gebunden wird; bei Port 0 nur IPv4.</summary>
    public static string[] Adressen(int port) => port == 0
        ? ["http://127.0.0.1:0"]
        : [$"http://127.0.0.1:{port}", $"http://[::1]:{port}"];
}
