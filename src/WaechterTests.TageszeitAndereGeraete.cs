/*
 * Tests how the heartbeat channel takes other devices' usage from the relay reply, in three stages
 * under one temp root. The first stage drives a single channel through successive cycles and
 * checks acceptance, logging on change, and that the last valid value is kept. The second stage
 * gives each malformed reply a fresh channel. The third stage chains a Waechter to a channel and
 * checks that the remaining time drops by the reported seconds. The finally block hands the root
 * to Aufraeumen even when an await throws.
 */
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// Tageszeit-Kanal: die Nutzung anderer Geraete (<c>andereGeraete</c>) aus der Herzschlag-Antwort wird nur bei gueltiger
    /// Antwort uebernommen, genau einmal je Aenderung protokolliert und mindert in der Kette die Restzeit des Waechters.
    /// </summary>
    private static async Task TageszeitKanalAndereGeraeteAsync()
    {
        var ct = CancellationToken.None;
        // The first 12 hex characters of a "N"-formatted GUID make the folder name unique per run,
        // and each channel below gets its own subfolder of it.
        var root = Path.Combine(Path.GetTempPath(), "vv-tageszeit-kanal-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        try
        {
            var relay = new HerzschlagRelay();
            var log = new List<string>();
            await using (var kanal = HerzschlagKanal(Path.Combine(root, "a"), relay, log, "kind"))
            {
                IPolicyChannel policy = kanal;
                // Own usage is reported before the first cycle, so the heartbeat carries
                // nutzungTag, the day that the relay's reply must match.
                kanal.MeldeNutzung(Tag, 900);
                await kanal.EinZyklusAsync(ct);
                // The relay's default reply has no andereGeraete, so nothing is taken over and no
                // log line is written after exactly one heartbeat.
                Check("Tageszeit Kanal: Herzschlag-Antwort ohne andereGeraete (alter Relay) -> nichts bekannt, kein Protokolleintrag",
                    policy.HoleAndereGeraete() is null && relay.Herzschlaege.Count == 1 &&
                    !log.Any(l => l.Contains("relay-andere-geraete", StringComparison.Ordinal)));

                relay.Antwort = MitAndere("{\"tag\":\"2026-11-04\",\"sekunden\":1200,\"geraete\":2}");
                await kanal.EinZyklusAsync(ct);
                Check("Tageszeit Kanal: andereGeraete fuer den gemeldeten nutzungTag -> uebernommen (1200 s, 2 Geraete)",
                    policy.HoleAndereGeraete() == new AndereGeraete(Tag, 1200, 2));
                // Reads the body of the last heartbeat sent, to confirm that the channel reports
                // only its own usage and never echoes other devices' figures back.
                var status = JsonDocument.Parse(relay.Herzschlaege[relay.Herzschlaege.Count - 1]).RootElement.GetProperty("status");
                Check("Tageszeit Kanal: der Herzschlag meldet weiter nur die eigene Nutzung (nutzungTag 2026-11-04, nutzungSekunden 900), nichts von anderen Geraeten",
                    status.GetProperty("nutzungTag").GetString() == "2026-11-04" &&
                    status.GetProperty("nutzungSekunden").GetInt64() == 900 &&
                    !status.TryGetProperty("andereGeraete", out _));
                // Matching the name with its closing quote excludes the
                // relay-andere-geraete-ungueltig lines, which share the prefix.
                var zeilen = log.Where(l => l.Contains("\"relay-andere-geraete\"", StringComparison.Ordinal)).ToList();
                Check($"Tageszeit Kanal: Dienst-Log genau eine Zeile bei Aenderung, nur Tag/Sekunden/Anzahl ({zeilen.FirstOrDefault()})",
                    zeilen.Count == 1 && zeilen[0] == "{\"ereignis\":\"relay-andere-geraete\",\"tag\":\"2026-11-04\",\"sekunden\":1200,\"geraete\":2}");

                // An unchanged reply still sends the third heartbeat, but because the value is the
                // same, the log count stays at one.
                await kanal.EinZyklusAsync(ct);
                Check("Tageszeit Kanal: gleicher Wert im naechsten Herzschlag -> keine weitere Protokollzeile",
                    relay.Herzschlaege.Count == 3 && log.Count(l => l.Contains("\"relay-andere-geraete\"", StringComparison.Ordinal)) == 1);

                // Negative seconds make the reply invalid, so the stored 1200 s stays as if the
                // relay were offline, and only the ungueltig event is logged.
                relay.Antwort = MitAndere("{\"tag\":\"2026-11-04\",\"sekunden\":-5,\"geraete\":2}");
                await kanal.EinZyklusAsync(ct);
                Check("Tageszeit Kanal: ungueltige Antwort nach gueltiger -> letzter gueltiger Wert bleibt (wie offline), Grund im Log",
                    policy.HoleAndereGeraete() == new AndereGeraete(Tag, 1200, 2) &&
                    log.Count(l => l.Contains("\"relay-andere-geraete-ungueltig\"", StringComparison.Ordinal)) == 1);

                // A valid but different value replaces the stored one and adds a second line,
                // which shows that logging follows changes and not every heartbeat.
                relay.Antwort = MitAndere("{\"tag\":\"2026-11-04\",\"sekunden\":1500,\"geraete\":2}");
                await kanal.EinZyklusAsync(ct);
                Check("Tageszeit Kanal: geaenderter Wert -> neue Protokollzeile (1500 s)",
                    policy.HoleAndereGeraete() == new AndereGeraete(Tag, 1500, 2) &&
                    log.Count(l => l.Contains("\"relay-andere-geraete\"", StringComparison.Ordinal)) == 2);
            }

            (string Fall, string Antwort)[] faelle =
            [
                ("sekunden > 86400", MitAndere("{\"tag\":\"2026-11-04\",\"sekunden\":86401,\"geraete\":1}")),
                ("sekunden als Text", MitAndere("{\"tag\":\"2026-11-04\",\"sekunden\":\"600\",\"geraete\":1}")),
                ("tag kein Datum", MitAndere("{\"tag\":\"heute\",\"sekunden\":600,\"geraete\":1}")),
                ("kein Objekt", MitAndere("600")),
                ("tag passt nicht zum gemeldeten nutzungTag (gestern)", MitAndere("{\"tag\":\"2026-11-03\",\"sekunden\":600,\"geraete\":1}")),
            ];
            // nummer names the case folders f0, f1 and so on, so no two cases share a folder.
            var nummer = 0;
            foreach (var (fall, antwort) in faelle)
            {
                // Each case starts with a new relay and channel, so a rejected reply has no
                // earlier valid value to fall back on, and null is expected.
                var fallRelay = new HerzschlagRelay { Antwort = antwort };
                var fallLog = new List<string>();
                // await using disposes each case's channel at the end of its loop iteration.
                await using var fallKanal = HerzschlagKanal(Path.Combine(root, "f" + nummer++), fallRelay, fallLog, "kind");
                // Every case reports the same day, so the last case fails only because its tag
                // lies one day before it.
                fallKanal.MeldeNutzung(Tag, 60);
                await fallKanal.EinZyklusAsync(ct);
                Check($"Tageszeit Kanal: {fall} -> nichts uebernommen (zaehlt 0), Grund im Log",
                    ((IPolicyChannel)fallKanal).HoleAndereGeraete() is null && fallRelay.Herzschlaege.Count == 1 &&
                    fallLog.Any(x => x.Contains("\"relay-andere-geraete-ungueltig\"", StringComparison.Ordinal)));
            }

            var kettenRelay = new HerzschlagRelay { Antwort = MitAndere("{\"tag\":\"2026-11-04\",\"sekunden\":240,\"geraete\":1}") };
            await using (var kettenKanal = HerzschlagKanal(Path.Combine(root, "kette"), kettenRelay, new List<string>(), "kind"))
            {
                // The wall clock falls on the reported day, so the rule's budget and the relay's
                // figure concern the same day.
                var sys = new FakeSystem { WallNow = L("2026-11-04 15:00") };
                var waechter = new Waechter(sys, kettenKanal, new FakeAnzeige(), null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
                // The rule version is set and marked confirmed before the first tick; the expected
                // rest is the title's 10 minutes less 240 s elsewhere: 600 − 240 = 360.
                waechter.Zustand.Regel = Regel(1, 10);
                waechter.Zustand.RegelVersion = 1;
                waechter.Zustand.BestaetigteRegelVersion = 1;
                // The order matters: this tick supplies the usage day, the cycle sends the
                // heartbeat and takes the 240 s reply, and the second tick carries it into Zustand
                // and the overview.
                waechter.Tick();
                await kettenKanal.EinZyklusAsync(ct);
                waechter.Tick();
                // A separate Uebersicht call puts the actual remaining seconds into the title, so
                // a failing check shows them.
                var titel = $"Tageszeit Kette: Waechter -> Herzschlag (nutzungTag) -> Antwort -> Restzeit 10 Min. - 4 Min. anderswo ({waechter.Uebersicht().RestSekunden} s)";
                var uebersicht = waechter.Uebersicht();
                Check(titel,
                    uebersicht is not null && uebersicht.AndereSekunden == 240 && uebersicht.RestSekunden == 360 &&
                    waechter.Zustand.AndereGeraete == new AndereGeraete(Tag, 240, 1));
            }
        }
        finally
        {
            // Removes the root together with every stage's subfolder, whether or not the checks
            // passed.
            WaechterFaehigkeitenTests.Aufraeumen(root);
        }
    }
}
