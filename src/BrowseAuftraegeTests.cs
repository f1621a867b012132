/*
 * Tests the BrowseAuftraege job journal against the in-memory provider from BrowseAdGuardTests.
 * Each expectation is reported to the supplied check callback as a label plus a boolean.
 * Ausfuehren runs one release round trip and then the scenario groups in a fixed order. Every
 * group builds its own provider, HttpClient, DienstSperrenApi and fresh temp directories, so
 * groups share no files or counters. Most checks combine the returned status code, a re-read
 * through a new BrowseAuftraege instance (acting as a restart), and the provider's Reads and
 * Writes counters, which prove whether the provider was touched.
 */
namespace FenvaRix;

internal static class BrowseAuftraegeTests
{
    /// <summary>
    /// Fixed job and grant IDs reused across scenarios; repeating a call with the same job ID is
    /// what drives the 409 duplicate checks.
    /// </summary>
    private const string AuftragId = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"; private const string GrantId = "11111111111111111111111111111111";
    /// <summary>
    /// Every journal call receives this fixed "now" instead of reading the clock, so expiry, the
    /// 15-minute grants and the 30-day cleanup boundary give the same result on every run.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = DateTimeOffset.Parse("2026-11-05T08:00:00Z");
    /// <summary>
    /// Returns a new unique path under the temp folder without creating it, so tests can assert
    /// whether the journal code created the directory itself.
    /// </summary>
    private static string Pfad() => Path.Combine(Path.GetTempPath(), "browse-auftraege-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Runs the basic release check first, then the scenario groups one after another; each group
    /// is awaited before the next starts.
    /// </summary>
    internal static async Task Ausfuehren(Action<string,bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider(); using var http = new HttpClient(p);
        // The journal root and the audit location get separate fresh paths, so nothing from an
        // earlier run is found there.
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"); var root = Pfad(); var audit = Pfad();
        var grant = new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15));
        // Hook run just before the provider PUT. It records whether auftraege.json already holds
        // "Ungewiss" at that moment, which shows the job was persisted as uncertain before any
        // provider change.
        var ungewissVorPut = false; p.AuditVorPut = () => { var datei = Path.Combine(root, "auftraege.json"); ungewissVorPut = File.Exists(datei) && File.ReadAllText(datei).Contains("Ungewiss"); return true; };
        // Revision of the provider's current settings, passed as the expected state; a mismatching
        // value is what the "stale" case uses to force 409.
        var revision = DienstSperren.Revision(p.Settings);
        var ergebnis = await new BrowseAuftraege(api, audit, root).Freigeben(AuftragId, grant, revision, true, Jetzt);
        // A second instance reads the journal from disk, so the check covers what survives a
        // restart rather than in-memory state.
        var gelesen = new BrowseAuftraege(api, audit, root).Lesen();
        // Expects exactly one row equal to the full expected record, state Verifiziert with the
        // returned result, and exactly one provider write.
        check("Auftrag vor PUT dauerhaft ungewiss; nach Vollreadback auch nach Neustart verifiziert", ungewissVorPut && gelesen.Length == 1 && gelesen[0] == new WebsiteAuftrag(AuftragId,"Freigeben",GrantId,grant,revision,Jetzt,"Verifiziert",ergebnis) && p.Writes == 1);
        await Eingaben(check); await Widerruf(check); await UngewissUndWiederholung(check); await SpeicherSchutz(check); await SperreUndAbbruch(check); await LaufenderAuftrag(check); await ZielUndAcl(check);
        await JournalGrenze(check);
    }
    /// <summary>
    /// Clones a valid template row and gives it a new random Id plus one new grant ID written to
    /// both FreigabeId and Freigabe.Id, so the row stays consistent. Bis is set to zeitpunkt plus
    /// dauer. Rows not in state Verifiziert get a null Ergebnis, matching the store rule tested by
    /// "uncertain-result".
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode Zeile(System.Text.Json.Nodes.JsonNode vorlage,string zustand,DateTimeOffset zeitpunkt,TimeSpan dauer){ var n=(System.Text.Json.Nodes.JsonObject)vorlage.DeepClone(); var rev=Guid.NewGuid().ToString("N"); n["Id"]=Guid.NewGuid().ToString("N"); n["FreigabeId"]=rev; n["Freigabe"]!["Id"]=rev; n["Zeitpunkt"]=zeitpunkt; n["Freigabe"]!["Bis"]=zeitpunkt.Add(dauer); n["Zustand"]=zustand; if(zustand!="Verifiziert") n["Ergebnis"]=null; return n; }
    /// <summary>
    /// Fills the journal up to its limit with different row mixes, then triggers the automatic
    /// expiry and checks what cleanup removes and whether new releases are refused.
    /// </summary>
    private static async Task JournalGrenze(Action<string,bool> check)
    {
        // Each case builds its own journal; the shared template is the single row written by the
        // real release below.
        foreach(var fall in new[]{"alt-und-neu","alle-neu","ungewiss","reserve"}){
        // 1000 dauerhaft ungewisse Eintraege blockieren den automatischen Freigabe-Ablauf.
        // Bereinigung entfernt nur belegbar erledigte Eintraege (Verifiziert), Ungewiss bleibt;
        // Regel: 30 Tage, bei reinem Freigabe-Ablauf zusaetzlich 900/1000.
        using var p = new BrowseAdGuardTests.Provider(); using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"); var root = Pfad(); var audit = Pfad();
        // One real release creates the journal file and a valid row to clone; its grant runs until
        // Jetzt plus 15 minutes.
        await new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,new WebsiteFreigabe(GrantId,"example.org",Jetzt.AddMinutes(15)),DienstSperren.Revision(p.Settings),true,Jetzt);
        // The cutoff lies one minute after that grant's Bis, so at the expiry run the first grant
        // has lapsed.
        DateTimeOffset stichtag = Jetzt.AddMinutes(16);
        // The journal is edited as a JSON DOM so that hundreds of rows can be added without
        // provider calls.
        var datei=Path.Combine(root,"auftraege.json"); var dok=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(datei))!; var arr=dok["Auftraege"]!.AsArray();
        var vorlage=arr[0]!;
        string? neueste=null, geschuetzt=null;
        // Counts up from the existing row count (1) to 1000 rows. In alt-und-neu, j = 1..499 is
        // stamped 40 days back and j = 500..999 two days back. After cleanup the 500 young rows,
        // the original row and the new expiry row remain, which gives the expected 502.
        for(int j=arr.Count;j<1000;j++){
            System.Text.Json.Nodes.JsonNode n; switch(fall){
                case "alt-und-neu": n=Zeile(vorlage,"Verifiziert",j<500?Jetzt.AddDays(-40).AddMinutes(j):Jetzt.AddDays(-2).AddMinutes(j),TimeSpan.FromMinutes(15)); break;
                case "alle-neu": n=Zeile(vorlage,"Verifiziert",Jetzt.AddDays(-3).AddMinutes(j),TimeSpan.FromMinutes(15)); break;
                case "ungewiss": n=Zeile(vorlage,"Ungewiss",Jetzt.AddDays(-3).AddMinutes(j),TimeSpan.FromMinutes(15)); break;
                // In the reserve case, rows stamped one minute before the cutoff carry a two-hour
                // Bis, so their grants are still running and cleanup may not remove them.
                default: n=Zeile(vorlage,"Verifiziert",stichtag.AddMinutes(-1),TimeSpan.FromHours(2)); break;
            }
            if(fall=="reserve"&&j>900) break; // 900 nicht bereinigbare = maximal weiter schreibbar
            // Replaces the second row with a grant still running at the cutoff and remembers its
            // ID. This proves the trim down to 900 spares running grants and keeps their job ID
            // blocked.
            if(fall=="alle-neu"&&j==1){ n=Zeile(vorlage,"Verifiziert",stichtag.AddMinutes(-1),TimeSpan.FromHours(2)); geschuetzt=(string?)n["Id"]; }
            arr.Add(n); neueste=(string?)n["Id"];
        }
        // Written straight to disk, bypassing the journal code, so the next instance loads the
        // prepared state.
        File.WriteAllText(datei,dok.ToJsonString());
        // Snapshot of provider writes, so each case can assert how many PUTs the expiry and the
        // later release caused.
        var writes=p.Writes;
        // Neu-ID je Fall (vor und im Fehlerzweig gueltig); Ausloeser ist AutomatischerAblauf, nicht Freigeben.
        var neuId=Guid.NewGuid().ToString("N"); int code=200; string text="";
        // The trigger here is AutomatischerAblauf with a new job ID; a DienstFehler is caught so
        // the case can assert its status code.
        WebsiteErgebnis? erg=null; try{erg=await new BrowseAuftraege(api,audit,root).AutomatischerAblauf(neuId,DienstSperren.Revision(p.Settings),stichtag);}
        catch(DienstFehler e){code=e.StatusCode;text=e.Message;}
        // A failing read leaves an empty array and appends the status to text instead of aborting
        // the whole loop.
        var nachher=Array.Empty<WebsiteAuftrag>(); try{nachher=new BrowseAuftraege(api,audit,root).Lesen();}catch(DienstFehler e){text+=" Lesen "+e.StatusCode;}
        switch(fall){
            // Expects success, no remaining temporary entries in the provider settings
            // (Befristete), and exactly one additional write.
            case "alt-und-neu": check("Journal mit 1000 erledigten Eintraegen: automatischer Ablauf laeuft weiter (verifiziert), abgelaufene Freigabe entfernt",code==200&&erg!=null&&erg.Verifiziert&&BrowseAdGuard.Befristete(p.Settings).Count==0&&p.Writes==writes+1);
                check("Bereinigung: erledigte Eintraege aelter als 30 Tage entfernt, juengere bleiben, Journal < 1000",nachher.Length>0&&nachher.Length<1000&&nachher.All(x=>x.Zeitpunkt>=stichtag.AddDays(-30))&&nachher.Length==502&&nachher[^1].Id==neuId&&nachher[^1].Zustand=="Verifiziert");
                break;
            // With all 1000 rows younger than 30 days, the check expects the oldest to be trimmed
            // to exactly 900 rows, the newest filler row kept and the expiry row last.
            case "alle-neu": check("1000 juengere erledigte Eintraege: Ablauf laeuft, aelteste bis auf 900 entfernt, neueste bleiben",code==200&&nachher.Length==900&&nachher.Any(x=>x.Id==neueste)&&nachher[^1].Id==neuId);
                // The protected row must survive, and reusing its job ID for a new release must
                // still give 409.
                check("Freigeben mit laufendem Bis bleibt (Wiederholschutz): gleiche Auftrags-ID weiter abgelehnt",nachher.Any(x=>x.Id==geschuetzt)&&await Code(()=>new BrowseAuftraege(api,audit,root).Freigeben(geschuetzt!,new WebsiteFreigabe(Guid.NewGuid().ToString("N"),"example.org",stichtag.AddMinutes(30)),DienstSperren.Revision(p.Settings),true,stichtag))==409);
                break;
            case "ungewiss":
                // 999 uncertain rows plus the original cannot be cleaned, so the expiry is refused
                // with 409 and neither a row nor a write changes.
                check("Gegenprobe 1000 x Ungewiss: automatischer Ablauf bleibt gesperrt (409, aufklaeren), nichts entfernt",code==409&&nachher.Length==1000&&p.Writes==writes);
                var (u,uTxt)=await CodeText(()=>new BrowseAuftraege(api,audit,root).Freigeben(Guid.NewGuid().ToString("N"),new WebsiteFreigabe(Guid.NewGuid().ToString("N"),"example.org",stichtag.AddMinutes(30)),DienstSperren.Revision(p.Settings),true,stichtag));
                // A fresh release must fail with 503 and the journal-full text, no PUT may occur,
                // and all 999 uncertain rows remain.
                check("Gegenprobe 1000 x Ungewiss: neue Freigabe abgelehnt mit eigenem Text (Journal voll), kein PUT, Ungewiss nie entfernt",u==503&&uTxt.Contains("Auftragsjournal voll")&&p.Writes==writes&&new BrowseAuftraege(api,audit,root).Lesen().Count(x=>x.Zustand=="Ungewiss")==999); break;
            case "reserve":
                // Expects the expiry to succeed and leave 901 rows.
                check("Reserve: 900 nicht bereinigbare Eintraege (laufende Freigaben) -> automatischer Ablauf hat weiter Platz (verifiziert)",code==200&&erg!=null&&erg.Verifiziert&&nachher.Length==901);
                var (w,wTxt)=await CodeText(()=>new BrowseAuftraege(api,audit,root).Freigeben(Guid.NewGuid().ToString("N"),new WebsiteFreigabe(Guid.NewGuid().ToString("N"),"example.org",stichtag.AddMinutes(30)),DienstSperren.Revision(p.Settings),true,stichtag));
                // After the expiry's single write, the new release is refused with 503 and a
                // "voll" message and causes no further PUT.
                check("Reserve: neue Freigabe (unsichere Richtung) ab 900 nicht bereinigbaren Eintraegen abgelehnt, Journal voll, kein PUT",w==503&&wTxt.Contains("voll")&&p.Writes==writes+1); break;
        }
        }
    }
    // Prueft nach Code plus Text (Akzeptanz fordert eigene Journal-voll-/vorlaeufige Ablehnungstexte).
    private static async Task<(int Code,string Text)> CodeText(Func<Task> f){try{await f();return(200,"");}catch(DienstFehler e){return(e.StatusCode,e.Message);}}
    /// <summary>
    /// Releases, then revokes the same grant under a second job ID one minute later. It expects two
    /// rows, the release row untouched, and two provider writes in total.
    /// </summary>
    private static async Task Widerruf(Action<string,bool> check)
    {
        using var p = new BrowseAdGuardTests.Provider(); using var http = new HttpClient(p);
        var api = new DienstSperrenApi(http, "https://example.invalid", "kind", "fake-key"); var root = Pfad(); var audit = Pfad();
        await new BrowseAuftraege(api, audit, root).Freigeben(AuftragId, new WebsiteFreigabe(GrantId, "example.org", Jetzt.AddMinutes(15)), DienstSperren.Revision(p.Settings), true, Jetzt);
        // The revision is taken after the release, because the release changed the provider
        // settings.
        var revision=DienstSperren.Revision(p.Settings); var ergebnis=await new BrowseAuftraege(api,audit,root).Widerrufen("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb",GrantId,revision,true,Jetzt.AddMinutes(1));
        var zeilen=new BrowseAuftraege(api,audit,root).Lesen();
        check("Widerruf mit eigener Auftrags-ID neustartfest; Freigabehistorie unver\u00E4ndert", zeilen.Length == 2 && zeilen[0].Aktion == "Freigeben" && zeilen[0].Zustand=="Verifiziert" && zeilen[1]==new WebsiteAuftrag("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb","Widerrufen",GrantId,null,revision,Jetzt.AddMinutes(1),"Verifiziert",ergebnis)&&p.Writes==2);
    }
    /// <summary>
    /// Runs every provider fault mode for both release and revoke, 2 × 9 = 18 combinations, each
    /// with a fresh provider and journal.
    /// </summary>
    private static async Task UngewissUndWiederholung(Action<string,bool>check)
    {
        foreach(bool revoke in new[]{false,true}) foreach(var mode in new[]{"","stale","get-failure","put-failure","lost-response","readback-failure","extra-change","no-apply","final-save"}){
        using var p=new BrowseAdGuardTests.Provider();
        using var http=new HttpClient(p); var api=new DienstSperrenApi(http,"https://example.invalid","kind","fake-key"); var root=Pfad(); var audit=Pfad(); var grant=new WebsiteFreigabe(GrantId,"example.org",Jetzt.AddMinutes(15));
        // For revoke, the grant is first created through BrowseAdGuard with its own directory, so
        // the journal starts empty but the provider has something to revoke.
        if(revoke) await new BrowseAdGuard(api,Pfad()).Freigeben(grant,DienstSperren.Revision(p.Settings),true,Jetzt);
        // Counters are reset so the setup does not count. In final-save, the hook opens the
        // journal file with read-only sharing before the PUT, so the save after the readback
        // cannot write it.
        p.Reads=p.Writes=0; p.Mode=mode; FileStream? held=null; if(mode=="final-save") p.AuditVorPut=()=>{held=new FileStream(Path.Combine(root,"auftraege.json"),FileMode.Open,FileAccess.Read,FileShare.Read);return true;};
        // An all-zero revision cannot match the provider settings, which gives the 409 path with
        // no write.
        var revision = mode=="stale" ? new string('0', 64) : DienstSperren.Revision(p.Settings);
        int code;
        try {
            code = await Code(() => revoke
                ? new BrowseAuftraege(api, audit, root).Widerrufen(AuftragId, GrantId, revision, true, Jetzt)
                : new BrowseAuftraege(api, audit, root).Freigeben(AuftragId, grant, revision, true, Jetzt));
        } finally {
            // Releases the held stream even if the call throws, so the following reads can open
            // the journal.
            held?.Dispose();
        }
        int writes=p.Writes,reads=p.Reads; var rows=new BrowseAuftraege(api,audit,root).Lesen(); bool ok=mode=="";
        // Expected codes: no fault gives 200, stale 409, final-save 503, any other fault 502.
        // There must be exactly one row, Verifiziert only on success with Ergebnis null otherwise.
        // Writes stay 0 for stale and get-failure because no PUT is reached; every other mode
        // performs one.
        check($"Journal {(revoke?"Widerruf":"Freigabe")} {mode}: nur best\u00E4tigter Vollreadback samt Abschluss-Save verifiziert",code==(ok?200:mode=="stale"?409:mode=="final-save"?503:502)&&rows.Length==1&&rows[0].Zustand==(ok?"Verifiziert":"Ungewiss")&&rows[0].Ergebnis is null==!ok&&p.Writes==(mode is "stale" or "get-failure"?0:1));
        // The read after the call must not change the provider counters captured just before it.
        check($"Journal {(revoke?"Widerruf":"Freigabe")} {mode}: Lesen/Adapter-Neustart ohne Providerzugriff",p.Writes==writes&&p.Reads==reads);
        // Clears the fault mode and hook, then repeats the identical request; the recorded job ID
        // alone must give 409.
        p.Mode=""; p.AuditVorPut=null; var duplicate=await Code(()=>revoke?new BrowseAuftraege(api,audit,root).Widerrufen(AuftragId,GrantId,revision,true,Jetzt):new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,grant,revision,true,Jetzt));
        // Same job ID with a different domain must also be rejected, even though the content
        // differs.
        int different=await Code(()=>new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,grant with{Domain="other.example"},DienstSperren.Revision(p.Settings),true,Jetzt));
        // Besides both 409s, the single stored row must still equal the one read before the
        // retries.
        check($"Journal {(revoke?"Widerruf":"Freigabe")} {mode}: gleiche und inhaltlich andere Wiederholung 409 ohne Zugriff",duplicate==409&&different==409&&p.Writes==writes&&p.Reads==reads&&new BrowseAuftraege(api,audit,root).Lesen().Single()==rows[0]);
        // Checks privacy of the journal directory (true) and of each file in it (false).
        PrivateStoreFiles.CheckPrivate(root,true); foreach(var datei in Directory.GetFiles(root))PrivateStoreFiles.CheckPrivate(datei,false);
        var gesamt=string.Join("",Directory.GetFiles(root,"*.json").Select(File.ReadAllText));
        // Stored JSON must contain neither the API key string nor the provider's "sensitive
        // detail" text, and no pending-* files may remain.
        check($"Journal {(revoke?"Widerruf":"Freigabe")} {mode}: privat und keine Providerfehler/Schl\u00FCssel gespeichert",!gesamt.Contains("fake-key")&&!gesamt.Contains("sensitive detail")&&Directory.GetFiles(root,"pending-*").Length==0);
        }
    }
    /// <summary>
    /// Each mode damages a valid journal in exactly one way. Both Lesen and a new release must then
    /// give 503, with no provider access and the file bytes unchanged or the file still absent.
    /// </summary>
    private static async Task SpeicherSchutz(Action<string,bool>check)
    {
        foreach(var mode in new[]{"json","schema","scope","null-array","null-row","duplicate-id","bad-id","grant-id","bad-action","bad-domain","long","precision","revision","unknown","duplicate-property","nested-duplicate","unverified-result","verified-missing-result","bad-result-revision","uncertain-result","missing-time","missing-result-field","deleted","deleted-empty-lock","lock-deleted","lock-empty","lock-corrupt","oversize","limit"}){
        using var p=new BrowseAdGuardTests.Provider();
        using var http=new HttpClient(p); var api=new DienstSperrenApi(http,"https://example.invalid","kind","fake-key"); var root=Pfad(); var audit=Pfad();
        // A real release first creates a valid journal and lock file to corrupt.
        await new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,new WebsiteFreigabe(GrantId,"example.org",Jetzt.AddMinutes(15)),DienstSperren.Revision(p.Settings),true,Jetzt);
        var file=Path.Combine(root,"auftraege.json"); var lockFile=Path.Combine(root,"auftraege.lock");
        // row is the first job entry; DOM edits to it change doc directly.
        var doc=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!; var row=doc["Auftraege"]![0]!;
        switch(mode)
        {
            case"schema":doc["Schema"]=2;break;
            // An all-zero ZielHash means the journal no longer matches this API target.
            case"scope":doc["ZielHash"]=new string('0',64);break;
            case"null-array":doc["Auftraege"]=null;break;
            case"null-row":doc["Auftraege"]![0]=null;break;
            case"duplicate-id":doc["Auftraege"]!.AsArray().Add(row.DeepClone());break;
            case"bad-id":row["Id"]="BAD";break;
            case"grant-id":row["FreigabeId"]=AuftragId;break;
            case"bad-action":row["Aktion"]="Ablauf";break;
            case"bad-domain":row["Freigabe"]!["Domain"]="*.com";break;
            // long and precision mirror the input rules in Eingaben: a Bis far beyond the allowed
            // span, or one that is off the whole-minute grid by a single tick.
            case"long":row["Freigabe"]!["Bis"]=Jetzt.AddHours(27);break;
            case"precision":row["Freigabe"]!["Bis"]=Jetzt.AddMinutes(1).AddTicks(1);break;
            case"revision":row["Revision"]="BAD";break;
            case"unknown":doc["Future"]=true;break;
            case"unverified-result":row["Ergebnis"]!["Verifiziert"]=false;break;
            case"verified-missing-result":row["Ergebnis"]=null;break;
            case"bad-result-revision":row["Ergebnis"]!["Revision"]="BAD";break;
            case"uncertain-result":row["Zustand"]="Ungewiss";break;
            case"missing-time":row.AsObject().Remove("Zeitpunkt");break;
            case"missing-result-field":row["Ergebnis"]!.AsObject().Remove("Geaendert");break;
            // Adds clones with new IDs until 1001 rows exist, one over the 1000-row journal limit.
            case"limit":while(doc["Auftraege"]!.AsArray().Count<1001){var n=row.DeepClone();n["Id"]=Guid.NewGuid().ToString("N");doc["Auftraege"]!.AsArray().Add(n);}break;
        }
        // Some damage cannot be made through the DOM, so it is applied to the serialized text: a
        // truncated document, duplicate properties or an oversized file.
        var raw=doc.ToJsonString(); if(mode=="json") raw="{";
        // The Replace relies on compact serialization writing "Schema":1 without spaces; the first
        // duplicate carries a different value from the kept one.
        if(mode=="duplicate-property") raw=raw.Replace("\"Schema\":1","\"Schema\":2,\"Schema\":1");
        if(mode=="nested-duplicate") raw=raw.Replace("\"Verifiziert\":true","\"Verifiziert\":false,\"Verifiziert\":true");
        // One character over 1 MiB of whitespace, so only the size limit can reject it.
        if(mode=="oversize") raw=new string(' ',1024*1024+1);
        File.WriteAllText(file,raw);
        // deleted removes the journal while the lock stays; deleted-empty-lock also truncates the
        // lock file.
        if(mode is"deleted"or"deleted-empty-lock")File.Delete(file);
        if(mode=="deleted-empty-lock")File.WriteAllBytes(lockFile,[]);
        if(mode=="lock-deleted")File.Delete(lockFile);
        // lock-empty and lock-corrupt keep a valid journal but leave the lock file empty or
        // holding one byte.
        if(mode=="lock-empty")File.WriteAllBytes(lockFile,[]);if(mode=="lock-corrupt")File.WriteAllBytes(lockFile,[2]);
        // readCode stays 200 only if Lesen succeeds, which would fail the check.
        var reads=p.Reads;var writes=p.Writes;int readCode=200;try{new BrowseAuftraege(api,audit,root).Lesen();}catch(DienstFehler e){readCode=e.StatusCode;}
        // Snapshot used to prove the store code neither resets nor rewrites a damaged file.
        var saved=File.Exists(file)?File.ReadAllBytes(file):null;
        // Uses a different job ID, grant ID and domain, so only the damaged store can cause the
        // refusal.
        int code=await Code(()=>new BrowseAuftraege(api,audit,root).Freigeben("cccccccccccccccccccccccccccccccc",new WebsiteFreigabe("22222222222222222222222222222222","other.example",Jetzt.AddMinutes(15)),DienstSperren.Revision(p.Settings),true,Jetzt));
        check("Journal-Speicherschutz "+mode+": 503 ohne Reset/Providerzugriff",readCode==503&&code==503&&p.Reads==reads&&p.Writes==writes&&(saved is null?!File.Exists(file):File.ReadAllBytes(file).SequenceEqual(saved)));
        }
    }
    /// <summary>
    /// Checks cancellation before start, exclusive locking across instances, and that readers get
    /// copies.
    /// </summary>
    private static async Task SperreUndAbbruch(Action<string,bool>check)
    {
        using var p=new BrowseAdGuardTests.Provider();
        using var http=new HttpClient(p);var api=new DienstSperrenApi(http,"https://example.invalid","kind","fake-key");var root=Pfad();var audit=Pfad();
        var grant=new WebsiteFreigabe(GrantId,"example.org",Jetzt.AddMinutes(15));var revision=DienstSperren.Revision(p.Settings);
        // The token is cancelled before the call, so the job should abort before any step.
        using var cancelled=new CancellationTokenSource();cancelled.Cancel();bool aborted=false;
        try{await new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,grant,revision,true,Jetzt,cancelled.Token);}catch(OperationCanceledException){aborted=true;}
        // Neither the journal directory nor any provider access may exist after the early abort.
        check("Journal-Abbruch vor Start: kein Speicher/Providerzugriff", aborted && !Directory.Exists(root) && p.Reads==0 && p.Writes==0);
        // Also creates auftraege.lock, which the FileMode.Open below requires.
        new BrowseAuftraege(api,audit,root).Lesen(); // leerer Speicher wird erst nach gelebter Sperre angelegt
        // Holding the lock file open from outside acts as another instance, so the release must
        // fail with 503 before any provider call.
        using(PrivateStoreFiles.OpenPrivate(Path.Combine(root,"auftraege.lock"),FileMode.Open)){int code=await Code(()=>new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,grant,revision,true,Jetzt));
            check("Journal exklusiv über getrennte Instanzen: belegt = 503 ohne Providerzugriff",code==503&&p.Reads==0&&p.Writes==0);}
        await new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,grant,revision,true,Jetzt);var rows=new BrowseAuftraege(api,audit,root).Lesen();
        // Changing the returned array must not change later reads.
        rows[0]=rows[0] with{Zustand="Ungewiss"}; // Leserkopie darf den Speicher nicht verändern
        check("Journal nach Abbruch/Sperre nutzbar; Leser erhalten getrennte Kopien",new BrowseAuftraege(api,audit,root).Lesen().Single().Zustand=="Verifiziert"&&p.Writes==1);
    }
    /// <summary>
    /// Checks that a job holds the journal lock while its HTTP request waits, and what cancelling
    /// it mid-request leaves behind.
    /// </summary>
    private static async Task LaufenderAuftrag(Action<string,bool>check)
    {
        // HalteProvider wraps the provider so the first request stalls until cancelled.
        using var p=new BrowseAdGuardTests.Provider();using var handler=new HalteProvider(p);using var http=new HttpClient(handler);
        var api=new DienstSperrenApi(http,"https://example.invalid","kind","fake-key");var root=Pfad();var audit=Pfad();
        var grant=new WebsiteFreigabe(GrantId,"example.org",Jetzt.AddMinutes(15));var revision=DienstSperren.Revision(p.Settings);
        // The release is started without awaiting, so the test can act while it is blocked inside
        // the HTTP call.
        using var cancel=new CancellationTokenSource();var gestartet=Code(()=>new BrowseAuftraege(api,audit,root).Freigeben(AuftragId,grant,revision,true,Jetzt,cancel.Token));
        try
        {
            // Waits up to five seconds for the request to reach the handler; after that the
            // journal is known to be locked.
            await handler.Eingetreten.Task.WaitAsync(TimeSpan.FromSeconds(5));
            int readCode=200;try{new BrowseAuftraege(api,audit,root).Lesen();}catch(DienstFehler e){readCode=e.StatusCode;}
            int code=await Code(()=>new BrowseAuftraege(api,audit,root).Widerrufen("cccccccccccccccccccccccccccccccc",GrantId,revision,true,Jetzt));
            // Both the read and a revoke must get 503. The journal already shows Ungewiss and the
            // inner provider saw nothing, because the request never gets past the wait.
            check("Laufender Journalauftrag hält exklusive Sperre auch während HTTP-Await",readCode==503&&code==503&&p.Reads==0&&p.Writes==0&&File.ReadAllText(Path.Combine(root,"auftraege.json")).Contains("Ungewiss"));
        }
        finally{cancel.Cancel();}
        int ergebnis=await gestartet;
        // The check expects 502 and a single row left Ungewiss, with no automatic retry reaching
        // the provider.
        check("Abbruch während Providerzugriff hinterlässt dauerhaft Ungewiss ohne Wiederholung",ergebnis==502&&new BrowseAuftraege(api,audit,root).Lesen().Single().Zustand=="Ungewiss"&&p.Reads==0&&p.Writes==0);
    }
    /// <summary>
    /// Checks that a journal is bound to its API target, and that a pre-existing directory readable
    /// by others is refused.
    /// </summary>
    private static async Task ZielUndAcl(Action<string,bool>check)
    {
        using var p=new BrowseAdGuardTests.Provider();using var http=new HttpClient(p);
        var api=new DienstSperrenApi(http,"https://example.invalid","kind","fake-key");var root=Pfad();var audit=Pfad();
        // Creates the store bound to this API's base URL and kind.
        new BrowseAuftraege(api,audit,root).Lesen();
        // An explicit default port with a different key must still match (200); a different host
        // or kind must give 503.
        foreach(var(url,kind,key,expected) in new[]{
            ("https://example.invalid:443","kind","another-fake-key",200),
            ("https://other.invalid","kind","fake-key",503),
            ("https://example.invalid","anderes-kind","fake-key",503)})
        {
            using var other=new HttpClient(new BrowseAdGuardTests.Provider());
            var writer=new BrowseAuftraege(new DienstSperrenApi(other,url,kind,key),audit,root);
            int code=200;try{writer.Lesen();}catch(DienstFehler e){code=e.StatusCode;}
            check($"Journal-Zielbindung {url}/{kind}: identischer kanonischer Server ohne Schl\u00FCsselbindung",code==expected);
        }
        // The directory is created before the journal code runs, so the code finds an existing
        // directory with loose permissions.
        var unsafeRoot=Pfad();Directory.CreateDirectory(unsafeRoot);
        // On Windows, a Read rule for the world SID is added; elsewhere the Unix mode gives other
        // users read access.
        if(OperatingSystem.IsWindows()){var info=new DirectoryInfo(unsafeRoot);var acl=info.GetAccessControl();
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.WorldSid,null),System.Security.AccessControl.FileSystemRights.Read,
                System.Security.AccessControl.AccessControlType.Allow));info.SetAccessControl(acl);}
        else File.SetUnixFileMode(unsafeRoot,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute|UnixFileMode.OtherRead);
        int unsafeCode=await Code(()=>new BrowseAuftraege(api,audit,unsafeRoot).Freigeben(AuftragId,new WebsiteFreigabe(GrantId,"example.org",Jetzt.AddMinutes(15)),DienstSperren.Revision(p.Settings),true,Jetzt));
        // Expects 503, no files written into the directory, and no provider access.
        check("Unsicheres bestehendes Journalverzeichnis wird nicht repariert oder beschrieben",unsafeCode==503&&Directory.GetFiles(unsafeRoot).Length==0&&p.Reads==0&&p.Writes==0);
    }
    /// <summary>
    /// Maps success to 200 and DienstFehler to its status code; any other exception becomes -1, so
    /// an unexpected exception type fails every code check.
    /// </summary>
    private static async Task<int> Code(Func<Task<WebsiteErgebnis>> action){try{await action();return 200;}catch(DienstFehler e){return e.StatusCode;}catch{return -1;}}
    /// <summary>
    /// Each mode makes exactly one input invalid. Expects 400 with no provider access and no
    /// journal directory created.
    /// </summary>
    private static async Task Eingaben(Action<string,bool>check)
    {
        foreach(var mode in new[]{"null-id","bad-id","uppercase-id","null-grant","grant-id","domain","expired","long","precision","null-revision","revision","confirmation"})
        {
            using var p=new BrowseAdGuardTests.Provider();using var http=new HttpClient(p);
            var api=new DienstSperrenApi(http,"https://example.invalid","kind","fake-key");var root=Pfad();
            var writer=new BrowseAuftraege(api,Pfad(),root);
            // Covers a null ID, a path-like ID and an uppercase form of the valid lowercase ID.
            string? id=mode=="null-id"?null:mode=="bad-id"?"../other":mode=="uppercase-id"?AuftragId.ToUpperInvariant():AuftragId;
            var grant=new WebsiteFreigabe(GrantId,"example.org",Jetzt.AddMinutes(15));
            if(mode=="null-grant")grant=null;if(mode=="grant-id")grant=grant with{Id="BAD"};
            if(mode=="domain")grant=grant with{Domain="*.com"};
            // A Bis equal to now must count as already expired.
            if(mode=="expired")grant=grant with{Bis=Jetzt};
            // One second over 26 hours must be rejected.
            if(mode=="long")grant=grant with{Bis=Jetzt.AddHours(26).AddSeconds(1)};
            if(mode=="precision")grant=grant with{Bis=grant.Bis.AddTicks(1)};
            string? revision=mode=="null-revision"?null:mode=="revision"?"bad":DienstSperren.Revision(p.Settings);
            // The confirmation mode passes false for the confirmation flag; every other mode
            // passes true.
            int code=await Code(()=>writer.Freigeben(id!,grant!,revision!,mode!="confirmation",Jetzt));
            check($"Journal-Eingabe {mode}: 400 ohne Providerzugriff oder Speicheranlage",code==400&&p.Reads==0&&p.Writes==0&&!Directory.Exists(root));
            // Only modes whose input Widerrufen also takes are repeated for revoke.
            if(mode is "null-id" or "bad-id" or "uppercase-id" or "confirmation" or "grant-id" or "revision" or "null-revision")
            {
                // In grant-id mode, the malformed grant ID is passed directly as the revoke
                // target.
                int revokeCode=await Code(()=>writer.Widerrufen(id!,mode=="grant-id"?"BAD":GrantId,revision!,mode!="confirmation",Jetzt));
                check($"Journal-Widerrufeingabe {mode}: 400 ohne Providerzugriff oder Speicheranlage",revokeCode==400&&p.Reads==0&&p.Writes==0&&!Directory.Exists(root));
            }
        }
    }
    /// <summary>
    /// Test handler that signals when a request arrives, then waits until the token is cancelled.
    /// Cancellation ends the wait with an exception, so the inner provider counts no reads or
    /// writes.
    /// </summary>
    private sealed class HalteProvider : HttpMessageHandler
    {
        private readonly HttpMessageInvoker invoker;
        internal readonly TaskCompletionSource Eingetreten;
        /// <summary>
        /// disposeHandler false leaves the inner provider to its owner's using. Asynchronous
        /// continuations keep the test code from running inline on the request path when the signal
        /// fires.
        /// </summary>
        public HalteProvider(HttpMessageHandler inner){invoker=new HttpMessageInvoker(inner,false);Eingetreten=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);}
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct){Eingetreten.TrySetResult();await Task.Delay(-1,ct);return await invoker.SendAsync(request,ct);}
        /// <summary>
        /// Disposes only the invoker; the inner handler stays with its owner.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)invoker.Dispose();base.Dispose(disposing);}
    }
}
