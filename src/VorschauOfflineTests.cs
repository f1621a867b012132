/*
 * Starts a loopback-only preview web server that serves the cockpit page, login, family simulation
 * and relay routes, plus fixed fake device and content data. Command-line switches choose the
 * relay mode (off, a test access read from stdin, or the live connection) and how long the server
 * runs. After startup it prints one line with the URL for the caller. It then waits until the
 * lifetime ends or, in relay modes, until stdin closes, and removes its temporary account
 * directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static FenvaRix.VorschauHost;

namespace FenvaRix;

/// <summary>Offline-Vorschau des Cockpits mit Fake-Geräten und Fake-Inhalten.</summary>
internal static class VorschauOfflineTests
{
    public static async Task<int> Serve(string[] args)
    {
        // Testmodus mit Fake-Daten: --relay-stdin liest einen Relay-Testzugang als JSON von stdin,
        // --relay-live nutzt die echte Familienverbindung. --lebensdauer begrenzt die Laufzeit,
        // danach wird bereinigt.
        FamilyRelay relay = FamilyRelay.Aus();
        // Continuations run asynchronously, so cancelling the lifetime does not run inline on the
        // thread that drains stdin.
        var stdinEnde = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var relayModus = "aus";
        if (args.Contains("--relay-stdin"))
        {
            // Only the first stdin line is parsed as the access. Any later lines are swallowed by
            // the drain loop below.
            var zeile = Console.In.ReadLine();
            RelayTestZugang? zugang = null;
            try
            {
                zugang = zeile is null ? null : System.Text.Json.JsonSerializer.Deserialize<RelayTestZugang>(
                    zeile,
                    ScreenTimeJson.Options);
            }
            catch (System.Text.Json.JsonException)
            {
                // ungültiges JSON wird unten als fehlender Zugang gemeldet
            }
            // A closed stdin, invalid JSON or any missing field all end here with exit code 2,
            // before a server is built.
            if (zugang?.Url is null || zugang.FamilyId is null || zugang.Password is null)
            {
                Console.Error.WriteLine("Relay-Testzugang fehlt.");
                return 2;
            }
            var endpoint = RelayEndpoint.Pruefen(zugang.Url, loopbackTestErlaubt: true);
            // The credentials are captured once, so the provider lambda always returns this same
            // pair.
            var familie = (zugang.FamilyId, zugang.Password);
            relay = new FamilyRelay(endpoint, () => familie, "Testzugang (nur Speicher)");
            relayModus = "lokal";
        }
        else if (args.Contains("--relay-live"))
        {
            relay = FamilyRelay.Live();
            relayModus = "live";
        }
        // Only relay modes drain stdin, so with the relay off, closing stdin does not end the run.
        if (relayModus is not "aus")
        {
            _ = Task.Run(() =>
            {
                // Schließt der Aufrufer die Pipe, muss auch der
                // Fake-Testprozess sauber bereinigen.
                while (Console.In.ReadLine() is not null)
                {
                }
                stdinEnde.TrySetResult();
            });
        }
        var index = Array.IndexOf(args, "--lebensdauer");
        // For example, "--lebensdauer 5" becomes 10 seconds and "--lebensdauer 5000" becomes 1800.
        // A missing or non-numeric value gives 120.
        var lebensdauer = index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var sekunden)
            ? Math.Clamp(sekunden, 10, 1800)
            : 120;
        // A fresh GUID per run keeps parallel test runs from sharing account data. The finally
        // block below deletes the folder.
        var konten = Path.Combine(Path.GetTempPath(), "familyguard-vorschau-test", "konten-" + Guid.NewGuid().ToString("N"));
        var auth = new CockpitAuth(konten, TimeProvider.System);
        // Empty Args and cleared sources keep switches such as --relay-live from being read as
        // host configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection();
        // Port 0 lets the OS pick a free port. The bound address is read back from app.Urls after
        // start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        try
        {
            Schutz(app, 0, false);
            auth.Erzwingen(app);
            auth.Map(app);
// Replace inserts the banner at every "<main>" in the page.
MapSeite(app, Seite.Replace("<main>", "<main><p>OFFLINE-TEST: Geräte und Inhalte sind Fakes. Keine Gerätewirkung.</p>"));
            // A fixed clock makes the simulated family state the same on every run.
            var sim = new FamilySim(() => new DateTimeOffset(2026, 11, 4, 16, 0, 0, TimeSpan.FromHours(1)));
            MapFamily(app, sim);
            MapRelay(app, relay);
            // Die Fakes liefern dieselben Felder, die die Seite von den echten Routen liest.
            app.MapGet("/api/vorschau/geraete", () => Results.Json(new
            {
                status = "live",
                hinweis = "Fake-Testdaten",
                abgerufen = "Testzeit",
                geraete = new[] { "Test-Lorrevio", "Test-Mia", "Test-Jonas", "Test-Reserve" }
                    .Select(name => new { name, agentMeldung = "SUCCESS", system = "Windows (Fake)", zuletzt = "Testzeit", neustart = "No" })
            }));
            app.MapGet("/api/vorschau/inhalte", () => Results.Json(new
            {
                status = "live",
                hinweis = "fake-kein-schreibzugriff",
                token = "fake",
                revision = "fake",
                server = "FAKE",
                geraete = new[] { "Test-Mia", "Test-Jonas" },
                schutz = new { erwachsene = true, sichereSuche = true, youtubeEingeschraenkt = true, kinderschutz = true },
                gruppen = new[] { new { name = "Fake-Apps", apps = new[] { new { id = "tiktok", name = "TikTok", gesperrt = false }, new { id = "snapchat", name = "Snapchat", gesperrt = false }, new { id = "youtube", name = "YouTube", gesperrt = false } } } },
                weitereGesperrt = 0,
                aktivitaet = new[] { "Test-Mia", "Test-Jonas" }.Select(name => new { name, anfragen = 10, blockiert = 2 })
            }));

            await app.StartAsync();
            // The caller reads the URL, relay mode and setup-code path from this single line.
            Console.WriteLine("VORSCHAU_OFFLINE " + app.Urls.Single() + " relay=" + relayModus + " einrichtung=" + auth.EinrichtungscodePfad);

            using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(lebensdauer));
            // When stdin ends, the wait below is cancelled. ObjectDisposedException is ignored
            // because the CancellationTokenSource may already be disposed when this continuation
            // runs.
            _ = stdinEnde.Task.ContinueWith(_ =>
            {
                try { lifetime.Cancel(); } catch (ObjectDisposedException) { }
            }, TaskScheduler.Default);
            // Only the cancellation from the lifetime token is swallowed. Either way, cleanup
            // still runs.
            try { await app.WaitForShutdownAsync(lifetime.Token); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            finally
            {
                try
                {
                    Directory.Delete(konten, recursive: true);
                }
                catch (IOException)
                {
                    // Bleibt dann im Temp-Pfad liegen.
                }
                catch (UnauthorizedAccessException)
                {
                    // Wie oben.
                }
            }
        }
        finally
        {
            if (app is not null) await app.DisposeAsync();
        }
        return 0;
    }

    /// <summary>
    /// Every field is nullable, so absent JSON properties reach the check above instead of failing
    /// deserialization.
    /// </summary>
    private sealed record RelayTestZugang(string? Url, string? FamilyId, string? Password);
}
