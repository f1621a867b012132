/*
 * Serves the parent web's Telegram notification tab: a static HTML page, its script, a JSON status
 * endpoint and two POST endpoints, all mounted by Map onto one shared Benachrichtiger. The page
 * loads with empty containers; the script then fetches the object built by Status and renders it.
 * Each toggle posts only the field it changed, and the server answers with a fresh status that the
 * script renders directly. The save handler takes a size-capped JSON body from Koerper, accepts
 * three known fields and hands them to Benachrichtiger.Aendern; the test endpoint turns the
 * sender's result codes into HTTP statuses and German messages.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvaRix;

/// <summary>Eigene Bedienseite für die Telegram-Benachrichtigungen (Reiter im
/// Eltern-Web): Einrichtung, Schalter, letzte Ereignisse, Verlauf und der
/// Button „Testnachricht senden" – alles im Cockpit-Design, ohne Konsole.
/// Ziel-Chat und Bot-Token sind verriegelt (cockpit.json/Tresor); der Token
/// erscheint in keinem Feld, auch nicht gekürzt verbatim.</summary>
public static class BenachrichtigungenHttp
{
    /// <summary>
    /// History timestamps are converted into this zone before formatting, so the "Zuletzt" list
    /// shows local wall-clock times rather than the stored instant's own offset.
    /// </summary>
    private static readonly TimeZoneInfo Madrid =
        TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");

    /// <summary>
    /// Only same-origin script files are allowed and inline script is not, so the page's logic has
    /// to come from /benachrichtigungen.js; 'unsafe-inline' for styles is what lets the embedded
    /// Stil block apply.
    /// </summary>
    private const string Csp = "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";

    private const string Stil = "body{font:16px/1.45 system-ui,'Segoe UI',sans-serif;background:#f2f2f7;color:#1d1d1f;margin:0}" +
        "main{max-width:640px;margin:4vh auto;background:#fff;border-radius:14px;padding:20px 24px;box-shadow:0 1px 4px rgba(0,0,0,.1)}" +
        "h2{font-size:17px;margin:22px 0 8px}label{display:block;margin:8px 0;cursor:pointer}" +
        "p.d{color:#6e6e73;font-size:13px;margin:0 0 8px 26px}.m{min-height:1.4em;margin-top:12px;color:#0a5}" +
        "button{padding:9px 14px;border:0;border-radius:8px;background:#0062cc;color:#fff;font:inherit;cursor:pointer}" +
        "ul{padding-left:20px}li{margin:3px 0}.k{color:#6e6e73;font-size:13px}";

    /// <summary>
    /// The sections are empty placeholders that the script fills, and the test button starts hidden
    /// until a status response sets darfTesten.
    /// </summary>
    internal const string Seite =
        "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        "<title>Benachrichtigungen</title><style>" + Stil + "</style></head>" +
        "<body><main>" +
        "<h1>Benachrichtigungen (Telegram)</h1>" +
        "<p class=\"k\">Das Cockpit schickt nur Hinweise an die Familiengruppe. Über Telegram lässt sich im Cockpit nichts auslösen; Entscheidungen trefft ihr hier im Eltern-Web.</p>" +
        "<h2>Einrichtung</h2><div id=\"einrichtung\"></div>" +
        "<h2>Schalter</h2><div id=\"schalter\"></div>" +
        "<h2>Ereignisse</h2><div id=\"ereignisse\"></div>" +
        "<h2>Regeln</h2><ul id=\"regeln\"></ul>" +
        "<p><button type=\"button\" id=\"test\" hidden>Testnachricht senden</button></p>" +
        "<div class=\"m\" id=\"m\" role=\"status\"></div>" +
        "<h2>Zuletzt</h2><ul id=\"verlauf\" class=\"k\"></ul>" +
        "<p><a href=\"/\">Zurück zum Cockpit</a></p>" +
        "</main><script src=\"/sitzung.js\"></script><script src=\"/benachrichtigungen.js\"></script></body></html>";

    /// <summary>
    /// Server strings are inserted only through textContent and text nodes, never as HTML. A failed
    /// save shows the error and reloads, so a checkbox flipped in the browser snaps back to the
    /// stored value. A successful save renders the POST response, which already is a full status.
    /// </summary>
    internal const string Js = """
        (()=>{const $=s=>document.querySelector(s),m=t=>{$('#m').textContent=t};
        function el(tag,text){const e=document.createElement(tag);if(text!=null)e.textContent=text;return e}
        function schalter(id,text,an,aendern){const l=el('label');const c=document.createElement('input');c.type='checkbox';c.id=id;c.checked=!!an;
         c.addEventListener('change',()=>aendern(c.checked));l.append(c,document.createTextNode(' '+text));return l}
        async function speichern(body){const r=await fetch('/api/benachrichtigungen',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});
         const j=await r.json().catch(()=>({}));if(!r.ok){m(j.fehler||('Fehler '+r.status));laden();return}m('Gespeichert.');zeigen(j)}
        function zeigen(j){
         $('#einrichtung').replaceChildren(
          el('p','Ziel-Chat (cockpit.json): '+(j.chatEingerichtet?('eingerichtet '+j.chat):'nicht eingerichtet – Funktion aus')),
          el('p','Bot-Token (Windows-Tresor „'+j.tresorEintrag+'“): '+(j.tokenEingerichtet?'vorhanden':'fehlt')),
          el('p','Wirksam: '+(j.wirksam?'ja – Hinweise werden gesendet':'nein')+(j.testmodus?' (Testmodus)':'')));
         $('#schalter').replaceChildren(
          schalter('aktiv','Benachrichtigungen an',j.aktiv,v=>speichern({aktiv:v})),
          schalter('domain','Domain bei Website-Anfragen mitsenden (Standard aus – datensparsam)',j.domainAnzeigen,v=>speichern({domainAnzeigen:v})));
         const e=$('#ereignisse');e.replaceChildren();
         for(const x of j.ereignisse){const d=el('div');d.append(schalter('e-'+x.id,x.titel,x.an,v=>speichern({ereignisse:{[x.id]:v}})),el('p',x.beschreibung));d.lastChild.className='d';e.appendChild(d)}
         $('#regeln').replaceChildren(el('li',j.ruhezeit),el('li',j.entprellung),el('li',j.limit),el('li',j.action1));
         $('#test').hidden=!j.darfTesten;
         const v=$('#verlauf');v.replaceChildren();if(!j.verlauf.length)v.appendChild(el('li','Noch keine Ereignisse seit dem Start.'));
         for(const x of j.verlauf)v.appendChild(el('li',x.zeit+' · '+x.art+' · '+x.ergebnis))}
        async function laden(){const r=await fetch('/api/benachrichtigungen',{cache:'no-store'});if(!r.ok){m('Nicht verfügbar ('+r.status+')');return}zeigen(await r.json())}
        $('#test').addEventListener('click',async()=>{m('Sende Testnachricht …');const r=await fetch('/api/benachrichtigungen/test',{method:'POST',headers:{'Content-Type':'application/json'},body:'{}'});
         const j=await r.json().catch(()=>({}));m(r.ok?(j.nachricht||'Gesendet.'):(j.fehler||('Fehler '+r.status)));laden()});
        laden();})();
        """;

    /// <summary>Endpunkte auf den gegebenen Host montieren.</summary>
    public static void Map(WebApplication app, Benachrichtiger b, bool test)
    {
        // The security policy is sent only with the HTML page; the script and JSON routes return
        // without it.
        app.MapGet("/benachrichtigungen", (HttpContext ctx) =>
        {
            ctx.Response.Headers.ContentSecurityPolicy = Csp;
            return Results.Content(Seite, "text/html; charset=utf-8");
        });
        app.MapGet("/benachrichtigungen.js", () =>
            Results.Content(Js, "text/javascript; charset=utf-8"));

        // With no session, the role is null, so darfTesten comes out false and the test button
        // stays hidden.
        app.MapGet("/api/benachrichtigungen", (HttpContext ctx)
            => Results.Json(Status(b, test, CockpitAuth.AktuelleSitzung(ctx)?.Rolle)));

        // Every field is optional, but any unknown field, or a known one with the wrong type,
        // rejects the whole request before anything is saved.
        app.MapPost("/api/benachrichtigungen", async (HttpContext ctx) =>
        {
            var s = CockpitAuth.AktuelleSitzung(ctx)!;
            var feld = await Koerper(ctx);
            if (feld == null) return Fehler(400, "Ungültige Anfrage.");
            // These stay null for fields the body does not contain; the script sends only one
            // field per toggle.
            bool? aktiv = null, domain = null;
            Dictionary<string, bool>? ereignisse = null;
            foreach (var (k, v) in feld)
            {
                switch (k)
                {
                    // The when guard is part of the case: "aktiv": "ja" fails it and falls through
                    // to default, giving the unknown-field error instead of a type error.
                    case "aktiv" when v is JsonValue av && av.TryGetValue<bool>(out bool a):
                        aktiv = a; break;
                    case "domainAnzeigen" when v is JsonValue dv && dv.TryGetValue<bool>(out bool d):
                        domain = d; break;
                    // A map with more than 10 entries, or one that is not an object, also falls to
                    // default; the current 10-entry limit caps how much a single request can
                    // carry.
                    case "ereignisse" when v is JsonObject eo && eo.Count <= 10:
                        ereignisse = new();
                        foreach (var (id, jwert) in eo)
                        {
                            // One non-boolean value aborts the request, and entries collected
                            // before it are discarded because Aendern has not been called yet.
                            if (jwert is not JsonValue jv || !jv.TryGetValue<bool>(out bool wert))
                                return Fehler(400, "Ereignis-Schalter müssen true/false sein.");
                            ereignisse[id] = wert;
                        }
                        break;
                    default:
                        // Ziel-Chat/Bot-Token sind absichtlich nicht änderbar
                        // (Schreibschutz gegen Datenabfluss), auch nicht
                        // eingetunkt in ein erlaubtes Feld.
                        return Fehler(400, "Unbekanntes oder ungültiges Feld. Ziel-Chat und " +
                            "Bot-Token sind hier nicht änderbar.");
                }
            }
            // Aendern returns an error text or null; on null the fresh status is returned, so the
            // script needs no second GET.
            var fehlerText = b.Aendern(aktiv, domain, ereignisse, s.Name);
            return fehlerText != null ? Fehler(400, fehlerText)
                : Results.Json(Status(b, test, s.Rolle));
        });

        app.MapPost("/api/benachrichtigungen/test", async (HttpContext ctx, CancellationToken ct) =>
        {
            var s = CockpitAuth.AktuelleSitzung(ctx)!;
            // Reports 409 before any send attempt when either chat or token is missing; in test
            // mode the reason given is the missing connection, not the configuration.
            if (!b.ChatEingerichtet || !b.TokenEingerichtet)
            {
                return Fehler(409, test
                    ? "Testmodus: keine Verbindung zu Telegram."
                    : "Telegram ist nicht eingerichtet: Ziel-Chat-ID in cockpit.json " +
                      $"(Benachrichtigungen.TelegramChatId) und Bot-Token im Windows-Tresor " +
                      $"(„{TelegramBotSender.TresorEintrag}“) nötig.");
            }

            var erg = await b.Testnachricht(s.Name, ct);
            // Maps the sender's result string to a status: 429 for the hourly limit or throttling
            // by Telegram, 502 for token, delivery or network failures; any unlisted code gets the
            // generic 502.
            return erg.Ergebnis switch
            {
                "gesendet" => Results.Json(new { nachricht = "Testnachricht gesendet." }),
                "rate-limit" => Fehler(429, $"Stundenlimit erreicht (höchstens {Benachrichtiger.Stundenlimit} Nachrichten pro Stunde)."),
                "gesperrt" or "fehler:429" => Fehler(429, "Telegram bremst gerade. Später erneut versuchen."),
                "fehler:http-401" or "fehler:http-404" => Fehler(502, "Telegram lehnt den Bot-Token ab. Eintrag im Windows-Tresor prüfen."),
                "fehler:http-400" or "fehler:http-403" => Fehler(502, "Telegram lehnt die Zustellung ab. Chat-ID prüfen und ob der Bot in der Gruppe ist."),
                "fehler:netz" => Fehler(502, "Telegram nicht erreichbar (Netz). Nach 3 Wiederholungen aufgegeben."),
                _ => Fehler(502, "Testnachricht nicht zugestellt.")
            };
        });
    }

    /// <summary>
    /// The script reads error text from the fehler property, so every error response shares this
    /// shape.
    /// </summary>
    private static IResult Fehler(int code, string text)
        => Results.Json(new { fehler = text }, statusCode: code);

    /// <summary>
    /// The anonymous object's property names are the contract with the script, which reads j.aktiv,
    /// j.ereignisse, j.verlauf and so on; renaming one here silently blanks that part of the page.
    /// </summary>
    private static object Status(Benachrichtiger b, bool test, string? rolle)
    {
        // Read once so that the switch, the domain flag and every event state come from the same
        // settings object.
        var einstellungen = b.Einstellungen;
        return new
        {
            testmodus = test,
            chatEingerichtet = b.ChatEingerichtet,
            chat = b.ChatMaskiert,
            tokenEingerichtet = b.TokenEingerichtet,
            tresorEintrag = TelegramBotSender.TresorEintrag,
            aktiv = einstellungen.Aktiv,
            wirksam = b.Aktiv,
            domainAnzeigen = einstellungen.DomainAnzeigen,
            ereignisse = EreignisArten.Schaltbar.Select(a => new
            {
                id = EreignisArten.Id(a),
                titel = EreignisArten.Titel(a),
                beschreibung = EreignisArten.Beschreibung(a),
                an = einstellungen.An(a)
            }).ToList(),
            ruhezeit = "Ruhezeit 22–7 Uhr: nur rote Hinweise.",
            entprellung = "Gleicher Hinweis höchstens alle 6 Stunden; " +
                          "Entwarnung („wieder grün“) einmal.",
            limit = $"Höchstens {Benachrichtiger.Stundenlimit} Nachrichten pro Stunde.",
            action1 = "Action1: kritische Updates kommen aus dem letzten Lese-Stand (nur lesend). " +
                      "Live liefert Action1 derzeit meist keinen Schweregrad – dann gibt es keine Meldung.",
            verlauf = b.Verlauf.Take(20).Select(v => new
            {
                zeit = TimeZoneInfo.ConvertTime(v.Zeit, Madrid).ToString("dd.MM. HH:mm"),
                art = v.Art,
                ergebnis = v.Ergebnis
            }).ToList(),
            darfTesten = rolle == Rolle.Superadmin
        };
    }

    /// <summary>Einfacher JSON-Eingang mit Größenlimit.</summary>
    private static async Task<JsonObject?> Koerper(HttpContext ctx, int max = 2048)
    {
        // A missing or non-JSON content type yields null, which the save handler answers with 400.
        if (ctx.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true)
            return null;
        // One byte larger than the limit, so an oversized body is detectable: with max 2048 a
        // 3000-byte body stops at 2049 bytes read and is rejected, while exactly 2048 bytes is
        // accepted.
        var puffer = new byte[max + 1];
        int n = 0, gelesen;
        // Streams may return partial chunks, so reading repeats until the buffer is full or the
        // body ends.
        while (n < puffer.Length && (gelesen = await ctx.Request.Body.ReadAsync(puffer.AsMemory(n), ctx.RequestAborted)) > 0)
            n += gelesen;
        if (n > max) return null;
        try
        {
            // An empty body throws and lands in the catch; valid JSON that is not an object, such
            // as an array, becomes null through the as cast.
            return JsonNode.Parse(puffer.AsMemory(0, n).Span) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            // Runs after the parse in every case, clearing the raw request bytes from the buffer.
            CryptographicOperations.ZeroMemory(puffer);
        }
    }
}
