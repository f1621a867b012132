using System.Text.Json;

namespace FenvaRix;

public static partial class ExtraZeitRelayTests
{
    /// <summary>Herzschlag meldet die Faehigkeit "extra-zeit", ein Wunsch (a) ergibt <c>201</c> und genau einen Grant, der gleiche Tipp (b) keinen zweiten, der tagesweite Wunsch (c) gilt bis lokale Mitternacht, ein abgelaufener Wunsch (d) erreicht den Kanal nicht, ein schon quittierter Wunsch wird nach einem Neustart nur quittiert (e), waehrend einer Sperrzeit werden 15 Minuten zu einer befristeten Freigabe (f), und im Kanalstand und Kanal-Log steht kein Geheimnis; ein unerwarteter Absturz wird als fehlgeschlagene Pruefung gemeldet.</summary>
    public static async Task Lauf(
        string dotnet, string dll, string root, System.Text.StringBuilder relayLog,
        System.Action<string, bool> check, List<string> geheimnisse)
    {
        // Every failure of the chain, including one while starting the relay, becomes a single
        // failed check instead of aborting the caller's run.
        try
        {
            await Kette(dotnet, dll, root, relayLog, check, geheimnisse);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Unerwarteter Absturz (Prozess oder Sammler) geht nur an den Lauf zurueck.
            check("Kreuztest Extra-Zeit ohne Ausnahme (" + ex.GetType().Name + ": " + ex.Message + ")", false);
        }
    }

    /// <summary>
    /// Null for a missing input, a non-object, an absent property or a non-string value; numbers
    /// are never converted to text.
    /// </summary>
    private static string? Text(JsonElement? o, string name) =>
        o is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Every channel event is serialized into the shared log so later checks can search it for
    /// acknowledgements and secrets.
    /// </summary>
    private static RelayKanalOptionen KindKanal(Uri basis, string daten, List<string> log) =>
        new RelayKanalOptionen(basis, daten, "kind", 0, null, TimeSpan.Zero, null,
            e =>
            {
                // Events may be raised off the test thread, so additions to the list are locked.
                lock (log)
                {
                    log.Add(JsonSerializer.Serialize<object>(e, ScreenTimeJson.Options));
                }
            },
            null, null, null);

    private static async Task Kette(
        string dotnet, string dll, string root, System.Text.StringBuilder relayLog,
        System.Action<string, bool> check, List<string> geheimnisse)
    {
        // The relay process is disposed in the finally below, even when pairing or a check throws.
        var relayStart = await WebsiteTests.RelayStarten(dotnet, dll, root, relayLog);
        RelayTests.LokalerRelay? prozess = relayStart.Prozess;
        try
        {
            geheimnisse.Add(relayStart.Passwort);
            using var http = RelayEndpoint.NeuerClient(relayStart.Basis);
            var eltern = await Eltern.Anmelden(http, relayStart.Familie, relayStart.Passwort, geheimnisse, CancellationToken.None);
            using var client = new RelayElternClient(relayStart.Basis);
            await client.Anmelden(relayStart.Familie, relayStart.Passwort, "Kreuztest Extra-Zeit (Kopplung)", CancellationToken.None);
            var kopplungscode = await client.KopplungscodeErzeugen("Kreuztest-PC", CancellationToken.None);
            // The pairing code is stored without dashes so a copy written in compact form is found
            // by the secret check as well.
            geheimnisse.Add(kopplungscode.Code.Replace("-", ""));
            var daten = System.IO.Path.Combine(root, "waechter");
            var tokenSpeicher = new SpeicherGeraeteToken();
            var kopplung = await RelayPolicyChannel.Koppeln(relayStart.Basis, daten, kopplungscode.Code, "Kreuztest-PC", tokenSpeicher);
            // The device token comes from the in-memory token store filled by pairing; it must
            // appear nowhere in the written channel state.
            geheimnisse.Add(tokenSpeicher.Lesen()!.Value.Token); // der Geraete-Token selbst
            // Regel v1 an das Geraet schicken.
            await client.RegelnSendenRoh(kopplung.DeviceId, 1, JsonDocument.Parse(WaechterFaehigkeitenTests.Regel(1)).RootElement.Clone(), CancellationToken.None);
            // Der Kanal holt die Regel, der Herzschlag meldet extra-zeit.
            var log = new List<string>();
            // Opened after rule v1 was sent, so the first cycle fetches the rule and the heartbeat
            // reports the capability.
            var kanal = RelayPolicyChannel.Oeffnen(KindKanal(relayStart.Basis, daten, log), tokenSpeicher, null);
            await kanal.EinZyklusAsync();
            check("Kreuztest Extra-Zeit: Kanal verbunden, Regel v1 angekommen, Herzschlag meldet Faehigkeit extra-zeit",
                kanal.Status.Lage == RelayKanalLage.Verbunden && kanal.HoleRegel() is { Version: 1 }
                && (await client.Geraete()).Any(d => d.DeviceId == kopplung.DeviceId) && WaechterFaehigkeiten.Hat("extra-zeit"));
            // (a) erfolgreicher Wunsch: 201, genau ein Freigaben-Eintrag mit By = wunschId, Karte umgesetzt.
            var (s1, ersterWunsch) = await eltern.ZeitWunsch(new { geraetId = kopplung.DeviceId, minuten = 15, clientWunschId = "kreuz-a" }, CancellationToken.None);
            // An empty id makes the IstId check fail instead of throwing, and matches no grant.
            var id1 = ExtraZeitRelayTests.Text(ersterWunsch, "wunschId") ?? "";
            check($"Kreuztest Extra-Zeit (a): Eltern setzen 15 Minuten -> 201, stand wartet, wunschId w_ ({s1}, {ExtraZeitRelayTests.Text(ersterWunsch, "stand")})",
                s1 == 201 && RelayEndpoint.IstId(id1, 'w') && ExtraZeitRelayTests.Text(ersterWunsch, "stand") == "wartet");
            // One cycle must fetch the wish, turn it into a grant and acknowledge it, since the
            // parent card is read right afterwards.
            await kanal.EinZyklusAsync();
            var freigaben = kanal.HoleFreigaben();
            var umgesetzt = await eltern.Wunsch(id1, CancellationToken.None);
            check(
                $"Kreuztest Extra-Zeit (a): ein Zyklus -> genau ein ExtraMinutes-Grant 15 Min, By = wunschId; "
                + $"Eltern-Karte stand umgesetzt mit Quittung ({freigaben.Count}, {ExtraZeitRelayTests.Text(umgesetzt, "stand")})",
                freigaben is { Count: 1 } f && f![0] is { Kind: GrantKind.ExtraMinutes, Minutes: 15 } && f[0].By == id1
                && ExtraZeitRelayTests.Text(umgesetzt, "stand") == "umgesetzt"
                && umgesetzt is { } untxt && untxt.TryGetProperty("quittung", out var quittung)
                && ExtraZeitRelayTests.Text(quittung, "ergebnis") == "umgesetzt");
            // (b) gleicher Wunsch erneut, gleiche clientWunschId: 200 derselbe Eintrag, keine zweite Aufgabe, kein zweiter Grant.
            var (s2, wieder) = await eltern.ZeitWunsch(new { geraetId = kopplung.DeviceId, minuten = 15, clientWunschId = "kreuz-a" }, CancellationToken.None);
            // The extra cycle proves a repeated clientWunschId brings neither a second task nor a
            // second grant.
            await kanal.EinZyklusAsync();
            check($"Kreuztest Extra-Zeit (b): zweiter Tipp mit gleicher clientWunschId -> 200 derselbe Wunsch, weiterhin genau ein Grant ({s2}, {kanal.HoleFreigaben().Count})",
                s2 == 200 && ExtraZeitRelayTests.Text(wieder, "wunschId") == id1 && kanal.HoleFreigaben().Count == 1);
            // (c) tagesweiter Wunsch: 201, Grant Minutes = Rest bis lokale Mitternacht (einschliesslich Eltern-Karte umgesetzt).
            var (s3, tagesWunsch) = await eltern.ZeitWunsch(new { geraetId = kopplung.DeviceId, stufe = "tag", clientWunschId = "kreuz-c" }, CancellationToken.None);
            var id3 = ExtraZeitRelayTests.Text(tagesWunsch, "wunschId") ?? "";
            await kanal.EinZyklusAsync();
            var tagesGrant = kanal.HoleFreigaben().FirstOrDefault(x => x.By == id3);
            var policy = kanal.HoleRegel()!.Policy;
            var lokal = policy.ToLocal(DateTimeOffset.UtcNow);
            // Upper bound on the day-long grant; the expected value is the smaller of this and the
            // minutes left until local midnight.
            const int max = 720;
            // Uses the policy time zone. Example: local 21:30:40 gives 149.33 minutes, floored to
            // 149.
            var bisMitternacht = (int)Math.Floor((lokal.Date.AddDays(1) - lokal.DateTime).TotalMinutes);
            var erwartet = Math.Min(max, bisMitternacht);
            // A one-minute tolerance covers the local time moving on between the channel cycle and
            // this computation.
            check($"Kreuztest Extra-Zeit (c): stufe tag -> 201, Grant bis lokale Mitternacht ({tagesGrant?.Minutes} Min, erwartet ~{erwartet}), Eltern sehen umgesetzt",
                s3 == 201 && tagesGrant is { Kind: GrantKind.ExtraMinutes } && Math.Abs(tagesGrant.Minutes - erwartet) <= 1
                && tagesGrant.Minutes is >= 1 and <= max
                && ExtraZeitRelayTests.Text(await eltern.Wunsch(id3, CancellationToken.None), "stand") == "umgesetzt");
            // (d) abgelaufener Wunsch (gueltigBis kurz in der Vergangenheit): der Kanal sieht ihn nach dem Ablauf nicht
            //     und setzt keine Freigabe; die Karte steht auf abgelaufen.
            var (s4, ablaufWunsch) = await eltern.ZeitWunsch(
                new { geraetId = kopplung.DeviceId, minuten = 30, gueltigBis = DateTimeOffset.UtcNow.AddSeconds(2), clientWunschId = "kreuz-d" },
                CancellationToken.None);
            var id4 = ExtraZeitRelayTests.Text(ablaufWunsch, "wunschId") ?? "";
            // Waits past the two-second validity so the relay has already expired the wish when
            // the channel polls.
            await Task.Delay(2500);
            await kanal.EinZyklusAsync();
            check($"Kreuztest Extra-Zeit (d): gueltigBis vorbei -> Relay liefert den Wunsch nicht mehr, kein Grant, Eltern sehen abgelaufen ("
                  + $"{s4}, {ExtraZeitRelayTests.Text(await eltern.Wunsch(id4, CancellationToken.None), "stand")})",
                s4 == 201 && kanal.HoleFreigaben().All(x => x.By != id4)
                && ExtraZeitRelayTests.Text(await eltern.Wunsch(id4, CancellationToken.None), "stand") == "abgelaufen");
            // (e) Ein Wunsch, den der Kanal schon quittiert hat, kommt nach dem Neustart erneut: nur quittiert, noch genau ein Grant fuer ihn.
            //     Vorher wird er frisch eingetragen, damit er im Lauf dieser Pruefung auch sicher noch ausgeliefert wird.
            var (s5, bleibt) = await eltern.ZeitWunsch(new { geraetId = kopplung.DeviceId, minuten = 60, clientWunschId = "kreuz-e" }, CancellationToken.None);
            var id5 = ExtraZeitRelayTests.Text(bleibt, "wunschId") ?? "";
            // The first channel is disposed before its state file is edited, so it cannot write
            // over the change.
            await kanal.DisposeAsync();
            var speicher = new RelayKanalStore(daten);
            var altStand = speicher.Laden();
            var vorher = altStand.ZeitFreigaben.Count;
            // Simulates a crash after acknowledging: the wish id is marked done and its grant
            // already stored, while the relay still delivers it.
            altStand.ErledigteWunschIds.Add(id5);
            altStand.ZeitFreigaben.Add(ScreenTimeGrant.ExtraMinutes(policy, DateTimeOffset.UtcNow, 60, id5));
            speicher.Speichern(altStand);
            var kanal2 = RelayPolicyChannel.Oeffnen(KindKanal(relayStart.Basis, daten, log), tokenSpeicher, null);
            await kanal2.EinZyklusAsync();
            var nachNeustart = kanal2.HoleFreigaben();
            check($"Kreuztest Extra-Zeit (e): Wunsch beim Neustart erneut geliefert -> nur quittiert, genau ein Grant fuer ihn "
                  + $"({nachNeustart.Count(x => x.By == id5)}), Eltern sehen umgesetzt",
                s5 == 201 && nachNeustart.Count(x => x.By == id5) == 1 && nachNeustart.Count == vorher + 1
                && ExtraZeitRelayTests.Text(await eltern.Wunsch(id5, CancellationToken.None), "stand") == "umgesetzt");
            // A second cycle checks that the acknowledged wish is no longer delivered and no
            // further acknowledgement is logged.
            await kanal2.EinZyklusAsync();
            check("Kreuztest Extra-Zeit (e): quittierter Wunsch kommt nicht mehr, keine weitere Quittung im Log",
                log.Count(l => l.Contains("relay-extra-zeit-quittiert", StringComparison.Ordinal) && l.Contains(id5, StringComparison.Ordinal)) == 1);
            await kanal2.DisposeAsync();
            // (f) Eine Sperrzeit von einer Stunde vor bis zwei Stunden nach jetzt (lokal) fuer Schul- und Wochenendtage setzen:
            //     15 Minuten werden zu einer befristeten Freigabe AllowUntil +15, und die Eltern-Karte steht auf umgesetzt.
            var jetzt = policy.ToLocal(DateTimeOffset.UtcNow).DateTime;
            // The window runs from one hour before to two hours after now in local time, so the
            // wish falls inside it; near midnight the window wraps past the day boundary.
            var sperrzeit = new TimeWindow(TimeOnly.FromDateTime(jetzt.AddHours(-1)), TimeOnly.FromDateTime(jetzt.AddHours(2)));
            var regel2 = new ScreenTimePolicy
            {
                Version = 2,
                TimeZoneId = policy.TimeZoneId,
                School = new DayRules { BudgetMinutes = 45, Downtime = new List<TimeWindow> { sperrzeit } },
                Weekend = new DayRules { BudgetMinutes = 45, Downtime = new List<TimeWindow> { sperrzeit } },
            };
            await client.RegelnSenden(kopplung.DeviceId, regel2, CancellationToken.None);
            // A fresh channel picks up rule v2 in its first cycle, before the wish is placed.
            var kanal3 = RelayPolicyChannel.Oeffnen(KindKanal(relayStart.Basis, daten, log), tokenSpeicher, null);
            await kanal3.EinZyklusAsync();
            var (s6, sperrzeitWunsch) = await eltern.ZeitWunsch(new { geraetId = kopplung.DeviceId, minuten = 15, clientWunschId = "kreuz-f" }, CancellationToken.None);
            var id6 = ExtraZeitRelayTests.Text(sperrzeitWunsch, "wunschId") ?? "";
            await kanal3.EinZyklusAsync();
            var sperrzeitGrant = kanal3.HoleFreigaben().FirstOrDefault(x => x.By == id6);
            var sperrzeitKarte = await eltern.Wunsch(id6, CancellationToken.None);
            check($"Kreuztest Extra-Zeit (f): Sperrzeit laeuft (Regel v{kanal3.HoleRegel()?.Version}) -> 15 Min als befristete"
                  + $" Freigabe AllowUntil +15, Eltern-Karte umgesetzt mit detail sperrzeit:15 ({sperrzeitGrant?.Kind}, {ExtraZeitRelayTests.Text(sperrzeitKarte, "stand")})",
                s6 == 201 && kanal3.HoleRegel()?.Version == 2 && sperrzeitGrant is { Kind: GrantKind.AllowUntil, Minutes: 15 }
                && sperrzeitGrant.Until == sperrzeitGrant.From.Value.AddMinutes(15)
                && ExtraZeitRelayTests.Text(sperrzeitKarte, "stand") == "umgesetzt"
                && sperrzeitKarte is { } skTxt && skTxt.TryGetProperty("quittung", out var skQuittung)
                && (ExtraZeitRelayTests.Text(skQuittung, "detail") ?? "").StartsWith("sperrzeit:15", StringComparison.Ordinal));
            // Disposed before the state file is read, so the file checked is the one the channel
            // last wrote.
            await kanal3.DisposeAsync();
            // Kanalstand und Kanal-Log: kein Geheimnis in Datei oder Log, kein Klartextname der Eltern im Log.
            var stand = await System.IO.File.ReadAllTextAsync(System.IO.Path.Combine(daten, "relay-kanal.json"));
            // The parent device name stands in for parent-identifying text that must not reach the
            // channel log.
            check("Kreuztest Extra-Zeit: kein Geheimnis (Token, Passwort, Kopplungscode) im Kanalstand oder Kanal-Log, kein Elternname im Log",
                geheimnisse.All(s => !stand.Contains(s, StringComparison.Ordinal) && log.All(l => !l.Contains(s, StringComparison.Ordinal)))
                && log.All(l => !l.Contains("Kreuztest Extra-Zeit (Eltern-Web)", StringComparison.Ordinal)));
        }
        finally
        {
            // Null-checked because the process from RelayStarten may be absent; it is not disposed
            // twice.
            if (prozess is not null) await prozess.DisposeAsync();
        }
    }
}
