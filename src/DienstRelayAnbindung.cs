/*
 * Runs the device side of pairing with the relay: it reads a pairing job file left on disk, checks
 * it, pairs this machine, writes a result file and then opens the policy channel. `Oeffnen` and
 * `AuftragAbarbeiten` share the relay state folder from `RelayDaten` and the injected token store.
 * The pairing job file is deleted before it is parsed, so a job is only ever tried once. Each
 * failure after the job's Id has been checked goes through `Fehlschlag`, which writes a failed
 * result and returns null. `Oeffnen` and `AuftragAbarbeiten` return null when no channel comes up.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>Der Waechter-Dienst als Geräteseite: öffnet den Relay-Kanal, sobald eine Kopplung besteht. Nur der Dienst darf die Netzverbindung aufbauen.</summary>
public sealed class DienstRelayAnbindung(
    WaechterPfade pfade, IGeraeteTokenSpeicher tokens, Func<DateTimeOffset> jetzt, Action<string> log,
    IReadOnlyCollection<System.Security.Principal.SecurityIdentifier>? zusatz = null,
    KoppelFunktion? koppeln = null, bool loopbackErlaubt = false, int pollWarteSekunden = 25, Func<object?>? statusZusatz = null)
{
    /// <summary>
    /// Recomputed from `pfade` on every access, so each check below looks at the folder's current
    /// path.
    /// </summary>
    private string RelayDaten => WaechterKopplung.RelayDaten(pfade);

    /// <summary>
    /// Without an injected function, pairing goes to `RelayPolicyChannel.Koppeln` with the same
    /// extra SIDs that the stores use.
    /// </summary>
    private readonly KoppelFunktion                       koppeln = koppeln ?? ((relayUrl, daten, code, name, tokenSpeicher, cts) =>
                                                                        RelayPolicyChannel.Koppeln(relayUrl, daten, code, name, tokenSpeicher,
                                                                            ct: cts, zusatz: zusatz));

    /// <summary>Öffnet den bestehenden Kanal, sofern gekoppelt und noch nicht widerrufen. Ohne Kopplung oder ohne Relay-Zustand null — die Ausgabe bleibt leer.</summary>
    public RelayPolicyChannel? Oeffnen(string kindId, Action<object>? kanalLog = null)
    {
        // A missing folder means there was never a pairing, so null is returned without reading
        // any store.
        if (!Directory.Exists(RelayDaten))
        {
            return null;
        }
        var zustand = new RelayKanalStore(RelayDaten, zusatz).Laden();
        // A revoked state or one lacking a device id or relay URL counts as unpaired, even if a
        // token file is still there.
        if (zustand.DeviceId is null || zustand.RelayUrl is null || zustand.Widerrufen)
        {
            return null;
        }
        var token = tokens.Lesen();
        if (token is null)
        {
            return null;
        }
        // The stored URL is checked again on every open, with the same loopback setting used when
        // pairing.
        var relay = RelayEndpoint.Pruefen(zustand.RelayUrl, loopbackErlaubt);
        return RelayPolicyChannel.Oeffnen(new RelayKanalOptionen(relay,
                    Datenordner: RelayDaten, KindId: kindId, PollWarteSekunden: pollWarteSekunden,
                    Log: kanalLog, Zusatz: zusatz, StatusZusatz: statusZusatz), tokens: tokens);
    }

    /// <summary>Arbeitet einen abgelegten Auftrag in Admin-Rechten ab. Die Datei wird in jedem Fall gelöscht — auch ungültige Aufträge lässt der Dienst nicht liegen; Ergebnis wie gehabt.</summary>
    public async Task<RelayPolicyChannel?> AuftragAbarbeiten(string kindId, Action<object>? kanalLog = null, CancellationToken ct = default)
    {
        var datei = WaechterKopplung.AuftragDatei(pfade);
        if (!File.Exists(datei))
        {
            return null;
        }
        string? inhalt = null;
        try
        {
            // Reparse points such as links, and files over 4096 bytes, are never read; `inhalt`
            // stays null and the job is rejected below as invalid.
            if ((File.GetAttributes(datei) & FileAttributes.ReparsePoint) == 0 && new FileInfo(datei).Length <= 4096)
            {
                inhalt = File.ReadAllText(datei);
            }
        }
        finally
        {
            // Runs even when reading throws, so a bad job cannot be retried on the next pass;
            // delete errors are only logged.
            try { File.Delete(datei); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                log("Kopplungsauftrag nicht loeschbar: " + error.GetType().Name);
            }
        }
        KoppelAuftrag? auftrag = null;
        // Malformed JSON is swallowed and treated like a missing job.
        try { auftrag = inhalt is null ? null : JsonSerializer.Deserialize<KoppelAuftrag>(inhalt, ScreenTimeJson.Options); }
        catch (JsonException) { }
        // Only version 1 with an Id of 1 to 64 ASCII letters or digits passes. No result file is
        // written here, because the Id is needed for one.
        if (auftrag is null || auftrag.Version != 1 || auftrag.Id is not { Length: > 0 and <= 64 } || auftrag.Id.Any(c => !char.IsAsciiLetterOrDigit(c)))
        {
            log("Kopplungsauftrag ungueltig - verworfen");
            return null;
        }
        // Veraltete Aufträge werden verworfen — kein nachgelieferter Code gilt stundenlang
        var alter = jetzt() - auftrag.Erstellt;
        // Allows up to five minutes of clock skew into the future: a job stamped 4 minutes ahead
        // gives alter = −4 min and passes, while 6 minutes ahead gives −6 min and is rejected.
        if (alter > WaechterKopplung.MaxAlter || alter < -TimeSpan.FromMinutes(5))
        {
            return Fehlschlag("Auftrag abgelaufen", auftrag);
        }
        if (!WaechterKopplung.CodeGueltig(auftrag.Code))
        {
            return Fehlschlag("Kopplungscode hat ein falsches Format", auftrag);
        }
        if (!WaechterKopplung.GeraetenameGueltig(auftrag.Geraet))
        {
            return Fehlschlag("Geraetename ungueltig", auftrag);
        }
        Uri relay;
        try { relay = RelayEndpoint.Pruefen(auftrag.Relay, loopbackErlaubt); }
        catch (ArgumentException) { return Fehlschlag("Relay-Adresse ungueltig", auftrag); }
        // Bestehende Kopplung wird nicht still ersetzt
        if (Directory.Exists(RelayDaten))
        {
            var alt = new RelayKanalStore(RelayDaten, zusatz).Laden();
            // Only a live pairing with a readable token blocks a new one.
            if (alt.DeviceId is not null && !alt.Widerrufen && tokens.Lesen() is not null)
            {
                return Fehlschlag("Dieser PC ist bereits gekoppelt (" + alt.DeviceId + "). Erst in der Eltern-App entfernen, dann neu koppeln.", auftrag);
            }
            // Leftovers from a revoked or tokenless pairing are cleared before pairing again.
            RelayPolicyChannel.LokalEntkoppeln(RelayDaten, tokens, zusatz);
        }
        try
        {
            // The code is sent in upper case, so lower-case input from the job still matches.
            var ergebnis = await koppeln(relay, RelayDaten, auftrag.Code.ToUpperInvariant(), auftrag.Geraet!, tokens, ct);
            Ergebnis(new KoppelErgebnis(auftrag.Id!, true, jetzt(), ergebnis.DeviceId));
            log($"Gekoppelt mit {relay.Host} als Geraet {ergebnis.DeviceId} ({auftrag.Geraet})");
            // The result file already reports success, but the channel can still come back null if
            // `Oeffnen` finds the stored state incomplete.
            return Oeffnen(kindId, kanalLog);
        }
        catch (RelayException error)
        {
            // Only the `invalid_or_expired_code` reason gets its own message; every other
            // rejection reports the HTTP status.
            return Fehlschlag(error.Code == "invalid_or_expired_code"
                ? "Kopplungscode ungueltig oder abgelaufen"
                : $"Relay lehnt ab (HTTP {error.Status})", auftrag);
        }
        catch (Exception error) when (error is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            return Fehlschlag("Relay nicht erreichbar", auftrag);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Exceptions of types not listed in these filters are not caught and reach the caller.
            return Fehlschlag("Kopplung nicht moeglich (" + error.GetType().Name + ")", auftrag);
        }
    }

    private void Ergebnis(KoppelErgebnis ergebnis)
    {
        var ziel = WaechterKopplung.ErgebnisDatei(pfade);
        // A unique temp name keeps concurrent writers from colliding; the move then replaces the
        // target in one step.
        var tmp = ziel + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(ergebnis, ScreenTimeJson.Options));
            PrivateStoreFiles.ReplaceByMove(tmp, ziel);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed write is logged and not thrown, so pairing itself is not undone.
            log("Kopplungsergebnis nicht schreibbar: " + error.GetType().Name);
        }
        finally { if (File.Exists(tmp)) { try { File.Delete(tmp); } catch (IOException) { } } }
    }

    /// <summary>
    /// Returns null so callers can end with `return Fehlschlag(...)`.
    /// </summary>
    private RelayPolicyChannel? Fehlschlag(string fehler, KoppelAuftrag auftrag)
    {
        Ergebnis(new KoppelErgebnis(auftrag.Id!, false, jetzt(), Fehler: fehler));
        log("Kopplung fehlgeschlagen: " + fehler);
        return null;
    }
}
