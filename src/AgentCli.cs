/*
 * Runs a local agent from the command line: Run ties Ctrl+C to a cancellation source and passes
 * the arguments to Dispatch, which accepts exactly one of three mode flags and turns outcomes into
 * exit codes. Execute builds the Windows identity, metadata and secret stores, then either pairs
 * locally or creates an AgentClient over a dedicated HttpClient. AgentClient.Once performs one
 * challenge-then-heartbeat exchange against the enrolled backend and reports whether it was
 * accepted. AgentLoop repeats that exchange every 30 seconds until cancellation.
 */
using System.Text.Json;

namespace FenvaRix;

public static class AgentCli
{
    /// <summary>
    /// Any argument count other than one, or an unknown flag, prints usage and returns 1 without
    /// calling execute. Cancellation through ct yields 0. Every other exception is caught and
    /// turned into one generic failure text and exit code 1, so no exception detail reaches output.
    /// </summary>
    public static async Task<int> Dispatch(string[] args, Func<string, CancellationToken, Task<int>> execute, Action<string> output, CancellationToken ct)
    {
        bool invalid = args.Length != 1;
        string mode = args.Length == 0 ? "" : args[0];
        if (!invalid && mode is not ("--agent-pair-local" or "--agent-once" or "--agent-run")) invalid = true;
        if (invalid) { output("Genau einen Agentenmodus ohne weitere Parameter verwenden: --agent-pair-local, --agent-once oder --agent-run."); return 1; }
        // Checking first means an already-cancelled token returns 0 through the catch below
        // without starting execute.
        try { ct.ThrowIfCancellationRequested(); return await execute(mode, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { output("Agent beendet."); return 0; }
        catch { output("Agentenvorgang nicht bestätigt. Lokale Kopplung, Windows-Konto und laufendes Cockpit prüfen. Keine Schutzwirkung nachgewiesen."); return 1; }
    }
    public static async Task<int> Run(string[] args, Konfig config)
    {
        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so the token can unwind the
        // running mode and Dispatch can still return 0.
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.CancelKeyPress += cancel;
        // The handler is removed in finally so it does not outlive the token source disposed by
        // the using.
        try { return await Dispatch(args, (mode, ct) => Execute(mode, config, ct), Console.WriteLine, stop.Token); }
        finally { Console.CancelKeyPress -= cancel; }
    }
    private static async Task<int> Execute(string mode, Konfig config, CancellationToken ct)
    {
        // This exception reaches Dispatch's catch-all, so non-Windows hosts get the generic
        // failure text and exit code 1.
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Windows erforderlich.");
        var identity = AgentWindows.Identity();
        var meta = new AgentWindowsMetadata(AgentWindows.MetadataPath);
        var secrets = new AgentWindowsSecrets();
        // Pairing needs no HTTP client, so this branch returns before one is created.
        if (mode == "--agent-pair-local")
        {
            ct.ThrowIfCancellationRequested();
            AgentPairing.Pair(config, identity, meta, secrets);
            Console.WriteLine("Lorrevio auf LORREVIO-PC lokal gekoppelt. Separates Credential und private Windows-Metadaten gespeichert/verifiziert. Cockpit nach Erstkopplung neu starten; kein Dienst/Autostart installiert.");
            return 0;
        }
        // A request that exceeds the ten-second timeout throws without ct being cancelled. In once
        // mode that becomes exit 1; in loop mode it becomes a failed round.
        using var http = new HttpClient(AgentClient.CreateHandler()) { Timeout = TimeSpan.FromSeconds(10) };
        var client = new AgentClient(config, identity, meta, secrets, http);
        if (mode == "--agent-once")
        {
            bool ok = await client.Once(ct);
            Console.WriteLine(ok ? "Authentisiertes Lebenszeichen vom lokalen Cockpit angenommen. Kein Nachweis für vollständigen Geräteschutz." : "Lebenszeichen nicht bestätigt. Kein aktueller Verbindungsnachweis.");
            return ok ? 0 : 1;
        }
        Console.WriteLine("Lesender lokaler Agent aktiv, Intervall 30 Sekunden. Beenden mit Strg+C. Keine Persistenz/Überwachung installiert.");
        // The loop sees only these delegates: client.Once for each round, Task.Delay for the
        // pause, and a writer for each result.
        await AgentLoop.Run(client.Once, ok => Console.WriteLine(ok ? "Authentisiertes Lebenszeichen vom lokalen Cockpit angenommen. Kein Nachweis für vollständigen Geräteschutz." : "Lebenszeichen nicht bestätigt. Kein aktueller Verbindungsnachweis."), Task.Delay, ct);
        return 0;
    }
}

/// <summary>
/// When clock is null, DateTimeOffset.UtcNow is used; the clock only stamps the heartbeat's send
/// time.
/// </summary>
public sealed class AgentClient(Konfig config, AgentIdentity identity, IAgentMetadata metadata, IAgentSecrets secrets, HttpClient http, Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Redirects, proxy and cookies are off, so requests go straight to the enrolled backend, and a
    /// 3xx reply counts as non-OK and returns false.
    /// </summary>
    public static HttpClientHandler CreateHandler() => new() { AllowAutoRedirect = false, UseProxy = false, UseCookies = false };

    /// <summary>
    /// Sends a GET that yields a session, then a POST heartbeat that echoes it. Pairing or
    /// credential problems throw; non-200 replies or a bad challenge body return false.
    /// </summary>
    public async Task<bool> Once(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        AgentEnrollment? enrollment = metadata.Read();
        // AgentLoop does not tolerate InvalidOperationException, so a missing or mismatched
        // pairing ends the loop and Dispatch returns 1.
        if (enrollment is null || !AgentPairing.Matches(config, identity, enrollment)) throw new InvalidOperationException("Agent ist nicht passend zu diesem Windows-Konto, PC und Cockpit gekoppelt.");
        string? credential = secrets.Read(AgentBackend.CredentialTarget(enrollment.DeviceId));
        // The credential must be exactly 64 hex characters in either case.
        if (credential is null || credential.Length != 64 || !credential.All(Uri.IsHexDigit)) throw new InvalidOperationException("Separates Agenten-Credential fehlt.");
        using var challengeRequest = new HttpRequestMessage(HttpMethod.Get, enrollment.Backend + "/api/agenten/challenge");
        challengeRequest.Headers.Authorization = new("Bearer", credential);
        challengeRequest.Headers.Add("X-Agent-Device", enrollment.DeviceId);
        using HttpResponseMessage challengeResponse = await http.SendAsync(challengeRequest, HttpCompletionOption.ResponseHeadersRead, ct);
        if (challengeResponse.StatusCode != System.Net.HttpStatusCode.OK) return false;
        // The buffer is one byte larger than the limit, so reading stops at 4097 bytes. For
        // example, a 5000-byte body leaves total at 4097 and is rejected without reading the rest.
        var bytes = new byte[4097]; int total = 0, read;
        await using (Stream stream = await challengeResponse.Content.ReadAsStreamAsync(ct))
        {
            while (total < bytes.Length && (read = await stream.ReadAsync(bytes.AsMemory(total), ct)) != 0) total += read;
        }
        if (total > 4096) return false;
        AgentChallenge? challenge;
        try { challenge = JsonSerializer.Deserialize(bytes.AsSpan(0, total), AgentJson.Default.AgentChallenge); }
        catch (JsonException) { return false; }
        // A null challenge, a missing session or anything other than 64 hex characters returns
        // false.
        if (challenge?.Session is not { Length: 64 } || !challenge.Session.All(Uri.IsHexDigit)) return false;
        // Each heartbeat carries a fresh GUID nonce together with the session just received.
        var heartbeat = new AgentHeartbeat(enrollment.DeviceId, enrollment.ProfileId, identity.Fingerprint, identity.ComputerName, identity.AgentVersion, identity.OsVersion, (clock is null ? DateTimeOffset.UtcNow : clock()), Guid.NewGuid().ToString("D"), challenge.Session);
        using var request = new HttpRequestMessage(HttpMethod.Post, enrollment.Backend + "/api/agenten/heartbeat");
        request.Headers.Authorization = new("Bearer", credential);
        request.Content = new StringContent(JsonSerializer.Serialize(heartbeat, AgentJson.Default.AgentHeartbeat), System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        return response.StatusCode == System.Net.HttpStatusCode.OK;
    }
}

public static class AgentLoop
{
    /// <summary>
    /// Each round either completes and is reported or, if ct is cancelled during the call, exits
    /// unreported. Cancellation during the 30-second delay also exits.
    /// </summary>
    public static async Task Run(Func<CancellationToken, Task<bool>> once, Action<bool> report, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            bool ok;
            // Errors from HTTP, IO or timeout-driven cancellation count as a failed round.
            // Cancellation of ct breaks out. Any other exception propagates to the caller.
            try { ok = await once(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; } catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException) { ok = false; }
            report(ok);
            // Cancellation during report skips the pending delay.
            if (ct.IsCancellationRequested) break;
            try { await delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
}
