/*
 * Self-test for operating behaviour of the cockpit host. `Ausfuehren` resets the static counters
 * and creates a temporary folder. It then runs three scenarios in order: health endpoint, occupied
 * port, and IPv6 binding with Host-header rejection. The folder is deleted afterwards, and the
 * method returns 0 only if every check passed. Each scenario uses its own auth and data subfolders
 * inside the shared folder. An unexpected exception stops the remaining scenarios and counts as
 * one failed check.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace FenvaRix;

/// <summary>
/// Selbsttest: Healthz-Endpunkt, Port-belegt-Meldung
/// ohne unbehandelte Ausnahme, IPv4+IPv6-Bindung mit demselben Port,
/// fremder Host-Header wird abgewiesen.
/// </summary>
public static class BetriebTests
{
    /// <summary>
    /// Shared by all scenarios through `Check` and reset at the start of every `Ausfuehren` call.
    /// </summary>
    private static int count, failed;

    private static void Check(string name, bool ok)
    {
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    // Freier Port, auf dem auch IPv6-Loopback bindbar ist (sonst neuer Versuch)
    private static int FreierPort()
    {
        // Port 0 lets the OS choose a free IPv4 loopback port, which is then also tried on IPv6
        // loopback.
        for (int versuch = 0; versuch < 50; versuch++)
        {
            using var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Ports 5077 and 5078 are never returned.
            if (port is (>= 5077 and <= 5078)) continue;
            // If IPv6 loopback cannot bind this port, another port is tried; after 50 failed tries
            // the method throws.
            try { var l6 = new TcpListener(IPAddress.IPv6Loopback, port); l6.Start(); l6.Stop(); return port; }
            catch (SocketException) { continue; }
        }
        throw new InvalidOperationException("kein freier Port");
    }

    public static async Task<int> Ausfuehren()
    {
        // Counters are static, so a second run must start from zero.
        count = failed = 0;
        var wurzel = CockpitAuthTests.NeuerOrdner("betrieb");
        try
        {
            await Healthz(wurzel);
            await PortBelegt(wurzel);
            await IPv6(wurzel);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Check("Betrieb: unerwartete Ausnahme " + ex.GetType().Name + ": " + ex.Message, false);
        }
        finally
        {
            // Cleanup errors are swallowed so they do not change the result.
            try { Directory.Delete(wurzel, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Console.WriteLine($"Betrieb-Selbsttest: {count - failed}/{count} bestanden");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Every call gets its own folder under the test root, so scenarios do not share credentials.
    /// </summary>
    private static CockpitAuth Auth(string wurzel, string name) =>
        new(Path.Combine(wurzel, name), TimeProvider.System);

    private static async Task Healthz(string wurzel)
    {
        var (app, basis) = await CockpitAuthTests.Starten(() =>
            CockpitHost.Erstellen(new CockpitStart(0, true, CockpitAuthTests.TestKonfig(),
                Auth(wurzel, "h-auth"), Path.Combine(wurzel, "h-daten"))));
        await using (app)
        {
            using var k = new CockpitAuthTests.Klient(basis);
            var a = await k.Send("GET", "/healthz");
            var d = (JsonObject?)JsonNode.Parse(a.body);
            Check("healthz: ohne Login 200", a.code == 200);
            // Requiring exactly two properties ensures the response exposes nothing beyond status
            // and version.
            Check("healthz: nur status=ok und version (keine Daten)",
                d is { Count: 2 } && (string?)d["status"] == "ok" && (string?)d["version"] == ProduktInfo.Version);
            Check("healthz: in der Routentabelle oeffentlich",
                CockpitRouten.Tabelle.TryGetValue("GET /healthz", out var r) && r == RoutenRolle.Oeffentlich);
            // The preview host starts while the cockpit host is still running, each on its own
            // OS-assigned port.
            var (vorschauApp, vorschauBasis) = await CockpitAuthTests.Starten(() =>
                VorschauHost.Erstellen(0, Auth(wurzel, "hv-auth")));
            await using (vorschauApp)
            {
                var av = await new CockpitAuthTests.Klient(vorschauBasis).Send("GET", "/healthz");
                Check("healthz: auch in der Vorschau", av.code == 200);
            }
        }
    }

    private static async Task PortBelegt(string wurzel)
    {
        // belegter Port -> Meldung, keine unbehandelte Ausnahme, Exit-Code 3
        var belegt = new TcpListener(IPAddress.Loopback, 0);
        // The listener keeps the port busy until the `finally` block, so the host start must fail
        // on it.
        belegt.Start();
        var port = ((IPEndPoint)belegt.LocalEndpoint).Port;
        try
        {
            await using var app = CockpitHost.Erstellen(new CockpitStart(port, true, CockpitAuthTests.TestKonfig(),
                Auth(wurzel, "p-auth"), Path.Combine(wurzel, "p-daten")));
            var fehler = new StringWriter();
            int code;
            // An exception here is recorded as a failure and skips the remaining checks; the
            // listener is still stopped.
            try { code = await HostStart.Starten(app, port, fehler); }
            catch (Exception ex) { Check("Port belegt: keine unbehandelte Ausnahme (" + ex.GetType().Name + ")", false); return; }
            Check("Port belegt: Exit-Code 3", code == 3);
            Check("Port belegt: verstaendliche Meldung mit Portnummer",
                fehler.ToString().Contains($"Port {port}") && fehler.ToString().Contains("belegt"));
        }
        finally { belegt.Stop(); }
    }

    private static async Task IPv6(string wurzel)
    {
        var port = FreierPort();
        var auth = Auth(wurzel, "6-auth");
        // The setup code is read from the file `CockpitAuth` writes. It is trimmed and used to
        // create the user that logs in below.
        auth.Einrichten(File.ReadAllText(auth.EinrichtungscodePfad).Trim(), "Testnutzer",
                        "Super-Test-Passwort-1");
        await using var app = CockpitHost.Erstellen(new CockpitStart(port, true, CockpitAuthTests.TestKonfig(),
            auth, Path.Combine(wurzel, "6-daten")));
        int code = await HostStart.Starten(app, port, TextWriter.Null);
        Check("Start auf freiem Port: 0 (laeuft)", code == 0);
        // The remaining checks need a running host, so they are skipped when start fails.
        if (code != 0) return;
        Check("Bindung: 127.0.0.1 und [::1] mit demselben Port",
            app.Urls.Contains($"http://127.0.0.1:{port}") && app.Urls.Contains($"http://[::1]:{port}"));
        // Every request from this client goes to the IPv6 address, so login and CSRF run with an
        // IPv6 origin.
        using var k = new CockpitAuthTests.Klient($"http://[::1]:{port}");
        var h = await k.Send("GET", "/healthz");
        Check("[::1]: healthz erreichbar", h.code == 200);
        var login = await k.Anmelden("Testnutzer", "Super-Test-Passwort-1");
        Check("[::1]: Login mit Origin http://[::1]:port", login == 200);
        var status = await k.Send("GET", "/api/status");
        // Short-circuit: the POST is only sent if the status read succeeded.
        var ok = status.code == 200 && (await k.Send("POST", "/api/vorschau/zeit/testkind/plus15")).code == 200;
        Check("[::1]: angemeldet lesen und schreiben (CSRF)", ok);
        var fam = await k.Send("GET", "/api/familie");
        Check("[::1]: Personen-Route akzeptiert IPv6-Ursprung", fam.code == 200);
        // fremder Host-Header wird abgewiesen
        var fremd = await k.Send("GET", "/healthz", null, true,
            new Dictionary<string, string> { ["Host"] = "evil.example:" + port });
        Check("Fremder Host-Header -> 421", fremd.code == 421);
        await app.StopAsync();
    }
}
