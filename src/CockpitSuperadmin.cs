/*
 * Serves the superadmin page where the cockpit's relay service credential is entered, tested and
 * removed. The page's HTML, CSS and browser script are embedded as string constants. Map registers
 * the page and script routes, a GET endpoint that reports the current relay access state, and one
 * POST endpoint that branches on the "aktion" field of a JSON body. Storing and removing both
 * require the caller's own password. A new token is tested against the relay before it is written
 * to the store, and after any change the relay is told that its access has changed. Bewerten turns
 * a test result into the display text, the CSS colour level and a short tag used in the log.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace FenvaRix;

/// <summary>
/// Cockpit-Seite „Dienstzugang”. Hier trägt der Superadmin den vom
/// Eltern-Web einmalig gezeigten Cockpit-Dienstzugang ein; das Cockpit prüft ihn
/// beim Relay und legt ihn im Windows-Tresor ab. Er wird nie
/// wieder im Klartext gezeigt.
/// </summary>
internal static class CockpitSuperadmin
{
    const string Stil = "body{font:16px/1.4 system-ui,'Segoe UI',sans-serif;background:#f2f2f7;color:#1d1d1f;margin:0}main{max-width:560px;margin:6vh auto;background:#fff;border-radius:14px;padding:24px;box-shadow:0 1px 4px rgba(0,0,0,.1)}label{display:block;margin:12px 0 4px;font-size:14px}input{width:100%;box-sizing:border-box;padding:10px;border:1px solid #ccc;border-radius:8px;font:inherit}button{margin-top:12px;padding:10px 14px;border:0;border-radius:8px;background:#0062cc;color:#fff;font:inherit;cursor:pointer}button.zweit{background:#e5e5ea;color:#1d1d1f}button.rot{background:#d70015}.d{color:#6e6e73;font-size:13px}.box{border-radius:10px;padding:10px 12px;margin:12px 0;background:#f2f2f7}.gruen{background:#e3f7e8;color:#0a6b2b}.gelb{background:#fff4d6;color:#7a5200}.box.rot{background:#ffe3e1;color:#a1150b}";

    /// <summary>
    /// The CSS is inline, which Csp allows through style-src 'unsafe-inline'. All script comes from
    /// /sitzung.js and /superadmin.js, because script-src 'self' blocks inline script.
    /// </summary>
    internal const string Seite = "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Superadmin</title><style>body{font:16px/1.4 system-ui,'Segoe UI',sans-serif;background:#f2f2f7;color:#1d1d1f;margin:0}main{max-width:560px;margin:6vh auto;background:#fff;border-radius:14px;padding:24px;box-shadow:0 1px 4px rgba(0,0,0,.1)}label{display:block;margin:12px 0 4px;font-size:14px}input{width:100%;box-sizing:border-box;padding:10px;border:1px solid #ccc;border-radius:8px;font:inherit}button{margin-top:12px;padding:10px 14px;border:0;border-radius:8px;background:#0062cc;color:#fff;font:inherit;cursor:pointer}button.zweit{background:#e5e5ea;color:#1d1d1f}button.rot{background:#d70015}.d{color:#6e6e73;font-size:13px}.box{border-radius:10px;padding:10px 12px;margin:12px 0;background:#f2f2f7}.gruen{background:#e3f7e8;color:#0a6b2b}.gelb{background:#fff4d6;color:#7a5200}.box.rot{background:#ffe3e1;color:#a1150b}</style></head><body><main><h1>Superadmin</h1><h2>Relay-Dienstzugang hinterlegen</h2><p class=\"d\">Das Cockpit meldet sich beim Relay mit einem eigenen Dienstzugang an (Rolle cockpit) statt mit dem Familienpasswort. Den Dienstzugang stellt der Superadmin im Eltern-Web aus (Einstellungen › Cockpit-Dienstzugang); er wird dort genau einmal angezeigt. Hier einmal einfügen: Das Cockpit prüft ihn beim Relay und speichert ihn im Windows-Tresor. Er wird danach nie wieder angezeigt. Geräte entfernen bleibt dem Superadmin im Eltern-Web vorbehalten.</p><div class=\"box\" id=\"status\" role=\"status\" data-status>Lade …</div><form id=\"hinterlegen\"><label for=\"t\">Dienstzugang (vct_…)</label><input id=\"t\" type=\"password\" autocomplete=\"off\" spellcheck=\"false\" maxlength=\"64\" required><label for=\"e\">Eigenes Passwort zur Bestätigung</label><input id=\"e\" type=\"password\" autocomplete=\"current-password\" maxlength=\"128\" required><button type=\"submit\">Hinterlegen und testen</button></form><p><button type=\"button\" class=\"zweit\" id=\"testen\">Verbindung testen</button> <button type=\"button\" class=\"rot\" id=\"entfernen\">Dienstzugang entfernen</button></p><div class=\"box\" id=\"m\" role=\"alert\" hidden></div><p><a href=\"/\">Zurück zum Cockpit</a></p></main><script src=\"/sitzung.js\"></script><script src=\"/superadmin.js\"></script></body></html>";

    /// <summary>
    /// The script loads status() on startup and again after every action. Before sending, it clears
    /// both input fields. It treats the outcome as success only on 201 for storing, 204 for
    /// removing, or any ok status for testing. This matches the status codes returned by the POST
    /// handler below. The box classes gruen, gelb and rot are the same values the server sends as
    /// stufe.
    /// </summary>
    internal const string Js = "(()=>{const $=s=>document.querySelector(s),api='/api/superadmin/relay-dienstzugang';\nfunction zeige(el,text,stufe){el.hidden=false;el.className='box '+(stufe||'');el.textContent=text}\nconst m=(t,s)=>zeige($('#m'),t,s);\nasync function json(r){try{return await r.json()}catch{return {}}}\nasync function status(){try{const r=await fetch(api,{cache:'no-store'});const j=await json(r);if(!r.ok){zeige($('#status'),j.fehler||('Fehler '+r.status),'rot');return}\n let t,s;if(j.art==='dienst'){t=j.ungueltig?j.hinweis:'Dienstzugang hinterlegt ('+j.ziel+'). Das Cockpit nutzt ihn für '+(j.relay||'den Relay')+'.';s=j.ungueltig?'rot':'gruen'}\n else if(j.art==='familienpasswort'){t=j.hinweis+' Derzeit: Anmeldung mit dem Familienpasswort.';s='gelb'}else{t=j.hinweis||'Kein Relay-Zugang hinterlegt.';s='gelb'}\n zeige($('#status'),t,s)}catch{zeige($('#status'),'Cockpit nicht erreichbar','rot')}}\nasync function senden(body){return fetch(api,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)})}\n$('#hinterlegen').addEventListener('submit',async ev=>{ev.preventDefault();m('Prüfe beim Relay …','');const token=$('#t').value.trim(),pw=$('#e').value;$('#t').value='';$('#e').value='';\n const r=await senden({aktion:'hinterlegen',token,eigenesPasswort:pw});const j=await json(r);\n m(r.status===201?(j.text+' Gespeichert im Windows-Tresor.'):(j.fehler||('Fehler '+r.status)),r.status===201?'gruen':(j.stufe||'rot'));status()});\n$('#testen').addEventListener('click',async()=>{m('Teste …','');const r=await senden({aktion:'testen'});const j=await json(r);m(r.ok?j.text:(j.fehler||('Fehler '+r.status)),r.ok?j.stufe:'rot');status()});\n$('#entfernen').addEventListener('click',async()=>{if(!confirm('Dienstzugang aus dem Windows-Tresor entfernen? Das Cockpit nutzt dann wieder das Familienpasswort (Übergang), solange der Relay das erlaubt.'))return;\n const pw=prompt('Eigenes Passwort zur Bestätigung');if(!pw)return;const r=await senden({aktion:'entfernen',eigenesPasswort:pw});const j=await json(r);\n m(r.status===204?'Dienstzugang entfernt.':(j.fehler||('Fehler '+r.status)),r.status===204?'gelb':'rot');status()});\nstatus();})();";

    const string Api = "/api/superadmin/relay-dienstzugang";
    /// <summary>
    /// This policy is set only on the HTML response in Map. form-action 'none' works together with
    /// the script, which calls preventDefault and sends the form data through fetch instead of a
    /// native form submission.
    /// </summary>
    const string Csp = "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";

    /// <summary>
    /// Error bodies always have the shape {fehler, stufe}. The script shows fehler and uses stufe
    /// as the CSS class; the default level is "gelb".
    /// </summary>
    static IResult Fehler(int code, string text, string stufe = "gelb") =>
        Results.Json(new { fehler = text, stufe }, statusCode: code);

    /// <summary>
    /// Returns null if the content type is not JSON, if the body is larger than max, if the JSON
    /// cannot be parsed, or if the top-level value is not an object. An empty body fails to parse
    /// and also gives null.
    /// </summary>
    static async Task<JsonObject?> Koerper(HttpContext ctx, int max = 4096)
    {
        if (ctx.Request.ContentType?.StartsWith("application/json", System.StringComparison.OrdinalIgnoreCase) != true)
            return null;
        // The buffer has one byte more than max, so an oversized body can be detected. With max
        // 4096 the buffer holds 4097 bytes; a 5000-byte body stops the loop at n = 4097, and since
        // n > max, the method returns null.
        var puffer = new byte[max + 1];
        int n = 0, l;
        while (n < puffer.Length && (l = await ctx.Request.Body.ReadAsync(puffer.AsMemory(n), ctx.RequestAborted)) > 0)
            n += l;
        if (n > max)
            return null;
        try
        { return JsonNode.Parse(puffer.AsSpan(0, n)) as JsonObject; }
        catch (JsonException) { return null; }
        finally
        { System.Security.Cryptography.CryptographicOperations.ZeroMemory(puffer); }
    }

    /// <summary>
    /// Returns a value only when the key holds a JSON string. A missing key, null, a number, a
    /// boolean or a nested object all give null.
    /// </summary>
    static string? Text(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Ergebnis einer Dienstzugangsprüfung auf die Cockpit-Anzeige abbilden.
    /// </summary>
    internal static (string Text, string Stufe, string Aktion) Bewerten(DienstzugangTest t)
    {
        // The third element is a short machine tag. The POST handler writes it into the log line
        // after a token is stored successfully, and for a successful store it is always "ok".
        switch (t.Ergebnis)
        {
            case DienstzugangErgebnis.Ok:
                return ("Verbindung ok: Relay bestätigt Rolle cockpit (Dienstzugang)" +
                    ((t.Akteur is { Length: > 0 }) ? $", Akteur {t.Akteur}" : "") + ".",
                    "gruen", "ok");
            case DienstzugangErgebnis.Ungueltig:
                return ("Dienstzugang ungültig (vom Relay abgelehnt: widerrufen oder unbekannt). Bitte im Eltern-Web als Superadmin einen neuen Cockpit-Dienstzugang ausstellen und im Cockpit unter Superadmin › Relay-Dienstzugang hinterlegen. Kein Rückfall auf das Familienpasswort.", "rot", "ungueltig");
            case DienstzugangErgebnis.Format:
                return ("Dienstzugang ungültig: erwartet vct_ + 43 Zeichen (so wie im Eltern-Web angezeigt).", "rot", "format");
            case DienstzugangErgebnis.FalscheRolle:
                return ("Das ist kein Cockpit-Dienstzugang (Relay meldet nicht Rolle cockpit). Nicht verwendet.", "rot", "falsche-rolle");
            case DienstzugangErgebnis.Gebremst:
                // If the relay did not send a Retry-After value, the text falls back to 60
                // seconds.
                return ($"Relay bremst (zu viele Aufrufe). In {t.RetryAfter ?? 60} s erneut versuchen.", "gelb", "gebremst");
            case DienstzugangErgebnis.KeinRelay:
                return ("Keine Relay-Verbindung in diesem Modus (Testmodus).", "gelb", "kein-relay");
            // Any result without its own case is shown as "relay not reachable" with level gelb.
            default:
                return ("Relay nicht erreichbar. Später erneut versuchen.", "gelb", "nicht-erreichbar");
        }
    }

    /// <summary>
    /// In CockpitRouten all four routes registered here are listed with the role Superadmin. The
    /// store and the relay are shared with other code, so after a change the handler calls
    /// relay.ZugangGeaendert.
    /// </summary>
    internal static void Map(
        WebApplication app, CockpitAuth auth, VorschauHost.FamilyRelay relay,
        IDienstzugangSpeicher speicher)
    {
        app.MapGet("/superadmin", (HttpContext ctx) =>
        {
            ctx.Response.Headers.ContentSecurityPolicy = Csp;
            return Results.Content(Seite, "text/html; charset=utf-8");
        });
        app.MapGet("/superadmin.js", () => Results.Content(Js, "text/javascript; charset=utf-8"));

        app.MapGet(Api, () =>
        {
            // The access object from relay.Zugang is serialised to a JsonObject so its fields can
            // be read by name. A missing uebergang or ungueltig counts as false. inDiesemModus is
            // true exactly when the store currently returns a token.
            var zugang = System.Text.Json.JsonSerializer.SerializeToNode(relay.Zugang())!.AsObject();
            return Results.Json(new
            {
                inDiesemModus = speicher.Lesen() != null,
                art = (string?)zugang["art"],
                uebergang = zugang["uebergang"]?.GetValue<bool>() ?? false,
                ungueltig = zugang["ungueltig"]?.GetValue<bool>() ?? false,
                hinweis = (string?)zugang["hinweis"],
                ziel = RelayDienstzugang.TresorZiel,
                relay = relay.Basis?.Host,
            });
        });

        // hinterlegen (eigenes Passwort, Test beim Relay, dann Tresor) -> 201, testen -> 200,
        // entfernen (eigenes Passwort) -> 204; Fehler als {fehler, stufe}.
        app.MapPost(Api, async (HttpContext ctx) =>
        {
            // The null-forgiving operator assumes a session is already attached to the request.
            // Without one, s.Name would throw before any branch runs.
            var s = CockpitAuth.AktuelleSitzung(ctx)!;
            var d = await Koerper(ctx);
            var aktion = d is null ? null : Text(d, "aktion");
            // A null aktion (because the body was missing, not an object, or had no string
            // "aktion") or any unknown value gives 400. This also ensures d is non-null wherever
            // d! is used below.
            if (aktion is not ("hinterlegen" or "testen" or "entfernen")) return Fehler(400, "Ungültige Anfrage.", "rot");
            if (aktion != "testen")
            {
                // The throttle is checked before the password, so a blocked user gets 429 with
                // Retry-After and the password is never compared. Testing skips this block and
                // needs no password.
                if (auth.Bremse(s.Name) is { } w) { ctx.Response.Headers.RetryAfter = w.ToString(); return Fehler(429, "Zu viele Fehlversuche."); }
                var richtig = auth.Pruefen(s.Name, Text(d!, "eigenesPasswort") ?? "");
                // The outcome is passed to auth.Ergebnis whether it is right or wrong, before the
                // 403 is returned. A missing password is checked as the empty string.
                auth.Ergebnis(s.Name, richtig);
                if (!richtig) return Fehler(403, "Eigenes Passwort zur Bestätigung falsch.", "rot");
            }
            if (aktion == "entfernen")
            {
                // Removal needs no call to the relay; it returns 204, which is the code the script
                // checks for.
                speicher.Loeschen();
                relay.ZugangGeaendert();
                auth.Protokoll("Relay-Dienstzugang entfernt durch " + s.Name);
                return Results.NoContent();
            }
            // When storing, the token comes from the body and is trimmed; a missing token becomes
            // "", which is still sent to the relay test. When testing, the stored token is used.
            // So the 409 case can occur only for testing with nothing stored.
            var token = aktion == "hinterlegen" ? Text(d!, "token")?.Trim() ?? "" : speicher.Lesen();
            if (token is null) return Fehler(409, "Kein Dienstzugang hinterlegt.");
            // Testing before writing means a token the relay rejects is never saved to the store.
            var test = await relay.DienstzugangTesten(token, ctx.RequestAborted);
            var (text, stufe, ergebnis) = Bewerten(test);
            // Testing always answers 200, even when the result is negative, so the colour level in
            // the body tells the script the outcome.
            if (aktion == "testen") return Results.Json(new { text, stufe });
            // Format, Ungueltig and FalscheRolle are problems with the token itself and give 400.
            // Throttling, no relay and an unreachable relay give 503; for example, Gebremst also
            // returns 503, not 429.
            if (test.Ergebnis != DienstzugangErgebnis.Ok) return Fehler(test.Ergebnis is DienstzugangErgebnis.Format or DienstzugangErgebnis.Ungueltig or DienstzugangErgebnis.FalscheRolle ? 400 : 503, text, stufe);
            // The token is written only after a successful test, then the relay is notified and
            // the change is logged. The 201 status is what the script checks for before reporting
            // the token as saved.
            speicher.Schreiben(token);
            relay.ZugangGeaendert();
            auth.Protokoll("Relay-Dienstzugang hinterlegt durch " + s.Name + " (" + ergebnis + ")");
            return Results.Json(new { text, stufe }, statusCode: 201);
        });
    }
}
