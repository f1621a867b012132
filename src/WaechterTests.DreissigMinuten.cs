/*
 * Checks that a thirty-minute approval works end to end, next to fifteen and sixty, while other
 * minute counts are rejected. Each watcher scenario builds a fresh set with Neu and ticks so a
 * request for the game exists. It then advances the clock one minute, queues an approved decision
 * on the channel and ticks again before Check inspects request status, grants, remaining seconds
 * and the log. The later checks cover the parent side: whether a device's heartbeat advertises
 * "extra-zeit-30", how RelayEntscheidung.Bauen turns the choice "30" into a grant, and whether
 * RelayElternClient posts only when the target is known to support it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// Runs every scenario in sequence; each Check reports one named condition, and the method is
    /// async only for the client calls at the end.
    /// </summary>
    private static async Task DreissigMinuten()
    {
        // A budget of 1 paired with BlockReason.Budget sets up the daily-limit case, where the
        // approval is expected to add minutes to the remaining time.
        var (s1, kanal1, anzeige1, waechter1) = Neu(budget: 1);
        var protokoll = new List<string>();
        // Every log line the watcher writes lands in this list, so a valid approval can be
        // required to leave it empty.
        waechter1.Protokoll = protokoll.Add;
        waechter1.Tick();
        var bitte = AnfrageFuerSpiel(waechter1, s1.WallNow, BlockReason.Budget);
        // The clock moves a minute before the decision, so decision time and request time differ.
        s1.Vergehen(TimeSpan.FromMinutes(1));
        // Remaining seconds are captured after the clock moved and before approval; the check then
        // requires a difference of exactly 30 * 60 = 1800 seconds.
        var rest = RestSekunden(waechter1, s1);
        var regel = waechter1.Zustand.Regel;
        var freigabe = ScreenTimeGrant.ExtraMinutes(regel, s1.WallNow, 30, "Eltern");
        kanal1.Entscheidungen.Add(Genehmigt(bitte, s1.WallNow, freigabe));
        waechter1.Tick();
        // The second tick lets the check confirm the grant appears exactly once after a repeated
        // pass.
        waechter1.Tick();
        Check("+30 Min. (Tageslimit) angenommen und als 30 Minuten wirksam (Rest " + rest + " s -> " + RestSekunden(waechter1, s1) + " s), nichts im Protokoll",
            bitte is not null && bitte.Status == RequestStatus.Approved && bitte.GrantId == freigabe.Id
                && waechter1.Zustand.Freigaben.Count(g => g.Id == freigabe.Id) == 1
                && RestSekunden(waechter1, s1) - rest == 30 * 60
                && protokoll.Count == 0);

        // Downtime case: the request reason is Downtime and the grant is a time window from
        // AllowFor rather than extra minutes.
        var (s2, kanal2, anzeige2, waechter2) = Neu(budget: 30);
        waechter2.Tick();
        var bitteSperre = AnfrageFuerSpiel(waechter2, s2.WallNow, BlockReason.Downtime);
        s2.Vergehen(TimeSpan.FromMinutes(1));
        var freigabeSperre = ScreenTimeGrant.AllowFor(s2.WallNow, 30, "Eltern");  // Zeitfenster jetzt bis jetzt+30
        kanal2.Entscheidungen.Add(Genehmigt(bitteSperre, s2.WallNow, freigabeSperre));
        waechter2.Tick();
        // Until must equal decision time plus 30 minutes, e.g. a decision at 10:01 gives a window
        // until 10:31.
        Check("+30 Min. (Zeitfenster bei Sperrzeit) angenommen: jetzt bis jetzt+30",
            bitteSperre!.Status == RequestStatus.Approved && bitteSperre.GrantId == freigabeSperre.Id
                && waechter2.Zustand.Freigaben.Any(g => g.Id == freigabeSperre.Id && g.Until == s2.WallNow.AddMinutes(30)));

        // Forty-five is not an accepted step, so after two ticks the request must still be
        // Pending, no grant may exist, and exactly one log line must name the request id and
        // contain "ungueltig".
        var (s3, kanal3, anzeige3, waechter3) = Neu(budget: 1);
        var protokoll45 = new List<string>();
        waechter3.Protokoll = protokoll45.Add;
        waechter3.Tick();
        var bitte45 = AnfrageFuerSpiel(waechter3, s3.WallNow, BlockReason.Budget);
        s3.Vergehen(TimeSpan.FromMinutes(1));
        kanal3.Entscheidungen.Add(Genehmigt(bitte45, s3.WallNow,
            ScreenTimeGrant.ExtraMinutes(waechter3.Zustand.Regel, s3.WallNow, 45, "Eltern")));
        waechter3.Tick();
        waechter3.Tick();
        Check("+45 Min. verworfen (Bitte bleibt offen, keine Freigabe) und genau eine Protokollzeile mit Anfrage-Kennung und Grund",
            bitte45!.Status == RequestStatus.Pending && waechter3.Zustand.Freigaben.Count == 0
                && protokoll45.Count == 1
                && protokoll45[0].Contains(bitte45.Id, StringComparison.Ordinal)
                && protokoll45[0].Contains("ungueltig", StringComparison.Ordinal));

        // Values just around each accepted step plus 45 and larger ones; each is tried both as
        // extra minutes and as a time window, on separate fresh watchers.
        var falsch = new[] { 1, 14, 16, 29, 31, 44, 45, 59, 61, 90, 120 };
        var falschAngenommen = falsch.Where(m =>
        {
            var (s, kanal, anzeige, waechter) = Neu(budget: 1);
            waechter.Tick();
            var bitte = AnfrageFuerSpiel(waechter, s.WallNow, BlockReason.Budget);
            s.Vergehen(TimeSpan.FromMinutes(1));
            kanal.Entscheidungen.Add(Genehmigt(bitte, s.WallNow, ScreenTimeGrant.ExtraMinutes(waechter.Zustand.Regel, s.WallNow, m, "Eltern")));
            waechter.Tick();
            var (s2, kanal2, anzeige2, waechter2) = Neu(budget: 30);
            waechter2.Tick();
            var bitte2 = AnfrageFuerSpiel(waechter2, s2.WallNow, BlockReason.Downtime);
            s2.Vergehen(TimeSpan.FromMinutes(1));
            kanal2.Entscheidungen.Add(Genehmigt(bitte2, s2.WallNow, ScreenTimeGrant.AllowFor(s2.WallNow, m, "Eltern")));
            waechter2.Tick();
            // A value counts as wrongly accepted if either path leaves Pending; the list goes into
            // the check message so a failure shows which values got through.
            return bitte!.Status != RequestStatus.Pending || bitte2!.Status != RequestStatus.Pending;
        }).ToList();
        Check("Nur 15, 30 und 60 Minuten: 1/14/16/29/31/44/45/59/61/90/120 als Zusatzminuten und als Zeitfenster verworfen (angenommen: " + string.Join(",", falschAngenommen) + ")",
            falschAngenommen.Count == 0);

        Check("+15 und +60 Min. unveraendert angenommen (Zusatzminuten und Zeitfenster)",
            new[] { 15, 60 }.All(m =>
            {
                var (s, kanal, anzeige, waechter) = Neu(budget: 1);
                waechter.Tick();
                var bitte = AnfrageFuerSpiel(waechter, s.WallNow, BlockReason.Budget);
                s.Vergehen(TimeSpan.FromMinutes(1));
                var rest = RestSekunden(waechter, s);
                var freigabe = ScreenTimeGrant.ExtraMinutes(waechter.Zustand.Regel, s.WallNow, m, "Eltern");
                kanal.Entscheidungen.Add(Genehmigt(bitte, s.WallNow, freigabe));
                waechter.Tick();
                var (s2, kanal2, anzeige2, waechter2) = Neu(budget: 30);
                waechter2.Tick();
                var bitteSperre = AnfrageFuerSpiel(waechter2, s2.WallNow, BlockReason.Downtime);
                s2.Vergehen(TimeSpan.FromMinutes(1));
                kanal2.Entscheidungen.Add(Genehmigt(bitteSperre, s2.WallNow, ScreenTimeGrant.AllowFor(s2.WallNow, m, "Eltern")));
                waechter2.Tick();
                // Both paths must approve, and the remaining time must grow by m * 60 seconds,
                // e.g. 900 for 15 and 3600 for 60.
                return bitte!.Status == RequestStatus.Approved
                    && RestSekunden(waechter, s) - rest == m * 60                            // genau die Minuten, nichts dazu
                    && bitteSperre!.Status == RequestStatus.Approved;
            }));

        // The watcher's own capability list must contain the entry the parent side looks for.
        Check("Faehigkeit 'extra-zeit-30' in WaechterFaehigkeiten.Liste (= RelayEntscheidung.Faehigkeit30)",
            WaechterFaehigkeiten.Hat("extra-zeit-30"));

        // Builds a device whose status element is parsed from the given JSON or left null; Clone
        // gives an element that stays usable apart from its JsonDocument.
        RelayGeraet Geraet(string? statusJson = null) => new(
            "d_0123456789abcdef01234567", "Timos PC", "windows", s1.WallNow, s1.WallNow, true, false, null, "0.5.4",
            1, 1, "applied",
            statusJson is null ? null : JsonDocument.Parse(statusJson).RootElement.Clone(),
            null);

        // Serializes the heartbeat shape produced by ImHerzschlag, so Kann30 is tested against the
        // nesting this watcher really sends.
        var echterStatus = JsonSerializer.Serialize(new
        {
            waechter = WaechterFaehigkeiten.ImHerzschlag(new { version = "0.5.4" })
        }, ScreenTimeJson.Options);
        Check("Eltern-Seite: Kann30 aus dem echten Herzschlag dieses Waechters (status.waechter.faehigkeiten) = ja",
            RelayEntscheidung.Kann30(Geraet(echterStatus)));
        // Negative cases in order: list without the entry, no status, null device, missing list,
        // string instead of array, upper-case spelling beside a number, list not under waechter,
        // and an array as root.
        Check("Eltern-Seite: Kann30 = nein bei altem Waechter (ohne extra-zeit-30), ohne Status, ohne Liste, kaputter Liste, anderer Schreibweise",
            !RelayEntscheidung.Kann30(Geraet("{\"waechter\":{\"faehigkeiten\":[\"extra-zeit\",\"warnung-5-1\"]}}"))
                && !RelayEntscheidung.Kann30(Geraet())
                && !RelayEntscheidung.Kann30(null)
                && !RelayEntscheidung.Kann30(Geraet("{\"waechter\":{}}"))
                && !RelayEntscheidung.Kann30(Geraet("{\"waechter\":{\"faehigkeiten\":\"extra-zeit-30\"}}"))
                && !RelayEntscheidung.Kann30(Geraet("{\"waechter\":{\"faehigkeiten\":[\"EXTRA-ZEIT-30\",30]}}"))
                && !RelayEntscheidung.Kann30(Geraet("{\"faehigkeiten\":[\"extra-zeit-30\"]}"))
                && !RelayEntscheidung.Kann30(Geraet("[1]")));

        // Bauen receives only the request content, the decision time and whether the target can
        // handle 30.
        var budgetBitte = new RelayAnfrageInhalt("lokal-30", "kind", Spiel, BlockReason.Budget, null, s1.WallNow, "Europe/Madrid");
        var sperrAnfrage = budgetBitte with { Reason = BlockReason.Downtime };
        // Budget yields extra minutes with no Until, Downtime yields AllowUntil ending 30 minutes
        // after decision time, and Program is approved without any grant.
        Check("Bauen('30') fuer ein Ziel MIT extra-zeit-30: 30 Zusatzminuten (Tageslimit) bzw. Zeitfenster jetzt+30 (Sperrzeit), Programm-Bitte ohne Zeit",
            RelayEntscheidung.Bauen(budgetBitte, "30", s1.WallNow, true) is { Status: RequestStatus.Approved, Freigabe: { Kind: GrantKind.ExtraMinutes, Minutes: 30, Until: null } }
            && RelayEntscheidung.Bauen(sperrAnfrage, "30", s1.WallNow, true).Freigabe is { Kind: GrantKind.AllowUntil, Minutes: 30 } sperrFreigabe
            && sperrFreigabe.Until == s1.WallNow.AddMinutes(30)
            && RelayEntscheidung.Bauen(budgetBitte with { Reason = BlockReason.Program }, "30", s1.WallNow, true) is { Status: RequestStatus.Approved, Freigabe: null });
        // Without the capability "30" must throw like any unknown choice, and "45" throws even
        // with it.
        Check("Bauen('30') fuer ein Ziel OHNE extra-zeit-30 (alter Waechter): unbekannte Auswahl wie bisher; '45' auch mit Faehigkeit unbekannt",
            Throws(() => RelayEntscheidung.Bauen(budgetBitte, "30", s1.WallNow, false))
            && Throws(() => RelayEntscheidung.Bauen(budgetBitte, "30", s1.WallNow, false))
            && Throws(() => RelayEntscheidung.Bauen(budgetBitte, "45", s1.WallNow, true))
            && Throws(() => RelayEntscheidung.Bauen(budgetBitte with { Reason = BlockReason.Program }, "30", s1.WallNow, false)));
        Check("Bauen('15'/'60') mit zielKann30 unveraendert",
            RelayEntscheidung.Bauen(budgetBitte, "15", s1.WallNow, true) is { Freigabe.Minutes: 15 }
            && RelayEntscheidung.Bauen(budgetBitte, "60", s1.WallNow, true) is { Freigabe.Minutes: 60 });

        // The decision here comes from Bauen rather than being built by hand; the content reuses
        // the real request id and creation time so the watcher can match it.
        var (s4, kanal4, anzeige4, waechter4) = Neu(budget: 1);
        waechter4.Tick();
        var bitte30 = AnfrageFuerSpiel(waechter4, s4.WallNow, BlockReason.Budget);
        s4.Vergehen(TimeSpan.FromMinutes(1));
        var rest30 = RestSekunden(waechter4, s4);
        kanal4.Entscheidungen.Add(RelayEntscheidung.Bauen(
            new RelayAnfrageInhalt(bitte30!.Id, "kind", Spiel, BlockReason.Budget, null, bitte30.CreatedAt, "Europe/Madrid"),
            "30", s4.WallNow, true));
        waechter4.Tick();
        Check("Ende zu Ende: Bauen('30', Ziel kann es) -> Waechter nimmt an, 30 Minuten mehr",
            bitte30.Status == RequestStatus.Approved && RestSekunden(waechter4, s4) - rest30 == 30 * 60);

        // The handler under the client records each request body in Rumpf, letting the test count
        // POSTs and read the payload.
        var http = new DreissigMinutenRelay();
        var basis = new Uri("https://relay.example/");
        using var client = new RelayElternClient(basis, new HttpClient(http) { BaseAddress = basis });
        client.DienstzugangVerwenden("vct_" + new string('a', 43));

        var anfrage = new RelayAnfrage("r_0123456789abcdef01234567", "d_0123456789abcdef01234567", "Timos PC",
            "more-time", JsonSerializer.SerializeToElement(budgetBitte, ScreenTimeJson.Options),
            s1.WallNow, "pending", null, null);
        // The overload without a capability flag must reject "30" with ArgumentException; this
        // flag records that it did.
        var entschiedenFuerAeltesGeraet = false;
        try
        {
            await client.Entscheiden(anfrage, "30", s1.WallNow, CancellationToken.None);
        }
        catch (ArgumentException)
        {
            entschiedenFuerAeltesGeraet = true;
        }
        // Read before the second call, so the count shows whether the rejected call sent anything.
        var anfragenVorher = http.Rumpf.Count;                                    // ohne Faehigkeit: gar kein POST geschickt
        // The same call with the capability flag set must produce exactly one POST whose
        // payload.freigabe.minutes is 30.
        await client.Entscheiden(anfrage, "30", s1.WallNow, true, CancellationToken.None);
        Check("Entscheiden('30'): ohne Faehigkeit ArgumentException und nichts gesendet; mit Faehigkeit POST mit Freigabe 30 Minuten",
            entschiedenFuerAeltesGeraet && anfragenVorher == 0 && http.Rumpf.Count == 1
            && (JsonNode.Parse(http.Rumpf[0]) is { } rumpf
                && rumpf["payload"]?["freigabe"]?["minutes"]?.GetValue<int>() == 30));
    }
}
