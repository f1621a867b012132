/*
 * Tests how the guard reads parent decisions that arrive on the channel's Entscheidungen list on
 * the next Tick, including after a JSON roundtrip. First, one request gets a series of malformed
 * decisions, and each must leave it Pending with no grant. The same request then goes through
 * offline delivery, reconnection, a later conflicting denial and a repeated approval. Fresh setups
 * from Neu cover app-specific status visibility, a decision arriving a day late, a grant ID that
 * is already taken, and every pairing of block reason and approval option.
 */
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    // ─────────────────────────────────────────────────────────────
    //  Entscheidungsauslegung am Wächter, auch nach einem
    //  vollständigen JSON-Roundtrip. Eine Entscheidung ist nur
    //  dann eine Freigabe, wenn sie gültig belegt ist. Ein
    //  Null-Eintrag, ein fremdes Kind oder eine falsche ID erzeugt
    //  keine Freigabe; die Anfrage bleibt offen.
    // ─────────────────────────────────────────────────────────────
    private static void EntscheidungsGrenzen()
    {
        var (system, channel, _, waechter) = Neu();
        waechter.Tick();
        var anfrage = waechter.MehrZeitBitten(Spiel, "Grenzfaelle");
        // This is the reference grant. It has 15 extra minutes, the current wall time and the same
        // author as the decision, so the rest check further down expects 15 × 60 = 900 seconds.
        var freigabe = ScreenTimeGrant.ExtraMinutes(Regel(1, 10), system.WallNow, 15, "Lorrevio");
        // Each malformed entry below is a record `with` copy of this valid decision that changes
        // one field or one grant field, so each case breaks a single rule.
        var gueltig = new AnfrageEntscheidung(anfrage.Id, "kind", RequestStatus.Approved,
            system.WallNow, "Lorrevio", freigabe);
        (string, AnfrageEntscheidung)[] defekte =
        {
            ("Null-Eintrag", null!),
            ("fremdes Kind", gueltig with { KindId = "anderes-kind" }),
            ("unbekannte Anfrage", gueltig with { AnfrageId = "nicht-vorhanden" }),
            ("fehlende Anfrage-ID", gueltig with { AnfrageId = null! }),
            ("fehlender Entscheider", gueltig with { Von = null! }),
            ("leerer Entscheider", gueltig with { Von = " " }),
            ("Genehmigung ohne Freigabe", gueltig with { Freigabe = null }),
            ("Ablehnung mit Freigabe", gueltig with { Status = RequestStatus.Denied }),
            ("offener Status", gueltig with { Status = RequestStatus.Pending }),
            ("unbekannter Status", gueltig with { Status = (RequestStatus)999 }),
            ("Zeit vor Erstellung", gueltig with { EntschiedenAm = system.WallNow.AddSeconds(-1) }),
            ("Zeit in Zukunft", gueltig with { EntschiedenAm = system.WallNow.AddSeconds(1) }),
            ("Freigabebeginn passt nicht",
                gueltig with { Freigabe = freigabe with { From = system.WallNow.AddSeconds(-1) } }),
            ("Freigabeautor passt nicht", gueltig with { Freigabe = freigabe with { By = "anderer" } }),
            ("leere Freigabe-ID", gueltig with { Freigabe = freigabe with { Id = " " } }),
            ("falscher Freigabetag", gueltig with { Freigabe = freigabe with { Day = Tag.AddDays(1) } }),
            ("unbegrenzte Zusatzminuten", gueltig with { Freigabe = freigabe with { Minutes = 1440 } }),
            ("Budgetfreigabe mit Ende",
                gueltig with { Freigabe = freigabe with { Until = system.WallNow.AddMinutes(15) } }),
            ("Kinderminute statt Elternfreigabe",
                gueltig with { Freigabe = ScreenTimeGrant.OneMore(Regel(1, 10), system.WallNow) }),
            ("Pause statt Elternfreigabe", gueltig with { Freigabe = ScreenTimeGrant.PauseUntil(system.WallNow,
                system.WallNow.AddMinutes(15), "Lorrevio") }),
            ("Zeitfreigabe statt Zusatzbudget",
                gueltig with { Freigabe = ScreenTimeGrant.AllowFor(system.WallNow, 15, "Lorrevio") }),
        };

        // Every case reuses the same request and replaces the whole list before a single Tick. One
        // wrongly accepted case would leave the request Approved or add a grant, and that would
        // also fail the checks for every later case.
        foreach (var (titel, entscheidung) in defekte)
        {
            channel.Entscheidungen = new List<AnfrageEntscheidung> { entscheidung };
            waechter.Tick();
            Check($"Rueckkanal ignoriert {titel} ohne Teilfreigabe",
                anfrage.Status == RequestStatus.Pending
                && waechter.Zustand.Freigaben.Count == 0);
        }

        // While Offline is set, the valid decision waits in the channel. Clearing Offline and
        // ticking again delivers the unchanged list, and only then may the request become
        // Approved.
        channel.Offline = true;
        channel.Entscheidungen = new List<AnfrageEntscheidung> { gueltig };
        waechter.Tick();
        Check("Entscheidung offline noch nicht angenommen",
            anfrage.Status == RequestStatus.Pending
            && waechter.Status(Spiel).AnfrageOffen);
        channel.Offline = false;
        waechter.Tick();
        Check("Entscheidung nach Wiederverbindung angenommen",
            anfrage.Status == RequestStatus.Approved
            && waechter.Zustand.Freigaben.Count == 1);
        // A Denied decision with no grant for the already approved request must leave the Approved
        // status and the linked GrantId as they are.
        channel.Entscheidungen = new List<AnfrageEntscheidung>
        {
            gueltig with { Status = RequestStatus.Denied, Freigabe = null }
        };
        waechter.Tick();
        Check("Spaetere widerspruechliche Ablehnung ueberschreibt keine Genehmigung",
            anfrage.Status == RequestStatus.Approved && anfrage.GrantId == freigabe.Id);
        // The same valid decision is delivered over two ticks. The grant count must stay at 1 and
        // the remaining time at 900 seconds.
        channel.Entscheidungen = new List<AnfrageEntscheidung> { gueltig };
        waechter.Tick();
        waechter.Tick();  // Elternkanal wiederholt die gleiche Entscheidung
        Check("Wiederholung der Entscheidung verdoppelt kein Zeitbudget",
            waechter.Zustand.Freigaben.Count == 1
            && waechter.Status(Spiel).RestSekunden == 900);

        // Der Anfragestatus ist nur fuer die angefragte App sichtbar.
        const string datenschutz = "Antwort nur fuer angefragte App sichtbar";
        // The status for a different executable is serialized with the shared options. GetProperty
        // throws if anfrageStatus is missing, so the check needs the property to be present and
        // JSON null.
        var sichtbar = JsonSerializer.SerializeToElement(
            waechter.Status("vv-testspiel-anders.exe"), ScreenTimeJson.Options)
            .GetProperty("anfrageStatus");
        Check(datenschutz, sichtbar.ValueKind == JsonValueKind.Null);

        // Eine verspaetete Entscheidung ueber eine Anfrage vom Vortag
        // reaktiviert nichts und erzeugt keine Freigabe.
        var (alteUhr, altesTransitkanal, _, altesTorwaechter) = Neu();
        altesTorwaechter.Tick();
        var vortag = altesTorwaechter.MehrZeitBitten(Spiel, "Gestern");
        // The clock moves one full day after the request is made. The decision and its grant carry
        // the new time, and the request is expected to be Expired with no grant registered.
        alteUhr.Vergehen(TimeSpan.FromDays(1));
        altesTransitkanal.Entscheidungen = new List<AnfrageEntscheidung>
        {
           new(vortag.Id, "kind", RequestStatus.Approved, alteUhr.WallNow, "Lorrevio",
               ScreenTimeGrant.ExtraMinutes(Regel(1, 10), alteUhr.WallNow, 15, "Lorrevio"))
        };
        altesTorwaechter.Tick();
        Check("Verspaetete Entscheidung reaktiviert keine Vortagsanfrage",
            vortag.Status == RequestStatus.Expired
            && altesTorwaechter.Zustand.Freigaben.Count == 0);

        // Bekannte ID mit verschiedenem Inhalt ueberschreibt die bestehende
        // Freigabe nicht; die Anfrage bleibt offen.
        var (konfliktUhr, konfliktKanal, _, konfliktWaechter) = Neu();
        konfliktWaechter.Tick();
        var konflikt = konfliktWaechter.MehrZeitBitten(Spiel, "ID-Konflikt");
        var bestehend = ScreenTimeGrant.ExtraMinutes(
            Regel(1, 10), konfliktUhr.WallNow, 15, "Lorrevio");
        // The grant goes straight into the state before any decision arrives. The decision then
        // sends a `with` copy that keeps the same Id but has 60 minutes.
        konfliktWaechter.Zustand.Freigaben.Add(bestehend);
        konfliktKanal.Entscheidungen = new List<AnfrageEntscheidung>
        {
            new(konflikt.Id, "kind", RequestStatus.Approved, konfliktUhr.WallNow, "Lorrevio",
                bestehend with { Minutes = 60 })
        };
        konfliktWaechter.Tick();
        // SequenceEqual uses record value equality, so the list must still hold exactly the
        // original 15-minute grant.
        Check("Bestehende Grant-ID mit anderem Inhalt bleibt unangetastet",
            konflikt.Status == RequestStatus.Pending
            && konfliktWaechter.Zustand.Freigaben.SequenceEqual(new[] { bestehend }));

        // Bereits direkt registrierte, gleiche Freigabe wird nicht verdoppelt.
        konfliktKanal.Entscheidungen = new List<AnfrageEntscheidung>
        {
            new(konflikt.Id, "kind", RequestStatus.Approved, konfliktUhr.WallNow, "Lorrevio", bestehend)
        };
        // The request is still Pending from the conflict case. A decision carrying the identical
        // grant links it to the request, and the check expects no second entry.
        konfliktWaechter.Tick();
        Check("Bereits separat empfangene gleiche Freigabe wird verknuepft statt verdoppelt",
            konflikt.Status == RequestStatus.Approved
            && konfliktWaechter.Zustand.Freigaben.Count == 1);

        // Five block reasons times three options gives fifteen independent setups. Each starts
        // from a fresh Neu so grants from earlier runs cannot leak in.
        foreach (var grund in new[] { BlockReason.Budget, BlockReason.Category,
            BlockReason.Schedule, BlockReason.Downtime, BlockReason.Paused })
        {
            foreach (var option in new[] { ApprovalOption.Minutes15,
                ApprovalOption.Hour1, ApprovalOption.RestOfDay })
            {
                var (liveUhr, liveKanal, _, liveWaechter) = Neu();
                liveWaechter.Tick();
                // The request is created directly on the state's request store with the block
                // reason under test. This skips MehrZeitBitten.
                var request = liveWaechter.Zustand.Anfragen.Create(
                    "kind", grund, Spiel, null, liveUhr.WallNow);
                // Serializing and deserializing the store produces separate objects. Approve
                // therefore changes only this copy, and the guard's own request can reach Approved
                // only through the channel.
                var transfer = JsonSerializer.Deserialize<ScreenTimeRequests>(
                    JsonSerializer.Serialize(liveWaechter.Zustand.Anfragen, ScreenTimeJson.Options),
                    ScreenTimeJson.Options)!;
                var grant = transfer.Approve(request.Id, option, "Lorrevio",
                    liveWaechter.Zustand.Regel, liveUhr.WallNow);
                liveKanal.Entscheidungen = new List<AnfrageEntscheidung>
                {
                    new(request.Id, "kind", RequestStatus.Approved, liveUhr.WallNow, "Lorrevio", grant)
                };
                liveWaechter.Tick();
                // Single throws unless exactly one grant is registered. The `==` comparison checks
                // that the stored grant equals the one Approve produced by value.
                Check($"Elternoption {option} fuer {grund} ueber Kanal korrekt angenommen",
                    request.Status == RequestStatus.Approved
                    && request.GrantId == grant.Id
                    && liveWaechter.Zustand.Freigaben.Single() == grant);
            }
        }
    }
}
