/*
 * Drives an end-to-end check of the website approval chain. A child posts a request through the
 * block page served by the guard, the relay delivers it to a parent client, and a raw parent
 * decision is written. An in-process cockpit web host then applies that decision to a fake
 * provider and reports a fulfillment back. The steps share the paired device g, the fake
 * environment u (whose write counter and rules are compared against snapshots) and the test clock
 * uhr, so they must run in this order. The local helpers at the end close over the HTTP clients,
 * the port and fid, so fid must be assigned before WiederSperren is first called.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FenvaRix;

public static partial class WebsiteTests
{
    /// <summary>
    /// Kette ohne echten Windows-Dienst und ohne AdGuard: ein temporärer
    /// Kestrel-Port mit dem Cockpit darauf, Fake-Backends, ein laufender
    /// Wächter und einzeln angestoßene Zyklen.
    /// Geprüft werden Cockpit-Endpunkte direkt per HttpClient, der
    /// Eltern-Entscheid über den rohen Entscheiden-Weg (damit die Schreibwirkung
    /// vom Cockpit stammt) und Kind-Anfrage/-Status über den Relay-Client.
    /// </summary>
    internal static async Task Websites(TestRelay tr, string root)
    {
        // Every call uses this token, so nothing in the run is ever cancelled.
        var ct = CancellationToken.None;
        using var eltern = new RelayElternClient(tr.Basis);
        // The parent client has to be logged in before pairing, because GeraetKoppeln is handed
        // this client.
        await eltern.Anmelden(tr.Familie, tr.Passwort, "Eltern-Handy (Test)", ct);
        var g = await GeraetKoppeln(tr, eltern, root, "Mias PC", "mia");
        await using var kanal = g.Kanal;
        await using var waechterSperrseite = await WaechterSperrseite.StartenAsync(g.Waechter);

        // Everything before the first '?' becomes the base path for the child helpers'
        // "web/anfrage" and "web/status" calls. If the URL had no '?', IndexOf would return -1 and
        // the range would throw.
        var sperrseite = waechterSperrseite.Url("x.exe");
        var sperrBasis = sperrseite[..sperrseite.IndexOf('?')];
        // Scheme, host and port of the block page, sent later as the Origin header so the child's
        // requests look like they come from the page itself.
        var kindOrigin = new Uri(sperrseite).GetLeftPart(UriPartial.Authority);
        using var kindHttp = new HttpClient();

        using var u = new Umgebung();
        // The relay credentials are read through a delegate each time they are needed, not copied
        // here.
        var api = new VorschauHost.FamilyRelay(tr.Basis, () => (tr.Familie, tr.Passwort), "Testzugang (nur Speicher)");
        // A clock the test can move forward, starting at the current UTC time; step 9 advances it
        // to trigger expiry without waiting.
        var uhr = new BrowseAblaufTestUhr(DateTimeOffset.UtcNow);
        // TimeProvider.System and the test clock uhr are passed side by side; only uhr is advanced
        // later in the run.
        var cw = CockpitWebsite.Erstellen(api, u.Api, Ordner("cockpit-website"), TimeProvider.System, uhr,
            TimeSpan.FromSeconds(1));
        var port = FreierPort();
        var cb = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        // Removing all configuration sources and adding an empty in-memory one keeps settings
        // files and environment variables from changing how the host behaves.
        cb.Configuration.Sources.Clear();
        cb.Configuration.AddInMemoryCollection();
        cb.WebHost.UseUrls($"http://127.0.0.1:{port}");
        cb.Logging.ClearProviders();
        // Services must be registered before Build; Schutz and Map run on the built host but
        // before StartAsync.
        cw.Registrieren(cb.Services);
        await using var cockpitHost = cb.Build();
        // The 403 and 400 responses checked in step 10 are what test this guarding.
        VorschauHost.Schutz(cockpitHost, port, true);
        cw.Map(cockpitHost);
        await cockpitHost.StartAsync();
        // The trailing slash on the base address lets relative paths such as
        // "api/vorschau/websites" resolve from the root.
        using var cockpit = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        // Beide Hosts laufen als gehostete Dienste im Cockpit-Host und melden „Live".
        Check("Kette: Cockpit-Host startet Umsetzung und Ablauf als gehostete Dienste",
            await Bis(async () =>
                await cw.UmsetzungHost.LiesStatus() is { Zustand: "Live" } &&
                await cw.AblaufHost.LiesStatus() is { Zustand: "Live" }, 10000));

        // --- 1) Kind fragt -> Anfrage über die Sperrseite beim Eltern-Client -------
        var a = await KindFragt("https://www.Wikipedia.org/wiki/Delfin", "Referat Delfine");
        // Runs guard cycles until the parent client lists the request as pending.
        var ra = await AnfrageBeiEltern(a.Id);
        Check("Kette: Kind fragt über die Sperrseite, Eltern sehen 'wikipedia.org' mit Grund",
            WebsiteVertrag.AnfrageLesen(ra.Payload) is { Domain: "wikipedia.org", Note: "Referat Delfine", KindId: "mia" }
            && ra.State == "pending");
        // noch passiert nichts: Eltern-Client entscheidet zunächst nie selbst
        Check("Kette: vor der Entscheidung schreibt das Cockpit nichts",
            u.Provider.Writes == 0 && await KindSieht(a.Id) == "wartet");

        // --- 2) Eltern entscheiden 'approved' -> dauerhaft -> EIN PUT --------------
        _ = await eltern.EntscheidenRoh(ra.RequestId, "approved",
            AppEntscheidung(WebsiteVertrag.AnfrageLesen(ra.Payload)!, "dauerhaft", DateTimeOffset.UtcNow, null), ct);
        // Bis polls for up to 20000 ms until a fulfillment exists; Writes == 1 proves the
        // permanent approval needed exactly one write.
        Check("Kette: Cockpit setzt 'dauerhaft' gegen Fake-AdGuard um (1 PUT, eigener Marker) und meldet fulfillment applied",
            await Bis(async () => await Erfuellung(ra.RequestId) is not null, 20000)
            && u.Provider.Writes == 1
            && BrowseDauerhaft.Liste(u.Provider.Settings).SingleOrDefault()?.Domain == "wikipedia.org");

        // The child side only learns of the decision after a guard cycle; before that its status
        // stays unchanged.
        await Zyklus(g); // Kind holt die Freigabe
        Check("Kette: Kind sieht 'freigeschaltet'", await KindSieht(a.Id) == "freigeschaltet");

        // --- 3) Weiterer Durchlauf: doppelte Umsetzung ausgeschlossen --------------
        var schreibzaehl = u.Provider.Writes;
        // An extra explicit pass followed by a 1.5 s pause; the write count must still equal the
        // snapshot, so an already fulfilled request is never applied twice.
        await cw.Umsetzung.Durchlauf(ct);
        await Task.Delay(1500);
        Check("Kette: doppelte Umsetzung ausgeschlossen (weitere Durchläufe, kein zweites PUT)",
            u.Provider.Writes == schreibzaehl);

        // --- 4) Abgelehnt: kein Schreiben, Kind sieht 'abgelehnt' ------------------
        var b = await KindFragt("spiele.example", null);
        var rb = await AnfrageBeiEltern(b.Id);
        _ = await eltern.EntscheidenRoh(rb.RequestId, "denied",
            AppEntscheidung(WebsiteVertrag.AnfrageLesen(rb.Payload)!, "nein", DateTimeOffset.UtcNow, null), ct);
        // A missing write or fulfillment cannot be polled for, so the check waits a fixed 2.5 s
        // before asserting the absence.
        await Zyklus(g);
        await Task.Delay(2500);
        Check("Kette: Ablehnung -> Kind sieht 'abgelehnt', Cockpit schreibt und meldet nichts",
            await KindSieht(b.Id) == "abgelehnt" && u.Provider.Writes == schreibzaehl
            && await Erfuellung(rb.RequestId) is null);

        // --- 5) Domain-Manipulation: Cockpit widerspricht -> failed, kein PUT ------
        var c = await KindFragt("schule.example", null);
        var rc = await AnfrageBeiEltern(c.Id);
        // The last argument names a domain other than the requested one; the cockpit must refuse
        // with a detail containing "Domain" and must not write.
        await eltern.EntscheidenRoh(rc.RequestId, "approved",
            AppEntscheidung(WebsiteVertrag.AnfrageLesen(rc.Payload)!, "dauerhaft", DateTimeOffset.UtcNow, "boese.example"), ct);
        // The poll result is kept so it can be combined with the child's status after the next
        // cycle.
        var widersprochen = await Bis(async () => await Erfuellung(rc.RequestId) is not null, 20000);
        await Zyklus(g);
        Check("Kette: Domain-Manipulation -> Cockpit meldet failed (Domain), kein PUT; Kind sieht keine Freigabe",
            widersprochen && (await Erfuellung(rc.RequestId))!.Detail!.Contains("Domain") && u.Provider.Writes == schreibzaehl
            && await KindSieht(c.Id) == "wartet");

        // --- 6) AdGuard-Fehler: genau EIN PUT, failed, Kind sieht 'fehlgeschlagen' --
        u.Provider.Mode = "put-failure";
        // The provider is still in "put-failure" mode while this request is being handled.
        var d = await KindFragt("lexikon.example", null);
        var rd = await AnfrageBeiEltern(d.Id);
        await eltern.EntscheidenRoh(rd.RequestId, "approved",
            AppEntscheidung(WebsiteVertrag.AnfrageLesen(rd.Payload)!, "1tag", DateTimeOffset.UtcNow, null), ct);
        var fehlerGemeldet = await Bis(async () => await Erfuellung(rd.RequestId) is not null, 20000);
        // Failure mode is switched off once the failure has been reported, so later steps write
        // normally. The failed attempt still counts, hence the expected snapshot + 1.
        u.Provider.Mode = "";
        await Zyklus(g);
        await Task.Delay(2500);
        Check("Kette: AdGuard-Fehler -> genau ein PUT, fulfillment failed, Kind sieht 'fehlgeschlagen', danach kein Retry",
            fehlerGemeldet && u.Provider.Writes == schreibzaehl + 1
            && await KindSieht(d.Id) == "fehlgeschlagen");

        // --- 7) Bereits abgelaufene 1-Tag-Freigabe: manuell fällige Anfrage,
        //       Entscheidung 25 Std. alt -> Cockpit meldet failed 'abgelaufen',
        //       KEIN PUT. ------------------------------------------------------
        var schreibzaehlAbgelaufen = u.Provider.Writes;
        // This request goes straight into the channel with a creation time 26 hours ago, skipping
        // the block page.
        var altId = Guid.NewGuid().ToString("N");
        var altA = new WebsiteAnfrageInhalt(altId, "mia", "alt.example", null,
            DateTimeOffset.UtcNow.AddHours(-26));
        g.Kanal.MeldeWebsiteAnfrage(altA);
        var altR = await AnfrageBeiEltern(altId);
        // A one-day decision made 25 hours ago had a 24-hour window that ended an hour ago, so the
        // cockpit must report "abgelaufen" and not write.
        _ = await eltern.EntscheidenRoh(altR.RequestId, "approved",
            AppEntscheidung(altA, "1tag", DateTimeOffset.UtcNow.AddHours(-25), null), ct);
        var altGemeldet = await Bis(async () => await Erfuellung(altR.RequestId) is not null, 20000);
        Check("Kette: 1-Tag-Freigabe schon abgelaufen -> failed 'abgelaufen', kein PUT",
            altGemeldet && (await Erfuellung(altR.RequestId))!.Detail!.Contains("abgelaufen")
            && u.Provider.Writes == schreibzaehlAbgelaufen);

        // --- 8) Umsetzung vor Ablauf: 1 Tag -----------------------------------------
        var e = await KindFragt("museum.example", null);
        var re = await AnfrageBeiEltern(e.Id);
        _ = await eltern.EntscheidenRoh(re.RequestId, "approved",
            AppEntscheidung(WebsiteVertrag.AnfrageLesen(re.Payload)!, "1tag", DateTimeOffset.UtcNow, null), ct);
        // Unlike step 7, the decision is fresh, so the one-day approval must be applied.
        var umgesetzt = await Bis(async () => await Erfuellung(re.RequestId) is not null, 20000);
        await Zyklus(g);
        // The allow rule for the domain must now be present in the fake provider's rules.
        Check("Kette: 1 Tag umgesetzt -> Kind sieht 'freigeschaltet', Regel am Fake-AdGuard",
            umgesetzt && await KindSieht(e.Id) == "freigeschaltet"
            && u.Regeln.Contains("@@||museum.example^$important"));

        // --- 9) Cockpit-Sicht: dauerhaft + befristet, Hinweis und geltung=beide-kinder
        var st = JsonNode.Parse(await cockpit.GetStringAsync("api/vorschau/websites"))!;
        // The status JSON must list the permanent entry from step 2 and the timed entry from step
        // 8, together with the hint and scope fields.
        Check("Kette: Cockpit 'Inhalte & Apps' listet dauerhaft + befristet, Hinweis 'beide Kinder' + geltung",
            (string?)st["status"] == "live"
            && ((string?)st["hinweis"])!.Contains("beide Kinder")
            && (string?)st["geltung"] == "beide-kinder"
            && st["dauerhaft"]!.AsArray().Any(x => (string?)x!["domain"] == "wikipedia.org")
            && st["befristet"]!.AsArray().Any(x => (string?)x!["domain"] == "museum.example"));

        // 24 Std. + 2 Min. später räumt der Ablauf-Host im Cockpit die
        // 1-Tag-Freigabe ab; das Kind sieht 'abgelaufen'.
        uhr.Weiter(TimeSpan.FromHours(24).Add(TimeSpan.FromMinutes(2)));
        // The cockpit's clock has just moved 24 h 2 min forward; this waits until the expiry host
        // reports "Arbeitet".
        var entfernt = await Bis(async () => await cw.AblaufHost.LiesStatus() is { Zustand: "Arbeitet" }, 10000);
        // The guard runs on its own clock, so it is advanced separately and ticked to re-evaluate
        // what the child sees.
        g.Sys.Weiter(TimeSpan.FromHours(25));
        g.Waechter.Tick();
        Check("Kette: nach 24 Std. entfernt der Ablauf-Host im Cockpit die 1-Tag-Freigabe; Kind sieht 'abgelaufen'; dauerhaft bleibt",
            entfernt && await KindSieht(e.Id) == "abgelaufen"
            && BrowseDauerhaft.Liste(u.Provider.Settings).Count == 1
            && cw.AblaufHost.Status.Zustand != "Gesperrt");
        st = JsonNode.Parse(await cockpit.GetStringAsync("api/vorschau/websites"))!;
        // Id of the first permanent entry after expiry, used by every WiederSperren call below.
        var fid = (string)st["dauerhaft"]![0]!["id"]!;

        // --- 10) Fehlende Vertrauenssignale werden abgelehnt ------------------------
        Check("Kette: Wieder sperren ohne Token / ohne X-Vorschau / fremde Origin -> 403; ohne Bestätigung -> 400; nichts geändert",
            (await WiederSperren(false, true, true, null)).StatusCode == HttpStatusCode.Forbidden
            && (await WiederSperren(true, false, true, null)).StatusCode == HttpStatusCode.Forbidden
            && (await WiederSperren(true, true, true, "http://boese.example")).StatusCode == HttpStatusCode.Forbidden
            && (await WiederSperren(true, true, false, null)).StatusCode == HttpStatusCode.BadRequest
            && BrowseDauerhaft.Liste(u.Provider.Settings).Count == 1);

        // --- 11) Wieder sperren: eigener Marker weg, fremde Regeln bleiben ----------
        var wiederAntwort = await WiederSperren(true, true, true, null);
        // Parsed so the "verifiziert" flag can be checked; the result is null when the body is
        // empty.
        var wiederJson = JsonNode.Parse(await wiederAntwort.Content.ReadAsStringAsync());
        Check("Kette: Wieder sperren bestätigt -> eigener Marker entfernt, fremde Regeln bleiben",
            wiederAntwort.IsSuccessStatusCode && (bool?)wiederJson?["verifiziert"] == true
            && BrowseDauerhaft.Liste(u.Provider.Settings).Count == 0
            && u.Regeln.Contains("! Bernds Kommentar") && u.Regeln.Contains("||fremd.example^"));
        // The cockpit reports revocation as a fulfillment on the original request from step 2, so
        // the poll looks for "wieder gesperrt" in its detail.
        var wiederGesperrt = await Bis(async () =>
            (await Erfuellung(ra.RequestId))?.Detail?.Contains("wieder gesperrt") == true, 20000);
        Check("Kette: Kind sieht 'wieder gesperrt' (fulfillment failed vom Cockpit)",
            wiederGesperrt && (await Erfuellung(ra.RequestId))?.Detail?.Contains("wieder gesperrt") == true);

        // --- 12) Keine Geheimnisse im Cockpit-Status (vorher/nachher) ---------------
        var roh = await cockpit.GetStringAsync("api/vorschau/websites");
        // Checks both the current raw status and the status parsed after the expiry step.
        Check("Kette: Cockpit-Status ohne Geheimnisse",
            !roh.Contains("fake-key") && !st.ToJsonString().Contains("vpt_"));

        // Stopping the host must carry both hosted services to "Gestoppt".
        await cockpitHost.StopAsync();
        Check("Kette: Hosts stoppen sauber", cw.UmsetzungHost.Status.Zustand == "Gestoppt"
            && cw.AblaufHost.Status.Zustand == "Gestoppt");

        // Das Kind fragt über die Seite "Website anfragen" der Sperrseite, wie der Browser es täte.
        async Task<WebsiteAnsicht> KindFragt(string adresse, string? notiz)
        {
            // Sends JSON containing adresse and notiz; a null note is serialized as null.
            using var m = new HttpRequestMessage(HttpMethod.Post, sperrBasis + "web/anfrage")
            { Content = new StringContent(JsonSerializer.Serialize(new { adresse, notiz }), System.Text.Encoding.UTF8, "application/json") };
            m.Headers.Add("Origin", kindOrigin);
            // Origin and X-Waechter are set the way the block page's own script would send them.
            m.Headers.Add("X-Waechter", "1");
            using var r = await kindHttp.SendAsync(m, ct);
            // A non-success status throws here, which aborts the whole run.
            r.EnsureSuccessStatusCode();
            var antwort = JsonNode.Parse(await r.Content.ReadAsStringAsync(ct))!;
            // Only the "anfrage" property of the reply is deserialized, using the project's JSON
            // options.
            return antwort["anfrage"].Deserialize<WebsiteAnsicht>(ScreenTimeJson.Options)!;
        }

        // Returns the child's "zustand" for the given id, or null when the block page does not
        // list that request.
        async Task<string?> KindSieht(string id)
        {
            var st = JsonNode.Parse(await kindHttp.GetStringAsync(sperrBasis + "web/status", ct))!;
            return (string?)st["anfragen"]!.AsArray().FirstOrDefault(x => (string?)x!["id"] == id)?["zustand"];
        }

        // Der Kanal schickt die Anfrage; die Eltern sehen sie unter pending.
        async Task<RelayAnfrage> AnfrageBeiEltern(string localId)
        {
            // Each attempt runs a guard cycle first, so the channel can forward the request before
            // the pending list is read.
            RelayAnfrage? gefunden = null;
            await Bis(async () =>
            {
                await Zyklus(g);
                gefunden = (await eltern.Anfragen("pending", ct)).FirstOrDefault(x => WebsiteVertrag.AnfrageLesen(x.Payload)?.LocalId == localId);
                return gefunden is not null;
            });
            // Throws if Bis gave up without a match, which ends the run with the local id in the
            // message.
            return gefunden ?? throw new InvalidOperationException("Anfrage kam nicht bei den Eltern an: " + localId);
        }

        // Reads the "all" list so requests that are already decided are included; returns null
        // when the request or its fulfillment is missing.
        async Task<RelayFulfillment?> Erfuellung(string requestId)
            => (await eltern.Anfragen("all", ct)).FirstOrDefault(x => x.RequestId == requestId)?.Fulfillment;

        async Task<HttpResponseMessage> WiederSperren(bool mitToken, bool mitXVorschau, bool mitBestaetigung, string? origin)
        {
            // Current status is fetched on every call so the token and revision sent always match
            // what the cockpit holds at that moment.
            var stand = JsonNode.Parse(await cockpit.GetStringAsync("api/vorschau/websites", ct))!;
            using var m = new HttpRequestMessage(HttpMethod.Post, "api/vorschau/websites/sperren")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { freigabeId = fid, domain = "wikipedia.org", revision = (string?)stand["revision"], bestaetigung = mitBestaetigung }),
                    System.Text.Encoding.UTF8, "application/json")
            };
            // Each flag drops one part of the request, so step 10 can test the token, the header
            // and the confirmation one at a time.
            if (mitToken) m.Headers.Add("X-Token", (string?)stand["token"]);
            if (mitXVorschau) m.Headers.Add("X-Vorschau", "1");
            // Without an explicit origin, the cockpit's own loopback address is used.
            m.Headers.Add("Origin", origin ?? $"http://127.0.0.1:{port}");
            return await cockpit.SendAsync(m, ct);
        }
    }
}
