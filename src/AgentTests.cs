using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

/// <summary>
/// Agenten-Selbsttest: Modusauswahl, lokale Kopplung, authentisiertes Lebenszeichen gegen
/// AgentHttp auf Loopback, Abwehr von Wiederholung und falschem Credential, Schleife.
/// </summary>
public static class AgentTests
{
    /// <summary>
    /// Static counters, reset at the start of each run.
    /// </summary>
    static int n, fehler;
    static void Check(string name, bool ok)
    {
        n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    sealed class Metadaten : IAgentMetadata
    {
        public AgentEnrollment? Wert;
        public AgentEnrollment? Read() => Wert;
        public void Write(AgentEnrollment enrollment) => Wert = enrollment;
    }

    sealed class Tresor : IAgentSecrets
    {
        public readonly Dictionary<string, string> Werte = new(StringComparer.Ordinal);
        public string? Read(string target) => Werte.GetValueOrDefault(target);
        public void Write(string target, string value) => Werte[target] = value;
    }

    public static async Task<int> Ausfuehren()
    {
        n = fehler = 0;
        // An exception aborts the remaining steps and counts as one failure.
        try { await Modi(); await Kopplung(); await Lebenszeichen(); }
        catch (Exception e) { Check("Agent: " + e.GetType().Name + " " + e.Message, false); }
        Console.WriteLine($"Agenten-Selbsttest: {n - fehler}/{n} bestanden");
        // A run in which no check executed also counts as failed.
        return fehler == 0 && n > 0 ? 0 : 1;
    }

    static async Task Modi()
    {
        var ausgabe = new List<string>();
        string? gestartet = null;
        Task<int> Ausfuehren(string modus, CancellationToken ct) { gestartet = modus; return Task.FromResult(0); }
        // Empty arguments and an unknown mode must both return 1 and write one line each, without
        // calling the delegate.
        bool abgelehnt = await AgentCli.Dispatch([], Ausfuehren, ausgabe.Add, default) == 1
            && await AgentCli.Dispatch(["--agent-sonst"], Ausfuehren, ausgabe.Add, default) == 1;
        Check("Modus: genau ein bekannter Agentenmodus, sonst 1 ohne Ausführung", abgelehnt && gestartet == null && ausgabe.Count == 2);
        Check("Modus: --agent-once wird ausgeführt", await AgentCli.Dispatch(["--agent-once"], Ausfuehren, ausgabe.Add, default) == 0 && gestartet == "--agent-once");
        using var stop = new CancellationTokenSource();
        // Cancellation thrown from inside the running mode after Ctrl+C must map to exit code 0.
        int beendet = await AgentCli.Dispatch(["--agent-run"], (_, ct) => { stop.Cancel(); ct.ThrowIfCancellationRequested(); return Task.FromResult(5); }, ausgabe.Add, stop.Token);
        int fehlschlag = await AgentCli.Dispatch(["--agent-run"], (_, _) => throw new HttpRequestException(), ausgabe.Add, default);
        // ausgabe[^2] is the line written by the cancelled run, before the failed run's message.
        Check("Modus: Strg+C endet mit 0, anderer Fehler mit 1", beendet == 0 && fehlschlag == 1 && ausgabe[^2] == "Agent beendet.");
    }

    static Konfig Config(int port) => new()
    {
        Port = port,
        Eltern = [new ElternKonfig { Name = "Lorrevio" }],
        Kinder = [new KindKonfig { Name = "Jonas" }]
    };

    static AgentIdentity Identitaet(string user = "Lorrevio") =>
        new(user, "LORREVIO-PC", new string('A', 64), "Windows 11", ProduktInfo.Version);

    static Task Kopplung()
    {
        var config = Config(5077);
        var meta = new Metadaten(); var tresor = new Tresor();
        bool fremd = false;
        // A Windows account that is not a parent must throw before anything is written.
        try { AgentPairing.Pair(config, Identitaet("Jonas"), meta, tresor); } catch (InvalidOperationException) { fremd = true; }
        Check("Kopplung: anderes Windows-Konto abgelehnt, nichts gespeichert", fremd && meta.Wert == null && tresor.Werte.Count == 0);
        var e = AgentPairing.Pair(config, Identitaet(), meta, tresor);
        string? secret = tresor.Read(AgentBackend.CredentialTarget(e.DeviceId));
        Check("Kopplung: Lorrevio erhält Gerät, Profil und separates 64-Hex-Credential",
            meta.Wert == e && e.ProfileId == AgentProfile.Id("Eltern", "Lorrevio") && e.Backend == "http://127.0.0.1:5077"
            && secret is { Length: 64 } && secret.All(Uri.IsHexDigit));
        // Pairing again must return the same enrollment and must not add a second secret.
        Check("Kopplung: erneutes Koppeln behält die bestehende Kopplung", AgentPairing.Pair(config, Identitaet(), meta, tresor) == e && tresor.Werte.Count == 1);
        bool anderePc = false;
        // Only the fingerprint differs, which stands for stored metadata copied onto another PC.
        try { AgentPairing.Pair(config, Identitaet() with { Fingerprint = new string('B', 64) }, meta, tresor); } catch (InvalidOperationException) { anderePc = true; }
        Check("Kopplung: kopierte Metadaten eines anderen Geräts abgelehnt", anderePc && meta.Wert == e);
        return Task.CompletedTask;
    }

    static async Task Lebenszeichen()
    {
        // The enrollment names the cockpit port, so a free port is taken first and the pairing
        // happens before the host with its backend starts.
        var frei = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // The port is only reserved and released again. The enrollment has to name it before the
        // host binds.
        frei.Start(); int port = ((System.Net.IPEndPoint)frei.LocalEndpoint).Port; frei.Stop();
        var config = Config(port);
        var meta = new Metadaten(); var tresor = new Tresor();
        AgentPairing.Pair(config, Identitaet(), meta, tresor);
        var backend = new AgentBackend(config, meta.Wert, tresor);
        string origin = AgentPairing.Backend(config);
        var builder = WebApplication.CreateSlimBuilder();
        // The host listens on exactly the backend origin stored in the enrollment.
        builder.WebHost.UseUrls(origin);
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        AgentHttp.Map(app, config, backend, () => origin);
        await app.StartAsync();

        using var http = new HttpClient(AgentClient.CreateHandler()) { Timeout = TimeSpan.FromSeconds(10) };
        var vorher = JsonNode.Parse(await http.GetStringAsync(origin + "/api/agenten"))!;
        var client = new AgentClient(config, Identitaet(), meta, tresor, http);
        bool ok = await client.Once(default);
        var nachher = JsonNode.Parse(await http.GetStringAsync(origin + "/api/agenten"))!;
        // Single fails if a name is missing or appears twice, which also fails the check.
        string? Status(JsonNode s, string name) => (string?)s["geraete"]!.AsArray().Single(g => (string?)g!["name"] == name)!["status"];
        Check("Lebenszeichen: Challenge und Heartbeat angenommen, Lorrevio danach AgentVerbunden",
            ok && Status(vorher, "Lorrevio") == "Veraltet" && Status(nachher, "Lorrevio") == "AgentVerbunden"
            && Status(nachher, "Jonas") == "NichtEingerichtet");

        var falsch = new Tresor();
        falsch.Write(AgentBackend.CredentialTarget(meta.Wert!.DeviceId), new string('0', 64));
        Check("Lebenszeichen: falsches Credential nicht bestätigt", !await new AgentClient(config, Identitaet(), meta, falsch, http).Once(default));
        bool fremd = false;
        try { await new AgentClient(config, Identitaet("Jonas"), meta, tresor, http).Once(default); } catch (InvalidOperationException) { fremd = true; }
        Check("Lebenszeichen: fremdes Windows-Konto sendet nichts", fremd);

        // Direkt am Backend: Wiederholung, Zeitversatz und fremde Sitzung.
        string token = tresor.Read(AgentBackend.CredentialTarget(meta.Wert.DeviceId))!;
        string session = backend.Challenge(meta.Wert.DeviceId, token)!;
        // A fresh nonce and the current time. Repeating the same heartbeat must give 409.
        var h = new AgentHeartbeat(meta.Wert.DeviceId, meta.Wert.ProfileId, meta.Wert.Fingerprint, meta.Wert.ComputerName,
            "1.0.1", "Windows 11", DateTimeOffset.UtcNow, Guid.NewGuid().ToString("D"), session);
        Check("Heartbeat: erster 200, Wiederholung 409, Zeitversatz 400, fremde Sitzung 403",
            backend.Accept(h, token) == 200 && backend.Accept(h, token) == 409
            && backend.Accept(h with { Nonce = Guid.NewGuid().ToString("D"), SentAt = DateTimeOffset.UtcNow.AddMinutes(-2) }, token) == 400
            && backend.Accept(h with { Nonce = Guid.NewGuid().ToString("D"), Session = new string('F', 64) }, token) == 403);
        using (var req = new HttpRequestMessage(HttpMethod.Post, origin + "/api/agenten/heartbeat"))
        {
            req.Headers.Authorization = new("Bearer", token);
            // A body with an unknown field and most fields missing must be rejected with 400.
            req.Content = JsonContent.Create(new { deviceId = h.DeviceId, extra = 1 });
            Check("Heartbeat: unvollständiger Körper 400", (int)(await http.SendAsync(req)).StatusCode == 400);
        }

        // Schleife: meldet jedes Ergebnis, wartet 30 s und endet beim Abbruch.
        using var stop = new CancellationTokenSource();
        var berichte = new List<bool>(); var pausen = new List<TimeSpan>();
        int runde = 0;
        // Round 2 throws a network error, which must be reported as false without ending the loop.
        await AgentLoop.Run(_ => ++runde == 2 ? throw new HttpRequestException() : Task.FromResult(true), berichte.Add,
            (t, _) => { pausen.Add(t); if (pausen.Count == 3) stop.Cancel(); return Task.CompletedTask; }, stop.Token);
        Check("Schleife: Ergebnis je Runde, Netzfehler als nicht bestätigt, 30 s Pause, Ende bei Abbruch",
            berichte.SequenceEqual([true, false, true]) && pausen.All(p => p == TimeSpan.FromSeconds(30)));
        await app.StopAsync();
    }
}
