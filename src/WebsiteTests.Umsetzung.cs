/*
 * Test scenarios for the block page and the website pipeline, plus small helpers they share. Wirft
 * reports whether an action throws a given exception type. Sperrseite posts web requests to a
 * running block page and checks what reaches the fake channel and the status endpoint. Umsetzung
 * checks that a report lost in one run is sent by the next run without writing the rule again. The
 * LiesStatus extensions turn each host's status into one shared view string for the chain tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

public static partial class WebsiteTests
{
    /// <summary>
    /// True only when a wirft, an exception of type T or derived; pruefen may check it further.
    /// </summary>
    static bool Wirft<T>(Action a, Func<T, bool>? pruefen = null) where T : Exception
    {
        // If the action returns normally, nothing was thrown, so the result is false.
        try { a(); return false; }
        catch (T e) { return pruefen?.Invoke(e) ?? true; }
        catch (Exception) { return false; }
    }

    /// <summary>Die Seite "Website anfragen" an der Sperrseite des Wächters: die Anfrage landet im
    /// Kanal, der Status zeigt sie.</summary>
    static async Task Sperrseite()
    {
        FakeKanal kanal = new();
        Waechter w = new(new FakeSystem(), kanal, new StilleAnzeige(), new WaechterStore(Ordner("sperrseite")), new WaechterOptionen(false, null, "lenja"));
        await using WaechterSperrseite seite = await WaechterSperrseite.StartenAsync(w);
        string url = seite.Url("x.exe");
        // Requires a '?' in the URL, since IndexOf returns -1 and the range would throw; request
        // paths are appended directly to this prefix.
        string basis = url[..url.IndexOf('?')];
        // Scheme, host and port of the page, sent as the Origin header of every POST.
        string origin = new Uri(url).GetLeftPart(UriPartial.Authority);
        using HttpClient http = new();
        // Builds a new message on each call because HttpClient refuses to send the same
        // HttpRequestMessage twice.
        HttpRequestMessage Anfrage(string adresse)
        {
            HttpRequestMessage m = new(HttpMethod.Post, basis + "web/anfrage")
            { Content = new StringContent(JsonSerializer.Serialize(new { adresse, notiz = "Referat" }), Encoding.UTF8, "application/json") };
            m.Headers.Add("Origin", origin);
            m.Headers.Add("X-Waechter", "1");
            return m;
        }
        using HttpResponseMessage ok = await http.SendAsync(Anfrage("https://www.Example.org/x"));
        using HttpResponseMessage ip = await http.SendAsync(Anfrage("http://127.0.0.1/"));
        string status = await http.GetStringAsync(basis + "web/status");
        Check("Sperrseite: gültige Anfrage geht an den Kanal und steht im Status; keine Webadresse -> 400 mit Text",
            ok.IsSuccessStatusCode && kanal.Gemeldet.SingleOrDefault()?.Domain == "example.org"
            && status.Contains("\"domain\":\"example.org\"") && ip.StatusCode == HttpStatusCode.BadRequest
            && (await ip.Content.ReadAsStringAsync()).Contains("fehler"));
        Check("Sperrseite: Formular unter /s/<Token>/web", (await http.GetStringAsync(basis + "web")).Length > 0);
    }

    /// <summary>Die Umsetzung im Cockpit gegen Fake-Relay und Fake-AdGuard.</summary>
    static async Task Umsetzung()
    {
        await Dauerhaft();
        using Umgebung u = new();
        // A permanent request is set up and processed first, so the provider already has one write
        // before the lost-report case starts.
        u.Relay.Neu("example.org", "dauerhaft", T0);
        await u.Neu().Durchlauf(CancellationToken.None);

        string einTagId = u.Relay.Neu("museum.example", "1tag", T0);
        // Makes reporting fail in d3 only; the following run has reporting enabled again.
        u.Relay.MeldenFehler = true;
        WebsiteUmsetzungDurchlauf d3 = await u.Neu().Durchlauf(CancellationToken.None);
        u.Relay.MeldenFehler = false;
        WebsiteUmsetzungDurchlauf d4 = await u.Neu().Durchlauf(CancellationToken.None);
        // Expected counts: d3 applies 1 and reports 0, and d4 reports 1; Writes stays at 2 (the
        // permanent rule plus museum.example), so d4 wrote nothing.
        Check("Umsetzung: verlorene Meldung -> nächster Durchlauf meldet nach, ohne erneut zu schreiben",
            d3 is { Umgesetzt: 1, Gemeldet: 0 } && d4.Gemeldet == 1 && u.Provider.Writes == 2
            && u.Relay.Meldung(einTagId) is ("applied", _) && u.Regeln.Contains("@@||museum.example^$important"));
    }

    static Task VolleKette(TestRelay tr, string root) => Websites(tr, root);

    /// <summary>Die Sicht der Kette auf einen Host: "Live", solange er planmäßig läuft; beim
    /// Ablauf-Host "Arbeitet", sobald sein letzter Durchlauf eine Freigabe entfernt hat.</summary>
    internal sealed record HostSicht(string Zustand);

    /// <summary>
    /// "Laeuft" and "Wartet" both become "Live"; any other state string passes through unchanged.
    /// </summary>
    static Task<HostSicht> LiesStatus(this WebsiteUmsetzungHost h)
        => Task.FromResult(new HostSicht(h.Status.Zustand is "Laeuft" or "Wartet" ? "Live" : h.Status.Zustand));

    /// <summary>
    /// Example: Zustand "Wartet" with LetzterAuftragId "a1" gives "Arbeitet", and with null it
    /// gives "Live"; other states pass through.
    /// </summary>
    static Task<HostSicht> LiesStatus(this BrowseAblaufHost h)
        => Task.FromResult(new HostSicht(h.Status is { Zustand: "Laeuft" or "Wartet" } s
            ? s.LetzterAuftragId is null ? "Live" : "Arbeitet"
            : h.Status.Zustand));
}
