namespace FenvaRix;

/// <summary>Inhalt einer vom Relay abgeholten Anfrage des Kindes. «CreatedAt» ist der
/// Zeitpunkt der Bitte, «TimeZoneId» die Zeitzone des Kindes.</summary>
public sealed record RelayAnfrageInhalt(
    string LocalId, string KindId, string? App,
    BlockReason Reason, string? Note,
    DateTimeOffset CreatedAt, string TimeZoneId);

/// <summary>Übersetzt die Wahl der Eltern zu einer Anfrage in eine Entscheidung samt
/// Gewährung.</summary>
public static class RelayEntscheidung
{
    public const string Von = "Eltern";
    public const string Faehigkeit30 = "extra-zeit-30";

    /// <summary>Baut aus der gewählten Option die Entscheidung. Der Entscheidungszeitpunkt
    /// liegt nie vor der Bitte; 30 Minuten gelten nur, wenn das Zielgerät sie nachweislich
    /// kann (<paramref name="zielKann30"/>).</summary>
    public static AnfrageEntscheidung Bauen(
        RelayAnfrageInhalt a, string option, DateTimeOffset jetzt, bool zielKann30 = false)
    {
        // This clamps to the request time, so a fast or skewed local clock never dates the
        // decision before the request.
        var entscheidungsZeit = jetzt < a.CreatedAt ? a.CreatedAt : jetzt;
        if (option == "nein")
            return new(a.LocalId, a.KindId, RequestStatus.Denied, entscheidungsZeit, Von, null);
        // "30" maps to 0 unless the target proved it can handle it, so it ends in the
        // unknown-choice exception rather than a silent grant.
        var minuten = option switch { "15" => 15, "60" => 60, "30" when zielKann30 => 30, _ => 0 };
        // Program blocks are approved without any grant object; only "tag" or a valid minute
        // option qualifies.
        if (a.Reason == BlockReason.Program && (minuten > 0 || option == "tag"))
            return new(a.LocalId, a.KindId, RequestStatus.Approved, entscheidungsZeit, Von, null);
        // A policy is built only to carry the child's time zone into the grant helpers; the
        // child's zone counts, not this machine's.
        var zonenRegel = new ScreenTimePolicy { TimeZoneId = a.TimeZoneId };
        zonenRegel.Zone();
        // Budget and category reasons add minutes for the child's local day, while other reasons allow a span
        // starting at the decision time.
        var alsZusatzMinuten = a.Reason is BlockReason.Budget or BlockReason.Category;
        var gewaehrt = option switch
        {
            "tag" => ScreenTimeGrant.UnlimitedToday(zonenRegel, entscheidungsZeit, Von),
            _ when minuten > 0 => alsZusatzMinuten
                ? ScreenTimeGrant.ExtraMinutes(zonenRegel, entscheidungsZeit, minuten, Von)
                : ScreenTimeGrant.AllowFor(entscheidungsZeit, minuten, Von),
            _ => throw new ArgumentException("Unbekannte Auswahl", nameof(option)),
        };
        return new(a.LocalId, a.KindId, RequestStatus.Approved, entscheidungsZeit, Von, gewaehrt);
    }

    /// <summary>Liest aus dem Gerätestatus, ob das Gerät die Fähigkeit «extra-zeit-30» meldet —
    /// <c>status.waechter.faehigkeiten = ["extra-zeit-30"]</c>. Jedes andere Format gilt als
    /// nicht gekonnt.</summary>
    public static bool Kann30(RelayGeraet? geraet)
    {
        // Every step checks the JSON kind, so a missing or differently shaped status yields false
        // instead of throwing.
        if (geraet?.Status is { ValueKind: System.Text.Json.JsonValueKind.Object } s
            && s.TryGetProperty("waechter", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.Object
            && w.TryGetProperty("faehigkeiten", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.Array)
            return f.EnumerateArray().Any(x => x.ValueKind == System.Text.Json.JsonValueKind.String && x.GetString() == Faehigkeit30);
        return false;
    }
}

/// <summary>Kopplungscode des Relays mit seiner Ablaufzeit.</summary>
public sealed record RelayKopplungscode(string Code, DateTimeOffset ExpiresAt);

public sealed record RelayIdentitaet(string FamilyId, string Actor, string Role, string Kind);
