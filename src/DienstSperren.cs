/*
 * Changes whether one service is blocked on a shared server, using the hash of the whole settings
 * document as an optimistic-concurrency revision. Aendern holds the API's write semaphore while it
 * checks the request, writes a before-snapshot audit, sends the changed list and reads the
 * settings back. It only succeeds when the read-back hash equals the hash of the expected
 * document. Status joins the service catalog with the blocked list, and Lesen uses it for plain
 * reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenvaRix;

public sealed class DienstSperren {
 /// <summary>
 /// schreibSperre is taken from the API object, so every DienstSperren built on that API shares one
 /// write lock.
 /// </summary>
 DienstSperrenApi api; string serverId,serverName,token,auditPfad; readonly SemaphoreSlim schreibSperre;
 public DienstSperren(DienstSperrenApi api,string serverId,string serverName,string token,string auditPfad){this.api=api;this.serverId=serverId;this.serverName=serverName;this.token=token;this.auditPfad=auditPfad;schreibSperre=this.api.SchreibSperre;}

 public async Task<DienstErgebnis> Aendern(DienstAenderung a,CancellationToken ct = default) {
  // Gesperrt must have a value. Revision must be 64 hex characters, but it is compared ordinally
  // against Revision's uppercase output, so lowercase hex gets a 409.
  if(!a.Bestaetigung||a.Gesperrt.HasValue==false||string.IsNullOrWhiteSpace(a.DienstId)||a.DienstId.Length>64||a.Revision==null||a.Revision.Length!=64||!a.Revision.All(Uri.IsHexDigit)) throw new DienstFehler(400,"Dienst, Zielzustand, gültige Revision und ausdrückliche Bestätigung sind erforderlich.");
  // Any exception other than DienstFehler, cancellation included, leaves the block as a 502. It is
  // marked unverified in the audit only if the before-snapshot was written.
  await schreibSperre.WaitAsync(ct);string? auditId=null;
  try{
    var katalog=(await api.Katalog(ct)).AsArray();if(!katalog.Any(x=>(string)x!["id"]==a.DienstId))throw new DienstFehler(400,"Unbekannter Dienst. Bitte die aktuelle Dienstliste laden.");
    var roh=await api.Einstellungen(ct);if(!string.Equals(Revision(roh),a.Revision,StringComparison.Ordinal))throw new DienstFehler(409,"Die Einstellungen wurden inzwischen geändert. Neu laden und erneut bestätigen.");
    var erwartet=roh.DeepClone();var sperren=erwartet!["parental_control_settings"]!["blocked_services"]!.AsArray();
    // An entry is valid only with exactly two keys: id, a string of 1 to 64 characters, and
    // enabled, a bool.
    bool Struktur(JsonNode?x)=>x is JsonObject o&&o.Count==2&&o["id"] is JsonValue k&&k.TryGetValue<string>(out var wert)&&wert.Length>0&&wert.Length<=64&&o["enabled"] is JsonValue b&&b.TryGetValue<bool>(out _)&&o.All(p=>p.Key=="id"||p.Key=="enabled");
    // Duplicate ids or unknown fields stop the write, because writing the list back could lose
    // them.
    if(!sperren.All(Struktur)||sperren.Select(x=>(string)x!["id"]).Distinct(StringComparer.Ordinal).Count()!=sperren.Count)throw new InvalidDataException("Dienstschema nicht sicher schreibbar");
    var eintrag=sperren.SingleOrDefault(x=>(string)x!["id"]==a.DienstId);
    // A missing entry counts as unblocked, so unblocking an absent service changes nothing and
    // writes nothing.
    bool veraendert=(eintrag?["enabled"]?.GetValue<bool>()??false)!=a.Gesperrt;
    if(veraendert){
      if(eintrag==null)sperren.Add(new JsonObject{["id"]=a.DienstId,["enabled"]=a.Gesperrt!.Value});else eintrag["enabled"]=a.Gesperrt;
    }
    string id=Guid.NewGuid().ToString("N");
    // The before-file is written ahead of the write, together with an unverified result. A crash
    // mid-transfer therefore still leaves a record.
    if(veraendert){PrivateDirectory();var audit=new JsonObject{["serverId"]=serverId,["dienstId"]=a.DienstId,["gesperrt"]=a.Gesperrt,["zeit"]=DateTimeOffset.UtcNow.ToString("O"),["vorher"]=OhneGeheimnisse(roh)};await File.WriteAllTextAsync(Path.Combine(auditPfad,id+"-vorher.json"),audit.ToJsonString(),ct);auditId=id;await ErgebnisAudit(id,false,"Vorbereitet; Ausgang einer Übertragung ist bis zur Verifikation unbekannt.");
    // The write body carries only the blocked_services array.
    var body=new JsonObject{["parental_control_settings"]=new JsonObject{["blocked_services"]=sperren.DeepClone()}};await api.Schreiben(body,ct);}
    var zurueckgelesen=await api.Einstellungen(ct);
    // Verification also runs when nothing changed. A concurrent edit since the first read then
    // fails with a 502 here.
    if(Revision(zurueckgelesen)!=Revision(erwartet))throw new InvalidDataException("Verifikation fehlgeschlagen");
    var status=await Status(zurueckgelesen,ct);if(veraendert)await ErgebnisAudit(id,true,"Vollständiger Zustand verifiziert.");
    return new(true,veraendert?"Änderung am gemeinsamen Server gespeichert und vollständig zurückgelesen.":"Bereits so eingestellt; vollständiger Zustand erneut geprüft.",status);
  }catch(DienstFehler){throw;}catch{ if(auditId!=null){try{await ErgebnisAudit(auditId,false,"Nicht verifiziert. Kein automatischer Wiederholungsversuch und keine Rücknahme.");}catch{}}throw new DienstFehler(502,"Änderung nicht vollständig verifiziert. Der aktuelle Zustand ist ungewiss. Bitte neu laden; es erfolgt keine automatische Wiederholung oder Rücknahme.");} finally{schreibSperre.Release();}
 }
 Task ErgebnisAudit(string id,bool verified,string text){var d=Path.Combine(auditPfad,id+"-ergebnis.json");var o=new JsonObject{["serverId"]=serverId,["verifiziert"]=verified,["nachricht"]=text,["zeit"]=DateTimeOffset.UtcNow.ToString("O")}.ToJsonString();return File.WriteAllTextAsync(d,o);}
 static JsonNode OhneGeheimnisse(JsonNode n)=>AuditSchnappschuss.Filtern(n);
 /// <summary>
 /// On Windows, inherited rules are dropped and only the current user gets full control. Elsewhere
 /// the directory is created with mode 0700.
 /// </summary>
 void PrivateDirectory(){if(OperatingSystem.IsWindows()){var owner=WindowsIdentity.GetCurrent().User!;var s=new DirectorySecurity();s.SetAccessRuleProtection(true,false);s.SetOwner(owner);s.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));var i=Directory.CreateDirectory(auditPfad);i.SetAccessControl(s);}else Directory.CreateDirectory(auditPfad,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);}

 public async Task<DiensteStatus> Lesen(CancellationToken ct) { return await Status(await api.Einstellungen(ct),ct); }
 async Task<DiensteStatus> Status(JsonNode settings,CancellationToken ct) {
  // A catalog entry counts as blocked only if a matching id has enabled set to true.
  var blocks=settings["parental_control_settings"]!["blocked_services"]!.AsArray();var entries=(await api.Katalog(ct)).AsArray().Select(x=>new DienstEintrag((string)x!["id"]!,(string)x["name"]!,blocks.Any(b=>(string)b!["id"]==(string)x["id"]&&(bool)b!["enabled"]!))).ToList();return new(serverName,serverId,Revision(settings),await api.Geraete(ct),entries,token);
 }
 /// <summary>
 /// Returns the uppercase hex SHA-256 of the canonical form, so key order in the server response
 /// does not affect it.
 /// </summary>
 public static string Revision(JsonNode n)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Kanonisch(n))));
 /// <summary>
 /// Same hash as Revision, except rules_count under user_rules_settings is ignored.
 /// </summary>
 public static string VergleichsRevision(JsonNode n){var k=n.DeepClone();if(k["user_rules_settings"] is JsonObject o)o.Remove("rules_count");return Revision(k);}
 /// <summary>
 /// Object keys are sorted ordinally while arrays keep their order. Example: {"b":1,"a":[true]}
 /// becomes {"a":[true],"b":1}.
 /// </summary>
 static string Kanonisch(JsonNode? n)=>n switch{JsonObject o=>"{"+string.Join(",",o.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>JsonSerializer.Serialize(x.Key,DienstSperrenJson.Default.String)+":"+Kanonisch(x.Value))) +"}",JsonArray a=>"["+string.Join(",",a.Select(Kanonisch))+"]",null=>"null",var x=>x.ToJsonString()};
}
