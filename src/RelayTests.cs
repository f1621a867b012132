using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FenvaRix;

/// <summary>
/// Selbsttest des Relays (<c>--selftest-relay</c>): das Verhalten der Relay-Clients gegen einen
/// gefaelschten Handler, dann die Kreuztests gegen einen echten Relay-Prozess
/// (<c>--relay-dll</c>/<c>VV_RELAY_DLL</c>, <c>--dotnet</c>/<c>DOTNET_EXE</c>; <c>--ohne-relay</c> laesst sie aus)
/// und zuletzt: im Relay-Log steht kein Geheimnis.
/// </summary>
public static partial class RelayTests
{
    public static async Task<int> Ausfuehren(string[] args)
    {
        int n = 0, fehler = 0;
        // Check may be called from tests running at the same time, so the counters change under
        // this lock.
        object sync = new();
        void Check(string name, bool ok)
        {
            lock (sync) { n++; if (!ok) fehler++; }
            Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
        }
        await RelayClientVerhaltenTests.Pruefen((name, f) =>
        {
            bool ok;
            // A check that throws counts as failed, with exception type and message added to its
            // name.
            try { ok = f(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { ok = false; name += $" ({ex.GetType().Name}: {ex.Message})"; }
            Check(name, ok);
        });
        if (args.Contains("--ohne-relay"))
            Console.WriteLine("AUS  echter Relay (--ohne-relay)");
        else
            await MitRelay(args, Check);
        Console.WriteLine($"Relay-Selbsttest: {n - fehler}/{n} bestanden");
        // Unlike the Konten test, a run with no checks at all returns 0.
        return fehler != 0 ? 1 : 0;
    }

    static async Task MitRelay(string[] args, Action<string, bool> check)
    {
        string? dll = WebsiteTests.Arg(args, "--relay-dll") ?? Environment.GetEnvironmentVariable("VV_RELAY_DLL");
        if (dll is null || !File.Exists(dll))
        {
            // A missing DLL is a failed check, not a skip; only --ohne-relay skips these tests.
            check("Relay-DLL vorhanden (--relay-dll): " + (dll ?? "nicht angegeben"), false);
            return;
        }
        string lokal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hermes", "tools", "dotnet-10.0.403", "dotnet.exe");
        string dotnet = WebsiteTests.Arg(args, "--dotnet") ?? Environment.GetEnvironmentVariable("DOTNET_EXE") ?? (File.Exists(lokal) ? lokal : "dotnet");
        string root = Path.Combine(Path.GetTempPath(), "relay-selbsttest-" + Guid.NewGuid().ToString("N")[..8]);
        StringBuilder log = new();
        List<string> geheimnisse = [];
        try
        {
            await BestaetigungRelayTests.Lauf(dotnet, dll, Path.Combine(root, "bestaetigung"), log, check, geheimnisse);
            await ExtraZeitRelayTests.Lauf(dotnet, dll, Path.Combine(root, "extra-zeit"), log, check, geheimnisse);
            await RelayAnfrageStauTests.MitEchtemRelay(dotnet, dll, Path.Combine(root, "stau"), log, check, geheimnisse);
            string text;
            // The process output handlers append from other threads, so the log is read under its
            // lock.
            lock (log) text = log.ToString();
            check($"Relay-Log ohne Tokens, Passwoerter und Kopplungscodes ({geheimnisse.Count} Geheimnisse)",
                !text.Contains("vdt_") && !text.Contains("vpt_") && !geheimnisse.Any(g => !string.IsNullOrEmpty(g) && text.Contains(g)));
        }
        finally
        {
            // Cleanup errors are ignored so they never hide the test results.
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Ein Relay-Prozess fuer die Kreuztests: startet den Relay (<c>dotnet &lt;dll&gt;</c>, oder die
    /// Windows-Exe direkt) auf einem Loopback-Port mit Datenordner und dem SHA-256 des Admin-Tokens,
    /// wartet, bis er antwortet, und beendet ihn beim Entsorgen. Seine Ausgabe landet im Log.
    /// </summary>
    public sealed class LokalerRelay : IAsyncDisposable
    {
        private readonly Process prozess;
        private int beendet;

        public Uri Basis { get; }

        private LokalerRelay(Process prozess, Uri basis) { this.prozess = prozess; Basis = basis; }

        public static async Task<LokalerRelay> Starten(string dotnet, string dll, string daten, string adminHash, int port, StringBuilder log)
        {
            if (port == 0)
            {
                using TcpListener frei = new(IPAddress.Loopback, 0);
                frei.Start();
                port = ((IPEndPoint)frei.LocalEndpoint).Port;
            }
            Directory.CreateDirectory(daten);
            Uri basis = new($"http://127.0.0.1:{port}/");
            // A .exe is started directly; otherwise dotnet runs with the DLL as its first
            // argument.
            bool exe = dll.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            ProcessStartInfo psi = new(exe ? dll : dotnet)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            if (!exe) psi.ArgumentList.Add(dll);
            foreach (string a in new[] { "--urls", basis.ToString().TrimEnd('/'), "--daten", Path.GetFullPath(daten), "--admin-hash", adminHash })
                psi.ArgumentList.Add(a);
            Process p = Process.Start(psi) ?? throw new InvalidOperationException("Relay startet nicht: " + dll);
            void Zeile(object _, DataReceivedEventArgs e) { if (e.Data is not null) lock (log) log.AppendLine(e.Data); }
            p.OutputDataReceived += Zeile;
            p.ErrorDataReceived += Zeile;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            LokalerRelay relay = new(p, basis);
            using HttpClient http = new() { BaseAddress = basis, Timeout = TimeSpan.FromSeconds(2) };
            // Polls every 200 ms for up to 60 seconds, with each request limited to 2 seconds.
            for (DateTime bis = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
            {
                // Exit is checked first, so a crashed relay fails at once with its exit code and
                // output instead of running into the timeout.
                if (p.HasExited)
                {
                    string text;
                    lock (log) text = log.ToString();
                    throw new InvalidOperationException($"Relay beendet mit {p.ExitCode}: {text.Trim()}");
                }
                try
                {
                    // Jede HTTP-Antwort (auch 401 ohne Sitzung) heisst: der Relay hoert zu.
                    using HttpResponseMessage r = await http.GetAsync("api/v1/parent/session");
                    return relay;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
                if (DateTime.UtcNow > bis)
                {
                    // On timeout the process is killed before the exception is thrown.
                    await relay.DisposeAsync();
                    throw new TimeoutException("Relay antwortet nicht auf " + basis);
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first call does the work; later or concurrent calls return at once.
            if (Interlocked.Exchange(ref beendet, 1) != 0) return;
            try
            {
                if (!prozess.HasExited) prozess.Kill(entireProcessTree: true);
                // Waits at most 10 seconds after the kill. Errors are swallowed so Dispose always
                // runs.
                await prozess.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception) { }
            prozess.Dispose();
        }
    }
}
