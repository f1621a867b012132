/*
 * Runs a throwaway accounts web host for UI tests, driven entirely over standard input and output.
 * One JSON line supplies three values that seed two families and a child account in a KontenStore
 * under a fresh per-run folder, and each family then gets one seeded person. The host binds a
 * loopback port chosen by the OS, prints its origin, and then obeys "expire" lines, which advance
 * the shared fixture clock, until "stop" or end of input. Whatever happens, the folder is deleted,
 * and a cleanup marker is printed once it is gone.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Features;

namespace FenvaRix;

/// <summary>Starts the accounts UI host for UI tests without visible console.
/// Only a temporary data location and an ephemeral 127.0.0.1 port exist.</summary>
public static class KontenUiTests
{
    public static async Task<int> Serve()
    {
        var root = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "hermes","cache","scratch","cockpit-konten-test","ui-" + Guid.NewGuid().ToString("N")]);
        try
        {
            // Input must come from a pipe; an interactive console makes the host fail with exit
            // code 1.
            if (!Console.IsInputRedirected) throw new InvalidOperationException();
            string? line = await Console.In.ReadLineAsync();
            if (line is null || line.Length > 4096) throw new InvalidOperationException();
            var data = JsonNode.Parse(line)!.AsObject();
            // Requires exactly three properties, with all three named ones non-null, so an extra
            // or missing key is rejected. A non-string value makes a cast below throw, which also
            // ends in exit code 1.
            if (data.Count != 3 || ((string[])["parentA","parentB","childA"]).Any(key=>data[key] is null))
                throw new InvalidOperationException();

            var store = new KontenStore(Path.Combine(root, "accounts"));
            var a = store.CreateFamily("ui-owner-a", (string)data["parentA"]!);
            var b = store.CreateFamily("ui-owner-b", (string)data["parentB"]!);
            store.AddAccount(a.AccountId, "ui-child-a",
                (string)data["childA"]!, "Kind");
            var families = Path.Combine(root, "families");
            PrivateStoreFiles.PrepareDirectory(families);
            void Seed(KontoKontext account,string name)
            {
                // Each family gets its own folder named by its FamilyId in 32-digit form. The
                // person is added using the revision just read by Lesen.
                var repo=new PersonenJsonStore(Path.Combine(families,account.FamilyId.ToString("N")),new Konfig(),account.FamilyId);
                var data=repo.Lesen();
                repo.Aendern(new PersonenAenderung("hinzufuegen",null,name,"Kind",data.Revision,true));
            }
            Seed(a,"Familie A <b>nur Text</b>"); Seed(b,"Familie B privat");

            var clock = new FixtureClock();
            var sessions = new KontenSessions(store, clock);
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Default Kestrel instance only: console/external production logs would expose request paths.
            builder.Logging.ClearProviders();
            await using var app = builder.Build();
            string origin = "";
            // Map receives a lambda rather than the string, so handlers see the real origin
            // assigned after StartAsync. Before that, origin is empty.
            KontenHttp.Map(app, store, sessions, families, () => origin);
            await app.StartAsync();
            // Port 0 lets the OS choose the port, so the bound address is only known after start.
            origin = app.Urls.Single();
            Console.WriteLine("KONTEN_TEST_ORIGIN " + origin);

            try
            {
                while (await Console.In.ReadLineAsync() is { } cmd && cmd != "stop")
                {
                    // Any other command throws. The inner finally stops the app before the outer
                    // catch prints the exception type and returns 1.
                    if (cmd != "expire") throw new InvalidOperationException();
                    clock.Expire();   // no wall clock wait and no server shutdown inside the fixture
                    Console.WriteLine("KONTEN_TEST_EXPIRED");
                }
            }
            finally
            {
                await app.StopAsync();
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Konten-UI-Testhost: " + e.GetType().Name);
            return 1;
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
            // The marker is printed only when the folder is really gone.
            if (!Directory.Exists(root)) Console.WriteLine("KONTEN_TEST_CLEANED");
        }
    }

    /// <summary>
    /// Frozen time source shared with KontenSessions. Each Expire adds 31 minutes cumulatively; for
    /// example, two calls put it 62 minutes past the start.
    /// </summary>
    private sealed class FixtureClock : TimeProvider
    {
        private DateTimeOffset now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => now;
        public void Expire() => now += TimeSpan.FromMinutes(31);
    }
}
