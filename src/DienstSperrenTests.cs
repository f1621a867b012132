/*
 * Runs a self-test of DienstSperren, which reads and changes blocked-service flags, and of its
 * HTTP layer, DienstSperrenHttp. The tests use the in-memory handler Provider, which serves a
 * service catalogue, a two-page device list and a settings document for server "kind". Ausfuehren
 * runs five groups in a fixed order, and each check adds to the shared static counters through
 * Check. Each case builds its own Provider, HttpClient, API object and temp audit directory, so
 * one case's provider state never reaches another. HttpGrenze also starts a real Slim ASP.NET Core
 * server on a loopback port. The exit code is 0 only when every check passed.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenvaRix;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

// Netzlos, aber mit echtem loopback-HTTP und echtem Slim-App-Start.
public static class DienstSperrenTests
{
    /// <summary>
    /// n counts every check and fehler counts the failed ones. They are static so that all groups
    /// add to one tally.
    /// </summary>
    private static int n, fehler;
    private static void Check(string name, bool ok) { n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name); }

    /// <summary>
    /// Each group is wrapped on its own, so an unexpected exception stops only the rest of that
    /// group. It is counted as one failure named by the exception type, and the later groups still
    /// run.
    /// </summary>
    public static async Task<int> Ausfuehren()
    {
        // Reset first so that a repeated call does not add to the previous run's totals.
        n = fehler = 0;
        try { await Lesen(); } catch (Exception ex) { Check("Lesen: " + ex.GetType().Name, false); }
        try { await Schreiben(); } catch (Exception ex) { Check("Schreiben: " + ex.GetType().Name, false); }
        try { await SchutzUndFehler(); } catch (Exception ex) { Check("Schutz/Fehler: " + ex.GetType().Name, false); }
        // Only this group also prints the exception message.
        try { await HttpGrenze(); } catch (Exception ex) { Check("HTTP-Grenze: " + ex.GetType().Name + " " + ex.Message, false); }
        try { await SchemaUndAudit(); } catch (Exception ex) { Check("Schema/Audit: " + ex.GetType().Name, false); }
        Console.WriteLine($"Dienst-Selbsttest: {n - fehler}/{n} bestanden");
        return fehler == 0 ? 0 : 1;
    }

    static async Task Lesen()
    {
        using Provider h = new(); using HttpClient http = new(h);
        // The base URL is never resolved, because the Provider handler answers every request.
        // "kind" is passed both to the API and to the service as the bound server id; the service
        // also gets a display name, a CSRF token and an audit directory.
        DienstSperren dienst = new(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"), "kind", "Kinderserver", "test-token", AuditPfad());
        DiensteStatus s = await dienst.Lesen(default);
        // The device list spans two pages, and the second page is reached through a cursor.
        // Lorrevio belongs to server spanien, so it must be filtered out, leaving Anna and Felix.
        Check("Echte HTTP-Lesepfade, konfigurierte Serverbindung und alle Geräte inklusive Folgeseite", s.ServerId == "kind" && s.ServerName == "Kinderserver" && s.BetroffeneGeraete.SequenceEqual(new[]{"Anna","Felix"}) && h.Requests.All(x=>x.Methode=="GET"));
        // The Provider settings start with tiktok unblocked and youtube blocked, and the catalogue
        // has exactly these two entries.
        Check("Katalog und Sperrflags mit CSRF-Token", s.Dienste.Count==2 && !s.Dienste.Single(x => x.Id == "tiktok").Gesperrt && s.Dienste.Single(x => x.Id == "youtube").Gesperrt && s.CsrfToken=="test-token" && s.Revision.Length == 64);
        // The same content with keys in a different order, at both top and nested level, must give
        // the same revision.
        Check("Kanonische Revision ignoriert Objektreihenfolge", DienstSperren.Revision(JsonNode.Parse("{\"a\":1,\"b\":{\"c\":2,\"d\":3}}"))==DienstSperren.Revision(JsonNode.Parse("{\"b\":{\"d\":3,\"c\":2},\"a\":1}")));
    }

    /// <summary>
    /// One Provider is shared by all three changes, so each step sees the state the previous PUT
    /// left. Each call passes the revision from the previous result.
    /// </summary>
    static async Task Schreiben()
    {
        using Provider h = new(); using HttpClient http = new(h);
        string path = AuditPfad(); DienstSperren dienst = new(new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"), "kind", "Kinderserver", "test-token", path);
        // A deep copy taken before any write, so it can later be compared with the provider state.
        JsonNode before = h.Settings.DeepClone();
        DiensteStatus start = await dienst.Lesen(default);
        DienstErgebnis e = await dienst.Aendern(new("tiktok", true, start.Revision, true), default);
        Check("Ein bestätigter echter PUT mit frischer Vollzustands-Verifikation", e.Verifiziert && e.Status.Dienste.Single(x=>x.Id=="tiktok").Gesperrt && h.Requests.Count(x=>x.Methode=="PUT") == 1);
        // Applies the one expected change to the copy; index 0 is tiktok. After that, the whole
        // document must equal the provider's document.
        before["parental_control_settings"]!["blocked_services"]!.AsArray()[0]!["enabled"]=true;
        Check("Nur Zielflag geändert, alle fremden Einstellungen unverändert", JsonNode.DeepEquals(before, h.Settings));
        // The payload must have exactly one top-level key, and parental_control_settings must hold
        // only blocked_services, equal to the expected list.
        Check("Minimaler schema-konformer Payload ohne Schedule/Categories/Schutz/Access-Reset", h.Payload!.AsObject().Count==1 && h.Payload["parental_control_settings"]!.AsObject().Count==1 && JsonNode.DeepEquals(h.Payload["parental_control_settings"]!["blocked_services"],before["parental_control_settings"]!["blocked_services"]));
        string[] files=Directory.GetFiles(path);string text=string.Join("",files.Select(File.ReadAllText));
        // Exactly two files are expected in the audit directory: a snapshot containing "vorher"
        // and an audit record. Neither may contain the CSRF token or the API key.
        Check("Privater Vorher-Snapshot plus Audit ohne Token/Schlüssel", files.Length==2 && text.Contains("vorher") && !text.Contains("test-token") && !text.Contains("fake-key"));
        // tiktok is already blocked, so this must verify without a second PUT.
        DienstErgebnis noop = await dienst.Aendern(new("tiktok", true, e.Status.Revision, true), default);
        Check("No-op verifiziert ohne weiteren PUT", noop.Verifiziert && h.Requests.Count(x=>x.Methode=="PUT")==1);
        // Unblocking raises the PUT count from 1 to 2.
        DienstErgebnis unblock = await dienst.Aendern(new("tiktok", false, noop.Status.Revision, true), default);
        Check("Entsperren ändert genau ein Flag", unblock.Verifiziert && !unblock.Status.Dienste.Single(x=>x.Id=="tiktok").Gesperrt && h.Requests.Count(x=>x.Methode=="PUT")==2);
    }
    static async Task SchutzUndFehler()
    {
        // The expected status follows the mode. Invalid input gives 400, an outdated revision
        // gives 409, and every other mode keeps the default of 502.
        string[] modes = {
            "id","missing-id","flag","confirmation","revision","stale","changed-before-write","mismatch","extra-change",
            "get-failure","put-failure","put-network","readback-failure","audit-failure",
            "duplicate-services","unknown-service-field","invalid-service-flag"
        };
        for(int i=0;i<modes.Length;i++){
            string mode=modes[i]; using Provider h=new(); using HttpClient http=new(h);
            string path=AuditPfad(); DienstSperren dienst=new(new DienstSperrenApi(http,"https://example.invalid","kind","fake-key"),"kind","Kinderserver","test-token",path);
            DiensteStatus start=await dienst.Lesen(default);
            DienstAenderung a=new("tiktok",true,start.Revision,true);
            int expected=502;
            if(mode=="id"){a=a with{DienstId="invalid/../id"};expected=400;}
            if(mode=="missing-id"){a=a with{DienstId=null};expected=400;}
            if(mode=="flag"){a=a with{Gesperrt=null};expected=400;}
            if(mode=="confirmation"){a=a with{Bestaetigung=false};expected=400;}
            if(mode=="revision"){a=a with{Revision=null};expected=400;}
            // A well-formed revision of 64 characters that cannot match the current state, so the
            // call must end with 409, not 400.
            if(mode=="stale"){a=a with{Revision=new('A',64)};expected=409;}
            // The provider state changes after Lesen, so start.Revision is outdated when Aendern
            // reads the settings again, giving 409.
            if(mode=="changed-before-write"){h.Settings["protection_enabled"]=false;expected=409;}
            // The schema modes change the settings and then recompute the revision from them. The
            // revision check therefore passes, and the call must fail on the malformed list with
            // 502 and no PUT.
            if(mode=="duplicate-services"){h.Settings["parental_control_settings"]!["blocked_services"]!.AsArray().Add(new JsonObject{["id"]="tiktok",["enabled"]=false});a=a with{Revision=DienstSperren.Revision(h.Settings)};}
            if(mode=="unknown-service-field"){h.Settings["parental_control_settings"]!["blocked_services"]![0]!["future"]=true;a=a with{Revision=DienstSperren.Revision(h.Settings)};}
            if(mode=="invalid-service-flag"){h.Settings["parental_control_settings"]!["blocked_services"]![1]!["enabled"]="not-a-boolean";a=a with{Revision=DienstSperren.Revision(h.Settings)};}
            // Writes a file where the audit directory is expected, so creating it fails. The
            // expected PUT count of 0 means the audit must come before any write.
            if(mode=="audit-failure"){Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllText(path,"blocked");}
            // Override is set after Lesen, so get-failure only affects requests inside Aendern.
            // put is true once a PUT arrives, so readback-failure and extra-change only act on the
            // settings GET that follows it. In mismatch the PUT returns OK without storing
            // anything, so the read-back still shows tiktok unblocked. put-network puts the key in
            // the exception text so that the check can see it is not passed on. Returning null
            // falls back to the normal Provider answers.
            bool put=false;h.Override=r=>{if(mode=="get-failure")return new(HttpStatusCode.ServiceUnavailable);if(r.Method==HttpMethod.Put){put=true;if(mode=="put-failure")return new(HttpStatusCode.BadRequest);if(mode=="put-network")throw new HttpRequestException("sensitive upstream detail fake-key");if(mode=="mismatch")return new(HttpStatusCode.OK);}else if(put&&r.RequestUri!.AbsolutePath.EndsWith("/settings")){if(mode=="readback-failure")return new(HttpStatusCode.BadGateway);if(mode=="extra-change")h.Settings["protection_enabled"]=false;}return null;};
            // 200 stands for "no exception". Any exception that is not DienstFehler becomes -1,
            // which never matches an expected code.
            int code=200;string message="";try{await dienst.Aendern(a,default);}catch(DienstFehler ex){code=ex.StatusCode;message=ex.Message;}catch{code=-1;}
            int puts=h.Requests.Count(x=>x.Methode=="PUT");
            // Zero PUTs are expected for 400, for 409 and for modes that fail before writing;
            // exactly one otherwise. A second PUT, such as a retry or a rollback, fails the check.
            Check($"{mode}: sicherer HTTP{expected}, kein Retry/Rollback/ungeprüfter Erfolg",code==expected && puts==((expected==400||expected==409||mode is "get-failure" or "audit-failure" or "duplicate-services" or "unknown-service-field" or "invalid-service-flag")?0:1) && !message.Contains("fake-key"));
        }
        // Echte GET/PUT-Overlap: gleicher Ausgangsstand → genau ein Schreiben.
        using Provider ph=new(); using HttpClient client=new(ph);DienstSperren parallel=new(new DienstSperrenApi(client,"https://example.invalid","kind","fake-key"),"kind","Kinderserver","test-token",AuditPfad());
        // Both parallel calls start from this same revision.
        DiensteStatus ps = await parallel.Lesen(default);
        async Task<int> ParallelAendern()
        {
            try { await parallel.Aendern(new("tiktok",true,ps.Revision,true),default); return 200; }
            catch(DienstFehler ex) { return ex.StatusCode; }
        }

        // Sorting makes the check independent of which call wins: one must succeed and the other
        // must get 409.
        int[] results=await Task.WhenAll(ParallelAendern(), ParallelAendern());
        Check("Semaphore: gleicher Ausgangsstand erlaubt nur einen Schreibvorgang", results.Order().SequenceEqual(new[]{200,409}) && ph.Requests.Count(x=>x.Methode=="PUT")==1);
    }
    static async Task HttpGrenze()
    {
        // A request whose Origin matches its own host, for testing Autorisiert without a server.
        DefaultHttpContext ec=new();ec.Request.Scheme="http";ec.Request.Host=new HostString("127.0.0.1",5077);ec.Request.Headers.Origin="http://127.0.0.1:5077";ec.Request.Headers["X-Cockpit-Token"]="test-token";
        Check("Autorisierungshilfe: identischer Origin und Token",DienstSperrenHttp.Autorisiert(ec.Request,"http://127.0.0.1:5077","test-token"));
        ec.Request.Headers["X-Cockpit-Token"]="wrong";Check("Autorisierungshilfe: falscher Token abgelehnt",!DienstSperrenHttp.Autorisiert(ec.Request,"http://127.0.0.1:5077","test-token"));
        ec.Request.Headers["X-Cockpit-Token"]="test-token";ec.Request.Headers.Origin="http://evil.example";Check("Autorisierungshilfe: fremder Origin abgelehnt",!DienstSperrenHttp.Autorisiert(ec.Request,"http://127.0.0.1:5077","test-token"));
        // false runs with a real service. true runs test mode with a null service, where every
        // endpoint must answer 503.
        foreach(bool test in new[]{false,true})
        {
            // Port 0 is only assigned at start, so Map gets a lambda that reads this variable
            // after the server has started.
            string origin="";
            using Provider h=new();using HttpClient http=new(h);DienstSperren dienst=new(new DienstSperrenApi(http,"https://example.invalid","kind","fake-key"),"kind","Kinderserver","test-token",AuditPfad());
            // Port 0 lets the operating system pick a free port. Clearing the providers keeps the
            // server log out of the test output.
            WebApplicationBuilder builder=WebApplication.CreateSlimBuilder();builder.WebHost.UseUrls("http://127.0.0.1:0");builder.Logging.ClearProviders();await using WebApplication app=builder.Build();
            try
            {
                // Adds Cache-Control: no-store to every response. It is registered before the
                // mapped endpoints.
                app.Use(async(c,next)=>{c.Response.Headers.CacheControl="no-store";await next();});
                DienstSperrenHttp.Map(app, test ? null : dienst, test,"http://127.0.0.1:0","test-token",()=>origin);
                await app.StartAsync();
                // After StartAsync the single URL holds the port that was actually bound, and the
                // Origin checks compare against it.
                origin=app.Urls.Single();
                using HttpClient client=new() {BaseAddress=new Uri(origin)};
                using HttpResponseMessage r=await client.GetAsync("/api/dienste");
                Check($"GET über echten Slim-HTTP-Server (test={test})",r.StatusCode==(test?HttpStatusCode.ServiceUnavailable:HttpStatusCode.OK));
                if(test)
                {
                    using HttpResponseMessage p=await client.PostAsync("/api/dienste",new StringContent("{}"));
                    // h.Requests must stay empty, so test mode never reaches the provider, not
                    // even for reading.
                    Check("Testmodus POST503, absolut keine Provideraufrufe",p.StatusCode==HttpStatusCode.ServiceUnavailable && h.Requests.Count==0);
                    // continue inside try still runs the finally block, so the server is stopped.
                    continue;
                }
                // If the GET failed, the POST cases are skipped; that failure was already counted
                // above.
                if(!r.IsSuccessStatusCode) continue;
                string json=await r.Content.ReadAsStringAsync();JsonNode root=JsonNode.Parse(json)!;
                // The response must have exactly these six keys, no more and no fewer.
                Check("JSON-Vertrag und No-Store",root.AsObject().Select(x=>x.Key).Order().SequenceEqual(new[]{"serverName","serverId","revision","betroffeneGeraete","dienste","csrfToken"}.Order()) && root["csrfToken"]!.GetValue<string>()=="test-token" && r.Headers.CacheControl!.NoStore);
                string body=new JsonObject{["dienstId"]="tiktok",["gesperrt"]=true,["revision"]=(string)root["revision"]!,["bestaetigung"]=true}.ToJsonString();
                // Order matters. Every case before "good" is rejected without writing, so the
                // revision is still current for "good". After that write, "stale" reuses the old
                // revision and must get 409.
                string[] mode={"token","origin","missing-token","missing-origin","content","bad-json","unknown-field","duplicate-field","missing-confirmation","good","stale"};
                foreach(string m in mode)
                {
                    using HttpRequestMessage req=new(HttpMethod.Post,"/api/dienste");if(m!="missing-token")req.Headers.Add("X-Cockpit-Token",m=="token" ? "wrong" : "test-token");if(m!="missing-origin")req.Headers.Add("Origin",m=="origin" ? "http://evil.example" : origin);
                    // body[..^1] cuts off the closing brace so that a field can be appended;
                    // duplicate-field repeats dienstId with another value.
                    string s=m=="bad-json" ? "{" : m=="unknown-field" ? body[..^1]+",\"serverId\":\"spanien\"}" : m=="duplicate-field" ? body[..^1]+",\"dienstId\":\"youtube\"}" : m=="missing-confirmation"?body.Replace(",\"bestaetigung\":true",""):body;
                    req.Content=new StringContent(s,System.Text.Encoding.UTF8,m=="content"?"text/plain":"application/json");using HttpResponseMessage resp=await client.SendAsync(req);
                    int expected=m=="good"?200:m=="stale"?409:m is "token" or "origin" or "missing-token" or "missing-origin"?403:400;
                    Check($"POST HTTP {m}: {expected}",(int)resp.StatusCode==expected);
                    // A revision that differs from the first GET shows the status was read again
                    // after the write.
                    if(m=="good"&&resp.IsSuccessStatusCode){var f=JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;Check("HTTP-Erfolg nur mit verifiziert und frischem komplettem Status",(bool)f["verifiziert"]! && f["status"]!["betroffeneGeraete"]!.AsArray().Count==2 && (string)f["status"]!["revision"]!=(string)root["revision"]!);}
                }
                using HttpRequestMessage fremd=new(HttpMethod.Get,"/api/dienste");fremd.Headers.Add("Origin","http://evil.example");using HttpResponseMessage fr=await client.SendAsync(fremd);
                // Over all POST cases, only "good" may have written.
                Check("Fremdorigin-GET erhält keinen Token",fr.StatusCode==HttpStatusCode.Forbidden);Check("Nur ein explizit bestätigter HTTP-Schreibvorgang",h.Requests.Count(x=>x.Methode=="PUT")==1);
            }
            finally
            {
                // Runs on every path out of try, including continue, so the next loop pass does
                // not leave a server running.
                await app.StopAsync();
            }
        }
    }

    static async Task SchemaUndAudit()
    {
        using Provider h=new(); using HttpClient client=new(h);string path=AuditPfad();
        // A nested field with credential-like names that must not reach the snapshot. The
        // provider's own copy must still contain it afterwards.
        h.Settings["future_credentials"]=new JsonObject{["api_key"]="never-persist-this",["csrfToken"]="never-persist-token"};
        DienstSperren dienst=new(new DienstSperrenApi(client,"https://example.invalid","kind","fake-key"),"kind","Kinderserver","test-token",path);
        // The revision is computed straight from the provider document without Lesen, the same
        // step the schema modes above rely on.
        await dienst.Aendern(new("tiktok",true,DienstSperren.Revision(h.Settings),true),default);
        string allFiles=string.Join("",Directory.GetFiles(path).Select(File.ReadAllText));
        Check("Snapshot entfernt auch zukünftige Credential-/Tokenfelder",!allFiles.Contains("never-persist") && (string)h.Settings["future_credentials"]!["api_key"]=="never-persist-this");
        using (Provider h2=new())
        using (HttpClient client2=new(h2))
        {
            string path2=AuditPfad();
            // An unknown field whose values must not appear in the audit, while its name and known
            // fields such as blocked_services stay readable.
            h2.Settings["neues_feld"]=new JsonObject{["key"]="nie-im-audit-1",["pw"]="nie-im-audit-2",["auth"]="nie-im-audit-3",["sig"]=new JsonArray("nie-im-audit-4")};
            DienstSperren dienst2=new(new DienstSperrenApi(client2,"https://example.invalid","kind","fake-key"),"kind","Kinderserver","test-token",path2);
            await dienst2.Aendern(new("tiktok",true,DienstSperren.Revision(h2.Settings),true),default);
            string auditJetzt=string.Join("",Directory.GetFiles(path2).Select(File.ReadAllText));
            Check("Snapshot (Allowlist): unbekanntes Feld ohne Wert (key/pw/auth/sig), bekannte Felder bleiben lesbar",!auditJetzt.Contains("nie-im-audit") && auditJetzt.Contains("blocked_services") && auditJetzt.Contains("tiktok") && auditJetzt.Contains("neues_feld"));
        }
        // Unvollständige oder schleifende Paginierungssignale müssen abgelehnt werden:
        // nur wenige GET-Anfragen, kein Schreiben und keine unvollständige Erfolgsliste.
        foreach(string mode in new[]{"missing-navigation","missing-cursor","cursor-loop"})
        {
            using Provider h3=new(); using HttpClient http3=new(h3);
            // Only the device list is replaced; catalogue and settings keep their normal answers.
            h3.Override=r=>{if(r.RequestUri!.AbsolutePath!="/oapi/v2/devices"){return null;}
                // The three answers have no navigation object, a next page without a cursor, or a
                // cursor "loop" that every page repeats, so paging would never end.
                string json=mode=="missing-navigation" ? "{\"items\":[]}" : mode=="missing-cursor" ? "{\"items\":[],\"navigation\":{\"next\":{\"page_number\":2}}}" : "{\"items\":[],\"navigation\":{\"next\":{\"page_number\":2,\"page_cursor\":\"loop\"}}}";
                return Provider.Answer(JsonNode.Parse(json)!);};
            DienstSperren dienst3=new(new DienstSperrenApi(http3,"https://example.invalid","kind","fake-key"),"kind","Kinderserver","test-token",AuditPfad());
            bool refused=false;
            try { await dienst3.Lesen(default); }
            catch { refused = true; }
            Check("Geräteliste " + mode + ": keine unvollständige Erfolgsliste",
                refused && h3.Requests.Count < 10 && h3.Requests.All(x=>x.Methode=="GET"));
        }
        // Two calls must give different values, each 64 characters long.
        Check("Prozess-Tokenquelle liefert unterschiedliche 256-Bit-Werte",DienstSperrenHttp.NeuerToken().Length == 64 && DienstSperrenHttp.NeuerToken()!=DienstSperrenHttp.NeuerToken());
    }

    /// <summary>
    /// A new, not yet existing directory under the temp path for each call, so audit files from
    /// different cases never mix.
    /// </summary>
    private static string AuditPfad() => Path.Combine(Path.GetTempPath(), "dienste-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Stands in for the provider's HTTP API. It records each request, optionally lets Override
    /// answer it, and otherwise serves fixed data and a changeable settings document.
    /// </summary>
    internal sealed class Provider : HttpMessageHandler
    {
        /// <summary>
        /// Override returns null to fall back to the normal answers. Payload holds the parsed body
        /// of the most recent PUT.
        /// </summary>
        public Func<HttpRequestMessage,HttpResponseMessage?>? Override;public JsonNode? Payload;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // The request is recorded before Override runs, so requests answered or thrown by
            // Override are still counted.
            string body = r.Content == null ? "" : await r.Content.ReadAsStringAsync(ct);Requests.Add((r.Method.Method,r.RequestUri!.PathAndQuery,body));
            HttpResponseMessage? test=Override?.Invoke(r);if(test!=null)return test;
            string p=r.RequestUri!.AbsolutePath;
            if(p=="/oapi/v1/web_services")return Answer(JsonNode.Parse("[{\"id\":\"tiktok\",\"name\":\"TikTok\"},{\"id\":\"youtube\",\"name\":\"YouTube\"}]")!);
            // The first page (no cursor in the query) holds Anna and a cursor with URL-significant
            // characters. The second holds Felix and Lorrevio, who belongs to server "spanien",
            // and its empty navigation ends paging.
            if(p=="/oapi/v2/devices")return Answer(JsonNode.Parse(r.RequestUri.Query.Contains("cursor=") ? "{\"items\":[{\"id\":\"v\",\"name\":\"Felix\",\"dns_server_id\":\"kind\"},{\"id\":\"b\",\"name\":\"Lorrevio\",\"dns_server_id\":\"spanien\"}],\"navigation\":{}}" : "{\"items\":[{\"id\":\"o\",\"name\":\"Anna\",\"dns_server_id\":\"kind\"}],\"navigation\":{\"next\":{\"page_cursor\":\"next:+/=\",\"page_number\":2}}}")!);
            // Any other path throws, so a request for another server's settings fails.
            if(p != "/oapi/v1/dns_servers/kind/settings") throw new InvalidOperationException("Falscher Serverpfad");
            // A PUT copies only blocked_services from the payload into the stored settings and
            // answers OK with no body.
            if(r.Method==HttpMethod.Put){Payload=JsonNode.Parse(body);Settings["parental_control_settings"]!["blocked_services"]=Payload!["parental_control_settings"]!["blocked_services"]!.DeepClone();return new(HttpStatusCode.OK);}
            // A deep clone, so a caller can change the answer without changing the stored state.
            return Answer(Settings.DeepClone());
        }
        public static HttpResponseMessage Answer(JsonNode n) => new(HttpStatusCode.OK){Content=new StringContent(n.ToJsonString())};
        /// <summary>
        /// tiktok (index 0) starts unblocked and youtube (index 1) blocked. The other sections are
        /// there so that unintended changes to them can be detected.
        /// </summary>
        public JsonNode Settings=JsonNode.Parse(@"{""protection_enabled"":true,""parental_control_settings"":{""enabled"":true,""block_adult_websites_enabled"":true,""engines_safe_search_enabled"":true,""youtube_safe_search_enabled"":true,
            ""blocked_services"":[{""id"":""tiktok"",""enabled"":false},{""id"":""youtube"",""enabled"":true}],
            ""blocked_filtering_categories"":[{""id"":""adult"",""enabled"":true}],
            ""screen_time_schedule"":{""daily_schedule"":[{""day_of_week"":""MONDAY"",""enabled"":false,""periods"":[]}]}},
            ""access_settings"":{""enabled"":true,""allowed_clients"":[""192.0.2.0/24""],""blocked_clients"":[],""block_known_scanners"":true,""blocked_domain_rules"":[""x.example""]},
            ""user_rules_settings"":{""enabled"":true,""rules"":[""||x.example^""],""rules_count"":1}}")!;
        /// <summary>
        /// Method, path with query, and body of every request, in arrival order.
        /// </summary>
        public List<(string Methode,string Pfad,string Body)> Requests=[];
    }
}
