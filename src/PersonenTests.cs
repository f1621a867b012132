/*
 * Self-test for a family-profile store and its local HTTP endpoint, run in fresh scratch
 * directories, printing one OK or FEHL line per check and a pass count, and returning 0 only if
 * every check passed. Ausfuehren runs the groups in a fixed order: Persistenz, then Schutz, then
 * Dateien, then Http. An exception from Persistenz or Http is recorded as a failed check and the
 * run goes on, while one from Schutz or Dateien leaves Ausfuehren. The static counters are shared
 * by all groups. ServeUi is separate: it hosts the static UI with the same endpoint on a loopback
 * port for at most three minutes.
 */
#pragma warning disable CA1416
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FenvaRix;

public static class PersonenTests
{
    /// <summary>
    /// Counters for all checks and for the failed ones. Check is only called from the sequential
    /// test flow, and the parallel tasks in Schutz use Code only, so these counters are never
    /// updated concurrently.
    /// </summary>
    static int n, fehler;
    static void Check(string name, bool ok)
    {
        // Both prefixes are four characters wide, so the check names line up in the output.
        n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }
    /// <summary>
    /// Each call yields a new directory named by a GUID in "N" format (32 hex digits, no hyphens),
    /// so no test sees another test's file; nothing here deletes these directories.
    /// </summary>
    static string Scratch() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "hermes", "cache", "scratch", "cockpit-personen-test", "stores", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One parent and two children are seeded, so a fresh store holds three profiles, which
    /// Persistenz and the HTTP delete path both rely on.
    /// </summary>
    static Konfig Config() => new() {
        Eltern = [new ElternKonfig { Name = "Lorrevio" }],
        Kinder = [new KindKonfig { Name = "Lena" }, new KindKonfig { Name = "Jonas" }]
    };
    /// <summary>
    /// Maps an action to an HTTP-style status: 200 if it returns, the PersonenFehler status code if
    /// it throws one; any other exception passes through to the caller.
    /// </summary>
    static int Code(Action action)
    {
        try { action(); return 200; } catch (PersonenFehler e) { return e.StatusCode; }
    }

    public static async Task<int> Ausfuehren()
    {
        // Resetting here lets a second run in the same process start counting from zero.
        n = fehler = 0;
        try { await Persistenz(); } catch (Exception e) { Check("Persistenz: " + e.GetType().Name + " " + e.Message, false); }
        await Schutz();
        await Dateien();
        try { await Http(); } catch (Exception e) { Check("HTTP: " + e.GetType().Name + " " + e.Message, false); }
        Console.WriteLine($"Personen-Selbsttest: {n - fehler}/{n} bestanden");
        // The process exit code is 0 only when no check failed.
        return fehler == 0 ? 0 : 1;
    }

    public static async Task<int> ServeUi()
    {
        var options = new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot") };
        var builder = WebApplication.CreateSlimBuilder(options);
        // Port 0 lets the OS pick a free port; the real address is only known after StartAsync and
        // is read from app.Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        // Captured by the lambda given to Map, so the endpoint reads the current value on each
        // request; before StartAsync returns it is still empty.
        string origin = "";
        app.Use(async (ctx, next) => {
            if (!IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress!) || ctx.Request.Host.Host != "127.0.0.1") {
                ctx.Response.StatusCode = 403; return;
            }
            // The CSP allows scripts, styles and other content only from the same origin, plus
            // data: URIs for images; no-store keeps responses out of caches.
            ctx.Response.Headers.ContentSecurityPolicy = "default-src 'self'; style-src 'self'; script-src 'self'; img-src 'self' data:";
            ctx.Response.Headers.CacheControl = "no-store";
            await next();
        });
        // UseDefaultFiles must precede UseStaticFiles so a request for "/" is rewritten to the
        // default file before the static file middleware serves it.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        PersonenHttp.Map(app, new PersonenJsonStore(Scratch(), Config()), "", DienstSperrenHttp.NeuerToken(), () => origin);
        await app.StartAsync();
        // Single() requires exactly one bound address; with the one URL configured above it yields
        // the loopback origin including the chosen port.
        origin = app.Urls.Single();
        // Printed after a fixed marker, this line is the only place the chosen port leaves the
        // process.
        Console.WriteLine("PERSONEN_TEST_ORIGIN " + origin);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // The three-minute timeout ends the wait through cancellation, which is swallowed so a
        // timed-out run still returns 0.
        try { await app.WaitForShutdownAsync(timeout.Token); } catch (OperationCanceledException) { }
        return 0;
    }

    static async Task Http()
    {
        // Resolved by name through reflection. If the type is missing, the null-conditional call
        // maps nothing, GET then gets 404, that check fails, and the block that needs a successful
        // GET is skipped.
        var type = typeof(PersonenTests).Assembly.GetType("FenvaRix.PersonenHttp");
        string path = Scratch(), origin = "";
        var s = new PersonenJsonStore(path, Config());
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        // A fixed token is passed so the tests can compare it with the csrfToken returned by GET.
        type?.GetMethod("Map")!.Invoke(null, [app, s, "http://127.0.0.1:0", "profile-process-token", new Func<string>(() => origin)]);
        await app.StartAsync();
        origin = app.Urls.Single();
        using var http = new HttpClient { BaseAddress = new Uri(origin) };
        // Builds a request that passes every guard: matching Origin, the process token and a JSON
        // content type.
        async Task<HttpResponseMessage> Senden(JsonNode value)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/familie");
            req.Headers.Add("Origin", origin);
            req.Headers.Add("X-Cockpit-Token", "profile-process-token");
            req.Content = new StringContent(value.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            return await http.SendAsync(req);
        }
        try {
            using var read = await http.GetAsync("/api/familie");
            Check("GET /api/familie über echten Loopback-Slim-Server", read.StatusCode == HttpStatusCode.OK);
            if (read.IsSuccessStatusCode) {
                var doc = JsonNode.Parse(await read.Content.ReadAsStringAsync())!;
                // GET must expose exactly these five top-level keys, echo this process's token and
                // carry Cache-Control no-store.
                Check("GET nur Metadaten und eigener Prozess-CSRF, No-Store",
                    doc["csrfToken"]!.GetValue<string>() == "profile-process-token" && read.Headers.CacheControl!.NoStore
                    && new HashSet<string>(doc.AsObject().Select(p => p.Key)).SetEquals(["localFamilyId", "revision", "personen", "csrfToken", "hinweis"]));
                // Valid add request used as the template; each guard case edits a deep clone, so
                // this object stays unchanged until the success path reuses it.
                var good = new JsonObject {
                    ["aktion"] = "hinzufuegen", ["id"] = null, ["name"] = "Mia HTTP", ["rolle"] = "Kind",
                    ["revision"] = (long)doc["revision"]!, ["bestaetigung"] = true
                };
                string[] cases = ["token", "missing-token", "origin", "missing-origin", "fetch-site", "host", "content",
                    "bad-json", "unknown-field", "family", "binding", "duplicate-field", "missing-confirmation",
                    "false-confirmation", "null-body", "array", "wrong-type", "oversize", "stale", "bad-id",
                    "empty", "long", "duplicate-name", "linked-delete", "linked-rename", "linked-role"];
                foreach (string kind in cases) {
                    // Captured before each request; the check demands byte-identical content
                    // afterwards, so a rejected request must not write the file at all.
                    string before = File.ReadAllText(Path.Combine(path, "personen.json"));
                    using var req = new HttpRequestMessage(HttpMethod.Post, "/api/familie");
                    // The token case sends a different token value and the missing-token case
                    // sends none; all other cases send the valid one.
                    if (kind != "missing-token") req.Headers.Add("X-Cockpit-Token", kind == "token" ? "provider-token-not-profile-token" : "profile-process-token");
                    if (kind != "missing-origin") req.Headers.Add("Origin", kind == "origin" ? "https://evil.invalid" : origin);
                    if (kind == "fetch-site") req.Headers.Add("Sec-Fetch-Site", "cross-site");
                    if (kind == "host") req.Headers.Host = "evil.invalid";
                    var value = good.DeepClone();
                    switch (kind) {
                        case "family": value["localFamilyId"] = Guid.NewGuid().ToString(); break;
                        case "binding": value["cloudBindingName"] = "Lorrevio"; break;
                        case "unknown-field": value["admin"] = true; break;
                        case "missing-confirmation": value.AsObject().Remove("bestaetigung"); break;
                        case "false-confirmation": value["bestaetigung"] = false; break;
                        case "wrong-type": value["revision"] = "1"; break;
                        case "stale": value["revision"] = 999; break;
                        case "bad-id": value["aktion"] = "bearbeiten"; value["id"] = "not-a-guid"; break;
                        case "empty": value["name"] = ""; break;
                        case "long": value["name"] = new string('n', 81); break;
                        // Differs only in case from a seeded child's name, so a 400 here means the
                        // duplicate check ignores case.
                        case "duplicate-name": value["name"] = "lena"; break;
                        case "linked-delete": case "linked-rename": case "linked-role":
                            // Targets the first listed profile, a seeded one; Persistenz shows
                            // seeded profiles carry a cloud binding, and each linked case expects
                            // 409.
                            value["id"] = (string)doc["personen"]![0]!["id"]!;
                            value["aktion"] = kind == "linked-delete" ? "loeschen" : "bearbeiten";
                            // linked-role keeps the seeded name "Lorrevio" and changes only the
                            // role, so the conflict comes from the role change alone.
                            value["name"] = kind == "linked-delete" ? null : kind == "linked-rename" ? "Neu" : "Lorrevio";
                            value["rolle"] = kind == "linked-delete" ? null : kind == "linked-role" ? "Kind" : "Eltern";
                            break;
                    }
                    // duplicate-field drops the closing brace and appends a second "name" key.
                    // oversize prepends 17,000 spaces, keeping the JSON valid but making the body
                    // longer than 17,000 bytes.
                    string raw = kind switch {
                        "content" => value.ToJsonString(), "bad-json" => "{", "null-body" => "null", "array" => "[]",
                        "duplicate-field" => value.ToJsonString()[..^1] + ",\"name\":\"Other\"}",
                        "oversize" => new string(' ', 17_000) + value.ToJsonString(), _ => value.ToJsonString(),
                    };
                    req.Content = new StringContent(raw, System.Text.Encoding.UTF8, kind == "content" ? "text/plain" : "application/json");
                    // Chunked transfer means the request has no Content-Length, so the size has to
                    // be judged from the body as it is read.
                    if (kind == "oversize") req.Headers.TransferEncodingChunked = true;
                    using var response = await http.SendAsync(req);
                    // Header and origin guards expect 403, revision and linked-profile conflicts
                    // expect 409, and every other case expects 400.
                    int expected = kind is "token" or "missing-token" or "origin" or "missing-origin" or "fetch-site" or "host" ? 403
                        : kind is "stale" or "linked-delete" or "linked-rename" or "linked-role" ? 409 : 400;
                    Check($"HTTP guard {kind}: {expected}, keine Änderung", (int)response.StatusCode == expected
                        && File.ReadAllText(Path.Combine(path, "personen.json")) == before);
                }
                // A GET that carries a foreign Origin, a cross-site fetch marker or a foreign Host
                // must get 403, and its body must not contain the token.
                foreach (string kind in new[] { "origin", "fetch-site", "host" }) {
                    using var req = new HttpRequestMessage(HttpMethod.Get, "/api/familie");
                    if (kind == "origin") req.Headers.Add("Origin", "https://evil.invalid");
                    if (kind == "fetch-site") req.Headers.Add("Sec-Fetch-Site", "cross-site");
                    if (kind == "host") req.Headers.Host = "evil.invalid";
                    using var response = await http.SendAsync(req);
                    Check($"GET {kind} erhält keinen CSRF-Token",
                        response.StatusCode == HttpStatusCode.Forbidden && !(await response.Content.ReadAsStringAsync()).Contains("profile-process-token"));
                }
                // Add, edit and delete run in sequence, each using the revision from the previous
                // response, since an outdated revision is answered with 409.
                using var added = await Senden(good);
                Check("HTTP bestätigt hinzufügen", added.StatusCode == HttpStatusCode.OK);
                if (added.IsSuccessStatusCode) {
                    var result = JsonNode.Parse(await added.Content.ReadAsStringAsync())!;
                    var entry = result["personen"]!.AsArray().Single(p => (string)p!["name"]! == "Mia HTTP")!;
                    string id = (string)entry["id"]!;
                    // Reads through the store object directly, so the check covers what was
                    // persisted, not only the response body.
                    Check("HTTP-Erfolg persistent zurückgelesen, neue Bindung null", s.Lesen().Personen.Any(p => p.Id.ToString() == id && p.CloudBindingName == null));
                    good["aktion"] = "bearbeiten"; good["id"] = id; good["name"] = "Mia Eltern";
                    good["rolle"] = "Eltern"; good["revision"] = (long)result["revision"]!;
                    using var renamed = await Senden(good);
                    Check("HTTP ungebundenes Profil bearbeiten", renamed.StatusCode == HttpStatusCode.OK);
                    var renamedDoc = JsonNode.Parse(await renamed.Content.ReadAsStringAsync())!;
                    good["aktion"] = "loeschen"; good["name"] = null; good["rolle"] = null; good["revision"] = (long)renamedDoc["revision"]!;
                    using var removed = await Senden(good);
                    // A new store instance must again see exactly the three seeded profiles after
                    // the added one is deleted.
                    Check("HTTP ungebundenes Profil löschen und Neustart prüfen", removed.StatusCode == HttpStatusCode.OK
                        && new PersonenJsonStore(path, Config()).Lesen().Personen.Length == 3);
                }
            }
        } finally { await app.StopAsync(); }
    }

    static Task Dateien()
    {
        // Each corruption gets its own directory: the store seeds the file, the JSON is edited,
        // and reading must fail with 503 while leaving the edited text unchanged.
        foreach (string kind in new[] { "duplicate-key", "missing-binding", "unknown-field", "bad-id",
                "bad-role", "missing-linked", "changed-binding" }) {
            string path = Scratch();
            var store = new PersonenJsonStore(path, Config());
            FamilieDaten before = store.Lesen();
            string file = Path.Combine(path, "personen.json");
            var node = JsonNode.Parse(File.ReadAllText(file))!;
            switch (kind) {
                case "unknown-field":
                    node["future"] = true;
                    break;
                case "missing-binding":
                    node["personen"]![0]!.AsObject().Remove("cloudBindingName");
                    break;
                case "bad-id":
                    node["personen"]![0]!["id"] = Guid.Empty.ToString();
                    break;
                case "bad-role":
                    node["personen"]![0]!["rolle"] = "Admin";
                    break;
                case "missing-linked":
                    node["personen"]!.AsArray().RemoveAt(0);
                    break;
                case "changed-binding":
                    node["personen"]![0]!["cloudBindingName"] = "Spain";
                    break;
            }
            string raw = node.ToJsonString();
            // Strips the closing brace and appends a second "revision" key, which JsonNode itself
            // could not produce.
            if (kind == "duplicate-key") raw = raw[..^1] + ",\"revision\":1}";
            File.WriteAllText(file, raw);
            Check("Defekte Datei " + kind + ": 503 ohne Reset",
                Code(() => store.Lesen()) == 503 && File.ReadAllText(file) == raw);
        }
        string atomicPath = Scratch();
        var atomic = new PersonenJsonStore(atomicPath, Config());
        FamilieDaten atomicBefore = atomic.Lesen();
        string atomicFile = Path.Combine(atomicPath, "personen.json");
        string atomicRaw = File.ReadAllText(atomicFile);
        // FileShare.Read lets others only read, so writing or replacing the file fails while this
        // stream is open; the add must report 503 and the original text must survive.
        using (var locked = new FileStream(atomicFile, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            Check("Atomarer Ersetzungsfehler bewahrt Original und Revision",
                Code(() => atomic.Aendern(new PersonenAenderung("hinzufuegen", null, "Mia", "Kind", atomicBefore.Revision, true))) == 503
                && File.ReadAllText(atomicFile) == atomicRaw);
        }
        // After the failed write no "pending-*" files may remain, and the revision must still be
        // the one read earlier.
        Check("Nach Schreibfehler keine Temp-Reste und erneut lesbar",
            Directory.GetFiles(atomicPath, "pending-*").Length == 0 && atomic.Lesen().Revision == atomicBefore.Revision);
        // The ACL checks use Windows-only APIs, which is why CA1416 is disabled for the whole
        // file.
        if (OperatingSystem.IsWindows()) {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User!;
            var security = new FileInfo(atomicFile).GetAccessControl();
            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            // Requires that the owner is the current user and that there is at least one rule,
            // which keeps the loop below from passing an empty list; the loop then requires every
            // rule, explicit or inherited, to be an Allow for that same user.
            bool ownerOnly = Equals(security.GetOwner(typeof(SecurityIdentifier)), sid) && rules.Count > 0;
            foreach (FileSystemAccessRule rule in rules)
                ownerOnly &= rule.IdentityReference.Equals(sid) && rule.AccessControlType == AccessControlType.Allow;
            // Inheritance must be disabled on both the file and its directory, so no parent
            // permissions apply.
            Check("Gespeicherte Datei owner-privat mit geschützter ACL",
                ownerOnly && security.AreAccessRulesProtected
                && new DirectoryInfo(atomicPath).GetAccessControl().AreAccessRulesProtected);
            // Grants read access to the well-known world SID; the store must then refuse to read
            // with 503 and must not rewrite the file or its content.
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.Read, AccessControlType.Allow));
            new FileInfo(atomicFile).SetAccessControl(security);
            Check("Unsichere Datei-ACL: 503, kein stilles Reparieren",
                Code(() => atomic.Lesen()) == 503 && File.ReadAllText(atomicFile) == atomicRaw);
        }
        // Once a directory has been initialized, a missing file must give 503, and no new seeded
        // file may appear.
        string missingRoot = Scratch();
        var initialized = new PersonenJsonStore(missingRoot, Config());
        initialized.Lesen();
        File.Delete(Path.Combine(missingRoot, "personen.json"));
        Check("Einmal initialisiert: fehlende Datei niemals neu säen",
            Code(() => new PersonenJsonStore(missingRoot, Config()).Lesen()) == 503
            && !File.Exists(Path.Combine(missingRoot, "personen.json")));
        return Task.CompletedTask;
    }

    static async Task Persistenz()
    {
        string path = Scratch();
        var store = new PersonenJsonStore(path, Config());
        var first = store.Lesen();
        var restarted = new PersonenJsonStore(path, Config()).Lesen();
        // A second store instance on the same directory must see the same family ID and the same
        // profile IDs in the same order.
        Check("Familien-ID und drei Profil-IDs über Neustart stabil",
            first.LocalFamilyId != Guid.Empty && first.LocalFamilyId == restarted.LocalFamilyId
            && first.Personen.Select(p => p.Id).SequenceEqual(restarted.Personen.Select(p => p.Id))
            && first.Personen.Length == 3 && first.Personen.All(p => p.CloudBindingName == p.Name));
        // A confirmed add must raise the revision by exactly one.
        var after = store.Aendern(new PersonenAenderung("hinzufuegen", null, "Mia", "Kind", first.Revision, true));
        var mia = after.Personen.Single(p => p.Name == "Mia");
        Check("Bestätigtes neues Kind nur Metadaten ohne Cloudbindung",
            after.Revision == first.Revision + 1 && mia.Id != Guid.Empty && mia.CloudBindingName is null
            && after.LocalFamilyId == first.LocalFamilyId);
        var renamed = store.Aendern(new PersonenAenderung("bearbeiten", mia.Id.ToString(), "Mia Neu", "Eltern", after.Revision, true));
        var again = new PersonenJsonStore(path, Config()).Lesen();
        // Record equality through with checks that only Name and Rolle changed, while the ID and
        // the null cloud binding stayed the same.
        Check("Umbenennen und Eltern-Metadatum über Neustart ohne Rechtevergabe",
            again.Personen.Single(p => p.Id == mia.Id) == mia with { Name = "Mia Neu", Rolle = "Eltern" });
        var deleted = store.Aendern(new PersonenAenderung("loeschen", mia.Id.ToString(), null, null, renamed.Revision, true));
        Check("Löschen eines ungebundenen Profils bleibt persistent",
            new PersonenJsonStore(path, Config()).Lesen().Personen.All(p => p.Id != mia.Id) && deleted.Revision == renamed.Revision + 1);
        // Keeps the method async with nothing to await.
        await Task.CompletedTask;
    }

    static async Task Schutz()
    {
        // Each kind changes one part of a valid add request on a fresh store; the default
        // expectation is 400.
        foreach (string kind in new[] { "confirmation", "revision", "stale", "empty", "long", "duplicate", "role",
                "id", "unknown-id", "add-id", "spaced-id", "action", "linked-rename", "linked-role", "linked-delete" }) {
            string p = Scratch();
            var s = new PersonenJsonStore(p, Config());
            var st = s.Lesen();
            // The first listed profile is a seeded one, used as the target of the ID and
            // linked-profile cases.
            var target = st.Personen[0];
            var a = new PersonenAenderung("hinzufuegen", null, "Mia", "Kind", st.Revision, true);
            int expected = 400;
            // spaced-id wraps a real ID in spaces, so a 400 means the ID is not trimmed;
            // unknown-id is a well-formed GUID that is not present and expects 404.
            a = kind switch {
                "confirmation" => a with { Bestaetigung = false },
                "revision" => a with { Revision = null }, "stale" => a with { Revision = 999 },
                "empty" => a with { Name = "  " }, "long" => a with { Name = new string('a', 81) },
                "duplicate" => a with { Name = "lena" }, "role" => a with { Rolle = "Administrator" },
                "id" => a with { Aktion = "bearbeiten", Id = "../invalid" },
                "unknown-id" => a with { Aktion = "loeschen", Id = Guid.NewGuid().ToString(), Name = null, Rolle = null },
                "spaced-id" => a with { Aktion = "loeschen", Id = " " + target.Id + " ", Name = null, Rolle = null },
                "add-id" => a with { Id = target.Id.ToString() }, "action" => a with { Aktion = "reset" },
                "linked-rename" => a with { Aktion = "bearbeiten", Id = target.Id.ToString(), Name = "Neu", Rolle = "Eltern" },
                "linked-role" => a with { Aktion = "bearbeiten", Id = target.Id.ToString(), Name = target.Name, Rolle = "Kind" },
                "linked-delete" => a with { Aktion = "loeschen", Id = target.Id.ToString(), Name = null, Rolle = null },
                _ => a
            };
            if (kind is "stale" or "linked-rename" or "linked-role" or "linked-delete") expected = 409;
            if (kind == "unknown-id") expected = 404;
            // Any exception other than PersonenFehler becomes -1, so the check fails instead of
            // ending the run.
            int actual; try { actual = Code(() => s.Aendern(a)); } catch { actual = -1; }
            // The file must still equal the state read before, serialized with the PersonenJson
            // source-generated context.
            Check($"Store {kind}: {expected}, ohne Dateiänderung", actual == expected
                && File.ReadAllText(Path.Combine(p, "personen.json")) == JsonSerializer.Serialize(st, PersonenJson.Default.FamilieDaten));
        }

        string path2 = Scratch();
        var store2 = new PersonenJsonStore(path2, Config());
        var state2 = store2.Lesen();
        // Two separate store instances on the same directory add with the same base revision;
        // exactly one must succeed and the other must get 409, so the store ends with four
        // profiles.
        var results = await Task.WhenAll(Enumerable.Range(0, 2).Select(i => Task.Run(() => Code(() =>
                new PersonenJsonStore(path2, Config()).Aendern(new PersonenAenderung("hinzufuegen", null, "Parallel" + i, "Kind", state2.Revision, true))))));
        Check("Serialisierte Instanzen: ein Erfolg, ein Revisionskonflikt", results.Order().SequenceEqual(new[] { 200, 409 })
            && store2.Lesen().Personen.Length == 4);
        string file = Path.Combine(path2, "personen.json");
        // Writing invalid JSON directly must give 503 on the next read, with the bytes left as
        // they were.
        File.WriteAllText(file, "{corrupt");
        Check("Beschädigte Datei: 503 und kein stiller Reset", Code(() => store2.Lesen()) == 503 && File.ReadAllText(file) == "{corrupt");
        // Even after the concurrent writes, no "pending-*" temporary files may be left in the
        // directory.
        Check("Keine Temp-Reste nach atomaren Änderungen", Directory.GetFiles(path2, "pending-*").Length == 0);
    }
}
#pragma warning restore CA1416
