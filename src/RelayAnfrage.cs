namespace FenvaRix;

// Eine einzelne Kindesanfrage, wie sie an die Relay geschickt wird.
public sealed record RelayAnfrage(
    string RequestId,
    string DeviceId,
    string DeviceName,
    string Type,
    System.Text.Json.JsonElement? Payload,
    DateTimeOffset CreatedAt,
    string State = "pending",
    RelayDecision? Decision = null,
    RelayFulfillment? Fulfillment = null)
{
    // Dekodiert den Payload einer "more-time"-Anfrage in den lesbaren Inhalt.
    // Liefert null bei anderem Typ, fehlendem Objekt oder ungueltigen Feldern.
    public RelayAnfrageInhalt? Inhalt()
    {
        // Only a JSON object is decoded; null, arrays or scalars in Payload return null before
        // deserialization.
        if (Type != "more-time" || Payload is not { ValueKind: System.Text.Json.JsonValueKind.Object } payload)
        {
            return null;
        }

        // Deserialization failures are mapped to null so a malformed request never throws to the
        // caller.
        try
        {
            var inhalt = System.Text.Json.JsonSerializer.Deserialize<RelayAnfrageInhalt>(payload, ScreenTimeJson.Options);
            return inhalt is
            {
                // A null Length on a missing string fails the property pattern, so absent fields
                // reject the request as well as empty or longer-than-64 ones.
                LocalId.Length: > 0 and <= 64,
                KindId.Length: > 0 and <= 64,
                TimeZoneId.Length: > 0 and <= 64
            }
                ? inhalt
                : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
        catch (System.NotSupportedException) { return null; }
        catch (System.InvalidOperationException) { return null; }
    }
}
