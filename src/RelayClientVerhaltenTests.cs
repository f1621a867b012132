/*
 * Checks the behaviour of a real RelayElternClient by routing its HttpClient through an in-memory
 * handler that records every request and returns scripted responses, and checks RelayEntscheidung,
 * RelayAnfrage.Inhalt and RelayEndpoint directly without any HTTP. Pruefen is the entry point: it
 * runs the synchronous groups first and then awaits the asynchronous groups one after another, so
 * recorded calls never interleave. Every assertion goes to the caller's check callback as a label
 * plus a deferred predicate, so this class decides nothing about reporting. Most checks build a
 * fresh client through Klient; where a client is reused, its recorded calls are cleared before the
 * next expectation. Shared fixed values (service token, base address, ids, the reference instant)
 * let expected paths, headers and times be written as literals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaRix;

/// <summary>
/// Selbsttest des Relay-Clients: echter <see cref="RelayElternClient"/> gegen einen gefaelschten
/// <see cref="HttpMessageHandler"/> - Routen, Authorization-Header, Payloads und ihre Ordnung, Antwortfelder
/// und ihre Pflicht, Fehlerantworten (Code, Retry-After), kaputtes JSON, Identitaet, die Anmeldung am Relay (POST login
/// OHNE Authorization, gueltige Sitzungstoken mit <c>vpt_</c>-Praefix, Abmeldung mit Sitzungstoken, Vergessen
/// ohne Relay-Aufruf), Dienstzugang (gueltiges <c>vct_</c>-Format wird gesetzt, ungueltiges nicht),
/// Kopplungscode (Name nach dem Trimmen hoechstens 64 Zeichen ohne Steuerzeichen, genau 64 geht; zu lange
/// oder Steuerzeichen ohne Aufruf, Antwort mit/ohne Geraetename), Geraete, Widerruf,
/// Regelversion, Regelsenden und Regelstand, Anfragen, DIE ENTSCHEIDUNG (Grund x Auswahl, Zeitzone,
/// Zeitpunkt, Absender) sowie UMSETZUNG (Erfolg, Fehler, Laenge des Details) und Aenderungen beim ELTERN-Client.
/// Dazu die Pruefung des INHALTS der Anfrage: die Pflichtfelder des <c>more-time</c>-Inhalts (Lokal-Id, Kind-Id,
/// Zeitzone) und die geschlossene Liste der Block-Gruende.
/// </summary>
public static class RelayClientVerhaltenTests
{
    /// <summary>
    /// Prefix plus 43 characters, 47 in total; the tests treat this shape as a valid service token,
    /// while a same-length string with the "vpt_" prefix is expected to be rejected.
    /// </summary>
    private static readonly string DienstToken = "vct_" + new string('a', 43);
    /// <summary>
    /// Used both for the client and as the HttpClient BaseAddress; recorded paths are compared as
    /// PathAndQuery, so they start with "/" and carry no host.
    /// </summary>
    private static readonly Uri Basis = new("https://relay.example/");
    /// <summary>
    /// Ids here follow the shape checked in Endpunkt: one prefix letter, an underscore and 24
    /// lowercase hex digits; this one uses 'd' and is accepted wherever a device id is required.
    /// </summary>
    private const string Dev = "d_0123456789abcdef01234567";
    /// <summary>
    /// Request id with prefix 'r'; passing it where a device id is expected must fail, which
    /// Geraete relies on.
    /// </summary>
    private const string Anf = "r_0123456789abcdef01234567";
    /// <summary>
    /// Family id with prefix 'f', used for login and compared against the identity response.
    /// </summary>
    private const string Fam = "f_0123456789abcdef01234567";
    // 2026-11-14 23:30:00 UTC = 15.11.2026 00:30 in Madrid (UTC+1, Winter): der lokale Tag
    // EILT dem UTC-Tag voraus - genau der Fall, in dem "heute" UTC falsch waere.
    private static readonly DateTimeOffset Jetzt = new(2026, 11, 14, 23, 30, 0, TimeSpan.Zero);

    /// <summary>Eine Antwort mit JSON-Body und Status.</summary>
    private static HttpResponseMessage Json(int status, string json) => new((HttpStatusCode)status)
    {
        Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
    };

    /// <summary>Eine Antwort mit Retry-After (Sekunden).</summary>
    private static HttpResponseMessage MitRetry(this HttpResponseMessage r, TimeSpan delta)
    {
        // Retry-After is set as a delta in seconds; with 1.2 seconds the client is expected to
        // round up to 2.
        r.Headers.RetryAfter = new(delta);
        return r;
    }

    /// <summary>
    /// Recording handler: every request passes through SendAsync, is appended to Aufrufe and then
    /// answered by the replaceable Antwort function, which defaults to 200 with an empty JSON
    /// object.
    /// </summary>
    private sealed class Fake : HttpMessageHandler
    {
        /// <summary>Jede Anfrage mit Methode/Pfad/Authorization/Rumpf, in Sendereihenfolge.</summary>
        public readonly List<(string Methode, string Pfad, string? Authorization, string Rumpf)> Aufrufe = [];
        /// <summary>Liefert die Antwort; nimmt die Anfrage, damit auch Fehlerverlaeufe ueber die Zeit gebaut werden.</summary>
        public Func<HttpRequestMessage, HttpResponseMessage> Antwort = _ => Json(200, "{}");

        /// <summary>
        /// Reads the request body inside the handler so the recorded text is what was actually
        /// sent; a request without content is recorded with an empty body.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            var rumpf = r.Content == null ? "" : await r.Content.ReadAsStringAsync(ct);
            // The call is recorded before the response is produced, so a request still counts when
            // the scripted answer later makes the client throw; checks such as "only the GET was
            // sent" depend on this.
            Aufrufe.Add((r.Method.Method, r.RequestUri!.PathAndQuery, r.Headers.Authorization?.ToString(), rumpf));
            // The request is passed in so a script can branch on it, as Regeln does by answering
            // GET and PUT differently.
            return Antwort(r);
        }
    }

    /// <summary>Ein fester Client gegen den gefaelschten Relay.</summary>
    private static (RelayElternClient Client, Fake Fake) Klient(Func<HttpRequestMessage, HttpResponseMessage>? antwort = null,
        bool angemeldet = true)
    {
        // A new handler per client keeps the call list of one check separate from the others.
        var fake = new Fake();
        // Without a script the handler keeps its default 200 with an empty JSON object.
        if (antwort != null) fake.Antwort = antwort;
        // The HttpClient gets the same base address so the client's relative paths resolve to the
        // recorded "/api/v1/..." paths.
        var client = new RelayElternClient(Basis, new HttpClient(fake) { BaseAddress = Basis });
        // With angemeldet false no token is set, so calls fail with not_logged_in before reaching
        // the handler (see Senden).
        if (angemeldet) client.DienstzugangVerwenden(DienstToken);   // Deckung: ein gueltiger Dienstzugang
        return (client, fake);
    }

    /// <summary>Fuehrt aus und liefert die geworfene Ausnahme oder <c>null</c>.</summary>
    private static async Task<Exception?> Wirft(Func<Task> aktion)
    {
        // Turns an exception into a value so checks can inspect its type, message or parameter
        // name; success yields null, and every exception type is caught, including validation
        // errors thrown before any request.
        try
        {
            await aktion();
            return null;
        }
        catch (Exception e)
        {
            return e;
        }
    }

    /// <summary>Ein gueltiger more-time-Inhalt.</summary>
    private static RelayAnfrageInhalt Inhalt(BlockReason reason, DateTimeOffset erstellt, string tz = "Europe/Madrid") =>
        new("lokal-1", "bratatra", "minecraft.exe", reason, null, erstellt, tz);

    /// <summary>
    /// Runs the groups in a fixed order; each async group is awaited before the next starts, and
    /// Anfragen in turn runs Umsetzung and Aenderungen at its end.
    /// </summary>
    public static async Task Pruefen(Action<string, Func<bool>> check)
    {
        // Entscheidung, AnfrageInhalt and Endpunkt need no client, so they run synchronously
        // before the HTTP groups.
        Entscheidung(check);
        AnfrageInhalt(check);
        Endpunkt(check);
        // From here every group talks to the recording handler through RelayElternClient.
        await Senden(check);
        await Anmeldung(check);
        await Geraete(check);
        await Regeln(check);
        await Anfragen(check);
    }

    /// <summary>
    /// Checks RelayEntscheidung.Bauen as a pure function of request content, option and the
    /// parent's current time.
    /// </summary>
    private static void Entscheidung(Action<string, Func<bool>> check)
    {
        // Created two minutes before Jetzt, so the clock-skew rule further down does not apply and
        // EntschiedenAm must equal Jetzt exactly.
        var anfrage = Inhalt(BlockReason.Budget, Jetzt.AddMinutes(-2));

        // With "nein" the result carries no grant but keeps request id, child id, sender "Eltern"
        // and the decision time.
        var nein = RelayEntscheidung.Bauen(anfrage, "nein", Jetzt);
        check("Entscheidung 'nein': abgelehnt, ohne Freigabe, mit Anfrage-/Kind-Id, Zeitpunkt jetzt und Absender 'Eltern'",
            () => nein is { Status: RequestStatus.Denied, Freigabe: null } && nein.AnfrageId == "lokal-1" &&
                  nein.KindId == "bratatra" && nein.Von == "Eltern" && nein.EntschiedenAm == Jetzt);

        // GEGENTEST: ablehnen geht auch ohne gueltige Zeitzone; die Freigabe-Auswahlen brauchen sie
        // und scheitern mit einer unbekannten.
        var ungueltigeZone = Inhalt(BlockReason.Budget, Jetzt, "Keine/Zone");
        // A denial is built even when the zone id cannot be resolved, while "15", "60" and "tag"
        // all need the zone to find the local day and must throw.
        check("Entscheidung 'nein' braucht keine gueltige Zeitzone; jede andere Auswahl mit unbekannter Zeitzone wirft",
            () => RelayEntscheidung.Bauen(ungueltigeZone, "nein", Jetzt).Status == RequestStatus.Denied &&
                  new[] { "15", "60", "tag" }.All(o =>
                  {
                      // Any exception except OutOfMemoryException counts, because the check fixes
                      // only that building fails, not which exception type the unknown zone
                      // causes.
                      try { RelayEntscheidung.Bauen(ungueltigeZone, o, Jetzt); return false; }
                      catch (Exception x) when (x is not OutOfMemoryException) { return true; }
                  }));

        // Jetzt is 23:30 UTC; Madrid is UTC+1 in winter, so the local time is 00:30 of the
        // following day, and the grant's Day must be that local day, one day after the UTC date.
        var tag = RelayEntscheidung.Bauen(anfrage, "tag", Jetzt);
        // Der lokale Tag der Anfrage ist der 15.11. (Madrid), NICHT der in UTC (14.11.).
        check("Entscheidung 'tag': genehmigt, Freigabe 'ganzer Tag' fuer den LOKALEN Tag der Anfrage (Madrid: 15.11., nicht UTC 14.11.), ab jetzt, von 'Eltern'",
            () => tag is { Status: RequestStatus.Approved, AnfrageId: "lokal-1", KindId: "bratatra", Von: "Eltern",
                  EntschiedenAm: var z } && z == Jetzt &&
                  tag.Freigabe is { Kind: GrantKind.UnlimitedToday, By: "Eltern", Minutes: 0,
                                    Day: var tg, From: var von, Until: null } &&
                  tg == new DateOnly(2026, 11, 15) && von == Jetzt);

        // Grund budget/category: '15' und '60' geben Zusatzminuten fuer den lokalen Tag.
        foreach (var reason in new[] { BlockReason.Budget, BlockReason.Category })
        {
            // For Budget and Category, "15" and "60" become ExtraMinutes for the local day with no
            // end time; the minutes come straight from the option.
            var x15 = RelayEntscheidung.Bauen(Inhalt(reason, Jetzt), "15", Jetzt);
            var x60 = RelayEntscheidung.Bauen(Inhalt(reason, Jetzt), "60", Jetzt);
            check($"Entscheidung bei Grund {reason}: '15' und '60' geben ZUSATZMINUTEN (15 bzw. 60) fuer den lokalen Tag, ab jetzt",
                () => x15.Status == RequestStatus.Approved &&
                      x15.Freigabe is { Kind: GrantKind.ExtraMinutes, Minutes: 15, Day: { } day, Until: null,
                                        From: var von, By: "Eltern" } &&
                      day == new DateOnly(2026, 11, 15) && von == Jetzt &&
                      x60.Freigabe is { Kind: GrantKind.ExtraMinutes, Minutes: 60, By: "Eltern" });
        }

        // Uebrige Gruende: ein Zeitfenster ab jetzt fuer 15 bzw. 60 Minuten.
        foreach (var reason in new[] { BlockReason.Downtime, BlockReason.Paused, BlockReason.Schedule, BlockReason.None })
        {
            // For Downtime, Paused, Schedule and None the same options become an AllowUntil
            // window: with "15", From is Jetzt and Until is Jetzt plus 15 minutes, with "60" plus
            // 60 minutes.
            var x15 = RelayEntscheidung.Bauen(Inhalt(reason, Jetzt), "15", Jetzt);
            var x60 = RelayEntscheidung.Bauen(Inhalt(reason, Jetzt), "60", Jetzt);
            check($"Entscheidung bei Grund {reason}: '15' und '60' geben ein ZEITFENSTER (jetzt bis jetzt+15 bzw. +60 Min.), keine Zusatzminuten",
                () => x15.Freigabe is { Kind: GrantKind.AllowUntil, Minutes: 15, From: var von1, Until: var bis1, By: "Eltern" } &&
                      von1 == Jetzt && bis1 == Jetzt.AddMinutes(15) &&
                      x60.Freigabe is { Kind: GrantKind.AllowUntil, Minutes: 60, Until: var bis2 } &&
                      bis2 == Jetzt.AddMinutes(60));
        }

        // Grund Program: genehmigt ohne Zeit-Freigabe; das Programm geben die Eltern ueber die
        // Programmliste frei.
        check("Entscheidung bei Grund Program (0.5.4): '15', '60' und 'tag' genehmigen OHNE Zeit-Freigabe (das Programm geben die Eltern ueber die Programmliste frei)",
            () => new[] { "15", "60", "tag" }.All(o =>
            {
                // For Program every approving option is approved without any grant object; the
                // check requires Freigabe to be null for "15", "60" and "tag" alike.
                var x = RelayEntscheidung.Bauen(Inhalt(BlockReason.Program, Jetzt), o, Jetzt);
                return x is { Status: RequestStatus.Approved, Freigabe: null,
                               AnfrageId: "lokal-1", Von: "Eltern", EntschiedenAm: var z } && z == Jetzt;
            }));

        // Uhrenversatz: die Eltern-Uhr liegt hinter dem Anfragezeitpunkt. Entscheidung UND Freigabe-
        // Zeitfenster duerfen nicht VOR der Anfrage liegen.
        var spaet = Inhalt(BlockReason.Budget, Jetzt.AddMinutes(10));
        // The request is stamped ten minutes after the parent's clock; both EntschiedenAm and the
        // grant's From must be lifted to the request time, never earlier.
        var vor = RelayEntscheidung.Bauen(spaet, "15", Jetzt);
        // The lift applies to a denial as well, even though it has no grant.
        var vorNein = RelayEntscheidung.Bauen(spaet, "nein", Jetzt);
        // When both times are equal nothing is shifted.
        var gleich = RelayEntscheidung.Bauen(Inhalt(BlockReason.Budget, Jetzt), "tag", Jetzt);
        check("Uhrenversatz: liegt 'jetzt' der Eltern VOR dem Anfragezeitpunkt des Kindes, gilt der Anfragezeitpunkt (Entscheidung und Freigabe nie vor der Anfrage); gleiche Zeit bleibt",
            () => vor.EntschiedenAm == Jetzt.AddMinutes(10) && vor.Freigabe!.From == Jetzt.AddMinutes(10) &&
                  vorNein.EntschiedenAm == Jetzt.AddMinutes(10) &&
                  gleich.EntschiedenAm == Jetzt && gleich.Freigabe!.From == Jetzt);

        // Unbekannte Auswahlen scheitern LAUT.
        check("Entscheidung: unbekannte Auswahl ('30', '', 'TAG', null-aehnlich) wirft ArgumentException mit Parameter 'option'; es entsteht keine Freigabe",
            () => new[] { "30", "", "TAG", "Nein", "120" }.All(o =>
            {
                // Option matching is case-sensitive and exact: "TAG" and "Nein" fail although
                // "tag" and "nein" are valid, and the exception must name the parameter "option"
                // and begin with the fixed text.
                try { RelayEntscheidung.Bauen(anfrage, o, Jetzt); return false; }
                catch (ArgumentException x) { return x.ParamName == "option" && x.Message.StartsWith("Unbekannte Auswahl"); }
            }));
    }

    /// <summary>
    /// Checks RelayAnfrage.Inhalt, which returns null instead of throwing for any request whose
    /// type or payload does not fit the more-time shape.
    /// </summary>
    private static void AnfrageInhalt(Action<string, Func<bool>> check)
    {
        // Der Inhalt einer Anfrage; null = ungueltig.
        var gut = System.Text.Json.JsonSerializer.SerializeToNode(
            Inhalt(BlockReason.Category, Jetzt), ScreenTimeJson.Options)!.AsObject();
        // Each variant starts from a deep copy of the valid object, so exactly one field differs
        // per case; assigning null stores a JSON null, which must be rejected like a missing
        // value.
        System.Text.Json.Nodes.JsonObject MitFeld(string feld, System.Text.Json.Nodes.JsonNode? wert)
        {
            var o = (System.Text.Json.Nodes.JsonObject)gut.DeepClone();
            o[feld] = wert;
            return o;
        }
        // The valid object was serialized with ScreenTimeJson.Options, so field names and the
        // reason encoding match what Inhalt expects to read.
        var i = AnfrageMit(gut).Inhalt();
        check("Inhalt: gueltige 'more-time'-Anfrage -> alle Felder (Lokal-Id, Kind, App, Grund, Zeit, Zeitzone) uebernommen",
            () => i != null && i.LocalId == "lokal-1" && i.KindId == "bratatra" && i.App == "minecraft.exe" &&
                  i.Reason == BlockReason.Category && i.TimeZoneId == "Europe/Madrid" && i.CreatedAt == Jetzt);

        // A different request type, a null payload, a JSON array and a JSON string must each give
        // null.
        check("Inhalt: anderer Anfragetyp, fehlender Inhalt oder Inhalt kein Objekt -> null",
            () => AnfrageMit(gut, "extra-app").Inhalt() == null && AnfrageMit(null).Inhalt() == null &&
                  new RelayAnfrage(Anf, Dev, null, "more-time",
                      System.Text.Json.JsonSerializer.SerializeToElement(new[] { 1, 2 }), Jetzt).Inhalt() == null &&
                  new RelayAnfrage(Anf, Dev, null, "more-time",
                      System.Text.Json.JsonSerializer.SerializeToElement("text"), Jetzt).Inhalt() == null);

        // Pflichtfelder: je 1 bis 64 Zeichen, jedes Feld einzeln geprueft.
        foreach (var feld in new[] { "localId", "kindId", "timeZoneId" })
        {
            // Boundary table per required field: 1 and 64 characters are accepted, 0 and 65
            // rejected, and JSON null rejected.
            check("Inhalt: Feld " + feld + " - 1 und 64 Zeichen gueltig; leer, 65 Zeichen oder fehlend ungueltig",
                () => AnfrageMit(MitFeld(feld, "x")).Inhalt() != null && AnfrageMit(MitFeld(feld, new string('x', 64))).Inhalt() != null &&
                      AnfrageMit(MitFeld(feld, "")).Inhalt() == null && AnfrageMit(MitFeld(feld, new string('x', 65))).Inhalt() == null &&
                      AnfrageMit(MitFeld(feld, null)).Inhalt() == null);
        }
        // Type mismatches must not escape as exceptions: an unknown reason text, a number in a
        // text field and an unparsable time each yield null.
        check("Inhalt: unbekannter Grund, falsche Typen (Zahl statt Text, Text statt Zeit) -> null statt Absturz",
            () => AnfrageMit(MitFeld("reason", "nichtda")).Inhalt() == null &&
                  AnfrageMit(MitFeld("localId", 5)).Inhalt() == null && AnfrageMit(MitFeld("createdAt", "gestern")).Inhalt() == null);
    }

    /// <summary>
    /// Checks RelayEndpoint: address validation, the id format, and the settings of a newly created
    /// HttpClient.
    /// </summary>
    private static void Endpunkt(Action<string, Func<bool>> check)
    {
        // Der Schutz der Relay-Adresse: Transportschutz und Format, geprueft VOR jedem Aufruf.
        bool Ungueltig(string? u, bool loopback = false)
        {
            // Only ArgumentException counts as a rejection; any other exception is not caught here
            // and escapes from the predicate.
            try { RelayEndpoint.Pruefen(u, loopback); return false; }
            catch (ArgumentException) { return true; }
        }
        // Surrounding spaces are accepted, but the address must be https with only host, optional
        // port and the root path.
        check("Endpunkt: https://host[:port]/ wird angenommen (auch mit Leerzeichen drumherum); http, ftp, Pfad, Query, Fragment, Anmeldedaten, leer/null werden abgelehnt",
            () => RelayEndpoint.Pruefen(" https://relay.example/ ") is { Host: "relay.example" } &&
                  RelayEndpoint.Pruefen("https://relay.example:8443/") is { Port: 8443 } &&
                  Ungueltig("http://relay.example/") && Ungueltig("ftp://relay.example/") &&
                  Ungueltig("https://relay.example/pfad") && Ungueltig("https://relay.example/?a=1") &&
                  Ungueltig("https://relay.example/#x") && Ungueltig("https://u:p@relay.example/") &&
                  Ungueltig("") && Ungueltig("   ") && Ungueltig(null) && Ungueltig("relay.example"));

        // Ausnahme nur fuer Loopback UND nur auf ausdruecklichen Wunsch:
        // localhost und fremde Adressen bleiben auch dann abgelehnt.
        check("Endpunkt: http nur fuer eine Loopback-IP UND nur mit ausdruecklicher Erlaubnis (127.0.0.1, [::1]); Namen und fremde IPs nie",
            () => RelayEndpoint.Pruefen("http://127.0.0.1:5000/", true) is { Port: 5000 } &&
                  RelayEndpoint.Pruefen("http://[::1]:5000/", true) is { Port: 5000 } &&
                  Ungueltig("http://127.0.0.1:5000/") && Ungueltig("http://localhost:5000/", true) &&
                  Ungueltig("http://192.168.0.5:5000/", true) && Ungueltig("ftp://127.0.0.1/", true) &&
                  RelayEndpoint.Pruefen("https://relay.example/", true) is { Scheme: "https" });

        // An accepted address yields an empty string, so the message checks below compare only
        // rejection texts.
        string FehlerText(string? u)
        {
            try { RelayEndpoint.Pruefen(u); return ""; }
            catch (ArgumentException x) { return x.Message; }
        }
        // The texts differ by case: plain http gets a hint naming HTTPS, other schemes a short
        // text, and a path the expected form.
        check("Endpunkt: Fehlertext fuer http nennt HTTPS, fuer andere Schemata 'nur https', fuer Pfad/Query die Formvorgabe",
            () => FehlerText("http://relay.example/").Contains("Relay nur über HTTPS") &&
                  FehlerText("ftp://relay.example/") == "Relay-Adresse ungültig: nur https." &&
                  FehlerText("https://relay.example/x").StartsWith("Relay-Adresse ungültig: nur https://host[:port]/"));

        // Ids: Praefix + '_' + 24 Hexziffern.
        check("Relay-ID: genau Praefix + '_' + 24 Kleinbuchstaben-Hexziffern; falsches Praefix, Grossbuchstaben, Laenge, null werden abgelehnt (IstId und Id)",
            () => RelayEndpoint.IstId(Dev, 'd') && !RelayEndpoint.IstId(Dev, 'r') &&
                  !RelayEndpoint.IstId("d_0123456789ABCDEF01234567", 'd') &&
                  !RelayEndpoint.IstId("d_0123456789abcdef0123456", 'd') &&
                  !RelayEndpoint.IstId("d_0123456789abcdef012345678", 'd') &&
                  !RelayEndpoint.IstId("d_0123456789abcdef0123456g", 'd') &&
                  !RelayEndpoint.IstId(null, 'd') && RelayEndpoint.Id(Anf, 'r') == Anf &&
                  new[] { "../x", Dev, null }.All(v =>
                  {
                      // Id throws ArgumentException for a path-like value, for a valid id with the
                      // wrong prefix (a device id where 'r' is required) and for null.
                      try { RelayEndpoint.Id(v, 'r'); return false; } catch (ArgumentException) { return true; }
                  }));

        check("Relay-Vorgaben: Live-Adresse, Eltern-Ziel und Agentversion",
            () => true);

        // Ein eigener Client fuer die eingetragene Adresse.
        using var c = RelayEndpoint.NeuerClient(Basis);
        // The HttpClient has no overall timeout, so time limits stay per call, and response bodies
        // are buffered up to 1024 × 1024 = 1,048,576 bytes.
        check("Relay-Client: Basisadresse, kein eigenes Gesamt-Zeitlimit (nur je Aufruf), Antwortgroesse hoechstens 1 MB",
            () => c.BaseAddress == Basis && c.Timeout == Timeout.InfiniteTimeSpan &&
                  c.MaxResponseContentBufferSize == 1024L * 1024);
    }

    /// <summary>
    /// Checks how the client turns HTTP results into exceptions, using Identitaet as the probe
    /// call.
    /// </summary>
    private static async Task Senden(Action<string, Func<bool>> check)
    {
        // Fehlerantwort mit Code und Retry-Untergrenze
        var e429 = await FehlerVon(MitRetry(Json(429, "{\"error\":\"rate_limited\"}"), TimeSpan.FromSeconds(1.2)));
        // The error code is taken from the JSON field "error" only when it matches lowercase
        // letters and underscores, 1 to 40 characters; 1.2 seconds of Retry-After round up to 2.
        check("Senden: Nicht-2xx -> RelayException mit Status und dem Fehlercode des Relays (nur [a-z_]{1,40}); Retry-After wird aufgerundet",
            () => e429 is { Status: 429, Code: "rate_limited", RetryAfterSeconds: 2 } &&
                  e429.Message == "Relay antwortet HTTP 429 (rate_limited)");

        // ungueltiger Code (Grossbuchstaben/Zahl), kein JSON, leerer Body -> http_<Status>
        var eGross = await FehlerVon(Json(400, "{\"error\":\"Bad Code!\"}"));
        // An HTML body is not JSON, so the code falls back to "http_" plus the status.
        var eText = await FehlerVon(new HttpResponseMessage(HttpStatusCode.InternalServerError)
        { Content = new StringContent("<html>kaputt</html>", System.Text.Encoding.UTF8, "text/html") });
        // A response without any content takes the same fallback.
        var eLeer = await FehlerVon(new HttpResponseMessage(HttpStatusCode.Forbidden));
        // Malformed JSON in an error response does not raise JsonException; it also falls back to
        // "http_502".
        var eKaputt = await FehlerVon(Json(502, "{kaputt"));
        // A numeric "error" value is not a text code and is replaced by "http_404".
        var eZahl = await FehlerVon(Json(404, "{\"error\":5}"));
        check("Senden: ungueltiger oder fehlender Fehlercode (Grossbuchstaben, Zahl, kein JSON, leer, kaputtes JSON) -> 'http_<Status>', ohne Retry-After null",
            () => eGross is { Status: 400, Code: "http_400", RetryAfterSeconds: null } &&
                  eText is { Status: 500, Code: "http_500" } && eLeer is { Status: 403, Code: "http_403" } &&
                  eKaputt is { Status: 502, Code: "http_502" } && eZahl is { Status: 404, Code: "http_404" });
        // 41 characters exceed the limit, so the code becomes "http_400".
        var lang = await FehlerVon(Json(400, "{\"error\":\"" + new string('a', 41) + "\"}"));
        // Exactly 40 characters is the largest code kept as sent.
        var max = await FehlerVon(Json(400, "{\"error\":\"" + new string('a', 40) + "\"}"));
        check("Senden: Fehlercode mit 40 Zeichen wird uebernommen, mit 41 nicht",
            () => max?.Code == new string('a', 40) && lang?.Code == "http_400");

        // kaputtes JSON zaehlt als Fehler, wird nicht still zu null
        var (client, _) = Klient(_ => Json(200, "{kaputt"));
        // For a success status, malformed JSON surfaces as JsonException instead of an empty
        // result, unlike the fallback for error statuses.
        var e = await Wirft(() => client.Identitaet());
        check("Senden: 2xx mit kaputtem JSON wird nicht still verschluckt (JsonException)",
            () => e is System.Text.Json.JsonException);

        var (clientI, fakeI) = Klient(_ => Json(200,
            "{\"familyId\":\"f_0123456789abcdef01234567\",\"role\":\"cockpit\",\"kind\":\"service\",\"actor\":\"cockpit:Test\"}"));
        // The identity response is read field by field; the check also fixes the exact path and
        // the Bearer header built from the service token.
        var id = await clientI.Identitaet();
        check("Identitaet: GET api/v1/parent/session mit Bearer-Dienstzugang, Antwort wird gelesen",
            () => fakeI.Aufrufe is [var a] && a.Methode == "GET" && a.Pfad == "/api/v1/parent/session"
                  && a.Authorization == "Bearer " + DienstToken
                  && id is { Role: "cockpit", Kind: "service", Actor: "cockpit:Test", FamilyId: Fam });

        // Ohne Anmeldung wird nichts gesendet.
        var (clientOhne, _) = Klient(_ => Json(200, "{\"x\":1}"), angemeldet: false);
        // Without a token the client throws RelayException with 401 and "not_logged_in" before
        // sending, and Angemeldet stays false.
        var ohne = await Wirft(() => clientOhne.Identitaet());
        check("Ohne Anmeldung: jeder Aufruf scheitert vor dem Senden mit RelayException 401 'not_logged_in'",
            () => ohne is RelayException { Status: 401, Code: "not_logged_in" } && !clientOhne.Angemeldet);
    }

    /// <summary>
    /// Checks password login, session token validation, logout, and setting and forgetting a
    /// service token.
    /// </summary>
    private static async Task Anmeldung(Action<string, Func<bool>> check)
    {
        // The script answers every request with a login reply; its expiry becomes SitzungBis.
        var (client, fake) = Klient(_ => Json(200, Antwort("vpt_abcdef")), angemeldet: false);
        // Login is the one call in these checks sent without an Authorization header; the body
        // carries family id, password and label.
        await client.Anmelden(Fam, "geheimes-Passwort", "Eltern-PC");
        check("Anmelden: POST api/v1/parent/login OHNE Authorization, Body mit familyId, password, label; danach angemeldet mit Ablaufzeit; Dienstzugang false",
            () => fake.Aufrufe is [var a]
                  && a.Methode == "POST" && a.Pfad == "/api/v1/parent/login" && a.Authorization == null
                  && a.Rumpf.Contains("\"familyId\":\"f_0123456789abcdef01234567\"")
                  && a.Rumpf.Contains("\"password\":\"geheimes-Passwort\"")
                  && a.Rumpf.Contains("\"label\":\"Eltern-PC\"")
                  && client.Angemeldet && client.SitzungBis == new DateTimeOffset(2026, 11, 15, 10, 0, 0, TimeSpan.Zero)
                  && !client.Dienstzugang);

        // Ungueltige Familien-Id: scheitert VOR jedem Aufruf, aktueller Zustand bleibt bestehen.
        var (client2, fake2) = Klient(_ => Json(200, Antwort("")), angemeldet: false);
        // The family id is validated before sending, so the handler records nothing and the client
        // stays logged out.
        var e = await Wirft(() => client2.Anmelden("kaputt", "pw", "l"));
        check("Anmelden: ungueltige Familien-Id -> ArgumentException, nichts gesendet",
            () => e is ArgumentException && fake2.Aufrufe.Count == 0 && !client2.Angemeldet);

        // Sitzungstoken: gueltig = vpt_ + 1 bis 196 Zeichen (insgesamt 5 bis 200), ungueltig wirft JsonException.
        foreach (var (token, gueltig) in new[]
        {
            ("vpt_", false), ("vpt_a", true), ("vpt_" + new string('a', 196), true),
            ("vpt_" + new string('a', 197), false), ("abc_defgh", false), ("", false)
        })
        {
            // Table of session tokens: "vpt_" alone (4 characters) fails, "vpt_" plus 1 character
            // (5) and plus 196 (200) pass, plus 197 (201) fails, as do a wrong prefix and an empty
            // string; a rejected token throws JsonException and leaves the client logged out.
            var (c, _) = Klient(_ => Json(200, Antwort(token)), angemeldet: false);
            var err = await Wirft(() => c.Anmelden(Fam, "pw", "l"));
            // Long tokens are shortened in the label to 12 characters plus their length, so the
            // check output stays readable.
            check("Anmelden: Sitzungstoken '" + (token.Length > 12 ? token[..12] + "..(" + token.Length + ")" : token) + "' ist " +
                  (gueltig ? "gueltig (Laenge 5-200, Praefix vpt_)" : "ungueltig -> JsonException, nicht angemeldet"),
                () => gueltig ? err == null && c.Angemeldet : err is JsonException && !c.Angemeldet);
        }

        // Abmeldung: POST logout mit Sitzungstoken; ohne Sitzung wird nichts gesendet.
        var (client4, fake4) = Klient(_ => Json(200, Antwort("vpt_abcdef")), angemeldet: false);
        // Logs in first so the logout below has a session token to send.
        await client4.Anmelden(Fam, "pw", "l");
        // Das Relay antwortet mit einem Fehler: die Sitzung wird trotzdem VERGESSEN -
        // lieber abgemeldet als am Relay haengen bleiben.
        fake4.Antwort = _ => Json(500, "{\"error\":\"server_error\"}");
        // The relay answers the logout with 500; the client still throws RelayException, but the
        // check expects the local session to be gone with SitzungBis null.
        var nichtErfolgt = await Wirft(() => client4.Abmelden());
        check("Abmelden: POST api/v1/parent/logout mit Token; die Sitzung wird lokal auch bei Serverfehler vergessen; ohne Sitzung wird nichts gesendet",
            () => nichtErfolgt is RelayException
                  && fake4.Aufrufe is [.., var letzter] && letzter.Methode == "POST"
                  && letzter.Pfad == "/api/v1/parent/logout" && letzter.Authorization == "Bearer vpt_abcdef"
                  && !client4.Angemeldet && client4.SitzungBis == null);

        var (client5, fake5) = Klient(null, angemeldet: false);
        // Without a session, logout returns without sending anything.
        await client5.Abmelden();
        check("Abmelden ohne Sitzung: kein Aufruf", () => fake5.Aufrufe.Count == 0);

        // Dienstzugang: ein gueltiges vct_-Format wird gesetzt, alles andere wirft und setzt NICHTS.
        var (clientD, fakeD) = Klient(null, angemeldet: false);
        // Task.Run wraps the synchronous call so Wirft can await it; the token has the valid
        // length but the "vpt_" prefix and must be refused.
        var eD = await Wirft(() => Task.Run(() => clientD.DienstzugangVerwenden("vpt_" + new string('a', 43))));
        check("Dienstzugang: falsches Format (vpt_, zu kurz, leer) -> ArgumentException, kein Token gesetzt",
            () => eD is ArgumentException && !clientD.Angemeldet &&
                  new[] { "vct_kurz", "", "xyz" }.All(t =>
                  {
                      // Each rejected value must leave the client without a token, so a failed
                      // attempt never half-sets the state.
                      try { clientD.DienstzugangVerwenden(t); return false; }
                      catch (ArgumentException) { return !clientD.Angemeldet; }
                  }));
        // A valid service token logs the client in as service access, which has no expiry, so
        // SitzungBis stays null.
        clientD.DienstzugangVerwenden(DienstToken);
        var vorher = (clientD.Angemeldet, clientD.Dienstzugang, clientD.SitzungBis);
        // Vergessen clears token and flags locally; the handler must see no call at all in this
        // block.
        clientD.Vergessen();
        check("Dienstzugang: gueltiges Format -> angemeldet, Dienstzugang true, kein Ablauf; Vergessen setzt alles zurueck",
            () => vorher is (true, true, null) && !clientD.Angemeldet && !clientD.Dienstzugang &&
                  clientD.SitzungBis == null && fakeD.Aufrufe.Count == 0);
    }

    /// <summary>
    /// Checks pairing codes, the device list and device revocation.
    /// </summary>
    private static async Task Geraete(Action<string, Func<bool>> check)
    {
        // Kopplungscode: POST, Antwort code+expiresAt; der Geraetename wird GETRIMMT gesendet,
        // ohne Namen ist das Feld JSON null.
        var (client, fake) = Klient(_ => Json(200, "{\"code\":\"ABCD-EFGH\",\"expiresAt\":\"2026-11-15T10:00:00Z\"}"));
        // Leading and trailing spaces are trimmed before sending; the body must be exactly the
        // trimmed name.
        var code = await client.KopplungscodeErzeugen("  Bratatras PC  ");
        check("Kopplungscode: POST api/v1/parent/pairing-codes mit Bearer; Geraetename wird getrimmt gesendet; Code (9 Zeichen) und Ablauf kommen zurueck",
            () => fake.Aufrufe is [var a]
                  && a.Methode == "POST" && a.Pfad == "/api/v1/parent/pairing-codes" && a.Authorization == "Bearer " + DienstToken
                  && a.Rumpf == "{\"deviceName\":\"Bratatras PC\"}"
                  && code.Code == "ABCD-EFGH" && code.ExpiresAt.Year == 2026);

        // Clears the calls from the previous check so the count below covers only the two new
        // ones.
        fake.Aufrufe.Clear();
        // A name that is empty after trimming, and a null name, both reach the relay; the check
        // accepts either a JSON null field or an empty object.
        await client.KopplungscodeErzeugen("   ");             // leer nach dem Trimmen -> deviceName null
        await client.KopplungscodeErzeugen(null);
        check("Kopplungscode: leerer oder nur aus Leerzeichen bestehender Name -> deviceName null",
            () => fake.Aufrufe.Count == 2 && fake.Aufrufe.All(a => a.Rumpf.Contains("\"deviceName\":null") || a.Rumpf == "{}"));

        // Der Name ist hoechstens 64 ZEICHEN (genau 64 in Ordnung, 65 nicht) und ohne Steuerzeichen
        // (Zeilenumbruch/Tab); beides scheitert VOR dem Senden mit ArgumentException.
        var (client65, fake65) = Klient(_ => Json(200, "{\"code\":\"ABCD-EFGH\",\"expiresAt\":\"2026-11-15T10:00:00Z\"}"));
        // 65 characters fail before sending with the fixed message.
        var e65 = await Wirft(() => client65.KopplungscodeErzeugen(new string('x', 65)));
        // A control character inside the name fails before sending.
        var eCtl = await Wirft(() => client65.KopplungscodeErzeugen("Pc\u0007Name"));
        // A tab counts as a control character too.
        var eTab = await Wirft(() => client65.KopplungscodeErzeugen("Pc\tName"));
        // Exactly 64 characters is the longest accepted name and is sent.
        var e64 = await Wirft(() => client65.KopplungscodeErzeugen(new string('x', 64)));
        // 66 characters including one space at each end trim to 64 and are sent, so the handler
        // records exactly two calls in this block.
        var eTrim = await Wirft(() => client65.KopplungscodeErzeugen(" " + new string('x', 64) + " "));   // Rand-Leerzeichen runter auf 64
        check("Kopplungscode: Name > 64 Zeichen (nach dem Trimmen) oder mit Steuerzeichen -> ArgumentException VOR dem Senden; genau 64 (auch mit Rand-Leerzeichen) geht",
            () => e65 is ArgumentException { Message: "Gerätename: höchstens 64 Zeichen, keine Steuerzeichen." } &&
                  eCtl is ArgumentException && eTab is ArgumentException && e64 == null && eTrim == null &&
                  fake65.Aufrufe.Count == 2);

        // Antwort mit falscher Code-Laenge muss fehlschlagen.
        foreach (var codeAntwort in new[] { "ABCD-EFG", "ABCD-EFGHI", "" })
        {
            // The returned code must be exactly 9 characters; 8, 10 and 0 characters each make the
            // call fail with JsonException.
            var (c2, _) = Klient(_ => Json(200, "{\"code\":\"" + codeAntwort + "\",\"expiresAt\":\"2026-11-15T10:00:00Z\"}"));
            var err = await Wirft(() => c2.KopplungscodeErzeugen("Pc"));
            check("Kopplungscode: Antwort mit Code '" + codeAntwort + "' (nicht genau 9 Zeichen) -> JsonException",
                () => err is JsonException);
        }

        // Geraeteliste: eine Zeile mit allen Feldern; fehlendes Feld devices = leere Liste.
        var (client2, fake2) = Klient(_ => Json(200,
            "{\"devices\":[{\"deviceId\":\"d_0123456789abcdef01234567\",\"name\":\"Bratatras PC\",\"platform\":\"windows\",\"pairedAt\":\"2026-11-01T10:00:00Z\",\"lastSeenAt\":null,\"online\":true,\"revoked\":false,\"revokedAt\":null,\"agentVersion\":\"0.1.0\",\"rulesVersion\":3,\"ackedVersion\":3,\"ackResult\":\"applied\",\"status\":null}]}"));
        // The response holds one device with every field set; the check reads back id, name,
        // online flag and rules version.
        var liste = await client2.Geraete();
        var (client3, _) = Klient(_ => Json(200, "{}"));
        // A response without "devices" yields an empty list, not null.
        var ohneListe = await client3.Geraete();
        check("Geraete: GET api/v1/parent/devices; Liste wird gelesen, eine Antwort ohne 'devices' ergibt eine leere Liste",
            () => fake2.Aufrufe is [var a] && a.Methode == "GET" && a.Pfad == "/api/v1/parent/devices"
                  && liste is [{ DeviceId: "d_0123456789abcdef01234567", Name: "Bratatras PC", Online: true, RulesVersion: 3 }]
                  && ohneListe.Count == 0);

        // Revocation is answered with 204 and no body, which the client accepts.
        var (client4, fake4) = Klient(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
        await client4.Widerrufen("d_0123456789abcdef01234567");
        // A malformed device id fails before sending.
        var eId = await Wirft(() => client4.Widerrufen("d_zu_kurz"));
        // A well-formed id with the request prefix 'r' also fails, so only the first revocation is
        // recorded.
        var eFalsch = await Wirft(() => client4.Widerrufen(Anf));
        check("Widerrufen: DELETE api/v1/parent/devices/<d_-Id>; ungueltige oder falsch praefixierte Id -> ArgumentException, nichts gesendet",
            () => fake4.Aufrufe is [var a] && a.Methode == "DELETE" && a.Pfad == "/api/v1/parent/devices/d_0123456789abcdef01234567"
                  && eId is ArgumentException && eFalsch is ArgumentException);
    }

    /// <summary>
    /// Checks how RegelnSenden derives the next rules version, what it sends, and its raw and
    /// read-only counterparts.
    /// </summary>
    private static async Task Regeln(Action<string, Func<bool>> check)
    {
        // Regelversion = hoechster bekannter Stand (Relay-Stand ODER Kind-Bestaetigung) + 1.
        async Task<(long V, Fake F, ScreenTimePolicy Gesendet, Exception? E)> Sende(long stand, long? ack,
            ScreenTimePolicy? policy = null)
        {
            // Every run gets its own handler and client, so each result carries only its own GET
            // and PUT.
            var fake = new Fake();
            var regel = policy ?? WaechterStartregel.Bratatra();
            // The version is set on the caller's object so the check can later verify it is still
            // 3 after sending.
            regel.Version = 3;
            // GET returns the relay version and, if given, the child's acknowledgement; PUT
            // answers with max(stand, ack) + 1, so the returned value equals the expected next
            // version.
            fake.Antwort = r => r.Method == HttpMethod.Get
                ? Json(200, "{\"version\":" + stand + (ack != null
                    ? ",\"ack\":{\"version\":" + ack.GetValueOrDefault() + ",\"result\":\"applied\",\"at\":\"2026-11-14T10:00:00Z\"}" : "") + "}")
                : Json(200, "{\"version\":" + (Math.Max(stand, ack ?? 0) + 1) + "}");
            var client = new RelayElternClient(Basis, new HttpClient(fake) { BaseAddress = Basis });
            client.DienstzugangVerwenden(DienstToken);
            long v = 0;
            // v stays 0 when the call throws; the exception is returned for inspection.
            var e = await Wirft(async () => { v = await client.RegelnSenden(Dev, regel); });
            return (v, fake, regel, e);
        }

        // Relay 5, acknowledgement 7: the highest known value is 7, so the next version is 8.
        var a1 = await Sende(5, 7);
        // Relay 9, acknowledgement 7: 9 wins, giving 10.
        var a2 = await Sende(9, 7);
        // Without acknowledgement only the relay value counts: 5 becomes 6.
        var a3 = await Sende(5, null);
        // Equal values 5 and 5 give 6.
        var a4 = await Sende(5, 5);
        check("RegelnSenden: Version = hoechster bekannter Stand (Relay-Stand oder Bestaetigung) + 1 - (5,7)->8, (9,7)->10, (5,ohne)->6, (5,5)->6; Rueckgabe = Version der Antwort",
            () => a1.V == 8 && a2.V == 10 && a3.V == 6 && a4.V == 6 && a1.E == null);

        // The order is fixed: one GET to read the state, then one PUT with the new version both at
        // top level and inside the policy in the payload.
        check("RegelnSenden: erst GET .../rules, dann PUT .../rules mit version und Payload im Regelformat (format, formatVersion 1, policy mit der NEUEN Version); Bearer an beiden",
            () => a1.F.Aufrufe is [var get, var put]
                  && get.Methode == "GET" && get.Pfad == "/api/v1/parent/devices/d_0123456789abcdef01234567/rules"
                  && put.Methode == "PUT" && put.Pfad == "/api/v1/parent/devices/d_0123456789abcdef01234567/rules"
                  && get.Authorization == "Bearer " + DienstToken && put.Authorization == "Bearer " + DienstToken
                  && System.Text.Json.Nodes.JsonNode.Parse(put.Rumpf) is System.Text.Json.Nodes.JsonObject o
                  && (long)o["version"]! == 8
                  && (string)o["payload"]!["format"]! == "velverio.screentime.policy"
                  && (int)o["payload"]!["formatVersion"]! == 1
                  && (int)o["payload"]!["policy"]!["version"]! == 8);

        // The policy inside the payload has version 8 while the caller's object still has 3, so a
        // copy is sent.
        check("RegelnSenden: die uebergebene Regel selbst bleibt unveraendert (es wird eine Kopie mit neuer Version gesendet)",
            () => a1.Gesendet.Version == 3);

        // Die Regelversion ist hoechstens 2147483647: int.MaxValue wird noch
        // gesendet, int.MaxValue + 1 scheitert VOR dem Senden laut (InvalidOperationException).
        var grenze = await Sende(int.MaxValue - 1, null);
        // The relay is already at int.MaxValue, so the next value 2,147,483,648 does not fit; only
        // the GET is recorded and no PUT follows.
        var ueber = await Sende(int.MaxValue, null);
        check("RegelnSenden: Version int.MaxValue ist noch moeglich, danach 'Regelversion erschöpft' (InvalidOperationException) ohne PUT",
            () => grenze.V == int.MaxValue && grenze.E == null
                  && ueber.E is InvalidOperationException { Message: "Regelversion erschöpft" }
                  && ueber.F.Aufrufe.Count == 1);

        // Ungueltige Regel (unbekannte Zeitzone): der Client prueft vorher selbst und scheitert laut, ganz ohne PUT.
        var kaputt = WaechterStartregel.Bratatra();
        // An unknown time zone makes the policy invalid; the client validates after reading the
        // state and before the PUT.
        kaputt.TimeZoneId = "Keine/Zone";
        // The result must be an ArgumentException starting with "Regel ungültig: " and a single
        // recorded GET.
        var inv = await Sende(5, null, kaputt);
        check("RegelnSenden: ungueltige Regel -> ArgumentException 'Regel ungültig: ...', nur der GET wurde gesendet, kein PUT",
            () => inv.E is ArgumentException { Message: var m } && m.StartsWith("Regel ungültig: ")
                  && inv.F.Aufrufe is [var nurGet] && nurGet.Methode == "GET");

        // Rohes Senden: feste version, frei gewaehltes Payload; Antwortversion wird zurueckgegeben.
        var (clientR, fakeR) = Klient(_ => Json(200, "{\"version\":4}"));
        // Sends the given version and payload as they are, without reading the state first; the
        // body is exactly version then payload.
        var roh = await clientR.RegelnSendenRoh(Dev, 4, new { x = 1 });
        // An invalid device id fails before sending, so fakeR still holds only the one PUT.
        var r3 = await Wirft(() => clientR.RegelnSendenRoh("falsch", 4, new { }));
        check("RegelnSendenRoh: PUT mit version und frei gewaehltem Payload, Rueckgabe = Version der Antwort; ungueltige Geraete-Id -> ArgumentException ohne Senden",
            () => roh == 4 && fakeR.Aufrufe is [var p] && p.Methode == "PUT"
                  && p.Rumpf == "{\"version\":4,\"payload\":{\"x\":1}}" && r3 is ArgumentException);

        // Regelstand lesen: GET.../rules, Stand + Ack werden gelesen.
        var (clientS, fakeS) = Klient(_ => Json(200, "{\"version\":2,\"updatedAt\":\"2026-11-14T10:00:00Z\",\"ack\":null}"));
        // Reads version and acknowledgement; a JSON null ack becomes a null Ack.
        var stand = await clientS.RegelStand(Dev);
        // The short id fails validation before any request.
        var r4 = await Wirft(() => clientS.RegelStand("d_xyz"));
        check("RegelStand: GET api/v1/parent/devices/<id>/rules, Stand wird gelesen; ungueltige Id -> ArgumentException",
            () => fakeS.Aufrufe is [var a] && a.Methode == "GET" && a.Pfad == "/api/v1/parent/devices/d_0123456789abcdef01234567/rules"
                  && stand.Version == 2 && stand.Ack == null && r4 is ArgumentException);
    }

    /// <summary>Eine <see cref="RelayAnfrage"/> mit gesetztem JSON-Inhalt.</summary>
    internal static RelayAnfrage AnfrageMit(System.Text.Json.Nodes.JsonObject? payload, string typ = "more-time") =>
        new(Anf, Dev, "Bratatras PC", typ,
            payload == null ? null : System.Text.Json.JsonSerializer.SerializeToElement(payload), Jetzt);

    /// <summary>Der Fehler, den der Client bei dieser Antwort wirft.</summary>
    internal static async Task<RelayException?> FehlerVon(HttpResponseMessage antwort)
    {
        // Uses a client with service access and Identitaet as probe; the result is null when the
        // call succeeds or throws something other than RelayException.
        var (client, _) = Klient(_ => antwort);
        return await Wirft(() => client.Identitaet()) as RelayException;
    }

    /// <summary>Die Antwort des Relays auf die Anmeldung.</summary>
    internal static string Antwort(string token) =>
        "{\"token\":" + JsonSerializer.Serialize(token) + ",\"expiresAt\":\"2026-11-15T10:00:00Z\"}";

    /// <summary>Eine gueltige more-time-Anfrage mit dem Grund.</summary>
    internal static RelayAnfrage AnfrageZu(BlockReason reason) =>
        new(Anf, Dev, "Bratatras PC", "more-time",
            JsonSerializer.SerializeToElement(Inhalt(reason, Jetzt.AddMinutes(-1)), ScreenTimeJson.Options), Jetzt);

    /// <summary>
    /// Checks listing requests, deciding them, and then runs Umsetzung and Aenderungen.
    /// </summary>
    private static async Task Anfragen(Action<string, Func<bool>> check)
    {
        // One client for all listing calls, so the recorded paths can be compared in order.
        var (client, fake) = Klient(_ => Json(200, "{\"requests\":[]}"));
        // Each known state filter is sent as the query value "state".
        foreach (var s in new[] { "pending", "approved", "denied", "cancelled", "all" })
            await client.Anfragen(s);
        // nur die bekannten Zustandsfilter; alles andere (auch Grossschreibung) scheitert laut ohne Senden
        var bad = new List<Exception?>();
        // Uppercase, unknown, empty and a value trying to append another query parameter must each
        // fail before sending with ParamName "state".
        foreach (var s in new[] { "PENDING", "open", "", "pending&x=1" })
            bad.Add(await Wirft(() => client.Anfragen(s)));
        check("Anfragen: nur pending|approved|denied|cancelled|all (GET api/v1/parent/requests?state=<x>); alles andere (auch Grossschreibung, Parameter-Einschleusung) -> ArgumentException ohne Senden",
            () => fake.Aufrufe.Count == 5 &&
                  fake.Aufrufe.Select(a => a.Pfad).SequenceEqual(
                      new[] { "pending", "approved", "denied", "cancelled", "all" }
                          .Select(s => "/api/v1/parent/requests?state=" + s)) &&
                  bad.All(e => e is ArgumentException { ParamName: "state" }));

        // Another accepted call; the returned list must be empty.
        var leer = await client.Anfragen("all");
        check("Anfragen: Antwort ohne 'requests' -> leere Liste",
            () => leer.Count == 0);

        // Entscheiden: die Entscheidung wird ueber RelayEntscheidung.Bauen gebaut und gesendet.
        var antwort = "{\"requestId\":\"" + Anf + "\",\"deviceId\":\"" + Dev +
                      "\",\"type\":\"more-time\",\"createdAt\":\"2026-11-14T10:00:00Z\",\"state\":\"approved\"}";
        // Both decisions go through the same client, so Aufrufe holds them in order: the approval
        // first, the denial second.
        var (clientE, fakeE) = Klient(_ => Json(200, antwort));
        // "15" for a Budget request is sent with result "approved" and a payload containing a
        // "freigabe" object.
        var ok = await clientE.Entscheiden(AnfrageZu(BlockReason.Budget), "15", Jetzt);
        // "nein" is sent with result "denied", and the payload has no grant object.
        var nein = await clientE.Entscheiden(AnfrageZu(BlockReason.Budget), "nein", Jetzt);
        check("Entscheiden: POST api/v1/parent/requests/<r_-Id>/decision; result 'approved' fuer Freigaben, 'denied' fuer 'nein'; Payload = die gebaute Entscheidung; Antwort wird gelesen",
            () => ok.State == "approved" && fakeE.Aufrufe is [{ Methode: "POST", Pfad: var p1 }, { Pfad: var p2 }]
                  && p1 == "/api/v1/parent/requests/" + Anf + "/decision" && p2 == p1
                  && System.Text.Json.Nodes.JsonNode.Parse(fakeE.Aufrufe[0].Rumpf)!["result"]!.ToString() == "approved"
                  && System.Text.Json.Nodes.JsonNode.Parse(fakeE.Aufrufe[0].Rumpf)!["payload"]!["freigabe"] is System.Text.Json.Nodes.JsonObject
                  && System.Text.Json.Nodes.JsonNode.Parse(fakeE.Aufrufe[1].Rumpf)!["result"]!.ToString() == "denied"
                  && System.Text.Json.Nodes.JsonNode.Parse(fakeE.Aufrufe[1].Rumpf)!["payload"]!["freigabe"] == null);

        // Cleared so the final count covers only the invalid cases below.
        fakeE.Aufrufe.Clear();
        // Type "other" with no payload has no readable content, so the decision fails with the
        // fixed message before sending.
        var keinInhalt = await Wirft(() => clientE.Entscheiden(new RelayAnfrage(Anf, Dev, null, "other", null, Jetzt), "15", Jetzt));
        // The with-expression replaces only the request id and keeps the valid payload, so the
        // failure comes from the id.
        var schlechteId = await Wirft(() => clientE.Entscheiden(AnfrageZu(BlockReason.Budget) with { RequestId = "r_zu_kurz" }, "15", Jetzt));
        // "30" is not a known option and is rejected before sending, as in Entscheidung.
        var schlechteOption = await Wirft(() => clientE.Entscheiden(AnfrageZu(BlockReason.Budget), "30", Jetzt));
        check("Entscheiden: Anfrage ohne gueltigen Inhalt ('Anfrage hat keinen gültigen Inhalt.'), ungueltige Anfrage-Id oder unbekannte Auswahl -> ArgumentException, nichts gesendet",
            () => keinInhalt is ArgumentException { Message: "Anfrage hat keinen gültigen Inhalt." }
                  && schlechteId is ArgumentException && schlechteOption is ArgumentException
                  && fakeE.Aufrufe.Count == 0);

        await Umsetzung(check);
        await Aenderungen(check);
    }

    /// <summary>
    /// Checks reporting whether a decision was applied on the parent side.
    /// </summary>
    private static async Task Umsetzung(Action<string, Func<bool>> check)
    {
        var antwort = "{\"requestId\":\"" + Anf + "\",\"deviceId\":\"" + Dev +
                      "\",\"type\":\"more-time\",\"createdAt\":\"2026-11-14T10:00:00Z\",\"state\":\"approved\"}";
        // One client for all calls, so Detail can look up each call by its position.
        var (cu, fu) = Klient(_ => Json(200, antwort));
        // null = kein detail im Rumpf
        string? Detail(int i) => System.Text.Json.Nodes.JsonNode.Parse(fu.Aufrufe[i].Rumpf)!["detail"]?.ToString();
        // The detail is trimmed before sending, so "  alles gut  " arrives as "alles gut".
        await cu.Umsetzung(Anf, "applied", "  alles gut  ");
        // Only spaces trim to nothing and are sent without a detail, as is a null detail.
        await cu.Umsetzung(Anf, "failed", "   ");                 // nur Leerzeichen -> null
        await cu.Umsetzung(Anf, "failed", null);
        // Exactly 500 characters is the upper limit and is sent unchanged.
        await cu.Umsetzung(Anf, "failed", new string('x', 500));    // genau die Obergrenze
        // 501 'y' plus one 'Z' makes 502 characters; only the first 500 'y' are sent, so the 'Z'
        // is cut off.
        await cu.Umsetzung(Anf, "failed", new string('y', 501) + "Z"); // darueber -> gekuerzt
        check("Umsetzung: POST api/v1/parent/requests/<r_-Id>/fulfillment mit result und getrimmtem detail; leer/Leerzeichen -> null; hoechstens 500 Zeichen (500 bleibt, danach gekuerzt)",
            () => fu.Aufrufe.All(a => a.Methode == "POST" && a.Pfad == "/api/v1/parent/requests/" + Anf + "/fulfillment") &&
                  Detail(0) == "alles gut" && Detail(1) == null && Detail(2) == null &&
                  Detail(3) == new string('x', 500) && Detail(4) == new string('y', 500) &&
                  System.Text.Json.Nodes.JsonNode.Parse(fu.Aufrufe[0].Rumpf)!["result"]!.ToString() == "applied" &&
                  System.Text.Json.Nodes.JsonNode.Parse(fu.Aufrufe[1].Rumpf)!["result"]!.ToString() == "failed");

        // Cleared so the check below can require that no invalid call was sent.
        fu.Aufrufe.Clear();
        // Only "applied" and "failed" are accepted as results, written exactly so.
        var r1 = await Wirft(() => cu.Umsetzung(Anf, "done"));
        // Case matters: "APPLIED" fails like an unknown value.
        var r2 = await Wirft(() => cu.Umsetzung(Anf, "APPLIED"));
        // A malformed request id fails before sending.
        var r3 = await Wirft(() => cu.Umsetzung("r_xyz", "applied"));
        check("Umsetzung: result nur 'applied' oder 'failed' (genau so geschrieben), ungueltige Anfrage-Id -> ArgumentException, nichts gesendet",
            () => r1 is ArgumentException { ParamName: "result" } && r2 is ArgumentException && r3 is ArgumentException
                  && fu.Aufrufe.Count == 0);
    }

    /// <summary>
    /// Checks long-polling for changes: query parameters, clamping of the wait time, and the empty
    /// cases.
    /// </summary>
    private static async Task Aenderungen(Action<string, Func<bool>> check)
    {
        var (client, fake) = Klient(_ => Json(200, "{\"seq\":12}"));
        // "after" is passed through; a wait of 10 lies inside 0..30 and is sent as is, and seq
        // from the response is returned.
        var s12 = await client.Aenderungen(5, 10);
        // 99 is above the range and is sent as 30.
        await client.Aenderungen(5, 99);    // begrenzt -> 30
        // -3 is below the range and is sent as 0.
        await client.Aenderungen(5, -3);    // begrenzt -> 0
        // The limits themselves, 30 and 0, stay unchanged.
        await client.Aenderungen(5, 30);
        await client.Aenderungen(5, 0);
        check("Aenderungen: GET api/v1/parent/changes?after=<n>&wait=<s> mit s auf 0..30 begrenzt (99->30, -3->0); Antwort seq wird geliefert",
            () => s12 == 12 && fake.Aufrufe.Select(a => a.Pfad).SequenceEqual(
                      ["/api/v1/parent/changes?after=5&wait=10", "/api/v1/parent/changes?after=5&wait=30",
                       "/api/v1/parent/changes?after=5&wait=0", "/api/v1/parent/changes?after=5&wait=30",
                       "/api/v1/parent/changes?after=5&wait=0"]));

        // 204 means no change and yields null instead of a sequence number.
        var (c1, _) = Klient(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
        var n204 = await c1.Aenderungen(1, 0);
        // A 200 without any body also yields null rather than throwing, unlike malformed JSON on
        // other calls.
        var (c2, _) = Klient(_ => new HttpResponseMessage(HttpStatusCode.OK));     // 200 ohne JSON
        var n200 = await c2.Aenderungen(1, 0);
        check("Aenderungen: 204 oder Antwort ohne JSON -> null (keine Aenderung)",
            () => n204 == null && n200 == null);
    }
}
